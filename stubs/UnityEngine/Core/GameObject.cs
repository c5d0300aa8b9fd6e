// Stand-in for UnityEngine (Unity engine): plain GameObject/Component object model.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// An object in a scene: a Transform plus components.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        /// <summary>Root of a prefab template: kept out of scenes, Find and the player loop.</summary>
        internal bool _isPrefab;
        /// <summary>True while the object is in the live world (not in a prefab template, not destroyed).</summary>
        internal bool _live;
        internal SceneData _scene;

        /// <summary>Tag of the object.</summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>Layer index of the object.</summary>
        public int layer { get; set; }

        /// <summary>
        /// Creates an empty object in the active scene.
        /// </summary>
        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            if (register)
                Engine.Register(this, Engine.SceneForNewObjects);
        }

        /// <summary>The object's Transform (a RectTransform on UI objects).</summary>
        public Transform transform => _transform;
        /// <summary>Active itself and all its parents.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent)
                    if (!t._gameObject._activeSelf)
                        return false;
                return true;
            }
        }

        /// <summary>The scene the object belongs to.</summary>
        public Scene scene => new Scene(Root._scene);

        internal GameObject Root => _transform.root._gameObject;

        /// <summary>
        /// Activates or deactivates the object (OnEnable/OnDisable run in its subtree).
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value)
                return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy)
                Engine.ActiveChanged(this, !before);
        }

        /// <summary>
        /// Adds a component: Awake then OnEnable run at once when the object is active.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Adds a component of the type.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(_transform))
                    return _transform;
                Transform replacement = (Transform)Activator.CreateInstance(type, true);
                ReplaceTransform(replacement);
                return replacement;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null)
                    AddComponent(req.m_Type0);
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            c.OnAdded();
            Engine.ComponentAdded(c);
            return c;
        }

        /// <summary>
        /// Swaps the object's Transform for another (e.g. a RectTransform), keeping parent, children,
        /// sibling place and local pose. Used by UI stand-ins when a UI component is added.
        /// </summary>
        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = _transform;
            replacement._gameObject = this;
            replacement._localPosition = old._localPosition;
            replacement._localRotation = old._localRotation;
            replacement._localScale = old._localScale;
            replacement._parent = old._parent;
            replacement._children.AddRange(old._children);
            foreach (Transform child in old._children)
                child._parent = replacement;
            if (old._parent != null)
                old._parent._children[old._parent._children.IndexOf(old)] = replacement;
            _components[_components.IndexOf(old)] = replacement;
            _transform = replacement;
            old._children.Clear();
            old._destroyed = true;
        }

        /// <summary>
        /// First component of the type on this object, or null.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && !c._destroyed)
                    return t;
            return default(T);
        }

        /// <summary>
        /// First component of the type on this object, or null.
        /// </summary>
        public Component GetComponent(Type type)
        {
            return _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        }

        /// <summary>
        /// Every component of the type on this object.
        /// </summary>
        public T[] GetComponents<T>()
        {
            return _components.Where(c => !c._destroyed).OfType<T>().ToArray();
        }

        /// <summary>
        /// First component of the type on this object or its children (depth first).
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return InChildren<T>(includeInactive).FirstOrDefault();
        }

        /// <summary>
        /// Every component of the type on this object and its children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return InChildren<T>(includeInactive).ToArray();
        }

        /// <summary>
        /// First component of the type on this object or its parents.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return InParents<T>(includeInactive).FirstOrDefault();
        }

        private IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                yield break;
            foreach (T c in GetComponents<T>())
                yield return c;
            foreach (Transform child in _transform._children.ToArray())
                foreach (T c in child._gameObject.InChildren<T>(includeInactive))
                    yield return c;
        }

        private IEnumerable<T> InParents<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._gameObject.activeInHierarchy)
                    continue;
                foreach (T c in t._gameObject.GetComponents<T>())
                    yield return c;
            }
        }

        /// <summary>
        /// True when the object's tag is the given one.
        /// </summary>
        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        /// <summary>
        /// Every active object with the tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Engine.LiveObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
        }

        internal void SetScene(SceneData scene)
        {
            _scene = scene;
        }
    }
}
