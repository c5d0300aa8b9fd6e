/*
 * Sends the player back to the lobby scene after a client disconnect. One persistent instance
 * watches the client in two ways: through the client manager's state event, subscribed once a
 * NetworkManager exists and retried every two seconds until then, and through a repeating poll
 * that compares the current connected state with the previous poll. Both routes call
 * HandleDisconnection, and a flag keeps it from running twice at once. It waits, re-checks the
 * network, leaves lobby and main-menu scenes alone, and loads the lobby through
 * SceneTransitionManager, or through SceneManager if that fails.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class NetworkDisconnectHandler : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private string _lobbySceneName = "Lobby";
    /// <summary>
    /// Seconds HandleDisconnection waits before re-checking. A value of 1 becomes Task.Delay(1000).
    /// </summary>
    [SerializeField] private float _disconnectCheckDelay = 1f;
    /// <summary>
    /// Read once by InvokeRepeating in Start, so changing it later does not affect the running
    /// poll.
    /// </summary>
    [SerializeField] private float _periodicCheckInterval = 2f; // How often to check connection
    
    // Singleton pattern for global access
    public static NetworkDisconnectHandler Instance { get; private set; }
    
    /// <summary>
    /// Set on the first Started event and never cleared here, so a Stopped event counts as a
    /// disconnect only after at least one successful connection.
    /// </summary>
    private bool _hasBeenConnected = false;
    /// <summary>
    /// Re-entry guard. It is set when HandleDisconnection begins and cleared at its end, on its
    /// early scene return, and by a new Started event.
    /// </summary>
    private bool _isHandlingDisconnect = false;
    /// <summary>
    /// Connection state seen at the previous poll. A disconnect is triggered only on a
    /// true-to-false change.
    /// </summary>
    private bool _wasClientConnected = false;
    
    /// <summary>
    /// A second instance destroys its whole GameObject. The first stays registered and survives
    /// scene loads via DontDestroyOnLoad.
    /// </summary>
    private void Awake()
    {
        // Singleton setup
        if (Instance != null && Instance != this)
        {
            Debug.Log($"[NetworkDisconnectHandler] Destroying duplicate instance on {gameObject.name}");
            Destroy(gameObject);
            return;
        }
        
        Instance = this;
        DontDestroyOnLoad(gameObject);
        Debug.Log("[NetworkDisconnectHandler] Singleton instance created and set to DontDestroyOnLoad");
    }
    
    private void Start()
    {
        Debug.Log("[NetworkDisconnectHandler] Starting disconnect handler...");
        
        // Subscribe to network events when available
        TrySubscribeToNetworkEvents();
        
        // Also start periodic connection check
        InvokeRepeating(nameof(PeriodicConnectionCheck), 2f, _periodicCheckInterval);
    }
    
    /// <summary>
    /// Reschedules itself with Invoke until a NetworkManager exists. Once one is found it stops
    /// retrying, even if ClientManager was null and nothing was subscribed.
    /// </summary>
    private void TrySubscribeToNetworkEvents()
    {
        if (InstanceFinder.NetworkManager != null)
        {
            Debug.Log("[NetworkDisconnectHandler] NetworkManager found, subscribing to events");
            
            // Subscribe to client disconnection events via NetworkManager
            if (InstanceFinder.NetworkManager.ClientManager != null)
            {
                InstanceFinder.NetworkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
                Debug.Log("[NetworkDisconnectHandler] Successfully subscribed to OnClientConnectionState");
            }
            else
            {
                Debug.LogWarning("[NetworkDisconnectHandler] ClientManager is null");
            }
        }
        else
        {
            Debug.LogWarning("[NetworkDisconnectHandler] NetworkManager not found, will try again in 2 seconds");
            Invoke(nameof(TrySubscribeToNetworkEvents), 2f);
        }
    }
    
    private void PeriodicConnectionCheck()
    {
        // Check if we were connected but are no longer connected
        var nm = InstanceFinder.NetworkManager;
        // Counts as connected only when a manager exists, reports IsClient, and its ClientManager
        // has started.
        bool isCurrentlyConnected = nm != null && nm.IsClient && nm.ClientManager.Started;
        
        // Example: the poll at 2 s sees a connection and stores true. The poll at 4 s sees none,
        // so handling starts unless a disconnect is already being handled.
        if (_wasClientConnected && !isCurrentlyConnected && !_isHandlingDisconnect)
        {
            Debug.Log("[NetworkDisconnectHandler] Periodic check detected disconnection!");
            HandleDisconnection();
        }
        
        // Updated on every poll, including one that triggers, so a single disconnect causes a
        // single trigger from this path.
        _wasClientConnected = isCurrentlyConnected;
    }
    
    private void OnDestroy()
    {
        Debug.Log("[NetworkDisconnectHandler] Being destroyed");
        
        // Cancel periodic checks
        CancelInvoke();
        
        // Unsubscribe from events
        if (InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager.ClientManager != null)
        {
            InstanceFinder.NetworkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
            Debug.Log("[NetworkDisconnectHandler] Unsubscribed from events");
        }
        
        // Clear singleton reference
        if (Instance == this)
        {
            // Cleared only when this is the live instance, so destroying a duplicate leaves the
            // singleton in place.
            Instance = null;
        }
    }
    
    /// <summary>
    /// Called when client connection state changes
    /// </summary>
    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        Debug.Log($"[NetworkDisconnectHandler] *** CONNECTION STATE CHANGE: {args.ConnectionState} ***");
        
        switch (args.ConnectionState)
        {
            case LocalConnectionState.Started:
                // A successful connection arms both detection paths and clears any leftover
                // handling flag.
                _hasBeenConnected = true;
                _wasClientConnected = true;
                _isHandlingDisconnect = false;
                Debug.Log("[NetworkDisconnectHandler] Client connected to server");
                break;
                
            case LocalConnectionState.Stopped:
                // Only handle as disconnection if we were previously connected
                if (_hasBeenConnected && !_isHandlingDisconnect)
                {
                    Debug.Log("[NetworkDisconnectHandler] *** CLIENT DISCONNECTED - RETURNING TO LOBBY ***");
                    HandleDisconnection();
                }
                break;
                
            case LocalConnectionState.Stopping:
                Debug.Log("[NetworkDisconnectHandler] Client is stopping...");
                break;
                
            case LocalConnectionState.Starting:
                Debug.Log("[NetworkDisconnectHandler] Client is starting...");
                break;
        }
    }
    
    /// <summary>
    /// Handle network disconnection by returning to lobby
    /// </summary>
    private async void HandleDisconnection()
    {
        // async void, so callers neither wait for it nor see its exceptions. The flag check here
        // is its only protection against overlapping runs.
        if (_isHandlingDisconnect)
        {
            Debug.Log("[NetworkDisconnectHandler] Already handling disconnection, ignoring");
            return;
        }
        
        _isHandlingDisconnect = true;
        Debug.Log("[NetworkDisconnectHandler] *** HANDLING DISCONNECTION ***");
        
        // Small delay to ensure disconnect is fully processed
        await Task.Delay((int)(_disconnectCheckDelay * 1000));
        
        // Double-check that we're actually disconnected
        var nm = InstanceFinder.NetworkManager;
        // Disconnected means there is no manager, or it is neither server nor client, or it is a
        // client whose ClientManager has not started. A host with its client up, or a server
        // without a client, counts as still connected.
        bool isDisconnected = nm == null || 
                             (!nm.IsServer && !nm.IsClient) ||
                             (nm.IsClient && !nm.ClientManager.Started);
        
        Debug.Log($"[NetworkDisconnectHandler] Disconnect check - Still disconnected: {isDisconnected}");
        
        if (isDisconnected)
        {
            // Scenes whose names contain "Lobby" or "MainMenu" (e.g. "LobbyRoom"), or equal
            // _lobbySceneName, need no transition. The flag is cleared before that early return.
            Debug.Log("[NetworkDisconnectHandler] *** CONFIRMED DISCONNECTION - RETURNING TO LOBBY ***");
            
            // Get current scene
            string currentScene = SceneManager.GetActiveScene().name;
            
            // Don't transition if we're already in lobby or main menu
            if (currentScene.Contains("Lobby") || currentScene == _lobbySceneName || 
                currentScene.Contains("MainMenu") || currentScene == "MainMenu")
            {
                Debug.Log($"[NetworkDisconnectHandler] In {currentScene} - no transition needed");
                _isHandlingDisconnect = false;
                return;
            }
            
            // Try to use SceneTransitionManager first
            bool success = false;
            // The transition manager is tried first. If it throws, success stays false and the
            // direct SceneManager load below runs instead.
            if (SceneTransitionManager.Instance != null)
            {
                try
                {
                    Debug.Log("[NetworkDisconnectHandler] Using SceneTransitionManager for lobby return");
                    await SceneTransitionManager.Instance.ReturnToLobby();
                    success = true;
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[NetworkDisconnectHandler] SceneTransitionManager failed: {e.Message}");
                }
            }
            
            // Fallback to direct scene loading
            if (!success)
            {
                try
                {
                    Debug.Log("[NetworkDisconnectHandler] Using direct scene load fallback");
                    // Loads the lobby scene by name. If this throws, success stays false and only
                    // an error is logged.
                    SceneManager.LoadScene(_lobbySceneName);
                    success = true;
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[NetworkDisconnectHandler] Direct scene load failed: {e.Message}");
                }
            }
            
            if (success)
            {
                Debug.Log("[NetworkDisconnectHandler] *** SUCCESSFULLY RETURNED TO LOBBY ***");
            }
            else
            {
                Debug.LogError("[NetworkDisconnectHandler] *** FAILED TO RETURN TO LOBBY ***");
            }
        }
        else
        {
            Debug.Log("[NetworkDisconnectHandler] Connection restored, canceling lobby return");
        }
        
        // Runs on both the confirmed-disconnect and restored-connection paths, so the next
        // disconnect can be handled.
        _isHandlingDisconnect = false;
    }
    
    /// <summary>
    /// Force return to lobby (can be called externally)
    /// </summary>
    public async void ForceReturnToLobby()
    {
        // When the transition manager exists, this skips both the disconnect re-check and the
        // re-entry flag. Otherwise it falls back to HandleDisconnection, which loads the lobby
        // only if the network is really down and the scene is not already a lobby or menu.
        Debug.Log("[NetworkDisconnectHandler] *** FORCE RETURN TO LOBBY REQUESTED ***");
        
        if (SceneTransitionManager.Instance != null)
        {
            await SceneTransitionManager.Instance.ReturnToLobby();
        }
        else
        {
            HandleDisconnection();
        }
    }
    
    /// <summary>
    /// Debug method to manually check network state
    /// </summary>
    [ContextMenu("Debug Network State")]
    public void DebugNetworkState()
    {
        // Available from the component's inspector context menu as "Debug Network State". It logs
        // the singleton, the three flags and the network state in one go.
        var nm = InstanceFinder.NetworkManager;
        
        Debug.Log("=== NETWORK DISCONNECT HANDLER DEBUG ===");
        Debug.Log($"Singleton Instance: {(Instance != null ? "EXISTS" : "NULL")}");
        Debug.Log($"This is Instance: {Instance == this}");
        Debug.Log($"Has Been Connected: {_hasBeenConnected}");
        Debug.Log($"Is Handling Disconnect: {_isHandlingDisconnect}");
        Debug.Log($"Was Client Connected: {_wasClientConnected}");
        
        if (nm != null)
        {
            Debug.Log($"NetworkManager - IsServer: {nm.IsServer}, IsClient: {nm.IsClient}");
            if (nm.ClientManager != null)
            {
                Debug.Log($"ClientManager - Started: {nm.ClientManager.Started}");
            }
        }
        else
        {
            Debug.Log("NetworkManager: NULL");
        }
        
        Debug.Log($"Current Scene: {SceneManager.GetActiveScene().name}");
        Debug.Log($"SceneTransitionManager Available: {SceneTransitionManager.Instance != null}");
    }
}
