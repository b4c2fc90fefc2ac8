/*
 * Loads the stored values into the controls when the dialog is built. On OK it writes them back
 * with the two text fields trimmed, saves, and closes the dialog with a true result. The password
 * passes through DecryptString on the way in and EncryptString on the way out.
 */
using System.Windows;
using log4net;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;

namespace JalleRix
{
    /// <summary>
    /// The planner's URL, user name and password; the password is stored encrypted.
    /// </summary>
    public partial class OnlineSettings
    {
        private readonly IClientOnlineMessages _messages;
        private readonly IEncrypter _encrypter;
        private readonly ILog _log;
        private readonly ISettingsWrapper _settingsWrapper;

        public OnlineSettings(IClientOnlineMessages messages, IEncrypter encrypter, ILog log, ISettingsWrapper settingsWrapper)
        {
            InitializeComponent();
            _messages = messages;
            _encrypter = encrypter;
            _log = log;
            _settingsWrapper = settingsWrapper;

            UrlTextBox.Text = _settingsWrapper.Get<string>("SBSO_url");
            UsernameTextBox.Text = _settingsWrapper.Get<string>("SBSO_username");
            PasswordBox.Password = _encrypter.DecryptString(_settingsWrapper.Get<string>("SBSO_password"));
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            _log.Info("Saving online settings");
            _settingsWrapper.Set("SBSO_url", UrlTextBox.Text.Trim());
            _settingsWrapper.Set("SBSO_username", UsernameTextBox.Text.Trim());
            // Only the password is left untrimmed, so surrounding spaces stay part of it.
            _settingsWrapper.Set("SBSO_password", _encrypter.EncryptString(PasswordBox.Password));
            _settingsWrapper.Save();
            // Closes a window opened with ShowDialog and makes that call return true.
            DialogResult = true;
        }
    }
}
