// Stand-in for GameKit (utility library): plain object pool; stored objects are deactivated and handed out again.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameKit.Utilities.ObjectPooling
{
    /// <summary>
    /// Reuses instances of prefabs instead of creating and destroying them.
    /// </summary>
    public static class ObjectPool
    {
        /// <summary>
        /// Stored instances by the prefab they were made from.
        /// </summary>
        private static readonly Dictionary<GameObject, Stack<GameObject>> _stored = new Dictionary<GameObject, Stack<GameObject>>();
        /// <summary>
        /// The prefab of each instance this pool made.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, GameObject> _prefabs = new ConditionalWeakTable<GameObject, GameObject>();
        /// <summary>
        /// Kept-across-scenes parent of stored objects, when Store asks for it.
        /// </summary>
        private static GameObject _pooler;

        /// <summary>
        /// Returns a stored instance of prefab at position and rotation (under parent if given), or a new one.
        /// </summary>
        public static GameObject Retrieve(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            if (_stored.TryGetValue(prefab, out Stack<GameObject> stack))
            {
                while (stack.Count > 0)
                {
                    GameObject result = stack.Pop();
                    // Unity's null: objects destroyed while stored (e.g. by a scene change) are dropped.
                    if (result == null)
                    {
                        continue;
                    }
                    result.transform.SetParent(parent);
                    result.transform.SetPositionAndRotation(position, rotation);
                    result.SetActive(true);
                    return result;
                }
            }
            GameObject instance = Object.Instantiate(prefab, position, rotation, parent);
            _prefabs.AddOrUpdate(instance, prefab);
            return instance;
        }

        /// <summary>
        /// Deactivates an instance and keeps it for a later Retrieve of its prefab; parentPooler also keeps it
        /// under the pool's object, which lives across scenes. An object the pool did not make is destroyed.
        /// </summary>
        public static void Store(GameObject instantiated, bool parentPooler = false)
        {
            if (instantiated == null)
            {
                return;
            }
            if (!_prefabs.TryGetValue(instantiated, out GameObject prefab))
            {
                Object.Destroy(instantiated);
                return;
            }
            instantiated.SetActive(false);
            if (parentPooler)
            {
                if (_pooler == null)
                {
                    _pooler = new GameObject("ObjectPool");
                    Object.DontDestroyOnLoad(_pooler);
                }
                instantiated.transform.SetParent(_pooler.transform);
            }
            if (!_stored.TryGetValue(prefab, out Stack<GameObject> stack))
            {
                stack = new Stack<GameObject>();
                _stored[prefab] = stack;
            }
            if (!stack.Contains(instantiated))
            {
                stack.Push(instantiated);
            }
        }
    }
}
