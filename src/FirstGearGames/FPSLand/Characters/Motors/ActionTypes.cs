/*
 * Bit flags for a motor's per-tick actions, stored in one byte with Slide = 64 as the highest bit,
 * plus flags for extra movement forces.
 */
using FishNet.Managing.Timing;
using System;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Motors
{
    [Flags]
    public enum ActionCodes : byte
    {
        None = 0,
        Move = 1 << 0,
        Jump = 1 << 1,
        Crouch = 1 << 2,
        Walking = 1 << 3,
        Sprint = 1 << 4,
        TacticalSprint = 1 << 5,
        Slide = 1 << 6,
    }

    [Flags]
    public enum AdditionalMoveForces
    {
        None = 0,
        VerticalVelocity = 1 << 0,
        ExternalForces = 1 << 1,
    }
}
