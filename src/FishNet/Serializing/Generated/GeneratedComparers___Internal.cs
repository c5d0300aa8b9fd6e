/*
 * Registers value-equality and is-default checks with FishNet's GeneratedComparer for the motor
 * replicate data and the types inside it. InitializeOnce runs at load through
 * RuntimeInitializeOnLoadMethod and assigns each delegate to the static methods below. Replicate
 * data counts as equal when its two directions, rotation and action codes all match.
 */
using FirstGearGames.FPSLand.Characters.Motors;
using UnityEngine;


namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static partial class GeneratedComparers___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod()]
        private static void InitializeOnce()
        {
            // IsDefault compares against default(ReplicateData), so zero directions, zero rotation
            // and zero-valued ActionCodes count as default.
            FishNet.Serializing.Helping.GeneratedComparer<Motor.ReplicateData>.IsDefault = (v)=> IsDefaultMotorReplicateData(v);
            FishNet.Serializing.Helping.GeneratedComparer<Motor.ReplicateData>.Compare = (v1,v2)=> CompareMotorReplicateData(v1,v2);
            FishNet.Serializing.Helping.GeneratedComparer<ActionCodes>.Compare = (v1,v2)=> CompareActionCodes(v1,v2);
            FishNet.Serializing.Helping.GeneratedComparer<float>.Compare = (v1,v2)=> CompareSingle(v1,v2);
            FishNet.Serializing.Helping.GeneratedComparer<UnityEngine.Vector3>.Compare = (v1,v2)=> CompareUnityEngineVector3(v1,v2);
        }

        public static bool CompareMotorReplicateData(Motor.ReplicateData value0, Motor.ReplicateData value1)
        {
            // Unity's Vector3 != is an approximate comparison, so directions that differ only by
            // tiny float error count as equal, while Rotation and ActionCodes are compared
            // exactly.
            if (
                value0.WorldDirection != value1.WorldDirection ||
                value0.LocalDirection != value1.LocalDirection ||
                value0.Rotation != value1.Rotation ||
                value0.ActionCodes != value1.ActionCodes
            )
                return false;

            return true;
        }
        
        public static bool CompareSingle(float value0, float value1)
        {
            // Exact float equality: NaN never equals itself, and 0f equals -0f.
            return value0 == value1;
        }        
        
        public static bool CompareActionCodes(ActionCodes value0, ActionCodes value1)
        {
            return value0 == value1;
        }        

        public static bool IsDefaultMotorReplicateData(Motor.ReplicateData value0)
        {
            return CompareMotorReplicateData(value0, default(Motor.ReplicateData));
        }
        
    }
}
