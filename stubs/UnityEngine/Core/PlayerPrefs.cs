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
            Data.Ints[key] = value;
            Save();
        }

        /// <summary>Writes the file.</summary>
        public static void Save()
        {
            File.WriteAllText(_path ?? Path.Combine(Application.persistentDataPath, "playerprefs.json"), JsonConvert.SerializeObject(Data, Formatting.Indented));
        }

        /// <summary>Forgets the cache so the next use rereads the file (Engine.Reset).</summary>
        internal static void Unload()
        {
            _store = null;
            _path = null;
        }
    }
}
