/*
 * Spawns, tracks, pauses, respawns and despawns AI bots on the server, driven by lobby settings
 * and game-state events. OnStartServer subscribes to PersistentGameManager's static pre-game,
 * game-end and state events, and OnStopServer removes them and clears the tracked bots. When
 * pre-game ends, SpawnAIForGameMode sizes the bot count from lobby limits, map capacity and the
 * human count. SpawnFFAAI or SpawnTeamBasedAI then calls SpawnAIBot once per config entry, and
 * each bot that passes CreateAIBotData's check is recorded in _spawnedAI, the list that pause,
 * resume, respawn, lookup and despawn all walk. The _allBotsPausedForPreGame flag is shared state:
 * while it is set, new and respawned bots are paused as they appear.
 */
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;
using System.Collections.Generic;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Characters;
using System.Collections;
using System.Reflection;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.Managers.Gameplay;
using FirstGearGames.Managers.Global;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Clients;
using GameKit.Utilities;
using FishNet.Component.Transforming;
using System;
using UnityEngine.AI;

namespace FirstGearGames.FPSLand.AI
{
    /// <summary>
    /// Manages AI bot spawning, lifecycle, and game mode integration - LOBBY IS COMPLETE CONTROLLER USING GameModeCanvas
    /// Bots only spawn when game starts, then immediately pause if started during pre-game
    /// </summary>
    public class AISpawner : NetworkBehaviour
    {
        /// <summary>
        /// Per-bot spawn recipe; SpawnFFAAI and SpawnTeamBasedAI use one entry per bot, so the
        /// array length caps how many bots can spawn. Each AIBotData keeps a reference to its entry
        /// rather than a copy, so later edits such as SetBotDifficulty's skillMultiplier change are
        /// also seen through existing bots' spawnSettings.
        /// </summary>
        [System.Serializable]
        public class AISpawnSettings
        {
            [Header("AI Bot Configuration")]
            public GameObject aiCharacterPrefab;
            public string displayName = "Bot";
            
            [Header("Spawn Behavior")]
            public bool autoRespawn = true;
            /// <summary>
            /// Seconds between OnAIBotDeath and RespawnAIBot; UpdateRespawning counts this down by
            /// Time.deltaTime on each server frame.
            /// </summary>
            [Range(1f, 30f)]
            public float respawnDelay = 5f;
            
            /// <summary>
            /// SetBotDifficulty overwrites this with 0.6, 1.0, 1.4 or 1.8, all inside the inspector
            /// range below.
            /// </summary>
            [Header("AI Skill")]
            [Range(0.5f, 2f)]
            public float skillMultiplier = 1f;
        }

        /// <summary>
        /// Runtime record for one spawned bot, built by CreateAIBotData after the network spawn and
        /// kept in _spawnedAI until DespawnAIBot removes it or UpdateRespawning prunes it once it
        /// is invalid.
        /// </summary>
        [System.Serializable]
        public class AIBotData
        {
            public NetworkObject networkObject;
            public SimpleNavMeshBot simpleBot;
            public Health health;
            public PlayerTeam playerTeam;
            public SimpleAIShooter aiShooter;
            public TeamType assignedTeam;
            public AISpawnSettings spawnSettings;
            /// <summary>
            /// isRespawning and respawnTimer form the respawn countdown: OnAIBotDeath sets both,
            /// UpdateRespawning decrements the timer and RespawnAIBot clears the flag.
            /// </summary>
            public bool isRespawning;
            public float respawnTimer;
            public string botName;
            public int aiPlayerId;
            /// <summary>
            /// Per-bot pause mark; PauseAIBot and ResumeAIBot each return early when it already
            /// holds the value they would set, so each change applies to a bot once.
            /// </summary>
            public bool isPausedForPreGame;

            /// <summary>
            /// Unity's overloaded null check makes this false once any of the three components is
            /// destroyed; UpdateRespawning removes entries in that state and DespawnAIBot ignores
            /// them.
            /// </summary>
            public bool IsValid => networkObject != null && simpleBot != null && aiShooter != null;
            /// <summary>
            /// A bot without a Health component never counts as alive, so GetAliveAICount skips it.
            /// </summary>
            public bool IsAlive => health != null && health.CurrentHealth > 0;
        }

        /// <summary>
        /// Empty by default; with no entries SpawnAIForGameMode aborts before spawning and IsReady
        /// stays false.
        /// </summary>
        [Header("AI Spawning")]
        [SerializeField] private AISpawnSettings[] _aiSpawnConfigs = new AISpawnSettings[0];
        /// <summary>
        /// OnStartServer forces this to false, so the inspector value does not survive server
        /// start.
        /// </summary>
        [SerializeField] private bool _spawnAIOnStart = true;
        [SerializeField] private float _initialSpawnDelay = 2f;

        [Header("Game Mode Integration")]
        [SerializeField] private bool _autoBalanceTeams = true;
        /// <summary>
        /// Both caps are rewritten by SetMaxBotCount from the lobby maximum; _maxAIInFFA further
        /// limits the count SpawnFFAAI uses.
        /// </summary>
        [SerializeField] private int _maxAIPerTeam = 4;
        [SerializeField] private bool _spawnAIInFFA = true;
        [SerializeField] private int _maxAIInFFA = 6;

        [Header("Pre-Game Control")]
        [SerializeField] private bool _pauseBotsInPreGame = true;
        [SerializeField] private bool _preventBotCombatInPreGame = true;
        /// <summary>
        /// Shared pause flag: SpawnAIBot, SetupAIComponents and RespawnAIBot read it to decide
        /// whether a newly placed bot starts paused, and ResumeAllAI uses it as its guard.
        /// </summary>
        private bool _allBotsPausedForPreGame = false;

        [Header("Lobby Control")]
        [SerializeField] private bool _botsEnabledByLobby = true;
        [SerializeField] private int _maxBotCountFromLobby = 6;
        [SerializeField] private GameModeCanvas.BotDifficulty _botDifficultyFromLobby = GameModeCanvas.BotDifficulty.Normal;
        [SerializeField] private bool _autoBalanceBotsFromLobby = true;

        // Events
        public static System.Action<GameObject> OnAISpawned;
        /// <summary>
        /// Static, so subscribers receive events from any spawner instance. DespawnAIBot raises
        /// this before the network despawn, so handlers still get an intact GameObject; OnAISpawned
        /// above fires only after the bot is added to _spawnedAI.
        /// </summary>
        public static System.Action<GameObject> OnAIDespawned;

        // Private tracking
        private List<AIBotData> _spawnedAI = new List<AIBotData>();
        /// <summary>
        /// Bot count per team, seeded for Red, Blue and None in OnStartServer and changed only
        /// through UpdateTeamCount, which clamps at zero.
        /// </summary>
        private Dictionary<TeamType, int> _aiCountPerTeam = new Dictionary<TeamType, int>();
        /// <summary>
        /// Source of bot player ids: each GetNextAIPlayerId call returns the current value and adds
        /// one, so ids run 2000, 2001 and upward and are never reused, even after a failed spawn or
        /// a despawn.
        /// </summary>
        private int _nextAIPlayerId = 2000;

        // Lobby control properties
        public bool BotsEnabled => _botsEnabledByLobby;
        public int MaxBotCount => _maxBotCountFromLobby;
        public GameModeCanvas.BotDifficulty BotDifficulty => _botDifficultyFromLobby;
        public bool AutoBalanceBots => _autoBalanceBotsFromLobby;

        // Public properties
        public int CurrentAICount => GetAliveAICount();
        /// <summary>
        /// Reflects the shared flag, which game end, GameOver and pre-game start also raise, so
        /// true does not by itself mean the pre-game phase.
        /// </summary>
        public bool AreBotsPaused => _allBotsPausedForPreGame;

        /// <summary>
        /// Gets all currently spawned AI bots
        /// </summary>
        /// <returns>List of AI bot data</returns>
        public List<AIBotData> GetSpawnedAI()
        {
            // Returns the tracked list itself rather than a copy, so callers that add or remove
            // entries change what pause, respawn and despawn walk.
            return _spawnedAI ?? new List<AIBotData>();
        }

        /// <summary>
        /// Finds AI bot by player ID
        /// </summary>
        /// <param name="playerId">Player ID to search for</param>
        /// <returns>AI bot data or null if not found</returns>
        public AIBotData FindAIBotByPlayerId(int playerId)
        {
            if (_spawnedAI == null) return null;
            
            // Linear search returning the first match; ids come from GetNextAIPlayerId, so at most
            // one tracked bot holds a given id.
            foreach (AIBotData bot in _spawnedAI)
            {
                if (bot.aiPlayerId == playerId)
                    return bot;
            }
            return null;
        }

        /// <summary>
        /// Finds AI bot by game object
        /// </summary>
        /// <param name="botObject">Bot game object</param>
        /// <returns>AI bot data or null if not found</returns>
        public AIBotData FindAIBotByGameObject(GameObject botObject)
        {
            if (_spawnedAI == null || botObject == null) return null;
            
            foreach (AIBotData bot in _spawnedAI)
            {
                // Entries whose network object is already destroyed are skipped instead of being
                // dereferenced.
                if (bot.networkObject != null && bot.networkObject.gameObject == botObject)
                    return bot;
            }
            return null;
        }

        /// <summary>
        /// Check if AI spawner is ready
        /// </summary>
        public bool IsReady
        {
            get
            {
                // True only on the server with at least one config; while the lobby has bots
                // disabled, the spawner still counts as ready if entries remain in _spawnedAI.
                return IsServer && 
                       _aiSpawnConfigs != null && 
                       _aiSpawnConfigs.Length > 0 &&
                       (_botsEnabledByLobby || _spawnedAI.Count > 0); // Ready if bots enabled OR have existing bots
            }
        }

        // ============================================================================
        // LOBBY CONTROL METHODS
        // ============================================================================

        public void SetBotsEnabled(bool enabled)
        {
            // Disabling despawns every bot at once on the server; enabling spawns nothing here, so
            // bots appear at the next pre-game end or AdjustBotCount run.
            _botsEnabledByLobby = enabled;
            
            if (!enabled && IsServer)
            {
                DespawnAllAI();
            }
        }

        public void SetMaxBotCount(int maxCount)
        {
            // Clamped to 0..16, so 20 becomes 16 and -3 becomes 0.
            maxCount = Mathf.Clamp(maxCount, 0, 16); // Allow 0 to completely disable bots
            _maxBotCountFromLobby = maxCount;
            
            // Update internal limits based on lobby settings
            if (maxCount == 0)
            {
                // Zero sets both caps to zero and despawns all current bots on the server; no
                // AdjustBotCount run follows because of the maxCount > 0 check below.
                _maxAIInFFA = 0;
                _maxAIPerTeam = 0;
                
                // Despawn any existing bots when max is set to 0
                if (IsServer)
                {
                    DespawnAllAI();
                }
            }
            else if (maxCount == 1)
            {
                _maxAIInFFA = 1;
                _maxAIPerTeam = 1;
            }
            else
            {
                // From two bots up, the FFA cap is the count limited to 8 and the team cap is half
                // the count rounded down, at least 1. For 6 this gives 6 and 3; for 16 it gives 8
                // and 8; for 3 it gives 3 and 1.
                _maxAIInFFA = Mathf.Min(maxCount, 8);
                _maxAIPerTeam = Mathf.Max(1, maxCount / 2);
            }
            
            if (IsServer && _botsEnabledByLobby && maxCount > 0)
            {
                // AdjustBotCount waits one second and then compares the tracked count with the new
                // maximum; each call starts its own coroutine.
                StartCoroutine(AdjustBotCount());
            }
        }

        public void SetBotDifficulty(GameModeCanvas.BotDifficulty difficulty)
        {
            _botDifficultyFromLobby = difficulty;
            
            // Apply difficulty to ALL bot configs immediately
            float skillMultiplier = GetSkillMultiplierForDifficulty(difficulty);
            // Every config is overwritten, and since AIBotData.spawnSettings references these same
            // objects, already spawned bots' records see the new value. For Hard each entry
            // becomes 1.4.
            for (int i = 0; i < _aiSpawnConfigs.Length; i++)
            {
                _aiSpawnConfigs[i].skillMultiplier = skillMultiplier;
            }
            
            // Also notify the AIDifficultyManager to update all existing bots
            if (AIDifficultyManager.Instance != null)
            {
                // Live bots get the change through the difficulty manager; when it is missing,
                // only the configs change and a warning is logged.
                AIDifficultyManager.Instance.SetDifficulty(difficulty);
                Debug.Log($"[AISpawner] Applied {difficulty} difficulty to all bots");
            }
            else
            {
                Debug.LogWarning("[AISpawner] AIDifficultyManager not found when setting difficulty!");
            }
        }

        public void SetAutoBalanceBots(bool autoBalance)
        {
            _autoBalanceBotsFromLobby = autoBalance;
            // Both fields take the same value, keeping the lobby copy and the team-balance setting
            // in step.
            _autoBalanceTeams = autoBalance;
        }

        /// <summary>
        /// Gets lobby bot settings information for debugging
        /// </summary>
        /// <returns>Formatted string with bot settings</returns>
        public string GetBotSettingsInfo()
        {
            return $"Bots: {(_botsEnabledByLobby ? "Enabled" : "Disabled")}, " +
                   $"Max: {_maxBotCountFromLobby}, " +
                   $"Difficulty: {_botDifficultyFromLobby}, " +
                   $"AutoBalance: {(_autoBalanceBotsFromLobby ? "On" : "Off")}, " +
                   $"Paused: {(_allBotsPausedForPreGame ? "Yes" : "No")}";
        }

        // ============================================================================
        // PRE-GAME CONTROL METHODS
        // ============================================================================

        /// <summary>
        /// Pause all AI during pre-game period
        /// </summary>
        public void PauseAllAI()
        {
            // Returns without pausing when pre-game pausing is turned off or everything is already
            // paused; callers that set the flag afterwards still leave later spawns paused.
            if (!_pauseBotsInPreGame || _allBotsPausedForPreGame) return;
            
            Debug.Log("[AISpawner] *** PAUSING ALL BOTS FOR PRE-GAME ***");
            _allBotsPausedForPreGame = true;
            
            // Pause all existing bots
            foreach (AIBotData botData in _spawnedAI)
            {
                if (botData.IsValid)
                {
                    // Invalid entries are skipped and left for UpdateRespawning to remove.
                    PauseAIBot(botData);
                }
            }
            
            // The logged total is every tracked entry, including invalid or already paused ones.
            Debug.Log($"[AISpawner] Paused {_spawnedAI.Count} bots for pre-game period");
        }

        /// <summary>
        /// Resume all AI for game start
        /// </summary>
        public void ResumeAllAI()
        {
            // Does nothing unless the shared flag is set; the flag is cleared before touching
            // bots, so RespawnAIBot and later spawns no longer pause on its account.
            if (!_allBotsPausedForPreGame) return;
            
            Debug.Log("[AISpawner] *** RESUMING ALL BOTS - GAME STARTING ***");
            _allBotsPausedForPreGame = false;
            
            // Resume all bots
            foreach (AIBotData botData in _spawnedAI)
            {
                if (botData.IsValid)
                {
                    ResumeAIBot(botData);
                }
            }
            
            Debug.Log($"[AISpawner] Resumed {_spawnedAI.Count} bots for game start");
        }

        private void PauseAIBot(AIBotData aiData)
        {
            // Skipping bots already marked paused keeps repeated calls, such as PauseAllAI after
            // ImmediatePauseBot, from touching their components twice.
            if (!aiData.IsValid || aiData.isPausedForPreGame) return;
            
            Debug.Log($"[AISpawner] Pausing bot: {aiData.botName} (IsServer: {IsServer})");
            // The mark is set on both server and client; ResumeAIBot depends on it, since it
            // ignores bots that are not marked paused.
            aiData.isPausedForPreGame = true;
            
            // Only the server pauses the actual AI logic
            if (IsServer)
            {
                // Disable AI components
                if (aiData.aiShooter != null)
                {
                    // Disabling SimpleAIShooter and SimpleNavMeshBot stops Unity from calling
                    // their per-frame methods; ResumeAIBot re-enables the same two.
                    aiData.aiShooter.enabled = false;
                }
                
                if (aiData.simpleBot != null)
                {
                    aiData.simpleBot.enabled = false;
                }
                
                // Stop movement
                NavMeshAgent navAgent = aiData.networkObject.GetComponent<NavMeshAgent>();
                if (navAgent != null)
                {
                    // Setting isStopped halts movement along the current path, and zeroing
                    // velocity removes the speed the agent already had.
                    navAgent.isStopped = true;
                    navAgent.velocity = Vector3.zero;
                }
                
                // Freeze rigidbody
                Rigidbody rb = aiData.networkObject.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Clearing linear and angular velocity keeps physics momentum from carrying
                    // the paused bot.
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                
                Debug.Log($"[AISpawner] SERVER: Bot {aiData.botName} paused successfully");
            }
            else
            {
                // Client just marks as paused (for UI/local tracking)
                Debug.Log($"[AISpawner] CLIENT: Bot {aiData.botName} marked as paused");
            }
        }

        private void ResumeAIBot(AIBotData aiData)
        {
            // Only bots marked paused are resumed, so a bot whose components were disabled without
            // the mark stays as it is.
            if (!aiData.IsValid || !aiData.isPausedForPreGame) return;
            
            Debug.Log($"[AISpawner] Resuming bot: {aiData.botName} (IsServer: {IsServer})");
            aiData.isPausedForPreGame = false;
            
            // Only the server resumes the actual AI logic
            if (IsServer)
            {
                // Re-enable AI components
                if (aiData.aiShooter != null)
                {
                    aiData.aiShooter.enabled = true;
                }
                
                if (aiData.simpleBot != null)
                {
                    aiData.simpleBot.enabled = true;
                }
                
                // Resume movement (let AI system handle this)
                NavMeshAgent navAgent = aiData.networkObject.GetComponent<NavMeshAgent>();
                if (navAgent != null)
                {
                    // Velocity is not restored; the agent continues from rest once isStopped is
                    // cleared.
                    navAgent.isStopped = false;
                }
                
                Debug.Log($"[AISpawner] SERVER: Bot {aiData.botName} resumed successfully");
            }
            else
            {
                // Client just marks as resumed
                Debug.Log($"[AISpawner] CLIENT: Bot {aiData.botName} marked as resumed");
            }
        }

        /// <summary>
        /// Enhanced debugging method to check bot network sync state
        /// </summary>
        [ContextMenu("Debug Bot Network State")]
        public void DebugBotNetworkState()
        {
            Debug.Log("=== BOT NETWORK STATE DEBUG ===");
            Debug.Log($"IsServer: {IsServer}, IsClient: {IsClient}");
            Debug.Log($"Total bots: {_spawnedAI.Count}");
            
            foreach (AIBotData botData in _spawnedAI)
            {
                if (botData.IsValid)
                {
                    var botObj = botData.networkObject;
                    var navAgent = botObj.GetComponent<NavMeshAgent>();
                    var networkTransform = botObj.GetComponent<NetworkTransform>();
                    
                    Debug.Log($"Bot: {botData.botName}");
                    // -1 is printed when the network object has no Owner.
                    Debug.Log($"  NetworkObject Owner: {botObj.Owner?.ClientId ?? -1}");
                    Debug.Log($"  IsServer: {botObj.IsServer}, IsClient: {botObj.IsClient}");
                    Debug.Log($"  SimpleBot enabled: {botData.simpleBot?.enabled ?? false}");
                    Debug.Log($"  AIShooter enabled: {botData.aiShooter?.enabled ?? false}");
                    Debug.Log($"  NavAgent enabled: {navAgent?.enabled ?? false}");
                    Debug.Log($"  NavAgent stopped: {navAgent?.isStopped ?? false}");
                    Debug.Log($"  Position: {botObj.transform.position}");
                    Debug.Log($"  NetworkTransform exists: {networkTransform != null}");
                    Debug.Log($"  Paused: {botData.isPausedForPreGame}");
                    Debug.Log("---");
                }
            }
        }

        // ============================================================================
        // SERVER EVENTS
        // ============================================================================

        /// <summary>
        /// Server-side initialization with pause/resume handling
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            
            // Force disable auto-spawning FIRST
            _spawnAIOnStart = false;
            // Spawning is tied to OnPreGameEnded; the inspector flag has just been cleared so
            // nothing treats auto-spawn as on.
            Debug.Log("[AISpawner] Auto-spawn FORCE DISABLED - bots will only spawn when game starts");
            
            // Initialize team tracking
            _aiCountPerTeam[TeamType.Red] = 0;
            // Red, Blue and None all start at zero. UpdateTeamCount would also add a missing key,
            // so this seeding mainly resets counts left from an earlier server run.
            _aiCountPerTeam[TeamType.Blue] = 0;
            _aiCountPerTeam[TeamType.None] = 0;
            
            // Initialize AI difficulty manager
            InitializeDifficultySystem();
            
            // Apply lobby settings from PersistentGameManager
            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.Instance.ApplyBotSettingsToAISpawner(this);
            }
            
            // Subscribe to pre-game events
            PersistentGameManager.OnPreGameStarted += OnPreGameStarted;
            // The events are static; OnStopServer removes these same four handlers, and without
            // that they would keep referencing this component after the server stops.
            PersistentGameManager.OnPreGameEnded += OnPreGameEnded;
            
            // Also subscribe to game end events
            PersistentGameManager.OnGameEnded += OnGameEnded;
            PersistentGameManager.OnGameStateChanged += OnGameStateChanged;
            
            Debug.Log("[AISpawner] Server started - bots will spawn ONLY when pre-game ends");
            Debug.Log($"[AISpawner] _spawnAIOnStart is now: {_spawnAIOnStart}");
        }

        /// <summary>
        /// Initialize the AI difficulty system
        /// </summary>
        private void InitializeDifficultySystem()
        {
            // Create AI difficulty manager if it doesn't exist
            if (AIDifficultyManager.Instance == null)
            {
                // Created bare at runtime when no instance exists; the following check covers the
                // case where Instance is still null after AddComponent.
                GameObject difficultyManagerObject = new GameObject("AIDifficultyManager");
                difficultyManagerObject.AddComponent<AIDifficultyManager>();
                Debug.Log("[AISpawner] Created AIDifficultyManager");
            }
            
            // Initialize with current lobby difficulty setting
            if (AIDifficultyManager.Instance != null)
            {
                // Seeds the manager with the lobby difficulty held here, which is Normal unless
                // changed.
                AIDifficultyManager.Instance.SetDifficulty(_botDifficultyFromLobby);
                Debug.Log($"[AISpawner] Set difficulty to {_botDifficultyFromLobby}");
            }
        }

        /// <summary>
        /// Handle game end by pausing all AI
        /// </summary>
        private void OnGameEnded(string winner)
        {
            // PauseAllAI may return early, when pre-game pausing is off or bots are already
            // paused, so the flag is set again below either way.
            Debug.Log($"[AISpawner] *** GAME ENDED ({winner}) - PAUSING ALL BOTS ***");
            PauseAllAI();
            
            // Keep the flag set so bots stay paused until explicitly resumed
            _allBotsPausedForPreGame = true;
            
            Debug.Log($"[AISpawner] All {_spawnedAI.Count} bots paused for game end");
        }

        /// <summary>
        /// Handle game state changes including game end
        /// </summary>
        private void OnGameStateChanged(GameState newState)
        {
            // Only GameOver, Lobby and InGame are handled; any other state leaves bots and the
            // flag untouched.
            switch (newState)
            {
                case GameState.GameOver:
                    Debug.Log("[AISpawner] *** GAME OVER STATE - PAUSING ALL BOTS ***");
                    PauseAllAI();
                    _allBotsPausedForPreGame = true;
                    break;
                    
                case GameState.Lobby:
                    Debug.Log("[AISpawner] *** LOBBY STATE - DESPAWNING ALL BOTS ***");
                    // Despawning rather than pausing empties _spawnedAI, so the next
                    // OnPreGameEnded sees zero bots and spawns a fresh set.
                    DespawnAllAI(); // Completely clear bots when returning to lobby
                    _allBotsPausedForPreGame = false;
                    break;
                    
                case GameState.InGame:
                    Debug.Log("[AISpawner] *** GAME ACTIVE - RESUMING BOTS ***");
                    _allBotsPausedForPreGame = false;
                    ResumeAllAI();
                    break;
            }
        }

        /// <summary>
        /// Called when pre-game phase STARTS (game is ready to start)
        /// This should PAUSE all bots
        /// </summary>
        private void OnPreGameStarted()
        {
            // Bots normally do not exist yet here, since spawning waits for pre-game end; the flag
            // set afterwards makes SpawnAIBot and RespawnAIBot pause anything that appears.
            Debug.Log("[AISpawner] *** PRE-GAME STARTED EVENT RECEIVED - PAUSING ALL BOTS ***");
            
            // Pause any existing bots (if any)
            PauseAllAI();
            _allBotsPausedForPreGame = true;
            
            Debug.Log($"[AISpawner] Pre-game pause mode activated. Current bots: {_spawnedAI.Count}");
        }
        
        /// <summary>
        /// Called when pre-game phase ENDS - THIS IS WHEN BOTS SHOULD SPAWN AND START
        /// </summary>
        private void OnPreGameEnded()
        {
            // Resuming runs before the spawn check so bots kept from an earlier phase restart;
            // when the list is empty, a fresh set is spawned for the current mode instead.
            Debug.Log("[AISpawner] *** PRE-GAME ENDED EVENT RECEIVED - RESUMING AND SPAWNING BOTS ***");
            
            // Resume bots first, then spawn if needed
            ResumeAllAI();
            
            // Only spawn if we don't have any bots already
            if (_spawnedAI.Count == 0 && PersistentGameManager.Instance != null)
            {
                // Spawning happens only with an empty list, for example after a Lobby state
                // despawn; with three tracked bots none are added, even if the lobby maximum is
                // higher.
                GameModeType currentMode = PersistentGameManager.Instance.CurrentGameMode;
                Debug.Log($"[AISpawner] No existing bots - spawning bots for game mode: {currentMode}");
                SpawnAIForGameMode(currentMode);
            }
            else
            {
                Debug.Log($"[AISpawner] {_spawnedAI.Count} bots already exist - just resuming them");
            }
            
            Debug.Log($"[AISpawner] Pre-game ended processing complete. Total bots: {_spawnedAI.Count}");
        }

        /// <summary>
        /// Disabled original spawn method - bots should NOT spawn until explicitly requested
        /// </summary>
        private IEnumerator InitialAISpawn()
        {
            // COMPLETELY DISABLED - Do not spawn bots automatically
            Debug.Log("[AISpawner] InitialAISpawn called but disabled - bots will spawn when game starts");
            yield break; // Exit immediately
        }

        /// <summary>
        /// Called by OnPreGameEnded when bots should actually spawn
        /// </summary>
        private void SpawnAIForGameMode(GameModeType gameMode)
        {
            Debug.Log($"[AISpawner] *** SpawnAIForGameMode called for {gameMode} ***");
            Debug.Log($"  - _botsEnabledByLobby: {_botsEnabledByLobby}");
            Debug.Log($"  - _aiSpawnConfigs.Length: {_aiSpawnConfigs.Length}");
            Debug.Log($"  - Current game state: {PersistentGameManager.Instance?.CurrentState.ToString() ?? "Unknown"}");
            Debug.Log($"  - Is waiting for game start: {PersistentGameManager.Instance?.IsWaitingForGameStart.ToString() ?? "Unknown"}");
            
            // Check if bots are enabled by lobby BEFORE anything else
            if (!_botsEnabledByLobby || _aiSpawnConfigs.Length == 0)
            {
                // Aborts on a lobby disable or an empty config array before any count is computed.
                Debug.Log("[AISpawner] Bots disabled or no configs - aborting spawn");
                return;
            }
            
            // Calculate spawn limits based on lobby settings
            int maxPlayers = GetMaxPlayersFromConfiguration();
            int currentHumanPlayers = GetHumanPlayerCount();
            // Bot count is the smallest of the lobby maximum, free player slots and config
            // entries. For example, lobby 6, map capacity 10, 2 humans and 4 configs give min(6,
            // 8, 4) = 4; with 10 humans on a 10-slot map the result is 0 and the spawn aborts
            // below.
            int maxBotsToSpawn = Mathf.Min(_maxBotCountFromLobby, maxPlayers - currentHumanPlayers, _aiSpawnConfigs.Length);
            
            Debug.Log($"[AISpawner] Spawn calculation - Max: {maxBotsToSpawn}, Humans: {currentHumanPlayers}, Config Max: {maxPlayers}");
            
            if (maxBotsToSpawn <= 0)
            {
                Debug.Log("[AISpawner] No bots allowed - aborting spawn");
                return;
            }
            
            // Spawn bots based on game mode
            if (gameMode.IsTeamBased())
            {
                // IsTeamBased chooses between a Red/Blue split and one team-less set.
                Debug.Log($"[AISpawner] Spawning team-based AI for {gameMode}");
                SpawnTeamBasedAI(maxBotsToSpawn);
            }
            else
            {
                Debug.Log($"[AISpawner] Spawning FFA AI for {gameMode}");
                SpawnFFAAI(maxBotsToSpawn);
            }
            
            Debug.Log($"[AISpawner] *** SpawnAIForGameMode complete - {_spawnedAI.Count} total bots ***");
        }

        private void SpawnFFAAI(int maxBotsToSpawn)
        {
            // Does nothing when FFA bots are switched off, whatever the lobby count.
            if (!_spawnAIInFFA) return;
            
            // Further capped by _maxAIInFFA, which SetMaxBotCount keeps at eight or less; a
            // request of 4 with the cap at 6 spawns 4.
            int botsToSpawn = Mathf.Min(maxBotsToSpawn, _maxAIInFFA);
            
            for (int i = 0; i < botsToSpawn && i < _aiSpawnConfigs.Length; i++)
            {
                AISpawnSettings settings = _aiSpawnConfigs[i];
                int aiPlayerId = GetNextAIPlayerId();
                // Names run FFA_Bot_1, FFA_Bot_2 and so on by config index, and every bot gets
                // TeamType.None. A failed SpawnAIBot still uses up an id and a name.
                string botName = $"FFA_Bot_{i + 1}";
                
                SpawnAIBot(settings, TeamType.None, botName, aiPlayerId);
            }
        }

        private void SpawnTeamBasedAI(int maxBotsToSpawn)
        {
            if (maxBotsToSpawn <= 0) return;
            
            int redTeamBots = 0;
            int blueTeamBots = 0;
            // Each team gets at most half the total, rounded down but at least one. For 4 bots
            // this is 2 per team; for 3 it is 1, so the loop stops after one Red and one Blue and
            // no third bot is spawned.
            int botsPerTeam = Mathf.Max(1, maxBotsToSpawn / 2);
            
            for (int i = 0; i < maxBotsToSpawn && i < _aiSpawnConfigs.Length; i++)
            {
                AISpawnSettings settings = _aiSpawnConfigs[i];
                int aiPlayerId = GetNextAIPlayerId();
                
                // The team with fewer successful spawns is picked, Red on a tie, so with 4 bots
                // the order is Red, Blue, Red, Blue.
                TeamType team = (redTeamBots <= blueTeamBots) ? TeamType.Red : TeamType.Blue;
                
                // If the picked team is full the other team is tried, and the loop ends once both
                // have reached botsPerTeam.
                if (team == TeamType.Red && redTeamBots >= botsPerTeam)
                {
                    if (blueTeamBots >= botsPerTeam) break;
                    team = TeamType.Blue;
                }
                
                if (team == TeamType.Blue && blueTeamBots >= botsPerTeam)
                {
                    if (redTeamBots >= botsPerTeam) break;
                    team = TeamType.Red;
                }
                
                // Names use the enum name and the team's next number, for example Red_Bot_1,
                // Blue_Bot_1, Red_Bot_2.
                string botName = $"{team}_Bot_{(team == TeamType.Red ? redTeamBots + 1 : blueTeamBots + 1)}";
                
                AIBotData botData = SpawnAIBot(settings, team, botName, aiPlayerId);
                
                // Counts rise only for successful spawns, so after a failure the same team is
                // picked for the next config, while the failed attempt still used up a config
                // entry and an id.
                if (botData != null)
                {
                    if (team == TeamType.Red) redTeamBots++;
                    else blueTeamBots++;
                }
            }
        }

        /// <summary>
        /// Spawn AI bot with pre-game state - bots spawn then immediately pause if needed
        /// </summary>
        [Server]
        public AIBotData SpawnAIBot(AISpawnSettings settings, TeamType team, string botName, int aiPlayerId)
        {
            // Returns null with nothing created when the config has no prefab or no spawn point
            // can be found.
            if (settings.aiCharacterPrefab == null) return null;
            
            Transform spawnPoint = GetAISpawnPoint();
            if (spawnPoint == null) return null;
            
            // The bot is instantiated with only the spawn point's yaw, so it stands upright even
            // if the spawn transform is tilted.
            Debug.Log($"[AISpawner] *** SPAWNING BOT: {botName} ***");
            
            // Instantiate AI character
            GameObject aiObject = Instantiate(settings.aiCharacterPrefab, spawnPoint.position, Quaternion.Euler(0, spawnPoint.eulerAngles.y, 0));
            aiObject.name = botName;
            
            // Setup AI components with pre-game awareness
            SetupAIComponents(aiObject, settings, team, botName, aiPlayerId);
            
            // Network spawn
            Spawn(aiObject);
            
            // Create tracking data
            AIBotData aiData = CreateAIBotData(aiObject, settings, team, botName, aiPlayerId);
            
            // Components are configured on the instance before Spawn, and the tracking record is
            // built after it. When CreateAIBotData finds a required component missing, the method
            // returns null and nothing is tracked or announced.
            if (aiData != null)
            {
                _spawnedAI.Add(aiData);
                UpdateTeamCount(team, 1);
                
                // Check if we're in pre-game state
                bool isInPreGame = _allBotsPausedForPreGame || 
                                  (PersistentGameManager.Instance != null && 
                                   PersistentGameManager.Instance.IsWaitingForGameStart);
                
                // Pre-game means the shared flag is set or the game manager is waiting for the
                // start. SetupAIComponents has already left the behaviours disabled in that case;
                // the deferred PauseAIBot adds the isPausedForPreGame mark that ResumeAIBot
                // requires, and it stops the agent and rigidbody after the object has run a frame.
                if (isInPreGame)
                {
                    Debug.Log($"[AISpawner] *** Bot {botName} spawned during pre-game - IMMEDIATELY PAUSING ***");
                    // Pause on the next frame after spawn
                    StartCoroutine(ImmediatePauseBot(aiData));
                }
                else
                {
                    Debug.Log($"[AISpawner] Bot {botName} spawned during active game - remaining ACTIVE");
                }
                
                // Apply lobby difficulty immediately to new bots
                StartCoroutine(ApplyDifficultyToNewBot(aiObject));
                
                // Raised only for tracked bots, after the pause and the difficulty registration
                // have been scheduled.
                OnAISpawned?.Invoke(aiObject);
                Debug.Log($"[AISpawner] *** SPAWNED BOT COMPLETE: {botName} (Team: {team}, Paused: {isInPreGame}) ***");
            }
            
            return aiData;
        }

        /// <summary>
        /// Registration waits one frame after spawn and then covers the movement and shooter
        /// components when present. If the manager is missing, nothing is registered and only a
        /// warning is logged.
        /// </summary>
        private IEnumerator ApplyDifficultyToNewBot(GameObject botObject)
        {
            // Wait one frame to ensure all components are initialized
            yield return null;
            
            // Register bots with the difficulty manager when available
            if (AIDifficultyManager.Instance != null)
            {
                // Force difficulty sync for the new bot
                SimpleNavMeshBot navBot = botObject.GetComponent<SimpleNavMeshBot>();
                SimpleAIShooter shooter = botObject.GetComponent<SimpleAIShooter>();
                
                if (navBot != null)
                {
                    AIBotExtensions.RegisterWithDifficultyManager(navBot);
                }
                
                if (shooter != null)
                {
                    AIBotExtensions.RegisterWithDifficultyManager(shooter);
                }
                
                Debug.Log($"[AISpawner] Applied {_botDifficultyFromLobby} difficulty to {botObject.name}");
            }
            else
            {
                Debug.LogWarning($"[AISpawner] Could not apply difficulty to {botObject.name} - no DifficultyManager!");
            }
        }

        /// <summary>
        /// Debug method to check difficulty integration
        /// </summary>
        [ContextMenu("Debug Difficulty Integration")]
        public void DebugDifficultyIntegration()
        {
            Debug.Log("=== DIFFICULTY INTEGRATION DEBUG ===");
            Debug.Log($"Lobby Difficulty Setting: {_botDifficultyFromLobby}");
            Debug.Log($"AIDifficultyManager exists: {AIDifficultyManager.Instance != null}");
            
            if (AIDifficultyManager.Instance != null)
            {
                Debug.Log("Current Difficulty Manager Status:");
                Debug.Log(AIDifficultyManager.Instance.GetCurrentDifficultyInfo());
            }
            
            Debug.Log($"Spawned bots: {_spawnedAI.Count}");
            foreach (var bot in _spawnedAI)
            {
                // Only valid bots are inspected, so destroyed entries are never passed to
                // GetComponent.
                if (bot.IsValid)
                {
                    Debug.Log($"  Bot: {bot.botName}");
                    
                    // Check if bot has proper difficulty integration
                    SimpleNavMeshBot navBot = bot.networkObject.GetComponent<SimpleNavMeshBot>();
                    SimpleAIShooter shooter = bot.networkObject.GetComponent<SimpleAIShooter>();
                    
                    Debug.Log($"    NavBot: {(navBot != null ? "Found" : "Missing")}");
                    Debug.Log($"    Shooter: {(shooter != null ? "Found" : "Missing")}");
                }
            }
            Debug.Log("================================");
        }

        /// <summary>
        /// Debug method to manually force difficulty application
        /// </summary>
        [ContextMenu("Force Apply Difficulty To All Bots")]
        public void ForceApplyDifficulty()
        {
            // Re-runs the manager's difficulty change and re-registers every valid bot, the same
            // registration that ApplyDifficultyToNewBot performs once for each new bot.
            if (AIDifficultyManager.Instance != null)
            {
                Debug.Log($"[AISpawner] Force applying {_botDifficultyFromLobby} difficulty to all bots...");
                
                // Force strategy change
                AIDifficultyManager.Instance.SetDifficulty(_botDifficultyFromLobby);
                
                // Force re-register all existing bots
                foreach (var bot in _spawnedAI)
                {
                    if (bot.IsValid)
                    {
                        SimpleNavMeshBot navBot = bot.networkObject.GetComponent<SimpleNavMeshBot>();
                        SimpleAIShooter shooter = bot.networkObject.GetComponent<SimpleAIShooter>();
                        
                        if (navBot != null)
                        {
                            AIBotExtensions.RegisterWithDifficultyManager(navBot);
                        }
                        
                        if (shooter != null)
                        {
                            AIBotExtensions.RegisterWithDifficultyManager(shooter);
                        }
                    }
                }
                
                Debug.Log($"[AISpawner] Force difficulty application complete");
            }
            else
            {
                Debug.LogError($"[AISpawner] Cannot apply difficulty - AIDifficultyManager not found!");
            }
        }

        // ============================================================================
        // DEBUG METHOD TO CHECK TIMING
        // ============================================================================

        /// <summary>
        /// Debug method to check bot spawn timing and pre-game state
        /// </summary>
        [ContextMenu("Debug Bot Spawn Timing")]
        public void DebugBotSpawnTiming()
        {
            Debug.Log("=== BOT SPAWN TIMING DEBUG ===");
            Debug.Log($"_spawnAIOnStart: {_spawnAIOnStart}");
            Debug.Log($"_allBotsPausedForPreGame: {_allBotsPausedForPreGame}");
            Debug.Log($"Current AI Count: {_spawnedAI.Count}");
            Debug.Log($"_botsEnabledByLobby: {_botsEnabledByLobby}");
            
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log($"PersistentGameManager.CurrentState: {PersistentGameManager.Instance.CurrentState}");
                Debug.Log($"PersistentGameManager.IsWaitingForGameStart: {PersistentGameManager.Instance.IsWaitingForGameStart}");
            }
            else
            {
                Debug.Log("PersistentGameManager.Instance: NULL");
            }
            
            Debug.Log("=== CURRENT BOTS ===");
            // Lists every tracked entry, including invalid ones, because only fields and
            // null-checked properties are read.
            for (int i = 0; i < _spawnedAI.Count; i++)
            {
                var bot = _spawnedAI[i];
                Debug.Log($"Bot {i}: {bot.botName}, Paused: {bot.isPausedForPreGame}, Valid: {bot.IsValid}, Alive: {bot.IsAlive}");
            }
        }

        /// <summary>
        /// Pause a bot one frame after it spawned
        /// </summary>
        private IEnumerator ImmediatePauseBot(AIBotData aiData)
        {
            // Wait one frame to let the bot fully initialize
            yield return null;
            
            // Then pause it properly
            PauseAIBot(aiData);
            
            Debug.Log($"[AISpawner] Emergency pause applied to {aiData.botName}");
        }

        /// <summary>
        /// Prepares a freshly instantiated bot before its network spawn: layers, transform sync,
        /// weapon config, AI behaviours, team, death hook and id. Each needed component is reused
        /// when the prefab has it and added otherwise, so the later CreateAIBotData lookups find
        /// SimpleNavMeshBot and SimpleAIShooter.
        /// </summary>
        private void SetupAIComponents(GameObject aiObject, AISpawnSettings settings, TeamType team, string botName, int aiPlayerId)
        {
            Debug.Log($"[AISpawner] Setting up AI components for {botName}");
        
            // SetupLayers returns early without a LayerManager, leaving the prefab's layers
            // unchanged.
            SetupLayers(aiObject);
        
            // Configure NetworkTransform for bots
            ConfigureBotNetworkTransform(aiObject);
            
            // Setup AI Weapon Handler Configuration
            AIWeaponHandlerConfiguration weaponConfig = aiObject.GetComponent<AIWeaponHandlerConfiguration>();
            if (weaponConfig == null)
            {
                weaponConfig = aiObject.AddComponent<AIWeaponHandlerConfiguration>();
            }
            // ConfigureForAI runs whether the component came with the prefab or was just added.
            weaponConfig.ConfigureForAI();

            // Setup AI bot component
            SimpleNavMeshBot simpleBot = aiObject.GetComponent<SimpleNavMeshBot>();
            if (simpleBot == null)
            {
                simpleBot = aiObject.AddComponent<SimpleNavMeshBot>();
            }
            
            // Setup AI shooter component
            SimpleAIShooter aiShooter = aiObject.GetComponent<SimpleAIShooter>();
            if (aiShooter == null)
            {
                aiShooter = aiObject.AddComponent<SimpleAIShooter>();
            }
            
            // Enable AI components only when the game is in progress
            if (IsServer)
            {
                Debug.Log($"[AISpawner] SERVER: Enabling AI components for {botName}");
                
                // Keep AI disabled while paused, waiting for start or not in game
                bool shouldPauseImmediately = _allBotsPausedForPreGame || 
                                             (PersistentGameManager.Instance != null && 
                                              (PersistentGameManager.Instance.IsWaitingForGameStart ||
                                               PersistentGameManager.Instance.CurrentState != GameState.InGame));
                
                // Stricter than SpawnAIBot's pre-game test: it also keeps bots idle whenever the
                // state is anything other than InGame, such as Lobby or GameOver. With no
                // PersistentGameManager, only the shared flag counts.
                simpleBot.enabled = !shouldPauseImmediately;
                aiShooter.enabled = !shouldPauseImmediately;
                
                // Also configure NavMeshAgent if it exists
                NavMeshAgent navAgent = aiObject.GetComponent<NavMeshAgent>();
                if (navAgent != null)
                {
                    // The agent stays enabled on the server but is stopped while paused, so
                    // ResumeAIBot can restart it by clearing isStopped.
                    navAgent.isStopped = shouldPauseImmediately;
                    Debug.Log($"[AISpawner] NavMeshAgent configured - stopped: {shouldPauseImmediately}");
                }
                
                Debug.Log($"[AISpawner] Bot {botName} AI components enabled={!shouldPauseImmediately}");
            }
            else
            {
                Debug.Log($"[AISpawner] CLIENT: Disabling AI components for {botName} (server authority)");
                // On a non-server instance both behaviours are switched off, and the agent itself
                // is disabled rather than only stopped.
                simpleBot.enabled = false;
                aiShooter.enabled = false;
                
                // Ensure NavMeshAgent is disabled on clients too
                NavMeshAgent navAgent = aiObject.GetComponent<NavMeshAgent>();
                if (navAgent != null)
                {
                    navAgent.enabled = false;
                    Debug.Log($"[AISpawner] CLIENT: Disabled NavMeshAgent for {botName}");
                }
            }
            
            // Setup team component
            PlayerTeam playerTeam = aiObject.GetComponent<PlayerTeam>();
            if (playerTeam == null)
            {
                playerTeam = aiObject.AddComponent<PlayerTeam>();
            }
            
            if (IsServer)
            {
                // Team assignment is retried over several frames by SetAITeam rather than set
                // here, and only the server does it.
                StartCoroutine(SetAITeam(playerTeam, team, aiPlayerId, botName));
            }
            
            // Setup health
            if (IsServer)
            {
                Health health = aiObject.GetComponent<Health>();
                if (health != null)
                {
                    // The lambda captures aiObject, so OnAIBotDeath can find the matching record
                    // by GameObject; the handler is added once for each instantiation.
                    health.OnDeath += () => OnAIBotDeath(aiObject);
                }
            }
            
            // Setup player ID
            AIPlayerIdData aiIdData = aiObject.GetComponent<AIPlayerIdData>();
            if (aiIdData == null)
            {
                aiIdData = aiObject.AddComponent<AIPlayerIdData>();
            }
            // The id stored on the object is the same value kept in AIBotData.aiPlayerId for
            // FindAIBotByPlayerId.
            aiIdData.playerId = aiPlayerId;
        }

        /// <summary>
        /// Writes NetworkTransform settings through private fields looked up by name. GetField
        /// returns null for a field that does not exist, so each missing field is skipped silently,
        /// and only exceptions from lookup or SetValue reach the catch.
        /// </summary>
        private void ConfigureBotNetworkTransform(GameObject botObject)
        {
            NetworkTransform networkTransform = botObject.GetComponent<NetworkTransform>();
            if (networkTransform != null)
            {
                Debug.Log($"[AISpawner] Configuring NetworkTransform for bot: {botObject.name}");
                
                try
                {
                    // Set properties via reflection for FishNet
                    var serverAuthoritativeField = networkTransform.GetType().GetField("_serverAuthoritative",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (serverAuthoritativeField != null)
                    {
                        serverAuthoritativeField.SetValue(networkTransform, true);
                        Debug.Log($"[AISpawner] Set ServerAuthoritative=true for {botObject.name}");
                    }
                    
                    var clientAuthoritativeField = networkTransform.GetType().GetField("_clientAuthoritative",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (clientAuthoritativeField != null)
                    {
                        clientAuthoritativeField.SetValue(networkTransform, false);
                        Debug.Log($"[AISpawner] Set ClientAuthoritative=false for {botObject.name}");
                    }
                    
                    var sendRateField = networkTransform.GetType().GetField("_sendRate",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (sendRateField != null)
                    {
                        // Stored as a float; SetValue throws if the field has another type, and
                        // the catch below turns that into warnings.
                        sendRateField.SetValue(networkTransform, 20f);
                        Debug.Log($"[AISpawner] Set SendRate=20 for {botObject.name}");
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[AISpawner] Could not configure NetworkTransform properties: {e.Message}");
                    Debug.LogWarning("[AISpawner] You may need to manually set these in the prefab inspector:");
                    Debug.LogWarning("[AISpawner] - Server Authoritative: TRUE");
                    Debug.LogWarning("[AISpawner] - Client Authoritative: FALSE");
                }
            }
            else
            {
                Debug.LogWarning($"[AISpawner] No NetworkTransform found on bot: {botObject.name}");
            }

            // Set rigidbody kinematic on clients
            Rigidbody rb = botObject.GetComponent<Rigidbody>();
            // Only non-server instances make the rigidbody kinematic, so forces and gravity do not
            // move it locally.
            if (rb != null && !IsServer)
            {
                rb.isKinematic = true;
                Debug.Log($"[AISpawner] CLIENT: Set rigidbody kinematic for {botObject.name}");
            }
        }

        private void SetupLayers(GameObject aiObject)
        {
            // Without a LayerManager the prefab's layers are left as they are, hitboxes included.
            if (GlobalManager.LayerManager == null) return;
            
            // Set main object layer
            int characterLayer = Layers.LayerMaskToLayerNumber(GlobalManager.LayerManager.CharacterLayer);
            // A result of 0 is trusted only when the mask's value is 1, the bit for layer 0;
            // otherwise the fixed LayerManager.CHARACTER_LAYER_NUMBER is used, so a mask value of
            // 0 also falls back to that constant.
            if (characterLayer == 0 && GlobalManager.LayerManager.CharacterLayer.value != 1)
            {
                characterLayer = LayerManager.CHARACTER_LAYER_NUMBER;
            }
            aiObject.layer = characterLayer;

            // Setup hitbox layers
            SetupHitboxLayers(aiObject);
        }

        private void SetupHitboxLayers(GameObject aiObject)
        {
            try
            {
                int hitboxLayer = Layers.LayerMaskToLayerNumber(GlobalManager.LayerManager.HitboxLayer);
                // Same fallback rule as the character layer, using HITBOX_LAYER_NUMBER.
                if (hitboxLayer == 0 && GlobalManager.LayerManager.HitboxLayer.value != 1)
                {
                    hitboxLayer = LayerManager.HITBOX_LAYER_NUMBER;
                }

                // Find any hitbox components by looking for components with "Hitbox" in type name
                var hitboxComponents = new List<Component>();
                
                // Type names are matched with case-sensitive Contains, hence both Hitbox and
                // HitBox. The child scan repeats for each name, so a type such as CharacterHitbox
                // matches twice and is set twice, which changes nothing. GetComponentsInChildren
                // without arguments skips inactive children.
                var componentTypes = new string[] { "Hitbox", "HitBox", "CharacterHitbox", "PlayerHitbox" };
                foreach (var typeName in componentTypes)
                {
                    var allComponents = aiObject.GetComponentsInChildren<Component>();
                    foreach (var comp in allComponents)
                    {
                        if (comp != null && comp.GetType().Name.Contains(typeName))
                        {
                            hitboxComponents.Add(comp);
                        }
                    }
                }

                foreach (var comp in hitboxComponents)
                {
                    if (comp != null)
                    {
                        // The layer goes on the component's own GameObject, not the root, so only
                        // the hitbox objects change.
                        comp.gameObject.layer = hitboxLayer;
                    }
                }

                if (hitboxComponents.Count > 0)
                {
                    Debug.Log($"[AISpawner] Applied hitbox layer to {hitboxComponents.Count} hitbox components");
                }
                else
                {
                    Debug.Log("[AISpawner] No hitbox components found - skipping hitbox layer setup");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[AISpawner] Failed to setup hitbox layers: {e.Message}");
            }
        }

        /// <summary>
        /// Makes up to three tries; each waits 0.1 s, calls SetTeam, waits another 0.1 s and checks
        /// CurrentTeam. Success ends early, after 0.2 s on the first try, and three misses end
        /// after about 0.6 s with no further action. Once PlayerTeam is destroyed, each remaining
        /// try is only a 0.1 s wait.
        /// </summary>
        private IEnumerator SetAITeam(PlayerTeam playerTeam, TeamType targetTeam, int aiPlayerId, string botName)
        {
            int attempts = 0;
            while (attempts < 3)
            {
                yield return new WaitForSeconds(0.1f);
                
                if (playerTeam != null)
                {
                    playerTeam.SetTeam(targetTeam);
                    yield return new WaitForSeconds(0.1f);
                    
                    if (playerTeam.CurrentTeam == targetTeam)
                    {
                        break;
                    }
                }
                attempts++;
            }
        }

        /// <summary>
        /// Gathers the components already set up on the object into one record; it returns null
        /// unless NetworkObject, SimpleNavMeshBot and SimpleAIShooter are all present, while Health
        /// and PlayerTeam may be missing.
        /// </summary>
        private AIBotData CreateAIBotData(GameObject aiObject, AISpawnSettings settings, TeamType team, string botName, int aiPlayerId)
        {
            var aiData = new AIBotData
            {
                networkObject = aiObject.GetComponent<NetworkObject>(),
                simpleBot = aiObject.GetComponent<SimpleNavMeshBot>(),
                health = aiObject.GetComponent<Health>(),
                playerTeam = aiObject.GetComponent<PlayerTeam>(),
                aiShooter = aiObject.GetComponent<SimpleAIShooter>(),
                assignedTeam = team,
                spawnSettings = settings,
                botName = botName,
                aiPlayerId = aiPlayerId,
                isRespawning = false,
                respawnTimer = 0f,
                isPausedForPreGame = false
            };
            
            return aiData.IsValid ? aiData : null;
        }

        #region Respawning and Monitoring

        /// <summary>
        /// Respawn timers run only on the server; on other instances the list is left untouched.
        /// </summary>
        private void Update()
        {
            if (!IsServer) return;
            
            UpdateRespawning();
        }

        private void UpdateRespawning()
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited. Entries
            // whose objects were destroyed elsewhere are dropped here without adjusting team
            // counts.
            for (int i = _spawnedAI.Count - 1; i >= 0; i--)
            {
                AIBotData aiData = _spawnedAI[i];
                
                if (!aiData.IsValid)
                {
                    _spawnedAI.RemoveAt(i);
                    continue;
                }
                
                if (aiData.isRespawning)
                {
                    // A respawnDelay of 5 counts down over about five seconds of frames. If
                    // RespawnAIBot finds no spawn point, isRespawning stays set and the timer
                    // stays at or below zero, so the respawn is retried every frame.
                    aiData.respawnTimer -= Time.deltaTime;
                    if (aiData.respawnTimer <= 0f)
                    {
                        RespawnAIBot(aiData);
                    }
                }
            }
        }

        private void OnAIBotDeath(GameObject aiObject)
        {
            // Looks the record up by GameObject; bots whose config has autoRespawn off stay dead
            // in the list and still count in _spawnedAI.Count.
            AIBotData aiData = _spawnedAI.Find(data => data.networkObject.gameObject == aiObject);
            if (aiData != null && aiData.spawnSettings.autoRespawn)
            {
                aiData.isRespawning = true;
                aiData.respawnTimer = aiData.spawnSettings.respawnDelay;
            }
        }

        [Server]
        private void RespawnAIBot(AIBotData aiData)
        {
            // The same object is reused, moved, healed and re-armed, rather than despawned and
            // spawned again, so its id, team and record stay the same.
            if (!IsServer || !aiData.IsValid) return;
            
            Transform spawnPoint = GetAISpawnPoint();
            if (spawnPoint == null) return;
            
            // Move to spawn point
            aiData.networkObject.transform.position = spawnPoint.position;
            aiData.networkObject.transform.rotation = Quaternion.Euler(0, spawnPoint.eulerAngles.y, 0);
            
            // Restore health
            if (aiData.health != null)
            {
                aiData.health.RestoreHealth();
                aiData.health.Respawned();
            }
            
            // Reset weapon handler configuration
            AIWeaponHandlerConfiguration weaponConfig = aiData.networkObject.GetComponent<AIWeaponHandlerConfiguration>();
            if (weaponConfig != null)
            {
                weaponConfig.OnAIRespawned();
                weaponConfig.ForceEquipFirstWeapon();
            }
            
            // Cleared only after a successful move, so a missing spawn point above leaves the bot
            // queued for another try.
            aiData.isRespawning = false;

            // Keep respawned bots paused while pre-game is still active
            if (_allBotsPausedForPreGame)
            {
                // A bot respawned while the shared flag is set is paused again; PauseAIBot skips
                // it if it is still marked paused from before.
                PauseAIBot(aiData);
            }
        }

        #endregion

        #region Difficulty Management

        /// <summary>
        /// Fixed multipliers: Easy 0.6, Normal 1.0, Hard 1.4, Expert 1.8; any other value falls
        /// back to 1.0.
        /// </summary>
        private float GetSkillMultiplierForDifficulty(GameModeCanvas.BotDifficulty difficulty)
        {
            switch (difficulty)
            {
                case GameModeCanvas.BotDifficulty.Easy: return 0.6f;
                case GameModeCanvas.BotDifficulty.Normal: return 1.0f;
                case GameModeCanvas.BotDifficulty.Hard: return 1.4f;
                case GameModeCanvas.BotDifficulty.Expert: return 1.8f;
                default: return 1.0f;
            }
        }

        #endregion

        #region Bot Count Management

        /// <summary>
        /// Runs one second after a SetMaxBotCount call and moves the tracked count toward the lobby
        /// maximum. With 6 tracked and a new maximum of 4, two are removed; with 2 tracked and a
        /// maximum of 6, SpawnAdditionalAI runs.
        /// </summary>
        private IEnumerator AdjustBotCount()
        {
            yield return new WaitForSeconds(1f);
            
            int botCount = _spawnedAI.Count;
            int targetCount = _maxBotCountFromLobby;
            
            // The comparison counts every tracked bot, dead ones waiting to respawn too.
            if (botCount > targetCount)
            {
                RemoveExcessAI(botCount - targetCount);
            }
            else if (botCount < targetCount)
            {
                // SpawnAdditionalAI runs a full game-mode spawn, which computes its own count, so
                // it replaces the bots already there rather than adding a second set beside them.
                SpawnAdditionalAI(targetCount - botCount);
            }
        }

        /// <summary>
        /// Reads the mode before DespawnAllAI, so the replacement set is spawned for the mode
        /// currently running; a count of zero or less returns without touching the bots.
        /// </summary>
        private void SpawnAdditionalAI(int count)
        {
            if (count <= 0) return;
            
            GameModeType currentMode = PersistentGameManager.Instance.CurrentGameMode;
            DespawnAllAI();
            SpawnAIForGameMode(currentMode);
        }

        private void RemoveExcessAI(int count)
        {
            int removed = 0;
            
            // Removes from the end of the list, so the most recently spawned bots go first.
            // Invalid entries are skipped and not counted, so asking for 2 with one destroyed
            // entry at the end removes the two valid bots before it.
            for (int i = _spawnedAI.Count - 1; i >= 0 && removed < count; i--)
            {
                AIBotData aiData = _spawnedAI[i];
                if (aiData.IsValid)
                {
                    DespawnAIBot(aiData);
                    removed++;
                }
            }
        }
        
        /// <summary>
        /// Despawn all AI bots - used when returning to lobby or changing game modes
        /// </summary>
        [Server]
        public void DespawnAllAI()
        {
            // Walks backwards because DespawnAIBot removes each entry from _spawnedAI. Invalid
            // entries return early inside DespawnAIBot and stay in the list until UpdateRespawning
            // prunes them.
            if (!IsServer) return;
            
            // Despawn all tracked bots
            for (int i = _spawnedAI.Count - 1; i >= 0; i--)
            {
                DespawnAIBot(_spawnedAI[i]);
            }
        }

        /// <summary>
        /// Despawn a specific AI bot - enhanced to ensure complete cleanup
        /// </summary>
        [Server]
        public void DespawnAIBot(AIBotData aiData)
        {
            // Returns early for null or already invalid records and for calls made off the server.
            if (!IsServer || aiData == null || !aiData.IsValid) return;
            
            // The team count and OnAIDespawned are handled before the object leaves the network,
            // so event handlers receive a GameObject that is still intact.
            UpdateTeamCount(aiData.assignedTeam, -1);
            OnAIDespawned?.Invoke(aiData.networkObject.gameObject);
            
            // Despawn from network
            if (aiData.networkObject.IsSpawned)
            {
                // Spawned objects go through FishNet's Despawn so clients remove them as well; an
                // object that never reached the network is destroyed locally instead.
                Despawn(aiData.networkObject.gameObject);
            }
            else
            {
                // If bot was never properly networked, destroy it locally
                Destroy(aiData.networkObject.gameObject);
            }
            
            // Removal by reference comes last; the loops in DespawnAllAI and RemoveExcessAI rely
            // on it to shrink the list.
            _spawnedAI.Remove(aiData);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Map capacity wins over mode capacity; each is used only when above zero, and 16 is the
        /// fallback when neither is available. Map maxPlayers 0 with mode maxPlayers 12 gives 12.
        /// </summary>
        private int GetMaxPlayersFromConfiguration()
        {
            // Get from PersistentGameManager if available
            if (PersistentGameManager.Instance?.GameConfig != null)
            {
                var mapData = PersistentGameManager.Instance.GameConfig.GetMapByName(PersistentGameManager.Instance.CurrentMapName);
                if (mapData != null && mapData.maxPlayers > 0)
                {
                    return mapData.maxPlayers;
                }
                
                var modeSettings = PersistentGameManager.Instance.CurrentModeSettings;
                if (modeSettings != null && modeSettings.maxPlayers > 0)
                {
                    return modeSettings.maxPlayers;
                }
            }
            
            return 16;
        }

        /// <summary>
        /// Counts CustomPlayerSpawner components in the scene as humans; FindObjectsOfType returns
        /// only active objects, so inactive spawners are not counted.
        /// </summary>
        private int GetHumanPlayerCount()
        {
            // Count player spawners as human players
            return FindObjectsOfType<CustomPlayerSpawner>().Length;
        }

        /// <summary>
        /// Alive means valid with health above zero, so bots waiting to respawn and entries without
        /// Health are left out.
        /// </summary>
        private int GetAliveAICount()
        {
            int aliveCount = 0;
            foreach (AIBotData data in _spawnedAI)
            {
                if (data.IsValid && data.IsAlive)
                    aliveCount++;
            }
            return aliveCount;
        }

        private Transform GetAISpawnPoint()
        {
            // When the cached SpawnManager is missing, the dependencies are refreshed once; if it
            // is still missing, the method returns null and SpawnAIBot and RespawnAIBot abort.
            SpawnManager spawnManager = OfflineGameplayDependencies.SpawnManager;
            if (spawnManager == null)
            {
                OfflineGameplayDependencies.RefreshDependencies();
                spawnManager = OfflineGameplayDependencies.SpawnManager;
            }

            return spawnManager?.ReturnSpawnPoint();
        }

        private int GetNextAIPlayerId()
        {
            // Post-increment returns the current id and then advances the counter, so the first
            // call returns 2000.
            return _nextAIPlayerId++;
        }

        private void UpdateTeamCount(TeamType team, int delta)
        {
            // A missing team key is added at zero, and the clamp stops decrements from going below
            // zero, so -1 on a count of 0 stays 0.
            if (!_aiCountPerTeam.ContainsKey(team))
                _aiCountPerTeam[team] = 0;
                
            _aiCountPerTeam[team] = Mathf.Max(0, _aiCountPerTeam[team] + delta);
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Handlers are removed before the bots are despawned, so none of the state events can
        /// reach this spawner while it clears its list.
        /// </summary>
        public override void OnStopServer()
        {
            base.OnStopServer();
            
            // Unsubscribe from events
            PersistentGameManager.OnPreGameStarted -= OnPreGameStarted;
            PersistentGameManager.OnPreGameEnded -= OnPreGameEnded;
            PersistentGameManager.OnGameEnded -= OnGameEnded;
            PersistentGameManager.OnGameStateChanged -= OnGameStateChanged;
            
            DespawnAllAI();
        }

        #endregion
        
        #region Debug Methods

        [ContextMenu("Debug Bot Status")]
        public void DebugBotStatus()
        {
            Debug.Log("=== AI SPAWNER STATUS ===");
            Debug.Log($"Bots Enabled: {_botsEnabledByLobby}");
            Debug.Log($"Max Bot Count: {_maxBotCountFromLobby}");
            Debug.Log($"Spawned AI: {_spawnedAI.Count}");
            Debug.Log($"Alive AI: {GetAliveAICount()}");
            Debug.Log($"All Bots Paused: {_allBotsPausedForPreGame}");
            
            foreach (var bot in _spawnedAI)
            {
                if (bot.IsValid)
                {
                    Debug.Log($"  - {bot.botName}: Team={bot.assignedTeam}, Alive={bot.IsAlive}, Paused={bot.isPausedForPreGame}");
                }
            }
        }

        /// <summary>
        /// Server only; it bypasses ResumeAIBot's guards by clearing the flag and each bot's mark
        /// directly and re-enabling each valid bot's behaviours, calling ResumeAI and
        /// ForceTargetSearch on the movement bot. It also enables the NavMeshAgent itself, which
        /// SetupAIComponents disables on non-server instances, before clearing isStopped.
        /// </summary>
        [ContextMenu("Force Resume All Bots - Simple")]
        public void ForceResumeAllBotsSimple()
        {
            Debug.Log("=== FORCE RESUMING ALL BOTS (SIMPLE) ===");
            
            if (!IsServer)
            {
                Debug.LogWarning("Not server - cannot force resume");
                return;
            }
            
            // Force the flag off
            _allBotsPausedForPreGame = false;
            
            // Resume each bot individually
            for (int i = 0; i < _spawnedAI.Count; i++)
            {
                var botData = _spawnedAI[i];
                if (botData.IsValid)
                {
                    Debug.Log($"Force resuming: {botData.botName}");
                    
                    // Mark as not paused
                    botData.isPausedForPreGame = false;
                    
                    // Force enable ALL AI components directly
                    if (botData.simpleBot != null)
                    {
                        botData.simpleBot.enabled = true;
                        botData.simpleBot.ResumeAI();
                        Debug.Log($"  SimpleBot enabled: {botData.simpleBot.enabled}");
                    }
                    
                    if (botData.aiShooter != null)
                    {
                        botData.aiShooter.enabled = true;
                        Debug.Log($"  AIShooter enabled: {botData.aiShooter.enabled}");
                    }
                    
                    // Force NavMeshAgent resume
                    NavMeshAgent navAgent = botData.networkObject.GetComponent<NavMeshAgent>();
                    if (navAgent != null)
                    {
                        navAgent.enabled = true;
                        navAgent.isStopped = false;
                        Debug.Log($"  NavAgent resumed");
                    }
                    
                    // Force target finding restart
                    if (botData.simpleBot != null)
                    {
                        botData.simpleBot.ForceTargetSearch();
                    }
                }
            }
            
            Debug.Log($"Force resume complete - {_spawnedAI.Count} bots processed");
        }

        #endregion
    }
}
