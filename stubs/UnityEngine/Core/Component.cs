// Stand-in for UnityEngine (Unity engine): Component, Behaviour and MonoBehaviour.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Something attached to a GameObject.
    /// </summary>
    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;
        internal bool _started;
        internal bool _onEnableCalled;
        internal ScriptMethods _methods;

        /// <summary>The object this component is attached to.</summary>
        public GameObject gameObject => _gameObject;
        /// <summary>The object's Transform.</summary>
        public Transform transform => _gameObject?._transform;

        internal override string GetName()
        {
            return _gameObject?.name;
        }

        internal override void SetName(string value)
        {
            if (_gameObject != null)
                _gameObject.name = value;
        }

        /// <summary>
        /// Called right after the component is attached by AddComponent, before Awake (hook for stand-ins,
        /// e.g. UI components that swap in a RectTransform).
        /// </summary>
        internal virtual void OnAdded()
        {
        }

        internal virtual bool IsEnabledSelf => true;

        /// <summary>Same as gameObject.GetComponent.</summary>
        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        /// <summary>Same as gameObject.GetComponents.</summary>
        public T[] GetComponents<T>()
        {
            return _gameObject.GetComponents<T>();
        }

        /// <summary>Same as gameObject.GetComponentInChildren.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return _gameObject.GetComponentInChildren<T>(includeInactive);
        }

        /// <summary>Same as gameObject.GetComponentsInChildren.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return _gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        /// <summary>Same as gameObject.GetComponentInParent.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return _gameObject.GetComponentInParent<T>(includeInactive);
        }

        /// <summary>True when the object's tag is the given one.</summary>
        public bool CompareTag(string tag)
        {
            return _gameObject.CompareTag(tag);
        }
    }

    /// <summary>
    /// A component that can be enabled and disabled.
    /// </summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        /// <summary>Enabled components get Update; OnEnable/OnDisable run when this changes.</summary>
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                Engine.EnabledChanged(this);
            }
        }

        internal override bool IsEnabledSelf => _enabled;

        /// <summary>Enabled and on an active object.</summary>
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Base class of game scripts: coroutines and Invoke.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts a coroutine; it runs at once up to its first yield.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutines.Start(this, routine);
        }

        /// <summary>
        /// Stops a coroutine started by this behaviour.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            Coroutines.Stop(this, routine);
        }

        /// <summary>
        /// Stops every coroutine of this behaviour.
        /// </summary>
        public void StopAllCoroutines()
        {
            Coroutines.StopAll(this);
        }

        /// <summary>
        /// Calls the named method after time seconds.
        /// </summary>
        public void Invoke(string methodName, float time)
        {
            Invokes.Add(this, methodName, time, -1f);
        }

        /// <summary>
        /// Calls the named method after time seconds, then every repeatRate seconds.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Invokes.Add(this, methodName, time, repeatRate);
        }

        /// <summary>
        /// Cancels every pending Invoke of this behaviour.
        /// </summary>
        public void CancelInvoke()
        {
            Invokes.Cancel(this);
        }
    }
}
