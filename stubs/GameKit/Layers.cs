// Stand-in for GameKit (utility library): layer mask helper.
using System.Numerics;
using UnityEngine;

namespace GameKit.Utilities
{
    /// <summary>
    /// Layer helpers.
    /// </summary>
    public static class Layers
    {
        /// <summary>
        /// The layer number of the lowest layer in mask; 0 for an empty mask.
        /// </summary>
        public static int LayerMaskToLayerNumber(LayerMask mask)
        {
            return mask.value == 0 ? 0 : BitOperations.TrailingZeroCount(mask.value);
        }
    }
}
