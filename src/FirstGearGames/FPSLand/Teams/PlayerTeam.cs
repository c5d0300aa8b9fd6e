using FirstGearGames.FPSLand.GameModes;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System;
using UnityEngine;

namespace FirstGearGames.FPSLand.Teams
{
    /// <summary>
    /// Manages player team assignment and visual team indication
    /// Handles team coloring and competitive/friendly status
    /// </summary>
    public class PlayerTeam : NetworkBehaviour
    {
        [Header("Team Settings")]
        [SerializeField] private TeamType _currentTeam = TeamType.None;
        
        [Header("Character Visuals")]
        [SerializeField] private SkinnedMeshRenderer _characterRenderer;
        
        [Header("Team Materials")]
        [SerializeField] private Material _redTeamMaterial;
        [SerializeField] private Material _blueTeamMaterial;
        [SerializeField] private Material _defaultMaterial;
        [SerializeField] private int _materialIndex = 1; // Which material index to replace
        
        // Events and SyncVars
        public System.Action<TeamType, TeamType> OnTeamAssigned;
        /// <summary>
        /// Reads the synced value rather than _currentTeam, so callers see the server's assignment
        /// even before OnStartClient has copied it into the inspector field.
        /// </summary>
        public TeamType CurrentTeam => _syncedTeam;
        public bool IsOnTeam => _syncedTeam != TeamType.None;
        
        /// <summary>
        /// Every change, on the server and on each client, runs OnTeamChanged, which is what
        /// recolours the character; writing the field outside the server path skips that sync.
        /// </summary>
        [SyncVar(OnChange = nameof(OnTeamChanged))]
        public TeamType _syncedTeam = TeamType.None;
        
        /// <summary>
        /// Team color for UI and visual indicators
        /// </summary>
        public Color TeamColor => GetTeamColor(_syncedTeam);
        
        /// <summary>
        /// Team name for UI display
        /// </summary>
        public string TeamName => GetTeamName(_syncedTeam);

        public override void OnStartServer()
        {
            // Teams are chosen as soon as the object exists on the server, before any client sees
            // it, so clients first receive an already assigned team.
            AssignTeamBasedOnGameMode();
        }

        public override void OnStartClient()
        {
            // Mirrors the synced value into the serialized field so the inspector shows the team
            // that clients received.
            _currentTeam = _syncedTeam;
        }

        /// <summary>
        /// Server method to assign team based on current game mode
        /// </summary>
        [Server]
        public void AssignTeamBasedOnGameMode()
        {
            if (PersistentGameManager.Instance == null)
            {
                Debug.LogWarning("[PlayerTeam] PersistentGameManager not found, defaulting to no team");
                SetTeam(TeamType.None);
                return;
            }
            
            var currentGameMode = PersistentGameManager.Instance.CurrentGameMode;
            // Owner.ClientId is the key the game mode uses to pick the team, so the same client id
            // keeps getting the same team on reassignment.
            var clientId = Owner.ClientId;
            
            // Count current players for team balancing
            var totalPlayers = FindObjectsOfType<PlayerTeam>().Length;
            
            // totalPlayers counts every PlayerTeam in the scene, bots included, and the count
            // includes this object itself.
            var assignedTeam = currentGameMode.GetPlayerTeam(clientId, totalPlayers);
            SetTeam(assignedTeam);
            
            Debug.Log($"[PlayerTeam] Player {Owner.ClientId} assigned to team {assignedTeam} for game mode {currentGameMode}");
        }
        
        /// <summary>
        /// Server method to manually set player team
        /// </summary>
        [Server]
        public void SetTeam(TeamType newTeam)
        {
            var oldTeam = _syncedTeam;
            // Writing the SyncVar on the server triggers OnTeamChanged and replicates the value;
            // the visuals update from that callback, not from here.
            _syncedTeam = newTeam;
            _currentTeam = newTeam;
            
            Debug.Log($"[PlayerTeam] Player {Owner.ClientId} team changed from {oldTeam} to {newTeam}");
            
            UpdateTeamCounts();
        }

        /// <summary>
        /// Force team reassignment for all players (useful for game restart)
        /// </summary>
        [Server]
        public static void ReassignAllTeams()
        {
            // Each object recomputes its own team from the current game mode, so switching mode
            // before calling this moves everyone to the new mode's teams.
            var allPlayerTeams = FindObjectsOfType<PlayerTeam>();
            foreach (var playerTeam in allPlayerTeams)
            {
                playerTeam.AssignTeamBasedOnGameMode();
            }
            
            Debug.Log($"[PlayerTeam] Reassigned teams for {allPlayerTeams.Length} players");
        }

        /// <summary>
        /// Called when team assignment changes on any client
        /// </summary>
        private void OnTeamChanged(TeamType oldTeam, TeamType newTeam, bool asServer)
        {
            _currentTeam = newTeam;
            // Subscribers receive the old team and the new one, and are notified before the
            // visuals are refreshed.
            OnTeamAssigned?.Invoke(oldTeam, newTeam);
            
            Debug.Log($"[PlayerTeam] Team changed from {oldTeam} to {newTeam} for player {Owner?.ClientId}");
            
            // Update visual indicators using character visuals
            UpdateTeamVisuals();
        }
        
        /// <summary>
        /// Updates visual team indicators using character renderer materials
        /// </summary>
        private void UpdateTeamVisuals()
        {
            // Find character renderer if not assigned
            if (_characterRenderer != null)
            {
                UpdateRendererMaterial(_characterRenderer);
            }
            else
            {
                // Try to find any skinned mesh renderer in children with character-like naming
                var childRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach (var renderer in childRenderers)
                {
                    // Only a child whose name contains "Ch15" is recoloured when no renderer is
                    // assigned; the first match is cached so later changes skip the search.
                    if (renderer.name.Contains("Ch15")) // Character name pattern
                    {
                        UpdateRendererMaterial(renderer);
                        _characterRenderer = renderer; // Cache for future use
                        break;
                    }
                }
            }
            
            // Update any team color indicators (like lights or UI elements)
            var renderers = GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                if (renderer.gameObject.CompareTag("TeamColor"))
                {
                    // Renderer.material makes a per-instance copy, so tinting one player does not
                    // recolour the shared asset.
                    renderer.material.color = TeamColor;
                }
            }
        }
        
        /// <summary>
        /// Updates a specific renderer's material based on team
        /// </summary>
        private void UpdateRendererMaterial(SkinnedMeshRenderer renderer)
        {
            // _materialIndex is zero based, so with the default of 1 the renderer needs at least
            // two material slots.
            if (renderer.materials.Length > _materialIndex)
            {
                // Create a copy of materials array to modify
                var materials = renderer.materials;
                var teamMaterial = GetTeamMaterial(_syncedTeam);
                
                if (teamMaterial != null)
                {
                    materials[_materialIndex] = teamMaterial;
                    renderer.materials = materials;
                    
                    Debug.Log($"[PlayerTeam] Updated material slot {_materialIndex} for {renderer.name} to {_syncedTeam} team");
                }
                else
                {
                    Debug.LogWarning($"[PlayerTeam] No material assigned for team {_syncedTeam}");
                }
            }
            else
            {
                Debug.LogWarning($"[PlayerTeam] Renderer {renderer.name} doesn't have material slot {_materialIndex}");
            }
        }
        
        /// <summary>
        /// Gets the appropriate material for the specified team
        /// </summary>
        private Material GetTeamMaterial(TeamType team)
        {
            switch (team)
            {
                case TeamType.Red: return _redTeamMaterial;
                case TeamType.Blue: return _blueTeamMaterial;
                case TeamType.None: default: return _defaultMaterial;
            }
        }
        
        /// <summary>
        /// Check if this player is an enemy of another team
        /// </summary>
        public bool IsEnemyOf(TeamType otherTeam)
        {
            // Anyone without a team, or facing someone without a team, counts as an enemy, which
            // makes every player in a free-for-all an enemy of all others.
            if (!IsOnTeam || otherTeam == TeamType.None) return true;
            return _syncedTeam != otherTeam;
        }
        
        /// <summary>
        /// Check if this player is an ally of another team
        /// </summary>
        public bool IsAllyOf(TeamType otherTeam)
        {
            return !IsEnemyOf(otherTeam);
        }
        
        /// <summary>
        /// Update team count tracking
        /// </summary>
        private void UpdateTeamCounts()
        {
        }
        
        /// <summary>
        /// Static method to get team color
        /// </summary>
        public static Color GetTeamColor(TeamType team)
        {
            switch (team)
            {
                case TeamType.Red: return UnityEngine.Color.red;
                case TeamType.Blue: return UnityEngine.Color.blue;
                case TeamType.None: default: return UnityEngine.Color.white;
            }
        }
        
        /// <summary>
        /// Static method to get team name
        /// </summary>
        public static string GetTeamName(TeamType team)
        {
            switch (team)
            {
                case TeamType.Red: return "Red Team";
                case TeamType.Blue: return "Blue Team";
                // None is labelled "Free For All" because that mode leaves everyone without a
                // team.
                case TeamType.None: return "Free For All";
                default: return "Unknown";
            }
        }
        
        [ContextMenu("Test Red Team Material")]
        private void TestRedTeamMaterial()
        {
            // Sets the field directly, so this only previews locally and sends no team to other
            // peers.
            _syncedTeam = TeamType.Red;
            UpdateTeamVisuals();
        }
        
        [ContextMenu("Test Blue Team Material")]
        private void TestBlueTeamMaterial()
        {
            _syncedTeam = TeamType.Blue;
            UpdateTeamVisuals();
        }
        
        [ContextMenu("Test Default Material")]
        private void TestDefaultMaterial()
        {
            _syncedTeam = TeamType.None;
            UpdateTeamVisuals();
        }
    }
}
