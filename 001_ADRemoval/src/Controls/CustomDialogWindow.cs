using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADRemoval.Controls
{
    /// <summary>
    /// Base window for the application's custom dialogs.
    /// </summary>
    public class CustomDialogWindow : Window
    {
        /// <summary>
        /// Creates the instance of the CustomDialogWindow class.
        /// </summary>
        public CustomDialogWindow()
        {            
            // Dialogs are fixed size; the template supplies its own close button and drag area.
            ResizeMode = ResizeMode.NoResize;
        }
        #region protected

        /// <summary>
        /// Handles the Activated event.
        /// <para>
        /// Switches the window to software rendering
        /// when the software graphics override is set.
        /// </para>
        /// </summary>
        /// <param name="e">EventArgs</param>
        protected override void OnActivated(System.EventArgs e)
        {
            base.OnActivated(e);
            // Applied on each activation, so switching the setting takes effect the next time the
            // window is activated.
            if (Settings.SoftwareGraphicsOverride)
            {
                // Retrieve the current composition target from our presentation source.
            	HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            	// Assumes the window is already shown; an unshown window has no HwndSource and
            	// source would be null.
            	HwndTarget target = source.CompositionTarget;
            	target.RenderMode = RenderMode.SoftwareOnly;
                
            }
        }

        

        #endregion

        #region Events

        /// <summary>
        /// Handles when the template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Template parts are optional; a template without btnClose or MainGrid simply lacks
            // closing or dragging.
            var btnClose = Template.FindName("btnClose", this) as Button;
            if (btnClose != null)
                btnClose.Click += btnClose_Click;

            var mainGrid = Template.FindName("MainGrid", this) as Grid;
            if (mainGrid != null)
                mainGrid.MouseLeftButtonDown += mainGrid_MouseLeftButtonDown;
            
        }

        private void mainGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user move the window by dragging the grid, since it may have no
            // standard title bar.
            DragMove();
        }

        #endregion

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
