using System.Runtime.CompilerServices;

namespace personalx.Settings
{
    public partial class PersistentSettings
    {
        /// <summary>
        /// Takes a setting's new value under the calling property's name: caches it, saves it and
        /// tells the subscribers.
        /// </summary>
        private void ProcessChange<T>(T value, [CallerMemberName] string key = "")
        {
            _settingsCache[key] = value;
            SaveSetting(key, value);
            SettingsChanged?.Invoke(key);
        }
    }
}
