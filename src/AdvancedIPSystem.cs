/*
 * Drives a connection menu for hosting a game, joining one by a six-character room code, or
 * connecting straight to a typed IP address, all on port 7777 through the FishNet NetworkManager
 * fetched in Start. Hosting maps a new code to this machine's first IPv4 address in a static
 * dictionary, starts the server, and half a second later connects a local client to it. Joining
 * looks the typed code up in that same dictionary. Each connect action first tears down any
 * running server, client or pending host-client coroutine. Client and server state events drive
 * the status text and button states, and a server stop or a manual disconnect drops the room's
 * entry.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine.UI;
using TMPro;

public class AdvancedIPSystem : MonoBehaviour
{
    // Global static room database - shared across all instances
    private static Dictionary<string, string> _roomDatabase = new Dictionary<string, string>();
    
    // Debug mode - set to true to see connection logs
    private static bool _debugMode = true;
    
    [Header("UI Elements")]
    [SerializeField] private GameObject _connectionPanel;
    [SerializeField] private TMP_InputField _roomCodeInput;
    [SerializeField] private Button _hostButton;
    [SerializeField] private Button _joinButton;
    [SerializeField] private Button _directConnectButton;
    [SerializeField] private TMP_InputField _directIPInput;
    [SerializeField] private TextMeshProUGUI _roomCodeDisplay;
    [SerializeField] private TextMeshProUGUI _statusText;
    [SerializeField] private TextMeshProUGUI _yourIPText;
    [SerializeField] private Button _backButton;
    [SerializeField] private Button _showConnectionPanelButton;
    [SerializeField] private Button _disconnectButton;
    [SerializeField] private GameObject _connectedPanel;

    /// <summary>
    /// Code this instance is hosting, or null when not hosting. The server Stopped handler and
    /// Disconnect both null it after removing its dictionary entry.
    /// </summary>
    private string _currentRoomCode;
    private NetworkManager _networkManager;
    /// <summary>
    /// Kept so StopAllConnections can cancel a pending host-client connect before it fires.
    /// </summary>
    private Coroutine _startClientCoroutine;

    void Start()
    {
        // Fetched once. If null, every connect action only reports an error, and no connection
        // events are subscribed.
        _networkManager = InstanceFinder.NetworkManager;
        
        SetupButtons();
        ShowLocalIP();
        
        // Hide connection panel initially
        if (_connectionPanel != null)
            _connectionPanel.SetActive(false);
            
        // Subscribe to connection events
        if (_networkManager != null)
        {
            // Both handlers write the status text and call UpdateConnectionUI, so on a host the
            // display shows whichever event of either manager arrived last.
            _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionChanged;
            _networkManager.ServerManager.OnServerConnectionState += OnServerConnectionChanged;
        }
        
        // Debug: Print current room database
        if (_debugMode)
        {
            Debug.Log($"[IPSystem] Current room database has {_roomDatabase.Count} entries:");
            foreach (var room in _roomDatabase)
            {
                Debug.Log($"[IPSystem] Room {room.Key} → {room.Value}");
            }
        }
    }
    
    private void SetupButtons()
    {
        if (_hostButton != null)
            _hostButton.onClick.AddListener(HostRoom);
            
        if (_joinButton != null)
            _joinButton.onClick.AddListener(JoinRoom);
            
        if (_directConnectButton != null)
            _directConnectButton.onClick.AddListener(DirectConnect);
            
        if (_backButton != null)
            _backButton.onClick.AddListener(HideConnectionPanel);
            
        if (_showConnectionPanelButton != null)
            _showConnectionPanelButton.onClick.AddListener(ShowConnectionPanel);
            
        if (_disconnectButton != null)
            _disconnectButton.onClick.AddListener(Disconnect);
    }
    
    public void ShowConnectionPanel()
    {
        if (_connectionPanel != null)
        {
            _connectionPanel.SetActive(true);
            SetStatus("Choose connection method", Color.white);
        }
    }
    
    public void HideConnectionPanel()
    {
        if (_connectionPanel != null)
            _connectionPanel.SetActive(false);
    }
    
    private void ShowLocalIP()
    {
        if (_yourIPText != null)
        {
            string localIP = GetLocalIPAddress();
            _yourIPText.text = $"Your IP: {localIP}\n(Share with friends for direct connection)";
        }
    }
    
    /// <summary>
    /// Returns the first IPv4 address in the DNS entry for this machine's host name, skipping IPv6
    /// entries. When there is none or the lookup throws, it returns the literal "Unknown", and
    /// HostRoom stores that string as the room's address.
    /// </summary>
    private string GetLocalIPAddress()
    {
        try
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"Could not get local IP: {ex.Message}");
        }
        return "Unknown";
    }
    
    private void HostRoom()
    {
        if (_networkManager == null)
        {
            SetStatus("Network Manager not found!", Color.red);
            return;
        }
        
        // Stop any existing connections
        StopAllConnections();
        
        // Generate room code and get IP
        _currentRoomCode = GenerateRoomCode();
        // The indexer write below overwrites any existing entry, so a repeated code simply points
        // at the newest host address.
        string localIP = GetLocalIPAddress();
        
        // Store in global database
        _roomDatabase[_currentRoomCode] = localIP;
        
        if (_debugMode)
        {
            Debug.Log($"[IPSystem] HOSTING - Added room {_currentRoomCode} → {localIP} to database");
            Debug.Log($"[IPSystem] Database now contains {_roomDatabase.Count} rooms:");
            foreach (var room in _roomDatabase)
            {
                Debug.Log($"[IPSystem]   {room.Key} → {room.Value}");
            }
        }
        
        SetStatus($"Starting server with room code: {_currentRoomCode}", Color.yellow);
        
        // Start server
        try
        {
            // Listens on the same fixed port that every join path dials. The local client start is
            // deferred to a coroutine so the server has 0.5 s to come up, and its handle lets
            // StopAllConnections cancel it. The room display below is updated whether or not this
            // call throws.
            _networkManager.ServerManager.StartConnection(7777);
            _startClientCoroutine = StartCoroutine(StartClientAfterDelay());
        }
        catch (System.Exception ex)
        {
            SetStatus($"Failed to start server: {ex.Message}", Color.red);
            Debug.LogError($"[IPSystem] Server start error: {ex}");
        }
        
        // Update UI
        if (_roomCodeDisplay != null)
            _roomCodeDisplay.text = $"Room Code: {_currentRoomCode}";
            
        Debug.Log($"[IPSystem] Room hosted! Code: {_currentRoomCode}, IP: {localIP}");
    }
    
    private System.Collections.IEnumerator StartClientAfterDelay()
    {
        yield return new WaitForSeconds(0.5f); // Wait for server to initialize
        
        try
        {
            // Connects to localhost so the hosting machine also plays as a client on its own
            // server.
            _networkManager.ClientManager.StartConnection("localhost", 7777);
            Debug.Log("[IPSystem] Host also connecting as client");
        }
        catch (System.Exception ex)
        {
            SetStatus($"Failed to connect as host client: {ex.Message}", Color.red);
            Debug.LogError($"[IPSystem] Host client connection error: {ex}");
        }
    }
    
    private void JoinRoom()
    {
        if (_networkManager == null)
        {
            SetStatus("Network Manager not found!", Color.red);
            return;
        }
        
        // The null-conditional chain yields "" when the field or its text is null. Trimming and
        // upper-casing match the generated code alphabet, e.g. " ab12cd " becomes "AB12CD".
        string roomCode = _roomCodeInput?.text?.Trim().ToUpper() ?? "";
        
        if (string.IsNullOrEmpty(roomCode))
        {
            SetStatus("Please enter a room code", Color.red);
            return;
        }
        
        // Stop any existing connections first
        StopAllConnections();
        
        if (_debugMode)
        {
            Debug.Log($"[IPSystem] JOINING - Looking for room code: {roomCode}");
            Debug.Log($"[IPSystem] Current database has {_roomDatabase.Count} entries:");
            foreach (var room in _roomDatabase)
            {
                Debug.Log($"[IPSystem]   {room.Key} → {room.Value}");
            }
        }
        
        // Look for room code in global database
        if (_roomDatabase.TryGetValue(roomCode, out string hostIP))
        {
            SetStatus($"Connecting to room {roomCode} at {hostIP}...", Color.yellow);
            
            if (_debugMode)
            {
                Debug.Log($"[IPSystem] FOUND ROOM! {roomCode} → {hostIP}");
            }
            
            try
            {
                // Dials the stored address on port 7777. The outcome is reported later through the
                // connection-state events, and the catch only covers exceptions thrown by the call
                // itself.
                _networkManager.ClientManager.StartConnection(hostIP, 7777);
                Debug.Log($"[IPSystem] Joining room {roomCode} at {hostIP}");
            }
            catch (System.Exception ex)
            {
                SetStatus($"Failed to join room: {ex.Message}", Color.red);
                Debug.LogError($"[IPSystem] Join room error: {ex}");
            }
        }
        else
        {
            SetStatus($"Room code {roomCode} not found! Make sure host created the room first.", Color.red);
            
            if (_debugMode)
            {
                Debug.LogWarning($"[IPSystem] ROOM NOT FOUND! Looking for: '{roomCode}'");
                Debug.LogWarning($"[IPSystem] Available rooms:");
                if (_roomDatabase.Count == 0)
                {
                    Debug.LogWarning($"[IPSystem] Database is empty!");
                }
                else
                {
                    foreach (var room in _roomDatabase)
                    {
                        Debug.LogWarning($"[IPSystem]   '{room.Key}' → '{room.Value}'");
                        // Prints each stored key beside an equality test against the typed code,
                        // showing per entry why no match was found.
                        Debug.LogWarning($"[IPSystem]   Comparison: '{roomCode}' == '{room.Key}' ? {roomCode == room.Key}");
                    }
                }
            }
        }
    }
    
    private void DirectConnect()
    {
        if (_networkManager == null)
        {
            SetStatus("Network Manager not found!", Color.red);
            return;
        }
        
        // Unlike room codes, the address is only trimmed, not upper-cased, and is passed to the
        // transport as typed.
        string ip = _directIPInput?.text?.Trim() ?? "";
        
        if (string.IsNullOrEmpty(ip))
        {
            SetStatus("Please enter an IP address", Color.red);
            return;
        }
        
        // Stop any existing connections first
        StopAllConnections();
        
        SetStatus($"Connecting directly to {ip}...", Color.yellow);
        
        try
        {
            _networkManager.ClientManager.StartConnection(ip, 7777);
            Debug.Log($"[IPSystem] Direct connecting to {ip}");
        }
        catch (System.Exception ex)
        {
            SetStatus($"Failed to connect: {ex.Message}", Color.red);
            Debug.LogError($"[IPSystem] Direct connect error: {ex}");
        }
    }
    
    /// <summary>
    /// Resets everything before a new attempt in a fixed order: the pending coroutine first, so it
    /// cannot start a client after the stop, then the server, then the client, each only while it
    /// is running. It does nothing when no NetworkManager was found.
    /// </summary>
    private void StopAllConnections()
    {
        if (_networkManager != null)
        {
            // A host's client connect still pending is dropped with the rest.
            if (_startClientCoroutine != null)
            {
                StopCoroutine(_startClientCoroutine);
                _startClientCoroutine = null;
            }
            
            // Stop server if running
            if (_networkManager.ServerManager.Started)
            {
                Debug.Log("[IPSystem] Stopping existing server connection");
                _networkManager.ServerManager.StopConnection(true);
            }
            
            // Stop client if running
            if (_networkManager.ClientManager.Started)
            {
                Debug.Log("[IPSystem] Stopping existing client connection");
                _networkManager.ClientManager.StopConnection();
            }
        }
    }
    
    private string GenerateRoomCode()
    {
        // Upper-case letters and digits, 36 symbols, giving 36^6 = 2,176,782,336 possible
        // six-character codes. A fresh Random is created on each call, and codes already in the
        // dictionary are not checked for, so HostRoom's write would replace such an entry.
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var random = new System.Random();
        char[] result = new char[6];
        
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = chars[random.Next(chars.Length)];
        }
        
        return new string(result);
    }
    
    // Connection event handlers
    private void OnClientConnectionChanged(ClientConnectionStateArgs args)
    {
        // Handles client-side transitions only. Started locks the three connect buttons and shows
        // the connected panel, and Stopped reverses that.
        switch (args.ConnectionState)
        {
            case LocalConnectionState.Starting:
                SetStatus("Connecting...", Color.yellow);
                break;
                
            case LocalConnectionState.Started:
                SetStatus("Connected successfully!", Color.green);
                UpdateConnectionUI(true);
                break;
                
            case LocalConnectionState.Stopping:
                SetStatus("Disconnecting...", Color.yellow);
                break;
                
            case LocalConnectionState.Stopped:
                SetStatus("Disconnected", Color.red);
                UpdateConnectionUI(false);
                break;
        }
    }
    
    private void OnServerConnectionChanged(ServerConnectionStateArgs args)
    {
        switch (args.ConnectionState)
        {
            case LocalConnectionState.Starting:
                SetStatus("Starting server...", Color.yellow);
                break;
                
            case LocalConnectionState.Started:
                // The room code shown is the one HostRoom assigned before it started the server.
                SetStatus($"Server started! Room Code: {_currentRoomCode}", Color.green);
                UpdateConnectionUI(true);
                break;
                
            case LocalConnectionState.Stopping:
                SetStatus("Stopping server...", Color.yellow);
                break;
                
            case LocalConnectionState.Stopped:
                SetStatus("Server stopped", Color.red);
                // Dropping the entry makes later joins with this code fail. Nulling the field
                // stops Disconnect from removing it again.
                UpdateConnectionUI(false);
                
                // Remove room from database
                if (!string.IsNullOrEmpty(_currentRoomCode))
                {
                    _roomDatabase.Remove(_currentRoomCode);
                    _currentRoomCode = null;
                    
                    if (_roomCodeDisplay != null)
                        _roomCodeDisplay.text = "Room Code: ------";
                }
                break;
        }
    }
    
    /// <summary>
    /// Passing true disables host, join and direct-connect and shows the disconnect button and
    /// connected panel, and false restores them. Each unassigned reference is skipped.
    /// </summary>
    private void UpdateConnectionUI(bool isConnected)
    {
        if (_connectedPanel != null)
            _connectedPanel.SetActive(isConnected);
            
        if (_hostButton != null)
            _hostButton.interactable = !isConnected;
            
        if (_joinButton != null)
            _joinButton.interactable = !isConnected;
            
        if (_directConnectButton != null)
            _directConnectButton.interactable = !isConnected;
            
        if (_disconnectButton != null)
            _disconnectButton.gameObject.SetActive(isConnected);
    }
    
    /// <summary>
    /// Updates the label when one is assigned, and logs the message with the [IPSystem] prefix in
    /// either case.
    /// </summary>
    private void SetStatus(string message, Color color)
    {
        if (_statusText != null)
        {
            _statusText.text = message;
            _statusText.color = color;
        }
        Debug.Log($"[IPSystem] {message}");
    }
    
    /// <summary>
    /// Public, so it can also be wired up in the inspector. It removes the room entry itself,
    /// independent of the server Stopped event. Whichever of the two runs first clears
    /// _currentRoomCode, so the other skips the removal. The UI is then forced to the disconnected
    /// state.
    /// </summary>
    public void Disconnect()
    {
        Debug.Log("[IPSystem] Manual disconnect requested");
        StopAllConnections();
        
        // Remove room from database
        if (!string.IsNullOrEmpty(_currentRoomCode))
        {
            _roomDatabase.Remove(_currentRoomCode);
            _currentRoomCode = null;
            
            if (_roomCodeDisplay != null)
                _roomCodeDisplay.text = "Room Code: ------";
        }
        
        SetStatus("Disconnected", Color.white);
        UpdateConnectionUI(false);
    }
    
    /// <summary>
    /// Unsubscribes so the network manager's events no longer call into this destroyed component.
    /// It then removes the host, join, direct-connect, back and show-panel listeners.
    /// </summary>
    void OnDestroy()
    {
        // Unsubscribe from events
        if (_networkManager != null)
        {
            _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionChanged;
            _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionChanged;
        }
        
        // Remove button listeners
        if (_hostButton != null)
            _hostButton.onClick.RemoveListener(HostRoom);
            
        if (_joinButton != null)
            _joinButton.onClick.RemoveListener(JoinRoom);
            
        if (_directConnectButton != null)
            _directConnectButton.onClick.RemoveListener(DirectConnect);
            
        if (_backButton != null)
            _backButton.onClick.RemoveListener(HideConnectionPanel);
            
        if (_showConnectionPanelButton != null)
            _showConnectionPanelButton.onClick.RemoveListener(ShowConnectionPanel);
    }
}
