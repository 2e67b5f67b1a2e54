/*
 * A ListView that sorts its items when a GridView column header is clicked. The first click on a
 * column sorts ascending and each further click on the same column toggles the direction. Each
 * header's Content must be a ColumnHeaderInfo, whose Sort value is set for the clicked column and
 * reset on the column clicked before it. Sorting replaces the SortDescriptions of the default
 * collection view for ItemsSource.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UserImportTool.Controls
{
    using System.ComponentModel;

    public class SortableListView : ListView
    {
        private GridViewColumnHeader lastHeaderClicked;
        private ListSortDirection lastDirection;

        public SortableListView()
        {
            // Header clicks bubble up as ButtonBase.Click, because GridViewColumnHeader is a
            // button, so one handler on the list sees all of them.
            this.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(this.GridViewColumnHeaderClickedHandler));
        }

        /// <summary>
        /// Set on a GridViewColumn to name the item property to sort by when it differs from the
        /// header text.
        /// </summary>
        public static readonly DependencyProperty SortPropertyNameProperty =
            DependencyProperty.RegisterAttached("SortPropertyName", typeof(string), typeof(SortableListView));

        private void Sort(string sortBy, ListSortDirection direction)
        {
            // GetDefaultView returns the same view for the same collection, so the sort also shows
            // in any other control bound to that collection through its default view.
            System.ComponentModel.ICollectionView dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(this.ItemsSource);
            if (dataView != null)
            {
                // Clearing first keeps a single sort key. Without it, each click would add another
                // key behind the old ones.
                dataView.SortDescriptions.Clear();
                System.ComponentModel.SortDescription sd = new System.ComponentModel.SortDescription(sortBy, direction);
                dataView.SortDescriptions.Add(sd);
                dataView.Refresh();
            }
        }

        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            // The Padding header is the empty filler to the right of the last column, and clicks
            // on it are ignored.
            if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;

                // A different column always starts ascending, and the previously clicked column's
                // header is set back to no sort.
                if (headerClicked != this.lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                    (headerClicked.Content as ColumnHeaderInfo).Sort = (int)ColumnHeaderInfo.SortState.Ascending;

                    if (lastHeaderClicked != null)
                        (lastHeaderClicked.Content as ColumnHeaderInfo).Sort = (int)ColumnHeaderInfo.SortState.None;
                }
                else
                {
                    if (this.lastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                        (headerClicked.Content as ColumnHeaderInfo).Sort = (int)ColumnHeaderInfo.SortState.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                        (headerClicked.Content as ColumnHeaderInfo).Sort = (int)ColumnHeaderInfo.SortState.Ascending;
                    }
                }

                // Without the attached property, the header text is used as the property name.
                // Example: a column headed "Name" sorts by the item property Name.
                string header = GetSortPropertyName(headerClicked.Column);
                if (String.IsNullOrEmpty(header))
                    header = Convert.ToString(headerClicked.Column.Header);
                Sort(header, direction);


                // The header and direction are remembered so the next click on the same column can
                // flip the direction.
                this.lastHeaderClicked = headerClicked;
                this.lastDirection = direction;
            }
        }
        public static string GetSortPropertyName(GridViewColumn obj)
        {
            return (string)obj.GetValue(SortPropertyNameProperty);
        }

        public static void SetSortPropertyName(GridViewColumn obj, string value)
        {
            obj.SetValue(SortPropertyNameProperty, value);
        }
    }
}
