using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.GameModes;
using FishNet.Object;
using UnityEngine;
using static Host.SceneKit;

namespace Host
{
    /// <summary>
    /// The match data and network prefabs: the game configuration (map "Arena" with all four
    /// modes, one settings entry per mode, short enough for a hand-played match), the
    /// NetworkGameManager prefab and the ClientInstance player prefab. Prefabs are made once and
    /// made again after Engine.Reset destroyed them.
    /// </summary>
    public static class GameAssets
    {
        private static GameObject _networkGameManager;
        private static GameObject _clientInstance;

        /// <summary>
        /// The game configuration asset.
        /// </summary>
        public static GameConfiguration Configuration => Assets.Asset<GameConfiguration>("GameConfiguration", config =>
        {
            config.availableMaps = new[]
            {
                new MapData
                {
                    mapName = MapScene.Name,
                    sceneName = MapScene.Name,
                    mapPreview = Assets.Art<Sprite>("ArenaPreview"),
                    supportedModes = new[] { GameModeType.FreeForAll, GameModeType.TeamDeathMatch, GameModeType.Domination, GameModeType.CaptureTheFlag },
                    maxPlayers = 16,
                    description = "A walled yard with a crate for cover.",
                },
            };
            config.gameModes = new[]
            {
                // Free-for-all counts points, 10 a kill (5 more for a headshot): 50 is five kills.
                Mode(GameModeType.FreeForAll, "Free For All", 50, "Everyone against everyone."),
                Mode(GameModeType.TeamDeathMatch, "Team Deathmatch", 5, "Red against Blue."),
                Mode(GameModeType.Domination, "Domination", 5, "Hold the territories."),
                Mode(GameModeType.CaptureTheFlag, "Capture The Flag", 3, "Bring the enemy flag home."),
            };
            config.minPlayersToStart = 1;
        });

        /// <summary>
        /// The match controller PersistentGameManager spawns when a map loads.
        /// </summary>
        public static GameObject NetworkGameManagerPrefab()
        {
            if (_networkGameManager == null)
            {
                _networkGameManager = Prefab("NetworkGameManager");
                _networkGameManager.AddComponent<NetworkObject>();
                _networkGameManager.AddComponent<NetworkGameManager>();
            }
            return _networkGameManager;
        }

        /// <summary>
        /// The NetworkManager's player prefab: one per connection, kept across map loads, whose
        /// CustomPlayerSpawner spawns the player character.
        /// </summary>
        public static GameObject ClientInstancePrefab()
        {
            if (_clientInstance == null)
            {
                _clientInstance = Prefab("ClientInstance");
                _clientInstance.AddComponent<NetworkObject>().IsGlobal = true;
                _clientInstance.AddComponent<ClientInstance>();
                _clientInstance.AddComponent<CustomPlayerSpawner>()._characterPrefab = Prefabs.Character();
            }
            return _clientInstance;
        }

        private static GameModeSettings Mode(GameModeType type, string displayName, int scoreLimit, string description)
        {
            return new GameModeSettings
            {
                gameMode = type,
                displayName = displayName,
                friendlyFire = false,
                description = description,
                scoreLimit = scoreLimit,
                timeLimit = 180f,
                minPlayers = 1,
                maxPlayers = 16,
            };
        }
    }
}
