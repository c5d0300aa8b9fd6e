// Stand-in for UnityEngine (Unity engine): the player loop the host drives (lifecycle, frames, destroys, scenes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The engine's player loop, driven by the host (or tests) one frame at a time.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Component> _scripts = new List<Component>();
        private static readonly List<Object> _destroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> _timedDestroys = new List<KeyValuePair<float, Object>>();
        private static FrameSynchronizationContext _context = new FrameSynchronizationContext();
        private static bool _started;
        private static float _fixedAccumulator;
        /// <summary>Components whose Awake/OnEnable wait for the scene builder to finish (null when not building).</summary>
        internal static List<Component> _deferred;
        internal static SceneData _buildingScene;

        /// <summary>What Application.Quit calls (default: end the process).</summary>
        public static Action<int> QuitHandler = Environment.Exit;

        /// <summary>Raised each frame after LateUpdate (FishNet's SyncVar check hooks here).</summary>
        public static event Action AfterLateUpdate;

        internal static SceneData DontDestroyScene { get; private set; } = new SceneData("DontDestroyOnLoad");
        internal static SceneData SceneForNewObjects => _buildingScene ?? SceneManager.ActiveData;

        /// <summary>
        /// Runs once: installs the frame SynchronizationContext and every [RuntimeInitializeOnLoadMethod].
        /// </summary>
        public static void Start(params Assembly[] gameAssemblies)
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            if (_started)
                return;
            _started = true;
            foreach (Assembly assembly in gameAssemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every static method with this attribute runs here, once and in type
                        // order, whatever load type the attribute names. Unity instead runs each
                        // one at the point its RuntimeInitializeLoadType selects, which is
                        // AfterSceneLoad by default.
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                            Call(null, m);
                    }
                }
            }
        }

        /// <summary>
        /// Registers the code that builds a scene; SceneManager.LoadScene(name) runs it.
        /// </summary>
        public static void RegisterScene(string name, Action build)
        {
            SceneManager.Register(name, build);
        }

        /// <summary>
        /// Creates a prefab template: not in any scene, not found by Find, no lifecycle calls. With a
        /// parent, the object is a template child under that prefab. Instantiate makes live copies.
        /// </summary>
        public static GameObject CreatePrefab(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name, false);
            go._isPrefab = parent == null;
            if (parent != null)
            {
                go._transform._parent = parent;
                parent._children.Add(go._transform);
            }
            return go;
        }

        /// <summary>
        /// Host input: a key or mouse button (Mouse0/Mouse1) goes down or up.
        /// </summary>
        public static void SetKey(KeyCode key, bool down)
        {
            Input.SetKey(key, down);
        }

        /// <summary>
        /// Host input: an axis value, held until set again.
        /// </summary>
        public static void SetAxis(string name, float value)
        {
            Input.SetAxis(name, value);
        }

        /// <summary>
        /// Every live root GameObject (loaded scenes and DontDestroyOnLoad).
        /// </summary>
        public static IEnumerable<GameObject> RootObjects()
        {
            return _objects.Where(g => g._transform._parent == null && !g._destroyed).ToArray();
        }

        internal static GameObject[] LiveObjects()
        {
            return _objects.Where(g => !g._destroyed).ToArray();
        }

        /// <summary>
        /// One player-loop frame of deltaTime seconds.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            if (SynchronizationContext.Current != _context)
                SynchronizationContext.SetSynchronizationContext(_context);
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            SceneManager.ProcessPending();
            RunStarts();
            _fixedAccumulator += Time.deltaTime;
            for (int steps = 0; _fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f; steps++)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                // The accumulator is always drained in full, but at most five FixedUpdate passes
                // run per frame and the rest of the steps are dropped without running. Unity
                // instead limits catch-up by clamping the frame time to Time.maximumDeltaTime, and
                // it runs every step it keeps. Example: a 0.2 s frame with fixedDeltaTime 0.02
                // makes ten steps here, and only five of them call FixedUpdate.
                if (steps >= 5)
                    continue;
                Time._inFixedStep = true;
                RunPhase(m => m.FixedUpdate);
                Time._inFixedStep = false;
            }
            RunStarts();
            RunPhase(m => m.Update);
            Invokes.Run();
            Coroutines.Run(false);
            RunStarts();
            RunPhase(m => m.LateUpdate);
            if (AfterLateUpdate != null)
            {
                foreach (Action handler in AfterLateUpdate.GetInvocationList())
                    CallAction(handler);
            }
            Coroutines.Run(true);
            ProcessDestroys();
            _context.Pump();
        }

        /// <summary>
        /// For tests: destroys everything (DontDestroyOnLoad too) and clears time, input, invokes,
        /// coroutines and scenes; registered scene builders are kept.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject root in RootObjects())
                DestroyNow(root);
            _objects.Clear();
            _scripts.Clear();
            _destroyQueue.Clear();
            _timedDestroys.Clear();
            _deferred = null;
            _buildingScene = null;
            _fixedAccumulator = 0f;
            DontDestroyScene = new SceneData("DontDestroyOnLoad");
            Coroutines.Clear();
            Invokes.Clear();
            SceneManager.ResetScenes();
            Time.Reset();
            Input.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            PlayerPrefs.Unload();
            // A new context: awaits of the old world that finish later are never run in this one.
            _context = new FrameSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        // ---- registry and lifecycle ----

        internal static void Register(GameObject go, SceneData scene)
        {
            go._live = true;
            go._scene = scene;
            _objects.Add(go);
        }

        private static void Unregister(GameObject go)
        {
            go._live = false;
            _objects.Remove(go);
            foreach (Component c in go._components)
                _scripts.Remove(c);
        }

        internal static void ComponentAdded(Component c)
        {
            if (!c._gameObject._live)
                return;
            c._methods = ScriptMethods.For(c.GetType());
            if (c._methods.Any)
                _scripts.Add(c);
            if (c._gameObject.activeInHierarchy)
                Activate(c);
        }

        /// <summary>Awake (once) then OnEnable, or queued while a scene is being built.</summary>
        internal static void Activate(Component c)
        {
            if (_deferred != null)
            {
                if (!_deferred.Contains(c))
                    _deferred.Add(c);
                return;
            }
            if (c._destroyed || !c._gameObject._live || !c._gameObject.activeInHierarchy)
                return;
            if (c._methods == null)
                c._methods = ScriptMethods.For(c.GetType());
            if (!c._awoken)
            {
                c._awoken = true;
                Call(c, c._methods.Awake);
                if (c._destroyed || !c._gameObject.activeInHierarchy)
                    return;
            }
            if (c.IsEnabledSelf && !c._onEnableCalled)
            {
                c._onEnableCalled = true;
                Call(c, c._methods.OnEnable);
            }
        }

        private static void Disable(Component c)
        {
            if (!c._onEnableCalled)
                return;
            c._onEnableCalled = false;
            Call(c, c._methods?.OnDisable);
        }

        /// <summary>Runs the deferred Awake/OnEnable calls queued while a scene was built.</summary>
        internal static void FlushDeferred(List<Component> deferred)
        {
            foreach (Component c in deferred)
                Activate(c);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            GameObject go = b._gameObject;
            if (go == null || !go._live || !go.activeInHierarchy)
                return;
            if (b._enabled)
                Activate(b);
            else
                Disable(b);
        }

        private static List<GameObject> Subtree(GameObject go, bool onlyActiveSelf)
        {
            List<GameObject> list = new List<GameObject>();
            void Walk(GameObject g)
            {
                list.Add(g);
                foreach (Transform child in g._transform._children.ToArray())
                    if (!onlyActiveSelf || child._gameObject._activeSelf)
                        Walk(child._gameObject);
            }
            Walk(go);
            return list;
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (!go._live)
                return;
            foreach (GameObject g in Subtree(go, true))
            {
                foreach (Component c in g._components.ToArray())
                {
                    if (nowActive)
                    {
                        Activate(c);
                    }
                    else
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb)
                            Coroutines.StopAll(mb);
                    }
                }
            }
        }

        internal static void ParentChanged(GameObject go, bool wasActive)
        {
            if (!go._live)
                return;
            if (go.Root._isPrefab)
            {
                foreach (GameObject g in Subtree(go, false))
                    Unregister(g);
                return;
            }
            bool nowActive = go.activeInHierarchy;
            if (nowActive != wasActive)
                ActiveChanged(go, nowActive);
        }

        /// <summary>Makes a built (cloned) tree live: registered, then Awake/OnEnable in tree order.</summary>
        internal static void GoLive(GameObject root, SceneData scene)
        {
            List<GameObject> tree = Subtree(root, false);
            foreach (GameObject g in tree)
                Register(g, scene);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g._components)
                {
                    c._methods = ScriptMethods.For(c.GetType());
                    if (c._methods.Any)
                        _scripts.Add(c);
                }
            }
            foreach (GameObject g in tree)
                foreach (Component c in g._components.ToArray())
                    if (g.activeInHierarchy)
                        Activate(c);
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject g in LiveObjects())
            {
                if (!includeInactive && !g.activeInHierarchy)
                    continue;
                if (type.IsInstanceOfType(g))
                    yield return g;
                foreach (Component c in g._components.ToArray())
                    if (!c._destroyed && type.IsInstanceOfType(c))
                        yield return c;
            }
        }

        private static bool Ready(Component c)
        {
            return !c._destroyed && c._gameObject._live && c.IsEnabledSelf && c._gameObject.activeInHierarchy;
        }

        private static void RunStarts()
        {
            foreach (Component c in _scripts.ToArray())
            {
                if (c._started || !c._awoken || !Ready(c))
                    continue;
                // Destroyed before its first frame (e.g. a duplicate singleton in Awake): never started.
                if (_destroyQueue.Contains(c) || _destroyQueue.Contains(c.gameObject))
                    continue;
                c._started = true;
                object result = Call(c, c._methods.Start);
                if (result is System.Collections.IEnumerator routine && c is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
            }
        }

        private static void RunPhase(Func<ScriptMethods, MethodInfo> pick)
        {
            foreach (Component c in _scripts.ToArray())
            {
                MethodInfo m = pick(c._methods);
                if (m != null && c._started && Ready(c))
                    Call(c, m);
            }
        }

        /// <summary>Calls a game method; an exception is logged and the loop goes on, as in Unity.</summary>
        internal static object Call(object target, MethodInfo m)
        {
            if (m == null)
                return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
                return null;
            }
        }

        internal static void CallAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is null || obj._destroyed)
                return;
            if (t > 0f)
                _timedDestroys.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (!_destroyQueue.Contains(obj))
                _destroyQueue.Add(obj);
        }

        private static void ProcessDestroys()
        {
            foreach (KeyValuePair<float, Object> entry in _timedDestroys.ToArray())
            {
                if (Time.time >= entry.Key)
                {
                    _timedDestroys.Remove(entry);
                    ScheduleDestroy(entry.Value, 0f);
                }
            }
            for (int guard = 0; _destroyQueue.Count > 0 && guard < 100; guard++)
            {
                Object[] batch = _destroyQueue.ToArray();
                _destroyQueue.Clear();
                foreach (Object o in batch)
                    DestroyNow(o);
            }
        }

        /// <summary>Destroys at once: OnDisable then OnDestroy, children and components too.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed)
                return;
            if (obj is GameObject go)
            {
                List<GameObject> tree = Subtree(go, false);
                bool live = go._live;
                if (live && go.activeInHierarchy)
                {
                    foreach (GameObject g in tree)
                        foreach (Component c in g._components.ToArray())
                            Disable(c);
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g._components.ToArray())
                    {
                        if (live && c._awoken && !c._destroyed)
                            Call(c, c._methods?.OnDestroy);
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g._components)
                        Forget(c);
                    if (g._live)
                        Unregister(g);
                    g._destroyed = true;
                }
                Transform parent = go._transform._parent;
                if (parent != null)
                    parent._children.Remove(go._transform);
                go._transform._parent = null;
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                Disable(c);
                if (c._awoken && c._gameObject._live)
                    Call(c, c._methods?.OnDestroy);
                Forget(c);
                c._gameObject._components.Remove(c);
                _scripts.Remove(c);
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void Forget(Component c)
        {
            c._destroyed = true;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Invokes.Cancel(mb);
            }
        }
    }

    /// <summary>
    /// The Unity messages of a type, found by reflection (private too, walking base classes), cached per type.
    /// </summary>
    internal sealed class ScriptMethods
    {
        private static readonly Dictionary<Type, ScriptMethods> _cache = new Dictionary<Type, ScriptMethods>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
        public bool Any;

        public static ScriptMethods For(Type type)
        {
            if (_cache.TryGetValue(type, out ScriptMethods m))
                return m;
            m = new ScriptMethods
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                FixedUpdate = Find(type, "FixedUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
            };
            m.Any = m.Start != null || m.Update != null || m.LateUpdate != null || m.FixedUpdate != null;
            _cache[type] = m;
            return m;
        }

        /// <summary>The most-derived parameterless instance method of that name.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null)
                    return m;
            }
            return null;
        }
    }
}
