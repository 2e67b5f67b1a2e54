/*
 * Combines a visibility and an enabled flag from a multi-binding into one visibility: a disabled
 * element is Hidden and an enabled one keeps its given visibility.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UserImportTool.Controls
{
    public class VisibilityAndDisabledToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var visibility = (Visibility)values[0];
            bool isEnabled = (bool)values[1];
            // For example, (Visible, false) gives Hidden and (Collapsed, true) gives Collapsed.
            return !isEnabled ? Visibility.Hidden : visibility;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Returns fixed values in the order of the inputs to Convert.
            return new object[] { Visibility.Visible, true };
        }
    }
}
