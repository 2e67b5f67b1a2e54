/*
 * Startup logic that allows one running instance per session and supports the rest of the app. A
 * named mutex detects a second launch, which uses a session-specific IPC remoting channel to ask
 * the first instance's ArgPasser to bring its main window forward, then shuts down. The first
 * instance registers that channel and a singleton ArgPasser before normal startup continues.
 * Unhandled exceptions from the UI thread and from other threads are routed to an exception
 * dialog. Help opens a local HTML page, using a browser path read from the registry and cached in
 * a static field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Collections;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using Microsoft.Win32;

namespace UserImportTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Remoting object published by the first instance; later instances call it through a
        /// proxy, so its methods run in the first process, not in the caller's.
        /// </summary>
        private class ArgPasser : MarshalByRefObject
        {
            public void ActivateWindow()
            {
                if (Current == null)
                    return;
                
                Dispatcher disp = Current.Dispatcher;
                
                if (disp == null)
                    return;

                // Remoting calls arrive on a non-UI thread, so the window work is queued to the
                // dispatcher. BeginInvoke returns at once, so the remote caller does not wait for
                // the window to change.
                System.Action callback = delegate
                                             {
                                                 Window window = Current.MainWindow;

                                                 if (Current.MainWindow == null)
                                                     return;
                 
                                                 // Failures while restoring visibility or state are
                                                 // swallowed, so Activate is still attempted.
                                                 try
                                                 {
                                                     window.Visibility = Visibility.Visible;
                                                     window.WindowState = WindowState.Normal;
                                                 }
                                                 catch
                                                 {
                                                 }

                                                 window.Activate();
                                             };

                disp.BeginInvoke(callback);
            }
        }

        private static IEnumerable<string> _pendingServers = Enumerable.Empty<string>();
        private static readonly object _lock = new object();

        public const string ApplicationName = "UserImportTool";

        private Mutex _mutex;

        /// <summary>
        /// Cached browser executable path; empty means it has not been found yet, so the registry
        /// lookup runs again on each help call until it succeeds.
        /// </summary>
        private static string _activeBrowser = string.Empty;

        /// <summary>
        /// Launches the user's default browser to display help
        /// </summary>
        public static void LaunchHelp()
        {
            LaunchHelp(string.Empty);
        }

        /// <summary>
        /// Launches the user's default browser to display help
        /// </summary>
        /// <param name="landingAnchor">Anchor to which to navigate before displaying help</param>
        public static void LaunchHelp(string landingAnchor)
        {
            string request = string.Empty;

            try
            {
                if(_activeBrowser == string.Empty)
                {
                    RegistryKey key = null;

                    try
                    {
                        // Reads the default command for http URLs.
                        key = Registry.ClassesRoot.OpenSubKey(@"\http\shell\open\command\");

                        if(key != null)
                        {
                            object value = key.GetValue(null);

                            if(value != null)
                            {
                                // Reduces the command to the executable path. Example:
                                // "C:\Browsers\b.exe" -- "%1" becomes c:\browsers\b.exe -- %1
                                // after lowercasing and quote removal, then is cut just after the
                                // last ".exe" to c:\browsers\b.exe.
                                string potentialBrowser = value.ToString().ToLowerInvariant().Trim();
                                Logger.Log.DebugFormat("Browser string = '{0}'", potentialBrowser);
                                potentialBrowser = potentialBrowser.Replace(@"""", "");
                                Logger.Log.DebugFormat("Browser string = '{0}'", potentialBrowser);

                                if(!potentialBrowser.EndsWith(".exe"))
                                {
                                    potentialBrowser = potentialBrowser.Substring(0, potentialBrowser.LastIndexOf(".exe") + 4);
                                }

                                Logger.Log.DebugFormat("Browser string = '{0}'", potentialBrowser);
                                _activeBrowser = potentialBrowser;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error(ex.Message, ex);
                    }
                    finally
                    {
                        if(key != null)
                        {
                            key.Close();
                        }
                    }
                }


                request = Path.GetDirectoryName(typeof(App).Assembly.Location);
                request = Path.Combine(request, "UserImportTool.htm");
                request = "file:///" + request.Replace(@"\", "/");

                if (landingAnchor == null)
                {
                    landingAnchor = string.Empty;
                }

                // Normalises the anchor: null becomes empty, and "setup" becomes "#setup".
                landingAnchor = landingAnchor.Trim();

                if (landingAnchor.Length > 0 && !landingAnchor.StartsWith("#"))
                {
                    landingAnchor = "#" + landingAnchor;
                }

                // The browser is started directly with page plus anchor only when there is an
                // anchor and a cached .exe path; otherwise the shell opens the page without an
                // anchor.
                if (landingAnchor.Length > 0 && _activeBrowser.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    Process browserProcess = new Process();

                    browserProcess.StartInfo.FileName = "\"" + _activeBrowser + "\"";
                    browserProcess.StartInfo.Arguments = "\"" + request + landingAnchor + "\"";

                    Logger.Log.DebugFormat("Filename='{0}', arguments='{1}'", browserProcess.StartInfo.FileName, browserProcess.StartInfo.Arguments);

                    browserProcess.Start();
                }
                else
                {
                    PerformLaunch(request);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);

                // Fallback after any failure: opens the page without its anchor through the shell,
                // if the URL was built before the failure.
                if (request != null && request.Trim().Length > 0)
                {
                    PerformLaunch(request);
                }
            }
        }

        /// <summary>
        /// Hands the string to the shell to open with its associated handler; errors are logged and
        /// not rethrown.
        /// </summary>
        public static void PerformLaunch(string request)
        {
            try
            {
                Process.Start(request);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Launches the user's default browser to display the product website
        /// </summary>
        public static void LaunchValteMexWebsite()
        {
            PerformLaunch("www.valtemex.com");
        }


		/// <summary>
		/// The Local prefix puts the mutex in the per-session namespace, so one instance is allowed
		/// in each logon session.
		/// </summary>
		private static string MutexName
		{
			get { return @"Local\ValteMex_UserImportTool_Mutex"; }
		}

		private static string ChannelName
		{
			// Includes the session id so each session's first instance listens on its own channel,
			// matching the per-session mutex.
			get { return string.Format("ValteMex_UserImportTool_{0}_Channel", Process.GetCurrentProcess().SessionId); }
		}

        

        protected override void OnStartup(StartupEventArgs e)
        {
            // Handlers are attached before anything else so exceptions during the rest of startup
            // are reported.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            bool createdNew = true;

			try
			{
				// The mutex is kept in a field so it stays referenced for the app's lifetime;
				// createdNew is false when another instance in this session already holds the
				// name.
				_mutex = new Mutex(false, MutexName, out createdNew);
			}
			catch
			{
				// Any failure to create the mutex is treated as another instance running.
				createdNew = false;
			}

            if (!createdNew)
            {
				try
				{
					// Gets a proxy to the first instance's ArgPasser; the call below is where a
					// connection failure would surface.
					ArgPasser ap =
						Activator.GetObject(typeof(ArgPasser), string.Format("ipc://{0}/ArgPasser", ChannelName)) 
						as ArgPasser;

					ap.ActivateWindow();
				}
				catch(Exception)
				{
					// Shown when the running instance cannot be reached, for example before it has
					// started listening.
					MessageBox.Show(string.Format("Only one instance of {0} per session is allowed.", ApplicationName), ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
				}
                finally
				{
					Shutdown();
				}

                // Returning here skips base.OnStartup, so this instance never shows a window.
                return;
            }

            try
            {
                Logger.InitLogger();

                // The channel and the ArgPasser registration must both exist before listening, so
                // later instances can reach the object by the ipc URL used above.
                IpcChannel serverChannel =
                    new IpcChannel(ChannelName);

				ChannelServices.RegisterChannel(serverChannel, false);

                RemotingConfiguration.RegisterWellKnownServiceType(
                    typeof(ArgPasser),
                    "ArgPasser",
                    WellKnownObjectMode.Singleton);

                serverChannel.StartListening(null);

                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                // If this setup throws, the error is only logged and base.OnStartup is not called.
                Logger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Handles exceptions that are thrown on the UI thread
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled is left false, so WPF still treats the exception as unhandled after the
            // dialog is shown.
            if (e != null)
                ShowUnhandledException(e.Exception);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ex is null when the thrown object is not an Exception. Invoke is synchronous, so the
            // throwing thread waits until the dialog work finishes.
            Exception ex = e.ExceptionObject as Exception;
            // The exception may come from a worker thread, and the windows belong to the UI
            // thread, so the rest runs there.
            Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowUnhandledException(ex);

                // On a terminating exception the error is logged and, if any window is open, the
                // user is told the app will close.
                if (e.IsTerminating)
                {
                    Logger.Log.Error(ex);

                    if (Current.Windows.Count > 0)
                    {
                        MessageBox.Show(string.Format("ValteMex {0} has encountered an error and must close. We are sorry for the inconvenience.", ApplicationName),
                                        ApplicationName,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Stop);
                    }
                }
            }));
        }

        /// <summary>
        /// Nothing is shown when no window is open, such as before the main window appears.
        /// </summary>
        static void ShowUnhandledException(Exception ex)
        {
            if (Current.Windows.Count > 0)
            {
                ExceptionWindow.ShowExceptionDialog(ex);
            }
        }
    }
}
