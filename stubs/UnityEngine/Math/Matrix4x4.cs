// Stand-in for UnityEngine (Unity engine): Matrix4x4 transform matrix.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A 4x4 transform matrix (row-major fields mRC, as Unity names them).
    /// </summary>
    [Serializable]
    public struct Matrix4x4
    {
        /// <summary>Row 0.</summary>
        public float m00, m01, m02, m03;
        /// <summary>Row 1.</summary>
        public float m10, m11, m12, m13;
        /// <summary>Row 2.</summary>
        public float m20, m21, m22, m23;
        /// <summary>Row 3.</summary>
        public float m30, m31, m32, m33;

        /// <summary>The identity matrix.</summary>
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>Translation, rotation and scale.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 r = q * new Vector3(s.x, 0f, 0f);
            Vector3 u = q * new Vector3(0f, s.y, 0f);
            Vector3 f = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = r.x, m01 = u.x, m02 = f.x, m03 = pos.x,
                m10 = r.y, m11 = u.y, m12 = f.y, m13 = pos.y,
                m20 = r.z, m21 = u.z, m22 = f.z, m23 = pos.z,
                m33 = 1f
            };
        }
    }
}
