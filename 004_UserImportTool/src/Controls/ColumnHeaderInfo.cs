/*
 * Carries a column header's text, which ToString returns, and its sort arrow as a bindable int
 * property that starts at 0.
 */
using System.Windows;

namespace UserImportTool.Controls
{
    /// <summary>
    /// Content of a SortableListView column header: its text and its sort arrow.
    /// </summary>
    public class ColumnHeaderInfo : DependencyObject
    {
        public enum SortState
        {
            None = 0,
            Ascending = 1,
            Descending = 2
        }

        public string Name { get; set; }

        /// <summary>
        /// An int rather than SortState; 0, 1 and 2 match None, Ascending and Descending.
        /// </summary>
        public int Sort
        {
            get { return (int)GetValue(SortProperty); }
            set { SetValue(SortProperty, value); }
        }

        public static readonly DependencyProperty SortProperty =
            DependencyProperty.Register("Sort", typeof(int), typeof(ColumnHeaderInfo), new UIPropertyMetadata(0));

        public override string ToString()
        {
            return Name;
        }
    }
}
