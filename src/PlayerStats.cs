/*
 * Keeps a networked player's level and per-level XP in server-written SyncVars and saves them to
 * the cloud. At startup the server loads cloud data itself for a player it owns, uses defaults
 * when it cannot, or waits for a remote owner to load its own save and send it through a server
 * RPC. Completion sets the initialized flag and is broadcast so clients set theirs. GainXP runs
 * only on the server and turns added XP into level-ups along the curve in CalculateXPForLevel. Two
 * seconds after initialization, changes start being debounced by ScheduleSave into
 * SaveToCloudSafe, which runs one save at a time.
 */
using UnityEngine;
using FishNet.Object;
using TMPro;
using System.Threading.Tasks;
using FishNet.Object.Synchronizing;
using System.Collections;

public class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Level runs from 1 to 100. At 100, GainXP ignores further XP and progress reads as full.
    /// </summary>
    [SyncVar(OnChange = nameof(OnLevelChanged))]
    public int level = 1;
    /// <summary>
    /// Holds progress inside the current level, not a lifetime total: GainXP subtracts each
    /// threshold it passes, and GetTotalXPEarned rebuilds the total.
    /// </summary>
    [SyncVar(OnChange = nameof(OnXPChanged))]
    public int xp;

    /// <summary>
    /// Set on the server by ServerCompleteInitialization and on clients by RpcServerInitialized.
    /// GainXP drops XP until it is true.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Stays false until two seconds after initialization, or until ForceSave, so the values synced
    /// during startup do not trigger cloud writes.
    /// </summary>
    private bool _allowSaving = false;
    private readonly object _saveLock = new object();
    /// <summary>
    /// Guarded by _saveLock and true while SaveToCloud is awaiting, so overlapping save requests
    /// are dropped rather than queued.
    /// </summary>
    private bool _isSaving = false;
    /// <summary>
    /// True for the duration of GainXP, so change callbacks that run for its writes return early
    /// and GainXP raises OnStatsChanged once itself. A nested GainXP call is refused.
    /// </summary>
    private bool _isProcessingXP = false;
    /// <summary>
    /// Debounce flag: while a SaveAfterDelay is pending, further ScheduleSave calls do nothing.
    /// </summary>
    private bool _saveScheduled = false;
    private bool _cloudDataRequested = false; // Track if we've already requested cloud data
    private bool _waitingForServerSync = false; // Track if client is waiting for server to sync data

    // Progressive XP Settings
    [Header("Progressive XP Settings")]
    [SerializeField] private int baseXPRequired = 100;
    [SerializeField] private ProgressionType progressionType = ProgressionType.Exponential;
    /// <summary>
    /// Ratio between consecutive thresholds in Exponential mode. With 1.5 and a base of 100, level
    /// 4 needs 100 × 1.5² = 225.
    /// </summary>
    [SerializeField] private float progressionMultiplier = 1.5f;
    /// <summary>
    /// Added per level in Linear mode, so level 5 needs 100 + 50 × 3 = 250.
    /// </summary>
    [SerializeField] private int linearIncrease = 50;

    // Debug settings
    [Header("Debug")]
    [SerializeField] private bool showXPCalculations = true;

    /// <summary>
    /// Raised after synced value changes, after GainXP, when the initialization RPC arrives and
    /// after ResetStats.
    /// </summary>
    public event StatsChanged OnStatsChanged;
    public delegate void StatsChanged();

    public enum ProgressionType
    {
        Linear,      // Constant increase: 100, 150, 200, 250...
        Exponential, // Accelerating: 100, 150, 225, 338...
        Custom       // Custom curve
    }

    public int GetXP() => xp;
    public int GetLevel() => level;
    public bool IsInitialized => _isInitialized;

    // Calculate XP needed for next level dynamically
    public int GetXPToLevelUp()
    {
        // Example in Linear mode at level 3 with 50 XP: the threshold for level 4 is 100 + 50 × 2
        // = 200, so 150 remains.
        if (level >= 100)
            return 0;
        
        int xpForNextLevel = CalculateXPForLevel(level + 1);
        int xpRemaining = xpForNextLevel - xp;
        return Mathf.Max(0, xpRemaining);
    }

    // XP calculation with safety bounds to prevent integer overflow
    public int CalculateXPForLevel(int targetLevel)
    {
        // Level 1 is the starting level and costs nothing.
        if (targetLevel <= 1)
            return 0;
        
        // Safety bounds - prevent overflow entirely
        if (targetLevel > 100)
            return int.MaxValue / 2;
        
        int requiredXP;
        
        switch (progressionType)
        {
            case ProgressionType.Linear:
                requiredXP = baseXPRequired + (linearIncrease * (targetLevel - 2));
                break;

            case ProgressionType.Exponential:
                requiredXP = CalculateExponentialXPSafe(targetLevel);
                break;

            case ProgressionType.Custom:
                requiredXP = CalculateCustomXP(targetLevel);
                break;

            default:
                requiredXP = baseXPRequired;
                break;
        }
        
        // Whichever curve is used, the result is kept between 0 and int.MaxValue / 2, the same
        // value returned for levels above 100.
        return Mathf.Clamp(requiredXP, 0, int.MaxValue / 2); // Leave some buffer
    }

    // Safe exponential calculation for high levels
    private int CalculateExponentialXPSafe(int targetLevel)
    {
        // The exponent counts from level 2, so level 2 costs exactly baseXPRequired.
        float exponent = targetLevel - 2;
        float multiplier = Mathf.Pow(progressionMultiplier, exponent);
        
        // Check for overflow before calculating
        if (multiplier > int.MaxValue / 4 / baseXPRequired)
            return int.MaxValue / 4; // Return a very high but safe number
        
        // Reached only when the multiplier is at most int.MaxValue / 4 / baseXPRequired (5,368,709
        // with a base of 100), so the product stays near or below int.MaxValue / 4 and fits in an
        // int.
        return Mathf.RoundToInt(baseXPRequired * multiplier);
    }

    // Custom progression curve
    private int CalculateCustomXP(int targetLevel)
    {
        // Levels gained raised to 1.3, plus 25 per level: level 2 needs 100 × 1 + 25 = 125, and
        // level 3 needs 100 × 2^1.3 + 50 ≈ 296.
        return Mathf.RoundToInt(baseXPRequired * Mathf.Pow(targetLevel - 1, 1.3f) + (targetLevel - 1) * 25);
    }

    // Get progress toward next level (0.0 to 1.0)
    public float GetLevelProgress()
    {
        if (level >= 100)
            return 1f;
        
        int xpForNextLevel = CalculateXPForLevel(level + 1);
        // Keeps the division below from dividing by zero when the curve yields 0.
        if (xpForNextLevel <= 0)
            return 1f;
        
        // Because xp is per-level, this is the share of the next threshold already earned: 50 of
        // 200 gives 0.25.
        return Mathf.Clamp01((float)xp / xpForNextLevel);
    }

    // Get XP progress as values for easy display
    public (int current, int required) GetXPProgress()
    {
        // A required value of 0 marks the cap for display.
        if (level >= 100)
            return (xp, 0);
        
        int required = CalculateXPForLevel(level + 1);
        return (xp, required);
    }

    // Get total XP earned across all levels
    public int GetTotalXPEarned()
    {
        int total = xp; // Current level XP
        // Levels 2 through the current one each cost their threshold once. At level 3 in Linear
        // mode, the total is 100 + 150 + xp.
        for (int i = 2; i <= level; i++)
        {
            total += CalculateXPForLevel(i);
        }
        return total;
    }

    // Debug method to see the progression curve
    [ContextMenu("Show Level Progression")]
    public void ShowLevelProgression()
    {
        Debug.Log("=== LEVEL PROGRESSION ===");
        Debug.Log($"Current: Level {level}, XP: {xp}");
        Debug.Log($"XP needed for next level: {CalculateXPForLevel(level + 1)}");
        Debug.Log($"Initialized: {_isInitialized}, Allow Saving: {_allowSaving}");
        
        // Show next 5 levels
        for (int i = level + 1; i <= level + 5; i++)
        {
            // Levels above 100 print the int.MaxValue / 2 cap rather than a curve value.
            int xpNeeded = CalculateXPForLevel(i);
            Debug.Log($"Level {i}: {xpNeeded} XP");
        }
    }

    // Initialization
    public override void OnStartServer()
    {
        base.OnStartServer();
        // Runs on the server for every player object, including remote clients' players. The
        // coroutine decides which of them the server initializes itself.
        Debug.Log($"[PlayerStats] OnStartServer for player {Owner?.ClientId}");
        
        // Start server initialization process
        StartCoroutine(ServerInitializeAfterDelay());
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Debug.Log($"[PlayerStats] OnStartClient for player {Owner?.ClientId}");
        
        // Client should request initialization if they own this object
        if (IsOwner && !IsServer)
        {
            // Only a pure client that owns this player loads its own cloud data. On a host, the
            // server path already covers the owner.
            StartCoroutine(ClientRequestInitialization());
        }
    }

    public override void OnStopServer()
    {
        Debug.Log($"[PlayerStats] *** OnStopServer *** for player {Owner?.ClientId}");
        
        // Emergency save for server-owned objects
        if (IsOwner && _allowSaving)
        {
            Debug.Log($"[PlayerStats] 🚨 EMERGENCY SAVE during OnStopServer");
            // The task is discarded, so the save continues in the background and its outcome is
            // only logged by SaveToCloudSafe.
            _ = SaveToCloudSafe();
        }
        
        base.OnStopServer();
    }

    public override void OnStopClient()
    {
        Debug.Log($"[PlayerStats] *** OnStopClient *** for player {Owner?.ClientId}");
        
        // Emergency save for client-owned objects
        if (IsOwner && _allowSaving)
        {
            Debug.Log($"[PlayerStats] 🚨 EMERGENCY SAVE during OnStopClient");
            _ = SaveToCloudSafe();
        }
        
        // Cleanup
        StopAllCoroutines();
        // Stopping coroutines cancels a pending SaveAfterDelay or initialization wait. The
        // emergency save above is an async task, so it keeps running.
        base.OnStopClient();
    }

    // Server initialization flow
    private IEnumerator ServerInitializeAfterDelay()
    {
        Debug.Log($"[PlayerStats] SERVER starting initialization for player {Owner?.ClientId}");
        
        // The delay and the polling loop give the CloudSaveManager singleton time to appear. The
        // loop keeps waiting for as long as it is absent.
        yield return new WaitForSeconds(0.5f);
        
        // Wait for CloudSaveManager to be ready
        while (CloudSaveManager.I == null)
        {
            yield return new WaitForSeconds(0.1f);
        }
        
        // The server loads cloud data itself only for a player it owns while signed in.
        if (IsOwner && BootstrapManager.IsSignedIn)
        {
            Debug.Log($"[PlayerStats] SERVER loading cloud data for OWNER player {Owner?.ClientId}");
            yield return StartCoroutine(ServerLoadCloudData());
        }
        else if (IsOwner || !Owner.IsValid)
        {
            // Reached for an owned player when not signed in, or for an object with no valid
            // owning client. Both keep the starting values of level 1 and 0 XP.
            Debug.Log($"[PlayerStats] SERVER using defaults for NON-OWNER player {Owner?.ClientId}");
            ServerCompleteInitialization();
        }
        // A remote client's player is initialized by that client's CmdApplyCloudDataOnServer or
        // CmdUseDefaultStats.
    }

    private IEnumerator ServerLoadCloudData()
    {
        Debug.Log($"[PlayerStats] SERVER loading cloud data...");
        
        // The task is polled each frame inside the coroutine. After a true result, the values are
        // read from the manager's LoadedXP and LoadedLevel.
        var loadTask = CloudSaveManager.I.LoadPlayerData();
        while (!loadTask.IsCompleted)
        {
            yield return null;
        }
        
        if (loadTask.Result)
        {
            int cloudXP = CloudSaveManager.I.LoadedXP;
            int cloudLevel = CloudSaveManager.I.LoadedLevel;
            
            Debug.Log($"[PlayerStats] SERVER cloud data loaded: XP={cloudXP}, Level={cloudLevel}");
            
            // Out-of-range values are discarded, leaving level 1 and 0 XP.
            if (ValidateCloudData(cloudXP, cloudLevel))
            {
                // Apply cloud data directly on server
                xp = cloudXP;
                level = cloudLevel;
                
                Debug.Log($"[PlayerStats] SERVER applied cloud data: XP={xp}, Level={level}");
            }
            else
            {
                Debug.LogWarning($"[PlayerStats] SERVER invalid cloud data, using defaults");
            }
        }
        else
        {
            Debug.Log($"[PlayerStats] SERVER cloud load failed, using defaults");
        }
        
        // Reached after success, invalid data and failed loads alike, so the server player always
        // finishes initializing.
        ServerCompleteInitialization();
    }

    private void ServerCompleteInitialization()
    {
        // Set first so that GainXP accepts XP from here on.
        _isInitialized = true;
        
        // Saving opens two seconds later. The observers RPC then tells each observing client,
        // including a host's own client, to mark itself initialized.
        Debug.Log($"[PlayerStats] SERVER initialization complete: XP={xp}, Level={level}");
        
        // Enable saving after delay
        StartCoroutine(EnableSavingAfterDelay());
        
        // Notify all clients that initialization is complete
        RpcServerInitialized(xp, level);
    }

    // Client asks server for initialization using cloud data first
    private IEnumerator ClientRequestInitialization()
    {
        Debug.Log($"[PlayerStats] CLIENT requesting initialization for player {Owner?.ClientId}");
        
        yield return new WaitForSeconds(0.5f);
        
        // Wait for CloudSaveManager
        while (CloudSaveManager.I == null)
        {
            yield return new WaitForSeconds(0.1f);
        }
        
        // This flag makes the load run once per object. A repeated run falls through to the else
        // branch and asks for defaults.
        if (BootstrapManager.IsSignedIn && !_cloudDataRequested)
        {
            _cloudDataRequested = true;
            
            // Client loads cloud data and sends it to server
            Debug.Log($"[PlayerStats] CLIENT loading cloud data to send to server...");
            var loadTask = CloudSaveManager.I.LoadPlayerData();
            while (!loadTask.IsCompleted)
            {
                yield return null;
            }
            
            if (loadTask.Result)
            {
                int cloudXP = CloudSaveManager.I.LoadedXP;
                int cloudLevel = CloudSaveManager.I.LoadedLevel;
                
                Debug.Log($"[PlayerStats] CLIENT sending cloud data to server: XP={cloudXP}, Level={cloudLevel}");
                
                // Validate cloud data before sending
                if (ValidateCloudData(cloudXP, cloudLevel))
                {
                    // Mark that we're waiting for server to apply the data
                    _waitingForServerSync = true;
                    
                    // Send cloud data to server for application
                    CmdApplyCloudDataOnServer(cloudXP, cloudLevel);
                    
                    // Wait for server to confirm data application
                    float timeout = 5f;
                    // Time.deltaTime counts down the five seconds frame by frame, and
                    // RpcServerInitialized clears _waitingForServerSync to end the wait early. If
                    // the server rejects the data, it sends no RPC, so the loop runs until the
                    // timeout.
                    while (_waitingForServerSync && timeout > 0)
                    {
                        timeout -= Time.deltaTime;
                        yield return null;
                    }
                    
                    // After a timeout nothing is resent, and this client stays uninitialized until
                    // an RpcServerInitialized arrives.
                    if (timeout <= 0)
                    {
                        Debug.LogWarning($"[PlayerStats] CLIENT timeout waiting for server sync");
                        _waitingForServerSync = false;
                    }
                }
                else
                {
                    Debug.LogWarning($"[PlayerStats] CLIENT invalid cloud data");
                    CmdUseDefaultStats();
                }
            }
            else
            {
                Debug.Log($"[PlayerStats] CLIENT cloud load failed, requesting defaults");
                CmdUseDefaultStats();
            }
        }
        else
        {
            Debug.Log($"[PlayerStats] CLIENT not signed in, requesting defaults");
            // Each fallback asks the server to complete initialization with the stats it currently
            // holds.
            CmdUseDefaultStats();
        }
    }

    // Initialization RPCs
    [ServerRpc]
    private void CmdApplyCloudDataOnServer(int cloudXP, int cloudLevel)
    {
        Debug.Log($"[PlayerStats] SERVER received cloud data from client: XP={cloudXP}, Level={cloudLevel}");
        
        // The client's cloud data is taken once, to initialize; after that the server owns XP.
        if (_isInitialized) return;
        
        // Checked again on the server so that only values within ValidateCloudData's ranges are
        // written, whatever the client checked.
        if (!ValidateCloudData(cloudXP, cloudLevel))
        {
            Debug.LogWarning($"[PlayerStats] SERVER invalid cloud data from client");
            // Rejected data leaves the player uninitialized on the server, so GainXP ignores XP
            // until a later command completes initialization.
            return;
        }
        
        // Written on the server, these SyncVar values replicate to the clients.
        xp = cloudXP;
        level = cloudLevel;
        
        Debug.Log($"[PlayerStats] SERVER applied cloud data from client: XP={xp}, Level={level}");
        
        ServerCompleteInitialization();
    }

    [ServerRpc]
    private void CmdUseDefaultStats()
    {
        Debug.Log($"[PlayerStats] SERVER using default stats for client");
        // Completes with whatever level and xp currently hold, which are 1 and 0 unless changed
        // earlier.
        ServerCompleteInitialization();
    }

    [ObserversRpc]
    private void RpcServerInitialized(int finalXP, int finalLevel)
    {
        Debug.Log($"[PlayerStats] CLIENT received server initialization complete: XP={finalXP}, Level={finalLevel}");
        
        // Clearing this ends the wait loop in ClientRequestInitialization.
        _waitingForServerSync = false;
        _isInitialized = true;
        
        // Only the owner starts its save timer, so non-owning clients never enable saving this
        // way.
        if (IsOwner)
        {
            // Client enables saving after delay
            StartCoroutine(EnableSavingAfterDelay());
        }
        
        OnStatsChanged?.Invoke();
    }

    private IEnumerator EnableSavingAfterDelay()
    {
        yield return new WaitForSeconds(2f);
        _allowSaving = true;
        Debug.Log($"[PlayerStats] Saving enabled");
    }

    // Validation for cloud data
    private bool ValidateCloudData(int cloudXP, int cloudLevel)
    {
        // Accepts level 1 to 100 and XP from 0 up to, but not including, int.MaxValue / 4
        // (536,870,911).
        return cloudLevel >= 1 && cloudLevel <= 100 && 
               cloudXP >= 0 && cloudXP < int.MaxValue / 4;
    }

    // Change handlers that skip updates during XP processing
    private void OnXPChanged(int oldXP, int newXP, bool asServer)
    {
        Debug.Log($"[PlayerStats] XP changed: {oldXP} -> {newXP} (asServer: {asServer}, processing: {_isProcessingXP})");
        
        // Only GainXP sets this flag, and it runs on the server, so this check never triggers on a
        // pure client.
        if (_isProcessingXP)
        {
            Debug.Log("[PlayerStats] Ignoring XP change during processing");
            return;
        }
        
        OnStatsChanged?.Invoke();
        
        // XP the server gives a remote client's player is saved by that client, to its own cloud.
        if (!asServer && IsOwner && !IsServer && _allowSaving)
        {
            // The asServer and IsServer checks keep a host from saving through this path. The
            // host's own player is saved from GainXP instead.
            ScheduleSave();
        }
    }

    private void OnLevelChanged(int oldLevel, int newLevel, bool asServer)
    {
        Debug.Log($"[PlayerStats] Level changed: {oldLevel} -> {newLevel} (asServer: {asServer}, processing: {_isProcessingXP})");
        
        if (_isProcessingXP)
        {
            Debug.Log("[PlayerStats] Ignoring level change during processing");
            return;
        }
        
        OnStatsChanged?.Invoke();
        
        // Uses the same save rule as OnXPChanged. A level-up changes both values but still yields
        // one save, because ScheduleSave debounces.
        if (!asServer && IsOwner && !IsServer && _allowSaving)
        {
            ScheduleSave();
        }
    }

    private void ScheduleSave()
    {
        // Repeated changes within half a second collapse into one save.
        if (_saveScheduled) return;
        _saveScheduled = true;
        StartCoroutine(SaveAfterDelay());
    }

    private IEnumerator SaveAfterDelay()
    {
        yield return new WaitForSeconds(0.5f);
        // Cleared before saving so that a change arriving after this point can schedule another
        // save.
        _saveScheduled = false;
        
        // Conditions are checked again after the wait. The save reads xp and level when it runs,
        // so it stores the latest values.
        if (IsOwner && _allowSaving && _isInitialized)
        {
            Debug.Log($"[PlayerStats] Executing scheduled save: XP={xp}, Level={level}");
            _ = SaveToCloudSafe();
        }
    }

    // Server-only XP gain
    [Server]
    public void GainXP(int amount)
    {
        if (_isProcessingXP)
        {
            Debug.LogError("[PlayerStats] Recursive XP gain prevented!");
            return;
        }
        
        // XP granted before initialization is lost, not queued.
        if (!_isInitialized)
        {
            Debug.LogWarning($"[PlayerStats] XP gain ({amount}) ignored - not initialized");
            return;
        }
        
        _isProcessingXP = true;
        
        try
        {
            if (level >= 100)
            {
                Debug.LogWarning("[PlayerStats] At max level, ignoring XP gain");
                // Returning inside the try still runs the finally block, so the processing flag is
                // cleared.
                return;
            }
            
            int oldXP = xp;
            int oldLevel = level;
            
            // Add XP
            xp += amount;
            
            Debug.Log($"[PlayerStats] Added {amount} XP: {oldXP} -> {xp}");
            
            // Check for level ups using safe calculations
            bool leveledUp = false;
            int safetyLoops = 0;
            // Caps level-ups per call at ten. XP left above the next threshold stays in xp and is
            // applied by the next GainXP.
            const int maxLevelUpsPerTransaction = 10; // Prevent infinite loops
            
            while (level < 100 && safetyLoops < maxLevelUpsPerTransaction)
            {
                // Example in Linear mode from level 1 with 0 XP, gaining 300: level 2 costs 100
                // and leaves 200, level 3 costs 150 and leaves 50, and level 4 would cost 200, so
                // the loop stops at level 3 with 50 XP.
                int xpNeeded = CalculateXPForLevel(level + 1);
                
                if (xp < xpNeeded)
                    break;
                
                // Level up!
                level++;
                // Subtracting keeps xp relative to the new level.
                xp -= xpNeeded;
                
                leveledUp = true;
                safetyLoops++;
                
                Debug.Log($"[PlayerStats] *** LEVEL UP! *** Now level {level}, remaining XP: {xp}");
            }
            
            Debug.Log($"[PlayerStats] GainXP complete: Level {oldLevel}->{level}, XP {oldXP}->{xp}");
            
            // Trigger UI update
            OnStatsChanged?.Invoke();
            
            // Schedule save if level changed or significant XP gain
            if (base.IsOwner && _allowSaving)
            {
                // On the server, IsOwner holds only for the host's own player or a server-owned
                // object, so this path saves those; remote owners save through their change
                // handlers. Zero or negative amounts never level up, so only positive gains
                // schedule a save.
                if (leveledUp || amount > 0)
                {
                    Debug.Log($"[PlayerStats] Scheduling auto-save after XP gain");
                    ScheduleSave();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[PlayerStats] XP gain error: {e.Message}");
        }
        finally
        {
            _isProcessingXP = false;
        }
    }

    private async Task SaveToCloudSafe()
    {
        // The check and the flag set happen under one lock, so two callers cannot both start a
        // save. A call made while a save is running returns at once, and its changes wait for a
        // later save.
        lock (_saveLock)
        {
            if (_isSaving)
            {
                Debug.Log("[PlayerStats] Save in progress, skipping");
                return;
            }
            _isSaving = true;
        }
        
        try
        {
            await SaveToCloud();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[PlayerStats] Save failed: {e.Message}");
        }
        finally
        {
            lock (_saveLock)
            {
                // Cleared in finally so that a thrown save does not block later saves.
                _isSaving = false;
            }
        }
    }

    private async Task SaveToCloud()
    {
        if (!BootstrapManager.IsSignedIn || CloudSaveManager.I == null)
        {
            Debug.LogWarning("[PlayerStats] Cannot save - not signed in");
            return;
        }
        
        // Capture current values at save time to avoid race conditions
        int currentXP = xp;
        // Both values are copied before the await so that the pair sent to Save belongs together.
        int currentLevel = level;
        
        Debug.Log($"[PlayerStats] Saving to cloud: XP={currentXP}, Level={currentLevel}");
        
        // Save reports success as a bool. Failures are logged and not retried.
        bool success = await CloudSaveManager.I.Save(currentXP, currentLevel);
        if (success)
        {
            Debug.Log($"[PlayerStats] ✓ Saved successfully: XP={currentXP}, Level={currentLevel}");
        }
        else
        {
            Debug.LogWarning($"[PlayerStats] ✗ Save failed: XP={currentXP}, Level={currentLevel}");
        }
    }

    // Debug methods
    [ContextMenu("Debug Current State")]
    public void DebugCurrentState()
    {
        Debug.Log($"=== PLAYER STATS DEBUG ===");
        Debug.Log($"Level: {level}, XP: {xp}");
        Debug.Log($"Initialized: {_isInitialized}, Allow Saving: {_allowSaving}");
        Debug.Log($"Is Server: {IsServer}, Is Owner: {IsOwner}");
        Debug.Log($"Waiting for server sync: {_waitingForServerSync}");
        Debug.Log($"Cloud data requested: {_cloudDataRequested}");
    }

    [ContextMenu("Force Save")]
    public void ForceSave()
    {
        if (!IsOwner)
        {
            Debug.LogError("Can only force save on owner!");
            return;
        }
        
        Debug.Log($"[PlayerStats] Force saving...");
        // Also lets later scheduled saves pass before the normal two-second delay has run.
        _allowSaving = true;
        _ = SaveToCloudSafe();
    }

    [ContextMenu("Reset Stats")]
    [Server]
    public void ResetStats()
    {
        // Runs on the server, and the SyncVar writes replicate; a remote owner saves the reset
        // through its change handlers once saving is allowed. _isProcessingXP is not set here, so
        // the server-side change handlers also raise OnStatsChanged.
        xp = 0;
        level = 1;
        Debug.Log("[PlayerStats] Stats reset");
        OnStatsChanged?.Invoke();
    }
}
