// Stand-in for UnityEngine (Unity engine): LayerMask.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A bit mask of the 32 layers.
    /// </summary>
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        /// <summary>The mask bits.</summary>
        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        /// <summary>Mask from bits.</summary>
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        /// <summary>Bits of the mask.</summary>
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
    }
}
