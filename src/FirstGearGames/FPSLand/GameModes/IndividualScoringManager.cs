using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.UI;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Manages individual player scoring registration with NetworkGameManager
    /// Automatically registers players when they join the server
    /// </summary>
    public class IndividualScoringManager : NetworkBehaviour
    {
        private NetworkGameManager _networkGameManager;
        
        private void Start()
        {
            // Start runs after spawn, so IsServer is known here; only the server registers players
            // and bots, while clients just cache the manager.
            if (IsServer)
            {
                // SERVER: Wait for NetworkGameManager to be available and initialized
                StartCoroutine(WaitForNetworkGameManagerAndInitialize());
            }
            else
            {
                // CLIENT: Just wait for NetworkGameManager reference to be available
                StartCoroutine(FindNetworkGameManagerDelayed());
            }
        }
        
        /// <summary>
        /// Wait for NetworkGameManager to be spawned and available, then initialize (server only)
        /// </summary>
        private IEnumerator WaitForNetworkGameManagerAndInitialize()
        {
            Debug.Log("[IndividualScoringManager] Waiting for NetworkGameManager to spawn...");
            
            // Wait for NetworkGameManager to be available
            while (_networkGameManager == null)
            {
                _networkGameManager = FindObjectOfType<NetworkGameManager>();
                if (_networkGameManager == null)
                {
                    // Polls twice a second because the manager is a networked object that may
                    // spawn after this one.
                    yield return new WaitForSeconds(0.5f);
                }
            }
            
            Debug.Log($"[IndividualScoringManager] Found NetworkGameManager: {_networkGameManager.name}");
            
            // Now that we have the NetworkGameManager, start monitoring for players
            StartCoroutine(MonitorForNewPlayers());
            StartCoroutine(MonitorForNewBots());
            
            Debug.Log("[IndividualScoringManager] Initialized and monitoring for players");
        }
        
        /// <summary>
        /// Find NetworkGameManager reference for all instances (server and client)
        /// </summary>
        private IEnumerator FindNetworkGameManagerDelayed()
        {
            // Wait for NetworkGameManager to be available
            while (_networkGameManager == null)
            {
                _networkGameManager = FindObjectOfType<NetworkGameManager>();
                if (_networkGameManager == null)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            
            Debug.Log($"[IndividualScoringManager] Client found NetworkGameManager: {_networkGameManager.name}");
        }
        
        /// <summary>
        /// Monitor for new players joining and automatically register them
        /// </summary>
        private IEnumerator MonitorForNewPlayers()
        {
            // Tracks owner client ids already registered so each human is registered once, while
            // later passes only refresh name and team.
            HashSet<int> registeredPlayerIds = new HashSet<int>();
            
            while (true)
            {
                yield return new WaitForSeconds(1.0f); // Check every second
                
                // Find all player network objects
                NetworkObject[] allPlayers = FindObjectsOfType<NetworkObject>();
                
                foreach (var networkObj in allPlayers)
                {
                    // A negative OwnerId means the object has no owner, so only tagged objects
                    // owned by a connected client count as human players.
                    if (networkObj.CompareTag("Player") && networkObj.OwnerId >= 0)
                    {
                        int playerId = networkObj.OwnerId;
                        
                        // Check if this is a new player we haven't registered
                        if (!registeredPlayerIds.Contains(playerId))
                        {
                            RegisterHumanPlayer(networkObj);
                            registeredPlayerIds.Add(playerId);
                        }
                        else
                        {
                            // Update player info periodically (name, team might change)
                            UpdatePlayerInfo(networkObj);
                        }
                    }
                }
                
                // Clean up disconnected players
                var serverManager = InstanceFinder.ServerManager;
                // Ids whose client is no longer in ServerManager.Clients are forgotten, so a
                // client id that reconnects is registered again.
                var connectedClients = serverManager.Clients;
                
                List<int> playersToRemove = new List<int>();
                foreach (var registeredId in registeredPlayerIds)
                {
                    bool stillConnected = false;
                    foreach (var client in connectedClients.Values)
                    {
                        if (client.ClientId == registeredId)
                        {
                            stillConnected = true;
                            break;
                        }
                    }
                    
                    if (!stillConnected)
                    {
                        playersToRemove.Add(registeredId);
                    }
                }
                
                // Remove disconnected players
                foreach (int playerId in playersToRemove)
                {
                    // Only the local set is pruned here; no unregister call is sent for humans,
                    // unlike bots.
                    registeredPlayerIds.Remove(playerId);
                    Debug.Log($"[IndividualScoringManager] Cleaned up disconnected player: {playerId}");
                }
            }
        }
        
        /// <summary>
        /// Monitor for new AI bots spawning and automatically register them
        /// </summary>
        private IEnumerator MonitorForNewBots()
        {
            HashSet<int> registeredBotIds = new HashSet<int>();
            
            while (true)
            {
                yield return new WaitForSeconds(1.0f); // Check every second
                
                // Find all AI bots in the scene
                AIPlayerIdData[] allBots = FindObjectsOfType<AIPlayerIdData>();
                
                foreach (var botData in allBots)
                {
                    // Bots are keyed by AIPlayerIdData.playerId, so two bots sharing an id would
                    // be registered once.
                    int botId = botData.playerId;
                    
                    // Check if this is a new bot we haven't registered
                    if (!registeredBotIds.Contains(botId))
                    {
                        RegisterAIBot(botData.gameObject);
                        registeredBotIds.Add(botId);
                    }
                    else
                    {
                        // Update bot info periodically (name, team might change)
                        UpdateBotInfo(botData.gameObject);
                    }
                }
                
                // Check for destroyed bots
                HashSet<int> currentBotIds = new HashSet<int>();
                foreach (var botData in allBots)
                {
                    currentBotIds.Add(botData.playerId);
                }
                
                // Find bots that no longer exist
                List<int> botsToRemove = new List<int>();
                foreach (var registeredId in registeredBotIds)
                {
                    if (!currentBotIds.Contains(registeredId))
                    {
                        botsToRemove.Add(registeredId);
                    }
                }
                
                // Remove destroyed bots
                foreach (int botId in botsToRemove)
                {
                    registeredBotIds.Remove(botId);
                    _networkGameManager.UnregisterAIBot(botId);
                    Debug.Log($"[IndividualScoringManager] Cleaned up destroyed bot: {botId}");
                }
            }
        }
        
        /// <summary>
        /// Register a human player with the scoring system
        /// </summary>
        private void RegisterHumanPlayer(NetworkObject playerNetObj)
        {
            int playerId = playerNetObj.OwnerId;
            string playerName = GetPlayerName(playerNetObj.gameObject);
            TeamType playerTeam = GetPlayerTeam(playerNetObj.gameObject);
            
            // Get the NetworkConnection for this player
            if (_networkGameManager != null)
            {
                NetworkConnection connection = playerNetObj.Owner;
                _networkGameManager.RegisterPlayer(connection);
            }
        }
        
        private void RegisterAIBot(GameObject botGameObject)
        {
            var botData = botGameObject.GetComponent<AIPlayerIdData>();
            var playerTeam = botGameObject.GetComponent<Teams.PlayerTeam>();
            
            if (botData != null && _networkGameManager != null)
            {
                string botName = GetAIBotName(botData.playerId);
                TeamType botTeam = playerTeam?.CurrentTeam ?? TeamType.None;
                
                _networkGameManager.RegisterAIBot(botData.playerId, botName, botTeam);
                Debug.Log($"[IndividualScoringManager] Registered AI bot: {botName} (ID: {botData.playerId}, Team: {botTeam})");
            }
        }
        
        /// <summary>
        /// Update player information that might have changed
        /// </summary>
        private void UpdatePlayerInfo(NetworkObject playerNetObj)
        {
            int playerId = playerNetObj.OwnerId;
            string currentPlayerName = GetPlayerName(playerNetObj.gameObject);
            TeamType currentPlayerTeam = GetPlayerTeam(playerNetObj.gameObject);
            
            // Update name if it has changed
            if (!string.IsNullOrEmpty(currentPlayerName) && !currentPlayerName.StartsWith("Player_"))
            {
                _networkGameManager.CmdUpdatePlayerName(playerId, currentPlayerName);
            }
            
            // Update team (it might change during the game)
            _networkGameManager.CmdUpdatePlayerTeam(playerId, currentPlayerTeam);
        }
        
        private void UpdateBotInfo(GameObject botGameObject)
        {
            var botData = botGameObject.GetComponent<AIPlayerIdData>();
            var playerTeam = botGameObject.GetComponent<Teams.PlayerTeam>();
            
            if (botData != null && playerTeam != null)
            {
                // Update bot team if it has changed
                int aiPlayerId = -Mathf.Max(2, botData.playerId);
                _networkGameManager.CmdUpdatePlayerTeam(aiPlayerId, playerTeam.CurrentTeam);
            }
        }
        
        /// <summary>
        /// Get player name from various sources
        /// </summary>
        private string GetPlayerName(GameObject player)
        {
            // Try nameplate first
            var nameplate = player.GetComponentInChildren<PlayerNameplate>();
            // The nameplate is used only after it reports the name as resolved and the name is not
            // the "Unknown Player" fallback.
            if (nameplate != null && nameplate.IsNameResolved())
            {
                string name = nameplate.GetPlayerName();
                if (!string.IsNullOrEmpty(name) && name != "Unknown Player")
                {
                    return name;
                }
            }
            
            // Try player ID
            NetworkObject networkObj = player.GetComponent<NetworkObject>();
            if (networkObj != null)
            {
                // Gives the "Player_<id>" form that UpdatePlayerInfo refuses to push as a real
                // name.
                return $"Player_{networkObj.OwnerId}";
            }
            
            return "Unknown Player";
        }
        
        /// <summary>
        /// Get player team from various sources
        /// </summary>
        private TeamType GetPlayerTeam(GameObject player)
        {
            // Try PlayerTeam component first
            var playerTeamComponent = player.GetComponent<Teams.PlayerTeam>();
            if (playerTeamComponent != null)
            {
                return playerTeamComponent.CurrentTeam;
            }
            
            // Fallback: assign based on game mode
            var networkObj = player.GetComponent<NetworkObject>();
            if (networkObj != null && PersistentGameManager.Instance != null)
            {
                // Passing 0 as the player count means the mode assigns a team without any
                // balancing by player numbers.
                return PersistentGameManager.Instance.CurrentGameMode.GetPlayerTeam(networkObj.OwnerId, 0);
            }
            
            return TeamType.None;
        }
        
        /// <summary>
        /// Get AI bot name from AI spawner system
        /// </summary>
        private string GetAIBotName(int aiPlayerId)
        {
            // Try to get bot name from AI spawner system
            var aiSpawner = FindObjectOfType<AISpawner>();
            if (aiSpawner != null)
            {
                var botData = aiSpawner.FindAIBotByPlayerId(aiPlayerId);
                // Falls back to "Bot_<id>" when no spawner exists or the bot has an empty name.
                if (botData != null && !string.IsNullOrEmpty(botData.botName))
                {
                    return botData.botName;
                }
            }
            
            // Fallback name
            return $"Bot_{aiPlayerId}";
        }
        
        /// <summary>
        /// Debug method to force re-registration of all players
        /// </summary>
        [ContextMenu("Debug: Force Register All Current Players")]
        public void DebugForceRegisterAll()
        {
            // Registration calls into the game manager, so it is only allowed on the server.
            if (!IsServer)
            {
                Debug.LogWarning("[IndividualScoringManager] Debug register can only be called on server");
                return;
            }
            
            Debug.Log("=== FORCE REGISTERING ALL CURRENT PLAYERS ===");
            
            // Find and register all human players
            NetworkObject[] allPlayers = FindObjectsOfType<NetworkObject>();
            foreach (var networkObj in allPlayers)
            {
                if (networkObj.CompareTag("Player") && networkObj.OwnerId >= 0)
                {
                    // Registers again without checking the monitor's sets, so players and bots
                    // already known are registered a second time.
                    RegisterHumanPlayer(networkObj);
                }
            }
            
            // Find and register all AI bots
            AIPlayerIdData[] allBots = FindObjectsOfType<AIPlayerIdData>();
            foreach (var botData in allBots)
            {
                RegisterAIBot(botData.gameObject);
            }
            
            Debug.Log("[IndividualScoringManager] Force registration complete!");
        }
        
        /// <summary>
        /// Debug method to display current player registry
        /// </summary>
        [ContextMenu("Debug: Show Current Registered Players")]
        public void DebugShowRegisteredPlayers()
        {
            if (_networkGameManager != null)
            {
                _networkGameManager.DebugCurrentScores();
            }
            else
            {
                Debug.LogWarning("[IndividualScoringManager] NetworkGameManager not found");
            }
        }
    }
}
