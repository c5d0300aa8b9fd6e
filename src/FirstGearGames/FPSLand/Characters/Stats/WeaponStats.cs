/*
 * Serializable per-weapon combat counters, with accuracy and kill/death ratio computed from them.
 */
using System;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Stats
{
    [Serializable]
    public class WeaponStats
    {
        public int kills;
        public int headshots;
        public int deaths;
        public int shotsFired;
        public int shotsHit;
        public float damageDealt;
        public float damageReceived;
        public int humanKills;
        public int botKills;
        
        public float GetAccuracy()
        {
            // Hits over shots fired as a percent: 8 of 10 gives 80; none fired gives 0.
            return shotsFired > 0 ? (float)shotsHit / shotsFired * 100f : 0f;
        }
        
        public float GetKDRatio()
        {
            // Zero deaths returns the kill count itself.
            return deaths > 0 ? (float)kills / deaths : kills;
        }
    }
}
