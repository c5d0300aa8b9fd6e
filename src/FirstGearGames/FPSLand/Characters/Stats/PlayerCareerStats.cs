/*
 * Keeps two sets of player statistics on a networked player object: career totals that are loaded
 * from and saved to the cloud save manager, and session totals that restart with each match. Only
 * the owning client loads, records or saves: OnStartClient starts an async setup that waits for
 * PlayerStats, copies the cloud data in, subscribes to weapon and game-state events and then
 * resets the session. Gameplay code calls the Record methods, which bump career and session
 * counters together and raise the update events. Saves go through a debounced, rate-limited
 * scheduler built on three shared flags, while match end and game over call the cloud save
 * directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.FPSLand.Characters.Weapons;

namespace FirstGearGames.FPSLand.Characters.Stats
{
    /// <summary>
    /// Tracks both career (persistent) and session (current match) statistics
    /// </summary>
    public class PlayerCareerStats : NetworkBehaviour
    {
        /// <summary>
        /// Gates most of the logging below; the field initializer sets true, but a value serialized
        /// on the component in the editor takes its place.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private bool debugMode = true;

        /// <summary>
        /// Serialized so the totals show in the inspector; LoadFromCloud replaces this object with
        /// the one the cloud manager loaded, so a reference taken through CareerStats before
        /// loading points at the old object.
        /// </summary>
        [Header("Career Stats (Persistent)")]
        [SerializeField] private OverallStats careerStats = new OverallStats();
        /// <summary>
        /// Keyed by weapon enum; Awake fills an entry for every weapon except Unset, and cloud data
        /// overwrites entries whose saved name parses back to a weapon.
        /// </summary>
        private Dictionary<WeaponNames, WeaponStats> careerWeaponStats = new Dictionary<WeaponNames, WeaponStats>();
        /// <summary>
        /// Holds an entry for every game mode value, including modes never played, and the whole
        /// dictionary is sent with each cloud save.
        /// </summary>
        private Dictionary<GameModeType, GameModeStats> careerGameModeStats = new Dictionary<GameModeType, GameModeStats>();

        [Header("Session Stats (Current Match)")]
        [SerializeField] private OverallStats sessionStats = new OverallStats();
        /// <summary>
        /// Session counterpart of the weapon dictionary; ResetSessionStats keeps its keys but swaps
        /// each value for a fresh object.
        /// </summary>
        private Dictionary<WeaponNames, WeaponStats> sessionWeaponStats = new Dictionary<WeaponNames, WeaponStats>();
        /// <summary>
        /// Totals for the current match only and not keyed by mode; match results and playtime are
        /// added both here and to the career entry of the current mode.
        /// </summary>
        private GameModeStats currentSessionModeStats = new GameModeStats();

        // State
        private bool isInitialized = false;
        /// <summary>
        /// Set once LoadFromCloud finishes; ScheduleSave and SaveAfterDelay do nothing until both
        /// this and isInitialized are true.
        /// </summary>
        private bool cloudDataLoaded = false;
        /// <summary>
        /// Realtime clock value in seconds when the session started; zero means no session is being
        /// timed. SaveToCloud moves it forward after adding playtime so the same span is not added
        /// again by the next save.
        /// </summary>
        private float sessionStartTime = 0f;
        /// <summary>
        /// Weapon held most recently, used to charge deaths to a weapon; stays Unset until an equip
        /// event or the check in SetupEventListeners sets it.
        /// </summary>
        private WeaponNames lastUsedWeapon = WeaponNames.Unset;

        // Component references
        private PlayerStats playerStatsComponent;
        private WeaponProgression weaponProgression;
        private WeaponHandler weaponHandler;

        // Save scheduling
        private bool _saveScheduled;
        /// <summary>
        /// _isSaving is true while SaveAfterDelay waits on a cloud save; _pendingSave records that
        /// another save was asked for while one was scheduled, running or rate limited.
        /// </summary>
        private bool _isSaving;
        private bool _pendingSave;
        /// <summary>
        /// Time.time when SaveAfterDelay last began a save; it starts at zero, so a request in the
        /// first five seconds of play is rate limited. Direct SaveToCloud calls do not update it.
        /// </summary>
        private float _lastSaveTime;
        /// <summary>
        /// In seconds; used both as the rate-limit window in ScheduleSave and as the wait in
        /// DelayedReschedule.
        /// </summary>
        private const float MIN_SAVE_INTERVAL = 5f;

        // Events
        public delegate void StatsUpdated();
        public delegate void WeaponStatsUpdated(WeaponNames weapon, WeaponStats stats);
        public event StatsUpdated OnCareerStatsUpdated;
        public event StatsUpdated OnSessionStatsUpdated;
        /// <summary>
        /// OnWeaponStatsUpdated passes the session entry for the weapon, not the career one.
        /// </summary>
        public event WeaponStatsUpdated OnWeaponStatsUpdated;

        // Properties
        public OverallStats CareerStats => careerStats;
        public OverallStats SessionStats => sessionStats;
        public bool IsInitialized => isInitialized;
        public GameModeStats CurrentSessionModeStats => currentSessionModeStats;

        /// <summary>
        /// Runs on every instance, owner or not, so the getters below also work on remote players
        /// and return the fresh default entries created here.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            FindReferences();
            InitializeStatsDictionaries();
        }

        public override void OnStartClient()
        {
            base.OnStartClient(); // Always call base first

            // All clients can have this component, but only load/save for owner
            if (IsOwner)
            {
                if (debugMode)
                    Debug.Log($"[PlayerCareerStats] OnStartClient for owner player {Owner?.ClientId}");

                // InitializeForOwner is async and its first step can wait over many frames;
                // OnStartClient returns without waiting, so IsInitialized reads false until it
                // finishes.
                InitializeForOwner();
            }
            else
            {
                if (debugMode)
                    Debug.Log($"[PlayerCareerStats] OnStartClient for non-owner player {Owner?.ClientId}");
            }
        }

        /// <summary>
        /// Find component references
        /// </summary>
        private void FindReferences()
        {
            // Each may be null if the component is absent; later code null-checks weaponHandler
            // and playerStatsComponent, and InitializeForOwner keeps polling until PlayerStats
            // exists and reports itself initialized.
            playerStatsComponent = GetComponent<PlayerStats>();
            weaponProgression = GetComponent<WeaponProgression>();
            weaponHandler = GetComponent<WeaponHandler>();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Found references - PlayerStats: {playerStatsComponent != null}, WeaponProgression: {weaponProgression != null}, WeaponHandler: {weaponHandler != null}");
        }

        /// <summary>
        /// Initialize stats dictionaries
        /// </summary>
        private void InitializeStatsDictionaries()
        {
            // Initialize weapon stats for all weapons
            foreach (WeaponNames weapon in System.Enum.GetValues(typeof(WeaponNames)))
            {
                // Unset is skipped here and rejected by the Record methods, so it only gets an
                // entry if one of the public getters asks for it.
                if (weapon != WeaponNames.Unset)
                {
                    // The ContainsKey checks keep any entry already present, so running this again
                    // would not wipe existing stats.
                    if (!careerWeaponStats.ContainsKey(weapon))
                        careerWeaponStats[weapon] = new WeaponStats();

                    if (!sessionWeaponStats.ContainsKey(weapon))
                        sessionWeaponStats[weapon] = new WeaponStats();
                }
            }

            // Initialize game mode stats for all game modes
            foreach (GameModeType mode in System.Enum.GetValues(typeof(GameModeType)))
            {
                // Every game mode value gets an entry, since there is no unset mode to skip.
                if (!careerGameModeStats.ContainsKey(mode))
                    careerGameModeStats[mode] = new GameModeStats();
            }

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Initialized stats dictionaries - {careerWeaponStats.Count} weapons, {careerGameModeStats.Count} game modes");
        }

        /// <summary>
        /// Initialize for owner  
        /// </summary>
        private async System.Threading.Tasks.Task InitializeForOwner()
        {
            // Wait for PlayerStats to be ready
            while (playerStatsComponent == null || !playerStatsComponent.IsInitialized)
            {
                // Task.Yield lets the rest of the frame run before the next check, so this polls
                // repeatedly without blocking Unity's main thread.
                await System.Threading.Tasks.Task.Yield();
            }

            Debug.Log($"[PlayerCareerStats] PlayerStats ready, loading career stats...");

            // Load from cloud BEFORE starting session
            await LoadFromCloud();
            // The order here matters: career data is in place before any listener can record into
            // it, and isInitialized is set last, after the session has been reset.
            cloudDataLoaded = true;

            // Set up event listeners
            SetupEventListeners();

            // Start fresh session (after career stats are loaded)
            ResetSessionStats();

            // ScheduleSave drops requests until this is true; Record methods only check IsOwner,
            // so stats recorded earlier still count but cannot trigger a scheduled save.
            isInitialized = true;

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Owner initialization complete");
        }

        /// <summary>
        /// Set up event listeners for stat tracking
        /// </summary>
        private void SetupEventListeners()
        {
            // Weapon handler events
            if (weaponHandler != null)
            {
                // Removed again in OnDestroy.
                weaponHandler.OnWeaponEquipped += OnWeaponEquipped;
                // The weapon held already was equipped before this subscription, so it is taken
                // as the last used weapon here.
                if (weaponHandler.Weapon != null)
                    lastUsedWeapon = weaponHandler.Weapon.WeaponName;
            }

            // Game state events
            if (PersistentGameManager.Instance != null)
            {
                // These are static events, and they are subscribed only when the manager instance
                // exists at this moment. OnDestroy unsubscribes them in any case.
                PersistentGameManager.OnGameEnded += OnGameEnded;
                PersistentGameManager.OnGameStateChanged += OnGameStateChanged;
            }

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Event listeners set up");
        }

        /// <summary>
        /// Track last used weapon
        /// </summary>
        private void OnWeaponEquipped(WeaponNames weaponName)
        {
            lastUsedWeapon = weaponName;

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Weapon equipped: {weaponName}");
        }

        /// <summary>
        /// Handle game state changes
        /// </summary>
        private void OnGameStateChanged(GameState newState)
        {
            if (!IsOwner) return;

            // InGame starts a fresh session, clearing session stats and restarting the clock;
            // GameOver closes it, adding the elapsed time to playtime and saving. Any other state
            // is ignored.
            if (newState == GameState.InGame)
            {
                // Start new session
                StartSession();
            }
            else if (newState == GameState.GameOver)
            {
                // End session and save
                EndSessionAndSave();
            }
        }

        /// <summary>
        /// Handle game end
        /// </summary>
        private void OnGameEnded(string winner)
        {
            if (!IsOwner) return;

            Debug.Log($"[PlayerCareerStats] *** GAME ENDED EVENT FIRED - Winner: {winner} ***");
            RecordMatchResult(winner);
        }

        /// <summary>
        /// Start a new session
        /// </summary>
        private void StartSession()
        {
            // Time.realtimeSinceStartup is not affected by Time.timeScale, so pausing or slowing
            // the game does not shrink the recorded playtime.
            sessionStartTime = Time.realtimeSinceStartup;
            ResetSessionStats();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Session started at time: {sessionStartTime}");
        }

        /// <summary>
        /// Reset session stats
        /// </summary>
        private void ResetSessionStats()
        {
            // New objects rather than cleared ones: code that kept the old SessionStats or a
            // weapon entry keeps the old numbers, while listeners that re-read on
            // OnSessionStatsUpdated see the new objects.
            sessionStats = new OverallStats();

            // Keys are copied to an array first so the loop does not enumerate the dictionary
            // while writing into it.
            foreach (var weapon in sessionWeaponStats.Keys.ToArray())
            {
                sessionWeaponStats[weapon] = new WeaponStats();
            }

            currentSessionModeStats = new GameModeStats();
            OnSessionStatsUpdated?.Invoke();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Session stats reset");
        }

        /// <summary>
        /// End session and save to cloud
        /// </summary>
        private void EndSessionAndSave()
        {
            // Update playtime BEFORE saving
            if (sessionStartTime > 0)
            {
                // Example: session started at 120 s and game over at 1020 s gives 900 / 60 = 15
                // minutes, which UpdatePlaytime adds as 0.25 career hours.
                float sessionMinutes = (Time.realtimeSinceStartup - sessionStartTime) / 60f;
                if (debugMode)
                    Debug.Log($"[PlayerCareerStats] Session duration: {sessionMinutes:F2} minutes");

                UpdatePlaytime(sessionMinutes);
                sessionStartTime = 0; // Clear so it doesn't get updated again
            }
            else
            {
                if (debugMode)
                    Debug.LogWarning($"[PlayerCareerStats] No session start time found!");
            }

            // With sessionStartTime now zero, SaveToCloud skips its own playtime step, so these
            // minutes are counted once. UpdatePlaytime above also called ScheduleSave, so a
            // scheduled save can follow this one.
            SaveToCloud();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Session ended and saved");
        }

        /// <summary>
        /// ContextMenu adds this entry to the component's context menu in the Unity inspector; it
        /// only logs and changes nothing.
        /// </summary>
        [ContextMenu("Debug: Check Playtime")]
        public void DebugCheckPlaytime()
        {
            Debug.Log("=== PLAYTIME DEBUG ===");
            Debug.Log($"Session start time: {sessionStartTime}");
            Debug.Log($"Current time: {Time.realtimeSinceStartup}");
            Debug.Log($"Career playtime hours: {careerStats.totalPlaytimeHours}");
            Debug.Log($"Current session mode playtime: {currentSessionModeStats.totalPlaytimeMinutes}");

            if (sessionStartTime > 0)
            {
                float currentSessionMinutes = (Time.realtimeSinceStartup - sessionStartTime) / 60f;
                Debug.Log($"Current session duration would be: {currentSessionMinutes:F2} minutes");
            }
        }

        /// <summary>
        /// Record a kill
        /// </summary>
        public void RecordKill(WeaponNames weapon, bool wasHeadshot, bool targetWasBot, float damageDealt)
        {
            // Non-owners return at once, so each client counts only the kills of the player it
            // owns.
            if (!IsOwner) return;

            // Update career stats
            careerStats.totalKills++;
            // Every counter is bumped in the career and session totals together, so session values
            // equal the career increase since the last session reset.
            sessionStats.totalKills++;

            if (wasHeadshot)
            {
                careerStats.totalHeadshots++;
                sessionStats.totalHeadshots++;
            }

            // Each kill adds to exactly one of botKills or humanKills, at overall level and per
            // weapon.
            if (targetWasBot)
            {
                careerStats.botKills++;
                sessionStats.botKills++;
            }
            else
            {
                careerStats.humanKills++;
                sessionStats.humanKills++;
            }

            // Update weapon stats
            if (weapon != WeaponNames.Unset)
            {
                // Unset kills skip the per-weapon stats but still reach UpdateCategoryKillStats
                // below, whose default counts them as primary kills.
                var careerWeapon = GetOrCreateWeaponStats(weapon, true);
                var sessionWeapon = GetOrCreateWeaponStats(weapon, false);

                careerWeapon.kills++;
                sessionWeapon.kills++;

                if (wasHeadshot)
                {
                    careerWeapon.headshots++;
                    sessionWeapon.headshots++;
                }

                if (targetWasBot)
                {
                    careerWeapon.botKills++;
                    sessionWeapon.botKills++;
                }
                else
                {
                    careerWeapon.humanKills++;
                    sessionWeapon.humanKills++;
                }

                // damageDealt here feeds only the weapon entries; the overall totalDamageDealt is
                // added in RecordWeaponHit.
                careerWeapon.damageDealt += damageDealt;
                sessionWeapon.damageDealt += damageDealt;

                OnWeaponStatsUpdated?.Invoke(weapon, sessionWeapon);
            }

            // Update category stats
            UpdateCategoryKillStats(weapon);

            // Fire events
            OnCareerStatsUpdated?.Invoke();
            // No save is scheduled here; kills reach the cloud with the next save started by a
            // death, a playtime update, match end or game over.
            OnSessionStatsUpdated?.Invoke();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Kill recorded - Weapon: {weapon}, Headshot: {wasHeadshot}, Bot: {targetWasBot}");
        }

        /// <summary>
        /// Record a death
        /// </summary>
        public void RecordDeath(bool killerWasBot, float damageReceived)
        {
            if (!IsOwner) return;

            careerStats.totalDeaths++;
            sessionStats.totalDeaths++;
            // Damage received is totalled on every death, whatever the killer was.
            careerStats.totalDamageReceived += damageReceived;
            sessionStats.totalDamageReceived += damageReceived;

            if (killerWasBot)
            {
                careerStats.deathsByBots++;
                sessionStats.deathsByBots++;
            }
            else
            {
                careerStats.deathsByHumans++;
                sessionStats.deathsByHumans++;
            }

            // Update weapon death stats using the last equipped weapon
            if (lastUsedWeapon != WeaponNames.Unset)
            {
                // Deaths are charged to lastUsedWeapon, the weapon this player last equipped, not
                // to the killer's weapon.
                var careerWeapon = GetOrCreateWeaponStats(lastUsedWeapon, true);
                var sessionWeapon = GetOrCreateWeaponStats(lastUsedWeapon, false);

                careerWeapon.deaths++;
                sessionWeapon.deaths++;

                careerWeapon.damageReceived += damageReceived;
                sessionWeapon.damageReceived += damageReceived;
                OnWeaponStatsUpdated?.Invoke(lastUsedWeapon, sessionWeapon);

            }

            // Fire events
            OnCareerStatsUpdated?.Invoke();
            OnSessionStatsUpdated?.Invoke();
            // Among the Record methods only this one schedules a save; ScheduleSave drops it
            // before initialization completes.
            ScheduleSave();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Death recorded - Killer was bot: {killerWasBot}, Damage: {damageReceived}, Total damage received: {careerStats.totalDamageReceived}");
        }

        /// <summary>
        /// Record weapon usage (fired)
        /// </summary>
        public void RecordWeaponFired(WeaponNames weapon)
        {
            // Only the weapon event fires, because no overall counter changes on a shot.
            if (!IsOwner || weapon == WeaponNames.Unset) return;

            var careerWeapon = GetOrCreateWeaponStats(weapon, true);
            var sessionWeapon = GetOrCreateWeaponStats(weapon, false);

            careerWeapon.shotsFired++;
            sessionWeapon.shotsFired++;

            OnWeaponStatsUpdated?.Invoke(weapon, sessionWeapon);
        }

        /// <summary>
        /// Record weapon hit
        /// </summary>
        public void RecordWeaponHit(WeaponNames weapon, float damage)
        {
            if (!IsOwner || weapon == WeaponNames.Unset) return;

            var careerWeapon = GetOrCreateWeaponStats(weapon, true);
            var sessionWeapon = GetOrCreateWeaponStats(weapon, false);

            careerWeapon.shotsHit++;
            sessionWeapon.shotsHit++;

            careerWeapon.damageDealt += damage;
            sessionWeapon.damageDealt += damage;
            // Example: two hits of 25 with one weapon add 50 to that weapon's damageDealt and 50
            // to both the career and session totalDamageDealt.
            careerStats.totalDamageDealt += damage;
            sessionStats.totalDamageDealt += damage;

            OnWeaponStatsUpdated?.Invoke(weapon, sessionWeapon);
            OnCareerStatsUpdated?.Invoke();
            OnSessionStatsUpdated?.Invoke();
        }

        /// <summary>
        /// Record match result
        /// </summary>
        private void RecordMatchResult(string winner)
        {
            if (!IsOwner)
            {
                return;
            }

            // With no manager instance the result and playtime are filed under FreeForAll.
            GameModeType gameMode = PersistentGameManager.Instance?.CurrentGameMode ?? GameModeType.FreeForAll;
            GameModeStats modeStats = GetOrCreateGameModeStats(gameMode);

            // Store BEFORE incrementing for logging
            int careerMatchesBeforeIncrement = careerStats.totalMatches;
            int careerWinsBeforeIncrement = careerStats.totalWins;

            // totalMatches counts every result, but the career totals keep only wins; draws and
            // losses are split out in the per-mode and session stats alone.
            careerStats.totalMatches++;
            modeStats.matches++;
            currentSessionModeStats.matches++;

            // Example: winner "Draw" gives playerWon false and then takes the draw branch; any
            // other name that is not the player's counts as a loss.
            bool playerWon = DetermineIfPlayerWon(winner);

            if (playerWon)
            {
                careerStats.totalWins++;
                modeStats.wins++;
                currentSessionModeStats.wins++;
            }
            else if (winner == "Draw")
            {
                modeStats.draws++;
                currentSessionModeStats.draws++;
            }
            else
            {
                modeStats.losses++;
                currentSessionModeStats.losses++;
            }

            if (IsOwner)
            {
                // The delayed save gives the end-of-match flow time to run first. The
                // GameOver state change saves too, so two saves can happen close together.
                StartCoroutine(SaveMatchResultsAfterDelay());
            }

            OnCareerStatsUpdated?.Invoke();
            OnSessionStatsUpdated?.Invoke();

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Match result recorded - Winner: {winner}, Player won: {playerWon}, Matches: {careerMatchesBeforeIncrement}->{careerStats.totalMatches}, Wins: {careerWinsBeforeIncrement}->{careerStats.totalWins}");
        }

        /// <summary>
        /// Runs as a coroutine on this component, so destroying the object stops it, including a
        /// pending retry.
        /// </summary>
        private System.Collections.IEnumerator SaveMatchResultsAfterDelay()
        {
            yield return new WaitForSeconds(10f);

            Debug.Log($"[PlayerCareerStats] Saving critical match results...");

            // The task is checked once per frame so the coroutine can wait for its result without
            // blocking.
            var saveTask = SaveToCloud();
            while (!saveTask.IsCompleted)
                yield return null;

            // SaveToCloud logs a failed save and then faults, so this branch sees every failure.
            if (saveTask.IsFaulted)
            {
                Debug.LogError($"[PlayerCareerStats] Critical save failed: {saveTask.Exception?.GetBaseException().Message}");

                // Retry after additional delay - match results are important!
                yield return new WaitForSeconds(15f);
                // A single retry; its outcome is left to SaveToCloud's own logging and there is no
                // further attempt.
                SaveToCloud();
            }
        }

        /// <summary>
        /// Determine if player won based on winner string and current player's team
        /// </summary>
        private bool DetermineIfPlayerWon(string winner)
        {
            // The literal "Draw" is the same marker RecordMatchResult tests for.
            if (winner == "Draw")
                return false;

            var playerTeam = GetComponent<Teams.PlayerTeam>();
            // A player without a PlayerTeam component never wins.
            if (playerTeam == null)
                return false;

            // Without a team (free-for-all) the winner is named by the player's own name.
            if (playerTeam.CurrentTeam == TeamType.None)
                return winner == GetComponent<UI.PlayerNameplate>()?.GetPlayerName();

            // Team winners are matched by the team enum's name followed by " Team", compared
            // exactly, including case.
            var expectedWinner = playerTeam.CurrentTeam.ToString() + " Team";
            bool playerWon = (winner == expectedWinner);

            Debug.Log($"[PlayerCareerStats] Win check - Winner: '{winner}', Player team: '{expectedWinner}', Won: {playerWon}");
            return playerWon;
        }

        private void ScheduleSave()
        {
            // Requests are dropped rather than queued until cloud data is loaded and setup has
            // finished, so a scheduled save cannot send default career values in place of the
            // loaded ones.
            if (!IsOwner || !isInitialized || !cloudDataLoaded) return;

            // Rate limit: minimum 5 seconds between actual saves
            if (Time.time - _lastSaveTime < MIN_SAVE_INTERVAL)
            {
                // After a save that has already finished, nothing else takes the pending flag up.
                if (!_pendingSave && !_saveScheduled && !_isSaving)
                    StartCoroutine(DelayedReschedule());
                // Example: last save began at t=10 and a request comes at t=12; 2 s is under 5, so
                // it is marked pending and, with nothing else in flight, DelayedReschedule calls
                // again at t=17, when 7 s have passed and a save is scheduled for t=19.
                _pendingSave = true;
                if (debugMode)
                    Debug.Log($"[PlayerCareerStats] Save rate limited, pending save marked");
                return;
            }

            // While a save is scheduled or running, further requests collapse into one follow-up
            // through _pendingSave instead of starting more coroutines.
            if (_saveScheduled || _isSaving)
            {
                _pendingSave = true;
                return;
            }

            _saveScheduled = true;
            StartCoroutine(SaveAfterDelay());
        }

        private System.Collections.IEnumerator SaveAfterDelay()
        {
            // The two-second wait gathers bursts: requests made during it only set _pendingSave.
            yield return new WaitForSeconds(2f);
            _saveScheduled = false;

            // The gate is checked again because these conditions may have changed during the wait.
            if (!IsOwner || !isInitialized || !cloudDataLoaded) yield break;

            if (_isSaving)
            {
                _pendingSave = true;
                yield break;
            }

            _isSaving = true;
            // The rate-limit clock starts when the save begins, not when it finishes.
            _lastSaveTime = Time.time;

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Executing scheduled save: {careerStats.totalKills} kills");

            // SaveToCloud runs synchronously up to its first await: with a session timed it calls
            // UpdatePlaytime, whose ScheduleSave is rate limited and sees _isSaving, so it only
            // sets _pendingSave and the follow-up comes through DelayedReschedule below.
            var saveTask = SaveToCloud();
            while (!saveTask.IsCompleted)
                yield return null;

            if (saveTask.IsFaulted)
            {
                Debug.LogError($"[PlayerCareerStats] Scheduled save failed: {saveTask.Exception?.GetBaseException().Message}");
            }

            if (_pendingSave)
            {
                _pendingSave = false;
                // Add small delay before processing pending save
                StartCoroutine(DelayedReschedule());
            }

            // Cleared only after the task is done, so requests that arrive during the upload
            // become a pending follow-up.
            _isSaving = false;
        }

        /// <summary>
        /// Process pending save after a delay to avoid hanging
        /// </summary>
        private System.Collections.IEnumerator DelayedReschedule()
        {
            // Waiting the full interval means the ScheduleSave below normally passes the rate
            // check, since the last save began at least this long ago.
            yield return new WaitForSeconds(MIN_SAVE_INTERVAL); // Wait 5 seconds before processing pending save
            // The save scheduled here takes up every request that is pending by now.
            _pendingSave = false;
            ScheduleSave();
        }

        /// <summary>
        /// Returns the stored entry, creating and storing a new one first when the key is absent,
        /// so callers mutate the object held in the dictionary.
        /// </summary>
        private WeaponStats GetOrCreateWeaponStats(WeaponNames weapon, bool career)
        {
            var dict = career ? careerWeaponStats : sessionWeaponStats;
            if (!dict.ContainsKey(weapon))
                dict[weapon] = new WeaponStats();
            return dict[weapon];
        }

        /// <summary>
        /// Career only; session mode totals live in the single currentSessionModeStats object.
        /// </summary>
        private GameModeStats GetOrCreateGameModeStats(GameModeType mode)
        {
            if (!careerGameModeStats.ContainsKey(mode))
                careerGameModeStats[mode] = new GameModeStats();
            return careerGameModeStats[mode];
        }

        /// <summary>
        /// Update category kill stats (once per kill, not per dictionary)
        /// </summary>
        private void UpdateCategoryKillStats(WeaponNames weapon)
        {
            // Called once per kill, and GetWeaponCategory returns one of the four cases, so each
            // kill adds to exactly one category counter.
            var category = GetWeaponCategory(weapon);

            switch (category)
            {
                case WeaponCategory.Primary:
                    careerStats.primaryKills++;
                    sessionStats.primaryKills++;
                    break;
                case WeaponCategory.Secondary:
                    careerStats.secondaryKills++;
                    sessionStats.secondaryKills++;
                    break;
                case WeaponCategory.Melee:
                    careerStats.meleeKills++;
                    sessionStats.meleeKills++;
                    break;
                case WeaponCategory.Grenade:
                    careerStats.grenadeKills++;
                    sessionStats.grenadeKills++;
                    break;
            }
        }

        /// <summary>
        /// Get weapon category - hardcoded since WeaponProgression doesn't have the data
        /// </summary>
        private WeaponCategory GetWeaponCategory(WeaponNames weapon)
        {
            // Example: DesertEagle maps to Secondary; a weapon not listed here, including Unset,
            // falls to the default and counts as Primary.
            switch (weapon)
            {
                case WeaponNames.M4A1:
                case WeaponNames.M5A1:
                case WeaponNames.AK47:
                case WeaponNames.UZI:
                case WeaponNames.Intervention:
                    return WeaponCategory.Primary;

                case WeaponNames.Glock:
                case WeaponNames.Glock19:
                case WeaponNames.DesertEagle:
                    return WeaponCategory.Secondary;

                case WeaponNames.Knife:
                case WeaponNames.Scythe:
                    return WeaponCategory.Melee;

                case WeaponNames.FragGrenade:
                    return WeaponCategory.Grenade;

                default:
                    return WeaponCategory.Primary; // Default fallback
            }
        }

        /// <summary>
        /// Update playtime for current session
        /// </summary>
        private void UpdatePlaytime(float minutes)
        {
            Debug.Log($"[PlayerCareerStats] UpdatePlaytime called with {minutes:F3} minutes");

            GameModeType gameMode = PersistentGameManager.Instance?.CurrentGameMode ?? GameModeType.FreeForAll;
            GameModeStats modeStats = GetOrCreateGameModeStats(gameMode);

            // Career playtime is kept in hours and mode playtime in minutes. Example: 30 minutes
            // adds 0.5 to totalPlaytimeHours and 30 to both mode totals.
            careerStats.totalPlaytimeHours += minutes / 60f;
            modeStats.totalPlaytimeMinutes += minutes;
            currentSessionModeStats.totalPlaytimeMinutes += minutes;

            OnCareerStatsUpdated?.Invoke();
            OnSessionStatsUpdated?.Invoke();

            // Every playtime update asks for a save, including those made from inside SaveToCloud,
            // which the save flags turn into a pending follow-up.
            ScheduleSave();
        }

        /// <summary>
        /// Editor trigger for the playtime step; it adds the elapsed time through UpdatePlaytime
        /// but leaves sessionStartTime unchanged.
        /// </summary>
        [ContextMenu("Debug: Force Update Playtime")]
        public void DebugForceUpdatePlaytime()
        {
            if (sessionStartTime > 0)
            {
                float sessionMinutes = (Time.realtimeSinceStartup - sessionStartTime) / 60f;
                Debug.Log($"[PlayerCareerStats] Forcing playtime update: {sessionMinutes:F2} minutes");
                UpdatePlaytime(sessionMinutes);
                Debug.Log($"[PlayerCareerStats] After update - Career hours: {careerStats.totalPlaytimeHours:F2}");
            }
            else
            {
                Debug.LogWarning($"[PlayerCareerStats] No active session to update");
            }
        }

        /// <summary>
        /// Public getters for UI
        /// </summary>
        public WeaponStats GetCareerWeaponStats(WeaponNames weapon) => GetOrCreateWeaponStats(weapon, true);
        /// <summary>
        /// These getters create and store an entry when asked for a weapon or mode that has none.
        /// </summary>
        public WeaponStats GetSessionWeaponStats(WeaponNames weapon) => GetOrCreateWeaponStats(weapon, false);
        public GameModeStats GetCareerGameModeStats(GameModeType mode) => GetOrCreateGameModeStats(mode);

        public Dictionary<WeaponNames, WeaponStats> GetAllCareerWeaponStats()
        {
            // A new dictionary over the same values, so adding or removing keys in it leaves this
            // component's dictionary untouched.
            return new Dictionary<WeaponNames, WeaponStats>(careerWeaponStats);
        }

        public Dictionary<WeaponNames, WeaponStats> GetAllSessionWeaponStats()
        {
            return new Dictionary<WeaponNames, WeaponStats>(sessionWeaponStats);
        }

        /// <summary>
        /// Load from cloud
        /// </summary>
        private async System.Threading.Tasks.Task LoadFromCloud()
        {
            if (!IsOwner) return;

            // Wait for authentication and CloudSaveManager to be ready
            while (!BootstrapManager.IsSignedIn || CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded)
            {
                // There is no timeout: the method finishes only once the player is signed in and
                // the cloud manager reports its data loaded.
                await System.Threading.Tasks.Task.Yield();
            }

            var cloudCareerStats = CloudSaveManager.I.LoadedCareerStats;
            var cloudCareerWeapons = CloudSaveManager.I.LoadedCareerWeaponStats;
            var cloudCareerGameModes = CloudSaveManager.I.LoadedCareerGameModeStats;

            // Load career stats
            if (cloudCareerStats != null)
            {
                // The loaded object is taken as is; a null leaves the current career totals in
                // place.
                careerStats = cloudCareerStats;
            }

            // Load weapon stats
            if (cloudCareerWeapons != null && cloudCareerWeapons.Count > 0)
            {
                foreach (var kvp in cloudCareerWeapons)
                {
                    // Keys are stored as enum names by SaveToCloud; a name that no longer parses
                    // is skipped, and weapons missing from the cloud keep the entries made in
                    // Awake.
                    if (System.Enum.TryParse<WeaponNames>(kvp.Key, out WeaponNames weapon))
                    {
                        careerWeaponStats[weapon] = kvp.Value;
                    }
                }
            }

            // Load game mode stats
            if (cloudCareerGameModes != null && cloudCareerGameModes.Count > 0)
            {
                foreach (var kvp in cloudCareerGameModes)
                {
                    if (System.Enum.TryParse<GameModeType>(kvp.Key, out GameModeType mode))
                    {
                        careerGameModeStats[mode] = kvp.Value;
                    }
                }
            }

            if (debugMode)
                Debug.Log($"[PlayerCareerStats] Career stats loaded from cloud - {careerStats.totalKills} kills, {cloudCareerWeapons?.Count ?? 0} weapons, {cloudCareerGameModes?.Count ?? 0} game modes");
        }

        /// <summary>
        /// Save to cloud
        /// </summary>
        private async System.Threading.Tasks.Task SaveToCloud()
        {
            // Returning here completes the task without a fault, so callers that check IsFaulted
            // see no error even though nothing was saved.
            if (!IsOwner || !BootstrapManager.IsSignedIn || CloudSaveManager.I == null)
                return;

            try
            {
                // Final update of playtime before saving
                if (sessionStartTime > 0)
                {
                    // Example: timer started at 300 s and a save at 480 s adds 3 minutes and moves
                    // the start to 480, so the next save counts only time after 480.
                    float currentSessionMinutes = (Time.realtimeSinceStartup - sessionStartTime) / 60f;
                    UpdatePlaytime(currentSessionMinutes);
                    sessionStartTime = Time.realtimeSinceStartup; // Reset for next update
                    
                    if (debugMode)
                        Debug.Log($"[PlayerCareerStats] Updated playtime before save: +{currentSessionMinutes:F2} minutes");
                }

                // Convert dictionaries
                var weaponDict = new Dictionary<string, WeaponStats>();
                foreach (var kvp in careerWeaponStats)
                {
                    // Enum keys become their names, the form LoadFromCloud turns back with
                    // Enum.TryParse.
                    weaponDict[kvp.Key.ToString()] = kvp.Value;
                }

                var gameModeDict = new Dictionary<string, GameModeStats>();
                foreach (var kvp in careerGameModeStats)
                {
                    gameModeDict[kvp.Key.ToString()] = kvp.Value;
                }

                // XP and level come from PlayerStats when it is present, otherwise from the values
                // the cloud manager loaded; the four null arguments carry no transform,
                // customization or loadout data.
                bool success = await CloudSaveManager.I.SaveWithCareerStats(
                    playerStatsComponent?.GetXP() ?? CloudSaveManager.I.LoadedXP,
                    playerStatsComponent?.GetLevel() ?? CloudSaveManager.I.LoadedLevel,
                    null, // transform
                    null, // customizations
                    null, // manualLoadouts
                    null, // equippedWeapons
                    careerStats,
                    weaponDict,
                    gameModeDict
                );

                if (success && debugMode)
                    Debug.Log($"[PlayerCareerStats] Career stats saved - {careerStats.totalKills} kills, {careerStats.totalPlaytimeHours:F2} hours");
                else if (!success)
                    throw new System.Exception("Failed to save career stats");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[PlayerCareerStats] Save error: {e.Message}");
                // The task faults, so a caller that checks it (the match-result save) can retry.
                throw;
            }
        }

        [ContextMenu("Debug: Print Career Stats")]
        public void DebugPrintCareerStats()
        {
            Debug.Log($"=== CAREER STATS ===");
            Debug.Log($"Total Kills: {careerStats.totalKills} (Headshots: {careerStats.totalHeadshots})");
            Debug.Log($"Total Deaths: {careerStats.totalDeaths}");
            Debug.Log($"K/D Ratio: {careerStats.GetOverallKDRatio():F2}");
            Debug.Log($"Human Kills: {careerStats.humanKills}, Bot Kills: {careerStats.botKills}");
            Debug.Log($"Total Matches: {careerStats.totalMatches}, Wins: {careerStats.totalWins}");
            Debug.Log($"Playtime: {careerStats.totalPlaytimeHours:F1} hours");
        }

        [ContextMenu("Debug: Print Session Stats")]
        public void DebugPrintSessionStats()
        {
            Debug.Log($"=== SESSION STATS ===");
            Debug.Log($"Kills: {sessionStats.totalKills} (Headshots: {sessionStats.totalHeadshots})");
            Debug.Log($"Deaths: {sessionStats.totalDeaths}");
            Debug.Log($"K/D Ratio: {sessionStats.GetOverallKDRatio():F2}");
            Debug.Log($"Damage Dealt: {sessionStats.totalDamageDealt:F0}");
        }

        /// <summary>
        /// These test entries go through the normal Record methods, which do nothing on a
        /// non-owner.
        /// </summary>
        [ContextMenu("Debug: Test Kill")]
        public void DebugTestKill()
        {
            RecordKill(WeaponNames.M4A1, true, false, 100f);
        }

        [ContextMenu("Debug: Test Death")]
        public void DebugTestDeath()
        {
            RecordDeath(false, 75f);
        }

        [ContextMenu("Debug: Force Save Now")]
        public void DebugForceSave()
        {
            Debug.Log($"[PlayerCareerStats] *** FORCE SAVING CAREER STATS ***");
            // Bypasses the scheduler, so neither the rate limit nor the save flags apply to this
            // call.
            SaveToCloud();
        }

        [ContextMenu("Debug: Check Save Prerequisites")]
        public void DebugCheckSavePrerequisites()
        {
            Debug.Log($"=== SAVE PREREQUISITES CHECK ===");
            Debug.Log($"IsOwner: {IsOwner}");
            Debug.Log($"BootstrapManager.IsSignedIn: {BootstrapManager.IsSignedIn}");
            Debug.Log($"CloudSaveManager.I != null: {CloudSaveManager.I != null}");
            if (CloudSaveManager.I != null)
            {
                Debug.Log($"CloudSaveManager.I.IsLoaded: {CloudSaveManager.I.IsLoaded}");
            }
            Debug.Log($"Career kills to save: {careerStats.totalKills}");
            Debug.Log($"Weapon stats count: {careerWeaponStats.Count}");
            Debug.Log($"Game mode stats count: {careerGameModeStats.Count}");
        }

        [ContextMenu("Debug: Test Cloud Load")]
        public void DebugTestCloudLoad()
        {
            Debug.Log($"[PlayerCareerStats] *** TESTING CLOUD LOAD ***");
            // Runs the load again, overwriting career entries from the cloud data; if sign-in or
            // the cloud manager is not ready it keeps polling in the background.
            LoadFromCloud();
        }

        private void OnDestroy()
        {
            if (weaponHandler != null)
                weaponHandler.OnWeaponEquipped -= OnWeaponEquipped;

            // The events are static, so they are left whether or not the manager is still there.
            // Removing a handler that was never added has no effect.
            PersistentGameManager.OnGameEnded -= OnGameEnded;
            PersistentGameManager.OnGameStateChanged -= OnGameStateChanged;
        }
    }
}
