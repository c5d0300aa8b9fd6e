// Stand-in for Unity.Services.CloudSave (Unity Gaming Services): a small key-value store, one JSON file per player in the data folder.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Services.Authentication;
using Unity.Services.CloudSave.Models;
using Unity.Services.Core;

namespace Unity.Services.CloudSave
{
    /// <summary>
    /// Entry point of the cloud store.
    /// </summary>
    public sealed class CloudSaveService
    {
        /// <summary>
        /// The one service instance.
        /// </summary>
        public static CloudSaveService Instance { get; } = new CloudSaveService();

        /// <summary>
        /// The stored data.
        /// </summary>
        public DataClient Data { get; } = new DataClient();

        private CloudSaveService()
        {
        }
    }

    /// <summary>
    /// The stored data by owner.
    /// </summary>
    public sealed class DataClient
    {
        /// <summary>
        /// The signed-in player's data.
        /// </summary>
        public PlayerDataService Player { get; } = new PlayerDataService();

        internal DataClient()
        {
        }
    }

    /// <summary>
    /// The signed-in player's keys and values, kept in cloudsave/&lt;player id&gt;.json.
    /// </summary>
    public sealed class PlayerDataService
    {
        internal PlayerDataService()
        {
        }

        /// <summary>
        /// Loads the given keys; only keys that are stored appear in the result.
        /// </summary>
        public async Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys)
        {
            await Task.Yield();
            Dictionary<string, Item> result = new Dictionary<string, Item>();
            lock (ServicesStorage.Sync)
            {
                JObject stored = Read(PlayerFile());
                foreach (string key in keys)
                {
                    if (stored.TryGetValue(key, out JToken value))
                    {
                        result[key] = new Item(value);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Saves the given keys, keeping the other stored keys. Values are stored as their JSON.
        /// </summary>
        public async Task SaveAsync(IDictionary<string, object> data)
        {
            await Task.Yield();
            lock (ServicesStorage.Sync)
            {
                string path = PlayerFile();
                JObject stored = Read(path);
                foreach (KeyValuePair<string, object> entry in data)
                {
                    stored[entry.Key] = entry.Value == null ? JValue.CreateNull() : JToken.FromObject(entry.Value);
                }
                File.WriteAllText(path, stored.ToString(Formatting.Indented));
            }
        }

        private static string PlayerFile()
        {
            AuthenticationService auth = AuthenticationService.Instance;
            if (!auth.IsSignedIn)
            {
                throw new RequestFailedException("Cloud Save needs a signed-in player");
            }
            return ServicesStorage.PathOf("cloudsave", auth.PlayerId + ".json");
        }

        private static JObject Read(string path)
        {
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }
    }
}
