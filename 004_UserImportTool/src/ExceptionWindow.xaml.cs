/*
 * Shows an exception and its chain of inner exceptions as text in a dialog that can be dragged by
 * its header. The constructor builds the text with BuildExceptionString. ShowExceptionDialog opens
 * the dialog only when Settings.ShowDebugWindowOnError is on. Dragging relies on _movingWindow and
 * _movingOffset, which the header handlers share: mouse-down captures the mouse and records the
 * grab point, mouse-move repositions the window while the flag is set, and mouse-up clears the
 * flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace UserImportTool
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        bool _movingWindow = false;
        /// <summary>
        /// Pointer position relative to the window at mouse-down; each move subtracts it so the
        /// grabbed spot stays under the pointer.
        /// </summary>
        Point _movingOffset;

        public ExceptionWindow(Exception ex)
        {
            InitializeComponent();

            String text = String.Empty;
            if (ex != null)
            {
                text = BuildExceptionString(ex);
            }

            text = text ?? String.Empty;
            text = text.Trim();
            // Trimming runs first, so a null exception or one whose text is only whitespace gets
            // the fixed fallback message instead of an empty box.
            if (text.Length <= 0)
            {
                text = "Unknown error.";
            }
            txtDetail.Text = text;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private String BuildExceptionString(Exception ex)
        {
            if (ex == null)
            {
                return String.Empty;
            }
            // Set the top
            String message = String.Format("{1}{0}{0}{2}", Environment.NewLine, ex.Message, ex.StackTrace);
            // Each inner exception is appended after three line breaks. For example, outer "A"
            // with inner "B" gives "A", a blank line, A's trace, two blank lines, "B", a blank
            // line, then B's trace. A null stack trace is formatted as empty.
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                message += String.Format("{0}{0}{0}{1}{0}{0}{2}", Environment.NewLine, inner.Message, inner.StackTrace);
            }

            return message;
        }

        private void tbHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // Only capture the mouse if it got focus
            if (!tbHeader.CaptureMouse())
            {
                return;
            }
            _movingWindow = true;
            _movingOffset = e.GetPosition(this);
        }

        private void tbHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_movingWindow)
            {
                return;
            }

            // Set the position of the window without letting it go off the edge of the screen.
            Point newPos = this.GetMousePosition();
            newPos.X -= _movingOffset.X;
            newPos.Y -= _movingOffset.Y;
            Point screenLoc = this.SnapToScreenEdge(20, newPos);
            // Left and Top are assigned only when the snapped position differs from the current
            // one.
            if (screenLoc.X != Left || screenLoc.Y != Top)
            {
                Left = screenLoc.X;
                Top = screenLoc.Y;
            }
        }

        private void tbHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Runs on release of any mouse button, so the flag and capture are cleared even when
            // no drag started. MaxHeight is then recomputed for the new position.
            _movingWindow = false;
            tbHeader.ReleaseMouseCapture();
            brdMain.MaxHeight = this.GetAvailableScreenHeight();
        }

        private void Window_Loaded(object sender, RoutedEventArgs args)
        {
            if (Settings.SoftwareGraphicsOverride)
            {
                // The HwndSource exists only once the window has a handle, which is why software
                // rendering is applied on Loaded rather than in the constructor.
                var hwndSrc = PresentationSource.FromVisual(this) as HwndSource;
                HwndTarget hwndTarget = hwndSrc.CompositionTarget;
                hwndTarget.RenderMode = RenderMode.SoftwareOnly;
            }
        }

        public static void ShowExceptionDialog(Exception ex)
        {
            if (Settings.ShowDebugWindowOnError)
            {
                ExceptionWindow w = new ExceptionWindow(ex);
                // ShowDialog blocks the caller until the user closes the window.
                w.ShowDialog();
            }
        }
    }
}
