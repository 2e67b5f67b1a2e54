using System.Windows;

namespace ADRemoval {
  /// <summary>
  /// Holds a column's name and a Sort value stored as a dependency property that defaults to 0, so
  /// bindings see its changes.
  /// </summary>
  public class ColumnHeaderInfo : DependencyObject {
    public string Name { get; set; }

    public int Sort {
      get { return (int)GetValue(SortProperty); }
      set { SetValue(SortProperty, value); }
    }

    public static readonly DependencyProperty SortProperty =
        DependencyProperty.Register("Sort",
        typeof(int), typeof(ColumnHeaderInfo),
        new UIPropertyMetadata(0));
  }
}
