/*
 * Shows a loading overlay while PersistentGameManager's pre-game phase runs. It listens to the
 * pre-game started, ended and status events, shows or hides a CanvasGroup, and writes coloured
 * status text. While active, Update spins the spinner, swaps in stock messages every two seconds
 * when the shown text looks like a generic loading line, eases the progress bar toward a target
 * taken from status keywords, and counts players from spawners. Start subscribes before hiding and
 * then checks whether pre-game is already running, so a UI created late still appears.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Clients;

public class SimpleLoadingUI : MonoBehaviour
{
    [Header("UI Components")]
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private TextMeshProUGUI playerCountText;
    [SerializeField] private GameObject loadingSpinner;
    [SerializeField] private Slider progressBar;
    
    [Header("Visual Settings")]
    [SerializeField] private Color loadingColor = Color.cyan;
    [SerializeField] private Color readyColor = Color.green;
    [SerializeField] private float spinSpeed = 180f;
    
    [Header("Messages")]
    [SerializeField] private string[] loadingMessages = {
        "Loading map...",
        "Preparing game...",
        "Waiting for players...",
        "Almost ready..."
    };
    
    /// <summary>
    /// Only ShowUI writes this flag. It gates both Update and OnStatusChanged, so hiding by any
    /// path stops the animation and drops later status events.
    /// </summary>
    private bool isActive = false;
    /// <summary>
    /// Guards against subscribing twice, and lets OnDestroy remove only handlers that were actually
    /// added.
    /// </summary>
    private bool eventsSubscribed = false;
    private float messageTimer = 0f;
    private int currentMessageIndex = 0;
    /// <summary>
    /// Set from status keywords in UpdateProgressBar. Update moves the bar toward it a little each
    /// frame rather than jumping.
    /// </summary>
    private float targetProgress = 0f;
    
    void Start()
    {
        Debug.Log("[SimpleLoadingUI] Starting up...");
        
        // Subscribe to PersistentGameManager events
        SubscribeToEvents();
        
        // Start hidden
        ShowUI(false);
        
        // Check if already in pre-game when started
        CheckInitialState();
    }
    
    void SubscribeToEvents()
    {
        if (eventsSubscribed) return;
        
        PersistentGameManager.OnPreGameStarted += OnPreGameStarted;
        PersistentGameManager.OnPreGameEnded += OnPreGameEnded;
        PersistentGameManager.OnPreGameStatusChanged += OnStatusChanged;
        
        eventsSubscribed = true;
        Debug.Log("[SimpleLoadingUI] Subscribed to pre-game events");
    }
    
    void OnDestroy()
    {
        Debug.Log("[SimpleLoadingUI] OnDestroy - unsubscribing from events");
        if (eventsSubscribed)
        {
            PersistentGameManager.OnPreGameStarted -= OnPreGameStarted;
            PersistentGameManager.OnPreGameEnded -= OnPreGameEnded;
            PersistentGameManager.OnPreGameStatusChanged -= OnStatusChanged;
            eventsSubscribed = false;
        }
    }
    
    void Update()
    {
        if (!isActive) return;
        
        // Animate spinner
        if (loadingSpinner != null)
        {
            loadingSpinner.transform.Rotate(0, 0, -spinSpeed * Time.deltaTime);
        }
        
        // Cycle through loading messages if no specific status
        if (statusText != null && (statusText.text.Contains("Loading") || statusText.text.Contains("Preparing")
            || System.Array.IndexOf(loadingMessages, statusText.text) >= 0))
        {
            // The test also matches the stock messages themselves, so once cycling starts it keeps
            // going. The initial "Loading game..." matches "Loading", so cycling begins at once; a
            // status without these words, such as "Game starting!", stops it.
            messageTimer += Time.deltaTime;
            if (messageTimer >= 2f) // Change message every 2 seconds
            {
                CycleLoadingMessage();
                messageTimer = 0;
            }
        }
        
        // Animate progress bar towards target
        if (progressBar != null)
        {
            // Lerp with t = deltaTime * 2. At 60 fps t is about 0.033, so the bar closes about 3%
            // of the remaining gap each frame and approaches the target without exactly reaching
            // it.
            progressBar.value = Mathf.Lerp(progressBar.value, targetProgress, Time.deltaTime * 2f);
        }
        
        // Update player count
        UpdatePlayerCountDisplay();
    }
    
    void CheckInitialState()
    {
        // If pre-game is already happening when we start, show immediately
        if (PersistentGameManager.Instance != null && 
            PersistentGameManager.Instance.IsWaitingForGameStart)
        {
            Debug.Log("[SimpleLoadingUI] Pre-game already in progress, showing UI immediately");
            // Calls the handler directly, as if the event had fired, so both paths set up the same
            // state.
            OnPreGameStarted();
        }
    }
    
    // Event handlers
    private void OnPreGameStarted()
    {
        Debug.Log("[SimpleLoadingUI] *** PRE-GAME STARTED - SHOWING LOADING UI ***");
        isActive = true;
        ShowUI(true);
        SetStatus("Loading game...", loadingColor);
        currentMessageIndex = 0;
        messageTimer = 0;
        
        // Ensure UI is visible
        Debug.Log("[SimpleLoadingUI] Loading UI now active");
    }
    
    private void OnPreGameEnded()
    {
        Debug.Log("[SimpleLoadingUI] *** PRE-GAME ENDED - HIDING LOADING UI ***");
        // isActive stays true until HideAfterDelay runs, so "Game starting!" remains visible for
        // one second and Update keeps running until then.
        SetStatus("Game starting!", readyColor);
        
        // Hide after a short delay
        StartCoroutine(HideAfterDelay(1f));
    }
    
    private void OnStatusChanged(string status)
    {
        // Status events that arrive before pre-game starts or after the UI is hidden are ignored
        // entirely.
        if (!isActive) return;
        
        Debug.Log($"[SimpleLoadingUI] Status update: {status}");
        
        // Determine color based on status
        Color statusColor = loadingColor;
        // Any status with "ready" or "Ready" gets readyColor; everything else uses loadingColor.
        if (status.Contains("ready") || status.Contains("Ready"))
        {
            statusColor = readyColor;
        }
        
        SetStatus(status, statusColor);
        
        // Update progress bar if we have progress info
        UpdateProgressBar(status);
    }
    
    // UI Methods
    void SetStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
        }
    }
    
    void CycleLoadingMessage()
    {
        if (loadingMessages.Length == 0) return;
        
        // Wraps with modulo, so with four messages index 3 goes to 0. OnPreGameStarted resets the
        // index to 0, so the first swap shows index 1, "Preparing game...".
        currentMessageIndex = (currentMessageIndex + 1) % loadingMessages.Length;
        SetStatus(loadingMessages[currentMessageIndex], loadingColor);
    }
    
    void UpdatePlayerCountDisplay()
    {
        if (playerCountText == null) return;
        
        // Searches the scene every frame while active. Each spawner counts as a player, and those
        // with HasCharacter count as ready. For example, three spawners with two characters gives
        // "Players: 2/3" in white.
        CustomPlayerSpawner[] spawners = FindObjectsOfType<CustomPlayerSpawner>();
        int totalPlayers = spawners.Length;
        int readyPlayers = 0;
        
        foreach (var spawner in spawners)
        {
            if (spawner.HasCharacter)
            {
                readyPlayers++;
            }
        }
        
        if (totalPlayers > 0)
        {
            playerCountText.text = $"Players: {readyPlayers}/{totalPlayers}";
            
            // Change color when all ready
            if (readyPlayers == totalPlayers)
            {
                playerCountText.color = readyColor;
            }
            else
            {
                playerCountText.color = Color.white;
            }
        }
        else
        {
            playerCountText.text = "No players";
            playerCountText.color = Color.gray;
        }
    }
    
    void UpdateProgressBar(string status)
    {
        if (progressBar == null) return;
        
        // Simple progress estimation based on status; Update animates the bar towards it
        targetProgress = 0f;
        
        // The first matching branch wins, so a status containing both "Loading" and "ready" maps
        // to 0.2. A status matching nothing leaves the target at 0, and the bar eases back toward
        // empty.
        if (status.Contains("Loading") || status.Contains("Preparing"))
        {
            targetProgress = 0.2f;
        }
        else if (status.Contains("Waiting"))
        {
            targetProgress = 0.5f;
        }
        else if (status.Contains("ready") || status.Contains("Ready"))
        {
            targetProgress = 0.9f;
        }
        else if (status.Contains("starting"))
        {
            targetProgress = 1f;
        }
    }
    
    void ShowUI(bool show)
    {
        if (canvasGroup != null)
        {
            canvasGroup.alpha = show ? 1f : 0f;
            canvasGroup.interactable = show;
            canvasGroup.blocksRaycasts = show;
            
            Debug.Log($"[SimpleLoadingUI] UI {(show ? "SHOWN" : "HIDDEN")}");
        }
        else
        {
            Debug.LogError("[SimpleLoadingUI] CanvasGroup is null!");
        }
        
        // Set even when canvasGroup is null, so Update logic can run with nothing visible.
        isActive = show;
    }
    
    System.Collections.IEnumerator HideAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        ShowUI(false);
    }
    
    // Public methods for external control
    public void ShowWithMessage(string message)
    {
        // Does not reset messageTimer or currentMessageIndex. If the message contains "Loading" or
        // "Preparing", cycling carries on from the previous index.
        ShowUI(true);
        SetStatus(message, loadingColor);
    }
    
    public void Hide()
    {
        ShowUI(false);
    }
    
    // Check if active
    public bool IsActive => isActive;
    
    // Test methods for debugging
    [ContextMenu("Test Show Loading")]
    public void TestShowLoading()
    {
        Debug.Log("[SimpleLoadingUI] Testing show loading");
        ShowWithMessage("TEST: Loading game...");
    }
    
    [ContextMenu("Test Show Ready")]
    public void TestShowReady()
    {
        Debug.Log("[SimpleLoadingUI] Testing show ready");
        ShowUI(true);
        SetStatus("TEST: Players ready!", readyColor);
    }
    
    [ContextMenu("Test Hide")]
    public void TestHide()
    {
        Debug.Log("[SimpleLoadingUI] Testing hide");
        Hide();
    }
}
