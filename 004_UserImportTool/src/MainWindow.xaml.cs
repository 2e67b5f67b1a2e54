/*
 * Runs a three-step import: load the users file with the entered credentials, map its columns to
 * server properties, then create the checked users. Each step reads its inputs on the UI thread,
 * passes the credentials to the shared controller with UpdateCredentials, and runs the controller
 * call on a background thread, one job at a time. Results come back through callbacks that queue
 * work on the window's thread with BeginInvoke: UpdateProgress for status, ShowAppliedCredentials
 * for the title, and ShowProperties to fill the mapping tab. Cancel only sets a flag on the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ADImportServiceLib.Data;
using ADImportServiceLib.Exchange;
using Microsoft.Win32;
using UserImportTool.Controls;
using UserImportTool.Controls.ValidationRules;
using UserImportTool.Model;

namespace UserImportTool
{
    /// <summary>
    /// The tool's window: credentials and the users file, the column mapping, then the users to
    /// create. The work runs on a worker thread through UserImportController.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly UserImportController _controller;
        /// <summary>
        /// The last job started; RunInBackground checks whether it is still alive before starting
        /// another.
        /// </summary>
        private Thread _worker;

        public MainWindow()
        {
            InitializeComponent();
            // The controller gets the fields as they are when the window is built, so every action
            // refreshes them with UpdateCredentials before it runs.
            _controller = UserImportController.GetController(ReadCredentials(), UpdateProgress);
            tbFile.Text = Settings.LastFileName;
        }

        private bool IsAdOnly
        {
            get { return rbAdOnly.IsChecked == true; }
        }

        private CredentialsInfo ReadCredentials()
        {
            return new CredentialsInfo
            {
                Hostname = tbHost.Text,
                Domain = tbDomain.Text,
                Username = tbUser.Text,
                Password = pbPassword.Password,
                IgnoreCreds = cbIgnoreCreds.IsChecked == true
            };
        }

        /// <summary>
        /// Passed to the controller as its progress callback, so it can run on the worker thread;
        /// BeginInvoke queues the update on the window's thread and returns at once. The status is
        /// cast to TaskProcessStatus by its numeric value.
        /// </summary>
        private void UpdateProgress(ImportProcessStatus status, string message)
        {
            this.BeginInvoke(() =>
            {
                taskProgress.Status = (TaskProcessStatus)status;
                taskProgress.TaskDescription = message;
            });
        }

        /// <summary>
        /// One job at a time; Cancel asks the running one to stop.
        /// </summary>
        private void RunInBackground(Action work)
        {
            // A click while a job runs is dropped, not queued, and the user sees no message.
            if (_worker != null && _worker.IsAlive)
            {
                return;
            }
            // As a background thread it does not keep the process running once the window closes.
            _worker = new Thread(() => work()) { IsBackground = true };
            _worker.Start();
        }

        private void IgnoreCreds_Changed(object sender, RoutedEventArgs e)
        {
            // On the Exchange server itself the tool uses the local shell and creates mailboxes.
            bool local = cbIgnoreCreds.IsChecked == true;
            // Leaving local mode unchecks nothing, so the mailbox choice stays until the user
            // changes it.
            tbHost.IsEnabled = tbDomain.IsEnabled = tbUser.IsEnabled = pbPassword.IsEnabled = rbAdOnly.IsEnabled = !local;
            if (local)
            {
                rbMailbox.IsChecked = true;
            }
        }

        private void TestCredentials_Click(object sender, RoutedEventArgs e)
        {
            // Mode and credentials are read here because WPF controls can't be read from the
            // worker thread; the lambda captures the copies.
            bool adOnly = IsAdOnly;
            _controller.UpdateCredentials(ReadCredentials());
            RunInBackground(() => _controller.TestCredentials(adOnly));
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Users files (*.csv;*.xls;*.xlsx)|*.csv;*.xls;*.xlsx", FileName = Path.GetFileName(tbFile.Text) };
            if (File.Exists(tbFile.Text))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(tbFile.Text);
            }
            if (dialog.ShowDialog(this) == true)
            {
                tbFile.Text = dialog.FileName;
            }
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            // A bad name shows as a warning in the progress area and no job starts.
            var valid = new ValidFileName().Validate(tbFile.Text, CultureInfo.CurrentCulture);
            if (!valid.IsValid)
            {
                UpdateProgress(ImportProcessStatus.Warning, valid.ErrorContent.ToString());
                return;
            }
            string fileName = tbFile.Text;
            bool adOnly = IsAdOnly;
            _controller.UpdateCredentials(ReadCredentials());
            RunInBackground(() =>
            {
                MailboxDatabase[] databases;
                string organizationalUnit;
                ParsedResult parsed;
                // Reads the file and gets the server's properties, mailbox databases and default
                // OU through the out values; a null result leaves the window as it is.
                var properties = _controller.ImportUsersPreload(fileName, adOnly, ShowAppliedCredentials, out databases, out organizationalUnit, out parsed);
                if (properties != null)
                {
                    // The out values are captured after the call returns and handed to the UI
                    // thread to build the mapping tab.
                    this.BeginInvoke(() => ShowProperties(properties, parsed, databases, organizationalUnit, adOnly));
                }
            });
        }

        private void ShowAppliedCredentials(CredentialsInfo credentials)
        {
            // Runs as a callback on the worker thread, so the title change is queued to the
            // window's thread.
            this.BeginInvoke(() => Title = App.ApplicationName + " - " + credentials.FullLogin + " @ " + credentials.Hostname);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The running job has to check this flag itself; RunInBackground still refuses new
            // work until that thread ends.
            _controller.Cancel = true;
        }

        /// <summary>
        /// The mandatory properties are the default list; every other server property can be added.
        /// </summary>
        private void ShowProperties(List<PropertiesDataContainer> properties, ParsedResult parsed, MailboxDatabase[] databases, string organizationalUnit, bool adOnly)
        {
            // Mandatory names become the default list, with Name and Description both set to the
            // name. Properties already in that list are left out of the advanced list so none
            // shows twice. Example: in directory-only mode, sAMAccountName and Password are
            // defaults and every other returned property is advanced.
            var mandatory = adOnly ? MandatoryFieldsHelper.ADMandatoryFields : MandatoryFieldsHelper.ExchangeMandatoryFields;
            var defaults = new ObservableCollection<MappingDataUIObject>(mandatory.Select(name => new MappingDataUIObject { Name = name, Description = name }));
            var advanced = new ObservableCollection<MappingDataUIObject>(properties.Where(p => !mandatory.Contains(p.Name))
                .Select(p => new MappingDataUIObject { Name = p.Name, Description = p.Value, Type = p.Type }));
            mapControl.UpdateProperties(parsed, defaults, advanced, adOnly);

            tbOu.Text = organizationalUnit;
            cbDatabase.ItemsSource = databases;
            // Selects the first database; in directory-only mode the box stays disabled and
            // ToUserData ignores it.
            cbDatabase.SelectedIndex = 0;
            cbDatabase.IsEnabled = !adOnly;
            tabMap.IsSelected = true;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            icUsers.ItemsSource = mapControl.GetCurrenuUserObjects();
            tabUsers.IsSelected = true;
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // The list is empty until Next has filled it, so the method ends here.
            var users = icUsers.ItemsSource as IEnumerable<UserDataUIObject>;
            if (users == null)
            {
                return;
            }
            var checkedUsers = users.Where(u => u.UserImport).ToList();
            bool allValid = true;
            // Users with no UIControlReference are not validated but are still imported.
            foreach (var user in checkedUsers.Where(u => u.UIControlReference != null))
            {
                bool valid = user.UIControlReference.ValidateUser();
                user.TextColor = valid ? Brushes.Black : Brushes.Red;
                // Every checked user is validated and coloured, not only up to the first failure,
                // so all the problems show at once.
                allValid = allValid && valid;
            }
            if (!allValid)
            {
                UpdateProgress(ImportProcessStatus.Warning, "Fill in the values marked for the users in red.");
                return;
            }
            bool adOnly = IsAdOnly;
            // Built on the UI thread because ToUserData reads cbDatabase and tbOu.
            var data = checkedUsers.Select(u => ToUserData(u, adOnly)).ToList();
            _controller.UpdateCredentials(ReadCredentials());
            RunInBackground(() => _controller.ImportUsers(adOnly, data));
        }

        /// <summary>
        /// The user's values, named by their server property, with the OU and database chosen.
        /// </summary>
        private UserData ToUserData(UserDataUIObject user, bool adOnly)
        {
            var database = cbDatabase.SelectedItem as MailboxDatabase;
            // MappedName takes CommandParameterName, which is the name ToUserData compares with
            // the mandatory fields.
            var values = user.Atrributes.Select(a => new UserProperty { Name = a.Description, MappedName = a.CommandParameterName, Value = a.AttribueValue, Type = a.Type }).ToList();
            // A database name is passed only for a mailbox import with a database selected;
            // otherwise it is null.
            return MandatoryFieldsHelper.ToUserData(values, adOnly, tbOu.Text, adOnly || database == null ? null : database.GetFullName());
        }

        private void LogLevel_Click(object sender, RoutedEventArgs e)
        {
            // A level outside 0 to 4 leaves the logger unchanged and shows a warning.
            var valid = new RangeValidationRule { Min = 0, Max = 4 }.Validate(nudLogLevel.Value, CultureInfo.CurrentCulture);
            if (valid.IsValid)
            {
                Logger.UpdateLevel(nudLogLevel.Value);
            }
            else
            {
                UpdateProgress(ImportProcessStatus.Warning, valid.ErrorContent.ToString());
            }
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tab = tabs.SelectedItem as TabItem;
            var descriptor = tab == null ? null : tab.Tag as TabItemDescriptor;
            // SelectionChanged bubbles up from inner selectors such as lists, and the Source check
            // ignores those. Only a tab whose Tag is a dynamic TabItemDescriptor loads
            // ProductSite, and it reloads on each selection.
            if (e.Source == tabs && descriptor != null && descriptor.IsDynamic)
            {
                webContent.LoadUrl(WebBug.ProductSite);
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void ProductSite_Click(object sender, RoutedEventArgs e)
        {
            App.LaunchValteMexWebsite();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }
    }
}
