// Stand-in for UnityEngine (Unity engine): Instantiate's deep copy of a GameObject tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies GameObject trees as Unity's Instantiate does: game scripts get their serialized fields
    /// (public or [SerializeField]) copied, other fields keep their initial values; stand-in components
    /// get every field copied (except [NonSerialized]). References into the copied tree are remapped;
    /// lists, arrays and [Serializable] objects are copied; other plain objects and delegates are never
    /// shared: the copy keeps its own initial value.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Assembly StubAssembly = typeof(Object).Assembly;
        private static readonly object Skip = new object();
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = (Object)CreateLike(original.GetType());
                CopyFields(original, copy, new Dictionary<object, object>(), 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(sourceGo, map);
            root.name = sourceGo.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, pair.Value, map, 0);
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Transform srcT)
                    CopyFields(srcT, pair.Value, map, 0);

            Transform rt = root._transform;
            if (position.HasValue)
            {
                if (parent != null)
                {
                    rt._parent = parent;
                    parent._children.Add(rt);
                }
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (parent == null && sourceGo._transform._parent != null)
            {
                rt._localPosition = sourceGo.transform.position;
                rt._localRotation = sourceGo.transform.rotation;
                rt._localScale = sourceGo.transform.lossyScale;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    rt._localPosition = sourceGo.transform.position;
                    rt._localRotation = sourceGo.transform.rotation;
                    rt._localScale = sourceGo.transform.lossyScale;
                    rt.SetParent(parent, true);
                }
                else
                {
                    rt._parent = parent;
                    parent._children.Add(rt);
                }
            }
            SceneManagement.SceneData scene = parent != null ? parent.gameObject.Root._scene : Engine.SceneForNewObjects;
            if (parent == null || parent.gameObject._live)
                Engine.GoLive(root, scene);
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(src.name, false);
            go.tag = src.tag;
            go.layer = src.layer;
            go._activeSelf = src._activeSelf;
            map[src] = go;
            Transform st = src._transform;
            if (st.GetType() != typeof(Transform))
                go.ReplaceTransform((Transform)Activator.CreateInstance(st.GetType(), true));
            Transform t = go._transform;
            t._localPosition = st._localPosition;
            t._localRotation = st._localRotation;
            t._localScale = st._localScale;
            map[st] = t;
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed)
                    continue;
                Component copy = (Component)CreateLike(c.GetType());
                copy._gameObject = go;
                if (c is Behaviour b)
                    ((Behaviour)copy)._enabled = b._enabled;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st._children)
            {
                GameObject childCopy = CopyTree(child._gameObject, map);
                childCopy._transform._parent = t;
                t._children.Add(childCopy._transform);
            }
            return go;
        }

        private static object CreateLike(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        /// <summary>Copies the fields of src into dst, walking base classes down to the core types.</summary>
        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Transform) || t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object))
                    break;
                bool stub = t.Assembly == StubAssembly;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !stub)
                        continue;
                    if (!stub && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    object value = CopyValue(f.GetValue(src), stub, map, depth);
                    if (value != Skip)
                        f.SetValue(dst, value);
                }
            }
        }

        private static object CopyValue(object v, bool stub, Dictionary<object, object> map, int depth)
        {
            // A null value stays null in the copy here. Unity's serializer does not keep null for
            // a field of a script that holds a [Serializable] class without [SerializeReference],
            // so in Unity such a field comes out of Instantiate as a new default instance.
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum)
                return v;
            if (v is Object o)
                return map.TryGetValue(o, out object mapped) ? mapped : v;
            if (depth > 10)
                return Skip;
            Type type = v.GetType();
            if (v is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object e = CopyValue(array.GetValue(i), stub, map, depth + 1);
                    copy.SetValue(e == Skip ? null : e, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)v)
                {
                    object e = CopyValue(item, stub, map, depth + 1);
                    copy.Add(e == Skip ? null : e);
                }
                return copy;
            }
            if (type.IsValueType)
                return v;
            if (v is Delegate)
                return Skip;
            bool framework = type.Namespace != null && type.Namespace.StartsWith("System");
            if ((type.IsSerializable && !framework) || (stub && type.Assembly == StubAssembly))
            {
                object copy = CreateLike(type);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return Skip;
        }
    }
}
