// Stand-in for UnityEngine (Unity engine): plain Box/Sphere/Capsule colliders and Rigidbody (shapes only, no dynamics).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A collision shape in world space, found by Physics queries while its object is active.
    /// </summary>
    public abstract class Collider : Component
    {
        /// <summary>Colliders awoken in the live world (destroyed ones are pruned by queries).</summary>
        internal static readonly List<Collider> _registry = new List<Collider>();
        /// <summary>A trigger only reports overlaps (OnTriggerEnter).</summary>
        public bool isTrigger { get; set; }

        private void Awake()
        {
            if (!_registry.Contains(this))
                _registry.Add(this);
            Physics.HookTriggers();
        }

        /// <summary>True while the collider takes part in queries.</summary>
        internal bool IsLive => !_destroyed && _gameObject != null && !_gameObject._destroyed
            && _gameObject._live && _gameObject.activeInHierarchy;

        /// <summary>The Rigidbody on this object or a parent.</summary>
        internal Rigidbody AttachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World segment ends and radius of a round shape.</summary>
        internal virtual void GetSegment(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            a = b = transform.position;
            worldRadius = 0f;
        }

        /// <summary>World-space box around the shape.</summary>
        public virtual Bounds bounds
        {
            get
            {
                GetSegment(out Vector3 a, out Vector3 b, out float r);
                Vector3 rr = new Vector3(r, r, r);
                Vector3 min = Vector3.Min(a, b) - rr, max = Vector3.Max(a, b) + rr;
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>Closest point on segment ab to p.</summary>
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            return len2 < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        /// <summary>Closest point of the shape to p (p itself when inside).</summary>
        internal virtual Vector3 ClosestPointTo(Vector3 p)
        {
            GetSegment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = ClosestOnSegment(a, b, p);
            Vector3 v = p - q;
            float m = v.magnitude;
            return m <= r ? p : q + v / m * r;
        }

        /// <summary>Points spread along the shape's core segment, with the radius around them (null for boxes).</summary>
        internal virtual IEnumerable<Vector3> CorePoints(out float worldRadius)
        {
            GetSegment(out Vector3 a, out Vector3 b, out worldRadius);
            int n = Math.Max(1, Math.Min(16, (int)((b - a).magnitude / Math.Max(worldRadius * 0.5f, 0.05f)) + 1));
            Vector3[] points = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
                points[i] = Vector3.Lerp(a, b, i / (float)n);
            return points;
        }

        /// <summary>Ray (unit direction) against the shape from outside: entry distance.</summary>
        internal virtual bool RaycastShape(Vector3 origin, Vector3 direction, out float distance)
        {
            GetSegment(out Vector3 a, out Vector3 b, out float r);
            distance = float.PositiveInfinity;
            if ((origin - ClosestOnSegment(a, b, origin)).sqrMagnitude < r * r)
                return false;
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 m = origin - c;
                float bq = Vector3.Dot(m, direction), disc = bq * bq - (m.sqrMagnitude - r * r);
                float t = disc >= 0f ? -bq - (float)Math.Sqrt(disc) : -1f;
                if (t >= 0f && t < distance)
                    distance = t;
            }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1E-6f)
            {
                Vector3 u = ab / len, m = origin - a;
                Vector3 dd = direction - Vector3.Dot(direction, u) * u, mm = m - Vector3.Dot(m, u) * u;
                float qa = dd.sqrMagnitude, qb = 2f * Vector3.Dot(mm, dd), qc = mm.sqrMagnitude - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1E-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float s = Vector3.Dot(m + direction * t, u);
                    if (t >= 0f && s >= 0f && s <= len && t < distance)
                        distance = t;
                }
            }
            return !float.IsPositiveInfinity(distance);
        }

        /// <summary>World segment and radius of a capsule given in local space.</summary>
        internal void CapsuleSegment(Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float worldRadius)
        {
            Vector3 s = Abs(transform.lossyScale);
            int i = Mathf.Clamp(direction, 0, 2);
            worldRadius = Math.Abs(radius) * Math.Max(s[(i + 1) % 3], s[(i + 2) % 3]);
            float half = Math.Max(0f, Math.Abs(height) * s[i] * 0.5f - worldRadius);
            Vector3 axis = Vector3.zero;
            axis[i] = 1f;
            Vector3 c = WorldPoint(center);
            Vector3 offset = transform.rotation * axis * half;
            a = c - offset;
            b = c + offset;
        }

        /// <summary>Scales a local offset and rotates it into the world around the transform.</summary>
        internal Vector3 WorldPoint(Vector3 local)
        {
            Transform t = transform;
            return t.position + t.rotation * Vector3.Scale(local, t.lossyScale);
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    /// <summary>
    /// An oriented box collider.
    /// </summary>
    public class BoxCollider : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Size in local space.</summary>
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 Half => Vector3.Scale(Abs(size), Abs(transform.lossyScale)) * 0.5f;

        /// <summary>World-space box around the shape.</summary>
        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 h = Half;
                Vector3 e = Abs(r * new Vector3(h.x, 0f, 0f)) + Abs(r * new Vector3(0f, h.y, 0f)) + Abs(r * new Vector3(0f, 0f, h.z));
                return new Bounds(WorldPoint(center), e * 2f);
            }
        }

        internal override Vector3 ClosestPointTo(Vector3 p)
        {
            Quaternion r = transform.rotation;
            Vector3 c = WorldPoint(center);
            Vector3 h = Half;
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }

        internal override IEnumerable<Vector3> CorePoints(out float worldRadius)
        {
            worldRadius = 0f;
            return null;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0f;
            Quaternion r = transform.rotation;
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - WorldPoint(center));
            Vector3 d = inv * direction;
            Vector3 h = Half;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-9f)
                {
                    if (Math.Abs(o[i]) > h[i])
                        return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                }
                tMax = Math.Min(tMax, t2);
            }
            if (axis < 0 || tMin > tMax || tMin < 0f)
                return false;
            distance = tMin;
            return true;
        }
    }

    /// <summary>
    /// A sphere collider.
    /// </summary>
    public class SphereCollider : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Radius in local space.</summary>
        public float radius { get; set; } = 0.5f;

        internal override void GetSegment(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            Vector3 s = Abs(transform.lossyScale);
            a = b = WorldPoint(center);
            worldRadius = Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z));
        }
    }

    /// <summary>
    /// A capsule collider along the local axis given by direction (0 x, 1 y, 2 z).
    /// </summary>
    public class CapsuleCollider : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Radius in local space.</summary>
        public float radius { get; set; } = 0.5f;

        /// <summary>Full height including the round ends.</summary>
        public float height { get; set; } = 2f;
        /// <summary>Axis: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override void GetSegment(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            CapsuleSegment(center, radius, height, direction, out a, out b, out worldRadius);
        }
    }

    /// <summary>
    /// A character's upright capsule; it counts as a body for trigger events. The game moves the transform itself.
    /// </summary>
    public class CharacterController : Collider
    {
        /// <summary>Centre in local space.</summary>
        public Vector3 center { get; set; }
        /// <summary>Radius in local space.</summary>
        public float radius { get; set; } = 0.5f;
        /// <summary>Full height including the round ends.</summary>
        public float height { get; set; } = 2f;

        internal override void GetSegment(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            CapsuleSegment(center, radius, height, 1, out a, out b, out worldRadius);
        }
    }

    /// <summary>
    /// Marks an object as a physics body; no dynamics are simulated.
    /// </summary>
    public class Rigidbody : Component
    {
        /// <summary>Velocity (stored only).</summary>
        public Vector3 velocity { get; set; }
        /// <summary>Angular velocity (stored only).</summary>
        public Vector3 angularVelocity { get; set; }
        /// <summary>Kinematic bodies are moved by their transform.</summary>
        public bool isKinematic { get; set; }
    }
}
