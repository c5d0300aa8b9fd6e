// Stand-in for UnityEngine (Unity engine): Vector3 maths.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A 3D vector or point.
    /// </summary>
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        /// <summary>X component.</summary>
        public float x;
        /// <summary>Y component.</summary>
        public float y;
        /// <summary>Z component.</summary>
        public float z;

        /// <summary>
        /// Creates a vector.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        /// <summary>(1, 1, 1).</summary>
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        /// <summary>(0, 1, 0).</summary>
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        /// <summary>(0, -1, 0).</summary>
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        /// <summary>(0, 0, 1).</summary>
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        /// <summary>
        /// Component by index 0..2.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index!");
                }
            }
        }

        /// <summary>Length of the vector.</summary>
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>Squared length of the vector.</summary>
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>This vector with length 1, or zero when too small.</summary>
        public Vector3 normalized => Normalize(this);

        /// <summary>
        /// Makes this vector length 1 (or zero when too small).
        /// </summary>
        public void Normalize()
        {
            this = Normalize(this);
        }

        /// <summary>
        /// Returns the vector with length 1, or zero when too small.
        /// </summary>
        public static Vector3 Normalize(Vector3 value)
        {
            float mag = value.magnitude;
            return mag > 1E-05f ? value / mag : zero;
        }

        /// <summary>Dot product.</summary>
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>Cross product.</summary>
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>Distance between two points.</summary>
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>Component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        /// <summary>Angle in degrees between two vectors.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1E-15f)
                return 0f;
            float dot = Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f);
            return (float)Math.Acos(dot) * Mathf.Rad2Deg;
        }

        /// <summary>Linear interpolation, t clamped to 0..1.</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));

        /// <summary>Linear interpolation without clamping.</summary>
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        /// <summary>Vector with length clamped to maxLength.</summary>
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            float sqr = vector.sqrMagnitude;
            return sqr > maxLength * maxLength ? vector / (float)Math.Sqrt(sqr) * maxLength : vector;
        }

        /// <summary>Component-wise minimum.</summary>
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        /// <summary>Component-wise maximum.</summary>
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        /// <summary>Smoothly moves current towards target (critically damped spring, as Unity).</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
        {
            return SmoothDamp(current, target, ref currentVelocity, smoothTime, float.PositiveInfinity, Time.deltaTime);
        }

        /// <summary>Smoothly moves current towards target with a maximum speed and time step.</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Math.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float k = omega * deltaTime;
            float exp = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
            Vector3 originalTo = target;
            Vector3 change = ClampMagnitude(current - target, maxSpeed * smoothTime);
            target = current - change;
            Vector3 temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            Vector3 output = target + (change + temp) * exp;
            if (Dot(originalTo - current, output - originalTo) > 0f)
            {
                output = originalTo;
                currentVelocity = zero;
            }
            return output;
        }

        /// <summary>Adds two vectors.</summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        /// <summary>Subtracts two vectors.</summary>
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>Negates a vector.</summary>
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        /// <summary>Multiplies by a number.</summary>
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>Multiplies by a number.</summary>
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>Divides by a number.</summary>
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        /// <summary>Approximate equality (squared distance under 1e-10, as Unity).</summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz < 9.99999944E-11f;
        }

        /// <summary>Approximate inequality.</summary>
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <summary>Exact equality.</summary>
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        /// <summary>Exact equality.</summary>
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        /// <summary>Hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        /// <summary>"(x.xx, y.yy, z.zz)".</summary>
        public override string ToString() => ToString("F2");

        /// <summary>Formats each component.</summary>
        public string ToString(string format)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }
}
