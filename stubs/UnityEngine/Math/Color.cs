// Stand-in for UnityEngine (Unity engine): Color value type.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// An RGBA colour with float components 0..1.
    /// </summary>
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        /// <summary>Red.</summary>
        public float r;
        /// <summary>Green.</summary>
        public float g;
        /// <summary>Blue.</summary>
        public float b;
        /// <summary>Alpha.</summary>
        public float a;

        /// <summary>
        /// Creates a colour.
        /// </summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Creates an opaque colour.
        /// </summary>
        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        /// <summary>(1, 1, 1, 1).</summary>
        public static Color white => new Color(1f, 1f, 1f, 1f);
        /// <summary>(1, 0, 0, 1).</summary>
        public static Color red => new Color(1f, 0f, 0f, 1f);
        /// <summary>(0, 1, 0, 1).</summary>
        public static Color green => new Color(0f, 1f, 0f, 1f);
        /// <summary>(0, 0, 1, 1).</summary>
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        /// <summary>(1, 0.92, 0.016, 1).</summary>
        public static Color yellow => new Color(1f, 0.921568632f, 0.0156862754f, 1f);
        /// <summary>(0, 1, 1, 1).</summary>
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        /// <summary>(0.5, 0.5, 0.5, 1).</summary>
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>(0, 0, 0, 0).</summary>
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        /// <summary>Linear interpolation, t clamped to 0..1.</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Exact equality.</summary>
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        /// <summary>Exact equality.</summary>
        public override bool Equals(object other) => other is Color c && Equals(c);
        /// <summary>Hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        /// <summary>"RGBA(r, g, b, a)" with three decimals.</summary>
        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "RGBA(" + r.ToString("F3", c) + ", " + g.ToString("F3", c) + ", " + b.ToString("F3", c) + ", " + a.ToString("F3", c) + ")";
        }
    }
}
