/*
 * Serializable lifetime totals for a character, split by opponent type and weapon slot, with ratio
 * and percentage getters derived from the counts.
 */
using System;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Stats
{
    [Serializable]
    public class OverallStats
    {
        // Core stats
        public int totalKills;
        public int totalHeadshots;
        public int totalDeaths;
        public int totalMatches;
        public int totalWins;
        public float totalPlaytimeHours;
        public float totalDamageDealt;
        public float totalDamageReceived;
        
        // Kill type tracking
        public int humanKills;
        public int botKills;
        public int deathsByHumans;
        public int deathsByBots;
        
        // Weapon type stats
        public int primaryKills;
        public int secondaryKills;
        public int meleeKills;
        public int grenadeKills;
        
        public float GetOverallKDRatio()
        {
            // With zero deaths it returns the raw kill count (5 kills, 0 deaths gives 5);
            // otherwise 6 kills and 3 deaths gives 2.
            return totalDeaths > 0 ? (float)totalKills / totalDeaths : totalKills;
        }
        
        public float GetHeadshotPercentage()
        {
            // Percent of kills that were headshots; 0 when there are no kills.
            return totalKills > 0 ? (float)totalHeadshots / totalKills * 100f : 0f;
        }
        
        public float GetHumanKillPercentage()
        {
            // Percent of totalKills made up by humanKills; 0 with no kills.
            return totalKills > 0 ? (float)humanKills / totalKills * 100f : 0f;
        }
    }
}
