// Stand-in for UnityEngine (Unity engine): ScriptableObject data assets.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A data asset not attached to a GameObject.
    /// </summary>
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Creates an instance (Awake and OnEnable run, as in Unity).
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            ScriptMethods m = ScriptMethods.For(type);
            Engine.Call(so, m.Awake);
            Engine.Call(so, m.OnEnable);
            return so;
        }
    }
}
