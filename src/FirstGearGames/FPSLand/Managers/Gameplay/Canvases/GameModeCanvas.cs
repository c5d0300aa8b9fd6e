/*
 * Runs the lobby and match canvas of a networked game. It listens to static events from
 * PersistentGameManager, MapLoader and CustomPlayerSpawner and switches between the lobby,
 * loading, HUD, pause, respawn and game-over panels. Awake calls FirstInitialize, which subscribes
 * the handlers, wires the buttons and bot controls, and picks a starting panel from the active
 * scene name and the manager's state; OnDestroy removes the same subscriptions. The Show methods
 * own the shared flags _canPause, _isPaused and _playerInputDisabled along with cursor lock and
 * time scale. Update polls for objects that arrive late and repairs placeholder text, and the
 * lobby and bot controls write each change straight back to PersistentGameManager.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Managing.Timing;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.UI;

namespace FirstGearGames.FPSLand.Managers.Gameplay.Canvases
{
    public class GameModeCanvas : MonoBehaviour
    {
        /// <summary>
        /// Declared in the same order as the four option strings SetupBotControls puts in the
        /// difficulty dropdown, so a dropdown index and an enum value cast directly into each
        /// other: index 2 is Hard. Reordering either side breaks that mapping.
        /// </summary>
        public enum BotDifficulty { Easy, Normal, Hard, Expert }
        
        [Header("HUD Elements")]
        [SerializeField] private TextMeshProUGUI _gameStateText;
        [SerializeField] private TextMeshProUGUI _gameTimerText;
        [SerializeField] private TextMeshProUGUI _redScoreText;
        [SerializeField] private TextMeshProUGUI _blueScoreText;
        [SerializeField] private TextMeshProUGUI _gameModeText;
        [SerializeField] private TextMeshProUGUI _mapNameText;
        
        [Header("Player Stats")]
        [SerializeField] private TextMeshProUGUI _playerXPText;
        [SerializeField] private TextMeshProUGUI _playerLevelText;
        [SerializeField] private Slider _xpProgressBar;
        
        [Header("Lobby Elements")]
        [SerializeField] private GameObject _lobbyPanel;
        [SerializeField] private TMP_Dropdown _gameModeDropdown;
        [SerializeField] private TMP_Dropdown _mapDropdown;
        [SerializeField] private Button _startGameButton;
        [SerializeField] private TextMeshProUGUI _playerCountText;
        
        [Header("Game Over Elements")]
        [SerializeField] private GameObject _gameOverPanel;
        [SerializeField] private TextMeshProUGUI _winnerText;
        [SerializeField] private TextMeshProUGUI _finalScoreText;
        [SerializeField] private Button _gameOverExitButton;
        
        [Header("Loading Elements")]
        [SerializeField] private GameObject _loadingPanel;
        [SerializeField] private TextMeshProUGUI _loadingText;
        [SerializeField] private Slider _loadingProgressBar;
        
        [Header("Exit/Pause Elements")]
        [SerializeField] private GameObject _pausePanel;
        [SerializeField] private Button _resumeButton;
        [SerializeField] private Button _exitToLobbyButton;
        [SerializeField] private Button _quitGameButton;
        
        [Header("Weapon Customization")]
        [SerializeField] private Button _openWeaponCustomizationButton;
        public WeaponSkinUI weaponSkinUI;
        
        [Header("Bot Settings")]
        [SerializeField] private Toggle _enableBotsToggle;
        [SerializeField] private Slider _botCountSlider;
        [SerializeField] private TextMeshProUGUI _botCountText;
        [SerializeField] private TMP_Dropdown _botDifficultyDropdown;
        [SerializeField] private Toggle _autoBalanceBotsToggle;
        
        [Header("Respawn Elements")]
        [SerializeField] private GameObject _respawnPanel;
        [SerializeField] private Button _respawnButton;
        [SerializeField] private TextMeshProUGUI _respawnText;
        
        [Header("Kill Display UI")]
        [SerializeField] private GameObject _killDisplayPanel;
        [SerializeField] private TextMeshProUGUI _killMessageText;
        [SerializeField] private TextMeshProUGUI _killerNameText;
        [SerializeField] private Image _killerTeamBackground;
        
        [Header("Kill Display Settings")]
        [SerializeField] private Color _redTeamColor = Color.red;
        [SerializeField] private Color _blueTeamColor = Color.blue;
        [SerializeField] private Color _ffaColor = Color.gray;
        [SerializeField] private Color _unknownKillerColor = Color.white;
        
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Only ShowHUD sets this to true, and the lobby and game-over paths set it to false.
        /// HandleEscapeKey needs it, together with the InGame state, before Escape can open the
        /// pause panel.
        /// </summary>
        private bool _canPause = true;
        private CustomPlayerSpawner _localPlayerSpawner;
        /// <summary>
        /// Health of the current local character, replaced in PlayerSpawner_OnCharacterUpdated. Its
        /// death and respawn events are unsubscribed there and in OnDestroy, so only one character
        /// feeds the kill display at a time.
        /// </summary>
        private Health _localPlayerHealth;
        
        /// <summary>
        /// _playerInputDisabled guards DisablePlayerInput and EnablePlayerInput, so each acts only
        /// when the state actually flips.
        /// </summary>
        [Header("Input Management")]
        private bool _playerInputDisabled = false;
        
        private GameConfiguration _gameConfig;
        private PlayerStats _localPlayerStats;
        /// <summary>
        /// Local copy of the game state. The state-changed handler, DetermineInitialUIState and
        /// ForceCompleteUIReset write it. Escape handling, the respawn cursor restore, the
        /// server-only UI and the delayed loading hide all read this copy instead of asking the
        /// manager.
        /// </summary>
        private GameState _currentGameState;
        private NetworkGameManager _networkGameManager;
        
        // Bot settings variables
        private bool _botsEnabled = true;
        /// <summary>
        /// The bot fields start from these defaults, and SetupBotControls overwrites them from
        /// PersistentGameManager when one exists. Every control change updates one field and then
        /// pushes all four values together through SetBotSettings.
        /// </summary>
        private int _maxBotCount = 6;
        private BotDifficulty _botDifficulty = BotDifficulty.Normal;
        private bool _autoBalanceBots = true;
        
        /// <summary>
        /// Reflects the local pause menu only. PauseGame leaves Time.timeScale alone, so the game
        /// keeps running while the menu is open.
        /// </summary>
        public bool IsGamePaused => _isPaused;
        private bool _isPaused = false;
        
        // Reference to AISpawner for bot settings
        private AISpawner _aiSpawner;
        
        /// <summary>
        /// Re-entrancy flag for OnPreGameStatusChanged. It is set before any work and cleared in a
        /// finally block, so an exception still resets it.
        /// </summary>
        private bool _isHandlingStatusChange;
        
        /// <summary>
        /// Only opens the skin UI. CloseAllUIPanels closes it when Escape is pressed while it is
        /// open.
        /// </summary>
        private void OpenWeaponCustomization()
        {
            if (weaponSkinUI != null)
            {
                weaponSkinUI.OpenWeaponCustomization();
                Debug.Log($"[GameModeCanvas] Opened weapon customization UI");
            }
            else
            {
                Debug.LogError($"[GameModeCanvas] WeaponSkinUI reference is null!");
            }
        }
        
        /// <summary>
        /// FirstInitialize runs first, so the subscriptions and a starting panel exist before the
        /// scene-specific step overrides that panel. The lobby test is a case-sensitive substring
        /// match on the scene name. In a lobby scene, ShowLobby is applied again after 0.1 s of
        /// scaled time. In other scenes, when the manager is in Lobby or Starting, the text
        /// DetermineInitialUIState chose, such as "Preparing game...", is replaced with "Loading "
        /// plus the map name.
        /// </summary>
        private void Awake()
        {
            string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            Debug.Log($"[GameModeCanvas] Awake in scene: {sceneName}");
            
            FirstInitialize();
            
            // *** SCENE-SPECIFIC INITIALIZATION ***
            if (sceneName.Contains("Lobby"))
            {
                Debug.Log("[GameModeCanvas] *** LOBBY SCENE - FORCING LOBBY UI AFTER INIT ***");
                Invoke(nameof(ForceLobbyUIAfterInit), 0.1f);
            }
            else
            {
                // *** CHECK GAME STATE BEFORE SHOWING LOADING PANEL ***
                var persistentManager = PersistentGameManager.Instance;
                if (persistentManager != null)
                {
                    var currentState = persistentManager.CurrentState;
                    
                    // Only show loading panel if we actually need to load something
                    if (currentState == GameState.Lobby || currentState == GameState.Starting)
                    {
                        Debug.Log("[GameModeCanvas] *** SHOWING LOADING PANEL IMMEDIATELY ON SCENE LOAD ***");
                        ShowLoading("Loading " + persistentManager.CurrentMapName + "...");
                    }
                }
            }
        }
        
        /// <summary>
        /// Target of the delayed Invoke from Awake. Running ShowLobby at this point also stops
        /// every coroutine on this component.
        /// </summary>
        private void ForceLobbyUIAfterInit()
		{
			Debug.Log("[GameModeCanvas] *** FORCING LOBBY UI AFTER INITIALIZATION ***");
			ShowLobby();
			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// Removes every static subscription made in FirstInitialize. Because these events are
        /// static, a missed removal would keep invoking handlers on this destroyed component.
        /// Button listeners, the health subscriptions and the bot control listeners are removed
        /// here as well.
        /// </summary>
        private void OnDestroy()
        {
            CustomPlayerSpawner.OnCharacterUpdated -= PlayerSpawner_OnCharacterUpdated;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnUnitySceneLoaded;
            
            PersistentGameManager.OnGameStateChanged -= PersistentGameManager_OnGameStateChanged;
            PersistentGameManager.OnGameSettingsChanged -= PersistentGameManager_OnGameSettingsChanged;
            PersistentGameManager.OnScoreChanged -= PersistentGameManager_OnScoreChanged;
            PersistentGameManager.OnTimerChanged -= PersistentGameManager_OnTimerChanged;
            PersistentGameManager.OnGameStarted -= PersistentGameManager_OnGameStarted;
            PersistentGameManager.OnGameEnded -= PersistentGameManager_OnGameEnded;
            PersistentGameManager.OnPreGameStatusChanged -= OnPreGameStatusChanged;
            PersistentGameManager.OnPreGameStarted -= OnPreGameStarted;
            PersistentGameManager.OnPreGameEnded -= OnPreGameEnded;
            
            MapLoader.OnMapLoadStarted -= MapLoader_OnMapLoadStarted;
            MapLoader.OnMapLoadCompleted -= MapLoader_OnMapLoadCompleted;
            MapLoader.OnMapLoadFailed -= MapLoader_OnMapLoadFailed;
            
            if (_resumeButton != null) _resumeButton.onClick.RemoveListener(ResumeGame);
            if (_exitToLobbyButton != null) _exitToLobbyButton.onClick.RemoveListener(ExitToLobby);
            if (_quitGameButton != null) _quitGameButton.onClick.RemoveListener(QuitGame);
            if (_gameOverExitButton != null) _gameOverExitButton.onClick.RemoveListener(ExitToLobby);
            if (_openWeaponCustomizationButton != null) _openWeaponCustomizationButton.onClick.RemoveListener(OpenWeaponCustomization);
            
            if (_localPlayerHealth != null)
            {
                _localPlayerHealth.OnDeathWithAttacker -= OnPlayerDeathWithAttacker;
                _localPlayerHealth.OnRespawned -= OnPlayerRespawned;
            }
            
            if (_respawnButton != null) _respawnButton.onClick.RemoveListener(OnRespawnButtonClicked);
            CleanupBotControls();
        }
        
        /// <summary>
        /// The canvas group is made visible and the kill panel hidden before any event can fire.
        /// DetermineInitialUIState comes last, after every handler and button is wired.
        /// </summary>
        private void FirstInitialize()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            FirstGearGames.FPSLand.Utilities.Canvases.SetActive(_canvasGroup, true, true);
            
            // Initialize kill display UI
            InitializeKillDisplay();
            
            // Subscribe to events
            CustomPlayerSpawner.OnCharacterUpdated += PlayerSpawner_OnCharacterUpdated;
            // Unity's own sceneLoaded is handled too, so a lobby scene loaded later, while this
            // object still exists, gets the lobby UI again.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnUnitySceneLoaded;
            
            PersistentGameManager.OnGameStateChanged += PersistentGameManager_OnGameStateChanged;
            PersistentGameManager.OnGameSettingsChanged += PersistentGameManager_OnGameSettingsChanged;
            PersistentGameManager.OnScoreChanged += PersistentGameManager_OnScoreChanged;
            PersistentGameManager.OnTimerChanged += PersistentGameManager_OnTimerChanged;
            PersistentGameManager.OnGameStarted += PersistentGameManager_OnGameStarted;
            PersistentGameManager.OnGameEnded += PersistentGameManager_OnGameEnded;
            PersistentGameManager.OnPreGameStatusChanged += OnPreGameStatusChanged;
            PersistentGameManager.OnPreGameStarted += OnPreGameStarted;
            PersistentGameManager.OnPreGameEnded += OnPreGameEnded;
            
            // Subscribe to static map events directly
            MapLoader.OnMapLoadStarted += MapLoader_OnMapLoadStarted;
            MapLoader.OnMapLoadCompleted += MapLoader_OnMapLoadCompleted;
            MapLoader.OnMapLoadFailed += MapLoader_OnMapLoadFailed;
            
            // Setup pause menu buttons
            SetupPauseMenu();
            
            SetupWeaponCustomizationButton();
            
            SetupBotControls();
            Debug.Log("[GameModeCanvas] FirstInitialize complete!");
            
            DetermineInitialUIState();
        }
        
        
        /// <summary>
        /// Adds the listener once per FirstInitialize; OnDestroy removes it.
        /// </summary>
        private void SetupWeaponCustomizationButton()
        {
            if (_openWeaponCustomizationButton != null)
            {
                _openWeaponCustomizationButton.onClick.AddListener(OpenWeaponCustomization);
                Debug.Log($"[GameModeCanvas] Weapon customization button setup complete");
            }
            else
            {
                Debug.LogWarning($"[GameModeCanvas] Open weapon customization button is not assigned");
            }
        }
        
        // Unity scene loaded callback
        private void OnUnitySceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // The 0.1 s delay lets the loaded scene's own startup run first. Together with the
            // Invoke from Awake, the lobby UI can be applied twice; ShowLobby ends in the same
            // state each time.
            Debug.Log($"[GameModeCanvas] Unity scene loaded: {scene.name}");
            
            // *** FORCE LOBBY UI IN LOBBY SCENE ***
            if (scene.name.Contains("Lobby"))
            {
                Debug.Log("[GameModeCanvas] *** LOBBY SCENE LOADED - FORCING LOBBY UI ***");
                Invoke(nameof(ForceLobbyUIAfterSceneLoad), 0.1f);
            }
        }
        
        // Force lobby UI after scene load
        private void ForceLobbyUIAfterSceneLoad()
		{
			Debug.Log("[GameModeCanvas] *** FORCING LOBBY UI AFTER SCENE LOAD ***");
			ShowLobby();
			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// Receives the pre-game status text, including the status OnStartButtonClicked raises
        /// itself. In a lobby scene, an empty status or one mentioning the lobby restores the lobby
        /// panel. Elsewhere, an empty status is ignored and any other text becomes the loading
        /// message.
        /// </summary>
        private void OnPreGameStatusChanged(string status)
		{
			// A status raised while this handler is still running returns at once, so code that
			// raises this event again from inside cannot recurse.
			if (_isHandlingStatusChange)
			{
				Debug.Log("[GameModeCanvas] Preventing recursion in OnPreGameStatusChanged");
				return;
			}

			_isHandlingStatusChange = true;

			try
			{
				Debug.Log("[GameModeCanvas] Pre-game status: '" + status + "'");

				string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

				if (sceneName.Contains("Lobby"))
				{
					// The check is case-sensitive. "Returning to lobby" matches and restores the
					// lobby, but "Lobby ready" does not, so that text would show as a loading
					// message.
					if (string.IsNullOrEmpty(status) || status.Contains("lobby"))
					{
						Debug.Log("[GameModeCanvas] *** IN LOBBY - SHOWING LOBBY UI ***");
						SetLobbyUIDirectly();
						return;
					}
				}

				if (string.IsNullOrEmpty(status))
				{
					Debug.Log("[GameModeCanvas] Empty status - ignoring");
					return;
				}

				ShowLoading(status);
				// Do not adjust weapon UI here
			}
			finally
			{
				_isHandlingStatusChange = false;
			}
		}
		
        /// <summary>
        /// A lighter version of ShowLobby. It does not stop coroutines or change canvas-group
        /// alpha, and it turns the loading panel off with GameObject.SetActive directly instead of
        /// through SetPanelActive.
        /// </summary>
        private void SetLobbyUIDirectly()
        {
            Debug.Log("[GameModeCanvas] *** SETTING LOBBY UI DIRECTLY ***");
            
            // Force hide loading panel with multiple methods
            if (_loadingPanel != null)
            {
                _loadingPanel.SetActive(false);
                if (_loadingText != null)
                {
                    _loadingText.text = "";
                }
            }
            
            // Hide other panels
            SetPanelActive(_gameOverPanel, false);
            SetPanelActive(_pausePanel, false);
            
            // Show lobby panel directly
            SetPanelActive(_lobbyPanel, true);
            // The lobby panel goes through SetPanelActive and is also activated as a GameObject,
            // so it is visible whether or not it carries a CanvasGroup.
            if (_lobbyPanel != null)
            {
                _lobbyPanel.SetActive(true);
            }
            
            // Set state flags
            _canPause = false;
            _isPaused = false;
            Time.timeScale = 1f;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            Debug.Log("[GameModeCanvas] *** LOBBY UI SET DIRECTLY - NO EVENTS TRIGGERED ***");
			// Do not adjust weapon UI here
        }
        
        
        // Force complete UI state reset
		    private void ForceCompleteUIReset()
		{
			Debug.Log("[GameModeCanvas] *** FORCING TARGETED UI RESET (PRESERVE LOBBY) ***");

			// Stopping every coroutine first means a pending loading hide, exit-button enable or
			// final-score fill cannot change the panels after the reset. Each transient panel is
			// hidden both ways and, if it has a CanvasGroup, made transparent and non-blocking;
			// the lobby panel gets the opposite treatment. _currentGameState is forced to Lobby
			// without telling PersistentGameManager, so the two can disagree until the next state
			// event.
			StopAllCoroutines();

			// Only hide transient panels. DO NOT touch weapon UI here.
			GameObject[] transientPanels = { _gameOverPanel, _loadingPanel, _pausePanel };
			foreach (GameObject panel in transientPanels)
			{
				if (panel == null) continue;

				Debug.Log($"[GameModeCanvas] Hiding panel: {panel.name}");

				SetPanelActive(panel, false);
				panel.SetActive(false);

				CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
				if (canvasGroup != null)
				{
					canvasGroup.alpha = 0f;
					canvasGroup.interactable = false;
					canvasGroup.blocksRaycasts = false;
				}
			}

			// Make sure lobby is the visible base panel
			if (_lobbyPanel != null)
			{
				Debug.Log("[GameModeCanvas] Explicitly showing lobby panel");
				SetPanelActive(_lobbyPanel, true);
				_lobbyPanel.SetActive(true);

				CanvasGroup lobbyCanvasGroup = _lobbyPanel.GetComponent<CanvasGroup>();
				if (lobbyCanvasGroup != null)
				{
					lobbyCanvasGroup.alpha = 1f;
					lobbyCanvasGroup.interactable = true;
					lobbyCanvasGroup.blocksRaycasts = true;
				}
			}

			// Clear loading text
			if (_gameStateText != null)
			{
				_gameStateText.text = "";
			}

			if (_loadingText != null)
			{
				_loadingText.text = "";
			}

			// State sync
			_currentGameState = GameState.Lobby;

			// Pause/time
			_canPause = false;
			_isPaused = false;

			Time.timeScale = 1f;
			UnityEngine.Cursor.lockState = CursorLockMode.None;
			UnityEngine.Cursor.visible = true;

			Debug.Log("[GameModeCanvas] Targeted UI reset complete - lobby should be visible");
			// Do not adjust weapon UI here
			}
            
		/// <summary>
		/// Pre-game start switches to the HUD, which also allows pausing and gives input back to
		/// the local player.
		/// </summary>
		private void OnPreGameStarted()
		{
			Debug.Log("[GameModeCanvas] Pre-game started - showing countdown");
			ShowHUD();
			// Do not adjust weapon UI here
			}
        
		private void OnPreGameEnded()
		{
			Debug.Log("[GameModeCanvas] Pre-game ended - game starting");
			// Do not adjust weapon UI here
			}
        
        
        /// <summary>
        /// The scene name wins over the manager's state: any scene whose name contains "Lobby"
        /// shows the lobby. In other scenes the manager's state picks the panel. Paused, and states
        /// without a case such as Intermission, leave the panels as they are. The generic
        /// "Loading..." panel appears only when there is no PersistentGameManager at all.
        /// </summary>
        private void DetermineInitialUIState()
		{
			string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
			Debug.Log("[GameModeCanvas] Determining UI state - Scene: " + sceneName);

			if (sceneName.Contains("Lobby"))
			{
				Debug.Log("[GameModeCanvas] *** FORCING LOBBY UI - IN LOBBY SCENE ***");
				ShowLobby();
				// Do not adjust weapon UI here
				return;
			}

			// Check PersistentGameManager state
			if (PersistentGameManager.Instance != null)
			{
				// The state is copied before the switch, so Escape handling and the other readers
				// of _currentGameState see it from the first frame.
				_currentGameState = PersistentGameManager.Instance.CurrentState;
				switch (PersistentGameManager.Instance.CurrentState)
				{
					case GameState.Lobby:
						ShowLoading("Preparing game...");
						break;
					case GameState.Starting:
						ShowLoading("Game starting...");
						break;
					case GameState.InGame:
						ShowHUD();
						break;
					case GameState.GameOver:
						ShowGameOver("Game Over");
						break;
					case GameState.Paused:
						break;
				}
				return;
			}

			ShowLoading("Loading...");

			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// Reads the four bot settings from PersistentGameManager when it exists and pushes them
        /// into the controls. It then writes the same four fields back through SetBotSettings, so
        /// the manager holds exactly what this component holds.
        /// </summary>
        private void SetupBotControls()
        {
            Debug.Log("[GameModeCanvas] Setting up bot controls...");
            
            // Load settings from PersistentGameManager first
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log("[GameModeCanvas] Loading bot settings from PersistentGameManager...");
                _botsEnabled = PersistentGameManager.Instance.BotsEnabled;
                _maxBotCount = PersistentGameManager.Instance.MaxBotCount;
                _botDifficulty = PersistentGameManager.Instance.BotDifficulty;
                _autoBalanceBots = PersistentGameManager.Instance.AutoBalanceBots;
                
                Debug.Log($"[GameModeCanvas] Loaded settings from PersistentGameManager:");
                Debug.Log($"  - Enabled: {_botsEnabled}");
                Debug.Log($"  - Max Count: {_maxBotCount}");
                Debug.Log($"  - Difficulty: {_botDifficulty}");
                Debug.Log($"  - Auto Balance: {_autoBalanceBots}");
            }
            else
            {
                Debug.Log("[GameModeCanvas] PersistentGameManager not available, using default settings");
            }
            
            // Setup bot count slider
            if (_botCountSlider != null)
            {
                Debug.Log($"[GameModeCanvas] Setting up bot count slider with value: {_maxBotCount}");
                // Each control's value is set before its listener is attached, so loading the
                // saved settings does not run the change handlers. The slider covers 0 to 12. A
                // saved count outside that range shows clamped on the slider but stays unchanged
                // in _maxBotCount until the slider is moved.
                _botCountSlider.minValue = 0;
                _botCountSlider.maxValue = 12;
                _botCountSlider.value = _maxBotCount;
                // RemoveAllListeners clears only runtime listeners, so running setup again does
                // not stack duplicate handlers.
                _botCountSlider.onValueChanged.RemoveAllListeners();
                _botCountSlider.onValueChanged.AddListener(OnBotCountChanged);
                UpdateBotCountText();
                Debug.Log($"[GameModeCanvas] Bot count slider configured with value: {_botCountSlider.value}");
            }
            
            // Setup bots enabled toggle
            if (_enableBotsToggle != null)
            {
                _enableBotsToggle.isOn = _botsEnabled;
                _enableBotsToggle.onValueChanged.RemoveAllListeners();
                _enableBotsToggle.onValueChanged.AddListener(OnEnableBotsToggled);
            }
            
            // Setup difficulty dropdown
            if (_botDifficultyDropdown != null)
            {
                // The options are rebuilt from a fixed list in BotDifficulty order, and the
                // current difficulty is selected by casting the enum to its index.
                _botDifficultyDropdown.ClearOptions();
                var difficultyOptions = new List<string> { "Easy", "Normal", "Hard", "Expert" };
                _botDifficultyDropdown.AddOptions(difficultyOptions);
                _botDifficultyDropdown.value = (int)_botDifficulty;
                _botDifficultyDropdown.onValueChanged.RemoveAllListeners();
                _botDifficultyDropdown.onValueChanged.AddListener(OnBotDifficultyChanged);
            }
            
            // Setup auto balance toggle
            if (_autoBalanceBotsToggle != null)
            {
                _autoBalanceBotsToggle.isOn = _autoBalanceBots;
                _autoBalanceBotsToggle.onValueChanged.RemoveAllListeners();
                _autoBalanceBotsToggle.onValueChanged.AddListener(OnAutoBalanceBotsToggled);
            }
            
            // Enable bot controls
            SetBotControlsInteractable(true);
            
            Debug.Log("[GameModeCanvas] Bot controls setup complete!");
            
            // Sync settings to PersistentGameManager for client access
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log("[GameModeCanvas] Performing initial sync to PersistentGameManager...");
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
            }
        }
        
        /// <summary>
        /// Polls once a second, up to ten tries (about ten seconds), for an AISpawner to appear. On
        /// success it stores the settings once through UpdateAISpawnerSettings and stops.
        /// </summary>
        private IEnumerator RetryFindAISpawner()
        {
            int attempts = 0;
            while (attempts < 10)
            {
                yield return new WaitForSeconds(1f);
                _aiSpawner = FindObjectOfType<AISpawner>();
                if (_aiSpawner != null)
                {
                    Debug.Log($"[GameModeCanvas] AISpawner found on attempt {attempts + 1}!");
                    UpdateAISpawnerSettings();
                    break;
                }
                attempts++;
            }
            
            if (_aiSpawner == null)
            {
                Debug.LogWarning("[GameModeCanvas] Could not find AISpawner after multiple attempts");
            }
        }
        
        /// <summary>
        /// Besides storing the flag, greys out or restores the count slider, the difficulty
        /// dropdown and the auto-balance toggle to match, then pushes all four settings.
        /// </summary>
        private void OnEnableBotsToggled(bool enabled)
        {
            _botsEnabled = enabled;
            Debug.Log($"[GameModeCanvas] Bots enabled: {enabled}");
            
            // Update interactable state of other controls
            SetBotControlsInteractable(enabled);
            
            // Sync to PersistentGameManager for clients
            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
            }
        }
        
        /// <summary>
        /// Whole numbers are not enforced on the slider here, so the float is rounded with
        /// Mathf.RoundToInt, which sends halves to the even neighbour: 3.6 becomes 4 and 2.5
        /// becomes 2. If the manager is missing, an error is logged and the new count stays local.
        /// </summary>
        private void OnBotCountChanged(float value)
        {
            _maxBotCount = Mathf.RoundToInt(value);
            Debug.Log($"[GameModeCanvas] *** SLIDER CHANGED *** Value: {value}, New maxBotCount: {_maxBotCount}");
            UpdateBotCountText();
            
            // Sync to PersistentGameManager for clients
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log($"[GameModeCanvas] Updating PersistentGameManager with new bot count: {_maxBotCount}");
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
            }
            else
            {
                Debug.LogError($"[GameModeCanvas] PersistentGameManager.Instance is NULL!");
            }
        }
        
        /// <summary>
        /// Casts the dropdown index straight to BotDifficulty, relying on the option order set in
        /// SetupBotControls: index 0 is Easy and index 3 is Expert.
        /// </summary>
        private void OnBotDifficultyChanged(int index)
        {
            _botDifficulty = (BotDifficulty)index;
            Debug.Log($"[GameModeCanvas] Bot difficulty changed to: {_botDifficulty}");
            
            // Sync to PersistentGameManager for clients
            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
            }
        }
        
        private void OnAutoBalanceBotsToggled(bool enabled)
        {
            _autoBalanceBots = enabled;
            Debug.Log($"[GameModeCanvas] Auto balance bots: {enabled}");
            
            // Sync to PersistentGameManager for clients
            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
            }
        }
        
        /// <summary>
        /// Editor context-menu diagnostic. It logs this component's bot fields, pushes them to
        /// PersistentGameManager again with before and after summaries, and logs what any AISpawner
        /// in the scene reports.
        /// </summary>
        [ContextMenu("Debug Bot Settings Flow")]
        public void DebugBotSettingsFlow()
        {
            Debug.Log("=== GAMEMODECANVAS BOT SETTINGS DEBUG ===");
            Debug.Log($"GameModeCanvas _maxBotCount: {_maxBotCount}");
            Debug.Log($"GameModeCanvas _botsEnabled: {_botsEnabled}");
            Debug.Log($"GameModeCanvas _botDifficulty: {_botDifficulty}");
            Debug.Log($"GameModeCanvas _autoBalanceBots: {_autoBalanceBots}");
            
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log($"PersistentGameManager found: {PersistentGameManager.Instance.GetBotSettingsInfo()}");
                
                // Force update
                Debug.Log("Forcing update to PersistentGameManager...");
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
                Debug.Log($"After update: {PersistentGameManager.Instance.GetBotSettingsInfo()}");
            }
            else
            {
                Debug.LogError("PersistentGameManager.Instance is NULL!");
            }
            
            var aiSpawner = FindObjectOfType<AISpawner>();
            if (aiSpawner != null)
            {
                Debug.Log($"AISpawner found: {aiSpawner.GetBotSettingsInfo()}");
            }
            else
            {
                Debug.Log("AISpawner not found in current scene");
            }
        }
        
        private void UpdateBotCountText()
        {
            if (_botCountText != null)
            {
                _botCountText.text = $"Max Bots: {_maxBotCount}";
            }
        }
        
        /// <summary>
        /// Covers the count slider, the difficulty dropdown and the auto-balance toggle, but not
        /// the enable toggle, so bots can always be switched back on. SetupBotControls calls this
        /// with true even when bots were loaded as disabled; only OnEnableBotsToggled ties the
        /// state to the toggle.
        /// </summary>
        private void SetBotControlsInteractable(bool interactable)
        {
            if (_botCountSlider != null)
                _botCountSlider.interactable = interactable;
            if (_botDifficultyDropdown != null)
                _botDifficultyDropdown.interactable = interactable;
            if (_autoBalanceBotsToggle != null)
                _autoBalanceBotsToggle.interactable = interactable;
        }
        
        /// <summary>
        /// Despite its name, it only stores the four settings in PersistentGameManager and never
        /// calls an AISpawner.
        /// </summary>
        private void UpdateAISpawnerSettings()
        {
            Debug.Log($"[GameModeCanvas] UpdateAISpawnerSettings called");
            
            // Store settings in PersistentGameManager so they persist across scene loads
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log($"[GameModeCanvas] Storing bot settings in PersistentGameManager");
                PersistentGameManager.Instance.SetBotSettings(_botsEnabled, _maxBotCount, _botDifficulty, _autoBalanceBots);
            }
            else
            {
                Debug.LogError($"[GameModeCanvas] PersistentGameManager.Instance is NULL - cannot store bot settings!");
            }
        }
        
        /// <summary>
        /// Removes the same handlers SetupBotControls attached; OnDestroy calls it.
        /// </summary>
        private void CleanupBotControls()
        {
            if (_enableBotsToggle != null)
                _enableBotsToggle.onValueChanged.RemoveListener(OnEnableBotsToggled);
            if (_botCountSlider != null)
                _botCountSlider.onValueChanged.RemoveListener(OnBotCountChanged);
            if (_botDifficultyDropdown != null)
                _botDifficultyDropdown.onValueChanged.RemoveListener(OnBotDifficultyChanged);
            if (_autoBalanceBotsToggle != null)
                _autoBalanceBotsToggle.onValueChanged.RemoveListener(OnAutoBalanceBotsToggled);
        }
        
        /// <summary>
        /// Each frame runs in a fixed order: XP display, Escape, then the lazy lookups.
        /// GameConfiguration is read from the manager until it first appears, and the lobby
        /// dropdowns and start button are then built once. NetworkGameManager is searched with
        /// FindObjectOfType every frame until it is found.
        /// </summary>
        private void Update()
        {
            UpdatePlayerStats();
            
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                HandleEscapeKey();
            }
            
            if (_gameConfig == null && PersistentGameManager.Instance != null)
            {
                _gameConfig = PersistentGameManager.Instance.GameConfig;
                if (_gameConfig != null)
                {
                    Debug.Log("[GameModeCanvas] GameConfiguration found and loaded!");
                    SetupLobbyUI();
                }
            }
            
            if (_networkGameManager == null)
            {
                _networkGameManager = FindObjectOfType<NetworkGameManager>();
            }
            
            // Fires on the frame where Time.time crosses a multiple of 15 seconds, once per
            // crossing. At time 30.01 with a 0.016 s frame, 30.01 % 15 is 0.01, which is below
            // 0.016, so the check runs.
            if (Time.time % 15f < Time.deltaTime)
            {
                CheckForUIUpdates();
            }
            
            // Every 60th frame (about once a second at 60 fps), the lobby dropdowns and start
            // button are updated for host role and state.
            if (Time.frameCount % 60 == 0)
            {
                UpdateServerOnlyUI();
            }
        }
        
        /// <summary>
        /// A text that still reads the placeholder "New Text", or is empty, counts as never filled
        /// in. If any of the five HUD texts is in that state, ForceUpdateGameInfo fills them in
        /// from the manager.
        /// </summary>
        private void CheckForUIUpdates()
        {
            if (PersistentGameManager.Instance == null) return;
            
            bool needsUpdate = false;
            
            if (_gameModeText != null)
            {
                if (_gameModeText.text == "New Text" || string.IsNullOrEmpty(_gameModeText.text))
                {
                    needsUpdate = true;
                }
            }
            
            if (_mapNameText != null)
            {
                if (_mapNameText.text == "New Text" || string.IsNullOrEmpty(_mapNameText.text))
                {
                    needsUpdate = true;
                }
            }
            
            if (_redScoreText != null)
            {
                if (_redScoreText.text == "New Text" || string.IsNullOrEmpty(_redScoreText.text))
                {
                    needsUpdate = true;
                }
            }
            
            if (_blueScoreText != null)
            {
                if (_blueScoreText.text == "New Text" || string.IsNullOrEmpty(_blueScoreText.text))
                {
                    needsUpdate = true;
                }
            }
            
            if (_gameTimerText != null)
            {
                if (_gameTimerText.text == "New Text" || string.IsNullOrEmpty(_gameTimerText.text))
                {
                    needsUpdate = true;
                }
            }
            
            if (needsUpdate)
            {
                Debug.Log("[GameModeCanvas] Some UI elements need updating, forcing update...");
                ForceUpdateGameInfo();
            }
        }
        
        /// <summary>
        /// The mode and map names are always overwritten from the manager. Scores and the timer are
        /// written only while they hold the placeholder or nothing, so values already set by the
        /// score and timer events are kept. Canvas.ForceUpdateCanvases at the end lays out the new
        /// text in this frame.
        /// </summary>
        public void ForceUpdateGameInfo()
        {
            if (PersistentGameManager.Instance == null) return;
            
            var manager = PersistentGameManager.Instance;
            
            if (_gameModeText != null)
            {
                string displayName = GetGameModeDisplayName(manager.CurrentGameMode);
                _gameModeText.text = displayName;
                Debug.Log($"[GameModeCanvas] Force updated game mode text to: {displayName}");
            }
            
            if (_mapNameText != null)
            {
                _mapNameText.text = manager.CurrentMapName;
                Debug.Log($"[GameModeCanvas] Force updated map name text to: {manager.CurrentMapName}");
            }
            
            if (_redScoreText != null)
            {
                if (_redScoreText.text == "New Text" || string.IsNullOrEmpty(_redScoreText.text))
                {
                    _redScoreText.text = manager.RedTeamScore.ToString();
                    Debug.Log($"[GameModeCanvas] Force updated red score to: {manager.RedTeamScore}");
                }
            }
            
            if (_blueScoreText != null)
            {
                if (_blueScoreText.text == "New Text" || string.IsNullOrEmpty(_blueScoreText.text))
                {
                    _blueScoreText.text = manager.BlueTeamScore.ToString();
                    Debug.Log($"[GameModeCanvas] Force updated blue score to: {manager.BlueTeamScore}");
                }
            }
            
            if (_gameTimerText != null)
            {
                if (_gameTimerText.text == "New Text" || string.IsNullOrEmpty(_gameTimerText.text))
                {
                    // Converts seconds to mm:ss: 125.7 gives 2 minutes and 5 seconds, shown as
                    // "02:05".
                    int minutes = Mathf.FloorToInt(manager.GameTimer / 60);
                    int seconds = Mathf.FloorToInt(manager.GameTimer % 60);
                    _gameTimerText.text = $"{minutes:00}:{seconds:00}";
                    Debug.Log($"[GameModeCanvas] Force updated timer to: {_gameTimerText.text}");
                }
            }
            
            // Uses the same text table as UpdateGameStateText, and writes the label only when it
            // differs.
            if (_gameStateText != null)
            {
                string stateText = "";
                switch (manager.CurrentState)
                {
                    case GameState.Lobby:
                        stateText = "Waiting for players...";
                        break;
                    case GameState.Starting:
                        stateText = "Game starting soon...";
                        break;
                    case GameState.InGame:
                        stateText = "";
                        break;
                    case GameState.GameOver:
                        stateText = "Game Over";
                        break;
                    case GameState.Intermission:
                        stateText = "Intermission";
                        break;
                    default:
                        stateText = "";
                        break;
                }
                
                if (_gameStateText.text != stateText)
                {
                    _gameStateText.text = stateText;
                    Debug.Log($"[GameModeCanvas] Updated game state text from '{_gameStateText.text}' to '{stateText}'");
                }
            }
            
            Canvas.ForceUpdateCanvases();
        }
        
        /// <summary>
        /// Escape is resolved in priority order. An open overlay (weapon skins, respawn or loading)
        /// comes first, and nothing else happens. Otherwise Escape toggles pause in a running game
        /// where pausing is allowed, or leaves to the lobby from the game-over screen. The respawn
        /// panel counts as open, but CloseAllUIPanels leaves it up, so Escape never pauses while it
        /// shows.
        /// </summary>
        private void HandleEscapeKey()
        {
            Debug.Log($"[GameModeCanvas] Escape pressed - Current state: {_currentGameState}, Paused: {_isPaused}");
            
            if (IsAnyUIPanelOpen())
            {
                Debug.Log("[GameModeCanvas] UI panels are open - closing them instead of handling pause");
                CloseAllUIPanels();
                return;
            }
            
            if (_currentGameState == GameState.InGame && _canPause)
            {
                if (_isPaused)
                {
                    Debug.Log("[GameModeCanvas] Resuming game from pause menu");
                    ResumeGame();
                }
                else
                {
                    Debug.Log("[GameModeCanvas] Pausing game");
                    PauseGame();
                }
            }
            else if (_currentGameState == GameState.GameOver)
            {
                Debug.Log("[GameModeCanvas] Exiting to lobby from game over");
                ExitToLobby();
            }
            else
            {
                Debug.Log($"[GameModeCanvas] Escape key ignored - Game state: {_currentGameState}, Can pause: {_canPause}");
            }
        }
        
        /// <summary>
        /// Pause is local only. It shows the pause panel, disables the local character's look,
        /// movement and weapon components, and frees the cursor, but it neither stops time nor
        /// tells the network.
        /// </summary>
        private void PauseGame()
        {
            _isPaused = true;
            SetPanelActive(_pausePanel, true);
            
            DisablePlayerInput();
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            
            Debug.Log("[GameModeCanvas] Game paused (local only)");
        }
        
        /// <summary>
        /// _isPaused is cleared before EnablePlayerInput because that method refuses to run while
        /// paused. Swapping the two lines would leave the character frozen after resume.
        /// </summary>
        private void ResumeGame()
        {
            _isPaused = false;
            SetPanelActive(_pausePanel, false);
            
            EnablePlayerInput();
            UnityEngine.Cursor.lockState = CursorLockMode.Locked;
            UnityEngine.Cursor.visible = false;
            
            Debug.Log("[GameModeCanvas] Game resumed");
        }
        
        /// <summary>
        /// The weapon skin UI is checked two ways: its own IsUIOpen, and an active child named
        /// "MainPanel". The respawn and loading panels are checked after it. The lobby, pause and
        /// game-over panels are not counted.
        /// </summary>
        private bool IsAnyUIPanelOpen()
        {
            if (weaponSkinUI != null)
            {
                if (weaponSkinUI.IsUIOpen())
                {
                    Debug.Log("[GameModeCanvas] WeaponSkinUI reports it's open");
                    return true;
                }
                
                if (weaponSkinUI.gameObject.activeInHierarchy)
                {
                    // transform.Find with a plain name searches direct children only, so a
                    // MainPanel nested deeper is not found.
                    GameObject mainPanel = weaponSkinUI.transform.Find("MainPanel")?.gameObject;
                    if (mainPanel != null && mainPanel.activeInHierarchy)
                    {
                        Debug.Log("[GameModeCanvas] WeaponSkinUI MainPanel is active");
                        return true;
                    }
                }
            }
            
            if (_respawnPanel != null && _respawnPanel.activeInHierarchy)
            {
                Debug.Log("[GameModeCanvas] Respawn panel is open");
                return true;
            }
            
            if (_loadingPanel != null && _loadingPanel.activeInHierarchy)
            {
                Debug.Log("[GameModeCanvas] Loading panel is open");
                return true;
            }
            
            Debug.Log("[GameModeCanvas] No UI panels detected as open");
            return false;
        }
        
        /// <summary>
        /// The weapon skin UI is closed whenever its GameObject is active, even if it reports
        /// closed, and the loading panel is hidden. The respawn panel is left as it is.
        /// </summary>
        private void CloseAllUIPanels()
        {
            Debug.Log("[GameModeCanvas] Closing all open UI panels");
            
            bool closedSomething = false;
            
            if (weaponSkinUI != null)
            {
                if (weaponSkinUI.IsUIOpen() || weaponSkinUI.gameObject.activeInHierarchy)
                {
                    Debug.Log("[GameModeCanvas] Closing WeaponSkinUI");
                    weaponSkinUI.CloseWeaponCustomization();
                    closedSomething = true;
                }
            }
            
            if (_loadingPanel != null && _loadingPanel.activeInHierarchy)
            {
                Debug.Log("[GameModeCanvas] Closing loading panel");
                SetPanelActive(_loadingPanel, false);
                closedSomething = true;
            }
            
            if (closedSomething)
            {
                Debug.Log($"[GameModeCanvas] UI panels closed - Pause state: {_isPaused}");
            }
            else
            {
                Debug.Log("[GameModeCanvas] No UI panels were actually closed");
            }
        }
        
        /// <summary>
        /// Finds the local character and disables its Looking, Motor and WeaponHandler components
        /// where they exist. The flag is set even when no character is found, so later calls do
        /// nothing until EnablePlayerInput resets it.
        /// </summary>
        private void DisablePlayerInput()
        {
            if (_playerInputDisabled) return;
            
            GameObject localPlayer = GetLocalPlayerObject();
            if (localPlayer != null)
            {
                var lookingComponent = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Motors.Looking>();
                var motorComponent = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Motors.Motor>();
                var weaponHandler = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Weapons.WeaponHandler>();
                
                if (lookingComponent != null)
                {
                    lookingComponent.enabled = false;
                    Debug.Log("[GameModeCanvas] Looking component disabled");
                }
                
                if (motorComponent != null)
                {
                    motorComponent.enabled = false;
                    Debug.Log("[GameModeCanvas] Motor component disabled");
                }
                
                if (weaponHandler != null)
                {
                    weaponHandler.enabled = false;
                    Debug.Log("[GameModeCanvas] WeaponHandler component disabled");
                }
                
                Debug.Log("[GameModeCanvas] Player input disabled");
            }
            
            _playerInputDisabled = true;
        }
        
        /// <summary>
        /// Mirrors DisablePlayerInput, but it also returns early while paused, so any caller that
        /// wants input back must clear _isPaused first.
        /// </summary>
        private void EnablePlayerInput()
        {
            if (!_playerInputDisabled) return;
            
            // Don't enable input if the game is paused
            if (_isPaused)
            {
                Debug.Log("[GameModeCanvas] EnablePlayerInput called but game is paused - ignoring");
                return;
            }
            
            GameObject localPlayer = GetLocalPlayerObject();
            if (localPlayer != null)
            {
                var lookingComponent = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Motors.Looking>();
                var motorComponent = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Motors.Motor>();
                var weaponHandler = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Weapons.WeaponHandler>();
                
                if (lookingComponent != null)
                {
                    lookingComponent.enabled = true;
                    Debug.Log("[GameModeCanvas] Looking component enabled");
                }
                
                if (motorComponent != null)
                {
                    motorComponent.enabled = true;
                    Debug.Log("[GameModeCanvas] Motor component enabled");
                }
                
                if (weaponHandler != null)
                {
                    weaponHandler.enabled = true;
                    Debug.Log("[GameModeCanvas] WeaponHandler component enabled");
                }
                
                Debug.Log("[GameModeCanvas] Player input enabled");
            }
            
            _playerInputDisabled = false;
        }
        
        /// <summary>
        /// Prefers the character recorded by the local spawner. Otherwise it scans every
        /// NetworkObject for one owned by this client and tagged "Player" and returns the first
        /// match, or null if there is none.
        /// </summary>
        private GameObject GetLocalPlayerObject()
        {
            if (_localPlayerSpawner != null && _localPlayerSpawner.SpawnedCharacterData.NetworkObject != null)
            {
                return _localPlayerSpawner.SpawnedCharacterData.NetworkObject.gameObject;
            }
            
            var allPlayers = FindObjectsOfType<NetworkObject>();
            foreach (var player in allPlayers)
            {
                if (player.IsOwner && player.CompareTag("Player"))
                {
                    return player.gameObject;
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Returns void so it fits the button listeners. Before awaiting, it unpauses, restores
        /// input and resets the time scale. The transition manager performs the return when
        /// present; otherwise the fallback stops networking itself and loads the scene named
        /// "Lobby".
        /// </summary>
        private async void ExitToLobby()
        {
            Debug.Log("[GameModeCanvas] *** EXITING TO LOBBY (FULL CLEANUP) ***");

            _isPaused = false;
            EnablePlayerInput();
            Time.timeScale = 1f;

            if (SceneTransitionManager.Instance != null)
            {
                Debug.Log("[GameModeCanvas] Using SceneTransitionManager for FULL CLEANUP to lobby");
                await SceneTransitionManager.Instance.ReturnToLobbyWithFullCleanup();
            }
            else
            {
                Debug.LogWarning("[GameModeCanvas] SceneTransitionManager.Instance is null! Using fallback");
                await FallbackReturnToLobby();
            }
        }

        /// <summary>
        /// Same preparation as ExitToLobby. With a transition manager it returns to the main menu.
        /// Otherwise the fallback shuts networking down and calls Application.Quit, which does
        /// nothing in the editor.
        /// </summary>
        private async void QuitGame()
        {
            Debug.Log("[GameModeCanvas] *** QUITTING GAME (FULL CLEANUP) ***");

            _isPaused = false;
            EnablePlayerInput();
            Time.timeScale = 1f;

            if (SceneTransitionManager.Instance != null)
            {
                Debug.Log("[GameModeCanvas] Using SceneTransitionManager for main menu return");
                await SceneTransitionManager.Instance.ReturnToMainMenu();
            }
            else
            {
                Debug.LogWarning("[GameModeCanvas] SceneTransitionManager.Instance is null! Using fallback");
                await FallbackQuitGame();
            }
        }
        
        private async Task FallbackReturnToLobby()
        {
            Debug.Log("[GameModeCanvas] Using fallback lobby return with full cleanup");
            await DoCompleteNetworkCleanup();
            SceneManager.LoadScene("Lobby");
        }

        private async Task FallbackQuitGame()
        {
            Debug.Log("[GameModeCanvas] Using fallback quit with full cleanup");
            await DoCompleteNetworkCleanup();
            Application.Quit();
        }

        /// <summary>
        /// When hosting, stops both the server and the client. It then polls every 100 ms until
        /// neither is running or 50 polls pass, so it waits at most about 5 seconds. The logged
        /// time is polls times 100, so seven polls log 700ms. The game state is set to Lobby
        /// afterwards whether or not shutdown finished.
        /// </summary>
        private async Task DoCompleteNetworkCleanup()
        {
            Debug.Log("[GameModeCanvas] Performing complete network cleanup");

            var networkManager = InstanceFinder.NetworkManager;

            if (networkManager != null)
            {
                if (networkManager.IsServer)
                {
                    Debug.Log("[GameModeCanvas] Stopping server connection (full cleanup)");
                    networkManager.ServerManager.StopConnection(true);
                }

                if (networkManager.IsClient)
                {
                    Debug.Log("[GameModeCanvas] Stopping client connection (full cleanup)");
                    networkManager.ClientManager.StopConnection();
                }

                int attempts = 0;
                while ((networkManager.IsServer || networkManager.IsClient) && attempts < 50)
                {
                    await Task.Delay(100);
                    attempts++;
                }

                Debug.Log($"[GameModeCanvas] Complete network cleanup finished in {attempts * 100}ms");
            }

            if (PersistentGameManager.Instance != null)
            {
                PersistentGameManager.Instance.SetGameState(GameState.Lobby);
            }
        }
        
        /// <summary>
        /// Like DoCompleteNetworkCleanup, but the client branch is an else, so a host only has its
        /// server stopped, and the game state is not reset.
        /// </summary>
        private async Task CleanupNetworkManually()
        {
            Debug.Log("[GameModeCanvas] Manual network cleanup");
            
            var networkManager = InstanceFinder.NetworkManager;
            if (networkManager != null)
            {
                if (networkManager.IsServer)
                {
                    Debug.Log("[GameModeCanvas] Stopping server connection");
                    networkManager.ServerManager.StopConnection(true);
                }
                else if (networkManager.IsClient)
                {
                    Debug.Log("[GameModeCanvas] Stopping client connection");
                    networkManager.ClientManager.StopConnection();
                }
                
                int attempts = 0;
                while ((networkManager.IsServer || networkManager.IsClient) && attempts < 50)
                {
                    await Task.Delay(100);
                    attempts++;
                }
                
                Debug.Log($"[GameModeCanvas] Network cleanup completed in {attempts * 100}ms");
            }
        }
        
        /// <summary>
        /// The pause menu's exit button and the game-over exit button both call ExitToLobby; the
        /// respawn button is wired here too.
        /// </summary>
        private void SetupPauseMenu()
        {
            if (_resumeButton != null)
                _resumeButton.onClick.AddListener(ResumeGame);
                
            if (_exitToLobbyButton != null)
                _exitToLobbyButton.onClick.AddListener(ExitToLobby);
                
            if (_quitGameButton != null)
                _quitGameButton.onClick.AddListener(QuitGame);
                
            if (_gameOverExitButton != null)
                _gameOverExitButton.onClick.AddListener(ExitToLobby);
                
            if (_respawnButton != null)
                _respawnButton.onClick.AddListener(OnRespawnButtonClicked);
        }
        
        /// <summary>
        /// Called with the new local character, or with null. The previous character's health
        /// events are removed first, so switching characters never leaves two subscriptions. With
        /// null, all three local references are cleared.
        /// </summary>
        private void PlayerSpawner_OnCharacterUpdated(GameObject obj)
        {
            // Unsubscribe from previous player events
            if (_localPlayerHealth != null)
            {
                _localPlayerHealth.OnDeathWithAttacker -= OnPlayerDeathWithAttacker;
                _localPlayerHealth.OnRespawned -= OnPlayerRespawned;
            }
            
            if (obj == null)
            {
                _localPlayerStats = null;
                _localPlayerHealth = null;
                _localPlayerSpawner = null;
                return;
            }
            
            _localPlayerStats = obj.GetComponent<PlayerStats>();
            _localPlayerHealth = obj.GetComponent<Health>();
            
            // Subscribe to new player events
            if (_localPlayerHealth != null)
            {
                _localPlayerHealth.OnDeathWithAttacker += OnPlayerDeathWithAttacker;
                _localPlayerHealth.OnRespawned += OnPlayerRespawned;
            }
            
            var allSpawners = FindObjectsOfType<CustomPlayerSpawner>();
            // The local spawner is taken as the first owned CustomPlayerSpawner in the scene, not
            // from obj. FindObjectsOfType skips inactive objects, and Array.Find gives null when
            // none is owned.
            _localPlayerSpawner = System.Array.Find(allSpawners, s => s.IsOwner);
            
            Debug.Log($"[GameModeCanvas] Player components found - Health: {_localPlayerHealth != null}, Spawner: {_localPlayerSpawner != null}");
        }
        
        /// <summary>
        /// HideRespawnUI already hides the kill banner, so the second call only repeats it.
        /// </summary>
        private void OnPlayerRespawned()
        {
            Debug.Log("[GameModeCanvas] Player respawned - hiding respawn and kill UI");
            HideRespawnUI();
            HideKillDisplay();
        }
        
        private void InitializeKillDisplay()
        {
            if (_killDisplayPanel != null)
            {
                _killDisplayPanel.SetActive(false);
            }
        }
        
        /// <summary>
        /// A null killer means a death with no attacker and shows the environmental message. The
        /// respawn panel follows in both cases and re-enables the kill banner, so while a nameplate
        /// is still resolving, the banner shows whatever text it last held.
        /// </summary>
        private void OnPlayerDeathWithAttacker(GameObject killer)
        {
            Debug.Log($"[GameModeCanvas] *** PLAYER DEATH WITH ATTACKER: {(killer != null ? killer.name : "NULL")} ***");
            
            if (killer != null)
            {
                DisplayKillInformationWithKiller(killer);
            }
            else
            {
                DisplayEnvironmentalDeath();
            }
            
            ShowRespawnUI();
            Debug.Log("[GameModeCanvas] *** PLAYER DEATH EVENT COMPLETE ***");
        }
        
        /// <summary>
        /// The killer's name comes by one of three paths. A resolved PlayerNameplate on the killer
        /// or a parent is shown at once. An unresolved one starts a coroutine that waits up to 3
        /// seconds. No nameplate falls back to GetPlayerNameEnhanced. Nothing happens if no kill
        /// panel is assigned.
        /// </summary>
        private void DisplayKillInformationWithKiller(GameObject killer)
        {
            if (_killDisplayPanel == null) return;
            
            Debug.Log($"[GameModeCanvas] *** DisplayKillInformationWithKiller - Killer: {(killer != null ? killer.name : "NULL")} ***");
            
            if (killer != null)
            {
                // First check for PlayerNameplate (which has authenticated names)
                var nameplate = killer.GetComponentInParent<PlayerNameplate>();
                
                if (nameplate != null && nameplate.IsNameResolved())
                {
                    string authenticatedName = nameplate.GetPlayerName();
                    Debug.Log($"[GameModeCanvas] PlayerNameplate has resolved name: '{authenticatedName}'");
                    DisplayKillUI(authenticatedName, GetPlayerTeam(killer));
                }
                else if (nameplate != null)
                {
                    // Nameplate exists but name not resolved yet - wait for it
                    Debug.Log($"[GameModeCanvas] PlayerNameplate exists but name not resolved, waiting...");
                    StartCoroutine(WaitForNameplateResolution(killer));
                }
                else
                {
                    // No nameplate found - use fallback method
                    string fallbackName = GetPlayerNameEnhanced(killer);
                    Debug.Log($"[GameModeCanvas] No nameplate found, using fallback: '{fallbackName}'");
                    DisplayKillUI(fallbackName, GetPlayerTeam(killer));
                }
            }
            else
            {
                DisplayEnvironmentalDeath();
            }
        }
        
        /// <summary>
        /// Polls the nameplate every 0.1 s for up to 3 s (about 30 checks) and stops early if the
        /// killer or nameplate is destroyed. A resolved name counts only if it is non-empty, not
        /// "Unknown Player" and not a "Player_" id, so a placeholder keeps it waiting.
        /// </summary>
        private IEnumerator WaitForNameplateResolution(GameObject killer)
		{
			PlayerNameplate nameplate = killer?.GetComponentInParent<PlayerNameplate>();
			// The fallback name and team are computed before waiting, so a killer destroyed during
			// the wait still gets them.
			string fallbackName = GetPlayerNameEnhanced(killer);
			TeamType fallbackTeam = GetPlayerTeam(killer);

			float maxWaitTime = 3f;
			float elapsed = 0f;

			while (elapsed < maxWaitTime && killer != null && nameplate != null)
			{
				if (nameplate.IsNameResolved())
				{
					string resolvedName = nameplate.GetPlayerName();
					if (!string.IsNullOrEmpty(resolvedName) && resolvedName != "Unknown Player" && !resolvedName.StartsWith("Player_"))
					{
						Debug.Log($"[GameModeCanvas] PlayerNameplate resolved after {elapsed:F1}s: '{resolvedName}'");
						DisplayKillUI(resolvedName, GetPlayerTeam(killer));
						yield break;
					}
				}

				yield return new WaitForSeconds(0.1f);
				elapsed += 0.1f;
			}

			Debug.Log($"[GameModeCanvas] PlayerNameplate resolution timeout, using fallback: '{fallbackName}'");
			DisplayKillUI(fallbackName, fallbackTeam);
		}
		
        /// <summary>
        /// A similar wait in 0.2 s steps. With no nameplate the fallback name shows at once. If the
        /// killer disappears mid-wait the team becomes TeamType.None, which draws the free-for-all
        /// color.
        /// </summary>
        private IEnumerator RetryKillDisplayWithDelay(GameObject killer, string fallbackName)
		{
			string bestName = fallbackName;
			PlayerNameplate nameplate = killer?.GetComponentInParent<PlayerNameplate>();

			if (nameplate == null)
			{
				DisplayKillUI(bestName, GetPlayerTeam(killer));
				yield break;
			}

			float maxWaitTime = 3f;
			float elapsed = 0f;

			while (elapsed < maxWaitTime)
			{
				if (killer == null) break;

				if (nameplate.IsNameResolved())
				{
					string resolvedName = nameplate.GetPlayerName();
					if (!string.IsNullOrEmpty(resolvedName) &&
					    resolvedName != "Unknown Player" &&
					    !resolvedName.StartsWith("Player_"))
					{
						bestName = resolvedName;
						Debug.Log($"[GameModeCanvas] PlayerNameplate resolved name: '{bestName}'");
						break;
					}
				}

				yield return new WaitForSeconds(0.2f);
				elapsed += 0.2f;
			}

			DisplayKillUI(bestName, killer != null ? GetPlayerTeam(killer) : TeamType.None);
		}
        
        /// <summary>
        /// Every killer path ends here: a fixed message, the killer's name in white and a
        /// team-colored background, then the panel is shown.
        /// </summary>
        private void DisplayKillUI(string killerName, TeamType killerTeam)
        {
            Debug.Log($"[GameModeCanvas] *** DISPLAYING KILL UI - Killer: '{killerName}' (Team: {killerTeam}) ***");
            
            if (_killMessageText != null)
            {
                _killMessageText.text = "You were killed by";
            }
            
            if (_killerNameText != null)
            {
                _killerNameText.text = killerName;
                _killerNameText.color = Color.white;
            }
            
            if (_killerTeamBackground != null)
            {
                _killerTeamBackground.color = GetTeamBackgroundColor(killerTeam);
            }
            
            if (_killDisplayPanel != null)
            {
                _killDisplayPanel.SetActive(true);
            }
            
            Debug.Log("[GameModeCanvas] Kill display shown successfully!");
        }
        
        private void DisplayEnvironmentalDeath()
        {
            Debug.Log("[GameModeCanvas] *** DISPLAYING ENVIRONMENTAL DEATH ***");
            
            if (_killMessageText != null)
            {
                _killMessageText.text = "You died";
            }
            
            if (_killerNameText != null)
            {
                _killerNameText.text = "Environmental Hazard";
                _killerNameText.color = Color.white;
            }
            
            if (_killerTeamBackground != null)
            {
                _killerTeamBackground.color = _unknownKillerColor;
            }
            
            if (_killDisplayPanel != null)
            {
                _killDisplayPanel.SetActive(true);
            }
        }
        
        /// <summary>
        /// Name lookup order: first a resolved nameplate name that is neither empty nor "Unknown
        /// Player". Next, for a bot, its name from the AISpawner, or "Bot_" plus its id, such as
        /// "Bot_3". Then "Player_" plus the owner id of the nearest NetworkObject, such as
        /// "Player_2"; otherwise "Unknown Player". Unlike the coroutines, this accepts a "Player_"
        /// name from the nameplate. The argument must not be null, since player.name is read first.
        /// </summary>
        private string GetPlayerNameEnhanced(GameObject player)
        {
            Debug.Log($"[GameModeCanvas] Getting name for: {player.name}");
            
            // Check PlayerNameplate first (highest priority)
            var nameplate = player.GetComponentInParent<PlayerNameplate>();
            if (nameplate != null && nameplate.IsNameResolved())
            {
                string nameFromNameplate = nameplate.GetPlayerName();
                if (!string.IsNullOrEmpty(nameFromNameplate) && nameFromNameplate != "Unknown Player")
                {
                    Debug.Log($"[GameModeCanvas] Got name from nameplate: {nameFromNameplate}");
                    return nameFromNameplate;
                }
            }
            
            // Check AI player identification
            var aiPlayerId = player.GetComponentInParent<AIPlayerIdData>();
            if (aiPlayerId != null)
            {
                var aiSpawner = FindObjectOfType<AISpawner>();
                if (aiSpawner != null)
                {
                    var botData = aiSpawner.FindAIBotByPlayerId(aiPlayerId.playerId);
                    if (botData != null && !string.IsNullOrEmpty(botData.botName))
                    {
                        Debug.Log($"[GameModeCanvas] Got AI bot name: {botData.botName}");
                        return botData.botName;
                    }
                }
                return $"Bot_{aiPlayerId.playerId}";
            }
            
            // Check NetworkObject for player ID
            var networkObject = player.GetComponentInParent<NetworkObject>();
            if (networkObject != null)
            {
                return $"Player_{networkObject.OwnerId}";
            }
            
            return "Unknown Player";
        }
        
        private string GetNameFromNameplate(PlayerNameplate nameplate)
        {
            try
            {
                // Looks _playerName up by reflection as a non-public field; the field is public,
                // so the lookup finds nothing and this returns null.
                var field = typeof(PlayerNameplate).GetField("_playerName", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                
                if (field != null)
                {
                    string name = field.GetValue(nameplate) as string;
                    if (!string.IsNullOrEmpty(name) && name != "Unknown Player" && 
                        !name.StartsWith("Player_") && name != "")
                    {
                        return name;
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[GameModeCanvas] Error getting name from nameplate: {e.Message}");
            }
            
            return null;
        }
        
        /// <summary>
        /// Walks up from the player through each ancestor and returns true if the nameplate sits
        /// anywhere under one of them. Any exception, such as a null argument, yields false.
        /// </summary>
        private bool IsNameplateForPlayer(PlayerNameplate nameplate, GameObject player)
        {
            try
            {
                Transform nameplateTransform = nameplate.transform;
                
                Transform current = player.transform;
                while (current != null)
                {
                    if (nameplateTransform.IsChildOf(current))
                    {
                        return true;
                    }
                    current = current.parent;
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Returns the signed-in display name when BootstrapManager reports services ready and
        /// signed in and the name is neither empty nor "Not Signed In"; otherwise null.
        /// </summary>
        private string GetLocalPlayerAuthenticatedName()
        {
            // Try to get authenticated name from BootstrapManager
            if (BootstrapManager.ServicesReady && BootstrapManager.IsSignedIn)
            {
                string authenticatedName = BootstrapManager.GetPlayerDisplayName();
                if (!string.IsNullOrEmpty(authenticatedName) && authenticatedName != "Not Signed In")
                {
                    Debug.Log($"[GameModeCanvas] Got authenticated name from BootstrapManager: {authenticatedName}");
                    return authenticatedName;
                }
            }
            
            Debug.Log($"[GameModeCanvas] BootstrapManager not ready or not signed in, using fallback");
            return null;
        }
        
        /// <summary>
        /// Reuses the killer path with the local Health's last attacker. A missing Health gives
        /// null and so shows the environmental message.
        /// </summary>
        private void DisplayKillInformation()
        {
            DisplayKillInformationWithKiller(_localPlayerHealth?.LastAttacker);
        }
        
        private void HideKillDisplay()
        {
            if (_killDisplayPanel != null)
            {
                _killDisplayPanel.SetActive(false);
            }
        }
        
        /// <summary>
        /// Same fallback order as GetPlayerNameEnhanced, but the nameplate name is read by
        /// reflection on the _playerName field instead of GetPlayerName, and any non-empty value is
        /// accepted.
        /// </summary>
        private string GetPlayerName(GameObject player)
        {
            // Check PlayerNameplate first (has authenticated names)
            PlayerNameplate nameplate = player.GetComponentInParent<PlayerNameplate>();
            if (nameplate != null)
            {
                var nameField = typeof(PlayerNameplate).GetField("_playerName", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (nameField != null)
                {
                    string authenticatedName = nameField.GetValue(nameplate) as string;
                    if (!string.IsNullOrEmpty(authenticatedName))
                    {
                        Debug.Log($"[GameModeCanvas] Got authenticated name from nameplate: {authenticatedName}");
                        return authenticatedName;
                    }
                }
            }
            
            var aiPlayerId = player.GetComponentInParent<AIPlayerIdData>();
            if (aiPlayerId != null)
            {
                AISpawner aiSpawner = FindObjectOfType<AISpawner>();
                if (aiSpawner != null)
                {
                    var botData = aiSpawner.FindAIBotByPlayerId(aiPlayerId.playerId);
                    if (botData != null && !string.IsNullOrEmpty(botData.botName))
                    {
                        Debug.Log($"[GameModeCanvas] Got AI bot name: {botData.botName}");
                        return botData.botName;
                    }
                }
                return $"Bot_{aiPlayerId.playerId}";
            }
            
            var networkObject = player.GetComponentInParent<NetworkObject>();
            if (networkObject != null)
            {
                return $"Player_{networkObject.OwnerId}";
            }
            
            return "Unknown Player";
        }
        
        /// <summary>
        /// Looks for PlayerTeam on the object or a parent. If there is none it returns
        /// TeamType.None, which GetTeamBackgroundColor shows as free-for-all.
        /// </summary>
        private TeamType GetPlayerTeam(GameObject player)
        {
            FirstGearGames.FPSLand.Teams.PlayerTeam playerTeam = player.GetComponentInParent<FirstGearGames.FPSLand.Teams.PlayerTeam>();
            if (playerTeam != null)
            {
                return playerTeam.CurrentTeam;
            }
            return TeamType.None;
        }
        
        private Color GetTeamBackgroundColor(TeamType team)
        {
            switch (team)
            {
                case TeamType.Red:
                    return _redTeamColor;
                case TeamType.Blue:
                    return _blueTeamColor;
                case TeamType.None:
                    return _ffaColor;
                default:
                    return _unknownKillerColor;
            }
        }
        
        /// <summary>
        /// Frees the cursor even when the game is not paused, so the respawn button can be clicked,
        /// and forces the kill banner visible.
        /// </summary>
        private void ShowRespawnUI()
		{
			SetPanelActive(_respawnPanel, true);

			// Force cursor visibility regardless of pause state
			UnityEngine.Cursor.lockState = CursorLockMode.None;
			UnityEngine.Cursor.visible = true;

			if (_respawnText != null)
			{
				_respawnText.text = "You have been eliminated!";
			}

			if (_killDisplayPanel != null)
			{
				_killDisplayPanel.SetActive(true);
			}
			}

		/// <summary>
		/// Locks the cursor again only in a running game; in any other state it stays free for
		/// menus.
		/// </summary>
		private void HideRespawnUI()
		{
			SetPanelActive(_respawnPanel, false);
			HideKillDisplay();

			// Restore cursor visibility based on proper game state, not just pause
			if (_currentGameState == GameState.InGame)
			{
				UnityEngine.Cursor.lockState = CursorLockMode.Locked;
				UnityEngine.Cursor.visible = false;
			}
			}
        
        /// <summary>
        /// Only asks the spawner to respawn. The panels are hidden later, when Health raises its
        /// respawn event.
        /// </summary>
        private void OnRespawnButtonClicked()
        {
            if (_localPlayerSpawner != null)
            {
                Debug.Log("[GameModeCanvas] Respawn button clicked");
                _localPlayerSpawner.TryRespawn();
            }
            else
            {
                Debug.LogError("[GameModeCanvas] No local player spawner found!");
            }
        }
        
        /// <summary>
        /// Start runs after Awake, so the manager's mode, map, scores and timer are copied at once
        /// instead of waiting up to 15 seconds for CheckForUIUpdates.
        /// </summary>
        private void Start()
        {
            if (PersistentGameManager.Instance != null)
            {
                ForceUpdateGameInfo();
            }
            // Do not adjust weapon UI here
        }
        
        /// <summary>
        /// The local copy is updated before the panel switch, so anything it triggers sees the new
        /// state. Lobby shows the lobby only in a lobby-named scene and a loading panel elsewhere.
        /// Starting shows loading and checks again 2 s later, switching to the HUD only if the
        /// state is InGame by then. InGame shows the HUD and refreshes the texts. GameOver is
        /// handled by the game-ended event.
        /// </summary>
        private void PersistentGameManager_OnGameStateChanged(GameState newState)
		{
			Debug.Log($"[GameModeCanvas] *** STATE CHANGE: {_currentGameState} -> {newState} ***");
			_currentGameState = newState;

			string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

			UpdateGameStateText(newState);

			switch (newState)
			{
				case GameState.Lobby:
					if (sceneName.Contains("Lobby"))
					{
						ShowLobby();
					}
					else
					{
						ShowLoading("Returning to lobby...");
					}
					break;

				case GameState.Starting:
					ShowLoading("Starting game...");
					StartCoroutine(HideLoadingAfterDelay(2f));
					break;

				case GameState.InGame:
					ShowHUD();
					ForceUpdateGameInfo();
					break;
			}

			// Do not adjust weapon UI here
			}
        
        private void UpdateGameStateText(GameState state)
        {
            if (_gameStateText == null) return;
            
            switch (state)
            {
                case GameState.Lobby:
                    _gameStateText.text = "Waiting for players...";
                    break;
                case GameState.Starting:
                    _gameStateText.text = "Game starting soon...";
                    break;
                case GameState.InGame:
                    _gameStateText.text = "";
                    break;
                case GameState.GameOver:
                    _gameStateText.text = "Game Over";
                    break;
                case GameState.Intermission:
                    _gameStateText.text = "Intermission";
                    break;
                default:
                    _gameStateText.text = "";
                    break;
            }
            
            Debug.Log($"[GameModeCanvas] Game state text updated to: '{_gameStateText.text}' for state: {state}");
			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// If the state is anything but InGame after the delay, the loading panel stays up until
        /// another event changes it.
        /// </summary>
        private IEnumerator HideLoadingAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            
            if (_currentGameState == GameState.InGame)
            {
                Debug.Log("[GameModeCanvas] Auto-hiding loading panel");
                ShowHUD();
            }
        }
        
        /// <summary>
        /// Finds a SceneTransitionManager by scene search, not through its Instance property.
        /// </summary>
        private bool IsSceneTransitioning()
        {
            var transitionManager = FindObjectOfType<SceneTransitionManager>();
            return transitionManager != null && transitionManager.IsTransitioning;
        }
        
        /// <summary>
        /// Writes the mode display name and the map name into the HUD and moves the map dropdown to
        /// match; the mode dropdown keeps whatever the user chose.
        /// </summary>
        private void PersistentGameManager_OnGameSettingsChanged(GameModeType gameMode, string mapName)
        {
            Debug.Log($"[GameModeCanvas] *** RECEIVED SETTINGS CHANGED EVENT *** Mode: {gameMode}, Map: '{mapName}'");
            
            // Update at top - these should always work
            if (_gameModeText != null)
            {
                string displayName = GetGameModeDisplayName(gameMode);
                _gameModeText.text = displayName;
                Debug.Log($"[GameModeCanvas] Updated game mode text to: '{displayName}'");
            }
            
            if (_mapNameText != null)
            {
                _mapNameText.text = mapName;
                Debug.Log($"[GameModeCanvas] Updated map name text to: '{mapName}'");
            }
            
            // Sync dropdown selections
            UpdateDropdownSelections(gameMode, mapName);
            
            Debug.Log("[GameModeCanvas] Settings change handling complete!");
        }
        
        private void PersistentGameManager_OnScoreChanged(int redScore, int blueScore)
        {
            if (_redScoreText != null) _redScoreText.text = redScore.ToString();
            if (_blueScoreText != null) _blueScoreText.text = blueScore.ToString();
        }
        
        /// <summary>
        /// Same mm:ss format as ForceUpdateGameInfo: 59.9 seconds shows as "00:59".
        /// </summary>
        private void PersistentGameManager_OnTimerChanged(float timeRemaining)
        {
            if (_gameTimerText != null)
            {
                int minutes = Mathf.FloorToInt(timeRemaining / 60);
                int seconds = Mathf.FloorToInt(timeRemaining % 60);
                _gameTimerText.text = $"{minutes:00}:{seconds:00}";
            }
        }
        
        private void PersistentGameManager_OnGameStarted()
		{
			ShowHUD();
			// Do not adjust weapon UI here
			}

		private void PersistentGameManager_OnGameEnded(string winner)
		{
			ShowGameOver(winner);
			// Do not adjust weapon UI here
			}
        
        // Direct static event handlers
        private void MapLoader_OnMapLoadStarted(string mapName)
        {
            // HideLoading only hides the loading panel, so after a load completes or fails, the
            // lobby or game-over panels that ShowLoading hid are not brought back here.
            ShowLoading("Loading " + mapName + "...");
        }
        
        private void MapLoader_OnMapLoadCompleted(string mapName)
        {
            HideLoading();
        }
        
        private void MapLoader_OnMapLoadFailed()
        {
            HideLoading();
        }
        
        /// <summary>
        /// Full return to the lobby view. StopAllCoroutines cancels pending delayed work such as
        /// the loading auto-hide, the exit-button delay, the final-score fill and the nameplate
        /// waits, but not Invoke calls. The loading panel is switched off as a GameObject and
        /// through its CanvasGroup before the lobby is shown, so no stale loading overlay stays on
        /// top. Pausing is disabled and the cursor freed.
        /// </summary>
        private void ShowLobby()
        {
            Debug.Log("[GameModeCanvas] *** SHOWING LOBBY UI ***");
            
            StopAllCoroutines();
            
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log("[GameModeCanvas] Cleared pre-game status");
            }
            
            // Aggressively hide loading panel first
            if (_loadingPanel != null)
            {
                _loadingPanel.SetActive(false);
                var canvasGroup = _loadingPanel.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 0f;
                    canvasGroup.interactable = false;
                    canvasGroup.blocksRaycasts = false;
                }
                if (_loadingText != null)
                {
                    _loadingText.text = "";
                }
                Debug.Log("[GameModeCanvas] Loading panel aggressively disabled");
            }
            
            // Hide game over panel and pause panel
            SetPanelActive(_gameOverPanel, false);
            SetPanelActive(_pausePanel, false);
            
            // Show lobby panel AFTER hiding loading panel
            SetPanelActive(_lobbyPanel, true);
            if (_lobbyPanel != null)
            {
                _lobbyPanel.SetActive(true);
                var lobbyCanvasGroup = _lobbyPanel.GetComponent<CanvasGroup>();
                if (lobbyCanvasGroup != null)
                {
                    lobbyCanvasGroup.alpha = 1f;
                    lobbyCanvasGroup.interactable = true;
                    lobbyCanvasGroup.blocksRaycasts = true;
                }
            }
            
            _canPause = false;
            _isPaused = false;
            Time.timeScale = 1f;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            
            Debug.Log("[GameModeCanvas] *** LOBBY UI SETUP COMPLETE ***");
			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// Entering play hides every overlay, including loading and respawn, allows pausing,
        /// restores input and locks the cursor. _isPaused is cleared first because
        /// EnablePlayerInput ignores calls while paused. Time.timeScale is not touched here.
        /// </summary>
        private void ShowHUD()
		{
			SetPanelActive(_lobbyPanel, false);
			SetPanelActive(_gameOverPanel, false);
			SetPanelActive(_loadingPanel, false);
			SetPanelActive(_pausePanel, false);
			SetPanelActive(_respawnPanel, false);

			_canPause = true;
			_isPaused = false;

			EnablePlayerInput();
			UnityEngine.Cursor.lockState = CursorLockMode.Locked;
			UnityEngine.Cursor.visible = false;

			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// Hides every other panel, disables pausing and player input, and frees the cursor. A
        /// coroutine fills in the final scores, and the exit button stays disabled for 15 seconds.
        /// </summary>
        private void ShowGameOver(string winner)
        {
            SetPanelActive(_lobbyPanel, false);
            SetPanelActive(_gameOverPanel, true);
            SetPanelActive(_loadingPanel, false);
            SetPanelActive(_pausePanel, false);
            SetPanelActive(_respawnPanel, false);
            
            _canPause = false;
            _isPaused = false;
            Time.timeScale = 1f;
            
            DisablePlayerInput();
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
            
            // The winner comes as a name ("Red Team", "Guest", or "Draw"): "Red Team Wins!", "Draw!";
            // "Game Over", for a game over with no known winner, shows as it is.
            if (_winnerText != null) _winnerText.text = winner == "Draw" ? "Draw!" : winner == "Game Over" ? winner : winner + " Wins!";
            
            StartCoroutine(UpdateFinalScoresDelayed());
            
            if (_gameOverExitButton != null)
            {
                _gameOverExitButton.interactable = false;
                StartCoroutine(EnableExitAfterDelay());
            }
            
            Debug.Log("[GameModeCanvas] Game over screen shown - player input disabled");
        }
        
        /// <summary>
        /// After 15 s of scaled time the exit button is enabled. Its label changes only if it still
        /// reads "Please wait...", so any other label is kept.
        /// </summary>
        private IEnumerator EnableExitAfterDelay()
        {
            yield return new WaitForSeconds(15f);
            
            if (_gameOverExitButton != null)
            {
                _gameOverExitButton.interactable = true;
                var buttonText = _gameOverExitButton.GetComponentInChildren<TextMeshProUGUI>();
                if (buttonText != null && buttonText.text == "Please wait...")
                {
                    buttonText.text = "Return to Lobby";
                }
            }
            
            Debug.Log("[GameModeCanvas] Exit button enabled after save delay");
        }
        
        /// <summary>
        /// The mode and map dropdowns can be edited by everyone in the Lobby state and by the
        /// server at any time; the start button needs both. A non-host client in the lobby sees a
        /// disabled, gray "Waiting for Host". A host in a running game sees a disabled "Game In
        /// Progress".
        /// </summary>
        private void UpdateServerOnlyUI()
        {
            bool isLobbyState = _currentGameState == GameState.Lobby;
            bool isHost = InstanceFinder.NetworkManager?.IsServer ?? false;
            bool canEditSettings = isLobbyState || isHost;
            
            if (_gameModeDropdown != null)
            {
                _gameModeDropdown.interactable = canEditSettings;
            }
            
            if (_mapDropdown != null)
            {
                _mapDropdown.interactable = canEditSettings;
            }
            
            if (_startGameButton != null)
            {
                bool canStart = isHost;
                _startGameButton.interactable = canStart && isLobbyState;
                
                var buttonText = _startGameButton.GetComponentInChildren<TextMeshProUGUI>();
                if (buttonText != null)
                {
                    if (isLobbyState)
                    {
                        if (isHost)
                        {
                            buttonText.text = "Start Game";
                            buttonText.color = Color.white;
                        }
                        else
                        {
                            buttonText.text = "Waiting for Host";
                            buttonText.color = Color.gray;
                        }
                    }
                    else
                    {
                        buttonText.text = "Game In Progress";
                        buttonText.color = Color.gray;
                    }
                }
            }
        }
        
        /// <summary>
        /// Waits 0.5 s, then tries up to ten times, 0.2 s apart. NetworkGameManager scores are read
        /// first, and PersistentGameManager is asked only when both are zero. Success needs at
        /// least one positive score, so a real 0 to 0 result ends as "Unavailable" after about 0.5
        /// + 10 × 0.2 = 2.5 s.
        /// </summary>
        private IEnumerator UpdateFinalScoresDelayed()
        {
            yield return new WaitForSeconds(0.5f);
            
            for (int attempts = 0; attempts < 10; attempts++)
            {
                int redScore = 0;
                int blueScore = 0;
                
                if (_networkGameManager != null)
                {
                    redScore = _networkGameManager.RedTeamScore;
                    blueScore = _networkGameManager.BlueTeamScore;
                    Debug.Log($"[GameModeCanvas] Attempt {attempts + 1} - NetworkGameManager scores: Red {redScore}, Blue {blueScore}");
                }
                if (redScore == 0 && blueScore == 0 && PersistentGameManager.Instance != null)
                {
                    redScore = PersistentGameManager.Instance.RedTeamScore;
                    blueScore = PersistentGameManager.Instance.BlueTeamScore;
                    Debug.Log($"[GameModeCanvas] Attempt {attempts + 1} - PersistentGameManager scores: Red {redScore}, Blue {blueScore}");
                }
                
                if (redScore > 0 || blueScore > 0)
                {
                    if (_finalScoreText != null)
                    {
                        _finalScoreText.text = $"Final Score\nRed: {redScore}  Blue: {blueScore}";
                        Debug.Log($"[GameModeCanvas] Final scores set: Red {redScore}, Blue {blueScore}");
                    }
                    yield break;
                }
                
                yield return new WaitForSeconds(0.2f);
            }
            
            if (_finalScoreText != null)
            {
                _finalScoreText.text = "Final Score\nUnavailable";
                Debug.LogWarning("[GameModeCanvas] Could not get final scores after multiple attempts");
            }
        }
        
        /// <summary>
        /// Hides the lobby, game-over and pause panels, but not the respawn panel. It sets the
        /// message and resets the progress bar to 0; nothing in this component moves the bar
        /// forward.
        /// </summary>
        private void ShowLoading(string message = "Loading...")
		{
			SetPanelActive(_lobbyPanel, false);
			SetPanelActive(_gameOverPanel, false);
			SetPanelActive(_loadingPanel, true);
			SetPanelActive(_pausePanel, false);

			if (_loadingText != null) _loadingText.text = message;
			if (_loadingProgressBar != null) _loadingProgressBar.value = 0f;

			// Do not adjust weapon UI here
			}

		private void HideLoading()
		{
			SetPanelActive(_loadingPanel, false);
			// Do not adjust weapon UI here
			}
        
        /// <summary>
        /// Every panel switch goes through here. A panel with a CanvasGroup is shown or hidden
        /// through the shared Canvases helper, and its GameObject's active flag is left alone. A
        /// panel without one is activated or deactivated directly. Code that needs a CanvasGroup
        /// panel fully on also calls SetActive(true) itself, as ShowLobby does.
        /// </summary>
        private void SetPanelActive(GameObject panel, bool active)
        {
            if (panel != null)
            {
                var canvasGroup = panel.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    FirstGearGames.FPSLand.Utilities.Canvases.SetActive(canvasGroup, active, true);
                }
                else
                {
                    panel.SetActive(active);
                }
            }
        }
        
        /// <summary>
        /// Runs once per component, from Update, when GameConfiguration first becomes available.
        /// Dropdown options follow the config's array order, so a dropdown index is also the array
        /// index the change handlers look up.
        /// </summary>
        private void SetupLobbyUI()
        {
            if (_gameConfig == null)
            {
                Debug.Log("[GameModeCanvas] SetupLobbyUI called but GameConfig not ready yet");
                return;
            }
            
            SetupGameModeDropdown();
            SetupMapDropdown();
            SetupStartButton();
            
            Debug.Log("[GameModeCanvas] Lobby UI setup complete!");
        }
        
        private void SetupGameModeDropdown()
        {
            if (_gameModeDropdown == null || _gameConfig == null) return;
            
            _gameModeDropdown.ClearOptions();
            List<string> modeOptions = new List<string>();
            
            foreach (var mode in _gameConfig.gameModes)
            {
                modeOptions.Add(mode.displayName);
            }
            
            _gameModeDropdown.AddOptions(modeOptions);
            _gameModeDropdown.onValueChanged.AddListener(OnGameModeDropdownChanged);
        }
        
        private void SetupMapDropdown()
        {
            if (_mapDropdown == null || _gameConfig == null) return;
            
            _mapDropdown.ClearOptions();
            List<string> mapOptions = new List<string>();
            
            foreach (var map in _gameConfig.availableMaps)
            {
                mapOptions.Add(map.mapName);
            }
            
            _mapDropdown.AddOptions(mapOptions);
            _mapDropdown.onValueChanged.AddListener(OnMapDropdownChanged);
        }
        
        private void SetupStartButton()
        {
            if (_startGameButton == null) return;
            
            _startGameButton.onClick.AddListener(OnStartButtonClicked);
        }
        
        /// <summary>
        /// Moves the map dropdown to the first map whose name matches exactly; an unknown name
        /// leaves it where it is. Setting value raises onValueChanged when the index changes, which
        /// runs OnMapDropdownChanged and calls ChangeMap with the same name.
        /// </summary>
        private void UpdateDropdownSelections(GameModeType gameMode, string mapName)
        {
            if (_gameConfig == null) return;
            
            // Don't auto-update game mode dropdown to preserve user selection
            if (_gameModeDropdown != null)
            {
                Debug.Log("[GameModeCanvas] Not auto-updating dropdown to preserve user selection");
            }
            
            // Update map dropdown to match selected map
            if (_mapDropdown != null)
            {
                for (int i = 0; i < _gameConfig.availableMaps.Length; i++)
                {
                    if (_gameConfig.availableMaps[i].mapName == mapName)
                    {
                        _mapDropdown.value = i;
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Indices outside the config's mode array are ignored. The whole mode entry goes to the
        /// manager, and CurrentModeSettings is read back only to log that the change took effect.
        /// </summary>
        private void OnGameModeDropdownChanged(int index)
        {
            if (_gameConfig == null || index < 0 || index >= _gameConfig.gameModes.Length) return;
            
            var selectedMode = _gameConfig.gameModes[index];
            Debug.Log($"[GameModeCanvas] Dropdown selected: '{selectedMode.displayName}' - Score Limit: {selectedMode.scoreLimit}");
            
            if (PersistentGameManager.Instance != null)
            {
                // Update local session settings
                PersistentGameManager.Instance.ChangeGameModeConfig(selectedMode);
                
                // Verify the change took effect
                var updatedSettings = PersistentGameManager.Instance.CurrentModeSettings;
                if (updatedSettings != null)
                {
                    Debug.Log($"[GameModeCanvas] Confirmed current settings: '{updatedSettings.displayName}' - Score Limit: {updatedSettings.scoreLimit}");
                }
                else
                {
                    Debug.LogError("[GameModeCanvas] CurrentModeSettings is NULL after setting!");
                }
            }
        }
        
        /// <summary>
        /// The index picks a map name from the config, and the manager receives that name, not the
        /// index.
        /// </summary>
        private void OnMapDropdownChanged(int index)
        {
            if (_gameConfig == null || index < 0 || index >= _gameConfig.availableMaps.Length) return;
            
            string selectedMapName = _gameConfig.availableMaps[index].mapName;
            
            if (PersistentGameManager.Instance != null)
            {
                Debug.Log($"[GameModeCanvas] Changing map to: '{selectedMapName}'");
                PersistentGameManager.Instance.ChangeMap(selectedMapName);
            }
            else
            {
                Debug.LogError("[GameModeCanvas] PersistentGameManager.Instance is null!");
            }
        }
        
        /// <summary>
        /// The pre-game status is raised first; this component also receives it and shows the
        /// loading panel. The bot resume coroutine starts next, then the session. The coroutine
        /// lives on this component, so ShowLobby, or destroying this object, cancels it before the
        /// 3 s pass.
        /// </summary>
        private void OnStartButtonClicked()
        {
            Debug.Log("[GameModeCanvas] Start button clicked");
            
            if (PersistentGameManager.Instance != null)
            {
                string selectedMap = PersistentGameManager.Instance.CurrentMapName;
                
                // Send loading status through PersistentGameManager
                PersistentGameManager.OnPreGameStatusChanged?.Invoke($"Starting {selectedMap}...");
                
                Debug.Log($"[GameModeCanvas] Starting game with selected map: '{selectedMap}'");
                
                // Resume bots since we're starting the game
                StartCoroutine(ResumeBotsAfterGameStart());
                
                PersistentGameManager.Instance.StartGameSession();
            }
            else
            {
                Debug.LogError("[GameModeCanvas] PersistentGameManager.Instance is null!");
            }
        }
        
        /// <summary>
        /// After 3 s of scaled time, calls ResumeAllAI on whatever AISpawner exists by then; if
        /// there is none, nothing happens.
        /// </summary>
        private IEnumerator ResumeBotsAfterGameStart()
        {
            yield return new WaitForSeconds(3f);
            
            var aiSpawner = FindObjectOfType<AISpawner>();
            if (aiSpawner != null)
            {
                Debug.Log("[GameModeCanvas] Manually resuming bots after game start");
                aiSpawner.ResumeAllAI();
            }
        }
        
        /// <summary>
        /// Rebuilds the map list from only the maps the config allows for the mode and selects the
        /// first entry, through NetworkGameManager when one is known and PersistentGameManager
        /// otherwise. An empty list leaves the map setting unchanged.
        /// </summary>
        private void RefreshMapDropdownForGameMode(GameModeType gameMode)
        {
            if (_mapDropdown == null || _gameConfig == null) return;
            
            MapData[] availableMaps = _gameConfig.GetMapsForGameMode(gameMode);
            
            _mapDropdown.ClearOptions();
            List<string> mapOptions = new List<string>();
            
            foreach (var map in availableMaps)
            {
                mapOptions.Add(map.mapName);
            }
            
            _mapDropdown.AddOptions(mapOptions);
            
            if (mapOptions.Count > 0)
            {
                if (_networkGameManager != null)
                {
                    // Goes through the network manager when present, which takes it on the server
                    // only; otherwise it only changes the local setting.
                    _networkGameManager.CmdChangeMap(availableMaps[0].mapName);
                }
                else if (PersistentGameManager.Instance != null)
                {
                    PersistentGameManager.Instance.ChangeMap(availableMaps[0].mapName);
                }
            }
        }
        
        /// <summary>
        /// Runs every frame while a local PlayerStats exists. The bar value is clamped to 0 to 1,
        /// so 1.3 shows a full bar, and NaN or infinity resets it to 0 with a warning.
        /// </summary>
        private void UpdatePlayerStats()
        {
            if (_localPlayerStats == null) return;
            
            if (_playerLevelText != null)
            {
                _playerLevelText.text = $"Level: {_localPlayerStats.GetLevel()}";
            }
            
            if (_playerXPText != null)
            {
                var (currentXP, requiredXP) = _localPlayerStats.GetXPProgress();
                _playerXPText.text = $"XP: {currentXP}/{requiredXP}";
            }
            
            if (_xpProgressBar != null)
            {
                float progress = _localPlayerStats.GetLevelProgress();
                if (float.IsFinite(progress))
                {
                    _xpProgressBar.value = Mathf.Clamp01(progress);
                }
                else
                {
                    Debug.LogWarning($"[GameModeCanvas] Invalid XP progress: {progress}");
                    _xpProgressBar.value = 0f;
                }
            }
        }
        
        /// <summary>
        /// Enum values without a case fall back to the enum's own name.
        /// </summary>
        private string GetGameModeDisplayName(GameModeType gameMode)
        {
            switch (gameMode)
            {
                case GameModeType.FreeForAll: return "Free For All";
                case GameModeType.TeamDeathMatch: return "Team Deathmatch";
                case GameModeType.Domination: return "Domination";
                case GameModeType.CaptureTheFlag: return "Capture The Flag";
                default: return gameMode.ToString();
            }
        }
    }
}
