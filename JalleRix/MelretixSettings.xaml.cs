/*
 * A dialog for the finance database link that copies the stored values into its controls when it
 * is built, and writes them all back and saves when OK is clicked. The password is decrypted for
 * display and passes through EncryptString before it is stored. The two enum properties hold the
 * int settings in enum form for the radio-button bindings. The budget year is kept one lower in
 * storage than it is shown.
 */
using System.Configuration;
using System.Windows;
using log4net;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;

namespace JalleRix
{
    /// <summary>
    /// The finance database's connection (password stored encrypted), what to sync and how, the
    /// budgets and the analysis names. The radio button groups bind to the two properties below.
    /// </summary>
    public partial class MelretixSettings
    {
        private readonly IEncrypter _encrypter;
        private readonly IClientOnlineMessages _messages;
        private readonly ISettingsWrapper _settingsWrapper;
        private readonly ILog _log;

        public BudgetMonitorDate BudgetMonitorDate { get; set; }
        public ClearBudget ClearBudget { get; set; }

        public MelretixSettings(IEncrypter encrypter, IClientOnlineMessages messages, ISettingsWrapper settingsWrapper, ILog log)
        {
            InitializeComponent();
            _encrypter = encrypter;
            _messages = messages;
            _settingsWrapper = settingsWrapper;
            _log = log;

            ServerTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_server");
            CompanyTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_company");
            DatabaseTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_database");
            UsernameTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_DB_username");
            // Reads back the EncryptString output that OkClick stores under the same key.
            PasswordBox.Password = _encrypter.DecryptString(_settingsWrapper.Get<string>("MELRETIX_DB_password"));

            BudgetCodeCheckBox.IsChecked = _settingsWrapper.Get<bool>("MELRETIX2DALTETEC_budgetcode");
            CostCentreCheckBox.IsChecked = _settingsWrapper.Get<bool>("MELRETIX2DALTETEC_costctr");
            OverwriteCheckBox.IsChecked = _settingsWrapper.Get<bool>("MELRETIX_overwrite_budgetcodes");
            BudgetEntryCheckBox.IsChecked = _settingsWrapper.Get<bool>("DALTETEC2MELRETIX_budgetentry");
            BudgetMonitorCheckBox.IsChecked = _settingsWrapper.Get<bool>("MELRETIX2DALTETEC_bmon");
            // The stored int is cast straight to the enum with no range check, so any stored
            // number yields a value, even one that matches no named member; the settings default
            // is 1.
            BudgetMonitorDate = (BudgetMonitorDate)_settingsWrapper.Get<int>("MELRETIX2DALTETEC_bmon_date");
            MonthComboBox.ItemsSource = ConnectionManager.Months();
            // WPF leaves the combo box with no selection when the stored string, such as the empty
            // default, is not one of the items from Months(); OkClick then saves an empty string
            // for the month.
            MonthComboBox.SelectedItem = _settingsWrapper.Get<string>("MELRETIX2DALTETEC_bmon_month");
            // The year defaults to 0, so a year that was never saved shows as 0.
            YearTextBox.Text = _settingsWrapper.Get<int>("MELRETIX2DALTETEC_bmon_year").ToString();

            AllocatedBudgetTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_allocated_budget");
            FixedBudgetTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_fixed_budget");
            // AppSettings.Get returns null for a missing key, and interpolating null inserts
            // nothing, so the label still builds without that key.
            BudgetYearLabel.Content = $"Year of {ConfigurationManager.AppSettings.Get("BudgetingBrandName")} budget to import";
            // Stored from 0, shown from 1, as CheckBudgetYear's message counts it.
            BudgetYearTextBox.Text = (_settingsWrapper.Get<int>("MELRETIX_budget_year") + 1).ToString();
            ClearBudget = (ClearBudget)_settingsWrapper.Get<int>("MELRETIX_clear_budget");
            ClearOnlyFilterCheckBox.IsChecked = _settingsWrapper.Get<bool>("MELRETIX_clear_only_budgetcode_filter");
            UseParentBudgetCheckBox.IsChecked = _settingsWrapper.Get<bool>("MELRETIX_use_parent_budget");

            CfrNameTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_cfr_name");
            GagNameTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_gag_name");
            CostCentreNameTextBox.Text = _settingsWrapper.Get<string>("MELRETIX_costctr_name");

            // Assigned last, after both enum properties are filled: they raise no change
            // notification, so the radio-button bindings read their values only when DataContext
            // is set.
            DataContext = this;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            _log.Info("Saving financial settings");
            _settingsWrapper.Set("MELRETIX_server", ServerTextBox.Text.Trim());
            _settingsWrapper.Set("MELRETIX_company", CompanyTextBox.Text.Trim());
            _settingsWrapper.Set("MELRETIX_database", DatabaseTextBox.Text.Trim());
            _settingsWrapper.Set("MELRETIX_DB_username", UsernameTextBox.Text.Trim());
            // Unlike the text fields, the password is not trimmed, so leading or trailing spaces
            // stay part of it.
            _settingsWrapper.Set("MELRETIX_DB_password", _encrypter.EncryptString(PasswordBox.Password));

            // IsChecked is a bool?, and comparing it with true stores false both for an unchecked
            // box and for the indeterminate null state.
            _settingsWrapper.Set("MELRETIX2DALTETEC_budgetcode", BudgetCodeCheckBox.IsChecked == true);
            _settingsWrapper.Set("MELRETIX2DALTETEC_costctr", CostCentreCheckBox.IsChecked == true);
            _settingsWrapper.Set("MELRETIX_overwrite_budgetcodes", OverwriteCheckBox.IsChecked == true);
            _settingsWrapper.Set("DALTETEC2MELRETIX_budgetentry", BudgetEntryCheckBox.IsChecked == true);
            _settingsWrapper.Set("MELRETIX2DALTETEC_bmon", BudgetMonitorCheckBox.IsChecked == true);
            _settingsWrapper.Set("MELRETIX2DALTETEC_bmon_date", (int)BudgetMonitorDate);
            _settingsWrapper.Set("MELRETIX2DALTETEC_bmon_month", MonthComboBox.SelectedItem as string ?? "");
            // If TryParse fails, bmonYear is left at 0, so a blank or non-numeric year is saved as
            // 0 without any message.
            int.TryParse(YearTextBox.Text, out var bmonYear);
            _settingsWrapper.Set("MELRETIX2DALTETEC_bmon_year", bmonYear);

            _settingsWrapper.Set("MELRETIX_allocated_budget", AllocatedBudgetTextBox.Text.Trim());
            _settingsWrapper.Set("MELRETIX_fixed_budget", FixedBudgetTextBox.Text.Trim());
            int.TryParse(BudgetYearTextBox.Text, out var budgetYear);
            // This undoes the +1 applied when the value is shown: typing 3 stores 2. Text that
            // does not parse leaves budgetYear at 0 and stores -1, which the constructor then
            // shows as 0.
            _settingsWrapper.Set("MELRETIX_budget_year", budgetYear - 1);
            _settingsWrapper.Set("MELRETIX_clear_budget", (int)ClearBudget);
            _settingsWrapper.Set("MELRETIX_clear_only_budgetcode_filter", ClearOnlyFilterCheckBox.IsChecked == true);
            _settingsWrapper.Set("MELRETIX_use_parent_budget", UseParentBudgetCheckBox.IsChecked == true);

            _settingsWrapper.Set("MELRETIX_cfr_name", CfrNameTextBox.Text.Trim());
            _settingsWrapper.Set("MELRETIX_gag_name", GagNameTextBox.Text.Trim());
            _settingsWrapper.Set("MELRETIX_costctr_name", CostCentreNameTextBox.Text.Trim());
            _settingsWrapper.Save();
            // Setting DialogResult to true closes a window opened with ShowDialog and makes that
            // call return true.
            DialogResult = true;
        }
    }
}
