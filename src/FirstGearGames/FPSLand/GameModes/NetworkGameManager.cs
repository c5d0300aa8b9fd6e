/*
 * Runs a networked match on the server and mirrors its state to clients. Team scores, game state,
 * timer, mode and map live in FishNet SyncVars. Per-player rows live in a PlayerScoreCollection
 * that the server owns and pushes to clients by RPC. Humans register by connection and bots by a
 * negated id. Kill, damage, point, name and team calls all read a PlayerScoreData row, change the
 * copy, write it back and usually broadcast. UpdateGameSettings builds the GameModeBase that
 * receives lifecycle calls, so it must run before StartGameFromPersistent for the mode to see
 * them. A one-second coroutine or the score limit then ends the match, and change callbacks and
 * observer RPCs relay everything to PersistentGameManager's static events.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.FPSLand.Teams; 
using FirstGearGames.FPSLand.UI;   
using FirstGearGames.FPSLand.AI;  
using System.Collections;
using System.Collections.Generic;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Only one scoring table and one match per instance; every mutating entry point is marked
    /// [Server], so clients only receive state through SyncVars and RPCs.
    /// </summary>
    public class NetworkGameManager : NetworkBehaviour
    {
        /// <summary>
        /// Every write to these SyncVars in this class happens in [Server] methods, and FishNet
        /// replicates the new value to clients.
        /// </summary>
        [Header("Team Scoring")]
        [SyncVar] public GameModeType _currentGameMode;
        /// <summary>
        /// Read by GetMaxPlayersFromConfig to find the map's player cap.
        /// </summary>
        [SyncVar] public string _currentMapName = "";
        /// <summary>
        /// GameTimerCoroutine loops only while this is InGame, so setting GameOver here is also
        /// what stops the countdown.
        /// </summary>
        [SyncVar(OnChange = nameof(OnGameStateChanged))] public GameState _gameState;
        /// <summary>
        /// Seconds left in the match, lowered by one each tick, so OnGameTimerChanged fires about
        /// once a second.
        /// </summary>
        [SyncVar(OnChange = nameof(OnGameTimerChanged))] public float _gameTimer;
        /// <summary>
        /// Both team totals only grow through kill handling, and are reset to zero when a match
        /// starts.
        /// </summary>
        [SyncVar(OnChange = nameof(OnRedScoreChanged))] public int _redTeamScore;
        [SyncVar(OnChange = nameof(OnBlueScoreChanged))] public int _blueTeamScore;
        
        /// <summary>
        /// On the server _playerScores is the authoritative table, keyed by player id; on clients
        /// its array is replaced wholesale by each score RPC.
        /// </summary>
        [Header("Individual Player Scoring")]
        private PlayerScoreCollection _playerScores = new PlayerScoreCollection();
        /// <summary>
        /// Holds human connections only; it guards against double registration, sets the capacity
        /// count and feeds the team fallback in GetPlayerTeam.
        /// </summary>
        private List<NetworkConnection> _connectedPlayers = new List<NetworkConnection>();
        /// <summary>
        /// The mode of the current GameModeType: made in UpdateGameSettings and given the match's
        /// lifecycle calls.
        /// </summary>
        private GameModeBase _gameMode;
        
        // Events for real-time score updates
        public static System.Action<PlayerScoreData[]> OnPlayerScoresUpdated;
        public static System.Action<int, string, int, int, bool> OnPlayerScoreChanged; // playerID, name, kills, deaths, updated
        
        // Public access to team scores
        public int RedTeamScore => _redTeamScore;
        public int BlueTeamScore => _blueTeamScore;
        public PlayerScoreData[] PlayerScores => _playerScores.playerScores;
        
        #region Player Score Management
        
        /// <summary>
        /// Clearing here makes each server start begin with no rows, even if the component kept
        /// data from an earlier session.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            Debug.Log("[NetworkGameManager] Server started - initializing individual scoring system");
            _playerScores.ClearAll();
        }

        /// <summary>
        /// Ending the mode on shutdown gives it its OnModeDeactivated and Cleanup calls.
        /// </summary>
        public override void OnStopServer()
        {
            base.OnStopServer();
            EndGameMode();
        }
        
        public override void OnStartClient()
        {
            base.OnStartClient();
            Debug.Log("[NetworkGameManager] Client connected - requesting score update");
            // A host already holds the server's table, so only pure clients ask for a snapshot,
            // which late joiners need because earlier broadcasts went out before they arrived.
            if (!IsServer)
            {
                CmdRequestScoreUpdate();
            }
        }
        
        [Server]
        public void RegisterPlayer(NetworkConnection conn)
        {
            // Registering the same connection twice is a no-op: no second row, no second
            // OnPlayerJoined, no extra broadcast.
            if (!_connectedPlayers.Contains(conn))
            {
                _connectedPlayers.Add(conn);
                
                // Human rows are keyed by the connection's ClientId; bot rows use negative ids,
                // see RegisterAIBot.
                int playerID = conn.ClientId;
                // Name and team are read from the objects the connection owns right now; if its
                // player object is not spawned yet, the fallbacks in the helpers apply.
                string playerName = GetPlayerName(conn);
                TeamType team = GetPlayerTeam(conn);
                
                PlayerScoreData newPlayer = new PlayerScoreData(playerID, playerName, team, false);
                // UpdatePlayer doubles as insert here, since the row is new.
                _playerScores.UpdatePlayer(newPlayer);
                
                Debug.Log($"[NetworkGameManager] Human player registered: {playerName} (ID: {playerID}, Team: {team})");
                // The mode is told only after the row exists, so it can look the player up.
                _gameMode?.OnPlayerJoined(conn);
                BroadcastPlayerScores();
            }
        }
        
        /// <summary>
        /// Bots get a row but no entry in _connectedPlayers, so they never count toward
        /// CanAcceptMorePlayers.
        /// </summary>
        [Server]
        public void RegisterAIBot(int aiPlayerId, string botName, TeamType botTeam)
        {
            // Convert AI player ID to negative to distinguish from human players
            int playerID = -Mathf.Max(2, aiPlayerId); // Ensure ID >= 2 and negative
            
            // The id is mapped as -Max(2, aiPlayerId): aiPlayerId 7 becomes -7, and any value
            // below 2 (0 or 1) becomes -2.
            PlayerScoreData newBot = new PlayerScoreData(playerID, botName, botTeam, true);
            _playerScores.UpdatePlayer(newBot);
            
            Debug.Log($"[NetworkGameManager] AI bot registered: {botName} (ID: {playerID}, Team: {botTeam})");
            BroadcastPlayerScores();
        }
        
        [Server]
        public void UnregisterPlayer(NetworkConnection conn)
        {
            // Unknown connections are ignored, so a second unregister does nothing.
            if (_connectedPlayers.Contains(conn))
            {
                _connectedPlayers.Remove(conn);
                int playerID = conn.ClientId;
                // Removal uses the same ClientId key that RegisterPlayer stored.
                _playerScores.RemovePlayer(playerID);
                
                Debug.Log($"[NetworkGameManager] Player unregistered: {playerID}");
                _gameMode?.OnPlayerLeft(conn);
                BroadcastPlayerScores();
            }
        }
        
        [Server]
        public void UnregisterAIBot(int aiPlayerId)
        {
            // Uses the same mapping as RegisterAIBot, so the key matches: aiPlayerId 7 removes row
            // -7.
            int playerID = -Mathf.Max(2, aiPlayerId);
            _playerScores.RemovePlayer(playerID);
            
            Debug.Log($"[NetworkGameManager] AI bot unregistered: {playerID}");
            BroadcastPlayerScores();
        }

        /// <summary>
        /// Handle player kill events (for team scoring)
        /// </summary>
        [Server]
        public void CmdPlayerKilled(int killerTeamInt, int victimTeamInt)
        {
            // The ints are cast straight to TeamType with no range check.
            TeamType killerTeam = (TeamType)killerTeamInt;
            TeamType victimTeam = (TeamType)victimTeamInt;
            
            Debug.Log($"[NetworkGameManager] Player killed - Killer team: {killerTeam}, Victim team: {victimTeam}");
            
            // Get kill score based on current game mode
            int killScore = _currentGameMode.GetKillScore(killerTeam, victimTeam);
            
            // Only a positive kill score changes totals. A zero or negative value from
            // GetKillScore skips scoring and the win check. A killer whose team is neither Red nor
            // Blue adds to no total but still triggers the check.
            if (killScore > 0)
            {
                // Award score based on game mode and teams
                if (killerTeam == TeamType.Red)
                {
                    _redTeamScore += killScore;
                }
                else if (killerTeam == TeamType.Blue)
                {
                    _blueTeamScore += killScore;
                }
                
                // Check win condition
                CheckWinCondition();
            }
        }
        
        /// <summary>
        /// Handle detailed player kill events with full player information
        /// </summary>
        [Server]
        public void CmdPlayerKilledDetailed(int killerPlayerId, int victimPlayerId, int weaponInt, 
                                           bool wasHeadshot, float damageDealt)
        {
            // Both ids must be row keys: ClientId for humans, the negated id for bots.
            WeaponNames weapon = (WeaponNames)weaponInt;
            
            Debug.Log($"[NetworkGameManager] Detailed kill: Killer {killerPlayerId} -> Victim {victimPlayerId}, " +
                     $"Weapon: {weapon}, Headshot: {wasHeadshot}");
            
            // Update individual player stats
            UpdatePlayerKillStats(killerPlayerId, victimPlayerId, wasHeadshot, damageDealt);
            
            // Update team scores
            PlayerScoreData? killer = _playerScores.GetPlayer(killerPlayerId);
            PlayerScoreData? victim = _playerScores.GetPlayer(victimPlayerId);
            
            // If either row is missing, stats for the one found are still kept, but there is no
            // team score and no kill-feed event.
            if (killer.HasValue && victim.HasValue)
            {
                TeamType killerTeam = killer.Value.team;
                TeamType victimTeam = victim.Value.team;
                
                int killScore = _currentGameMode.GetKillScore(killerTeam, victimTeam);
                
                if (killScore > 0)
                {
                    // Worked case: with red at 48, a limit of 50 and a kill score of 2, red
                    // reaches 50 and CheckWinCondition ends the match.
                    if (killerTeam == TeamType.Red)
                    {
                        _redTeamScore += killScore;
                    }
                    else if (killerTeam == TeamType.Blue)
                    {
                        _blueTeamScore += killScore;
                    }
                    
                    // This can end the match, yet the kill event below is still sent afterwards.
                    CheckWinCondition();
                }
                
                // Broadcast kill event for kill feed
                BroadcastKillEvent(killer.Value.playerName, victim.Value.playerName, weapon, wasHeadshot, 
                                 killerTeam, victimTeam);
            }
        }
        
        /// <summary>
        /// PlayerScoreData is a value type (it is read as a nullable), so each change is made on a
        /// copy and only takes effect once passed back to UpdatePlayer.
        /// </summary>
        [Server]
        private void UpdatePlayerKillStats(int killerPlayerId, int victimPlayerId, bool wasHeadshot, float damageDealt)
        {
            // Update killer stats
            PlayerScoreData? killer = _playerScores.GetPlayer(killerPlayerId);
            if (killer.HasValue)
            {
                PlayerScoreData updatedKiller = killer.Value;
                updatedKiller.AddKill(wasHeadshot, damageDealt);
                _playerScores.UpdatePlayer(updatedKiller);
                
                Debug.Log($"[NetworkGameManager] {updatedKiller.playerName} kill stats updated: {updatedKiller.kills} kills, {updatedKiller.currentStreak} streak");
            }
            
            // Update victim stats
            PlayerScoreData? victim = _playerScores.GetPlayer(victimPlayerId);
            if (victim.HasValue)
            {
                PlayerScoreData updatedVictim = victim.Value;
                // The killing blow's damageDealt is recorded as damage the victim received.
                updatedVictim.AddDeath(damageDealt); // Track damage received
                _playerScores.UpdatePlayer(updatedVictim);
                
                Debug.Log($"[NetworkGameManager] {updatedVictim.playerName} death stats updated: {updatedVictim.deaths} deaths");
            }
            
            // One broadcast covers both updates.
            BroadcastPlayerScores();
        }
        
        /// <summary>
        /// Track damage dealt by player
        /// </summary>
        [Server]
        public void CmdPlayerDamageDealt(int playerId, float damage)
        {
            // Unknown ids are ignored; the change reaches clients with the next broadcast from
            // some other event.
            PlayerScoreData? player = _playerScores.GetPlayer(playerId);
            if (player.HasValue)
            {
                PlayerScoreData updatedPlayer = player.Value;
                updatedPlayer.AddDamageDealt(damage);
                _playerScores.UpdatePlayer(updatedPlayer);
                
                // No need to broadcast every damage event - too frequent
            }
        }
        
        /// <summary>
        /// Award points to a player (for objectives, assists, etc.)
        /// </summary>
        [Server]
        public void CmdPlayerAddScore(int playerId, int points, string reason)
        {
            // Points only go to existing rows, and unknown ids are silently dropped.
            // CheckWinCondition is not called here, so these points are checked against the limit
            // only when a later scoring kill runs it.
            PlayerScoreData? player = _playerScores.GetPlayer(playerId);
            if (player.HasValue)
            {
                PlayerScoreData updatedPlayer = player.Value;
                updatedPlayer.AddScore(points, reason);
                _playerScores.UpdatePlayer(updatedPlayer);
                
                Debug.Log($"[NetworkGameManager] {updatedPlayer.playerName} awarded {points} points for {reason}");
                BroadcastPlayerScores();
            }
        }
        
        #endregion
        
        #region Score Broadcasting
        
        [Server]
        private void BroadcastPlayerScores()
        {
            // The whole array goes out on every change, not a diff.
            ObserversPlayerScoresUpdated(_playerScores.playerScores);
        }
        
        [ObserversRpc]
        private void ObserversPlayerScoresUpdated(PlayerScoreData[] scores)
        {
            if (!IsServer) // The server keeps its own data; only clients take the copy
            {
                _playerScores.playerScores = scores;
            }
            // Raised on the host too, with the array it already holds.
            Debug.Log($"[NetworkGameManager] Client received score update for {scores.Length} players");
            
            // Notify UI systems
            OnPlayerScoresUpdated?.Invoke(scores);
        }

        [Server]
        private void BroadcastKillEvent(string killerName, string victimName, WeaponNames weapon, 
                                       bool wasHeadshot, TeamType killerTeam, TeamType victimTeam)
        {
            // The enums travel as ints and are cast back on receipt.
            ObserversKillEvent(killerName, victimName, (int)weapon, wasHeadshot, (int)killerTeam, (int)victimTeam);
        }
        
        [ObserversRpc]
        private void ObserversKillEvent(string killerName, string victimName, int weaponInt, 
                                       bool wasHeadshot, int killerTeamInt, int victimTeamInt)
        {
            // The kill event is only logged on receipt; no static event is raised for it.
            WeaponNames weapon = (WeaponNames)weaponInt;
            Debug.Log($"[NetworkGameManager] Kill event: {killerName} [{weapon}] {victimName} (Headshot: {wasHeadshot})");
        }
        
        /// <summary>
        /// Request score update from server (for late joiners)
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void CmdRequestScoreUpdate(NetworkConnection conn = null)
        {
            // With RequireOwnership off any client can call this, and FishNet fills conn with the
            // caller's connection, so it is null only in a local call.
            Debug.Log("[NetworkGameManager] Client requested score update");
            
            // Send current scores to requesting client
            if (conn != null)
            {
                // Only the requester gets the snapshot; other clients are not touched.
                TargetPlayerScoresUpdated(conn, _playerScores.playerScores);
            }
        }
        
        [TargetRpc]
        private void TargetPlayerScoresUpdated(NetworkConnection conn, PlayerScoreData[] scores)
        {
            // Runs on the target client and overwrites its table without the IsServer check used
            // in the observers RPC.
            _playerScores.playerScores = scores;
            OnPlayerScoresUpdated?.Invoke(scores);
            Debug.Log($"[NetworkGameManager] Sent {scores.Length} player scores to client {conn.ClientId}");
        }
        
        #endregion
        
        #region Player Information Helpers
        
        /// <summary>
        /// Returns the first owned object's nameplate whose name is resolved; otherwise it falls
        /// back to an id form, for example ClientId 3 gives "Player_3".
        /// </summary>
        private string GetPlayerName(NetworkConnection conn)
        {
            // Try to get name from PlayerNameplate first
            foreach (NetworkObject obj in conn.Objects)
            {
                PlayerNameplate nameplate = obj.GetComponentInChildren<PlayerNameplate>();
                if (nameplate != null && nameplate.IsNameResolved())
                {
                    return nameplate.GetPlayerName();
                }
            }
            
            // Fallback to client ID
            return $"Player_{conn.ClientId}";
        }
        
        /// <summary>
        /// Only the root of each owned object is searched (GetComponent, not children), and the
        /// first PlayerTeam found wins.
        /// </summary>
        private TeamType GetPlayerTeam(NetworkConnection conn)
        {
            // Get team from PlayerTeam component
            foreach (NetworkObject obj in conn.Objects)
            {
                PlayerTeam teamComponent = obj.GetComponent<PlayerTeam>();
                if (teamComponent != null)
                {
                    return teamComponent.CurrentTeam;
                }
            }
            
            // Fallback - use team determination logic
            if (PersistentGameManager.Instance != null)
            {
                // Called from RegisterPlayer after the connection was added, so the count already
                // includes this player: the third human passes 3.
                return PersistentGameManager.Instance.CurrentGameMode.GetPlayerTeam(conn.ClientId, _connectedPlayers.Count);
            }
            
            // With no PersistentGameManager the player has no team, so its kills add to neither
            // team total.
            return TeamType.None;
        }
        
        /// <summary>
        /// Server-side method to update a player's name (for AI bots or name changes)
        /// </summary>
        [Server]
        public void CmdUpdatePlayerName(int playerId, string newName)
        {
            PlayerScoreData? player = _playerScores.GetPlayer(playerId);
            if (player.HasValue)
            {
                PlayerScoreData updatedPlayer = player.Value;
                // Only the row changes; kill-feed names already sent are not resent.
                updatedPlayer.UpdateName(newName);
                _playerScores.UpdatePlayer(updatedPlayer);
                
                Debug.Log($"[NetworkGameManager] Updated player name: ID {playerId} -> {newName}");
                BroadcastPlayerScores();
            }
        }
        
        /// <summary>
        /// Server-side method to update a player's team (for team changes)
        /// </summary>
        [Server]
        public void CmdUpdatePlayerTeam(int playerId, TeamType newTeam)
        {
            PlayerScoreData? player = _playerScores.GetPlayer(playerId);
            if (player.HasValue)
            {
                PlayerScoreData updatedPlayer = player.Value;
                // Moving a player does not move the team points already earned by their kills.
                updatedPlayer.UpdateTeam(newTeam);
                _playerScores.UpdatePlayer(updatedPlayer);
                
                Debug.Log($"[NetworkGameManager] Updated player team: {updatedPlayer.playerName} -> {newTeam}");
                BroadcastPlayerScores();
            }
        }
        
        #endregion
        
        #region AI Integration
        
        /// <summary>
        /// Called by AI spawner when a bot spawns
        /// </summary>
        public void OnAIBotSpawned(GameObject botGameObject)
        {
            // Clients may call this, but only the server registers bots.
            if (!IsServer) return;
            
            AIPlayerIdData botData = botGameObject.GetComponent<AIPlayerIdData>();
            PlayerTeam teamComponent = botGameObject.GetComponent<PlayerTeam>();
            
            // A bot without AIPlayerIdData gets no row; one without PlayerTeam is registered with
            // TeamType.None.
            if (botData != null)
            {
                string botName = GetAIBotName(botData.playerId);
                TeamType botTeam = teamComponent?.CurrentTeam ?? TeamType.None;
                
                RegisterAIBot(botData.playerId, botName, botTeam);
            }
        }
        
        /// <summary>
        /// Called by AI spawner when a bot is destroyed
        /// </summary>
        public void OnAIBotDestroyed(GameObject botGameObject)
        {
            if (!IsServer) return;
            
            AIPlayerIdData botData = botGameObject.GetComponent<AIPlayerIdData>();
            if (botData != null)
            {
                UnregisterAIBot(botData.playerId);
            }
        }
        
        /// <summary>
        /// Get AI bot name from AI spawner configuration
        /// </summary>
        private string GetAIBotName(int aiPlayerId)
        {
            // Each call searches the scene for an AISpawner; the fallback is an id form such as
            // "Bot_4".
            AISpawner spawner = FindObjectOfType<AISpawner>();
            if (spawner != null)
            {
                AISpawner.AIBotData botData = spawner.FindAIBotByPlayerId(aiPlayerId);
                if (botData != null && !string.IsNullOrEmpty(botData.botName))
                {
                    return botData.botName;
                }
            }
            
            return $"Bot_{aiPlayerId}";
        }
        
        #endregion
        
        #region Score Accessors
        
        /// <summary>
        /// Get current FFA leaderboard
        /// </summary>
        public PlayerScoreData[] GetFFALeaderboard()
        {
            // The order is whatever GetPlayersByFFAPoints returns; index 0 is treated as the
            // leader elsewhere.
            return _playerScores.GetPlayersByFFAPoints();
        }
        
        /// <summary>
        /// Get team leaderboards
        /// </summary>
        public (PlayerScoreData[] redTeam, PlayerScoreData[] blueTeam) GetTeamLeaderboards()
        {
            // Each team's rows are gathered separately; players with any other team appear in
            // neither list.
            PlayerScoreData[] redTeam = _playerScores.GetPlayersByTeam(TeamType.Red, true);
            PlayerScoreData[] blueTeam = _playerScores.GetPlayersByTeam(TeamType.Blue, true);
            
            return (redTeam, blueTeam);
        }
        
        /// <summary>
        /// Get local player's score data
        /// </summary>
        public PlayerScoreData? GetLocalPlayerScore()
        {
            // The local player's OwnerId is used as the key, which matches the ClientId key for
            // human rows; with no owned "Player" object this returns null.
            NetworkObject localPlayer = GetLocalPlayerNetworkObject();
            if (localPlayer != null)
            {
                return _playerScores.GetPlayer(localPlayer.OwnerId);
            }
            return null;
        }
        
        /// <summary>
        /// Get top players by current game mode ranking
        /// </summary>
        public PlayerScoreData[] GetTopPlayers(int count = 5)
        {
            PlayerScoreData[] ranked;
            
            // Free-for-all ranks by FFA points, every other mode by kills.
            ranked = _currentGameMode == GameModeType.FreeForAll ? 
                _playerScores.GetPlayersByFFAPoints() : 
                _playerScores.GetPlayersByKills();
            
            // With 8 ranked players and count 5, the first 5 are copied. With count 0 the result
            // is empty, and a negative count throws when the array is created.
            if (ranked.Length <= count)
                return ranked;
            
            PlayerScoreData[] topPlayers = new PlayerScoreData[count];
            System.Array.Copy(ranked, topPlayers, count);
            return topPlayers;
        }
        
        private NetworkObject GetLocalPlayerNetworkObject()
        {
            // Scans every NetworkObject in the scene and returns the first one this peer owns that
            // is tagged "Player".
            NetworkObject[] allPlayers = FindObjectsOfType<NetworkObject>();
            foreach (NetworkObject player in allPlayers)
            {
                if (player.IsOwner && player.CompareTag("Player"))
                {
                    return player;
                }
            }
            return null;
        }
        
        #endregion
        
        #region Game Settings & Timer Logic
        
        [Server]
        public void UpdateGameSettings(GameModeType gameMode, string mapName)
        {
            // The synced mode and map are always overwritten. The mode object is rebuilt only when
            // the type changes, so a map-only change keeps the current instance and its state.
            _currentGameMode = gameMode;
            _currentMapName = mapName;
            if (_gameMode == null || _gameMode.GameModeType != gameMode)
            {
                // The old mode is deactivated and cleaned up before its replacement exists, so two
                // modes are never live at once.
                EndGameMode();
                _gameMode = CreateGameMode(gameMode);
                // Initialize must come before OnModeActivated so the mode has its manager when it
                // activates.
                _gameMode.Initialize(this);
                _gameMode.OnModeActivated();
            }
            // Observers hear about every call, even when nothing changed.
            ObserversGameSettingsChanged(gameMode, mapName);
            Debug.Log($"[NetworkGameManager] Game settings updated: {gameMode}, {mapName}");
        }
        
        private void EndGameMode()
        {
            // Safe with no mode; nulling the field makes a repeat call a no-op.
            _gameMode?.OnModeDeactivated();
            _gameMode?.Cleanup();
            _gameMode = null;
        }

        private static GameModeBase CreateGameMode(GameModeType gameMode)
        {
            // Any value not listed, FreeForAll included, yields a FreeForAllMode.
            switch (gameMode)
            {
                case GameModeType.TeamDeathMatch: return new TeamDeathMatchMode();
                case GameModeType.Domination: return new DominationMode();
                case GameModeType.CaptureTheFlag: return new CaptureTheFlagMode();
                default: return new FreeForAllMode();
            }
        }

        [Server]
        public void StartGameFromPersistent()
        {
            Debug.Log("[NetworkGameManager] StartGameFromPersistent called");
            
            var persistentGM = PersistentGameManager.Instance;
            // Without the persistent manager nothing is reset and no timer starts.
            if (persistentGM == null)
            {
                Debug.LogError("[NetworkGameManager] PersistentGameManager.Instance is null!");
                return;
            }
            
            var modeSettings = persistentGM.CurrentModeSettings;
            
            // Set timer from persistent game mode settings
            if (modeSettings != null)
            {
                // timeLimit is in seconds; the fallback of 600 gives a ten-minute match.
                _gameTimer = modeSettings.timeLimit;
                Debug.Log($"[NetworkGameManager] Using mode settings: Timer: {_gameTimer}s, Score: {modeSettings.scoreLimit}");
            }
            else
            {
                _gameTimer = 600f;
            }
            
            _redTeamScore = 0;
            _blueTeamScore = 0;
            
            _playerScores.ResetAllStats();
            // The state must be InGame before the coroutine starts, or its loop condition fails at
            // once and the match ends immediately.
            _gameState = GameState.InGame;
            
            persistentGM.SetGameState(GameState.InGame);
            
            // Stopping the old timer keeps a restart from running two countdowns that would each
            // take a second off per tick.
            if (_gameTimerCoroutine != null)
            {
                StopCoroutine(_gameTimerCoroutine);
            }
            _gameTimerCoroutine = StartCoroutine(GameTimerCoroutine());
            // The mode is told after the timer runs, and observers after the mode.
            _gameMode?.OnGameStarted();
            
            ObserversGameStarted();
            BroadcastPlayerScores();
        }
        
        // Core game timer coroutine
        private Coroutine _gameTimerCoroutine;
        
        /// <summary>
        /// Each pass waits a second and then subtracts one: 600 becomes 599, and so on. A log
        /// appears whenever the floored time is a multiple of 30, so 570 prints "9:30". A start of
        /// 90.5 runs 91 ticks and ends at -0.5.
        /// </summary>
        private IEnumerator GameTimerCoroutine()
        {
            Debug.Log($"[NetworkGameManager] Game timer started with {_gameTimer} seconds");
            
            while (_gameTimer > 0 && _gameState == GameState.InGame)
            {
                yield return new WaitForSeconds(1f);
                _gameTimer -= 1f;
                _gameMode?.OnTimerTick(_gameTimer);
                
                if (Mathf.FloorToInt(_gameTimer) % 30 == 0)
                {
                    Debug.Log($"[NetworkGameManager] Timer: {Mathf.FloorToInt(_gameTimer / 60)}:{Mathf.FloorToInt(_gameTimer % 60):00}");
                }
            }
            
            // If the score limit already ended the match the state is GameOver, so EndGame is not
            // run a second time.
            if (_gameState == GameState.InGame)
            {
                string winner = DetermineWinner();
                EndGame(winner);
            }
        }
        
        [Server]
        public void CmdPlayerEnvironmentalDeath(int victimPlayerId)
        {
            Debug.Log($"[NetworkGameManager] Environmental death: Victim {victimPlayerId}");
            
            // Update victim stats
            PlayerScoreData? victim = _playerScores.GetPlayer(victimPlayerId);
            // Only the death is recorded; there is no killer row to credit and no win check.
            if (victim.HasValue)
            {
                PlayerScoreData updatedVictim = victim.Value;
                updatedVictim.AddDeath(0f); // No damage from environment
                _playerScores.UpdatePlayer(updatedVictim);
                
                Debug.Log($"[NetworkGameManager] {updatedVictim.playerName} environmental death recorded");
                BroadcastPlayerScores();
            }
            
            // No score changes for team modes - environment deaths don't count for either team
        }
        
        /// <summary>
        /// The winner in the one form every reader takes: "Red Team", "Blue Team", "Draw" (the
        /// mode's DetermineWinner) or the free-for-all leader's name, with nothing added;
        /// GameModeCanvas adds " Wins!".
        /// </summary>
        private string DetermineWinner()
        {
            // In free-for-all the leader is index 0 of the FFA ranking, so ties go to whoever that
            // ranking puts first; with no rows the result is "Draw".
            if (_currentGameMode == GameModeType.FreeForAll)
            {
                PlayerScoreData[] leaderboard = GetFFALeaderboard();
                if (leaderboard.Length > 0)
                {
                    return leaderboard[0].playerName;
                }
                return "Draw";
            }
            // If no mode was ever set up, a throwaway instance of the current mode decides the
            // winner without Initialize being called.
            return (_gameMode ?? CreateGameMode(_currentGameMode)).DetermineWinner(_redTeamScore, _blueTeamScore);
        }
        
        [Server]
        private void EndGame(string winner)
        {
            Debug.Log($"[NetworkGameManager] Game ended, winner: {winner}");
            
            // Clearing the handle keeps a later start from stopping a coroutine that has already
            // ended.
            if (_gameTimerCoroutine != null)
            {
                StopCoroutine(_gameTimerCoroutine);
                _gameTimerCoroutine = null;
            }
            
            // GameOver is set before the mode and observers are told, which also ends the timer
            // loop.
            _gameState = GameState.GameOver;
            _gameMode?.OnGameEnded(winner);
            
            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.Instance.SetGameState(GameState.GameOver);
            }
            
            // Final scores are sent before the game-ended RPC.
            BroadcastPlayerScores();
            ObserversGameEnded(winner);
        }
        
        [Server]
        private void CheckWinCondition()
        {
            // 50 is used when no mode settings are available.
            int scoreLimit = 50;
            if (PersistentGameManager.Instance?.CurrentModeSettings != null)
            {
                scoreLimit = PersistentGameManager.Instance.CurrentModeSettings.scoreLimit;
            }
            
            Debug.Log($"[NetworkGameManager] Checking win condition - Red: {_redTeamScore}, Blue: {_blueTeamScore}, Limit: {scoreLimit}");
            
            bool gameEnded = false;
            string winner = "";
            
            // Free-for-all compares the leader's FFA points with the limit; every other mode
            // compares each team total, so a tie at the limit still ends the match and
            // DetermineWinner settles it.
            if (_currentGameMode == GameModeType.FreeForAll)
            {
                PlayerScoreData[] leaderboard = GetFFALeaderboard();
                if (leaderboard.Length > 0 && leaderboard[0].GetFFAPoints() >= scoreLimit)
                {
                    winner = DetermineWinner();
                    gameEnded = true;
                }
            }
            else
            {
                if (_redTeamScore >= scoreLimit || _blueTeamScore >= scoreLimit)
                {
                    winner = DetermineWinner();
                    gameEnded = true;
                }
            }
            
            if (gameEnded)
            {
                Debug.Log($"[NetworkGameManager] Win condition met! Winner: {winner}");
                EndGame(winner);
            }
        }
        
        #endregion
        
        #region Helpers
        
        public int GetMaxPlayersFromConfig()
        {
            // Cap precedence is the map's maxPlayers, then the mode's, then 16. A map with 0 or no
            // entry falls through, so mode 12 gives 12 and neither gives 16.
            int maxPlayers = 16;
            
            if (PersistentGameManager.Instance?.GameConfig != null)
            {
                MapData mapData = PersistentGameManager.Instance.GameConfig.GetMapByName(_currentMapName);
                if (mapData != null && mapData.maxPlayers > 0)
                {
                    maxPlayers = mapData.maxPlayers;
                    return maxPlayers;
                }
                
                GameModeSettings modeSettings = PersistentGameManager.Instance.CurrentModeSettings;
                if (modeSettings != null && modeSettings.maxPlayers > 0)
                {
                    maxPlayers = modeSettings.maxPlayers;
                    return maxPlayers;
                }
            }
            
            return maxPlayers;
        }
        
        public bool CanAcceptMorePlayers()
        {
            int max = GetMaxPlayersFromConfig();
            // Only humans count, so bots never block a join.
            return _connectedPlayers.Count < max;
        }
        
        public int GetCurrentPlayerCount()
        {
            // Counts every row, bots included, unlike CanAcceptMorePlayers.
            return _playerScores.playerScores.Length;
        }
        
        public (int humanPlayers, int aiBots) GetPlayerComposition()
        {
            int humans = 0;
            int bots = 0;
            
            foreach (var player in _playerScores.playerScores)
            {
                // Every row is either a bot or a human, so the two counts add up to
                // GetCurrentPlayerCount.
                if (player.isBot) bots++;
                else humans++;
            }
            
            return (humans, bots);
        }
        
        #endregion
        
        #region Callbacks
        
        /// <summary>
        /// asServer is not checked, so every invocation FishNet makes raises the event.
        /// </summary>
        private void OnGameStateChanged(GameState oldValue, GameState newValue, bool asServer)
        {
            Debug.Log($"[NetworkGameManager] Game state synced: {oldValue} -> {newValue}");
            if (PersistentGameManager.Instance != null)
            {
                // The instance check is only a guard; the event itself is static.
                PersistentGameManager.OnGameStateChanged?.Invoke(newValue);
            }
        }
        
        private void OnGameTimerChanged(float oldValue, float newValue, bool asServer)
        {
            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.OnTimerChanged?.Invoke(newValue);
            }
        }
        
        private void OnRedScoreChanged(int oldValue, int newValue, bool asServer)
        {
            Debug.Log($"[NetworkGameManager] Red score synced: {oldValue} -> {newValue}");
            if (PersistentGameManager.Instance != null)
            {
                // Reports the new red value paired with the current blue field, so listeners
                // always get both totals.
                PersistentGameManager.OnScoreChanged?.Invoke(newValue, _blueTeamScore);
            }
        }
        
        private void OnBlueScoreChanged(int oldValue, int newValue, bool asServer)
        {
            Debug.Log($"[NetworkGameManager] Blue score synced: {oldValue} -> {newValue}");
            if (PersistentGameManager.Instance != null)
            {
                // Mirror of the red callback: the current red total is paired with the new blue
                // value.
                PersistentGameManager.OnScoreChanged?.Invoke(_redTeamScore, newValue);
            }
        }
        
        #endregion
        
        #region Network Sync
        
        [ObserversRpc]
        private void ObserversGameSettingsChanged(GameModeType mode, string map)
        {
            Debug.Log($"[NetworkGameManager] Broadcasting game settings: {mode}, {map}");
            if (PersistentGameManager.Instance != null)
            {
                // Every observer forwards mode and map to the persistent manager's static event.
                PersistentGameManager.OnGameSettingsChanged?.Invoke(mode, map);
            }
        }
        
        [ObserversRpc]
        private void ObserversGameStarted()
        {
            Debug.Log("[NetworkGameManager] Broadcasting game started");
            if (PersistentGameManager.Instance != null)
            {
                // Sent from StartGameFromPersistent after the timer and mode start.
                PersistentGameManager.OnGameStarted?.Invoke();
            }
        }

        [ObserversRpc]
        private void ObserversGameEnded(string winner)
        {
            Debug.Log($"[NetworkGameManager] Broadcasting game ended: {winner}");
            if (PersistentGameManager.Instance != null)
            {
                // The winner string is passed on exactly as DetermineWinner produced it.
                PersistentGameManager.OnGameEnded?.Invoke(winner);
            }
        }
        
        // Pass-throughs
        [Server]
        public void CmdChangeGameMode(GameModeType newMode)
        {
            // These only delegate; with no PersistentGameManager they log and do nothing.
            Debug.Log($"[NetworkGameManager] Mode change requested: {newMode}");
            PersistentGameManager.Instance?.ChangeGameMode(newMode);
        }

        [Server]
        public void CmdChangeMap(string mapName)
        {
            Debug.Log($"[NetworkGameManager] Map change requested: {mapName}");
            PersistentGameManager.Instance?.ChangeMap(mapName);
        }
        
        [Server]
        public void CmdForceStart()
        {
            Debug.Log("[NetworkGameManager] Force start requested");
            PersistentGameManager.Instance?.StartGameSession();
        }
        
        #endregion
        
        #region Debug Methods
        
        /// <summary>
        /// Runs from the Inspector context menu on whatever table this peer holds, and lists at
        /// most five FFA leaders.
        /// </summary>
        [ContextMenu("Debug Current Scores")]
        public void DebugCurrentScores()
        {
            Debug.Log("=== CURRENT PLAYER SCORES ===");
            Debug.Log($"Team Scores - Red: {_redTeamScore}, Blue: {_blueTeamScore}");
            Debug.Log($"Individual Players: {_playerScores.playerScores.Length}");
            
            foreach (var player in _playerScores.playerScores)
            {
                Debug.Log($"  {player}");
            }
            
            if (_currentGameMode == GameModeType.FreeForAll)
            {
                Debug.Log("FFA Leaderboard:");
                var leaderboard = GetFFALeaderboard();
                for (int i = 0; i < Mathf.Min(5, leaderboard.Length); i++)
                {
                    Debug.Log($"  #{i+1}: {leaderboard[i].playerName} - {leaderboard[i].GetFFAPoints()} points");
                }
            }
        }
        
        #endregion
    }
}
