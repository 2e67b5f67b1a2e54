using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics;
using System.Reflection;
using Process = System.Diagnostics.Process;

namespace UserImportTool
{
    /// <summary>
    /// Interaction logic for WebContentControl.xaml
    /// </summary>
    public partial class WebContentControl : UserControl
    {
        #region Private Members
        private String _url;   // URL that browser controlls are on
        private bool _loading;   // Are we currently loading a new URL
        private bool _scriptDisabled;  // Are scripts currently disabled

        #endregion
        public WebContentControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each call fetches the page itself, and its HTML is later handed to the browser as a
        /// string. A non-HTTP URL (for example file:) makes the cast yield null and shows the error
        /// panel. _url is stored first so Reload retries this address even when the request fails.
        /// </summary>
        public void LoadUrl(String url)
        {
            _url = url;
            try
            {
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                if (req == null)
                {
                    DisplayError();
                    return;
                }
                // Runs on a thread-pool thread. An HTTP error status arrives as a WebException
                // that may still carry a response. Any other failure passes null, which
                // HandleResponse shows as an error.
                AsyncCallback cb = (IAsyncResult x) =>
                {
                    HttpWebResponse response = null;
                    try
                    {
                        response = req.EndGetResponse(x) as HttpWebResponse;
                    }
                    catch (WebException ex)
                    {
                        response = ex.Response as HttpWebResponse;
                    }
                    catch (Exception)
                    {
                        response = null;
                    }
                    HandleResponse(response);
                };
                // Exceptions from Create or BeginGetResponse (bad URI, unsupported scheme) are
                // thrown here, on the UI thread, so DisplayError can touch the controls directly.
                req.BeginGetResponse(cb, null);
            }
            catch (Exception)
            {
                DisplayError();
            }

        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            // Hide "not found"
            stkNotFound.Visibility = Visibility.Collapsed;
            // Show spinny
            stkLoading.Visibility = Visibility.Visible;
            wbBrowser.Visibility = Visibility.Collapsed;
            // Let the spinny show before trying to reconnect. The WPF is too fast and the user doesn't know anything was happening.
            ThreadPool.QueueUserWorkItem((x) =>
            {
                // The half-second wait runs on a pool thread so the UI thread is free to draw the
                // spinner. LoadUrl is then marshalled back because it may call DisplayError.
                Thread.Sleep(TimeSpan.FromSeconds(.5));
                this.BeginInvoke(() => LoadUrl(_url));
            });
        }

        /// <summary>
        /// Accepts null for any failure. Only a 200 status renders the page; redirects that were
        /// not followed and every other status show the error panel.
        /// </summary>
        private void HandleResponse(HttpWebResponse response)
        {
            // Check if we got this on the correct thread, if not move it over
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)(() => HandleResponse(response)));
                return;
            }
            // Get the web page; disposing the response releases its connection.
            using (response)
            {
                if (response != null && response.StatusCode == HttpStatusCode.OK)
                {
                    var sr = new StreamReader(response.GetResponseStream());
                    String html = sr.ReadToEnd();
                    // Replace target="_blank" since the browser control doesn't support tabs
                    // and it will just throw errors if it comes across one.
                    html = html.Replace("target=\"_blank\"", string.Empty);
                    // Set before NavigateToString so the Navigating event this raises is let through
                    // instead of being sent to the default browser. LoadCompleted clears it.
                    _loading = true;
                    wbBrowser.NavigateToString(html);
                }
                else
                {
                    DisplayError();
                }
            }
        }

        /// <summary>
        /// Something went wrong, display the "Not Found" page
        /// </summary>
        private void DisplayError()
        {
            stkLoading.Visibility = Visibility.Collapsed;
            wbBrowser.Visibility = Visibility.Collapsed;
            stkNotFound.Visibility = Visibility.Visible;
            // Spans all three rows and drops the row setting so the panel centres in the whole
            // control. LoadCompleted restores row 2.
            Grid.SetRowSpan(stkNotFound, 3);
            stkNotFound.ClearValue(Grid.RowProperty);
        }

        private void wbBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            _loading = false;
            stkNotFound.Visibility = Visibility.Collapsed;
            stkLoading.Visibility = Visibility.Collapsed;
            wbBrowser.Visibility = Visibility.Visible;
            Grid.SetRowSpan(wbBrowser, 3);
            stkNotFound.ClearValue(Grid.RowSpanProperty);
            Grid.SetRow(stkNotFound, 2);
        }

        private void wbBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Really wish I had a ProgressChanged event here. Since we have to turn off scripts 
            // to stop the menu banging and crashing when the browser stops and starts we have to do this hack
            // every time a new link is clicked since the browser is essentially recreated.
            DisableScriptsError();
            // Every navigation after the first load counts as a clicked link. It is cancelled, and
            // only absolute http or https links are opened externally.
            if (_loading)
            {
                // Site is being loaded
                return;
            }
            // We navigated to a new page, just redirect it to the default browser.
            e.Cancel = true;
            if (!IsWebUri(e.Uri))
            {
                return;
            }
            try
            {
                // Errors from the shell, such as no default browser, are ignored, so the click
                // does nothing.
                Process.Start(e.Uri.AbsoluteUri);
            }
            catch (Exception)
            {
            }
        }

        private static bool IsWebUri(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void wbBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            // Ok, silence those damn script errors!
            DisableScriptsError();
        }

        /// <summary>
        /// Reaches the private ActiveX browser field through reflection to set Silent. If the field
        /// name differs at run time, the method quietly does nothing. _scriptDisabled makes this
        /// happen only once, and it is not reset after that.
        /// </summary>
        private void DisableScriptsError()
        {
            if (_scriptDisabled || !Settings.HideScriptErrors)
            {
                return;
            }
            try
            {
                FieldInfo field = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null)
                {
                    return;
                }
                object programmableWebBrowser = field.GetValue(wbBrowser);
                if (programmableWebBrowser == null)
                {
                    return;
                }
                programmableWebBrowser.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, programmableWebBrowser, new object[] { true });
                _scriptDisabled = true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message);
            }
        }

        private void wbBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F5 and Ctrl-R are equivalent so we have to disable both. No way to add a link to the menu.
            e.Handled = e.Key == Key.F5 || (e.Key == Key.R && e.KeyboardDevice.Modifiers == ModifierKeys.Control);
        }
    }
}
