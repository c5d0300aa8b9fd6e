/*
 * Runs the main menu scene by switching among three panels (loading, login and main menu) through
 * ShowPanel, which leaves at most one of them active. Start subscribes to the static
 * BootstrapManager and CloudSaveManager events and then waits for services to be ready. From then
 * on those events move the screen: a sign-in starts a data load, a finished or failed load shows
 * the main menu, a failed sign-in or a sign-out shows the login panel. Button handlers validate
 * input and start requests, and they change the screen themselves only when no event will follow.
 * OnDestroy removes every subscription made here.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using FirstGearGames.FPSLand.Characters.Stats;
using FishNet.Managing;
using FishNet.Utility.Performance;

/// <summary>
/// Manager for the main menu scene. Handles authentication, player data display, and navigation.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    /// <summary>
    /// ShowPanel deactivates exactly these three before it activates one, so a new panel has to be
    /// added there too or it will stay visible over the others.
    /// </summary>
    [Header("UI Panels")]
    [SerializeField] private GameObject _loginPanel;
    [SerializeField] private GameObject _mainMenuPanel;
    [SerializeField] private GameObject _loadingPanel;
    
    [Header("Login UI")]
    [SerializeField] private Button _guestLoginButton;
    [SerializeField] private Button _loginButton;
    [SerializeField] private Button _signUpButton;
    /// <summary>
    /// The username is trimmed before use, but the password is sent exactly as typed.
    /// ShowLoginScreen empties both fields, so a rejected password is never left in the box.
    /// </summary>
    [SerializeField] private TMP_InputField _usernameInput;
    [SerializeField] private TMP_InputField _passwordInput;
    /// <summary>
    /// This is the shared status line. ShowLoginScreen overwrites it with a prompt, so any message
    /// that must survive has to be written after that call, as OnSignInFailed and OnSignedOut do.
    /// </summary>
    [SerializeField] private TextMeshProUGUI _loginStatusText;
    [SerializeField] private Button _signOutButton;
    
    [Header("Main Menu UI")]
    [SerializeField] private Button _playButton;
    [SerializeField] private Button _settingsButton;
    [SerializeField] private Button _quitButton;
    [SerializeField] private TextMeshProUGUI _playerStatsText;
    
    [Header("*** CUSTOMIZATION BUTTONS ***")]
  
    [SerializeField] private Button _loadoutButton;
    [SerializeField] private Button _statsButton;
    
    /// <summary>
    /// This field is public rather than a serialized private, but it is assigned the same way. If
    /// it is left null, the loadout click logs an error and does nothing.
    /// </summary>
    public WeaponSkinUI weaponSkinUI;
    public PlayerStatsUI playerStatsUI;
    
    [Header("Loading UI")]
    [SerializeField] private TextMeshProUGUI _loadingText;
    [SerializeField] private Slider _loadingProgressBar;
    
    [Header("Scene References")]
    [SerializeField] private string _lobbySceneName = "Lobby";
    
    [Header("Network HUD")]
    [SerializeField] private GameObject _networkHudPrefab;
    
    private bool _isInitialized;

    private void Start()
    {
        // Start cannot await, so initialization runs as a fire-and-forget async method. Start
        // returns at its first await.
        InitializeMainMenu();
    }

    /// <summary>
    /// Because this is async void, any exception inside it cannot be caught by a caller. It is
    /// raised on Unity's main thread instead.
    /// </summary>
    private async void InitializeMainMenu()
    {
        // Show loading while we prepare
        ShowPanel(_loadingPanel);
        SetLoadingText("Initializing...");
        
        // Setup button listeners
        SetupButtons();
        
        // Setup event listeners for BootstrapManager events
        BootstrapManager.OnServicesInitialized += OnServicesInitialized;
        BootstrapManager.OnSignInSuccess += OnSignInSuccess;
        BootstrapManager.OnSignInFailed += OnSignInFailed;
        BootstrapManager.OnSignedOut += OnSignedOut;
        
        // Setup event listeners for CloudSaveManager events
        CloudSaveManager.OnLoadStarted += OnCloudSaveLoadStarted;
        CloudSaveManager.OnLoadCompleted += OnCloudSaveLoadCompleted;
        CloudSaveManager.OnLoadFailed += OnCloudSaveLoadFailed;
        
        // Wait for services to be ready
        Debug.Log("[MainMenuManager] About to wait for Unity Services...");
        // Taken before the wait so the two paths don't both run. If ServicesReady is true now, the
        // wait passes straight to its 500 ms pause and the branch below decides the screen. If it
        // is false, the loop spins until it turns true and the branch is skipped.
        bool servicesWereReady = BootstrapManager.ServicesReady;
        await WaitForUnityServices();
        Debug.Log("[MainMenuManager] WaitForUnityServices completed");
        
        // Only services that were ready before the wait are handled here; when they became ready
        // during it, OnServicesInitialized has already shown the login screen or started loading.
        if (servicesWereReady)
        {
            Debug.Log("[MainMenuManager] Services were already ready, triggering manually");
            
            // Check if player is already signed in
            if (BootstrapManager.IsSignedIn)
            {
                Debug.Log("[MainMenuManager] Already signed in, loading player data");
                SetLoadingText("Loading player data...");
                // Not awaited: the returned Task is discarded. The main menu appears through
                // OnCloudSaveLoadCompleted or OnCloudSaveLoadFailed, not when this call returns.
                LoadPlayerDataAfterSignIn();
            }
            else
            {
                Debug.Log("[MainMenuManager] Not signed in, showing login screen");
                ShowLoginScreen();
            }
        }
        else
        {
            Debug.Log("[MainMenuManager] Services became ready during the wait, handled by the event");
        }
        
        _isInitialized = true;
        Debug.Log("[MainMenuManager] InitializeMainMenu completed");
    }
    
    /// <summary>
    /// The null checks let any button stay unassigned. Only the two customization buttons log a
    /// warning when missing.
    /// </summary>
    private void SetupButtons()
    {
        // Login buttons
        if (_guestLoginButton != null)
            _guestLoginButton.onClick.AddListener(OnGuestLoginButtonClicked);
        
        if (_loginButton != null)
            _loginButton.onClick.AddListener(OnLoginButtonClicked);
        
        if (_signUpButton != null)
            _signUpButton.onClick.AddListener(OnSignUpButtonClicked);
        
        if (_signOutButton != null)
            _signOutButton.onClick.AddListener(OnSignOutButtonClicked);
        
        // Main menu buttons
        if (_playButton != null)
            _playButton.onClick.AddListener(OnPlayButtonClicked);
        
        if (_settingsButton != null)
            _settingsButton.onClick.AddListener(OnSettingsButtonClicked);
        
        if (_quitButton != null)
            _quitButton.onClick.AddListener(OnQuitButtonClicked);
        
        // Customization buttons
        if (_loadoutButton != null)
            _loadoutButton.onClick.AddListener(OnLoadoutButtonClicked);
        else
            Debug.LogWarning("[MainMenuManager] Loadout button is not assigned in inspector!");
            
        if (_statsButton != null)
            _statsButton.onClick.AddListener(OnStatsButtonClicked);
        else
            Debug.LogWarning("[MainMenuManager] Stats button is not assigned in inspector!");
    }
    
    private void OnLoadoutButtonClicked()
    {
        Debug.Log("[MainMenuManager] Loadout button clicked");
        
        if (weaponSkinUI != null)
        {
            // Check if player is signed in
            if (BootstrapManager.IsSignedIn && CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded)
            {
                weaponSkinUI.OpenWeaponCustomization();
                Debug.Log("[MainMenuManager] Opened weapon customization UI from main menu");
            }
            else
            {
                if (_loginStatusText != null)
                    _loginStatusText.text = "Please sign in to access weapon customization";
                Debug.LogWarning("[MainMenuManager] Cannot open weapon customization - player not signed in or data not loaded");
            }
        }
        else
        {
            Debug.LogError("[MainMenuManager] WeaponSkinUI reference is null! Please assign it in the inspector.");
        }
    }
    
    private void OnStatsButtonClicked()
    {
        Debug.Log("[MainMenuManager] Stats button clicked");
        
        // Mirrors the loadout handler: it opens the stats panel only when signed in and the data
        // is loaded.
        if (playerStatsUI != null)
        {
            // Check if player is signed in
            if (BootstrapManager.IsSignedIn && CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded)
            {
                playerStatsUI.OpenStatsPanel();
                Debug.Log("[MainMenuManager] Opened player stats UI from main menu");
            }
            else
            {
                if (_loginStatusText != null)
                    _loginStatusText.text = "Please sign in to view your statistics";
                Debug.LogWarning("[MainMenuManager] Cannot open player stats - player not signed in or data not loaded");
            }
        }
        else
        {
            Debug.LogError("[MainMenuManager] PlayerStatsUI reference is null! Please assign it in the inspector.");
        }
    }
    
    private async Task WaitForUnityServices()
    {
        SetLoadingText("Connecting to Unity Services...");
        
        // Task.Yield resumes on Unity's main thread later, so the check repeats about once per
        // frame without blocking. There is no timeout, so the loading panel stays up until
        // ServicesReady becomes true.
        while (!BootstrapManager.ServicesReady)
        {
            await Task.Yield();
        }
        
        SetLoadingText("Services ready!");
        // By the time this pause ends, OnServicesInitialized may already have switched panels. The
        // text set above then only changes a hidden label.
        await Task.Delay(500); // Brief pause to show "ready" message
    }
    
    /// <summary>
    /// Reached only through the event. InitializeMainMenu repeats the same branch itself when
    /// services were ready before it subscribed.
    /// </summary>
    private void OnServicesInitialized()
    {
        Debug.Log("[MainMenuManager] Unity Services initialized");
        
        // Check if player is already signed in
        if (BootstrapManager.IsSignedIn)
        {
            SetLoadingText("Checking existing login...");
            LoadPlayerDataAfterSignIn();
        }
        else
        {
            // Show login screen
            ShowLoginScreen();
        }
    }
    
    private void OnSignInSuccess()
    {
        Debug.Log("[MainMenuManager] Sign in successful");
        SetLoadingText("Loading player data...");
        LoadPlayerDataAfterSignIn();
        // If IsLoaded is still false at this point, this disables both customization buttons. They
        // are turned back on by the refreshes that follow a completed load.
        UpdateCustomizationButtonStates();
    }
    
    private void OnSignInFailed(string error)
    {
        Debug.LogError($"[MainMenuManager] Sign in failed: {error}");
        // Order matters here: ShowLoginScreen resets the status text, so the failure reason has to
        // be written after it.
        ShowLoginScreen();
        if (_loginStatusText != null)
            _loginStatusText.text = $"Sign in failed: {error}";
    }
    
    private void OnSignedOut()
    {
        Debug.Log("[MainMenuManager] Signed out");
        
        // Clear player data
        if (CloudSaveManager.I != null)
        {
            // Clearing the loaded state makes IsLoaded false. The customization gate then blocks
            // the next user until their own data loads.
            CloudSaveManager.I.ClearLoadedState();
        }
        
        // Show login screen
        ShowLoginScreen();
        
        if (_loginStatusText != null)
            _loginStatusText.text = "Signed out successfully";
    }
    
    private void OnCloudSaveLoadStarted()
    {
        SetLoadingText("Loading player data...");
    }
    
    private void OnCloudSaveLoadCompleted()
    {
        Debug.Log("[MainMenuManager] Player data loaded successfully");
        
        // Show main menu
        ShowMainMenu();
        // This is an immediate refresh. ShowMainMenu also schedules a second refresh one frame
        // later.
        UpdateCustomizationButtonStates();
    }
    
    private void OnCloudSaveLoadFailed(string error)
    {
        // The main menu is shown even when the load fails. If IsLoaded is false, the stats text
        // reads "Player data not loaded" and both customization buttons stay disabled.
        Debug.LogWarning($"[MainMenuManager] Player data load failed: {error}");
        
        // Show main menu anyway with default data
        ShowMainMenu();
    }
    
    /// <summary>
    /// Callers discard this Task. With no CloudSaveManager instance, the main menu opens at once,
    /// showing the not-loaded text and disabled customization buttons.
    /// </summary>
    private async Task LoadPlayerDataAfterSignIn()
    {
        // CloudSaveManager will automatically load data after sign in
        // We just need to wait for it to complete
        if (CloudSaveManager.I != null)
        {
            // No panel change follows this await; the screen switch comes from the load events.
            await CloudSaveManager.I.LoadPlayerData();
        }
        else
        {
            // Fallback - show main menu immediately
            ShowMainMenu();
        }
    }
    
    /// <summary>
    /// Used for the first sign-in prompt, after a failed sign-in and after sign-out. Each time, it
    /// resets the status text and clears both inputs.
    /// </summary>
    private void ShowLoginScreen()
    {
        ShowPanel(_loginPanel);
        
        // Clear any previous status
        if (_loginStatusText != null)
            _loginStatusText.text = "Please sign in to access your player profile";
        
        // Clear input fields
        if (_usernameInput != null)
            _usernameInput.text = "";
        if (_passwordInput != null)
            _passwordInput.text = "";
    }
    
    private void ShowMainMenu()
    {
        // Shown before the stats are filled in, so UpdatePlayerStats writes into an already active
        // panel.
        ShowPanel(_mainMenuPanel);
        UpdatePlayerStats();
        
        // Force a button state update
        StartCoroutine(UpdateButtonsAfterDelay());
    }
    
    /// <summary>
    /// Runs UpdateCustomizationButtonStates again on the next frame. StartCoroutine requires this
    /// component to be active and enabled.
    /// </summary>
    private System.Collections.IEnumerator UpdateButtonsAfterDelay()
    {
        yield return null; // Wait one frame
        UpdateCustomizationButtonStates();
    }
    
    private void UpdateCustomizationButtonStates()
    {
        // The single gate for customization. For example, a user who is signed in but whose load
        // failed gets false, and sees both buttons disabled with the "(Sign In Required)" labels.
        bool canUseCustomization = BootstrapManager.IsSignedIn && CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded;
        
        if (_loadoutButton != null)
        {
            _loadoutButton.interactable = canUseCustomization;
            
            // Update button text to show disabled state
            var buttonText = _loadoutButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null)
            {
                buttonText.text = canUseCustomization ? "Weapon Loadout" : "Weapon Loadout (Sign In Required)";
            }
        }
        
        if (_statsButton != null)
        {
            _statsButton.interactable = canUseCustomization;
            
            // Update button text to show disabled state
            var buttonText = _statsButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null)
            {
                buttonText.text = canUseCustomization ? "Player Statistics" : "Player Statistics (Sign In Required)";
            }
        }
        
        Debug.Log($"[MainMenuManager] Customization button states updated: {(canUseCustomization ? "Enabled" : "Disabled")}");
    }
    
    /// <summary>
    /// With level 3, 1200 XP, 15 kills and 4 matches, the second and third lines read "Level 3 |
    /// XP: 1200" and "Career: 15 Kills | 4 Matches".
    /// </summary>
    private void UpdatePlayerStats()
    {
        if (_playerStatsText != null)
        {
            if (CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded)
            {
                var displayName = BootstrapManager.GetPlayerDisplayName();
                var stats = CloudSaveManager.I.LoadedCareerStats;
                
                _playerStatsText.text = $"Welcome, {displayName}\n" +
                    $"Level {CloudSaveManager.I.LoadedLevel} | XP: {CloudSaveManager.I.LoadedXP}\n" +
                    $"Career: {stats.totalKills} Kills | {stats.totalMatches} Matches";
            }
            else
            {
                _playerStatsText.text = "Player data not loaded";
            }
        }
    }
    
    // Login Event Handlers
    
    private async void OnGuestLoginButtonClicked()
    {
        // Swapping to the loading panel hides the login buttons, so they can't be pressed again
        // while the request is in flight.
        ShowPanel(_loadingPanel);
        SetLoadingText("Signing in as guest...");
        
        // Success needs no handling here, because the sign-in events drive the next screen.
        bool success = await BootstrapManager.SignInAnonymouslyAsync();
        // Success needs no handling here; OnSignInSuccess drives the next screen. A failure has
        // already raised OnSignInFailed, which showed the login screen with the reason before this
        // returns, so the screen is shown here only when no event fired (services not ready).
        if (!success && !BootstrapManager.ServicesReady)
        {
            ShowLoginScreen();
        }
    }
    
    private async void OnLoginButtonClicked()
    {
        // The null-conditional chain turns a missing input field into an empty string, which the
        // check below then rejects.
        string username = _usernameInput?.text?.Trim() ?? "";
        string password = _passwordInput?.text ?? "";
        
        // This check runs before any network call, so an empty field never reaches
        // BootstrapManager.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            if (_loginStatusText != null)
                _loginStatusText.text = "Please enter username and password";
            return;
        }
        
        ShowPanel(_loadingPanel);
        SetLoadingText($"Signing in as {username}...");
        
        bool success = await BootstrapManager.SignInWithUsernamePasswordAsync(username, password);
        // As for the guest: OnSignInFailed has already shown the reason.
        if (!success && !BootstrapManager.ServicesReady)
        {
            ShowLoginScreen();
        }
    }
    
    private async void OnSignUpButtonClicked()
    {
        string username = _usernameInput?.text?.Trim() ?? "";
        string password = _passwordInput?.text ?? "";
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            if (_loginStatusText != null)
                _loginStatusText.text = "Please enter username and password";
            return;
        }
        
        // Unity Authentication password requirements validation
        if (password.Length < 8)
        {
            if (_loginStatusText != null)
                _loginStatusText.text = "Password must be at least 8 characters";
            return;
        }
        
        if (!IsValidPassword(password))
        {
            if (_loginStatusText != null)
                _loginStatusText.text = "Password must contain: 1 uppercase, 1 lowercase, 1 digit, 1 symbol (8-30 chars)";
            return;
        }
        
        ShowPanel(_loadingPanel);
        SetLoadingText($"Creating account for {username}...");
        
        bool success = await BootstrapManager.SignUpWithUsernamePasswordAsync(username, password);
        // As for the guest: OnSignInFailed has already shown the reason.
        if (!success && !BootstrapManager.ServicesReady)
        {
            ShowLoginScreen();
        }
    }
    
    /// <summary>
    /// Each character counts toward at most one category, tested in order: upper, lower, digit,
    /// symbol. "Passw0rd!" sets all four and passes; "Password1" has no symbol and fails. A space
    /// counts as a symbol, while a letter that is neither upper nor lower case counts toward
    /// nothing.
    /// </summary>
    private bool IsValidPassword(string password)
    {
        if (password.Length < 8 || password.Length > 30)
            return false;
            
        bool hasUpper = false;
        bool hasLower = false;
        bool hasDigit = false;
        bool hasSymbol = false;
        
        foreach (char c in password)
        {
            if (char.IsUpper(c)) hasUpper = true;
            else if (char.IsLower(c)) hasLower = true;
            else if (char.IsDigit(c)) hasDigit = true;
            else if (!char.IsLetterOrDigit(c)) hasSymbol = true;
        }
        
        return hasUpper && hasLower && hasDigit && hasSymbol;
    }
    
    private void OnSignOutButtonClicked()
    {
        Debug.Log("[MainMenuManager] Sign out button clicked");
        // The screen is not changed here; OnSignedOut switches to the login panel when the event
        // fires.
        BootstrapManager.SignOut();
    }
    
    /// <summary>
    /// Loading progress stops near 0.9 until the scene activates, and the loop exits once isDone is
    /// true. With a 0-to-1 slider, the bar can last show about 0.9 before the lobby replaces this
    /// scene.
    /// </summary>
    private async void OnPlayButtonClicked()
    {
        ShowPanel(_loadingPanel);
        SetLoadingText("Loading lobby...");
        
        // Load the lobby scene
        var asyncOperation = SceneManager.LoadSceneAsync(_lobbySceneName);
        
        while (!asyncOperation.isDone)
        {
            if (_loadingProgressBar != null)
                _loadingProgressBar.value = asyncOperation.progress;
            
            await Task.Yield();
        }
    }
    
    private void OnSettingsButtonClicked()
    {
        // This only logs a message; no settings panel is opened.
        Debug.Log("[MainMenuManager] Settings button clicked - implement settings menu");
    }
    
    private void OnQuitButtonClicked()
    {
        Debug.Log("[MainMenuManager] Quit button clicked");
        // Application.Quit has no effect in the Unity editor; it only closes built players.
        Application.Quit();
    }
    
    /// <summary>
    /// A null argument leaves all three panels hidden.
    /// </summary>
    private void ShowPanel(GameObject panel)
    {
        // Hide all panels
        if (_loginPanel != null) _loginPanel.SetActive(false);
        if (_mainMenuPanel != null) _mainMenuPanel.SetActive(false);
        if (_loadingPanel != null) _loadingPanel.SetActive(false);
        
        // Show the requested panel
        if (panel != null) panel.SetActive(true);
    }
    
    /// <summary>
    /// Every message is also logged, so the console keeps the full sequence of loading steps.
    /// </summary>
    private void SetLoadingText(string text)
    {
        if (_loadingText != null)
            _loadingText.text = text;
        
        Debug.Log($"[MainMenuManager] {text}");
    }
    
    /// <summary>
    /// The BootstrapManager and CloudSaveManager events are static and outlive this component.
    /// Without these removals, a later sign-out or load would call handlers on a destroyed menu.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribe from events
        BootstrapManager.OnServicesInitialized -= OnServicesInitialized;
        BootstrapManager.OnSignInSuccess -= OnSignInSuccess;
        BootstrapManager.OnSignInFailed -= OnSignInFailed;
        BootstrapManager.OnSignedOut -= OnSignedOut;
        
        CloudSaveManager.OnLoadStarted -= OnCloudSaveLoadStarted;
        CloudSaveManager.OnLoadCompleted -= OnCloudSaveLoadCompleted;
        CloudSaveManager.OnLoadFailed -= OnCloudSaveLoadFailed;
        
        // Unsubscribe from button events
        if (_guestLoginButton != null)
            _guestLoginButton.onClick.RemoveListener(OnGuestLoginButtonClicked);
        if (_loginButton != null)
            _loginButton.onClick.RemoveListener(OnLoginButtonClicked);
        if (_signUpButton != null)
            _signUpButton.onClick.RemoveListener(OnSignUpButtonClicked);
        if (_signOutButton != null)
            _signOutButton.onClick.RemoveListener(OnSignOutButtonClicked);
        if (_playButton != null)
            _playButton.onClick.RemoveListener(OnPlayButtonClicked);
        if (_settingsButton != null)
            _settingsButton.onClick.RemoveListener(OnSettingsButtonClicked);
        if (_quitButton != null)
            _quitButton.onClick.RemoveListener(OnQuitButtonClicked);
            
        if (_loadoutButton != null)
            _loadoutButton.onClick.RemoveListener(OnLoadoutButtonClicked);
        if (_statsButton != null)
            _statsButton.onClick.RemoveListener(OnStatsButtonClicked);
    }
    
}
