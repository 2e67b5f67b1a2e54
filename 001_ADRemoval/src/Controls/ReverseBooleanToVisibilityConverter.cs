/*
 * Maps a boolean to Visible or Collapsed and back, with an optional parameter that inverts the
 * result in both directions.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ADRemoval.Controls
{
  public sealed class ReverseBooleanToVisibilityConverter : IValueConverter
  {
    /// <summary>
    /// Anything that is not a bool, including a null bool?, counts as false. A non-null parameter
    /// must be a string that bool.Parse accepts; for example, "True" turns true into Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var val = false;
      if (value is bool)
      {
        val = (bool)value;
      }
      else if (value is bool?)
      {
        val = ((bool?)value).GetValueOrDefault();
      }

      //if parameter inverts the Boolean value
      if (parameter != null)
      {
        if (bool.Parse((string)parameter))
        {
          val = !val;
        }
      }

      if (val)
      {
        return Visibility.Visible;
      }
      else
      {
        return Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Only Visibility.Visible gives true, and here the parameter may also be an actual bool.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var result = value is Visibility && (Visibility)value == Visibility.Visible;

      //if parameter inverts the Boolean value
      if (parameter != null)
      {
        if (parameter is bool ? (bool)parameter : bool.Parse(parameter.ToString()))
        {
          result = !result;
        }
      }

      return result;
    }
  }
}
