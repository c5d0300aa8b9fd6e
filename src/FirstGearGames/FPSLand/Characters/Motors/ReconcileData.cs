/*
 * Bundles a character motor's state (position, vertical velocity, external forces, sprint
 * remaining, slide and crouch state) as a FishNet IReconcileData value, and pairs it with a
 * server-side holder for a queue of replicate inputs and a frame counter.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object.Prediction;


namespace FirstGearGames.FPSLand.Characters.Motors
{

    public struct ReconcileData : IReconcileData
    {
        
        public Vector3 Position;
        public float VerticalVelocity;
        public Vector3 ExternalForces;
        public float SprintRemaining;

        public bool IsSliding;
        public float SlideTimer;
        public bool IsCrouching;    
    
        public ReconcileData(Vector3 position, float verticalVelocity, Vector3 externalForces, float sprintRemaining, 
                                bool isSliding, float slideTimer, bool isCrouching)
        {
            Position = position;
            VerticalVelocity = verticalVelocity;
            ExternalForces = externalForces;
            SprintRemaining = sprintRemaining;
            IsSliding = isSliding;
            SlideTimer = slideTimer;
            IsCrouching = isCrouching;
            // The tick is not a constructor argument; it starts at 0 and changes only through
            // SetTick.
            _tick = 0;
        }
    
        /// <summary>
        /// Holds only value fields, so there is nothing to release.
        /// </summary>
        public void Dispose() { }

        
        //Everything below this is required to be an IReconcileData,
        private uint _tick;
        /// <summary>
        /// Backing field for the IReconcileData tick accessors.
        /// </summary>
        public uint GetTick() => _tick;
        public void SetTick(uint value) => _tick = value;
        
    }
    
    public class ServerMotorData
    {
        /// <summary>
        /// Last user tick which has been processed.
        /// </summary>
        public uint LastInputFixedFrame;
        /// <summary>
        /// Queued user inputs.
        /// </summary>
        public Queue<Motor.ReplicateData> UserInputs = new Queue<Motor.ReplicateData>();
    }
}
