/*
 * Reads a key from the application's appSettings config section and returns null when the key is
 * absent.
 */
using System.Configuration;

namespace OnlineSyncCommon.Wrappers
{
    public class AppSettings : IAppSettings
    {
        public string Get(string key)
        {
            return ConfigurationManager.AppSettings.Get(key);
        }
    }
}
