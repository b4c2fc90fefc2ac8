/*
 * Adapts the generated Settings.Default store to ISettingsWrapper, reading, writing, saving and
 * upgrading values by name.
 */
using OnlineSyncCommon.Wrappers;
using JalleRix.Properties;

namespace JalleRix.Wrappers
{
    public class SettingsWrapper :ISettingsWrapper
    {
        public T Get<T>(string name)
        {
            // The cast throws InvalidCastException when the stored value's type isn't T.
            return (T)Settings.Default[name];
        }

        public void Set<T>(string name, T value)
        {
            Settings.Default[name] = value;
        }

        public void Save()
        {
            Settings.Default.Save();
        }

        public void Upgrade()
        {
            Settings.Default.Upgrade();
        }
    }
}
