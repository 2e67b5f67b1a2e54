/*
 * Base window for dialogs that are borderless, not resizable, transparent, centered on their owner
 * and absent from the taskbar. When Settings.SoftwareGraphicsOverride is set, software rendering
 * is switched on at every activation. The window can be dragged by the template part named
 * HeaderGrid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace UserImportTool
{
    public class CustomDialogWindow : Window
    {
        public CustomDialogWindow()
        {
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // WPF allows transparency only with WindowStyle.None, so WindowStyle must be set
            // first. Setting it afterwards to anything else throws.
            AllowsTransparency = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // By activation the window has its native handle, so FromVisual can return its
            // HwndSource.
            if (Settings.SoftwareGraphicsOverride)
            {
                HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
                HwndTarget hwndTarget = hwndSource.CompositionTarget;
                hwndTarget.RenderMode = RenderMode.SoftwareOnly;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no HeaderGrid, nothing is hooked up and the window cannot be
            // dragged.
            Grid headerPart = this.Template.FindName("HeaderGrid", this) as Grid;
            if (headerPart != null)
            {
                headerPart.MouseLeftButtonDown += mainBorder_MouseLeftButtonDown;
            }
        }

        public void mainBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, which holds because this handler is
            // attached only to MouseLeftButtonDown.
            DragMove();
        }
    }
}
