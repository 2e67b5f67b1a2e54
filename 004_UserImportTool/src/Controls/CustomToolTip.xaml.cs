/*
 * Wraps a tooltip element, toolTip, whose popup position is computed by placePopup instead of a
 * fixed placement. On the first Loaded, the tooltip's template is applied and three named parts
 * are found by walking its visual tree: MainGrid, TopPath and BottomPath. Each time the popup
 * opens, placePopup puts it below the mouse with the top arrow showing. If it would reach the
 * bottom of the primary screen's working area, it goes above with the bottom arrow instead.
 * ToolTipText reads and writes the tooltip's Content directly.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace UserImportTool.Controls
{
    public partial class CustomToolTip : UserControl
    {
        public string ToolTipText
        {
            get { return toolTip.Content.ToString(); }
            set { toolTip.Content = value; }
        }

        private string toolTipText = string.Empty;
        private Grid _mainGrid;
        private Path _topTriangle;
        private Path _bottomTriangle;

        public CustomToolTip()
        {
            InitializeComponent();

            toolTip.CustomPopupPlacementCallback =
                new CustomPopupPlacementCallback(this.placePopup);

            this.Loaded += CustomToolTip_Loaded;
        }

        private void CustomToolTip_Loaded(Object sender, RoutedEventArgs e)
        {
            // Forces the template to be built so its visual children exist before the search.
            // Without this the search can find nothing and all three fields stay null.
            toolTip.ApplyTemplate();

            _mainGrid = GetElement(typeof(Grid), "MainGrid") as Grid;
            _topTriangle = GetElement(typeof(Path), "TopPath") as Path;
            _bottomTriangle = GetElement(typeof(Path), "BottomPath") as Path;

            // The handler is removed so the part lookup runs only once, even if the control is
            // loaded again.
            this.Loaded -= CustomToolTip_Loaded;
        }

        /// <summary>
        /// Returns the first FrameworkElement in the tooltip's tree whose exact type is `type` and
        /// whose Name matches, or null if there is none.
        /// </summary>
        private FrameworkElement GetElement(Type type, string name)
        {
            var elements = FindInVisualTreeDown(this.toolTip, type);
            foreach (DependencyObject e in elements)
            {
                var element = e as FrameworkElement;
                if (element != null && element.Name == name)
                {
                    return element;
                }
            }
            return null;
        }

        public CustomPopupPlacement[] placePopup(Size popupSize,
                                         Size targetSize,
                                         Point offset)
        {
            // The bottom edge of the working area, the lowest Y at which the tooltip still fits.
            int workAreaBottom = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom;

            // The mouse position is converted to screen coordinates so it can be compared with the
            // working-area bottom, which is also in screen terms.
            Point mousePosition = this.PointToScreen(Mouse.GetPosition(this));

            CustomPopupPlacement placement1;

            // The 20 is a margin kept below the popup. Example: mouse Y 700, popup height 120,
            // work area bottom 1040 gives 700 + 120 + 20 = 840 < 1040, so the popup opens below.
            if (mousePosition.Y + popupSize.Height + 20 < workAreaBottom)
            {
                // The offset is from the placement target's top-left corner: 50 to the left and 23
                // down.
                placement1 =
                    new CustomPopupPlacement(new Point(-50, 23), PopupPrimaryAxis.Vertical);
                if(_mainGrid !=null)
                {
                    // The bottom arrow row is collapsed and the top arrow row gets 9 units, so the
                    // arrow sits on the side that faces the mouse.
                    _mainGrid.RowDefinitions[2].Height = new GridLength(0);
                    _mainGrid.RowDefinitions[0].Height = new GridLength(9);
                    _topTriangle.Visibility = Visibility.Visible;
                    _bottomTriangle.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // A negative popup height moves the popup up by its full height, so its bottom
                // edge lines up with the target's top. Example: height 120 gives an offset of
                // -120.
                double offsetY= popupSize.Height*(-1);
                placement1 = new CustomPopupPlacement(new Point(-50, offsetY), PopupPrimaryAxis.Vertical);
                if (_mainGrid != null && _bottomTriangle != null && _topTriangle != null)
                {
                    _mainGrid.RowDefinitions[0].Height = new GridLength(0);
                    _mainGrid.RowDefinitions[2].Height = new GridLength(9);
                    _bottomTriangle.Visibility = Visibility.Visible;
                    _topTriangle.Visibility = Visibility.Hidden;
                }
            }

            // WPF tries the placements in order, so this one at the target's corner is used only
            // when placement1 does not fit on screen.
            CustomPopupPlacement placement2 =
                new CustomPopupPlacement(new Point(0, 0),
                                         PopupPrimaryAxis.Horizontal);

            return new CustomPopupPlacement[] { placement1, placement2 };
        }

        /// <summary>
        /// A recursive depth-first walk that yields a parent before its children. It matches the
        /// exact runtime type only, so subclasses of `type` are not returned.
        /// </summary>
        private static IEnumerable<DependencyObject> FindInVisualTreeDown(DependencyObject obj, Type type)
        {
            if (obj != null)
            {
                if (obj.GetType() == type)
                    yield return obj;

                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                    foreach (DependencyObject child in FindInVisualTreeDown(VisualTreeHelper.GetChild(obj, i), type))
                    {
                        if (child != null)
                            yield return child;
                    }
            }
        }
    }
}
