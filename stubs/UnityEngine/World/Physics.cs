// Stand-in for UnityEngine (Unity engine): plain physics queries and trigger events (no dynamics).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The result of a ray query.
    /// </summary>
    public struct RaycastHit
    {
        /// <summary>World point where the ray met the collider.</summary>
        public Vector3 point { get; set; }
        /// <summary>Distance from the ray's origin.</summary>
        public float distance { get; set; }
        /// <summary>The collider that was hit.</summary>
        public Collider collider { get; set; }
    }

    /// <summary>
    /// Ray and overlap queries against the live colliders, and trigger events once a frame.
    /// </summary>
    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast.</summary>
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        /// <summary>Mask of the Ignore Raycast layer.</summary>
        public const int IgnoreRaycastLayer = 1 << 2;
        /// <summary>Every layer.</summary>
        public const int AllLayers = -1;

        /// <summary>Whether queries also hit trigger colliders (Unity's default: true).</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        private static bool _hooked;
        private static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();
        private static readonly Dictionary<Type, MethodInfo> _enterMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>Transforms are always in sync here: nothing to do.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>True when the ray hits a collider.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask);
        }

        /// <summary>The closest hit of the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask))
            {
                if (!found || hit.distance < hitInfo.distance)
                    hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>The closest hit of the ray.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        /// <summary>Every hit of the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>True when something lies on the line from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers)
        {
            Vector3 d = end - start;
            return Raycast(start, d, d.magnitude, layerMask);
        }

        /// <summary>True when a collider overlaps the sphere.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers)
        {
            foreach (Collider c in Live(layerMask))
                if ((c.ClosestPointTo(position) - position).sqrMagnitude <= radius * radius)
                    return true;
            return false;
        }

        /// <summary>Every collider overlapping the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            List<Collider> result = new List<Collider>();
            foreach (Collider c in Live(layerMask))
                if ((c.ClosestPointTo(position) - position).sqrMagnitude <= radius * radius)
                    result.Add(c);
            return result.ToArray();
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
                return hits;
            foreach (Collider c in Live(layerMask))
            {
                if (c.RaycastShape(origin, dir, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * t, distance = t, collider = c });
            }
            return hits;
        }

        /// <summary>Live colliders on the mask's layers (prunes destroyed ones from the registry).</summary>
        private static List<Collider> Live(int layerMask, bool triggers = false)
        {
            List<Collider> registry = Collider._registry;
            registry.RemoveAll(c => c._destroyed || c._gameObject == null || c._gameObject._destroyed);
            List<Collider> live = new List<Collider>();
            foreach (Collider c in registry)
            {
                if (c.IsLive && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || queriesHitTriggers || !c.isTrigger))
                    live.Add(c);
            }
            return live;
        }

        /// <summary>Runs the trigger check once a frame (after LateUpdate) from the first collider on.</summary>
        internal static void HookTriggers()
        {
            if (_hooked)
                return;
            _hooked = true;
            Engine.AfterLateUpdate += CheckTriggers;
        }

        /// <summary>
        /// Sends OnTriggerEnter(Collider) to both objects when a trigger starts to overlap another collider and
        /// one of the two has a Rigidbody or is a CharacterController.
        /// </summary>
        private static void CheckTriggers()
        {
            List<Collider> live = Live(AllLayers, true);
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            List<(Collider, Collider)> entered = new List<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
            {
                Collider trigger = live[i];
                if (!trigger.isTrigger)
                    continue;
                Rigidbody triggerBody = trigger.AttachedRigidbody;
                for (int j = 0; j < live.Count; j++)
                {
                    Collider other = live[j];
                    if (i == j || (other.isTrigger && j < i) || other.gameObject == trigger.gameObject)
                        continue;
                    Rigidbody otherBody = other.AttachedRigidbody;
                    bool moving = triggerBody != null || otherBody != null || trigger is CharacterController || other is CharacterController;
                    if (!moving || (triggerBody != null && triggerBody == otherBody) || !Overlap(trigger, other))
                        continue;
                    now.Add((trigger, other));
                    if (!_touching.Contains((trigger, other)))
                        entered.Add((trigger, other));
                }
            }
            _touching = now;
            foreach ((Collider trigger, Collider other) in entered)
            {
                Send(trigger, other);
                Send(other, trigger);
            }
        }

        private static bool Overlap(Collider a, Collider b)
        {
            IEnumerable<Vector3> points = a.CorePoints(out float radius);
            Collider shape = b;
            if (points == null)
            {
                points = b.CorePoints(out radius);
                shape = a;
            }
            if (points == null)
                return a.bounds.Intersects(b.bounds);
            foreach (Vector3 p in points)
                if ((shape.ClosestPointTo(p) - p).sqrMagnitude <= radius * radius)
                    return true;
            return false;
        }

        /// <summary>Calls OnTriggerEnter(other) on the scripts of the collider's object and of its Rigidbody's object.</summary>
        private static void Send(Collider self, Collider other)
        {
            GameObject target = self.gameObject;
            Rigidbody body = self.AttachedRigidbody;
            foreach (GameObject go in new[] { target, body != null && body.gameObject != target ? body.gameObject : null })
            {
                if (go == null)
                    continue;
                foreach (Component c in go.GetComponents<MonoBehaviour>())
                {
                    MethodInfo m = EnterMethod(c.GetType());
                    if (m == null || c == null)
                        continue;
                    try
                    {
                        m.Invoke(c, new object[] { other });
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                }
            }
        }

        private static MethodInfo EnterMethod(Type type)
        {
            if (_enterMethods.TryGetValue(type, out MethodInfo found))
                return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod("OnTriggerEnter", flags, null, new[] { typeof(Collider) }, null);
            _enterMethods[type] = found;
            return found;
        }
    }
}
