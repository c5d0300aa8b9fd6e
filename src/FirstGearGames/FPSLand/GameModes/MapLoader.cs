using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet;
using FishNet.Managing.Scened;
using FirstGearGames.FPSLand.Managers;
using System;
using FirstGearGames.FPSLand.Managers.Gameplay;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Handles loading map scenes when game mode/map changes
    /// Replaces all loaded scenes so only 1 game scene is loaded at a time
    /// </summary>
    public class MapLoader : MonoBehaviour
    {
        [Header("Map Load Settings")]
        [SerializeField] private float _mapLoadDelay = 2f; // Wait before considering map loaded
        [SerializeField] private float _setupDelay = 1f;   // Wait after map loads before setup
        
        [Header("Scene References")]
        [SerializeField] private string _lobbySceneName = "Lobby";
        [SerializeField] private GameConfiguration _gameConfig;
        
        // Current state
        private string _currentLoadedMap = "";
        private bool _isLoading = false;

        // Singleton
        public static MapLoader Instance { get; private set; }

        #region Events

        public static Action<string> OnMapLoadStarted;
        public static Action<string> OnMapLoadCompleted;
        public static Action OnMapLoadFailed;

        #endregion

        #region Unity Lifecycle

        void Awake()
        {
            // Singleton setup
            if (Instance != null)
            {
                // A second loader destroys its own GameObject, so only the first instance stays
                // registered.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        void Start()
        {
            // Subscribe to game settings changes
            PersistentGameManager.OnGameSettingsChanged += OnGameSettingsChanged;
            PersistentGameManager.OnGameStarted += OnGameStarted;
        }

        void OnDestroy()
        {
            // Unsubscribing from the static events lets a destroyed loader drop out of the
            // callback list, so it is not called after teardown.
            PersistentGameManager.OnGameSettingsChanged -= OnGameSettingsChanged;
            PersistentGameManager.OnGameStarted -= OnGameStarted;
        }

        #endregion

        #region Event Handlers

        private void OnGameSettingsChanged(GameModeType gameMode, string mapName)
        {
            Debug.Log($"[MapLoader] Game settings changed - Mode: {gameMode}, Map: {mapName}");
            // Don't load immediately - wait for OnGameStarted event
            // This ensures both host and clients load at the same time
        }

        /// <summary>
        /// Called when PersistentGameManager enters playing state
        /// This is synchronized across all network clients
        /// </summary>
        private void OnGameStarted()
        {
            // Only load if the map is different
            if (PersistentGameManager.Instance != null)
            {
                string targetMap = PersistentGameManager.Instance.CurrentMapName;
                // A start that names the map already loaded skips the reload. An empty name will
                // not match after the lobby loads, because the current map is then "Lobby".
                if (_currentLoadedMap != targetMap)
                {
                    LoadMap(targetMap);
                }
            }
        }

        #endregion

        #region Map Loading

        /// <summary>
        /// Load a map scene and ensure all components are properly set up
        /// </summary>
        public void LoadMap(string mapName)
        {
           // These events and the status message fire before the busy check and the map lookup, so
           // a rejected or unknown map still raises them.
           OnMapLoadStarted?.Invoke(mapName);

          // IMMEDIATE LOADING UI TRIGGER
          if (PersistentGameManager.Instance != null)
          {
           PersistentGameManager.OnPreGameStatusChanged?.Invoke($"Loading {mapName}...");
          }
              Debug.Log($"[MapLoader] *** IMMEDIATE LOADING UI TRIGGERED for {mapName} ***");

           // Only one load at a time. A second request is dropped, not queued.
           if (_isLoading)
           {
              Debug.LogWarning($"[MapLoader] Already loading a map, ignoring request for: {mapName}");
              return;
           }

              // Get map data
              if (_gameConfig == null && PersistentGameManager.Instance != null)
              {
                  // The config is fetched lazily from the game manager the first time it is
                  // needed, and then kept.
                  _gameConfig = PersistentGameManager.Instance.GameConfig;
              }
              
              MapData mapData = _gameConfig?.GetMapByName(mapName);
              
           if (mapData == null)
           {
              Debug.LogError($"[MapLoader] Map data not found for: {mapName}");
              // A missing config and an unknown map name both end up here.
              OnMapLoadFailed?.Invoke();
              return;
           }

           // Start loading coroutine
           StartCoroutine(LoadMapCoroutine(mapData));
        }

        /// <summary>
        /// Load the lobby scene
        /// </summary>
        public void LoadLobby()
        {
            if (_isLoading)
            {
                Debug.LogWarning("[MapLoader] Already loading, ignoring lobby request");
                return;
            }

            StartCoroutine(LoadLobbyCoroutine());
        }

        private IEnumerator LoadMapCoroutine(MapData mapData)
        {
            _isLoading = true;
            // The started event fires a second time here for the same map, so listeners must
            // handle duplicates.
            OnMapLoadStarted?.Invoke(mapData.mapName);

            // TRIGGER PRE-GAME LOADING UI IMMEDIATELY
           if (PersistentGameManager.Instance != null)
           {
             PersistentGameManager.OnPreGameStatusChanged?.Invoke($"Loading {mapData.mapName}...");
             }
           Debug.Log($"[MapLoader] *** STARTING MAP LOAD: {mapData.mapName} ***");

           // Get FishNet SceneManager
           var sceneManager = InstanceFinder.SceneManager;
           if (sceneManager == null)
           {
              Debug.LogError("[MapLoader] FishNet SceneManager not found!");
              _isLoading = false;
              OnMapLoadFailed?.Invoke();
              yield break;
           }

        // Load new map scene
           SceneLoadData loadData = new SceneLoadData(mapData.sceneName);
           // ReplaceOption.All unloads every other loaded scene, which keeps only one game scene
           // at a time.
           loadData.ReplaceScenes = ReplaceOption.All;
           // Loading as a global scene makes FishNet load it on clients too.
           sceneManager.LoadGlobalScenes(loadData);
           Debug.Log($"[MapLoader] Scene load initiated for: {mapData.sceneName}");

           // WAIT MINIMUM 3 SECONDS FOR PROPER LOADING TIME
           yield return new WaitForSeconds(3f);

              // Then waits until the map scene is the active scene; after 15 seconds of unscaled
              // time without it, the load fails.
              float deadline = Time.unscaledTime + 15f;
              while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != mapData.sceneName && Time.unscaledTime < deadline)
              {
                  yield return null;
              }
              if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != mapData.sceneName)
              {
                  Debug.LogError($"[MapLoader] Timeout loading map scene: {mapData.sceneName}");
                  _isLoading = false;
                  OnMapLoadFailed?.Invoke();
                  yield break;
              }

              // Wait for scene to be considered loaded
              Debug.Log($"[MapLoader] Waiting {_mapLoadDelay}s for map to settle...");
              // The scene exists by now; this is settle time only.
              yield return new WaitForSeconds(_mapLoadDelay);
              
              // Update current map tracking
              _currentLoadedMap = mapData.mapName;
              // The busy flag is cleared before post-load setup, so a new load can start while
              // that setup is still running.
              _isLoading = false;
              
              Debug.Log($"[MapLoader] *** MAP LOAD COMPLETE: {mapData.mapName} ***");
              OnMapLoadCompleted?.Invoke(mapData.mapName);

              // Post-load setup
              yield return StartCoroutine(PostMapLoadSetup());
           }

        private IEnumerator LoadLobbyCoroutine()
        {
            _isLoading = true;
            OnMapLoadStarted?.Invoke("Lobby");
            Debug.Log($"[MapLoader] Loading lobby scene: {_lobbySceneName}");

            // Get FishNet SceneManager
            var sceneManager = InstanceFinder.SceneManager;
            if (sceneManager == null)
            {
                Debug.LogError("[MapLoader] FishNet SceneManager not found!");
                _isLoading = false;
                OnMapLoadFailed?.Invoke();
                yield break;
            }

            // Load lobby scene using SceneLoadData
            SceneLoadData loadData = new SceneLoadData(_lobbySceneName);
            // This replaces the current map, as a map load does.
            loadData.ReplaceScenes = ReplaceOption.All;
            sceneManager.LoadGlobalScenes(loadData);

            // Comprehensive loading wait
            float timeout = 15f;
            float elapsed = 0f;
            
            // Waits until the lobby scene is both loaded and active, or until 15 seconds of
            // unscaled time pass. Unscaled time keeps a paused timeScale from stalling the wait.
            while (elapsed < timeout)
            {
                // Check if lobby is loaded
                Scene lobbyScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(_lobbySceneName);
                if (lobbyScene.isLoaded && lobbyScene == UnityEngine.SceneManagement.SceneManager.GetActiveScene())
                {
                    break;
                }
                
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // A scene that turns ready on the very frame the limit passes is still treated as a
            // timeout.
            if (elapsed >= timeout)
            {
                Debug.LogError($"[MapLoader] Timeout loading lobby scene: {_lobbySceneName}");
                _isLoading = false;
                OnMapLoadFailed?.Invoke();
                yield break;
            }

            // "Lobby" is stored as the current map name, so a real map with that name would be
            // treated as already loaded.
            _currentLoadedMap = "Lobby";
            _isLoading = false;

            Debug.Log("[MapLoader] Successfully loaded lobby");
            OnMapLoadCompleted?.Invoke("Lobby");
        }

        #endregion

        #region Post-Load Setup
        
         /// <summary>
         /// The setup delay runs before the dependency refresh, so objects in the new scene have
         /// time to initialise first.
         /// </summary>
         private IEnumerator PostMapLoadSetup()
          {
            Debug.Log("[MapLoader] *** POST MAP LOAD SETUP ***");

              // Wait for scene objects to be ready
              yield return new WaitForSeconds(_setupDelay);

              // Update cached object references for the new map
              OfflineGameplayDependencies.RefreshDependencies();
        
            // Verify critical spawning components are available
            if (OfflineGameplayDependencies.SpawnManager != null)
            {
                // A missing SpawnManager is only logged. Setup continues, and bot settings are
                // still applied.
                Debug.Log("[MapLoader] SpawnManager successfully found for new map");
            }
            else
            {
                Debug.LogWarning("[MapLoader] No SpawnManager found in loaded map!");
            }
            
            // Apply bot settings from PersistentGameManager to the new map's AISpawner
            ApplyBotSettings();
            
            Debug.Log("[MapLoader] *** POST MAP LOAD SETUP COMPLETE - Game start handled by PersistentGameManager ***");
          }
        
        /// <summary>
        /// Apply bot settings from PersistentGameManager to the newly loaded map's AISpawner
        /// </summary>
        private void ApplyBotSettings()
        {
            Debug.Log("[MapLoader] Applying bot settings to AISpawner...");
            
            // This picks whichever AISpawner is found first in the loaded scenes.
            var aiSpawner = FindObjectOfType<FirstGearGames.FPSLand.AI.AISpawner>();
            if (aiSpawner != null)
            {
                Debug.Log("[MapLoader] AISpawner found, applying settings from PersistentGameManager");
                
                // Let PersistentGameManager apply the settings directly
                if (PersistentGameManager.Instance != null)
                {
                    // PersistentGameManager holds the settings, and this spawner only receives
                    // them. The log below reads the spawner's values after they are applied.
                    PersistentGameManager.Instance.ApplyBotSettingsToAISpawner(aiSpawner);
                    
                    Debug.Log($"[MapLoader] Bot settings applied - Enabled: {aiSpawner.BotsEnabled}, " +
                             $"Max: {aiSpawner.MaxBotCount}");
                }
                else
                {
                    Debug.LogWarning("[MapLoader] PersistentGameManager not found for bot settings");
                }
            }
            else
            {
                Debug.LogWarning("[MapLoader] No AISpawner found in loaded map - bots will not be available");
            }
        }

        #endregion

        #region Public Utility Methods

        /// <summary>
        /// Check if currently loading a map
        /// </summary>
        public bool IsLoading => _isLoading;

        /// <summary>
        /// Get the currently loaded map name
        /// </summary>
        public string CurrentMap => _currentLoadedMap;

        /// <summary>
        /// Check if a map exists in the game configuration
        /// </summary>
        public bool MapExists(string mapName)
        {
            if (_gameConfig == null && PersistentGameManager.Instance != null)
            {
                _gameConfig = PersistentGameManager.Instance.GameConfig;
            }
            
            // False when no config can be found, as well as when the name is unknown.
            return _gameConfig?.GetMapByName(mapName) != null;
        }
        
        /// <summary>
      /// Manually trigger game start process (for testing)
        /// </summary>
       public void ForceStartGameProcess()
       {
       // Starting during a load would begin pre-game before the new map has settled.
       if (_isLoading)
       {
         Debug.LogWarning("[MapLoader] Cannot force start while loading");
           return;
        }
        
        if (PersistentGameManager.Instance != null)
        {
            Debug.Log("[MapLoader] Force starting pre-game period...");
            PersistentGameManager.Instance.StartPreGamePeriod();
        }
        else
        {
            Debug.LogError("[MapLoader] Cannot force start - PersistentGameManager not found");
        }
        }
        
       /// <summary>
     /// Get current loading status
        /// </summary>
        public string GetLoadingStatus()
        {
            return $"MapLoader Status: Loading={_isLoading}, CurrentMap={_currentLoadedMap}";
        }
        
        /// <summary>
        /// Debug method to log map loader status
        /// </summary>
         [ContextMenu("Debug Map Loader Status")]
         public void DebugMapLoaderStatus()
         {
        Debug.Log("=== MAP LOADER DEBUG ===");
        Debug.Log(GetLoadingStatus());
        
        if (PersistentGameManager.Instance != null)
        {
            Debug.Log($"PersistentGameManager State: {PersistentGameManager.Instance.CurrentState}");
            Debug.Log($"Current Game Mode: {PersistentGameManager.Instance.CurrentGameMode}");
            Debug.Log($"Is Waiting For Game Start: {PersistentGameManager.Instance.IsWaitingForGameStart}");
        }
        else
        {
            Debug.Log("PersistentGameManager: NOT FOUND");
        }
        
        var aiSpawner = FindObjectOfType<FirstGearGames.FPSLand.AI.AISpawner>();
        if (aiSpawner != null)
        {
            Debug.Log($"AISpawner: {aiSpawner.GetBotSettingsInfo()}");
        }
        else
        {
            Debug.Log("AISpawner: NOT FOUND");
        }
        }
        
        /// <summary>
        /// Manually trigger pre-game for testing
        /// </summary>
         [ContextMenu("Force Test Game Start")]
         public void ForceTestGameStart()
         {
            Debug.Log("[MapLoader] Force testing game start process...");
            ForceStartGameProcess();
        }
        #endregion
    }
}
