using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace UserImportTool
{
    public static class UIHelper
    {
        /// <summary>
        /// The element itself or its nearest visual ancestor of type T, or null.
        /// </summary>
        public static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null && !(current is T))
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return current as T;
        }

        /// <summary>
        /// Runs the action on the element's dispatcher thread, later.
        /// </summary>
        public static void BeginInvoke(this DispatcherObject element, Action action)
        {
            element.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// The mouse position on the screen, in the window's units.
        /// </summary>
        public static Point GetMousePosition(this Window window)
        {
            return window.PointToScreen(Mouse.GetPosition(window));
        }

        /// <summary>
        /// Keeps the window inside the work area, and pulls it onto an edge it comes within
        /// distance of.
        /// </summary>
        public static Point SnapToScreenEdge(this Window window, double distance, Point position)
        {
            Rect area = SystemParameters.WorkArea;
            double right = area.Right - window.ActualWidth;
            double bottom = area.Bottom - window.ActualHeight;
            double x = position.X - area.Left < distance ? area.Left : right - position.X < distance ? right : position.X;
            double y = position.Y - area.Top < distance ? area.Top : bottom - position.Y < distance ? bottom : position.Y;
            return new Point(x, y);
        }

        /// <summary>
        /// The height left between the window's top and the bottom of the work area.
        /// </summary>
        public static double GetAvailableScreenHeight(this Window window)
        {
            return SystemParameters.WorkArea.Bottom - window.Top;
        }
    }
}
