/*
 * Returns the width a SortableListView has left for its last grid column, found by subtracting the
 * other columns' widths from the list's actual width.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace UserImportTool.Controls
{
     public class WidthConverter : IValueConverter
    {
        public object Convert(object o, Type type, object parameter, CultureInfo culture)
        {
            if (o != null)
            {
                SortableListView list = o as SortableListView;
                GridView view = list.View as GridView;
                double width=0;
                 // Stops before the last column; e.g. a 500-wide list with columns 100, 150 and
                 // the last gives 250.
                 for (int i = 0; i < view.Columns.Count-1; i++)
                 {
                     width += view.Columns[i].Width;
                 }
                return list.ActualWidth - width; 
            }
            // A null value gives 0.
            return 0;
        }

        public object ConvertBack(object o, Type type, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
