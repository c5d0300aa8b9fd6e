// Stand-in for UnityEngine (Unity engine): the base Object with Unity's null rule, Destroy, Instantiate and Find.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Base class of every engine object. A destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        internal bool _destroyed;
        private string _name;

        /// <summary>
        /// The object's name (a component shares its GameObject's name).
        /// </summary>
        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return _name;
        }

        internal virtual void SetName(string value)
        {
            _name = value;
        }

        /// <summary>
        /// Name and type, as Unity prints an object.
        /// </summary>
        public override string ToString()
        {
            return _destroyed ? "null" : $"{name} ({GetType().FullName})";
        }

        /// <summary>
        /// Destroys the object at the end of the frame, or after t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            Engine.ScheduleDestroy(obj, t);
        }

        /// <summary>
        /// Destroys the object at once.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            Engine.DestroyNow(obj);
        }

        /// <summary>
        /// Keeps the object's root when scenes are loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
                return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.SetScene(Engine.DontDestroyScene);
        }

        /// <summary>
        /// Copies an object.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, null, null);
        }

        /// <summary>
        /// Copies an object under a parent (local pose kept).
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        /// <summary>
        /// Copies an object at a world position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, position, rotation);
        }

        /// <summary>
        /// Copies an object under a parent at a world position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, position, rotation);
        }

        /// <summary>
        /// First live object of the type (active objects only unless includeInactive).
        /// </summary>
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
        {
            return Engine.FindObjects(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Every live object of the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return Engine.FindObjects(typeof(T), includeInactive).OfType<T>().ToArray();
        }

        /// <summary>
        /// Unity's equality: destroyed objects equal null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        /// <summary>
        /// Unity's inequality.
        /// </summary>
        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <inheritdoc/>
        public override bool Equals(object other)
        {
            return other is Object o ? this == o : (other == null && _destroyed);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }
    }
}
