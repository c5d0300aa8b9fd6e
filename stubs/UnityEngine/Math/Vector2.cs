// Stand-in for UnityEngine (Unity engine): Vector2 maths.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A 2D vector or point.
    /// </summary>
    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        /// <summary>X component.</summary>
        public float x;
        /// <summary>Y component.</summary>
        public float y;

        /// <summary>
        /// Creates a vector.
        /// </summary>
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0f, 0f);
        /// <summary>(1, 1).</summary>
        public static Vector2 one => new Vector2(1f, 1f);
        /// <summary>(0, 1).</summary>
        public static Vector2 up => new Vector2(0f, 1f);

        /// <summary>Linear interpolation, t clamped to 0..1.</summary>
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        /// <summary>Adds two vectors.</summary>
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        /// <summary>Multiplies by a number.</summary>
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        /// <summary>Exact equality.</summary>
        public bool Equals(Vector2 other) => x == other.x && y == other.y;
        /// <summary>Exact equality.</summary>
        public override bool Equals(object other) => other is Vector2 v && Equals(v);
        /// <summary>Hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y);

        /// <summary>"(x.xx, y.yy)".</summary>
        public override string ToString() => ToString("F2");

        /// <summary>Formats each component.</summary>
        public string ToString(string format)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ")";
        }
    }
}
