/*
 * Exposes connection and budget state to a WPF view as bindable properties, and each setter raises
 * PropertyChanged only when its value actually changes. The constructor reads the IsMelretix and
 * brand-name app settings and obtains the connection manager through GetManager. It also seeds
 * both status lights and tooltips as unknown. CheckConnections runs the manager's
 * AttemptConnectionsAsync on a BackgroundWorker, then UpdateConnections maps the resulting
 * per-client statuses onto brushes, tooltips, the welcome message, the budget name and styles, and
 * the Melretix visibilities. Many backing fields are static, so every instance shares those
 * values, but each instance raises change events only to its own subscribers.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Unity;
using log4net;
using OnlineSyncCommon;
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;

namespace JalleRix
{
    public class ViewManager : INotifyPropertyChanged, IViewManager
    {
        private readonly IClientOnlineMessages _clientOnlineMessages;
        private readonly IStatusMessages _statusMessages;
        private readonly ILog _log;
        private readonly ISettingsWrapper _settingsWrapper;
        /// <summary>
        /// These styles are resolved once, when the type is first initialized, so
        /// Application.Current must exist with these resource keys already loaded. FindResource
        /// throws on a missing key, and that failure surfaces as a type initialization error on
        /// first use of ViewManager.
        /// </summary>
        private static readonly Style ValidBudget = (Style)Application.Current.FindResource("Budget");
        private static readonly Style ValidBudgetBorder = (Style)Application.Current.FindResource("BudgetBorder");
        private static readonly Style InvalidBudget = (Style)Application.Current.FindResource("InvalidBudget");
        private static readonly Style InvalidBudgetBorder = (Style)Application.Current.FindResource("InvalidBudgetBorder");

        /// <summary>
        /// UpdateConnections uses these for both status lights: the gray brush for a client with
        /// neither status, green for Succeeded and orange for Failed.
        /// </summary>
        private static readonly RadialGradientBrush GradientStatusUnknown = (RadialGradientBrush)Application.Current.FindResource("RadialGradientGray");
        private static readonly RadialGradientBrush GradientStatusGood =    (RadialGradientBrush)Application.Current.FindResource("RadialGradientGreen");
        private static readonly RadialGradientBrush GradientStatusBad =     (RadialGradientBrush)Application.Current.FindResource("RadialGradientOrange");

        /// <summary>
        /// These light fields are static and so shared by all instances; each constructor resets
        /// them to the unknown brush.
        /// </summary>
        private static RadialGradientBrush _daltetecOnlineStatus;
        private static RadialGradientBrush _melretixStatus;
        private string _toPsFinancialButtonLeftContent = "To X";
        private string _toPsFinancialButtonRightContent = "From X";
        private string _configMessage;
        /// <summary>
        /// This stays null until the first UpdateConnections pass sets it to VersionString.
        /// </summary>
        private static string _statusMessage;
        /// <summary>
        /// UpdateConnections writes the same "No budget" literal in its failed and unknown
        /// branches, so the two should stay in step.
        /// </summary>
        private static string _budgetName = "No budget";
        private static string _daltetecOnlineTooltip;
        private static string _melretixTooltip;
        private static Visibility _melretixVis;
        /// <summary>
        /// Visibility.Visible is the enum's default value, so these start visible until the
        /// constructor assigns them through their setters.
        /// </summary>
        private Visibility _melretixVisForMelretix;
        private Visibility _melretixVisForDaltetec;
        /// <summary>
        /// The budget starts with the invalid style pair, and only a succeeded connection that
        /// returns a default budget swaps in the valid pair.
        /// </summary>
        private static Style _budgetStatus = InvalidBudget;
        private static Style _budgetBorderStatus = InvalidBudgetBorder;

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string prop)
        {
            // The null-conditional call lets a setter run with no subscribers, and the event is
            // raised on whatever thread called the setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        private bool _isIdle = true;

        public IConnectionManager Connections { get; set; }
        public bool IsIdle
        {
            get => _isIdle;
            set
            {
                // Every setter below follows this pattern: assigning the current value raises
                // nothing. For Style and brush values, != compares references, so a distinct but
                // equal object still notifies.
                if (_isIdle != value)
                {
                    _isIdle = value;
                    NotifyPropertyChanged(nameof(IsIdle));
                }
            }
        }

        public RadialGradientBrush DaltetecStatus 
        { 
            get => _daltetecOnlineStatus;
            set
            {
                if (_daltetecOnlineStatus != value)
                {
                    _daltetecOnlineStatus = value;
                    NotifyPropertyChanged(nameof(DaltetecStatus));
                }
            }
        }
        public RadialGradientBrush MelretixStatus
        {
            get => _melretixStatus;
            set
            {
                if (_melretixStatus != value)
                {
                    _melretixStatus = value;
                    NotifyPropertyChanged(nameof(MelretixStatus));
                }
            }
        }
        public Visibility MelretixVis
        {
            get => _melretixVis;
            set
            {
                if (_melretixVis != value)
                {
                    _melretixVis = value;
                    NotifyPropertyChanged(nameof(MelretixVis));
                }
            }
        }
        public Visibility MelretixVisForMelretix
        {
            get => _melretixVisForMelretix;
            set
            {
                if (_melretixVisForMelretix != value)
                {
                    _melretixVisForMelretix = value;
                    NotifyPropertyChanged(nameof(MelretixVisForMelretix));
                }
            }
        }
        public Visibility MelretixVisForDaltetec
        {
            get => _melretixVisForDaltetec;
            set
            {
                if (_melretixVisForDaltetec != value)
                {
                    _melretixVisForDaltetec = value;
                    NotifyPropertyChanged(nameof(MelretixVisForDaltetec));
                }
            }
        }
        public string DaltetecTooltip
        {
            get => _daltetecOnlineTooltip;
            set
            {
                if (_daltetecOnlineTooltip != value)
                {
                    _daltetecOnlineTooltip = value;
                    NotifyPropertyChanged(nameof(DaltetecTooltip));
                }
            }
        }
        public string MelretixTooltip
        {
            get => _melretixTooltip;
            set
            {
                if (_melretixTooltip != value)
                {
                    _melretixTooltip = value;
                    NotifyPropertyChanged(nameof(MelretixTooltip));
                }
            }
        }
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    NotifyPropertyChanged(nameof(StatusMessage));
                }
            }
        }
        public string ConfigMessage
        {
            get => _configMessage;
            set
            {
                if (_configMessage != value)
                {
                    _configMessage = value;
                    NotifyPropertyChanged(nameof(ConfigMessage));
                }
            }
        }
        public string BudgetName
        {
            get => _budgetName;
            set
            {
                if (_budgetName != value)
                {
                    _budgetName = value;
                    NotifyPropertyChanged(nameof(BudgetName));
                }
            }
        }
        public Style BudgetStatus
        {
            get => _budgetStatus;
            set
            {
                if (_budgetStatus != value)
                {
                    _budgetStatus = value;
                    NotifyPropertyChanged(nameof(BudgetStatus));
                }
            }
        }
        public Style BudgetBorderStatus
        {
            get => _budgetBorderStatus;
            set
            {
                if (_budgetBorderStatus != value)
                {
                    _budgetBorderStatus = value;
                    NotifyPropertyChanged(nameof(BudgetBorderStatus));
                }
            }
        }

        /// <summary>
        /// The labels start as "To X" and "From X", and nothing in this class changes them, so only
        /// outside callers of the setters do.
        /// </summary>
        public string ToPsFinancialButtonLeftContent
        {
            get => this._toPsFinancialButtonLeftContent;
            set
            {
                if (_toPsFinancialButtonLeftContent != value)
                {
                    _toPsFinancialButtonLeftContent = value;
                    NotifyPropertyChanged(nameof(this.ToPsFinancialButtonLeftContent));
                }
            }
        }

        public string ToPsFinancialButtonRightContent
        {
            get => this._toPsFinancialButtonRightContent;
            set
            {
                if (_toPsFinancialButtonRightContent != value)
                {
                    _toPsFinancialButtonRightContent = value;
                    NotifyPropertyChanged(nameof(this.ToPsFinancialButtonRightContent));
                }
            }
        }

        /// <summary>
        /// This is read once from statusMessages in the constructor and then reused for both failed
        /// tooltips.
        /// </summary>
        public string StatusMessageBad { get; }

        /// <summary>
        /// After every UpdateConnections pass, this string is what StatusMessage shows.
        /// </summary>
        public string VersionString { get; } = "Version 0.47";
        
        public ViewManager(IConnectionManager connectionManager, IClientOnlineMessages clientOnlineMessages, IStatusMessages statusMessages, IMelretixConnection melretixConnection, IDaltetecOnlineConnection daltetecOnlineConnection, ILog log, ISettingsWrapper settingsWrapper)
        {
            _clientOnlineMessages = clientOnlineMessages;
            _statusMessages = statusMessages;
            _log = log;
            _settingsWrapper = settingsWrapper;
            StatusMessageBad = _statusMessages.StatusMessageBad;

            // Connections holds whatever GetManager returns for the two connections, not the
            // injected manager itself, and every later status query goes through it.
            Connections = connectionManager.GetManager(melretixConnection, daltetecOnlineConnection);

            // bool.Parse throws if IsMelretix is missing or is not "true" or "false" in any case, so a
            // bad config stops construction.
            bool isMelretix = bool.Parse(ConfigurationManager.AppSettings.Get("IsMelretix"));
            // A missing brand key yields null, which interpolation renders as empty text; for
            // example, a missing BudgetingBrandName gives "Welcome to  Sync!".
            string bBrand = ConfigurationManager.AppSettings.Get("BudgetingBrandName");
            string fBrand = ConfigurationManager.AppSettings.Get("FinancialBrandName");


            // The backing fields are written directly here, so these initial values raise no
            // PropertyChanged, unlike the visibility assignments below, which go through the
            // setters.
            _configMessage = $"Welcome to {bBrand} Sync!";

            _daltetecOnlineStatus = GradientStatusUnknown;
            _daltetecOnlineTooltip = $"{bBrand}: {statusMessages.StatusMessageUnknown}";

            _melretixStatus = GradientStatusUnknown;
            _melretixTooltip = $"{fBrand}: {statusMessages.StatusMessageUnknown}";

            // Validity is checked only for the Melretix client, and it decides all three Melretix
            // visibilities.
            var isValid = Connections.HasValidConnectionSettings((int)Client.ClientMelretix);

            // At most one of MelretixVisForMelretix and MelretixVisForDaltetec is visible, and only when the
            // settings are valid. For example, isMelretix = true and isValid = true gives Visible,
            // Visible, Collapsed. Invalid settings collapse all three.
            MelretixVis       = isValid ? Visibility.Visible : Visibility.Collapsed;
            MelretixVisForMelretix = isMelretix && isValid ? Visibility.Visible : Visibility.Collapsed;
            MelretixVisForDaltetec = !isMelretix && isValid ? Visibility.Visible : Visibility.Collapsed;

        }

        /// <summary>
        /// Connects in the background; clear drops the existing connections first.
        /// </summary>
        public void CheckConnections(bool clear = false)
        {
            // A new worker is created per call, and DoWork runs AttemptConnectionsAsync on a pool
            // thread with clear passed as e.Argument. RunWorkerCompleted is raised through the
            // caller's synchronization context, so a call made from the UI thread runs
            // UpdateConnections back on that thread, where bound properties can be set.
            var worker = new BackgroundWorker();
            worker.DoWork += Connections.AttemptConnectionsAsync;
            worker.RunWorkerCompleted += UpdateConnections;
            worker.RunWorkerAsync(clear);
        }

        /// <summary>
        /// Status is read from Connections, not from e, so e.Error and e.Result are never examined.
        /// The settings are reparsed on every call, so a bad IsMelretix also throws here.
        /// </summary>
        public void UpdateConnections(object sender, RunWorkerCompletedEventArgs e)
        {
            bool isMelretix = bool.Parse(ConfigurationManager.AppSettings.Get("IsMelretix"));
            string bBrand = ConfigurationManager.AppSettings.Get("BudgetingBrandName");
            string fBrand = ConfigurationManager.AppSettings.Get("FinancialBrandName");

            // First set the DALTETEC status
            if (Connections.HasStatus((int)Client.ClientDaltetec, (int)ConnectionStatus.Failed))
            {
                // Failed is tested before Succeeded, so a client reporting both shows as failed.
                // The failed and unknown branches reset the message, budget name and styles to the
                // same defaults the fields start with.
                DaltetecStatus = GradientStatusBad;
                DaltetecTooltip = $"{bBrand}: " + StatusMessageBad;
                ConfigMessage = $"Welcome to {bBrand} Sync!";
                BudgetName = "No budget";
                BudgetStatus = InvalidBudget;
                BudgetBorderStatus = InvalidBudgetBorder;
            }
            else if (Connections.HasStatus((int) Client.ClientDaltetec, (int) ConnectionStatus.Succeeded))
            {
                DaltetecStatus = GradientStatusGood;
                DaltetecTooltip = $"{bBrand}: " + _statusMessages.StatusMessageGood;
                // Both lookups pass false, and the school and budget come from the same Daltetec
                // connection that supplies the child school count below.
                var school = Connections.GetDaltetecOnlineConnection().GetSchool(false);
                var currentBudget = Connections.GetDaltetecOnlineConnection().GetDefaultBudget(false);
                _log.Info($"Successfully connected to {school.Name}");
                string mesg = $"Successfully connected to {school.Name}";
                // For example, school "North" with 3 child schools and SBSO_username "user1"
                // yields "Successfully connected to North (+ 3 child schools) as user1."; with no
                // child schools, the bracketed part is left out.
                if (Connections.GetDaltetecOnlineConnection().ChildSchools.Count > 0)
                {
                    mesg += $" (+ {Connections.GetDaltetecOnlineConnection().ChildSchools.Count} child schools)";
                }
                mesg += $" as {_settingsWrapper.Get<string>("SBSO_username")}.";
                ConfigMessage = mesg;
                // When no default budget comes back, BudgetName and both budget styles keep their
                // previous values, so a budget shown from an earlier successful pass stays on
                // screen.
                if (currentBudget != null)
                {
                    // The name is shortened through GetShortName with 32 as its argument. The
                    // valid style and border are applied together so the two always match.
                    BudgetName = currentBudget.GetShortName(32);
                    BudgetStatus = ValidBudget;
                    BudgetBorderStatus = ValidBudgetBorder;
                }
            }
            else 
            {
                DaltetecStatus = GradientStatusUnknown;
                DaltetecTooltip = $"{bBrand}: " + _statusMessages.StatusMessageUnknown;
                ConfigMessage = $"Welcome to {bBrand} Sync!";
                BudgetName = "No budget";
                BudgetStatus = InvalidBudget;
                BudgetBorderStatus = InvalidBudgetBorder;
            }

            // Then test the MELRETIX status
            if (Connections.HasStatus((int)Client.ClientMelretix, (int)ConnectionStatus.Failed))
            {
                // This branch only updates the light and tooltip for the financial side, and the
                // budget fields are left as the Daltetec pass set them.
                MelretixStatus = GradientStatusBad;
                MelretixTooltip = $"{fBrand}: " + StatusMessageBad;
            }
            else if (Connections.HasStatus((int)Client.ClientMelretix, (int)ConnectionStatus.Succeeded))
            {
                MelretixStatus = GradientStatusGood;
                MelretixTooltip = $"{fBrand}: " + _statusMessages.StatusMessageGood;
            }
            else
            {
                MelretixStatus = GradientStatusUnknown;
                MelretixTooltip = $"{fBrand}: " + _statusMessages.StatusMessageUnknown;
            }

            // This recomputes the visibilities with the same rules as the constructor, so settings
            // that changed before a reconnect now show or hide the Melretix controls.
            var isValid = Connections.HasValidConnectionSettings((int)Client.ClientMelretix);

            MelretixVis       = isValid ? Visibility.Visible : Visibility.Collapsed;
            MelretixVisForMelretix = isMelretix && isValid ? Visibility.Visible : Visibility.Collapsed;
            MelretixVisForDaltetec = !isMelretix && isValid ? Visibility.Visible : Visibility.Collapsed;
            
            // Every pass ends by overwriting StatusMessage with the version string, whatever the
            // connection results were.
            StatusMessage =  VersionString;
        }

    }
}
