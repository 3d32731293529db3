/*
 * Keeps settings in a string-keyed dictionary mirrored to a JSON file through Newtonsoft.Json. The
 * class's own indexer reloads the whole file on every read, and both an indexer write and a
 * successful Remove rewrite it, all under one lock shared by every instance. Values read back are
 * converted so that nested JSON objects become dictionaries returning null for missing keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation.Collections;

namespace AppGlobals;

public partial class Current
{
    private sealed class PropertySet : Dictionary<string, object>, IPropertySet
    {
        private readonly string _filePath;

        public PropertySet(string filePath)
        {
            _filePath = filePath;
            Load();
        }

        /// <summary>
        /// Serializes the whole dictionary and overwrites the file each time.
        /// </summary>
        private void Store() => File.WriteAllText(_filePath, JsonConvert.SerializeObject(this));

        private void Load()
        {
            // A missing file yields an empty set of settings.
            Dictionary<string, object> Stored() => File.Exists(_filePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(_filePath))! : new Dictionary<string, object>();

            // Clearing first drops keys no longer in the file and keeps Add from throwing on keys
            // already loaded.
            Clear();
            foreach (var pair in Stored())
                Add(pair.Key, JsonObjectToBasicType(pair.Value)!);
        }

        public new bool Remove(string key)
        {
            lock (_accessLock)
            {
                var success = base.Remove(key);
                // The file is written only when a key was actually removed.
                if (success)
                    Store();
                return success;
            }
        }

        private static readonly object _accessLock = new();

        public new object? this[string key]
        {
            get
            {
                lock (_accessLock)
                {
                    // Reloading makes values written by other instances on the same file visible,
                    // and a missing key gives null instead of throwing.
                    Load();
                    return TryGetValue(key, out var value) ? value : null;
                }
            }
            set
            {
                lock (_accessLock)
                {
                    base[key] = value!;
                    Store();
                }
            }
        }

        event MapChangedEventHandler<string, object> IObservableMap<string, object>.MapChanged
        {
            // Change notifications are unsupported, and subscribing throws.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        internal static object? JsonObjectToBasicType(object? o)
        {
            switch (o)
            {
                case JObject jo:
                    // Recurses into nested objects, so {"a":{"b":1}} stores under "a" a dictionary
                    // mapping "b" to 1.
                    return new NoThrowDictionary(jo.Properties().ToDictionary(p => p.Name, p => JsonObjectToBasicType(p.Value)));

                case JToken jt:
                    return jt.ToObject<object>();

                default:
                    return o;
            }
        }

        private sealed class NoThrowDictionary(Dictionary<string, object?> dict) : Dictionary<string, object?>(dict)
        {
            public new object? this[string key] => TryGetValue(key, out var value) ? value : null;
        }
    }
}
