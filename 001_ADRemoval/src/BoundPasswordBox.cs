/*
 * Lets a PasswordBox password take part in binding through an attached string property. Property
 * changes are copied into the box, and the box's PasswordChanged handler writes typed text back to
 * the property.
 */
using System.Windows;
using System.Windows.Controls;

namespace ADRemoval
{
  public class BoundPasswordBox
  {
    #region dependency property [BoundPassword]
    public static string GetBoundPassword(DependencyObject d)
    {
      return (string)d.GetValue(BoundPasswordProperty);
    }

    public static void SetBoundPassword(DependencyObject d, string value)
    {
      d.SetValue(BoundPasswordProperty, value);
    }

    // Using a DependencyProperty as the backing store for BoundPassword.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached("BoundPassword",
        typeof(string), typeof(BoundPasswordBox),
        new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

    /// <summary>
    /// Shared by every box. It is true while PasswordChanged writes back, so the change callback
    /// skips resetting Password for a change that came from the box itself.
    /// </summary>
    static bool _updating = false;

    // On Bound Password Changed
    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      PasswordBox passwordBox = d as PasswordBox;

      //First remove event handler
      if (passwordBox != null)
      {
        // Detaching before attaching keeps one PasswordChanged handler on the box however often
        // the property changes.
        passwordBox.PasswordChanged -= PasswordChanged;
      }

      if (e.NewValue != null)
      {
        if (!_updating)
        {
          passwordBox.Password = e.NewValue.ToString();
        }
      }
      else
      {
        // A null bound value clears the box.
        passwordBox.Password = string.Empty;
      }

      //Add event hander once done
      passwordBox.PasswordChanged += PasswordChanged;
    }

    static void PasswordChanged(object sender, RoutedEventArgs e)
    {
      PasswordBox passwordBox = sender as PasswordBox;

      _updating = true;
      SetBoundPassword(passwordBox, passwordBox.Password);
      _updating = false;
    }
    #endregion

  }
}
