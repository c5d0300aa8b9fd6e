using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.UI;
using FirstGearGames.FPSLand.Weapons;
using FishNet.Object;
using System;
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FirstGearGames.FPSLand.Characters.Vitals
{
    /// <summary>
    /// Health script compatible with PersistentGameManager team system
    /// </summary>
    public class Health : NetworkBehaviour
    {
        #region Private.
        /// <summary>
        /// Last attacker.
        /// </summary>
        private GameObject _lastAttacker;
        /// <summary>
        /// CareerStats component for tracking player stats across scenes
        /// </summary>
        private PlayerCareerStats _playerCareerStats;
        /// <summary>
        /// The actual damage received by this player last.
        /// </summary>
        private float actualDamageReceived;
        #endregion

        #region Public.
        /// <summary>
        /// Called on observers when their health changes.
        /// </summary>
        public event System.Action<int, int, int> OnHealthChanged;
        /// <summary>
        /// Called on observers when this health reaches 0.
        /// </summary>
        public event System.Action OnDeath;
        /// <summary>
        /// Called on observers when the player has been respawned.
        /// </summary>
        public event System.Action OnRespawned;
        /// <summary>
        /// Called when this health reaches 0, passing the last attacker.
        /// </summary>
        public event System.Action<GameObject> OnDeathWithAttacker;
        /// <summary>
        /// Current health.
        /// </summary>
        public int CurrentHealth { get; private set; }
        /// <summary>
        /// Maximum health this player may reach.
        /// </summary>
        public int MaximumHealth => _baseHealth;
        /// <summary>
        /// The last known attacker for this health.
        /// </summary>
        public GameObject LastAttacker => _lastAttacker;
        #endregion

        #region Serialized.
        /// <summary>
        /// Health to start with.
        /// </summary>
        [Tooltip("Health to start with.")]
        [SerializeField]
        private int _baseHealth = 100;
        /// <summary>
        /// Hitboxes which may damage this script.
        /// </summary>
        public Hitbox[] Hitboxes { get; private set; } = new Hitbox[0];

        [Header("XP Reduction Settings")]
        [Tooltip("XP multiplier for bot kills (0-1). 0.5 = 50% XP for bot kills")]
        [SerializeField, Range(0f, 1f)]
        private float botKillPlayerXPMultiplier = 0.5f; // 50% XP for bot kills
        
        [Tooltip("Weapon XP multiplier for bot kills (0-1). 0.75 = 75% weapon XP for bot kills")]
        [SerializeField, Range(0f, 1f)]
        private float botKillWeaponXPMultiplier = 0.75f; // 75% weapon XP for bot kills

        [Tooltip("Headshot detection threshold. Multiplier >= this value = headshot")]
        [SerializeField]
        private float headshotMultiplierThreshold = 2.5f;

        // Tracks if last hit was headshot
        private float lastHitMultiplier = 1f;
        #endregion

        /// <summary>
        /// Notifies the local hitmarker feedback when the owning attacker lands a hit.
        /// </summary>
        private void NotifyAttackerOfHit(int damage, bool wasKill)
        {
            if (_lastAttacker == null)
                return;

            var attackerNetworkObject = _lastAttacker.GetComponent<FishNet.Object.NetworkObject>();
            // Only the peer owning the attacker shows the hitmarker, so it appears only on the
            // shooter's screen.
            if (attackerNetworkObject != null && attackerNetworkObject.IsOwner)
            {
                var hitmarkerFeedback = FindObjectOfType<HitmarkerXPFeedback>();
                if (hitmarkerFeedback != null)
                {
                    hitmarkerFeedback.OnDamageDealt(damage, wasKill);
                    UnityEngine.Debug.Log($"[Health] Notified attacker of hit - Damage: {damage}, Kill: {wasKill}");
                }
            }
        }

        /// <summary>
        /// Assign hitboxes to this script.
        /// </summary>
        private void SetHitboxes()
        {
            Hitboxes = GetComponentsInChildren<Hitbox>();
            for (int i = 0; i < Hitboxes.Length; i++)
            {
                // Subscribed once at Awake; hitboxes added under this object later are never wired
                // up.
                Hitboxes[i].OnHit += Health_OnHit;
                Hitboxes[i].SetTopmostParent(this.transform);
            }
        }

        /// <summary>
        /// Called when hitbox receives collisions.
        /// </summary>
        private void Health_OnHit(Hitbox hitbox, int damage)
        {
            // Debug logging
            UnityEngine.Debug.Log($"[Health] OnHit called - Hitbox: {hitbox.name}, Damage: {damage}, Multiplier: {hitbox.Multiplier}, LastAttacker: {(hitbox.LastAttacker != null ? hitbox.LastAttacker.name : "NULL")}");

            // Check for friendly fire BEFORE keeping the attacker or applying damage
            if (hitbox.LastAttacker != null && !IsFriendlyFireAllowed(hitbox.LastAttacker, gameObject))
            {
                UnityEngine.Debug.Log($"[Health] BLOCKED FRIENDLY FIRE - {hitbox.LastAttacker.name} tried to damage teammate {gameObject.name}");
                return; // Block the damage completely
            }

            // Overwritten on every hit, so a kill is credited to whoever landed the final hit, not
            // to whoever did the most damage.
            _lastAttacker = hitbox.LastAttacker;

            // Store multiplier for headshot detection
            lastHitMultiplier = hitbox.Multiplier;

            // Track hit time for headshot detection
            lastHitTime = Time.time;
            
            UnityEngine.Debug.Log($"[Health] Set _lastAttacker to: {(_lastAttacker != null ? _lastAttacker.name : "NULL")}");
            
            RemoveHealth(damage, hitbox.Multiplier);
        }

        /// <summary>
        /// Sets health for everyone.
        /// </summary>
        public void RestoreHealth()
        {
            int prevHealth = CurrentHealth;
            CurrentHealth = MaximumHealth;
            OnHealthChanged?.Invoke(prevHealth, CurrentHealth, MaximumHealth);

            /* If server then send rpc so all
             * client observers are updated. */
            if (IsServer)
                ObserversRestoreHealth();
        }

        /// <summary>
        /// Gets the score ID for a player (uses PersistentGameManager ID system)
        /// </summary>
        private int GetPlayerScoreId(GameObject player)
        {
            if (player == null) return -1;
            
            // For network players, use the connection Owner ID
            var networkObject = player.GetComponentInParent<FishNet.Object.NetworkObject>();
            // Owner ids of 0 or higher mark human connections; an unowned object has a negative
            // OwnerId and falls through to the AI checks.
            if (networkObject != null && networkObject.OwnerId >= 0)
            {
                return networkObject.OwnerId; // Network players get their connection ID (0 or positive)
            }
            
            // For AI bots, get AI ID from AIPlayerIdData and make it negative for scoring system
            var aiPlayerData = player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
            if (aiPlayerData != null)
            {
                // Bots map to -2 or lower so they never collide with -1 (unknown) or human ids; AI
                // ids 0, 1 and 2 all map to -2.
                return -Mathf.Max(2, aiPlayerData.playerId); // AI players get negative IDs starting at -2
            }
            
            // Check if it's a SimpleNavMeshBot but no AIPlayerIdData (fallback)
            var navMeshBot = player.GetComponentInParent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>();
            if (navMeshBot != null)
            {
                // Bots without AIPlayerIdData share this single id, so their scores cannot be told
                // apart.
                return -999; // Default AI ID
            }
            
            // Fallback for unknown players
            UnityEngine.Debug.LogWarning($"[Health] Could not determine score ID for {player.name}");
            return -1;
        }

        /// <summary>
        /// Gets the display name for a player (uses PersistentGameManager name system)
        /// </summary>
        private string GetPlayerScoreName(GameObject player)
        {
            if (player == null) return "Unknown";
            
            // Try to get name from PlayerNameplate first (preferred for human players)
            var nameplate = player.GetComponentInParent<FirstGearGames.FPSLand.UI.PlayerNameplate>();
            if (nameplate != null)
            {
                if (nameplate.IsNameResolved())
                {
                    string playerName = nameplate.GetPlayerName();
                    // "Unknown Player" is treated as unresolved so the lookup falls back to the
                    // bot or owner-based names.
                    if (!string.IsNullOrEmpty(playerName) && playerName != "Unknown Player")
                    {
                        return playerName;
                    }
                }
            }
            
            // Fallback to AI bot config names for AI players
            var aiPlayerData = player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
            if (aiPlayerData != null)
            {
                // Try to get name from AI spawner config
                var spawner = FindObjectOfType<FirstGearGames.FPSLand.AI.AISpawner>();
                if (spawner != null)
                {
                    var botData = spawner.FindAIBotByPlayerId(aiPlayerData.playerId);
                    if (botData != null && !string.IsNullOrEmpty(botData.botName))
                    {
                        return botData.botName;
                    }
                }
                return $"Bot_{aiPlayerData.playerId}"; // Fallback AI name
            }
            
            // Fallback to a name built from the owner ID
            var networkObject = player.GetComponentInParent<FishNet.Object.NetworkObject>();
            if (networkObject != null)
            {
                return $"Player_{networkObject.OwnerId}";
            }
            
            return "Unknown Player";
        }

        /// <summary>
        /// Reports player kill to the appropriate scoring system based on game mode
        /// </summary>
        private void ReportKillToScoringSystem()
        {
            if (!IsServer) return;

            // Get the current game mode from NetworkGameManager
            var networkGameManager = FindObjectOfType<FirstGearGames.FPSLand.GameModes.NetworkGameManager>();
            if (networkGameManager == null)
            {
                UnityEngine.Debug.LogWarning("[Health] NetworkGameManager not found for individual scoring - may not be spawned yet");
                
                // Delay retry to handle spawning order issues
                StartCoroutine(RetryReportKillToScoringSystem(WasLastHitHeadshot()));
                return;
            }
            
            ProcessKillReport(networkGameManager, WasLastHitHeadshot());
        }
        
        /// <summary>
        /// Retry reporting kill after delay for spawning order issues
        /// </summary>
        private System.Collections.IEnumerator RetryReportKillToScoringSystem(bool wasHeadshot)
        {
            // Only one retry is made; if the manager is still missing after 0.5 s the kill is
            // dropped and only logged.
            yield return new WaitForSeconds(0.5f); // Wait for NetworkGameManager to spawn
            
            var networkGameManager = FindObjectOfType<FirstGearGames.FPSLand.GameModes.NetworkGameManager>();
            if (networkGameManager != null)
            {
                UnityEngine.Debug.Log("[Health] NetworkGameManager found on retry - reporting kill");
                ProcessKillReport(networkGameManager, wasHeadshot);
            }
            else
            {
                UnityEngine.Debug.LogError("[Health] NetworkGameManager still not found after retry - kill not reported to individual scoring");
            }
        }
        
        /// <summary>
        /// Process the actual kill report to NetworkGameManager
        /// </summary>
        private void ProcessKillReport(FirstGearGames.FPSLand.GameModes.NetworkGameManager networkGameManager, bool wasHeadshot)
        
        {
            // Reads _lastAttacker when the report runs, so a delayed retry uses whatever attacker
            // is current after the wait.
            if (_lastAttacker != null)
            {
                // We have an attacker - use detailed stats tracking!
                int killerId = GetPlayerScoreId(_lastAttacker);
                string killerName = GetPlayerScoreName(_lastAttacker);
                int victimId = GetPlayerScoreId(gameObject);
                string victimName = GetPlayerScoreName(gameObject);
                
                // Get weapon used
                var weaponUsed = GetAttackerWeapon(_lastAttacker);
                float damageReceived = actualDamageReceived;
                
                UnityEngine.Debug.Log($"[Health] Reporting kill to scoring system:");
                UnityEngine.Debug.Log($"  Killer: {killerName} (ID: {killerId})");
                UnityEngine.Debug.Log($"  Victim: {victimName} (ID: {victimId})");
                UnityEngine.Debug.Log($"  Weapon: {weaponUsed}, Headshot: {wasHeadshot}, Damage: {damageReceived}");
                
                networkGameManager.CmdPlayerKilledDetailed(
                    killerId,
                    victimId,
                    (int)weaponUsed,
                    wasHeadshot,
                    damageReceived);
            }
            else
            {
                // No attacker = environmental death
                int victimId = GetPlayerScoreId(gameObject);
                // Unknown victims (-1) are not reported as environmental deaths.
                if (victimId != -1)
                {
                    UnityEngine.Debug.Log($"[Health] Reporting environmental death for player ID: {victimId}");
                    networkGameManager.CmdPlayerEnvironmentalDeath(victimId);
                }
            }
        }

        /// <summary>
        /// Called on the server when a player has respawned; this is used to reset statistics.
        /// </summary>
        public void Respawned()
        {
            // A new life starts with no attacker, so a later death with no one shooting (a kill
            // zone) is environmental rather than credited to whoever hit the previous life.
            _lastAttacker = null;
            OnRespawned?.Invoke();

            if (IsServer)
                ObserversRespawned();
        }

        /// <summary>
        /// Removes health.
        /// </summary>
        public void RemoveHealth(int value, float multiplier, GameObject attacker)
        {
            // Check friendly fire FIRST, before any processing
            if (attacker != null && !IsFriendlyFireAllowed(attacker, gameObject))
            {
                UnityEngine.Debug.Log($"[Health] BLOCKED FRIENDLY FIRE - {attacker.name} tried to damage teammate {gameObject.name}");
                return; // Block before any processing
            }
            
            _lastAttacker = attacker;
            lastHitMultiplier = multiplier;
            lastHitTime = UnityEngine.Time.time;
            
            RemoveHealth(value, multiplier);
        }
        public void RemoveHealth(int value, GameObject attacker)
        {
            // Check friendly fire FIRST, before any processing
            if (attacker != null && !IsFriendlyFireAllowed(attacker, gameObject))
            {
                UnityEngine.Debug.Log($"[Health] BLOCKED FRIENDLY FIRE - {attacker.name} tried to damage teammate {gameObject.name}");
                return; // Block before any processing
            }
            
            _lastAttacker = attacker;
            // Non-multiplied damage is recorded as 1x so it can never count as a headshot.
            lastHitMultiplier = 1f; // Default for non-multiplier damage
            lastHitTime = UnityEngine.Time.time;
            
            // Through the multiplier overload at 1x, so actualDamageReceived records this hit.
            RemoveHealth(value, 1f);
        }

        /// <summary>
        /// Check if friendly fire is allowed between attacker and victim using current game mode
        /// </summary>
        private bool IsFriendlyFireAllowed(GameObject attacker, GameObject victim)
        {
            TeamType attackerTeam = GetPlayerTeamTypeEnhanced(attacker);
            TeamType victimTeam = GetPlayerTeamTypeEnhanced(victim);
            
            UnityEngine.Debug.Log($"[Health] Friendly fire check - Attacker: {attacker.name} (Team: {attackerTeam}), Victim: {victim.name} (Team: {victimTeam})");
            
            // If attacker and victim are on different teams, damage is always allowed (enemy damage)
            if (attackerTeam != victimTeam)
            {
                UnityEngine.Debug.Log($"[Health] Different teams - damage allowed");
                return true; // Different teams = enemy damage = always allowed
            }
            
            // Same team damage - check friendly fire setting from current game mode
            if (attackerTeam == victimTeam && attackerTeam != TeamType.None)
            {
                // Get the current game mode's friendly fire setting from GameModeSettings
                bool friendlyFire = false;
                
                // Any missing manager or mode settings resolves to no friendly fire except in
                // FreeForAll, so same-team damage is blocked by default.
                if (PersistentGameManager.Instance != null)
                {
                    var currentModeSettings = PersistentGameManager.Instance.CurrentModeSettings;
                    if (currentModeSettings != null)
                    {
                        // Use the actual setting from the game mode configuration
                        friendlyFire = currentModeSettings.friendlyFire;
                        UnityEngine.Debug.Log($"[Health] Using game config friendly fire setting: {friendlyFire} for mode {currentModeSettings.gameMode}");
                    }
                    else
                    {
                        // Fallback: use hardcoded values based on current game mode
                        var gameMode = PersistentGameManager.Instance.CurrentGameMode;
                        
                        switch (gameMode)
                        {
                            case GameModeType.FreeForAll:
                                friendlyFire = true;  // FFA = everyone damages everyone
                                break;
                            case GameModeType.TeamDeathMatch:
                            case GameModeType.Domination:
                            case GameModeType.CaptureTheFlag:
                                friendlyFire = false; // Team modes = no friendly fire
                                break;
                            default:
                                friendlyFire = false; // Safe default for team modes
                                break;
                        }
                        
                        UnityEngine.Debug.LogWarning($"[Health] No mode settings found, using fallback friendly fire: {friendlyFire} for {gameMode}");
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[Health] Could not get PersistentGameManager, defaulting friendly fire to FALSE");
                    friendlyFire = false;
                }
                
                UnityEngine.Debug.Log($"[Health] Same team ({attackerTeam}) - Friendly fire allowed: {friendlyFire}");
                return friendlyFire;
            }
            
            // Both players have no team (FFA mode) = always allow damage
            UnityEngine.Debug.Log($"[Health] FFA or unknown teams - damage allowed");
            return true;
        }

        /// <summary>
        /// Removes health taking the damage multiplier into account.
        /// </summary>
        public void RemoveHealth(int value, float multiplier)
        {
            // Ceiling rounding means any nonzero fractional hit costs at least one point, e.g. 33
            // damage x 2.5 = 82.5 becomes 83, and 1 x 0.1 becomes 1.
            int adjustedValue = Mathf.CeilToInt((value * multiplier));
            
            // Store the actual damage received for stats tracking
            actualDamageReceived = adjustedValue;

            RemoveHealth(adjustedValue);
        }

        /// <summary>
        /// Removes health.
        /// </summary>
        public void RemoveHealth(int value)
        {
            int prevHealth = CurrentHealth;
            // No clamp is applied, so health can go below zero (e.g. 20 - 83 = -63); death checks
            // use <= 0 rather than == 0.
            CurrentHealth -= value;

            // Captured before the events below so hitmarkers and AI reactions see whether this
            // particular hit was lethal.
            bool killedTarget = CurrentHealth <= 0;

            // Track attacker stats
            if (_lastAttacker != null)
            {
                var attackerStats = _lastAttacker.GetComponentInParent<FirstGearGames.FPSLand.Characters.Stats.PlayerCareerStats>();
                if (attackerStats != null)
                {
                    // Track damage dealt to weapons
                    var weaponUsed = GetAttackerWeapon(_lastAttacker);
                    attackerStats.RecordWeaponHit(weaponUsed, value); // Track actual damage dealt
                }
            }

            OnHealthChanged?.Invoke(prevHealth, CurrentHealth, MaximumHealth);

            // Local hitmarker support
            NotifyAttackerOfHit(value, killedTarget);
            
            // AI REACTION: If this is an AI bot that survived the hit, notify it of being shot
            if (_lastAttacker != null && !killedTarget)
            {
                var aiBot = GetComponent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>();
                if (aiBot != null)
                {
                    aiBot.OnShotAt(_lastAttacker);
                }
            }

            // -1 means no attacker; human owners are 0 or higher and AI ids are -2 or lower,
            // matching what ObserversRemoveHealth decodes.
            int attackerId = -1;
            GameObject attacker = _lastAttacker;


            if (attacker != null)
            {
                // Try to get human player ID first
                FishNet.Object.NetworkObject attackerNetworkObject = attacker.GetComponent<FishNet.Object.NetworkObject>();
                if (attackerNetworkObject != null && attackerNetworkObject.OwnerId >= 0)
                {
                    attackerId = attackerNetworkObject.OwnerId;
                }
                else
                {
                    // Try to get AI player ID, try AIPlayerIdData first, then fallback to bot detection
                    var aiPlayerData = attacker.GetComponent<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
                    if (aiPlayerData != null)
                    {
                        // AI ids are shifted by 2 before negating, so the encoded value is never
                        // -1 (no attacker) or 0 (a human owner id) and each bot keeps its own.
                        attackerId = -(aiPlayerData.playerId + 2); // Negative ID for AI bots (must be <= -2)
                    }
                    else if (attacker.GetComponent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>() != null)
                    {
                        attackerId = -999; // Default AI ID (must be <= -2)
                    }
                }
            }

            // Check if dead; only the hit that takes health to zero or below counts, so a
            // further hit on the dead before respawning does not report the death again.
            if (prevHealth > 0 && CurrentHealth <= 0)
            {
                HealthDepleted();
            }

            /* If server then send rpc so all
             * client observers are updated. */
            if (IsServer)
                ObserversRemoveHealth(value, prevHealth, attackerId);
        }

        /// <summary>
        /// Set bot XP reduction values (called from AI spawner or config)
        /// </summary>
        public void SetBotXPReduction(float playerXPMultiplier, float weaponXPMultiplier)
        {
            // Clamped to 0..1 to match the inspector Range, so bot kills can never give more XP
            // than a human kill.
            botKillPlayerXPMultiplier = Mathf.Clamp01(playerXPMultiplier);
            botKillWeaponXPMultiplier = Mathf.Clamp01(weaponXPMultiplier);
            UnityEngine.Debug.Log($"[Health] Bot XP reduction set - Player: {botKillPlayerXPMultiplier:P0}, Weapon: {botKillWeaponXPMultiplier:P0}");
        }

        /// <summary>
        /// Get current bot XP reduction values
        /// </summary>
        public (float player, float weapon) GetBotXPReduction()
        {
            return (botKillPlayerXPMultiplier, botKillWeaponXPMultiplier);
        }

        /// <summary>
        /// Debug method to test bot vs human kill detection
        /// </summary>
        [ContextMenu("Debug: Test Bot Kill Stats")]
        public void DebugTestBotKillStats()
        {
            UnityEngine.Debug.Log($"=== BOT XP REDUCTION SETTINGS ===");
            UnityEngine.Debug.Log($"Player XP Multiplier: {botKillPlayerXPMultiplier:P0}");
            UnityEngine.Debug.Log($"Weapon XP Multiplier: {botKillWeaponXPMultiplier:P0}");
            UnityEngine.Debug.Log($"Headshot Threshold: {headshotMultiplierThreshold}x");
            
            if (_lastAttacker != null)
            {
                bool isAttackerBot = IsPlayerBot(_lastAttacker);
                bool isVictimBot = IsPlayerBot(gameObject);
                UnityEngine.Debug.Log($"Last Attacker: {_lastAttacker.name} (Bot: {isAttackerBot})");
                UnityEngine.Debug.Log($"This Player: {gameObject.name} (Bot: {isVictimBot})");
            }
        }

        /// <summary>
        /// Health has reached zero with enhanced stats tracking
        /// </summary>
        public void HealthDepleted()
        {
            UnityEngine.Debug.Log($"[Health] HealthDepleted called - IsServer: {IsServer}, LastAttacker: {(_lastAttacker != null ? _lastAttacker.name : "NULL")}");

            // Save the attacker before notifying death listeners
            GameObject deathAttacker = _lastAttacker;

            // OnDeathWithAttacker fires before OnDeath, so attacker-aware listeners see the kill
            // before plain death listeners run.
            if (OnDeathWithAttacker != null)
            {
                OnDeathWithAttacker(deathAttacker);
            }

            //Now allow invoking other events Ondeath
            OnDeath?.Invoke();

            // Report to PersistentGameManager scoring system
            ReportKillToScoringSystem();

            // Process enhanced kill recording for attacker
            if (_lastAttacker != null)
            {
                UnityEngine.Debug.Log($"[Health] Processing kill with enhanced stats tracking - IsServer: {IsServer}");



                bool killerIsBot = IsPlayerBot(_lastAttacker);
                bool victimIsBot = IsPlayerBot(gameObject);
                var weaponUsed = GetAttackerWeapon(_lastAttacker);
                bool wasHeadshot = WasLastHitHeadshot();


                // Record kill for attacker
                var attackerStats = _lastAttacker.GetComponentInParent<PlayerStats>();
                // Reduce XP when the victim is a bot
                if (attackerStats != null)
                {
                    int baseXP = GetXPReward();
                    // Bot victims scale XP down, e.g. base 50 x 0.5 = 25; RoundToInt uses banker's
                    // rounding, so 75 x 0.5 = 37.5 gives 38 and 65 x 0.5 = 32.5 gives 32.
                    int finalXP = victimIsBot ? Mathf.RoundToInt(baseXP * botKillPlayerXPMultiplier) : baseXP;

                    // XP and weapon XP are awarded only on the server, while career kill and death
                    // stats below record on every peer that runs this method.
                    if (IsServer)
                    {
                        attackerStats.GainXP(finalXP);
                        UnityEngine.Debug.Log($"[Health] {_lastAttacker.name} awarded {finalXP} XP for kill");
                    }
                }
  

                // Award weapon XP, reduced when the victim is a bot
                var weaponHandler = _lastAttacker.GetComponentInParent<WeaponHandler>();
                if (weaponHandler != null && IsServer)
                {
                    if (victimIsBot)
                    {
                        weaponHandler.OnWeaponKillWithMultiplier(botKillWeaponXPMultiplier);
                    }
                    else
                    {
                        weaponHandler.OnWeaponKill();
                    }
                }

                var attackerCareerStats = _lastAttacker.GetComponentInParent<PlayerCareerStats>();
                if (attackerCareerStats != null)
                {
                    attackerCareerStats.RecordKill(weaponUsed, wasHeadshot, victimIsBot, actualDamageReceived);
                }

                // Record death for victim with damage taken (this player)
                if (_playerCareerStats == null)
                    _playerCareerStats = GetComponent<PlayerCareerStats>();
                
                if (_playerCareerStats != null)
                {
                    _playerCareerStats.RecordDeath(killerIsBot, actualDamageReceived);
                }

                // Team scoring
                if (IsServer)
                {
                    TeamType killerTeam = GetPlayerTeamTypeEnhanced(_lastAttacker);
                    TeamType victimTeam = GetPlayerTeamTypeEnhanced(gameObject);

                    UnityEngine.Debug.Log($"[Health] Team scoring - Killer: {killerTeam}, Victim: {victimTeam}");
                    
                    if (PersistentGameManager.Instance != null)
                    {
                        int scoreGain = GameModeExtensions.GetKillScore(
                            PersistentGameManager.Instance.CurrentGameMode, 
                            killerTeam, 
                            victimTeam);
                        
                        // Server player kill report if available
                        var networkGameManager = FindObjectOfType<FirstGearGames.FPSLand.GameModes.NetworkGameManager>();
                        // When the network game manager exists it scores the kill from the detailed
                        // report (ProcessKillReport), and the local AddTeamScore is used only as a
                        // fallback without it.
                        if (networkGameManager == null && scoreGain > 0)
                        {
                            PersistentGameManager.Instance.AddTeamScore(killerTeam, scoreGain);
                        }
                    }
                }
            }
            else
            {
                // Environmental death - just record death
                if (_playerCareerStats == null)
                    _playerCareerStats = GetComponent<PlayerCareerStats>();
                
                if (_playerCareerStats != null)
                {
                    _playerCareerStats.RecordDeath(false, 0); // No damage info available
                }
            }
        }

        // Stats tracking variables
        private float lastHitTime;

        /// <summary>
        /// Report damage dealt to attacker for stats tracking
        /// </summary>
        private void ReportDamageToScoringSystem(GameObject attacker, float damage)
        {
            if (!IsServer || attacker == null) return;
            
            var networkGameManager = FindObjectOfType<FirstGearGames.FPSLand.GameModes.NetworkGameManager>();
            if (networkGameManager != null)
            {
                int attackerId = GetPlayerScoreId(attacker);
                if (attackerId != -1)
                {
                    networkGameManager.CmdPlayerDamageDealt(attackerId, damage);
                }
            }
        }
        
        /// <summary>
        /// Check if player is an AI bot using multiple detection methods
        /// </summary>
        private bool IsPlayerBot(GameObject player)
        {
            if (player == null) return false;
            
            // Method 1: AIPlayerIdData component (preferred source)
            var aiPlayerData = player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
            if (aiPlayerData != null)
            {
                UnityEngine.Debug.Log($"[Health] {player.name} identified as bot via AIPlayerIdData");
                return true;
            }
            
            // Method 2: SimpleNavMeshBot component
            var navMeshBot = player.GetComponentInParent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>();
            if (navMeshBot != null)
            {
                UnityEngine.Debug.Log($"[Health] {player.name} identified as bot via SimpleNavMeshBot");
                return true;
            }
            
            // Method 3: Negative Owner ID fallback
            var networkObject = player.GetComponentInParent<FishNet.Object.NetworkObject>();
            if (networkObject != null && networkObject.OwnerId < 0)
            {
                UnityEngine.Debug.Log($"[Health] {player.name} identified as bot via negative Owner ID: {networkObject.OwnerId}");
                return true;
            }
            
            return false;
        }


        /// <summary>
        /// Get the weapon used by attacker
        /// </summary>
        private WeaponNames GetAttackerWeapon(GameObject attacker)
        {
            if (attacker == null) return WeaponNames.Unset;
            
            var weaponHandler = attacker.GetComponentInParent<WeaponHandler>();
            if (weaponHandler?.Weapon != null)
            {
                return weaponHandler.Weapon.WeaponName;
            }
            
            return WeaponNames.Unset;
        }

        /// <summary>
        /// Check if last hit was a headshot (high multiplier)
        /// </summary>
        private bool WasLastHitHeadshot()
        {
            // Headshot = multiplier at or above threshold AND hit was recent (within 0.1 seconds)
            bool wasRecentHit = (Time.time - lastHitTime) < 0.1f;
            bool hasHighMultiplier = lastHitMultiplier >= headshotMultiplierThreshold;
            
            return wasRecentHit && hasHighMultiplier;
        }

        /// <summary>
        /// Get the actual damage received by this player (for headshots this includes multiplier).
        /// </summary>
        private float GetLastDamageReceived()
        {
            return actualDamageReceived;
        }

        /// <summary>
        /// Get player team using the enhanced team system from PlayerTeam component and the game mode
        /// </summary>
        private TeamType GetPlayerTeamTypeEnhanced(GameObject player)
        {
            UnityEngine.Debug.Log($"[Health] GetPlayerTeamTypeEnhanced for player: {player.name}");
            
            // Priority 1: Get team directly from PlayerTeam component
            var playerTeam = player.GetComponentInParent<PlayerTeam>();
            if (playerTeam != null)
            {
                // Read live, so a team change applies to the very next hit check.
                TeamType teamType = playerTeam.CurrentTeam;
                UnityEngine.Debug.Log($"[Health] Got team directly from PlayerTeam component: {teamType}");
                return teamType;
            }
            
            // Priority 2: Get player ID from AIPlayerIdData and use the game mode to assign team
            var aiPlayerData = player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
            if (aiPlayerData != null)
            {
                UnityEngine.Debug.Log($"[Health] Found AI player data - AI Player ID: {aiPlayerData.playerId}");
                
                if (PersistentGameManager.Instance != null)
                {
                    TeamType teamType = PersistentGameManager.Instance.CurrentGameMode.GetPlayerTeam(aiPlayerData.playerId, FindObjectsOfType<PlayerTeam>().Length);
                    UnityEngine.Debug.Log($"[Health] AI Player {aiPlayerData.playerId} assigned to team {teamType}");
                    return teamType;
                }
            }
            
            // Priority 3: Handle bots with SimpleNavMeshBot component
            var navMeshBot = player.GetComponentInParent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>();
            if (navMeshBot != null)
            {
                UnityEngine.Debug.Log($"[Health] Found SimpleNavMeshBot, this is an AI bot");
                
                // Try to get PlayerTeam component from the bot
                var botTeam = navMeshBot.GetComponent<PlayerTeam>();
                if (botTeam != null)
                {
                    UnityEngine.Debug.Log($"[Health] Bot team from PlayerTeam: {botTeam.CurrentTeam}");
                    return botTeam.CurrentTeam;
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[Health] AI bot {player.name} has no PlayerTeam component!");
                }
            }
            
            // Priority 4: Get player ID from NetworkObject and use the game mode for network players
            var networkObject = player.GetComponentInParent<NetworkObject>();
            if (networkObject != null)
            {
                UnityEngine.Debug.Log($"[Health] NetworkObject found - Owner ID: {networkObject.OwnerId}");
                
                // Negative owner ids are never passed to the team lookup; those objects fall
                // through to None.
                if (networkObject.OwnerId >= 0)
                 {
                     if (PersistentGameManager.Instance != null)
                     {
                         TeamType teamType = PersistentGameManager.Instance.CurrentGameMode.GetPlayerTeam(networkObject.OwnerId, FindObjectsOfType<PlayerTeam>().Length);
                         UnityEngine.Debug.Log($"[Health] Network Player {networkObject.OwnerId} assigned to team {teamType}");
                         return teamType;
                     }
                 }
                else
                {
                    UnityEngine.Debug.Log($"[Health] NetworkObject has invalid owner ID: {networkObject.OwnerId} (probably AI bot)");
                }
            }
            
            // Priority 5: Enhanced fallback - log all available debug info and return None
            UnityEngine.Debug.LogWarning($"[Health] Could not determine team for {player.name} using any method, defaulting to None");
            UnityEngine.Debug.LogWarning($"[Health] Debug info for {player.name}:");
            UnityEngine.Debug.LogWarning($"  - PlayerTeam component: {player.GetComponentInParent<PlayerTeam>() != null}");
            UnityEngine.Debug.LogWarning($"  - AIPlayerIdData component: {player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>() != null}");
            UnityEngine.Debug.LogWarning($"  - NetworkObject component: {player.GetComponentInParent<NetworkObject>() != null}");
            UnityEngine.Debug.LogWarning($"  - SimpleNavMeshBot component: {player.GetComponentInParent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>() != null}");
            
            return TeamType.None;
        }

        /// <summary>
        /// Get player team using PersistentGameManager and the game mode's team system (legacy method)
        /// </summary>
        private TeamType GetPlayerTeamType(GameObject player)
        {
            UnityEngine.Debug.Log($"[Health] Getting team for player: {player.name}");

            // Priority 1: Get team directly from PlayerTeam component (most reliable)
            var playerTeam = player.GetComponentInParent<PlayerTeam>();
            if (playerTeam != null)
            {
                TeamType teamType = playerTeam.CurrentTeam;
                UnityEngine.Debug.Log($"[Health] Got team directly from PlayerTeam component: {teamType}");
                return teamType;
            }

            // Priority 2: Get player ID from AIPlayerIdData and use the game mode to assign team
            var aiPlayerData = player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
            if (aiPlayerData != null)
            {
                UnityEngine.Debug.Log($"[Health] Found AI player data - AI Player ID: {aiPlayerData.playerId}");

                if (PersistentGameManager.Instance != null)
                {
                    TeamType teamType = PersistentGameManager.Instance.CurrentGameMode.GetPlayerTeam(aiPlayerData.playerId, FindObjectsOfType<PlayerTeam>().Length);
                    UnityEngine.Debug.Log($"[Health] AI Player {aiPlayerData.playerId} assigned to team {teamType}");
                    return teamType;
                }
            }

            // Priority 3: Get player ID from NetworkObject and use the game mode for network players
            var networkObject = player.GetComponentInParent<NetworkObject>();
            if (networkObject != null)
            {
                UnityEngine.Debug.Log($"[Health] NetworkObject found - Owner ID: {networkObject.OwnerId}");

                if (PersistentGameManager.Instance != null)
                {
                    TeamType teamType = PersistentGameManager.Instance.CurrentGameMode.GetPlayerTeam(networkObject.OwnerId, FindObjectsOfType<PlayerTeam>().Length);
                    UnityEngine.Debug.Log($"[Health] Network Player {networkObject.OwnerId} assigned to team {teamType}");
                    return teamType;
                }
            }

            // Priority 4: Handle bots with SimpleNavMeshBot component
            var navMeshBot = player.GetComponentInParent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>();
            if (navMeshBot != null)
            {
                UnityEngine.Debug.Log($"[Health] Found SimpleNavMeshBot, checking PlayerTeam on bot");

                // Try to get PlayerTeam component from the bot
                var botTeam = navMeshBot.GetComponent<PlayerTeam>();
                if (botTeam != null)
                {
                    UnityEngine.Debug.Log($"[Health] Bot team from PlayerTeam: {botTeam.CurrentTeam}");
                    return botTeam.CurrentTeam;
                }
            }

            // Priority 5: Fallback - log the issue and return None
            UnityEngine.Debug.LogWarning($"[Health] Could not determine team for {player.name} using any method, defaulting to None");
            UnityEngine.Debug.LogWarning($"[Health] Debug info for {player.name}:");
            UnityEngine.Debug.LogWarning($"  - PlayerTeam component: {player.GetComponentInParent<PlayerTeam>() != null}");
            UnityEngine.Debug.LogWarning($"  - AIPlayerIdData component: {player.GetComponentInParent<FirstGearGames.FPSLand.AI.AIPlayerIdData>() != null}");
            UnityEngine.Debug.LogWarning($"  - NetworkObject component: {player.GetComponentInParent<NetworkObject>() != null}");
            UnityEngine.Debug.LogWarning($"  - SimpleNavMeshBot component: {player.GetComponentInParent<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>() != null}");

            return TeamType.None;
        }

        /// <summary>
        /// Get XP reward based on current game mode (legacy method).
        /// </summary>
        private int GetXPReward()
        {
            // Base XP reward varies by game mode
            int baseXP = 50; // Default for TDM
            
            if (PersistentGameManager.Instance != null)
            {
                switch (PersistentGameManager.Instance.CurrentGameMode)
                {
                    case GameModeType.FreeForAll:
                        baseXP = 75; // Higher XP for individual kills
                        break;
                    case GameModeType.TeamDeathMatch:
                        baseXP = 50; // Standard team kill
                        break;
                    case GameModeType.Domination:
                        baseXP = 60; // Domination rewards
                        break;
                    case GameModeType.CaptureTheFlag:
                        baseXP = 65; // CTF rewards
                        break;
                }
            }
            
            return baseXP;
        }
        #region Awake.
        public override void Awake()
        {
            base.Awake();
            //Set hitboxes and initialize health.
            SetHitboxes();
            // Health is set locally on every peer at spawn, not synced, so it starts equal only as
            // long as MaximumHealth matches on each peer.
            CurrentHealth = MaximumHealth;
        }
        #endregion

        #region RPCs.
        [ObserversRpc]
        private void ObserversRestoreHealth()
        {
            // Skipped on the server for the same reason: RestoreHealth already ran there and sent
            // this RPC, and running it again would send the RPC a second time.
            if (IsServer)
                return;

            RestoreHealth();
        }

        [ObserversRpc]
        private void ObserversRespawned()
        {
            // Skipped on the server, which already invoked OnRespawned before sending this RPC.
            if (IsServer)
                return;

            Respawned();
        }

        [ObserversRpc]
        private void ObserversRemoveHealth(int value, int priorHealth, int attackerId)
        {
            // The server already ran RemoveHealth before sending this RPC; a host also receives
            // observer RPCs, so without this guard host health would drop twice.
            if (IsServer)
                return;

            UnityEngine.Debug.Log($"[Health] CLIENT received damage RPC - Attacker ID: {attackerId}, Value: {value}");
            
            // The attacker is resolved from scratch on every client hit, so a stale attacker from
            // an earlier hit never carries into this one; it stays null for environmental damage
            // (attackerId -1).
            _lastAttacker = null;
            if (attackerId != -1)
            {
                // Check if it's an AI bot (negative IDs)
                if (attackerId >= 0)
                {
                    var networkObjects = FindObjectsOfType<FishNet.Object.NetworkObject>();
                    foreach (var attackerObject in networkObjects)
                    {
                        if (attackerObject.OwnerId == attackerId)
                        {
                            _lastAttacker = attackerObject.gameObject;
                            UnityEngine.Debug.Log($"[Health] CLIENT found human attacker: {_lastAttacker.name} (Owner ID: {attackerId})");
                            break;
                        }
                    }
                    
                    if (_lastAttacker == null)
                    {
                        UnityEngine.Debug.LogWarning($"[Health] CLIENT could not find NetworkObject with Owner ID: {attackerId}");
                    }
                }
                else if (attackerId <= -2)
                {
                    // AI bot attacker
                    int aiPlayerId = -attackerId - 2; // Convert back from negative
                    UnityEngine.Debug.Log($"[Health] CLIENT looking for AI bot with player ID: {aiPlayerId}");
                    
                    var aiBots = FindObjectsOfType<FirstGearGames.FPSLand.AI.AIPlayerIdData>();
                    foreach (var botData in aiBots)
                    {
                        if (botData.playerId == aiPlayerId)
                        {
                            _lastAttacker = botData.gameObject;
                            UnityEngine.Debug.Log($"[Health] CLIENT found AI attacker: {_lastAttacker.name} (AI ID: {aiPlayerId})");
                            break;
                        }
                    }
                    
                    if (_lastAttacker == null)
                    {
                        UnityEngine.Debug.LogWarning($"[Health] CLIENT could not find AI bot with player ID: {aiPlayerId}, trying fallback");
                        // Try to find any SimpleNavMeshBot as fallback
                        var navMeshBots = FindObjectsOfType<FirstGearGames.FPSLand.AI.SimpleNavMeshBot>();
                        // When no AIPlayerIdData matches, the first bot found stands in as the
                        // attacker, so on clients the attacker of a bot hit may not be the bot
                        // that fired.
                        if (navMeshBots.Length > 0)
                        {
                            _lastAttacker = navMeshBots[0].gameObject;
                            UnityEngine.Debug.Log($"[Health] CLIENT using fallback AI attacker: {_lastAttacker.name}");
                        }
                    }
                }
            }
            else
            {
                UnityEngine.Debug.Log($"[Health] CLIENT no attacker (environmental damage)");
            }

            // Clients rewind to the server's prior health before reapplying the hit, so a client
            // that missed or mispredicted an earlier change lands on the same value as the server
            // instead of drifting.
            CurrentHealth = priorHealth;
            // The single-argument overload is used because the server already applied the
            // multiplier; passing value through the multiplier path again would scale the damage
            // twice.
            RemoveHealth(value);
        }
        #endregion
    }
}
