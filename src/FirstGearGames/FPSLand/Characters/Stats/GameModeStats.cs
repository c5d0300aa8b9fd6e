/*
 * Serializable counters for one game mode's match results and playtime.
 */
using System;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Stats
{
    [Serializable]
    public class GameModeStats
    {
        public int matches;
        public int wins;
        public int losses;
        public int draws;
        public float totalPlaytimeMinutes;
        
        public float GetWinRate()
        {
            // 3 wins in 4 matches gives 75 percent; zero matches gives 0.
            return matches > 0 ? (float)wins / matches * 100f : 0f;
        }
    }
}
