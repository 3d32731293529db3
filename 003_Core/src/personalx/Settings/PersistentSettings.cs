/*
 * Keeps app settings and smart card profile records in one local property set, behind a single
 * lazily created instance. On construction each setting starts from its default and is replaced by
 * the stored string when that string parses to the default's type; properties then read from this
 * cache by their own name. ImportJson maps a few known keys from exported JSON onto the properties
 * and logs the rest. Profile records share the store under 'Profile-' keys.
 */
using Core;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;
using ServiceApi;
using System.Runtime.CompilerServices;

namespace personalx.Settings
{
    public partial class PersistentSettings
    {
        private PersistentSettings() : base()
        {
            LoadSettings();
        }

        /// <summary>
        /// Holds the current value of each setting, keyed by the names in GetDefaultSettings;
        /// GetValue reads only from here.
        /// </summary>
        private readonly IDictionary<string, object> _settingsCache = new Dictionary<string, object>();

        private readonly Windows.Foundation.Collections.IPropertySet _settingsStorage =
            AppGlobals.Current.LocalSettings;

        private readonly string[] _discontinuedSettings =
        [
            "KeyProtLevel",
            "WipeYubi",
            "ShowHiddenCerts",
            "AllowP12Import",
            "Pkcs11DLLs",
            "AllowedHermods",
            "GrantPermissionsCreateVSC",
            "AlwaysRemoveEncryptionCert",
            "ImportP12Target",
            "SignAndAuthenticateWithOwnCertificatesOnly",
            "SkipFailedP12s",
            "MinimizeAfter",
            "LogLevel",
        ];

        /// <summary>
        /// A value missing from storage or failing to parse falls back to its default, so every
        /// default key is in the cache afterwards.
        /// </summary>
        private void LoadSettings()
        {
            foreach (var kvp in GetDefaultSettings())
            {
                _settingsCache[kvp.Key] =
                    TryLoad(kvp.Key, kvp.Value.GetType(), out var value)
                    ? value
                    : kvp.Value;
            }
            Logger.Log.Trace("Loading success.");
        }

        /// <summary>
        /// The defaults' runtime types decide how stored strings are parsed, and the keys are the
        /// property names GetValue looks up; a new setting needs an entry here.
        /// </summary>
        private static IDictionary<string, object> GetDefaultSettings()
        {
            return new Dictionary<string, object>
            {
                ["Theme"] = ElementTheme.Default,
                ["ProxySettingsUseProxy"] = false,
                ["ProxySettingsAddress"] = string.Empty,
                ["IsFirstRun"] = true,
            };
        }

        private bool IsFirstRun
        {
            get => GetValue<bool>();
            set => ProcessChange(value);
        }

        /// <summary>
        /// Goes through IsFirstRun because GetValue keys on the calling member's name, and the
        /// cache holds 'IsFirstRun', not this property's name.
        /// </summary>
        public bool IsUserFirstRunAfterInstallation
        {
            get => IsFirstRun;
            set => IsFirstRun = value;
        }

        public ElementTheme Theme
        {
            get => GetValue<ElementTheme>();
            set => ProcessChange(value);
        }

        public bool ProxySettingsUseProxy
        {
            get => GetValue<bool>();
            set => ProcessChange(value);
        }

        public string ProxySettingsAddress
        {
            get => GetValue<string>();
            set => ProcessChange(value);
        }

        /// <summary>
        /// The key is the calling property's name. A name absent from the defaults throws
        /// KeyNotFoundException, and T must match the default's type or the cast throws.
        /// </summary>
        private T GetValue<T>([CallerMemberName] string key = "")
        {
            return (T)_settingsCache[key];
        }

        /// <summary>
        /// Stores the ToString form, the string shape TryLoad expects and parses back.
        /// </summary>
        private void SaveSetting<T>(string key, T value)
        {
            _settingsStorage[key] = value.ToString();
        }

        /// <summary>
        /// A missing key returns false without logging; a non-string value or unparsable text is
        /// logged, and LoadSettings then keeps the default.
        /// </summary>
        private bool TryLoad(string key, Type type, out object value)
        {
            value = null;
            if (!_settingsStorage.TryGetValue(key, out object loaded))
            {
                return false;
            }

            if (!(loaded is string valueString))
            {
                Logger.Log.Error($"Value for key '{key}' was not sttring but type '{loaded.GetType()}'");
                return false;
            }

            if (!TryParse(valueString, type, out value))
            {
                Logger.Log.Error($"Could not parse string '{valueString}' to key '{key}'type '{type}'");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles only bool, string and enum types; 'True' for bool gives true, and 'Dark' for
        /// ElementTheme gives ElementTheme.Dark. Any other type, or text that fails to parse, gives
        /// false.
        /// </summary>
        private static bool TryParse(string valueString, Type type, out object value)
        {
            if (type == typeof(bool) && bool.TryParse(valueString, out var boolParsed))
            {
                value = boolParsed;
                return true;
            }

            if (type == typeof(string))
            {
                value = valueString;
                return true;
            }

            if (type.IsEnum && Enum.TryParse(type, valueString, out var enumParsed))
            {
                value = enumParsed;
                return true;

            }

            value = null;
            return false;
        }

        /// <summary>
        /// Expects a top-level object whose values are all objects, of which only 'Settings' is
        /// read. Text that is not such JSON throws from the parse or the conversion, since nothing
        /// here catches it.
        /// </summary>
        public void ImportJson(string jsonString)
        {

            ICollection<string> internalSettings = GetDefaultSettings().Keys;

            if (string.IsNullOrEmpty(jsonString))
            {
                Logger.Log.Info("Settings JSON string is empty");
                return;
            }

            var obj = JObject.Parse(jsonString).ToObject<Dictionary<string, JObject>>();

            obj.Keys
                .Where(key => key != "Settings")
                .ToList()
                .ForEach(key =>
                {
                    Logger.Log.Info($"Did not import setting category '{key}'. This function is deprecated.");
                });

            if (!obj.TryGetValue("Settings", out var settingsObj))
            {
                Logger.Log.Error("Json file did not contains key 'Settings'. Abort import");
                return;
            }

            var settings = settingsObj.ToObject<Dictionary<string, string>>();

            foreach (var kvp in settings)
            {
                switch (kvp.Key)
                {
                    // Theme is also a default key, so this case must stay above the
                    // internal-settings case or imported themes would be ignored. The value
                    // matches ignoring case, so 'dark' gives ElementTheme.Dark.
                    case var match when Match(nameof(Theme), match):
                        if (Enum.TryParse(kvp.Value, ignoreCase: true, out ElementTheme theme))
                        {
                            Theme = theme;
                        }
                        else
                        {
                            Logger.Log.Error($"Could not parse value of key '{match}'. Value '{kvp.Value}'");
                        }
                        break;
                    // An empty value turns the proxy off and clears the address. A value the proxy
                    // service accepts turns it on with that address. Any other value leaves both
                    // unchanged.
                    case var match when Match("ForwardProxy", match):
                        if (string.IsNullOrEmpty(kvp.Value))
                        {
                            ProxySettingsUseProxy = false;
                            ProxySettingsAddress = "";
                        }
                        else if (Fenbebex.ProxyService.IsValidAddressValue(kvp.Value))
                        {
                            ProxySettingsUseProxy = true;
                            ProxySettingsAddress = kvp.Value;
                        }
                        else
                        {
                            Logger.Log.Error($"Could not parse value of key '{match}'. Value '{kvp.Value}'");
                        }
                        break;
                    case var match when _discontinuedSettings.Contains(match, StringComparer.OrdinalIgnoreCase):
                        Logger.Log.Info($"Did not import setting '{match}'. This setting is deprecated.");
                        break;
                    // Catches the remaining default keys, IsFirstRun and the two proxy properties,
                    // which are not taken from imported JSON.
                    case var match when internalSettings.Contains(match, StringComparer.OrdinalIgnoreCase):
                        Logger.Log.Info($"Did not import setting '{match}'. This setting is probably internal.");
                        break;
                    default:
                        Logger.Log.Warn($"Did not know how to handle '{kvp.Key}'");
                        break;
                }
            }
        }

        private static bool Match(string text1, string text2)
        {
            return text1.Equals(text2, StringComparison.InvariantCultureIgnoreCase);
        }

        static readonly object _initLock = new object();
        /// <summary>
        /// Every read takes the lock; the first one builds the instance, which loads settings from
        /// storage.
        /// </summary>
        public static PersistentSettings Instance
        {
            get
            {
                lock (_initLock)
                {
                    if (_instance == null)
                    {
                        _instance = new PersistentSettings();
                    }
                    return _instance;
                }
            }
        }
        private static PersistentSettings _instance;

        /// <summary>
        /// Writes the record under 'Profile-' plus the card id, replacing any earlier record.
        /// </summary>
        internal void StoreProfile(SmartCardId smartCardId, IDictionary<string, object> record)
        {
            Logger.Log.Info($"Storing profile to persistent storage; {nameof(smartCardId)}={smartCardId}");
            _settingsStorage[ProfileKeyFromId(smartCardId)] = record;
        }

        internal void RemoveProfile(SmartCardId smartCardId)
        {
            if (!_settingsStorage.ContainsKey(ProfileKeyFromId(smartCardId)))
            {
                return;
            }
            Logger.Log.Info($"Removing profile from persistent storage; {nameof(smartCardId)}={smartCardId}");
            _ = _settingsStorage.Remove(ProfileKeyFromId(smartCardId));
        }

        /// <summary>
        /// Returns false and logs a warning both when the key is absent and when the stored value
        /// is not a string-keyed object dictionary.
        /// </summary>
        internal bool TryGetProfile(
            SmartCardId smartCardId,
            out IDictionary<string, object> outValue)
        {
            if (_settingsStorage.TryGetValue(ProfileKeyFromId(smartCardId), out var value) &&
                value is IDictionary<string, object> v)
            {
                outValue = v;
                return true;
            }
            Logger.Log.Warn($"ProfileMetadata object with {nameof(SmartCardId)} = '{smartCardId}' does not exist in persistent store.");
            outValue = null;
            return false;
        }

        private static string ProfileKeyFromId(SmartCardId smartCardId)
        {
            return "Profile-" + smartCardId.ToString();
        }

        /// <summary>
        /// Strips every 'Profile-' occurrence, not just the prefix, before parsing the id.
        /// </summary>
        private static SmartCardId ProfileKeyToId(string id)
        {
            return SmartCardId.FromString(id.Replace("Profile-", ""));
        }

        internal IEnumerable<SmartCardId> GetSmartCardIds()
        {
            var keys = from x in _settingsStorage where x.Key.StartsWith("Profile-") select x.Key;
            return keys.Select(key => ProfileKeyToId(key));
        }

        public delegate void OnSettingsChanged(string propertyName);
        private event OnSettingsChanged? SettingsChanged;
        /// <summary>
        /// Adds the handler, then calls it at once for each default setting name, so a new
        /// subscriber can pick up current values without waiting for a change.
        /// </summary>
        public void SubscribeToSettingsChanged(OnSettingsChanged onSettingsChanged)
        {
            SettingsChanged += onSettingsChanged;
            // Set new settings
            foreach (var propertyName in GetDefaultSettings().Keys)
            {
                onSettingsChanged.Invoke(propertyName);
            }
        }
    }
}
