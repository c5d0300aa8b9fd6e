using UnityEngine;

namespace FishNet.Serializing.Generated
{
    public static partial class GeneratedComparers___Internal
    {
        /// <summary>
        /// Unity's approximate Vector3 equality: the same when closer than 1e-5.
        /// </summary>
        public static bool CompareUnityEngineVector3(Vector3 value0, Vector3 value1)
        {
            return value0 == value1;
        }
    }
}
