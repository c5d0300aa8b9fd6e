using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Configuration settings for each game mode
    /// </summary>
    [System.Serializable]
    public class GameModeSettings
    {
        public GameModeType gameMode;
        public string displayName;
        public bool friendlyFire;
        
        [TextArea(2, 4)]
        public string description;
        
        /// <summary>
        /// Its unit depends on the mode: kills, points, or flags.
        /// </summary>
        public int scoreLimit = 50;              // Points/kills/flags to win
        /// <summary>
        /// Given in seconds, so 600 is ten minutes.
        /// </summary>
        public float timeLimit = 600f;           // 10 minutes default
        public int minPlayers = 2;
        public int maxPlayers = 16;
    }
}
