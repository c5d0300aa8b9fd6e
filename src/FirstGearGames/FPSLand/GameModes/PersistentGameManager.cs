/*
 * Keeps one match-session controller alive across scene loads. It holds the chosen map, game mode
 * and bot settings, along with the local game state, team scores and timer, and announces each
 * change through static events for UI. Start seeds defaults from the GameConfiguration, then
 * coroutines poll for an initialized FishNet NetworkManager. A stop of the server or client
 * connection sends everything back to the lobby state, and a server start spawns or adopts a
 * NetworkGameManager. Scene loads drive the match: a main menu scene resets, and any scene whose
 * name lacks "Lobby" starts the pre-game sequence after a delay, which marks the state InGame and
 * later tells the NetworkGameManager and bots to begin. TeamInfo is a separate serializable record
 * of one team's name, color, score and player count.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Collections;
using FishNet;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Transporting;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using System;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Managers.Controller;
using FishNet.Managing.Server;
using FishNet.Managing.Client;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// All session state lives in plain fields, not network-synced ones, so each peer keeps its own
    /// copy and changes it only through the methods below or its connection and scene callbacks.
    /// </summary>
    public class PersistentGameManager : MonoBehaviour
    {
        /// <summary>
        /// Both references are set in the inspector. Without _gameConfig the defaults fall back to
        /// no map and FreeForAll. Without the prefab, no NetworkGameManager is created here, and
        /// only one already in the scene can be adopted.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private GameConfiguration _gameConfig;
        [SerializeField] private GameObject _networkGameManagerPrefab;
        
        // Bot settings fields
        private bool _botsEnabled = true;
        /// <summary>
        /// Bot settings start at these defaults and change only through SetBotSettings;
        /// ApplyBotSettingsToAISpawner copies them into a spawner.
        /// </summary>
        private int _maxBotCount = 6;
        private GameModeCanvas.BotDifficulty _botDifficulty = GameModeCanvas.BotDifficulty.Normal;
        private bool _autoBalanceBots = true;
        
        // Game State
        private GameModeType _currentGameMode;
        /// <summary>
        /// _gameState is written only inside SetGameState, so every change raises
        /// OnGameStateChanged.
        /// </summary>
        private GameState _gameState;
        private float _gameTimer;
        /// <summary>
        /// Scores are zeroed by ResetToLobbyState and the local branch of ForceStartGame, and
        /// otherwise change only through AddTeamScore.
        /// </summary>
        private int _redTeamScore;
        private int _blueTeamScore;
        
        // Settings for current session
        private string _currentMapName = ""; // Start empty
        /// <summary>
        /// Empty means CurrentModeSettings resolves by _currentGameMode alone; ChangeGameModeConfig
        /// sets it and ChangeGameMode clears it when the type changes.
        /// </summary>
        private string _currentGameModeDisplayName = ""; // Store the exact display name from config
        
        // Events for UI updates
        public static System.Action<GameState> OnGameStateChanged;
        public static System.Action<GameModeType, string> OnGameSettingsChanged;
        public static System.Action<int, int> OnScoreChanged;
        public static System.Action<float> OnTimerChanged;
        public static System.Action OnGameStarted;
        public static System.Action<string> OnGameEnded;
        public static System.Action<string> OnPreGameStatusChanged; // For pre-game messages
        public static System.Action OnPreGameStarted;
        public static System.Action OnPreGameEnded;
        
        // Singleton
        public static PersistentGameManager Instance { get; private set; }
        
        // Server reference (not synced - exists only on server)
        private NetworkGameManager _networkGameManager;
        
        // Public getters
        public GameConfiguration GameConfig => _gameConfig;
        public GameState CurrentState => _gameState;
        public bool BotsEnabled => _botsEnabled;
        public int MaxBotCount => _maxBotCount;
        public GameModeCanvas.BotDifficulty BotDifficulty => _botDifficulty;
        public bool AutoBalanceBots => _autoBalanceBots;
        public GameModeType CurrentGameMode => _currentGameMode;
        public string CurrentMapName => _currentMapName;
        public float GameTimer => _gameTimer;
        public int RedTeamScore => _redTeamScore;
        public int BlueTeamScore => _blueTeamScore;

        /// <summary>
        /// Resolves the active GameModeSettings. A non-empty stored display name is matched exactly
        /// against gameModes; if that is empty or matches nothing, the lookup falls back to
        /// GetGameMode by type. For example, after ChangeGameModeConfig picks the second of two
        /// configs sharing a type, this returns that second config; after ChangeGameMode switches
        /// type, it returns the type lookup's result.
        /// </summary>
        public GameModeSettings CurrentModeSettings 
        { 
            get 
            {
                // Returns null when there is no config or no gameModes array, so callers must
                // handle null.
                if (_gameConfig?.gameModes == null)
                    return null;
                    
                if (!string.IsNullOrEmpty(_currentGameModeDisplayName))
                {
                    // First try to find by exact display name
                    var config = System.Array.Find(_gameConfig.gameModes, gm => gm.displayName == _currentGameModeDisplayName);
                    if (config != null)
                    {
                        return config;
                    }
                }
                
                // Fallback to game type lookup (return FIRST match)
                return _gameConfig.GetGameMode(_currentGameMode);
            } 
        }
        
        /// <summary>
        /// Always false, so nothing reading it waits for a start.
        /// </summary>
        public bool IsWaitingForGameStart => false;

        /// <summary>
        /// Singleton guard: a second copy destroys its own GameObject and returns before touching
        /// Instance, so the first copy keeps its settings and subscriptions across scene loads.
        /// </summary>
        void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("[PersistentGameManager] Created and marked as DontDestroyOnLoad");
        }

        /// <summary>
        /// Defaults are set before SetGameState(Lobby) raises its events, so listeners that read
        /// CurrentMapName or CurrentGameMode in response see initialized values.
        /// </summary>
        void Start()
        {
            Debug.Log("[PersistentGameManager] Start method called");
            
            SceneManager.sceneLoaded += OnSceneLoaded;
            
            // IMPORTANT: Initialize with valid map settings
            InitializeDefaultSettings();
            
            SetGameState(GameState.Lobby);
            // The two coroutines overlap. WaitForNetworkAndSpawn attaches OnServerStateChanged
            // once, while ContinuousNetworkMonitoring keeps OnServerConnectionStateChanged and
            // OnClientConnectionStateChanged on whichever NetworkManager is current.
            StartCoroutine(WaitForNetworkAndSpawn());
            StartCoroutine(ContinuousNetworkMonitoring());
        }
        
        /// <summary>
        /// Polls InstanceFinder every 0.5 s for as long as this component runs coroutines, moving
        /// both connection handlers to any NetworkManager whose reference differs from the last one
        /// seen. Under Unity's overloaded null check, a destroyed previous manager is skipped for
        /// unsubscription. A null current manager leaves lastNetworkManager unchanged, so the same
        /// instance reappearing is not subscribed twice.
        /// </summary>
        private IEnumerator ContinuousNetworkMonitoring()
        {
            // Keep track of the last NetworkManager we subscribed to
            NetworkManager lastNetworkManager = null;
            
            while (true)
            {
                yield return new WaitForSeconds(0.5f); // Check twice per second
                
                var networkManager = InstanceFinder.NetworkManager;
                if (networkManager != null)
                {
                    // Check if this is a NEW NetworkManager instance
                    if (networkManager != lastNetworkManager)
                    {
                        Debug.Log("[PersistentGameManager] Detected new NetworkManager - resubscribing to events");
                        
                        // Unsubscribe from old NetworkManager
                        if (lastNetworkManager != null)
                        {
                            if (lastNetworkManager.ServerManager != null)
                            {
                                lastNetworkManager.ServerManager.OnServerConnectionState -= OnServerConnectionStateChanged;
                            }
                            if (lastNetworkManager.ClientManager != null)
                            {
                                lastNetworkManager.ClientManager.OnClientConnectionState -= OnClientConnectionStateChanged;
                            }
                        }
                        
                        // Subscribe to the NEW NetworkManager
                        if (networkManager.ServerManager != null)
                        {
                            networkManager.ServerManager.OnServerConnectionState += OnServerConnectionStateChanged;
                            Debug.Log("[PersistentGameManager] Subscribed to NEW server events");
                        }
                        
                        if (networkManager.ClientManager != null)
                        {
                            networkManager.ClientManager.OnClientConnectionState += OnClientConnectionStateChanged;
                            Debug.Log("[PersistentGameManager] Subscribed to NEW client events");
                        }
                        
                        lastNetworkManager = networkManager;
                    }
                }
            }
        }
        
        /// <summary>
        /// Waits in 0.1 s steps until a NetworkManager exists and reports Initialized, then
        /// attaches both connection handlers once; unlike ContinuousNetworkMonitoring it does not
        /// follow a replacement manager.
        /// </summary>
        private IEnumerator WaitForNetworkAndSubscribeToEvents()
        {
            // Wait for our custom NetworkManager to be ready
            while (InstanceFinder.NetworkManager == null || !InstanceFinder.NetworkManager.Initialized)
            {
                yield return new WaitForSeconds(0.1f);
            }
            
            // Subscribe to the connection state events
            var networkManager = InstanceFinder.NetworkManager;
            
            if (networkManager.ServerManager != null)
            {
                networkManager.ServerManager.OnServerConnectionState += OnServerConnectionStateChanged;
                Debug.Log("[PersistentGameManager] Subscribed to server connection events");
            }
            
            if (networkManager.ClientManager != null)
            {
                networkManager.ClientManager.OnClientConnectionState += OnClientConnectionStateChanged;
                Debug.Log("[PersistentGameManager] Subscribed to client connection events");
            }
        }
        
        /// <summary>
        /// A server Stopped state returns the session to the lobby; Started only logs, since
        /// spawning on start is handled by OnServerStateChanged.
        /// </summary>
        private void OnServerConnectionStateChanged(FishNet.Transporting.ServerConnectionStateArgs args)
        {
            Debug.Log($"[PersistentGameManager] Server connection state changed: {args.ConnectionState}");
            
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                Debug.Log("[PersistentGameManager] Server stopped - resetting game state");
                ResetToLobbyState();
            }
            else if (args.ConnectionState == LocalConnectionState.Started)
            {
                Debug.Log("[PersistentGameManager] Server started - ready for new game");
            }
        }
        
        /// <summary>
        /// A local client stop, including on a host, also resets to the lobby, so a host shutting
        /// down both sides can run ResetToLobbyState more than once.
        /// </summary>
        private void OnClientConnectionStateChanged(FishNet.Transporting.ClientConnectionStateArgs args)
        {
            Debug.Log($"[PersistentGameManager] Client connection state changed: {args.ConnectionState}");
            
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                Debug.Log("[PersistentGameManager] Client disconnected - resetting game state");
                ResetToLobbyState();
            }
        }
        
        /// <summary>
        /// SetGameState(Lobby) raises the state event, then scores and timer are zeroed and
        /// rebroadcast so displays show zero. Dropping _networkGameManager makes the next
        /// SpawnNetworkGameManager search for or create a fresh one. Map, mode and bot settings are
        /// kept, so the next session starts with the same choices.
        /// </summary>
        private void ResetToLobbyState()
        {
            Debug.Log("[PersistentGameManager] ===== RESETTING TO LOBBY STATE =====");
            
            // Reset game state
            SetGameState(GameState.Lobby);
            _redTeamScore = 0;
            _blueTeamScore = 0;
            _gameTimer = 0f;
            
            // Clear network game manager reference (will be recreated when needed)
            _networkGameManager = null;
            
            // Clear any pending events
            OnPreGameStatusChanged?.Invoke("");
            OnScoreChanged?.Invoke(_redTeamScore, _blueTeamScore);
            OnTimerChanged?.Invoke(_gameTimer);
            
            Debug.Log("[PersistentGameManager] State reset complete - back to lobby mode");
        }

        /// <summary>
        /// Detaches from sceneLoaded and removes all three connection handlers from the
        /// NetworkManager InstanceFinder reports now; removing a handler that was never attached
        /// has no effect.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            
            var networkManager = InstanceFinder.NetworkManager;
            if (networkManager != null)
            {
                if (networkManager.ServerManager != null)
                {
                    networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionStateChanged;
                    networkManager.ServerManager.OnServerConnectionState -= OnServerStateChanged;
                }
                if (networkManager.ClientManager != null)
                {
                    networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionStateChanged;
                }
            }
        }

        /// <summary>
        /// Picks the first entry of availableMaps and that map's first supported mode, falling back
        /// to FreeForAll when the map lists none. With no config or an empty map list, the map name
        /// stays empty, which StartGameSession later rejects. The display name is left empty, so
        /// CurrentModeSettings resolves by type.
        /// </summary>
        void InitializeDefaultSettings()
        {
            if (_gameConfig != null && _gameConfig.availableMaps.Length > 0)
            {
                // Start with the first available map
                _currentMapName = _gameConfig.availableMaps[0].mapName;
                
                // Start with the first supported game mode for that map
                MapData firstMap = _gameConfig.availableMaps[0];
                if (firstMap.supportedModes != null && firstMap.supportedModes.Length > 0)
                {
                    _currentGameMode = firstMap.supportedModes[0];
                }
                else
                {
                    _currentGameMode = GameModeType.FreeForAll; // Fallback
                }
            }
            else
            {
                Debug.LogWarning("[PersistentGameManager] No GameConfig or no maps available!");
                _currentMapName = "";
                _currentGameMode = GameModeType.FreeForAll; // Fallback
            }
        }

        /// <summary>
        /// Polls in 0.1 s steps for initialization, then waits another 0.5 s before subscribing.
        /// The Started check covers a server that was already running before the subscription,
        /// whose Started event would otherwise be missed.
        /// </summary>
        System.Collections.IEnumerator WaitForNetworkAndSpawn()
        {
            // Wait for our custom NetworkManager to be ready
            while (InstanceFinder.NetworkManager == null || !InstanceFinder.NetworkManager.Initialized)
            {
                yield return new WaitForSeconds(0.1f);
            }
            
            // Small delay to ensure everything is stable
            yield return new WaitForSeconds(0.5f);
            
            var networkManager = InstanceFinder.NetworkManager;
            
            // Subscribe to server state changes
            networkManager.ServerManager.OnServerConnectionState += OnServerStateChanged;
            
            // Spawn NetworkGameManager if server is already running
            if (networkManager.ServerManager.Started)
            {
                SpawnNetworkGameManager();
            }
        }
        
        /// <summary>
        /// Server Started spawns or adopts the NetworkGameManager; Stopped drops the reference and
        /// resets to the lobby.
        /// </summary>
        void OnServerStateChanged(FishNet.Transporting.ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                SpawnNetworkGameManager();
            }
            else if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                // Clear NetworkGameManager reference since it will be destroyed
                _networkGameManager = null;
                ResetToLobbyState();
            }
        }

        /// <summary>
        /// Names containing "MainMenu" reset to the lobby, and names containing "Lobby" are
        /// ignored. Every other loaded scene counts as a game scene, including additive loads,
        /// since mode is not checked. On the server the NetworkGameManager is respawned, and on
        /// server and client alike the pre-game sequence starts three seconds later.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Debug.Log($"[PersistentGameManager] Scene loaded: {scene.name}");
            
            // Handle scene transitions
            if (scene.name.Contains("MainMenu") || scene.name == "MainMenu")
            {
                Debug.Log("[PersistentGameManager] Detected main menu - resetting to lobby state");
                ResetToLobbyState();
            }
            else if (!scene.name.Contains("Lobby") && scene.name != "Lobby")
            {
                Debug.Log($"[PersistentGameManager] Entered game scene: {scene.name}");
                
                // Ensure NetworkGameManager exists for the new scene
                if (InstanceFinder.NetworkManager?.IsServer == true)
                {
                    StartCoroutine(RespawnNetworkGameManagerAfterScene());
                }
                
                // Simple delay then start game
                StartCoroutine(SimpleGameStart());
            }
        }
        
        /// <summary>
        /// Fixed 3 s wait, then StartPreGamePeriod. With that method's delays,
        /// ForceResumeAllBotsSimple runs about 4.5 s and ResumeAllAI about 5 s after the scene load
        /// (3 s here, 1 s, then two 0.5 s steps).
        /// </summary>
        IEnumerator SimpleGameStart()
        {
            // Wait 3 seconds for scene to settle
            yield return new WaitForSeconds(3f);
            
            // Skip timing complexity - just start immediately
            Debug.Log("[PersistentGameManager] Starting game automatically");
            StartPreGamePeriod();
        }
        
        /// <summary>
        /// Started only on the server, from OnSceneLoaded. After 1 s, SpawnNetworkGameManager
        /// adopts or creates the manager, and 0.5 s later the current mode and map are pushed. A
        /// newly created manager also gets a push from UpdateNetworkGameManagerDelayed, so it may
        /// receive the same settings twice.
        /// </summary>
        IEnumerator RespawnNetworkGameManagerAfterScene()
        {
            // Wait for scene to load
            yield return new WaitForSeconds(1f);
            
            // Try to spawn NetworkGameManager now that we're in the proper scene
            SpawnNetworkGameManager();
            
            // Wait a moment to ensure it's spawned, then update settings
            yield return new WaitForSeconds(0.5f);
            
            // Update NetworkGameManager with current settings
            if (_networkGameManager != null)
            {
                _networkGameManager.UpdateGameSettings(_currentGameMode, _currentMapName);
            }
        }

        /// <summary>
        /// Server-only. Preference order: an active NetworkGameManager already in the scene, then
        /// the stored reference, then a new instance of the prefab spawned through FishNet's
        /// ServerManager. Returning early with no prefab leaves _networkGameManager null, and
        /// callers null-check it before use.
        /// </summary>
        void SpawnNetworkGameManager()
        {
            if (InstanceFinder.NetworkManager?.IsServer != true)
            {
                return;
            }
        
            // First check if NetworkGameManager already exists in the scene
            NetworkGameManager existingManager = FindObjectOfType<NetworkGameManager>();
            
            if (existingManager != null)
            {
                _networkGameManager = existingManager;
                return;
            }
            
            // Check if we already have a reference and it's valid
            if (_networkGameManager != null)
            {
                return;
            }
            
            if (_networkGameManagerPrefab == null)
            {
                return;
            }
            
            // A failure from instantiation or Spawn is logged and the reference cleared, so the
            // next call searches or creates again.
            try
            {
                // Create from the assigned prefab
                GameObject managerObj = Instantiate(_networkGameManagerPrefab);
                _networkGameManager = managerObj.GetComponent<NetworkGameManager>();
                
                // Spawn on network
                InstanceFinder.ServerManager.Spawn(managerObj);
                
                // Update settings after spawn
                StartCoroutine(UpdateNetworkGameManagerDelayed());
                
                Debug.Log("[PersistentGameManager] NetworkGameManager spawned successfully");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[PersistentGameManager] Failed to spawn NetworkGameManager: {e}");
                _networkGameManager = null;
            }
        }
        
        /// <summary>
        /// Pushes mode and map at the end of the frame in which the manager was spawned; the null
        /// check covers a reference cleared in the meantime, such as by a server stop.
        /// </summary>
        IEnumerator UpdateNetworkGameManagerDelayed()
        {
            yield return new WaitForEndOfFrame();
            
            if (_networkGameManager != null)
            {
                _networkGameManager.UpdateGameSettings(_currentGameMode, _currentMapName);
            }
        }

        /// <summary>
        /// Only starts loading: the map name must be non-empty, a loading status is broadcast, and
        /// MapLoader is asked to load it. Game state is not changed here. If MapLoader is missing,
        /// the loading message stays up and only an error is logged.
        /// </summary>
        public void StartGameSession()
        {
            Debug.Log("[PersistentGameManager] Starting game session");
            
            // Ensure we have a valid map
            if (string.IsNullOrEmpty(_currentMapName))
            {
                Debug.LogError("[PersistentGameManager] No map selected!");
                return;
            }
            
            // Show loading message
            OnPreGameStatusChanged?.Invoke("Loading " + _currentMapName + "...");
            
            // Load the map via MapLoader
            if (MapLoader.Instance != null)
            {
                MapLoader.Instance.LoadMap(_currentMapName);
            }
            else
            {
                Debug.LogError("[PersistentGameManager] MapLoader not found!");
            }
        }
        
        /// <summary>
        /// Despite the name, there is no countdown. State goes straight to InGame, and the
        /// controller is told to start one second later. The pre-game period runs from here to
        /// the end of ActuallyStartGameAfterDelay, which raise OnPreGameStarted and OnPreGameEnded.
        /// </summary>
        public void StartPreGamePeriod()
        {
            Debug.Log("[PersistentGameManager] Starting pre-game period (immediate start)");
            // OnPreGameStarted fires while CurrentState still holds the previous state; listeners
            // see InGame only from the OnGameStateChanged raised right after.
            OnPreGameStarted?.Invoke();
            
            // Set state to InGame immediately
            SetGameState(GameState.InGame);
            
            // Start game after a brief delay
            StartCoroutine(ActuallyStartGameAfterDelay());
        }
        
        /// <summary>
        /// Timeline from StartPreGamePeriod: at 1 s the NetworkGameManager, if any, is told to
        /// start. With an AISpawner present, bots are force-resumed at 1.5 s and resumed again at 2
        /// s, and the status clears and OnPreGameEnded fires at 2 s. Without a spawner, both happen
        /// at 1 s.
        /// </summary>
        IEnumerator ActuallyStartGameAfterDelay()
        {
            yield return new WaitForSeconds(1f);
            
            // Start NetworkGameManager
            if (_networkGameManager != null)
            {
                _networkGameManager.StartGameFromPersistent();
            }
            
            // Force resume all bots
            AISpawner aiSpawner = FindObjectOfType<AISpawner>();
            if (aiSpawner != null)
            {
                Debug.Log("[PersistentGameManager] FORCE RESUMING BOTS...");
                yield return new WaitForSeconds(0.5f);
                aiSpawner.ForceResumeAllBotsSimple();
                
                // Also try the regular resume method
                yield return new WaitForSeconds(0.5f);
                aiSpawner.ResumeAllAI();
            }
            
            // Clear pre-game status
            OnPreGameStatusChanged?.Invoke("");
            OnPreGameEnded?.Invoke();
        }
        
        /// <summary>
        /// With a NetworkGameManager, the start is fully delegated and no local state, score or
        /// event changes here. Without one, scores and timer are zeroed, state moves to InGame, and
        /// OnGameStarted, OnTimerChanged and OnScoreChanged are raised. OnGameStarted is raised
        /// nowhere else in this class.
        /// </summary>
        public void ForceStartGame()
        {
            Debug.Log("[PersistentGameManager] ForceStartGame called");
            
            // If NetworkGameManager exists, delegate to it
            if (_networkGameManager != null)
            {
                Debug.Log("[PersistentGameManager] NetworkGameManager found, delegating start");
                _networkGameManager.StartGameFromPersistent();
                return;
            }
            
            // Fallback: start game directly without NetworkGameManager
            Debug.Log("[PersistentGameManager] Starting local game without NetworkGameManager");
            
            // Reset scores
            _redTeamScore = 0;
            _blueTeamScore = 0;
            _gameTimer = 0f;
            
            // Reset timer when mode settings exist
            if (CurrentModeSettings != null)
            {
                _gameTimer = 0f;
            }
            
            // Transition to InGame
            SetGameState(GameState.InGame);
            
            // Fire events
            OnGameStarted?.Invoke();
            OnTimerChanged?.Invoke(_gameTimer);
            OnScoreChanged?.Invoke(_redTeamScore, _blueTeamScore);
                
            Debug.Log($"[PersistentGameManager] Local game started - Mode: {_currentGameMode}, Map: {_currentMapName}");
        }

        /// <summary>
        /// There is no equality check: setting the current state again still logs and raises
        /// OnGameStateChanged. For Lobby the pre-game status is cleared before the state event, so
        /// listeners already see an empty status when they react.
        /// </summary>
        public void SetGameState(GameState newState)
        {
            GameState oldState = _gameState;
            _gameState = newState;
            
            Debug.Log($"[PersistentGameManager] Game state changed: {oldState} -> {newState}");
            
            if (newState == GameState.Lobby)
            {
                // Clear any pre-game status when returning to lobby
                Debug.Log("[PersistentGameManager] Resetting to lobby - clearing all state");
                OnPreGameStatusChanged?.Invoke("");
            }
            
            OnGameStateChanged?.Invoke(newState);
        }

        /// <summary>
        /// A new type drops the stored display name, so CurrentModeSettings resolves to the first
        /// config of the new type instead of the previous named config.
        /// </summary>
        public void ChangeGameMode(GameModeType newMode)
        {
            // OnGameSettingsChanged is raised even when the mode is unchanged. None of the Change
            // methods push settings to _networkGameManager; this class sends them only after a
            // spawn or a scene-load respawn.
            if (newMode != _currentGameMode)
            {
                _currentGameModeDisplayName = "";
            }
            _currentGameMode = newMode;
            OnGameSettingsChanged?.Invoke(_currentGameMode, _currentMapName);
        }
        
        /// <summary>
        /// Stores the name as given with no check against availableMaps; null or empty is accepted
        /// here and only rejected later by StartGameSession.
        /// </summary>
        public void ChangeMap(string mapName)
        {
            Debug.Log($"[PersistentGameManager] ChangeMap called with: '{mapName}'");
            Debug.Log($"[PersistentGameManager] Current map before change: '{_currentMapName}'");
            
            _currentMapName = mapName;
            
            Debug.Log($"[PersistentGameManager] Current map after change: '{_currentMapName}'");
            Debug.Log($"[PersistentGameManager] Firing OnGameSettingsChanged event...");
            
            OnGameSettingsChanged?.Invoke(_currentGameMode, _currentMapName);
            
            Debug.Log($"[PersistentGameManager] ChangeMap complete!");
        }

        /// <summary>
        /// Stores both type and displayName so CurrentModeSettings returns this entry even when
        /// several configs share the same gameMode; if two entries share a displayName, the first
        /// of them is returned.
        /// </summary>
        public void ChangeGameModeConfig(GameModeSettings config)
        {
            _currentGameMode = config.gameMode;
            _currentGameModeDisplayName = config.displayName; // Store the exact display name
            
            Debug.Log($"[PersistentGameManager] Game mode config changed to: '{config.displayName}' (Type: {config.gameMode}, Score: {config.scoreLimit})");
            OnGameSettingsChanged?.Invoke(_currentGameMode, _currentMapName);
        }
        
        /// <summary>
        /// Stores the four values, then applies them at once to an AISpawner if one is in the
        /// scene. With none present, the values wait in the fields until
        /// ApplyBotSettingsToAISpawner is called with a spawner. maxCount is not range-checked
        /// here.
        /// </summary>
        public void SetBotSettings(bool enabled, int maxCount, GameModeCanvas.BotDifficulty difficulty, bool autoBalance)
        {
            _botsEnabled = enabled;
            _maxBotCount = maxCount;
            _botDifficulty = difficulty;
            _autoBalanceBots = autoBalance;
            
            // Apply settings to AISpawner if it exists
            AISpawner aiSpawner = FindObjectOfType<AISpawner>();
            if (aiSpawner != null)
            {
                ApplyBotSettingsToAISpawner(aiSpawner);
            }
        }
        
        // Method to apply bot settings to AISpawner
        public void ApplyBotSettingsToAISpawner(AISpawner aiSpawner)
        {
            if (aiSpawner == null)
            {
                return;
            }
            
            aiSpawner.SetBotsEnabled(_botsEnabled);
            aiSpawner.SetMaxBotCount(_maxBotCount);
            aiSpawner.SetBotDifficulty(_botDifficulty);
            aiSpawner.SetAutoBalanceBots(_autoBalanceBots);
        }
        
        // Method to get current bot settings info
        public string GetBotSettingsInfo()
        {
            return $"PersistentGameManager Bot Settings - Enabled: {_botsEnabled}, Max: {_maxBotCount}, Difficulty: {_botDifficulty}, AutoBalance: {_autoBalanceBots}";
        }

        /// <summary>
        /// Points are added as given, so negative values subtract. Team values other than Red and
        /// Blue change nothing but still raise OnScoreChanged. Example: with Red 10 and Blue 7,
        /// AddTeamScore(Blue, 3) gives Blue 10 and raises (10, 10).
        /// </summary>
        public void AddTeamScore(TeamType team, int points)
        {
            switch (team)
            {
                case TeamType.Red:
                    _redTeamScore += points;
                    break;
                case TeamType.Blue:
                    _blueTeamScore += points;
                    break;
            }
            
            OnScoreChanged?.Invoke(_redTeamScore, _blueTeamScore);
        }
    }

    /// <summary>
    /// Serializable so Unity can show and save it in the inspector. Its score is separate from the
    /// manager's team score fields, which AddTeamScore updates instead.
    /// </summary>
    [System.Serializable]
    public class TeamInfo
    {
        public TeamType teamType;
        public string teamName;
        public Color teamColor;
        public int score;
        public int playerCount;

        /// <summary>
        /// Starts a team at zero score and zero players.
        /// </summary>
        public TeamInfo(TeamType type, string name, Color color)
        {
            teamType = type;
            teamName = name;
            teamColor = color;
            score = 0;
            playerCount = 0;
        }
    }
}
