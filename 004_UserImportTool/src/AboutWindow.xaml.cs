/*
 * Shows the assembly version in txrVersion, opens a web page when the image is clicked, and closes
 * the window on any other left click. When Settings.SoftwareGraphicsOverride is set, the window
 * renders in software only.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace UserImportTool
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            txrVersion.Text = GetType().Assembly.GetName().Version.ToString();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Process.Start hands the address to the shell's default handler. Any failure to
                // launch is swallowed, so the window stays open and nothing is reported.
                Process.Start("http://www.valtemex.com/products/?CMP=PRD-X-SWI-PAFT-X-POP");
            }
            catch (Exception)
            { }
            // Marking the click handled keeps Window_MouseLeftButtonDown from also running, so
            // clicking the image does not close the window.
            e.Handled = true;
        }

        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { 
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Settings.SoftwareGraphicsOverride)
            {
                // This runs in Loaded because PresentationSource.FromVisual only returns an
                // HwndSource once the window has its native handle.
                System.Windows.Interop.HwndSource hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                System.Windows.Interop.HwndTarget hwndTarget = hwndSource.CompositionTarget;
                hwndTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
        }
    }
}
