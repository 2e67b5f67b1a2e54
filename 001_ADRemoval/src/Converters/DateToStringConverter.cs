using System;
using System.Globalization;

namespace ADRemoval.Converters
{
  /// <summary>
  /// The Last Logon column's text: the date and time in the given culture, or "Never" for an
  /// account that has no logon (no value, or the directory's zero date of 1601).
  /// </summary>
  public class DateToStringConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (!(value is DateTime) || ((DateTime)value).Year <= 1601)
      {
        return "Never";
      }
      return ((DateTime)value).ToString("g", culture ?? CultureInfo.CurrentCulture);
    }
  }
}
