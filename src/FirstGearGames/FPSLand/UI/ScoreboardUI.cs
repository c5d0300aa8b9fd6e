using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FirstGearGames.FPSLand.GameModes;

namespace FirstGearGames.FPSLand.UI
{
    /// <summary>
    /// Scoreboard UI that displays player rankings and statistics
    /// Shows team rankings for team games, individual rankings for FFA/Bot modes
    /// </summary>
    public class ScoreboardUI : MonoBehaviour
    {
        [Header("Scoreboard Panel")]
        [SerializeField] private GameObject _scoreboardPanel;
        [SerializeField] private CanvasGroup _scoreboardCanvasGroup;
        
        [Header("Team Mode Layout")]
        [SerializeField] private GameObject _teamModeLayout;
        [SerializeField] private Transform _redTeamContainer;
        [SerializeField] private Transform _blueTeamContainer;
        [SerializeField] private TextMeshProUGUI _redTeamHeader;
        [SerializeField] private TextMeshProUGUI _blueTeamHeader;
        
        [Header("FFA Mode Layout")]
        [SerializeField] private GameObject _ffaModeLayout;
        [SerializeField] private Transform _ffaPlayerContainer;
        [SerializeField] private TextMeshProUGUI _ffaHeader;
        
        [Header("Player Row Prefab")]
        [SerializeField] private GameObject _playerRowPrefab;
        
        [Header("Settings")]
        [SerializeField] private bool _showOnMatchEnd = true;
        [SerializeField] private float _fadeSpeed = 5f;
        
        // Internal state
        private bool _isVisible = false;
        private bool _isMatchEnded = false;
        private GameModeType _currentGameMode = GameModeType.FreeForAll;
        
        // Player row management
        private List<GameObject> _activePlayerRows = new List<GameObject>();
        
        private void Start()
        {
            Initialize();
        }
        
        private void Update()
        {
            HandleInput();
            UpdateVisibility();
        }
        
        private void OnDestroy()
        {
            // Unsubscribe from events
            NetworkGameManager.OnPlayerScoresUpdated -= OnPlayerScoresUpdated;
            // Static events hold a reference to this component, so every subscription made in
            // Initialize must be removed here. Otherwise handlers keep firing on a destroyed
            // object.
            PersistentGameManager.OnGameStateChanged -= OnGameStateChanged;
            PersistentGameManager.OnGameSettingsChanged -= OnGameSettingsChanged;
            PersistentGameManager.OnGameEnded -= OnGameEnded;
        }
        
        /// <summary>
        /// Initialize scoreboard UI
        /// </summary>
        private void Initialize()
        {
            // Subscribe to game events
            NetworkGameManager.OnPlayerScoresUpdated += OnPlayerScoresUpdated;
            PersistentGameManager.OnGameStateChanged += OnGameStateChanged;
            PersistentGameManager.OnGameSettingsChanged += OnGameSettingsChanged;
            PersistentGameManager.OnGameEnded += OnGameEnded;
            
            // Hide scoreboard initially
            if (_scoreboardPanel != null)
            {
                // Starting inactive with a visibility of false means the first Update keeps it
                // hidden. Alpha still starts wherever the CanvasGroup was set in the scene.
                _scoreboardPanel.SetActive(false);
            }
            
            // Initialize layout based on current game mode
            if (PersistentGameManager.Instance != null)
            {
                // Without an instance the mode stays FreeForAll until OnGameSettingsChanged
                // reports otherwise.
                _currentGameMode = PersistentGameManager.Instance.CurrentGameMode;
            }
            
            SetupLayoutForGameMode();
            
            Debug.Log($"[ScoreboardUI] Initialized for game mode: {_currentGameMode}");
        }
        
        /// <summary>
        /// Setup UI layout based on current game mode
        /// </summary>
        private void SetupLayoutForGameMode()
        {
            // Every mode other than FreeForAll counts as a team mode, so a new mode value gets the
            // two-column red/blue layout unless this test is changed.
            bool isTeamMode = _currentGameMode != GameModeType.FreeForAll;
            
            if (_teamModeLayout != null)
            {
                _teamModeLayout.SetActive(isTeamMode);
            }
            
            if (_ffaModeLayout != null)
            {
                _ffaModeLayout.SetActive(!isTeamMode);
            }
            
            // Update headers
            if (isTeamMode)
            {
                UpdateTeamHeaders();
            }
            else
            {
                UpdateFFAHeader();
            }
        }
        
        /// <summary>
        /// Handle input for toggling scoreboard
        /// </summary>
        private void HandleInput()
        {
            // Don't allow toggling if match has ended
            if (_isMatchEnded)
                return;
            
            // Tab key toggles scoreboard
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                Debug.Log("[ScoreboardUI] *** TAB KEY PRESSED ***");
                ToggleScoreboard();
            }
            
            // P key as FORCE toggle (for testing)
            if (Input.GetKeyDown(KeyCode.P))
            {
                Debug.Log("[ScoreboardUI] *** P KEY PRESSED - FORCE TOGGLE ***");
                ToggleScoreboard();
            }
        }
        
        /// <summary>
        /// Toggle scoreboard visibility
        /// </summary>
        public void ToggleScoreboard()
        {
            // Don't allow toggling if match has ended
            if (_isMatchEnded)
                return;
            
            _isVisible = !_isVisible;
            
            Debug.Log($"[ScoreboardUI] Toggled scoreboard: {_isVisible}");
            
            // Request/refresh scoreboard data when toggled
            var networkManager = UnityEngine.Object.FindObjectOfType<NetworkGameManager>();
            if (networkManager != null)
            {
                var scores = networkManager.PlayerScores;
                Debug.Log($"[ScoreboardUI] Found NetworkGameManager with {scores.Length} player scores");
                
                foreach (var score in scores)
                {
                    Debug.Log($"  Player: {score.playerName} - Kills: {score.kills}, Deaths: {score.deaths}");
                }
                
                // Always refresh, even if we have no scores
                RefreshScoreboard(scores);
            }
            else
            {
                Debug.LogError("[ScoreboardUI] NetworkGameManager not found!");
            }
        }

        /// <summary>
        /// Show scoreboard
        /// </summary>
        public void ShowScoreboard()
        {
            _isVisible = true;
        }
        
        /// <summary>
        /// Hide scoreboard
        /// </summary>
        public void HideScoreboard()
        {
            // Don't allow hiding if match has ended (stay visible for victory screen)
            if (_isMatchEnded)
                return;
                
            _isVisible = false;
        }
        
        /// <summary>
        /// Update scoreboard visibility
        /// </summary>
        private void UpdateVisibility()
        {
            // The match-ended flag keeps the panel up even when _isVisible is false, so game over
            // cannot be faded out by a stray toggle or hide.
            bool shouldShowPanel = _isVisible || _isMatchEnded;
            
            if (_scoreboardPanel != null)
            {
                // Checking activeInHierarchy avoids calling SetActive every frame. If a parent is
                // inactive this still calls SetActive(true) each frame with no effect.
                if (shouldShowPanel && !_scoreboardPanel.activeInHierarchy)
                {
                    _scoreboardPanel.SetActive(true);
                }
                
                // Smooth fade using canvas group
                if (_scoreboardCanvasGroup != null)
                {
                    float targetAlpha = shouldShowPanel ? 1f : 0f;
                    // Unscaled time keeps the fade moving when time scale is zero, such as a
                    // paused or ended match. At the default speed of 5, a full fade from 1 to 0
                    // takes 0.2 seconds.
                    _scoreboardCanvasGroup.alpha = Mathf.MoveTowards(_scoreboardCanvasGroup.alpha, 
                        targetAlpha, _fadeSpeed * Time.unscaledDeltaTime);
                    
                    // Hide panel when fully faded and not visible
                    if (!shouldShowPanel && _scoreboardCanvasGroup.alpha <= 0.01f)
                    {
                        // The panel is deactivated only once alpha is near zero, so hiding first
                        // fades out instead of vanishing at once. Showing reactivates it above,
                        // then fades in from the current alpha.
                        _scoreboardPanel.SetActive(false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Handle player scores update
        /// </summary>
        private void OnPlayerScoresUpdated(PlayerScoreData[] playerScores)
        {
            Debug.Log($"[ScoreboardUI] *** RECEIVED SCORE UPDATE *** {playerScores.Length} players");
            foreach (var score in playerScores)
            {
                Debug.Log($"  {score.playerName}: {score.kills}K/{score.deaths}D");
            }

            RefreshScoreboard(playerScores);
        }
        
        /// <summary>
        /// Handle game state changes
        /// </summary>
        private void OnGameStateChanged(GameState newState)
        {
            Debug.Log($"[ScoreboardUI] Game state changed to: {newState}");
            
            if (newState == GameState.GameOver)
            {
                // Setting the ended flag before requesting scores locks out Tab/P toggling and
                // HideScoreboard for the rest of the game-over state.
                _isMatchEnded = true;
                _isVisible = true; // Always show on game over
                
                if (_showOnMatchEnd)
                {
                    // Request final scores
                    RequestLatestScores();
                }
            }
            else
            {
                // Any state other than GameOver unlocks toggling. Only the move to InGame also
                // forces the panel closed, so other states keep whatever visibility was last set.
                _isMatchEnded = false;
                
                // Hide scoreboard when game starts
                if (newState == GameState.InGame)
                {
                    _isVisible = false;
                }
            }
        }
        
        /// <summary>
        /// Handle game settings changes
        /// </summary>
        private void OnGameSettingsChanged(GameModeType gameMode, string mapName)
        {
            // The layout is rebuilt only on an actual mode change. Rows already shown stay in the
            // old container until the next refresh.
            if (_currentGameMode != gameMode)
            {
                _currentGameMode = gameMode;
                SetupLayoutForGameMode();
                Debug.Log($"[ScoreboardUI] Game mode changed to: {gameMode}");
            }
        }
        
        /// <summary>
        /// Handle game ended
        /// </summary>
        private void OnGameEnded(string winner)
        {
            Debug.Log($"[ScoreboardUI] Game ended: {winner}");
            // This sets the same lock as the GameOver state, so either event alone keeps the
            // scoreboard on screen.
            _isMatchEnded = true;
            _isVisible = true;
        }
        
        /// <summary>
        /// Refresh scoreboard with current player scores
        /// </summary>
        private void RefreshScoreboard(PlayerScoreData[] playerScores)
        {
            // Old rows are always cleared first, so an empty or null score list leaves the board
            // blank rather than showing stale rows.
            ClearPlayerRows();
            
            if (playerScores == null || playerScores.Length == 0)
            {
                Debug.Log("[ScoreboardUI] No player scores to display");
                return;
            }
            
            if (_currentGameMode == GameModeType.FreeForAll)
            {
                // FFA: Show sorted by kills only
                PopulateFFAScoreboard(playerScores);
            }
            else
            {
                // Team games: Show teams separately
                PopulateTeamScoreboard(playerScores);
            }
        }
        
        /// <summary>
        /// Populate FFA scoreboard (sorted by kills)
        /// </summary>
        private void PopulateFFAScoreboard(PlayerScoreData[] playerScores)
        {
            if (_ffaPlayerContainer == null || _playerRowPrefab == null)
                return;
            
            // Sort by kills
            var sortedScores = new PlayerScoreData[playerScores.Length];
            // The sort works on a copy, so the caller's array, which may be the manager's live
            // PlayerScores, keeps its order.
            System.Array.Copy(playerScores, sortedScores, playerScores.Length);
            // Descending by kills only. Array.Sort is not stable, so players with equal kills may
            // swap ranks between refreshes.
            System.Array.Sort(sortedScores, (a, b) => b.kills.CompareTo(a.kills));
            
            // Create player rows
            for (int i = 0; i < sortedScores.Length; i++)
            {
                CreatePlayerRow(sortedScores[i], _ffaPlayerContainer, i + 1);
            }
            
            // Update header with leader info
            if (_ffaHeader != null && sortedScores.Length > 0)
            {
                // sortedScores[0] is the top killer. On a tie, whichever tied player the sort puts
                // first is named as leader.
                var leader = sortedScores[0];
                _ffaHeader.text = $"Leaderboard - {leader.playerName} Leading ({leader.kills} kills)";
            }
        }
        
        /// <summary>
        /// Populate team scoreboard (each team sorted by kills)
        /// </summary>
        private void PopulateTeamScoreboard(PlayerScoreData[] playerScores)
        {
            if (_redTeamContainer == null || _blueTeamContainer == null || _playerRowPrefab == null)
                return;
            
            // Separate by team
            var redTeam = new List<PlayerScoreData>();
            var blueTeam = new List<PlayerScoreData>();
            
            foreach (var player in playerScores)
            {
                // A player on neither Red nor Blue is left out of the team layout entirely and is
                // not counted in either header.
                if (player.team == TeamType.Red)
                    redTeam.Add(player);
                else if (player.team == TeamType.Blue)
                    blueTeam.Add(player);
            }
            
            // Sort both teams by kills (descending)
            redTeam.Sort((a, b) => b.kills.CompareTo(a.kills));
            // List.Sort is also unstable, so tied players within a team can change order between
            // refreshes.
            blueTeam.Sort((a, b) => b.kills.CompareTo(a.kills));
            
            // Create red team rows
            for (int i = 0; i < redTeam.Count; i++)
            {
                // Ranks restart at 1 in each team, so each team has its own #1, and that row gets
                // the leader tint.
                CreatePlayerRow(redTeam[i], _redTeamContainer, i + 1);
            }
            
            // Create blue team rows  
            for (int i = 0; i < blueTeam.Count; i++)
            {
                CreatePlayerRow(blueTeam[i], _blueTeamContainer, i + 1);
            }
            
            // Update team headers with player counts
            UpdateTeamHeaders(redTeam.Count, blueTeam.Count);
        }
        
        /// <summary>
        /// Create a player row in the specified container
        /// </summary>
        private void CreatePlayerRow(PlayerScoreData player, Transform parent, int rank)
        {
            Debug.Log($"[ScoreboardUI] Creating row for {player.playerName} (rank {rank}) in container {parent?.name}");
            
            if (_playerRowPrefab == null)
            {
                Debug.LogError("[ScoreboardUI] Player row prefab is NULL!");
                return;
            }
            
            if (parent == null)
            {
                Debug.LogError("[ScoreboardUI] Parent container is NULL!");
                return;
            }
                
            GameObject rowObj = Instantiate(_playerRowPrefab, parent);
            Debug.Log($"[ScoreboardUI] Instantiated row object: {rowObj?.name}");
            
            ScoreboardPlayerRow rowComponent = rowObj.GetComponent<ScoreboardPlayerRow>();
            
            if (rowComponent != null)
            {
                Debug.Log($"[ScoreboardUI] Found ScoreboardPlayerRow component, using it");
                rowComponent.SetPlayerData(player, rank);
            }
            else
            {
                Debug.Log($"[ScoreboardUI] No ScoreboardPlayerRow component, using direct text update");
                // Fallback: use TextMeshPro components directly
                UpdatePlayerRowDirect(rowObj, player, rank);
            }
            
            _activePlayerRows.Add(rowObj);
            Debug.Log($"[ScoreboardUI] Row created successfully. Total active rows: {_activePlayerRows.Count}");
        }
        
        /// <summary>
        /// Update player row directly without component (fallback)
        /// </summary>
        private void UpdatePlayerRowDirect(GameObject rowObj, PlayerScoreData player, int rank)
        {
            Debug.Log($"[ScoreboardUI] UpdatePlayerRowDirect for {player.playerName}");
            
            // Get all TextMeshPro components in order
            TextMeshProUGUI[] texts = rowObj.GetComponentsInChildren<TextMeshProUGUI>();
            
            // Debug show what we found
            Debug.Log($"[ScoreboardUI] Found {texts.Length} TextMeshPro components in row");
            
            // This fallback depends on the child text order in the prefab: rank, name, kills,
            // deaths, and optionally K/D fifth. Fewer than four texts leaves the row's text unset.
            if (texts.Length >= 4) // At least rank, name, kills, deaths
            {
                texts[0].text = $"#{rank}";
                texts[1].text = player.playerName;
                texts[2].text = player.kills.ToString();
                texts[3].text = player.deaths.ToString();
                
                Debug.Log($"[ScoreboardUI] Set text values: #{rank}, {player.playerName}, {player.kills}, {player.deaths}");
                
                // KD ratio if available
                if (texts.Length >= 5)
                {
                    texts[4].text = player.GetKDRatioString();
                }
            }
            else
            {
                Debug.LogWarning($"[ScoreboardUI] Row prefab only has {texts.Length} text components, need at least 4");
            }
            
            // Apply basic styling
            if (player.isBot)
            {
                // Bot rows are greyed even when the text fields could not be filled.
                foreach (var text in texts)
                {
                    text.color = Color.gray;
                }
            }
        }
        
        /// <summary>
        /// Clear all player rows
        /// </summary>
        private void ClearPlayerRows()
        {
            foreach (var row in _activePlayerRows)
            {
                if (row != null)
                {
                    // DestroyImmediate removes the rows in this same frame. Newly created rows
                    // then take the layout slots at once instead of sitting beside rows that are
                    // still pending destruction.
                    DestroyImmediate(row);
                }
            }
            // The list owns every spawned row. Rows destroyed elsewhere turn into Unity nulls,
            // which the null check above skips before the list is cleared.
            _activePlayerRows.Clear();
        }
        
        /// <summary>
        /// Update team headers with player counts and colors
        /// </summary>
        private void UpdateTeamHeaders(int redCount = -1, int blueCount = -1)
        {
            if (_redTeamHeader != null)
            {
                string redHeader = "Red Team";
                if (redCount >= 0)
                {
                    redHeader += $" ({redCount})";
                }
                _redTeamHeader.text = redHeader;
                _redTeamHeader.color = Color.red;
            }
            
            if (_blueTeamHeader != null)
            {
                string blueHeader = "Blue Team";
                if (blueCount >= 0)
                {
                    blueHeader += $" ({blueCount})";
                }
                _blueTeamHeader.text = blueHeader;
                _blueTeamHeader.color = Color.cyan;
            }
        }
        
        /// <summary>
        /// Update FFA header
        /// </summary>
        private void UpdateFFAHeader()
        {
            if (_ffaHeader != null)
            {
                _ffaHeader.text = "Free For All - Leaderboard";
                _ffaHeader.color = Color.white;
            }
        }
        
        /// <summary>
        /// Request latest scores from network manager
        /// </summary>
        public void RequestLatestScores()
        {
            var networkManager = UnityEngine.Object.FindObjectOfType<NetworkGameManager>();
            if (networkManager != null)
            {
                Debug.Log("[ScoreboardUI] Requesting latest scores from NetworkGameManager");
                // The host gets no score broadcast (ObserversPlayerScoresUpdated skips the server),
                // so the final rows are read here.
                RefreshScoreboard(networkManager.PlayerScores);
            }
        }
        
        /// <summary>
        /// Set match ended state (prevents manual closing)
        /// </summary>
        public void SetMatchEnded(bool ended)
        {
            // Passing false unlocks toggling but leaves _isVisible unchanged, so the panel stays
            // open until it is toggled or hidden.
            _isMatchEnded = ended;
            if (ended)
            {
                _isVisible = true;
            }
        }
        
        /// <summary>
        /// Whether scoreboard is currently visible
        /// </summary>
        public bool IsVisible => _isVisible || _isMatchEnded;
        
        // Context menu debug methods
        [ContextMenu("Debug: Toggle Scoreboard")]
        public void DebugToggleScoreboard()
        {
            ToggleScoreboard();
        }
        
        [ContextMenu("Debug: Show Test Data")]
        public void DebugShowTestData()
        {
            // Create test player data
            PlayerScoreData[] testData = new PlayerScoreData[]
            {
                new PlayerScoreData(0, "TestPlayer1", TeamType.Red, false),
                new PlayerScoreData(-2, "Bot_Sniper", TeamType.Blue, true),
                new PlayerScoreData(1, "TestPlayer2", TeamType.Red, false),
                new PlayerScoreData(-3, "Bot_Assault", TeamType.Blue, true)
            };
            
            // Add some test stats
            testData[0].AddKill(true, 100f);
            testData[0].AddKill(false, 85f);
            testData[1].AddKill(false, 90f);
            testData[1].AddDeath(100f);
            testData[2].AddDeath(85f);
            testData[3].AddDeath(90f);
            
            // Test data bypasses the network manager. Toggling afterward replaces it with real
            // scores.
            RefreshScoreboard(testData);
            ShowScoreboard();
        }
    }
}
