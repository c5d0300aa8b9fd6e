// Stand-in for UnityEngine (Unity engine): Bounds and Ray value types.
using System;

namespace UnityEngine
{
    /// <summary>
    /// An axis-aligned box.
    /// </summary>
    [Serializable]
    public struct Bounds
    {
        /// <summary>Centre of the box.</summary>
        public Vector3 center;
        /// <summary>Half the size.</summary>
        public Vector3 extents;

        /// <summary>
        /// Creates a box from its centre and full size.
        /// </summary>
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        /// <summary>Full size of the box.</summary>
        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        /// <summary>Lowest corner.</summary>
        public Vector3 min => center - extents;
        /// <summary>Highest corner.</summary>
        public Vector3 max => center + extents;

        /// <summary>True when the boxes overlap.</summary>
        public bool Intersects(Bounds other)
        {
            Vector3 a0 = min, a1 = max, b0 = other.min, b1 = other.max;
            return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
        }
    }

    /// <summary>
    /// A ray: origin and unit direction.
    /// </summary>
    public struct Ray
    {
        private Vector3 _direction;

        /// <summary>Start point.</summary>
        public Vector3 origin;

        /// <summary>
        /// Creates a ray (direction is normalised).
        /// </summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        /// <summary>Unit direction.</summary>
        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }
    }
}
