/*
 * Code-behind for the main WPF window: it wires the injected services into bindings and then does
 * the startup work in order. That order is an initial connection check, a background update, and a
 * settings migration when the stored version string differs from the current one. It finishes by
 * branding the UI from app.config keys. A native message hook brings the window forward when
 * App.WmScheme arrives. Settings menu items open modal dialogs and re-check connections only when
 * the connection settings changed. Sync buttons run connection-manager methods on a
 * BackgroundWorker, with StartProgress and EndProgress switching the view manager between busy and
 * idle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;
using Squirrel;
using JalleRix.Properties;

namespace JalleRix
{
    public partial class MainWindow
    {
        public HwndSource Source { get; set; }
        private readonly IViewManager _viewManager;
        private readonly IConnectionManager _connectionManager;
        private readonly IClientOnlineMessages _messages;
        private readonly ISettingsWrapper _settingsWrapper;
        private readonly IMelretixConnection _melretixConnection;
        private readonly IDaltetecOnlineConnection _daltetecOnlineConnection;
        private readonly IEncrypter _encrypter;
        private readonly ILog _log;

        /// <summary>
        /// Native message hook. A message equal to App.WmScheme only brings the window forward. The
        /// hook leaves handled false and returns zero, so every message, that one included, still
        /// goes on to default processing.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == App.WmScheme)
            {
                ShowWindow();
            }
            return IntPtr.Zero;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native window handle exists only from this point on, which is why the hook is
            // attached here and not in the constructor.
            Source = PresentationSource.FromVisual(this) as HwndSource;
            Source.AddHook(WndProc);
            base.OnSourceInitialized(e);
        }

        public MainWindow(IViewManager viewManager,
            IConnectionManager connectionManager,
            IClientOnlineMessages messages,
            ISettingsWrapper settingsWrapper,
            IMelretixConnection melretixConnection,
            IDaltetecOnlineConnection daltetecOnlineConnection,
            IEncrypter encrypter,
            ILog log)
        {
            InitializeComponent();
            _viewManager = viewManager;
            _connectionManager = connectionManager;
            _messages = messages;
            _settingsWrapper = settingsWrapper;
            _melretixConnection = melretixConnection;
            _daltetecOnlineConnection = daltetecOnlineConnection;
            _encrypter = encrypter;
            _log = log;
            // Window bindings resolve against the view manager, while the message block binds to
            // the message collection instead.
            DataContext = _viewManager;
            MessagesTextBlock.DataContext = _messages;

            // Initial connect
            _viewManager.CheckConnections(false);

            try
            {
                // UpdateApp only queues the update and returns at once, so update failures never
                // reach the catch below.
                UpdateApp();

                // Migration runs only when the stored version differs from the current one. Typed
                // snapshots of Settings.Default are taken before Upgrade and written back after
                // it, so values held before the call override what Upgrade loads. Storing the
                // version then stops this block from running again on the next start.
                if (_settingsWrapper.Get<string>("Settings_version") != _viewManager.VersionString)
                {
                    var settings = GetStringSettings();
                    var intSettings = GetIntSettings();
                    var boolSettings = GetBoolSettings();
                    _settingsWrapper.Upgrade();
                    ApplyStringSettings(settings);
                    ApplyIntSettings(intSettings);
                    ApplyBoolSettings(boolSettings);
                    _settingsWrapper.Set("Settings_version", _viewManager.VersionString);
                    _settingsWrapper.Save();
                }

                // These keys come from app.config. A missing IsMelretix key throws in bool.Parse,
                // and an invalid help link throws in the Uri constructor; both are caught below,
                // which leaves the window unbranded but still open.
                var budgBrandName = ConfigurationManager.AppSettings.Get("BudgetingBrandName");
                var finBrandName = ConfigurationManager.AppSettings.Get("FinancialBrandName");

                var isMelretix = bool.Parse(ConfigurationManager.AppSettings.Get("IsMelretix"));

                if (isMelretix)
                {
                    // The first branch uses a fixed title and icon. It shows the Melretix panel
                    // and settings item, hides the Daltetec ones, and puts the budgeting brand
                    // name in the status bar.
                    Title = $@"PS Sync";
                    Icon = BitmapFrame.Create(new Uri(@"pack://application:,,,/JalleRix;component/irisSync.ico"));
                    DaltetecPanel.Visibility = Visibility.Collapsed;
                    MelretixPanel.Visibility = Visibility.Visible;

                    var helpLinkAddress = ConfigurationManager.AppSettings.Get("MelretixHelpLink");

                    // A missing or empty link hides the help block. Any other value must parse as
                    // an absolute URI, or the constructor throws into the catch below.
                    if (string.IsNullOrEmpty(helpLinkAddress))
                    {
                        HelpBlock.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        HelpBlock.Visibility = Visibility.Visible;
                        HelpHyperlink.NavigateUri = new Uri(helpLinkAddress);
                    }

                    DaltetecSettingsMenuItem.Visibility = Visibility.Collapsed;
                    MelretixSettingsMenuItem.Visibility = Visibility.Visible;

                    // Icons are cleared only in this branch. The Daltetec branch leaves menu icons
                    // as they are.
                    MelretixSettingsMenuItem.Icon = null;
                    MelretixSettingsMenuItem.Header = $@" {budgBrandName} settings...";
                    MelretixFinancialSettingsMenuItem.Icon = null;

                    DaltetecLogoStatusBarImage.Visibility = Visibility.Collapsed;
                    MelretixBudgetingStatusBarLabel.Visibility = Visibility.Visible;
                    MelretixBudgetingStatusBarLabel.Content = budgBrandName;
                }
                else
                {
                    // The title comes from the budgeting brand. For example, BudgetingBrandName
                    // "Acme" gives the title "Acme Sync".
                    Title = $@"{budgBrandName} Sync";
                    Icon = BitmapFrame.Create(new Uri(@"pack://application:,,,/JalleRix;component/daltetecLogo.ico"));
                    DaltetecPanel.Visibility = Visibility.Visible;
                    MelretixPanel.Visibility = Visibility.Collapsed;

                    var helpLinkAddress = ConfigurationManager.AppSettings.Get("DaltetecHelpLink");

                    if (string.IsNullOrEmpty(helpLinkAddress))
                    {
                        HelpBlock.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        HelpBlock.Visibility = Visibility.Visible;
                        HelpHyperlink.NavigateUri = new Uri(helpLinkAddress);
                    }

                    DaltetecSettingsMenuItem.Visibility = Visibility.Visible;
                    MelretixSettingsMenuItem.Visibility = Visibility.Collapsed;

                    DaltetecLogoStatusBarImage.Visibility = Visibility.Visible;
                    MelretixBudgetingStatusBarLabel.Visibility = Visibility.Collapsed;
                }

                // These steps run for both brands. With FinancialBrandName "Ledger", the buttons
                // read "To Ledger" and "From Ledger". A missing key yields null, which
                // interpolates as empty text, giving " settings..." and "To ".
                MelretixFinancialSettingsMenuItem.Header = $@" {finBrandName} settings...";
                MelretixFinancialStatusBarLabel.Content = finBrandName;

                _viewManager.ToPsFinancialButtonLeftContent = $@"To {finBrandName}";
                _viewManager.ToPsFinancialButtonRightContent = $@"From {finBrandName}";
            }
            catch (Exception ex)
            {
                // Any exception from the migration or the branding lands here, so the branding
                // steps after the throwing line are skipped. The text goes both to the on-screen
                // message list and to the log.
                _messages.AddSection("A problem occurred trying to access and upgrade your configuration file:");
                _log.Error("A problem occurred trying to access and upgrade your configuration file:");
                _messages.AddError(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes back only properties whose current value is a string and whose name is in the
        /// snapshot. Properties that are null now fail the type test and are not restored, and
        /// names absent from the snapshot keep the upgraded value.
        /// </summary>
        private static void ApplyStringSettings(Dictionary<string, string> settings)
        {
            foreach (SettingsProperty key in Settings.Default.Properties)
            {
                if (Settings.Default[key.Name] is string && settings.ContainsKey(key.Name))
                {
                    Settings.Default[key.Name] = settings[key.Name];
                }
            }
        }

        /// <summary>
        /// Same rule as the string version, for properties currently holding a boxed int.
        /// </summary>
        private static void ApplyIntSettings(Dictionary<string, int> settings)
        {
            foreach (SettingsProperty key in Settings.Default.Properties)
            {
                if (Settings.Default[key.Name] is int && settings.ContainsKey(key.Name))
                {
                    Settings.Default[key.Name] = settings[key.Name];
                }
            }
        }

        /// <summary>
        /// Same rule again, for properties currently holding a bool.
        /// </summary>
        private static void ApplyBoolSettings(Dictionary<string, bool> settings)
        {
            foreach (SettingsProperty key in Settings.Default.Properties)
            {
                if (Settings.Default[key.Name] is bool && settings.ContainsKey(key.Name))
                {
                    Settings.Default[key.Name] = settings[key.Name];
                }
            }
        }

        /// <summary>
        /// Captures each property whose current value is a string. Null values fail the test and
        /// are not captured.
        /// </summary>
        private static Dictionary<string, string> GetStringSettings()
        {
            var settings = new Dictionary<string, string>();
            foreach (SettingsProperty key in Settings.Default.Properties)
            {
                if (Settings.Default[key.Name] is string)
                {
                    settings[key.Name] = Settings.Default[key.Name].ToString();
                }
            }

            return settings;
        }

        /// <summary>
        /// Only values boxed exactly as int match. Other numeric types such as long or double are
        /// not captured by any of the three snapshots.
        /// </summary>
        private static Dictionary<string, int> GetIntSettings()
        {
            var settings = new Dictionary<string, int>();
            foreach (SettingsProperty key in Settings.Default.Properties)
            {
                if (Settings.Default[key.Name] is int)
                {
                    settings[key.Name] = (int)Settings.Default[key.Name];
                }
            }

            return settings;
        }

        private static Dictionary<string, bool> GetBoolSettings()
        {
            var settings = new Dictionary<string, bool>();
            foreach (SettingsProperty key in Settings.Default.Properties)
            {
                if (Settings.Default[key.Name] is bool)
                {
                    settings[key.Name] = (bool)Settings.Default[key.Name];
                }
            }

            return settings;
        }

        /// <summary>
        /// Restores a minimized window, then sets Topmost true and back to its old value. That
        /// raises the window above others without leaving it pinned on top.
        /// </summary>
        public void ShowWindow()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            var topmost = Topmost;
            Topmost = true;
            Topmost = topmost;
        }

        /// <summary>
        /// Fire-and-forget: the task is neither awaited nor returned, so exceptions inside it are
        /// never seen by the caller. The UpdateManager is disposed once the update finishes, and
        /// the update source comes from the UpdateUrl app setting.
        /// </summary>
        public static void UpdateApp()
        {
            Task.Run(async () =>
            {
                using (var mgr = new UpdateManager(ConfigurationManager.AppSettings.Get("UpdateUrl")))
                {
                    await mgr.UpdateApp();
                }
            });
        }

        private void ExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The old connection settings are captured before the modal dialog opens and compared
        /// after it closes. Connections are re-checked with true only when they differ; otherwise
        /// only a warning is logged.
        /// </summary>
        private void OnlineSettingsClick(object sender, RoutedEventArgs e)
        {
            var daltetecOnline = _connectionManager.GetManager(_melretixConnection, _daltetecOnlineConnection).GetDaltetecOnlineConnection();

            var oldSettings = daltetecOnline.GetConnectionSettings();
            var onlineSettings = new OnlineSettings(_messages, _encrypter, _log, _settingsWrapper)
            {
                Owner = this
            };
            onlineSettings.ShowDialog();
            System.Threading.Thread.Sleep(50);
            if (daltetecOnline.ConnectionSettingsChanged(oldSettings))
            {
                _log.Info("Settings saved.");
                _viewManager.CheckConnections(true);
            }
            else
            {
                _log.Warn("Settings not saved.");
            }
        }

        /// <summary>
        /// Same before-and-after pattern as the online settings. Here a change posts an info
        /// message before the re-check, and an unchanged result produces no message.
        /// </summary>
        private void MelretixSettingsClick(object sender, RoutedEventArgs e)
        {
            var melretix = _connectionManager.GetManager(_melretixConnection, _daltetecOnlineConnection).GetMelretixConnection();

            var oldSettings = melretix.GetConnectionSettings();
            var melretixSettings = new MelretixSettings(_encrypter, _messages, _settingsWrapper, _log)
            {
                Owner = this
            };
            melretixSettings.ShowDialog();
            System.Threading.Thread.Sleep(50);
            if (melretix.ConnectionSettingsChanged(oldSettings))
            {
                _messages.AddInfo("Attempting to connect to MELRETIX with new connection settings...");
                _viewManager.CheckConnections(true);
            }
        }

        /// <summary>
        /// Looks only at appenders on the root logger and takes the first FileAppender. Its file
        /// path goes to Process.Start, and nothing happens when no file appender is configured.
        /// </summary>
        private void LoggingClick(object sender, RoutedEventArgs e)
        {
            var appender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
            string filePath = appender != null ? appender.File : null;

            if (filePath != null)
            {
                Process.Start(filePath);
            }
        }

        /// <summary>
        /// Prepares a sync run: it clears messages, marks the view busy and returns a worker with
        /// EndProgress already attached. The caller must add DoWork and start the worker.
        /// </summary>
        private BackgroundWorker StartProgress()
        {
            _messages.Clear();
            _viewManager.IsIdle = false;
            _viewManager.StatusMessage = "Working...";

            var worker = new BackgroundWorker();
            worker.RunWorkerCompleted += EndProgress;

            return worker;
        }

        /// <summary>
        /// RunWorkerCompleted fires whether DoWork finished or threw, so the view always returns to
        /// idle with the version as status. e.Error is not read here.
        /// </summary>
        private void EndProgress(object sender, RunWorkerCompletedEventArgs e)
        {
            _viewManager.IsIdle = true;
            _viewManager.StatusMessage = _viewManager.VersionString;
        }

        /// <summary>
        /// Runs MelretixSyncTo on a background thread. Its progress reaches the user only through
        /// whatever that method posts.
        /// </summary>
        private void Daltetec2MelretixClick(object sender, RoutedEventArgs e)
        {
            var worker = StartProgress();
            worker.DoWork += _connectionManager.GetManager(_melretixConnection, _daltetecOnlineConnection).MelretixSyncTo;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same as above, but runs MelretixSyncFrom.
        /// </summary>
        private void Melretix2DaltetecClick(object sender, RoutedEventArgs e)
        {
            var worker = StartProgress();
            worker.DoWork += _connectionManager.GetManager(_melretixConnection, _daltetecOnlineConnection).MelretixSyncFrom;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Scrolls to the end whenever the message area changes size, so the newest message stays
        /// in view as content grows.
        /// </summary>
        private void MessageScroller_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            scrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// Hands the link target to Process.Start. e.Handled is left unset.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }
    }
}
