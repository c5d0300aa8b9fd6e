/*
 * Serializable per-map settings; MapLoader loads a map's sceneName and records its mapName as the
 * current map.
 */
using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Individual map configuration data
    /// </summary>
    [System.Serializable]
    public class MapData
    {
        public string mapName;
        /// <summary>
        /// Must equal the scene's name exactly, because MapLoader waits for the active scene's name
        /// to match it before finishing.
        /// </summary>
        public string sceneName;
        public Sprite mapPreview;
        
        public GameModeType[] supportedModes;

        public int maxPlayers = 16;
        
        [TextArea(2, 4)]
        public string description;
    }
}
