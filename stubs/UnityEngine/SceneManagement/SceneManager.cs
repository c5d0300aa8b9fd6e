// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes built by host-registered builders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode
    {
        /// <summary>Replaces every loaded scene (DontDestroyOnLoad objects stay).</summary>
        Single = 0,
        /// <summary>Adds to the loaded scenes.</summary>
        Additive = 1
    }

    /// <summary>One loaded (or unloaded) scene instance.</summary>
    internal sealed class SceneData
    {
        public readonly string Name;
        public bool Loaded = true;

        public SceneData(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Handle of a scene.
    /// </summary>
    public struct Scene
    {
        internal readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        /// <summary>Scene name.</summary>
        public string name => _data?.Name;
        /// <summary>True while the scene is loaded.</summary>
        public bool isLoaded => _data != null && _data.Loaded;

        /// <summary>Same scene.</summary>
        public static bool operator ==(Scene a, Scene b)
        {
            return a._data == b._data;
        }

        /// <summary>Different scenes.</summary>
        public static bool operator !=(Scene a, Scene b)
        {
            return a._data != b._data;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is Scene s && s._data == _data;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return _data?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// Loads scenes: runs the builder the host registered under the scene's name.
    /// </summary>
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>();
        private static readonly List<AsyncOperation> _pending = new List<AsyncOperation>();
        private static readonly List<SceneData> _loaded = new List<SceneData>();

        internal static SceneData ActiveData { get; private set; } = new SceneData("Untitled");

        /// <summary>Raised after a scene is loaded and its objects are awake.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void Register(string name, Action build)
        {
            _builders[name] = build;
        }

        /// <summary>The active scene.</summary>
        public static Scene GetActiveScene()
        {
            return new Scene(ActiveData);
        }

        /// <summary>A loaded scene by name (invalid when none).</summary>
        public static Scene GetSceneByName(string name)
        {
            return new Scene(_loaded.LastOrDefault(s => s.Name == name));
        }

        /// <summary>
        /// Loads a scene at the start of the next frame (as Unity does); an unknown name logs an error.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            AsyncOperation op = Queue(sceneName, mode);
            if (op != null)
                op._immediate = true;
        }

        /// <summary>
        /// Loads a scene over a few frames; returns null (after logging an error) for an unknown name.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return Queue(sceneName, mode);
        }

        private static AsyncOperation Queue(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || !_builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
                return null;
            }
            AsyncOperation op = new AsyncOperation { _scene = sceneName, _mode = mode };
            _pending.Add(op);
            return op;
        }

        /// <summary>Called at the start of each frame: advances the pending loads.</summary>
        internal static void ProcessPending()
        {
            while (_pending.Count > 0)
            {
                AsyncOperation op = _pending[0];
                if (!op._immediate)
                {
                    op._frames++;
                    op.progress = Math.Min(0.9f, op._frames * 0.45f);
                    if (op._frames < 3 || !op.allowSceneActivation)
                        return;
                }
                _pending.RemoveAt(0);
                Load(op._scene, op._mode);
                op.Finish();
            }
        }

        private static void Load(string name, LoadSceneMode mode)
        {
            SceneData data = new SceneData(name);
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject root in Engine.RootObjects())
                    if (root._scene != Engine.DontDestroyScene)
                        Engine.DestroyNow(root);
                foreach (SceneData old in _loaded)
                    old.Loaded = false;
                ActiveData.Loaded = false;
                _loaded.Clear();
                ActiveData = data;
            }
            _loaded.Add(data);
            List<Component> deferred = new List<Component>();
            Engine._buildingScene = data;
            Engine._deferred = deferred;
            try
            {
                _builders[name]();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                Engine._buildingScene = null;
                Engine._deferred = null;
            }
            Engine.FlushDeferred(deferred);
            if (sceneLoaded != null)
            {
                Scene scene = new Scene(data);
                foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
                    Engine.CallAction(() => handler(scene, mode));
            }
        }

        internal static void ResetScenes()
        {
            _pending.Clear();
            _loaded.Clear();
            ActiveData = new SceneData("Untitled");
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Progress of an asynchronous scene load.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal string _scene;
        internal SceneManagement.LoadSceneMode _mode;
        internal bool _immediate;
        internal int _frames;

        /// <summary>0 to 0.9 while loading, 1 when done.</summary>
        public float progress { get; internal set; }
        /// <summary>True once the scene is loaded and active.</summary>
        public bool isDone { get; private set; }
        /// <summary>When false the load holds at 0.9.</summary>
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised when the operation is done.</summary>
        public event Action<AsyncOperation> completed;

        internal void Finish()
        {
            progress = 1f;
            isDone = true;
            Action<AsyncOperation> handler = completed;
            if (handler != null)
                Engine.CallAction(() => handler(this));
        }
    }
}
