using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using FirstGearGames.FPSLand.GameModes;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Scened;

// Reusable scene transition manager for seamless navigation
public class SceneTransitionManager : MonoBehaviour
{
    /// <summary>
    /// Scene names must match scenes in the build settings, or LoadSceneAsync fails and the
    /// transition reports failure.
    /// </summary>
    [Header("Scene Names")]
    [SerializeField] private string _mainMenuSceneName = "MainMenu";
    [SerializeField] private string _lobbySceneName = "Lobby";
    
    [Header("Transition UI")]
    [SerializeField] private GameObject _transitionPanel;
    [SerializeField] private TextMeshProUGUI _transitionText;
    [SerializeField] private Slider _progressBar;
    
    // Events
    public static Action<string> OnSceneTransitionStarted;
    public static Action<string> OnSceneTransitionCompleted;
    public static Action OnSceneTransitionFailed;
    
    // Singleton
    public static SceneTransitionManager Instance { get; private set; }
    
    /// <summary>
    /// Set when a transition begins (before any networking cleanup) and cleared in the load
    /// methods' finally blocks, so a failed load never leaves later transitions blocked.
    /// </summary>
    private bool _isTransitioning = false;
    
    private void Awake()
    {
        // A second copy, such as one in a reloaded scene, destroys itself so Instance keeps
        // pointing at the first surviving manager.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        
        Instance = this;
        // Kept across loads so the transition panel and the running async method survive the scene
        // they are replacing.
        DontDestroyOnLoad(gameObject);
    }
    
    /// <summary>
    /// Return to main menu from anywhere
    /// </summary>
    public async Task ReturnToMainMenu()
    {
        // A second request during a transition is dropped silently rather than queued.
        if (_isTransitioning) return;
        _isTransitioning = true;
        
        Debug.Log("[SceneTransitionManager] Returning to main menu...");
        
        // Clean up networking first
        await CleanupNetworking();
        
        // Load main menu with transition UI
        await TransitionToScene(_mainMenuSceneName, "Returning to main menu...");
    }
    
    /// <summary>
    /// Go to lobby from main menu
    /// </summary>
    public async Task GoToLobby()
    {
        if (_isTransitioning) return;
        
        Debug.Log("[SceneTransitionManager] Going to lobby...");
        
        // Load lobby
        await TransitionToScene(_lobbySceneName, "Loading lobby...");
    }
    
    /// <summary>
    /// Return to lobby from game (after match ends)
    /// DEPRECATED: Use ReturnToLobbyWithFullCleanup for reliable lobby returns
    /// </summary>
    [System.Obsolete("Use ReturnToLobbyWithFullCleanup for reliable lobby returns")]
    public async Task ReturnToLobby()
    {
        Debug.LogWarning("[SceneTransitionManager] Using deprecated ReturnToLobby - consider using ReturnToLobbyWithFullCleanup");
        await ReturnToLobbyWithFullCleanup();
    }
    
    /// <summary>
    /// Generic scene transition with loading UI
    /// </summary>
    private async Task TransitionToScene(string sceneName, string loadingMessage = "Loading...")
    {
        // Callers that clean up networking first have set the flag already, so a second call
        // cannot slip in while networking is still shutting down.
        _isTransitioning = true;
        
        try
        {
            OnSceneTransitionStarted?.Invoke(sceneName);
            
            // Show transition UI
            ShowTransitionUI(loadingMessage);
            
            // Start scene loading
            Debug.Log($"[SceneTransitionManager] Starting transition to: {sceneName}");
            
            // Single mode replaces every loaded scene; with no activation hold, progress runs to 1
            // and isDone turns true.
            AsyncOperation loadOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName);
            
            // Update progress while loading
            while (!loadOperation.isDone)
            {
                UpdateProgress(loadOperation.progress);
                // Task.Yield resumes on Unity's synchronization context, so polling continues once
                // per frame on the main thread.
                await Task.Yield();
            }
            
            // The half-second delay below is a plain wall-clock wait, not tied to any
            // initialisation signal from the new scene.
            Debug.Log($"[SceneTransitionManager] Successfully loaded: {sceneName}");
            
            // Small delay to ensure scene is fully initialized
            await Task.Delay(500);
            
            // Hide transition UI
            HideTransitionUI();
            
            OnSceneTransitionCompleted?.Invoke(sceneName);
        }
        catch (Exception e)
        {
            // Exceptions thrown by event subscribers are caught here too and reported as a failed
            // load.
            Debug.LogError($"[SceneTransitionManager] Failed to load scene {sceneName}: {e}");
            HideTransitionUI();
            OnSceneTransitionFailed?.Invoke();
        }
        finally
        {
            _isTransitioning = false;
        }
    }
    
    /// <summary>
    /// Return to lobby with complete game state cleanup
    /// </summary>
    public async Task ReturnToLobbyWithFullCleanup()
    {
        // Networking is always stopped before the lobby loads, so the player arrives with no
        // server or client connection.
        if (_isTransitioning) return;
        _isTransitioning = true;
        
        Debug.Log("[SceneTransitionManager] Returning to lobby with FULL cleanup...");
        
        // Clean up all networking and game state
        await CleanupNetworking();
        CleanupGameObjects();
        
        // Load lobby scene
        await TransitionToScene(_lobbySceneName, "Returning to lobby...");
    }
    
    /// <summary>
    /// Alternative method using FishNet's SceneManager for networked scenarios
    /// </summary>
    private async Task LoadSceneWithFishNet(string sceneName)
    {
        // Calling TransitionToScene on the fallback path clears the flag early; the outer finally
        // then clears it again.
        _isTransitioning = true;
        
        try
        {
            OnSceneTransitionStarted?.Invoke(sceneName);
            ShowTransitionUI("Loading " + sceneName + "...");
            
            var fishNetSceneManager = InstanceFinder.SceneManager;
            if (fishNetSceneManager == null)
            {
                Debug.LogWarning("[SceneTransitionManager] FishNet SceneManager not found, falling back to Unity SceneManager");
                await TransitionToScene(sceneName);
                return;
            }
            
            Debug.Log($"[SceneTransitionManager] Loading scene with FishNet: {sceneName}");
            
            // Load scene on server (will sync to clients)
            var sceneLoadData = new SceneLoadData(sceneName);
            // ReplaceOption.All unloads every scene currently loaded, not only the previous
            // gameplay scene.
            sceneLoadData.ReplaceScenes = ReplaceOption.All;
            
            fishNetSceneManager.LoadGlobalScenes(sceneLoadData);
            
            // Wait for scene to load
            float timeout = 15f;
            float elapsed = 0f;
            
            // Done means the target is the active scene and loaded; a global load that never
            // becomes active runs until the timeout.
            while (elapsed < timeout)
            {
                var currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                if (currentScene.name == sceneName && currentScene.isLoaded)
                {
                    break;
                }
                
                // Unscaled time keeps the timeout running even when Time.timeScale is 0.
                elapsed += Time.unscaledDeltaTime;
                // The bar shows the fraction of the timeout used, not real load progress; e.g. 3 s
                // into 15 s gives 0.2.
                UpdateProgress(elapsed / timeout);
                await Task.Yield();
            }
            
            // Elapsed only reaches the timeout when the loop ran out without the break.
            if (elapsed >= timeout)
            {
                throw new Exception("Timeout loading scene: " + sceneName);
            }
            
            Debug.Log($"[SceneTransitionManager] FishNet scene load completed: {sceneName}");
            
            // Small delay to ensure everything is initialized
            await Task.Delay(1000);
            
            HideTransitionUI();
            OnSceneTransitionCompleted?.Invoke(sceneName);
        }
        catch (Exception e)
        {
            Debug.LogError($"[SceneTransitionManager] FishNet scene load failed: {e}");
            HideTransitionUI();
            OnSceneTransitionFailed?.Invoke();
        }
        finally
        {
            _isTransitioning = false;
        }
    }
    
    /// <summary>
    /// Check if we should use FishNet for scene loading
    /// </summary>
    private bool ShouldUseFishNetSceneLoading()
    {
        var networkManager = InstanceFinder.NetworkManager;
        // Only a server is allowed to drive FishNet global scene loads, so clients alone return
        // false.
        return networkManager != null && networkManager.IsServer;
    }
    
    /// <summary>
    /// Comprehensive networking cleanup
    /// </summary>
    private async Task CleanupNetworking()
    {
        Debug.Log("[SceneTransitionManager] Cleaning up networking...");
        
        try
        {
            // Stop server if running
            var networkManager = InstanceFinder.NetworkManager;
            if (networkManager != null)
            {
                if (networkManager.IsServer)
                {
                    Debug.Log("[SceneTransitionManager] Stopping server...");
                    // Server stops before the client so a host shuts down both sides of its own
                    // connection.
                    networkManager.ServerManager.StopConnection(true); // Disconnect clients
                }
                
                if (networkManager.IsClient)
                {
                    Debug.Log("[SceneTransitionManager] Stopping client...");
                    networkManager.ClientManager.StopConnection();
                }
                
                // Wait for network operations to complete
                float timeout = 5f;
                float elapsed = 0f;
                // Polls every 100 ms for at most 5 s; if either side is still running after that,
                // cleanup continues anyway.
                while ((networkManager.IsServer || networkManager.IsClient) && elapsed < timeout)
                {
                    await Task.Delay(100);
                    // Counts the nominal delay, not measured time, so the real wait can run longer
                    // than 5 s.
                    elapsed += 0.1f;
                }
                
                Debug.Log("[SceneTransitionManager] Network cleanup completed");
            }
        }
        catch (Exception e)
        {
            // Failure is logged and swallowed so the scene change still goes ahead.
            Debug.LogError($"[SceneTransitionManager] Error during network cleanup: {e.Message}");
        }
        
        // Clean up network HUD if it exists
        try
        {
            // The HUD may sit on a persistent object, so it is removed here to keep it out of the
            // menu or lobby.
            var networkHud = FindObjectOfType<FishNet.Example.NetworkHudCanvases>();
            if (networkHud != null)
            {
                Debug.Log("[SceneTransitionManager] Destroying NetworkHudCanvases");
                Destroy(networkHud.gameObject);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[SceneTransitionManager] Error cleaning up NetworkHudCanvases: {e.Message}");
        }
    }
    
    /// <summary>
    /// Clean up game objects and reset state
    /// </summary>
    private void CleanupGameObjects()
    {
        // Undoes state a match may leave behind: a paused time scale and a locked, hidden cursor.
        Debug.Log("[SceneTransitionManager] Cleaning up game objects...");
        
        // Reset Time.timeScale (in case game was paused)
        Time.timeScale = 1f;
        
        // Reset cursor lock state
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        
        Debug.Log("[SceneTransitionManager] Game object cleanup completed");
    }
    
    // UI Methods
    private void ShowTransitionUI(string message)
    {
        if (_transitionPanel != null)
            _transitionPanel.SetActive(true);
        
        if (_transitionText != null)
            _transitionText.text = message;
        
        if (_progressBar != null)
            _progressBar.value = 0f;
    }
    
    /// <summary>
    /// Only the panel is hidden; text and bar keep their last values until ShowTransitionUI resets
    /// them.
    /// </summary>
    private void HideTransitionUI()
    {
        if (_transitionPanel != null)
            _transitionPanel.SetActive(false);
    }
    
    private void UpdateProgress(float progress)
    {
        if (_progressBar != null)
            _progressBar.value = progress;
    }
    
    /// <summary>
    /// Check if currently transitioning between scenes
    /// </summary>
    public bool IsTransitioning => _isTransitioning;
}
