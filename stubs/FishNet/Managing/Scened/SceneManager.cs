// Stand-in for FishNet (networking): networked scene loading through Unity's scene loading.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Scened
{
    /// <summary>
    /// Loads scenes for the server and its clients; a loaded scene's NetworkObjects are spawned
    /// while the server runs.
    /// </summary>
    public sealed class SceneManager
    {
        private readonly NetworkManager _networkManager;

        internal SceneManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>
        /// Server only: loads the scenes for everyone; ReplaceOption.None adds them, otherwise they replace the loaded scenes.
        /// </summary>
        public void LoadGlobalScenes(SceneLoadData sceneLoadData)
        {
            if (!_networkManager.IsServer)
            {
                Debug.LogWarning("[SceneManager] Scenes can only be loaded by the server.");
                return;
            }
            LoadSceneMode mode = sceneLoadData.ReplaceScenes == ReplaceOption.None ? LoadSceneMode.Additive : LoadSceneMode.Single;
            foreach (string sceneName in sceneLoadData.SceneNames)
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName, mode);
                mode = LoadSceneMode.Additive;
            }
        }

        /// <summary>
        /// Unity's sceneLoaded: spawns the scene's NetworkObjects when the server runs.
        /// </summary>
        internal void UnitySceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _networkManager.ServerManager.SpawnSceneObjects(scene.name);
        }
    }

    /// <summary>
    /// Which scenes to load and how.
    /// </summary>
    public class SceneLoadData
    {
        /// <summary>
        /// Names of the scenes to load.
        /// </summary>
        public string[] SceneNames;
        /// <summary>
        /// Which loaded scenes the new ones replace.
        /// </summary>
        public ReplaceOption ReplaceScenes = ReplaceOption.None;

        public SceneLoadData(string sceneName)
        {
            SceneNames = new[] { sceneName };
        }
    }

    /// <summary>
    /// Which loaded scenes a load replaces.
    /// </summary>
    public enum ReplaceOption : byte
    {
        All = 0,
        None = 1
    }
}
