using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// ScriptableObject containing game configuration settings
    /// Allows easy switching between different game modes and map configurations
    /// </summary>
    [CreateAssetMenu(fileName = "New Game Configuration", menuName = "FPSLand/Game Configuration", order = 1)]
    public class GameConfiguration : ScriptableObject
    {
        [Header("Maps")]
        public MapData[] availableMaps = new MapData[0];
        
        [Header("Game Modes")]
        public GameModeSettings[] gameModes = new GameModeSettings[0];
        
        [Header("Lobby Settings")]
        public float lobbyWaitTime = 30f; // Time before auto-start
        public float intermissionTime = 15f; // Time between match end and restart
        public int minPlayersToStart = 2;
        
        /// <summary>
        /// Get map by name
        /// </summary>
        public MapData GetMapByName(string mapName)
        {
            // Returns the first map with a matching name, or null when the array is null or has no
            // match.
            if (availableMaps == null) return null;
            
            foreach (var map in availableMaps)
            {
                if (map != null && map.mapName == mapName)
                    return map;
            }
            return null;
        }
        
        /// <summary>
        /// Get game mode settings by type
        /// </summary>
        public GameModeSettings GetGameMode(GameModeType type)
        {
            // Returns the first settings entry for the type, so later duplicates are ignored; null
            // when none match.
            if (gameModes == null) return null;
            
            foreach (var mode in gameModes)
            {
                if (mode != null && mode.gameMode == type)
                    return mode;
            }
            return null;
        }
        
        /// <summary>
        /// Get all maps that support a specific game mode
        /// </summary>
        public MapData[] GetMapsForGameMode(GameModeType gameMode)
        {
            var supportedMaps = new System.Collections.Generic.List<MapData>();
            if (availableMaps == null) return supportedMaps.ToArray();
            
            foreach (var map in availableMaps)
            {
                // Null maps or maps with no supported mode list are skipped.
                if (map?.supportedModes != null)
                {
                    foreach (var mode in map.supportedModes)
                    {
                        if (mode == gameMode)
                        {
                            supportedMaps.Add(map);
                            // Stops after the first match so a map listing the same mode twice is
                            // added only once.
                            break;
                        }
                    }
                }
            }
            
            // Always returns an array, empty rather than null when nothing matches.
            return supportedMaps.ToArray();
        }
    }
}
