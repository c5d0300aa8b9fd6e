/*
 * Initialize hands a thrown object a PreciseTick and a force vector.
 */
using FishNet.Managing.Timing;
using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    public interface IThrowable
    {
        void Initialize(PreciseTick pt, Vector3 force);
    }
}
