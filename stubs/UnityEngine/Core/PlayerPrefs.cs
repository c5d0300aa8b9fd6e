// Stand-in for UnityEngine (Unity engine): PlayerPrefs kept in a JSON file in the data folder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Small saved settings, in playerprefs.json under Application.persistentDataPath (read lazily).
    /// </summary>
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> Ints = new Dictionary<string, int>();
            public Dictionary<string, float> Floats = new Dictionary<string, float>();
            public Dictionary<string, string> Strings = new Dictionary<string, string>();
        }

        private static Store _store;
        private static string _path;

        private static Store Data
        {
            get
            {
                if (_store == null)
                {
                    _path = Path.Combine(Application.persistentDataPath, "playerprefs.json");
                    _store = File.Exists(_path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(_path)) : null;
                    _store = _store ?? new Store();
                }
                return _store;
            }
        }

        /// <summary>Saved int, or the default.</summary>
        public static int GetInt(string key, int defaultValue = 0)
        {
            return Data.Ints.TryGetValue(key, out int v) ? v : defaultValue;
        }

        /// <summary>Saves an int.</summary>
        public static void SetInt(string key, int value)
        {
            Remove(key);
            Data.Ints[key] = value;
            Save();
        }

        /// <summary>Saved float, or the default.</summary>
        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Data.Floats.TryGetValue(key, out float v) ? v : defaultValue;
        }

        /// <summary>Saves a float.</summary>
        public static void SetFloat(string key, float value)
        {
            Remove(key);
            Data.Floats[key] = value;
            Save();
        }

        /// <summary>Saved string, or the default.</summary>
        public static string GetString(string key, string defaultValue = "")
        {
            return Data.Strings.TryGetValue(key, out string v) ? v : defaultValue;
        }

        /// <summary>Saves a string.</summary>
        public static void SetString(string key, string value)
        {
            Remove(key);
            Data.Strings[key] = value;
            Save();
        }

        /// <summary>True when the key is saved.</summary>
        public static bool HasKey(string key)
        {
            return Data.Ints.ContainsKey(key) || Data.Floats.ContainsKey(key) || Data.Strings.ContainsKey(key);
        }

        /// <summary>Removes a key.</summary>
        public static void DeleteKey(string key)
        {
            Remove(key);
            Save();
        }

        /// <summary>Removes every key.</summary>
        public static void DeleteAll()
        {
            _store = new Store();
            _path = Path.Combine(Application.persistentDataPath, "playerprefs.json");
            Save();
        }

        /// <summary>Writes the file.</summary>
        public static void Save()
        {
            File.WriteAllText(_path ?? Path.Combine(Application.persistentDataPath, "playerprefs.json"), JsonConvert.SerializeObject(Data, Formatting.Indented));
        }

        private static void Remove(string key)
        {
            Data.Ints.Remove(key);
            Data.Floats.Remove(key);
            Data.Strings.Remove(key);
        }

        /// <summary>Forgets the cache so the next use rereads the file (Engine.Reset).</summary>
        internal static void Unload()
        {
            _store = null;
            _path = null;
        }
    }
}
