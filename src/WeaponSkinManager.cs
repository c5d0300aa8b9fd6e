using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FishNet.Object;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.FPSLand.Characters.Weapons;

/// <summary>
/// Network-aware cosmetic weapon skin manager that handles skin unlocking, cloud saving, and applying skins to weapons with full Fish-Net support and server broadcasting.
/// </summary>
public class WeaponSkinManager : NetworkBehaviour
{
    [Header("Skin Database")]
    public WeaponSkinDatabase sharedSkinDatabase;
    
    // Runtime dictionaries for efficiency
    private Dictionary<WeaponNames, List<WeaponSkinData>> skinsByWeapon;
    private Dictionary<WeaponNames, WeaponSkinData> equippedSkins;
    private HashSet<string> unlockedSkins;
    
    // Component references
    private WeaponProgression weaponProgression;
    private LoadoutManager loadoutManager;
    private WeaponHandler weaponHandler;
    private PlayerStats playerStats;
    
    // Network state tracking
    private bool isInitialized = false;
    private bool cloudDataLoaded = false;
    
    // Events for UI integration
    public event SkinChanged OnSkinChanged;
    public delegate void SkinChanged(WeaponNames weapon, WeaponSkinData newSkin);
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;

    // For spectator mode - tracks skins from other players
    private Dictionary<WeaponNames, string> spectatorEquippedSkins = new Dictionary<WeaponNames, string>();

    /// <summary>
    /// The skin tables are built before references are looked up, so the getters and RPC handlers
    /// never see null dictionaries, even on non-owner copies that never load cloud data.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        InitializeSkinSystem();
        FindReferences();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        // Both owners and spectators need to set up weapon event listening
        if (base.IsOwner)
        {
            if (debugMode) Debug.Log($"[WeaponSkinManager] OnStartClient for owner player {base.Owner?.ClientId}");
            // This is not awaited. Owner setup finishes later, after the cloud profile has loaded,
            // and until then isInitialized stays false.
            InitializeForOwner();
        }
        else
        {
            if (debugMode) Debug.Log($"[WeaponSkinManager] OnStartClient for spectator of player {base.Owner?.ClientId}");
            // For spectators, we need to set up weapon event listening for skin sync
            SetupSpectatorEvents();
        }
    }
    
    /// <summary>
    /// Set up event handling for spectators to sync skin changes
    /// </summary>
    private void SetupSpectatorEvents()
    {
        if (weaponHandler != null)
        {
            // Listen for weapon changes from this player (even as spectator)
            weaponHandler.OnWeaponEquipped += OnWeaponEquippedSpectator;
            if (debugMode) Debug.Log($"[WeaponSkinManager] Set up spectator weapon events");
        }
    }
    
    /// <summary>
    /// Handle weapon equipment changes for spectators
    /// </summary>
    private void OnWeaponEquippedSpectator(WeaponNames weaponName)
    {
        // Don't process our own weapon changes (owner handles those separately)
        if (base.IsOwner) return;
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Spectator weapon equipped: {weaponName}");
        
        // Wait for weapon animation to settle, then apply skin
        Invoke(nameof(ApplySkinToCurrentWeaponDelayed), 0.1f);
    }

    /// <summary>
    /// Send initial skin data to all existing observers
    /// </summary>
    private void SendInitialSkinData()
    {
        if (!base.IsOwner) return;
        
        // Send all equipped skins to all existing observers
        var weapons = equippedSkins.Keys.ToArray();
        // Keys and Values of the same unmodified dictionary enumerate in matching order, so index
        // i of both arrays refers to the same weapon.
        var skinIds = equippedSkins.Values.Select(s => GetSkinId(s)).ToArray();
        
        // With no equipped entries, nothing is sent. Observers then fall back to default skins.
        if (weapons.Length > 0)
        {
            if (debugMode) Debug.Log($"[WeaponSkinManager] Sending initial skin data: {weapons.Length} skins");
            ServerRpcSyncAllSkins(weapons, skinIds);
        }
    }
    
    /// <summary>
    /// Initialize for the owner player (has weapon handler and cloud data)
    /// </summary>
    private async Task InitializeForOwner()
    {
        // Load from cloud
        await LoadFromCloud();
        // This is set before the first apply so ApplySkinToCurrentWeapon picks the owner's own
        // equipped skins. Without it, the owner would fall through to the synced map or to the
        // default skin.
        cloudDataLoaded = true;
        
        // Set up weapon switching detection after cloud data is loaded
        SetupWeaponEvents();
        
        // Apply equipped skins
        ApplySkinToCurrentWeapon();
        
        // Send initial skin data to all existing observers (spectators joining mid-game)
        SendInitialSkinData();
        
        // This is set last. OnWeaponEquipped ignores every swap until this point, so no skin is
        // sent to the server before cloud choices are known.
        isInitialized = true;
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Owner initialization complete");
    }
    
    /// <summary>
    /// Set up weapon switching detection - called after WeaponHandler is ready
    /// </summary>
    private void SetupWeaponEvents()
    {
        if (weaponHandler != null)
        {
            // Listen for weapon newly equipped events (works for both slot 1 and Knife)
            weaponHandler.OnWeaponEquipped += OnWeaponEquipped;
            
            if (debugMode) Debug.Log($"[WeaponSkinManager] Set up weapon equipped events");
        }
        // Listen for loadout changes from server
        if (loadoutManager != null)
        {
            loadoutManager.OnLoadoutChanged += OnLoadoutChanged;
            if (debugMode) Debug.Log($"[WeaponSkinManager] Set up loadout change events");
        }
    }
    
    /// <summary>
    /// Handle weapon equipment changes (fires on every weapon swap)
    /// </summary>
    private void OnWeaponEquipped(WeaponNames weaponName)
    {
        if (!base.IsOwner || !isInitialized) return;
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Weapon equipped: {weaponName}");
        
        // Wait for weapon animation to settle, then apply skin
        Invoke(nameof(ApplySkinToCurrentWeaponDelayed), 0.1f);
        
        // Send skin data to other players via equipped slot (always send when weapon becomes available)
        var skin = GetEquippedSkin(weaponName);
        // Default skins are sent too, so observers drop a skin they stored earlier for this weapon.
        if (skin != null)
        {
            string skinId = GetSkinId(skin);
            Debug.Log($"[WeaponSkinManager] SENDING ServerRPC: {weaponName} = {skinId} from player {base.Owner?.ClientId}");
            ServerRpcSyncSkin(weaponName, skinId);
            if (debugMode) Debug.Log($"[WeaponSkinManager] Sent ServerRPC for {weaponName} skin: {skinId}");
        }
    }
    
    [ServerRpc]
    private void ServerRpcSyncSkin(WeaponNames weapon, string skinId)
    {
        if (debugMode) Debug.Log($"[WeaponSkinManager] Server received skin: {weapon} = {skinId} for player {base.Owner?.ClientId}");
        ObserversRpcSyncSkin(weapon, skinId);
    }
    
    /// <summary>
    /// The owner's equipped skins go through the server, which sends them on to the observers.
    /// </summary>
    [ServerRpc]
    private void ServerRpcSyncAllSkins(WeaponNames[] weapons, string[] skinIds)
    {
        RpcSyncAllSkins(weapons, skinIds);
    }
    
    /// <summary>
    /// The owner is excluded so its own locally equipped skin is never overwritten by the echo.
    /// </summary>
    [ObserversRpc(ExcludeOwner = true)]
    private void ObserversRpcSyncSkin(WeaponNames weapon, string skinId)
    {
        if (debugMode) Debug.Log($"[WeaponSkinManager] Received skin sync from server: {weapon} = {skinId} for player {base.Owner?.ClientId}");
        
        // Store the skin data for when this player becomes a spectator
        spectatorEquippedSkins[weapon] = skinId;
        
        // The skin is applied now only if this weapon is being held. Otherwise it is stored and
        // used on the next equip.
        if (weaponHandler?.Weapon?.WeaponName == weapon)
        {
            ApplySkinToCurrentWeaponDelayed();
        }
    }
    
    /// <summary>
    /// Handle loadout changes from server (server-authoritative weapon equipment)
    /// </summary>
    private void OnLoadoutChanged(PlayerLoadout newLoadout)
    {
        if (!base.IsOwner) return; // Only for owner
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Loadout changed - UI will be updated elsewhere");
        
        // Loadout changes handled by LoadoutManager - no skin logic needed here
    }
    
    /// <summary>
    /// Apply skin to current weapon after delay (allows weapon to finish spawning)
    /// </summary>
    private void ApplySkinToCurrentWeaponDelayed()
    {
        ApplySkinToCurrentWeapon();
    }

    /// <summary>
    /// Apply the equipped skin to the currently equipped weapon
    /// </summary>
    private void ApplySkinToCurrentWeapon()
    {
        if (weaponHandler?.Weapon == null) return;
        
        var weapon = weaponHandler.Weapon;
        var weaponType = weapon.WeaponName;
        WeaponSkinData equippedSkin = null;
        
        // An owner whose cloud data has not loaded yet is treated like an observer. It uses a
        // synced entry if one exists, otherwise the default skin.
        if (base.IsOwner && cloudDataLoaded)
        {
            // Owner with loaded cloud data uses its own equipped skins
            equippedSkin = GetEquippedSkin(weaponType);
        }
        else if (spectatorEquippedSkins.ContainsKey(weaponType))
        {
            // Otherwise use synced skin data
            var skinId = spectatorEquippedSkins[weaponType];
            equippedSkin = FindSkinById(skinId);
        }
        else
        {
            equippedSkin = GetDefaultSkin(weaponType);
        }
        
        if (equippedSkin != null)
        {
            if (debugMode) Debug.Log($"[WeaponSkinManager] Applying {equippedSkin.skinName} to {weaponType} (IsOwner: {base.IsOwner})");
            ApplySkinToWeapon(weapon, equippedSkin);
        }
        else
        {
            if (debugMode) Debug.LogWarning($"[WeaponSkinManager] No skin found for {weaponType} (IsOwner: {base.IsOwner})");
        }
    }
    
    /// <summary>
    /// Find component references
    /// </summary>
    private void FindReferences()
    {
        // Look for components on same GameObject (player prefab)
        weaponProgression = GetComponent<WeaponProgression>();
        loadoutManager = GetComponent<LoadoutManager>();
        weaponHandler = GetComponent<WeaponHandler>();
        playerStats = GetComponent<PlayerStats>();
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Found references on {gameObject.name}");
    }
    
    /// <summary>
    /// Load shared database on startup
    /// </summary>
    private void InitializeSkinSystem()
    {
        skinsByWeapon = new Dictionary<WeaponNames, List<WeaponSkinData>>();
        equippedSkins = new Dictionary<WeaponNames, WeaponSkinData>();
        unlockedSkins = new HashSet<string>();
        
        // Load skins from shared database
        if (sharedSkinDatabase != null)
        {
            sharedSkinDatabase.Initialize();
            var allSkins = sharedSkinDatabase.AllSkins;
            
            foreach (var skin in allSkins)
            {
                // Group by weapon for efficiency
                if (!skinsByWeapon.ContainsKey(skin.weaponType))
                    skinsByWeapon[skin.weaponType] = new List<WeaponSkinData>();
                    
                skinsByWeapon[skin.weaponType].Add(skin);
                
                // Start with default skin unlocked and equipped
                if (skin.isDefaultSkin)
                {
                    UnlockSkinInternal(skin);
                    // Each weapon starts with its default skin equipped. If a weapon has several
                    // defaults, the last one listed is equipped here, while GetDefaultSkin returns
                    // the first.
                    equippedSkins[skin.weaponType] = skin;
                }
            }
            
            if (debugMode) Debug.Log($"[WeaponSkinManager] Initialized with {allSkins.Length} skins across {skinsByWeapon.Count} weapons");
        }
        else
        {
            Debug.LogError($"[WeaponSkinManager] SharedSkinDatabase is not assigned!");
        }
    }
    
    /// <summary>
    /// Load unlocked skins from cloud
    /// </summary>
    private async Task LoadFromCloud()
    {
        if (!base.IsOwner) return;
        
        // Wait for authentication
        while (!BootstrapManager.IsSignedIn || CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded)
        {
            await Task.Yield();
        }
        
        var skinData = CloudSaveManager.I.LoadedSkinData;
        var equippedData = CloudSaveManager.I.LoadedEquippedSkins;
        
        // Load unlocked skins
        if (skinData != null && skinData.Count > 0)
        {
            foreach (var kvp in skinData)
            {
                // Only the value 1 counts as unlocked, and SaveToCloud always writes 1. Any other
                // stored value is ignored.
                if (kvp.Value == 1) // Unlocked
                {
                    unlockedSkins.Add(kvp.Key);
                }
            }
        }
        
        // Load equipped skins
        if (equippedData != null && equippedData.Count > 0)
        {
            foreach (var kvp in equippedData)
            {
                // Keys are enum names, as written by SaveToCloud. Unknown names are skipped. A
                // saved skin is only equipped if it still exists in the database and is unlocked;
                // otherwise the default set in Awake stays.
                if (System.Enum.TryParse<WeaponNames>(kvp.Key, out WeaponNames weapon))
                {
                    var equippedSkin = FindSkinById(kvp.Value);
                    if (equippedSkin != null && IsSkinUnlocked(equippedSkin))
                    {
                        equippedSkins[weapon] = equippedSkin;
                    }
                }
            }
        }
        
        // Check for new unlocks
        CheckForNewUnlocks();
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Loaded from cloud: {unlockedSkins.Count} unlocked, {equippedSkins.Count} equipped");
    }
    
    /// <summary>
    /// Save skin data to cloud - PRESERVES existing player stats (prevents prestige wipe)
    /// </summary>
    private async Task SaveToCloud()
    {
        // When not signed in or without a save manager, changes stay in memory only and nothing is
        // written.
        if (!base.IsOwner || !BootstrapManager.IsSignedIn || CloudSaveManager.I == null) return;
        
        // Prepare skin data
        var unlockedSkinsData = new Dictionary<string, int>();
        foreach (var skinId in unlockedSkins)
        {
            unlockedSkinsData[skinId] = 1;
        }
        
        var equippedSkinsData = new Dictionary<string, string>();
        foreach (var kvp in equippedSkins)
        {
            equippedSkinsData[kvp.Key.ToString()] = GetSkinId(kvp.Value);
        }
        
        // Get current weapon progression
        var allWeaponsXP = new Dictionary<string, int>();
        var allWeaponsLevel = new Dictionary<string, int>();
        
        if (weaponProgression != null)
        {
            foreach (WeaponNames weapon in System.Enum.GetValues(typeof(WeaponNames)))
            {
                // The knife is left out of the weapon progression written with the save.
                if (weapon == WeaponNames.Knife) continue; // Skip knife
                
                allWeaponsXP[weapon.ToString()] = weaponProgression.GetWeaponXP(weapon);
                allWeaponsLevel[weapon.ToString()] = weaponProgression.GetWeaponLevel(weapon);
            }
        }
        
        // Preserve player stats from cloud AND PlayerStats component
        int currentXP = CloudSaveManager.I.LoadedXP; // XP (preserved from cloud)
        int currentLevel = CloudSaveManager.I.LoadedLevel; // Level (preserved from cloud)
        
        // Use higher values from cloud OR PlayerStats
        if (playerStats != null && playerStats.IsInitialized)
        {
            int statsXP = playerStats.GetXP();
            int statsLevel = playerStats.GetLevel();
            
            // Compare total progress (level is most important, then XP)
            int cloudTotalProgress = GetTotalProgressValue(CloudSaveManager.I.LoadedLevel, CloudSaveManager.I.LoadedXP);
            int statsTotalProgress = GetTotalProgressValue(statsLevel, statsXP);
            
            // Use whichever has higher progress
            if (statsTotalProgress > cloudTotalProgress)
            {
                if (debugMode) Debug.Log($"[WeaponSkinManager] Using PlayerStats data (better progress): Level {statsLevel}, XP {statsXP}");
                currentXP = statsXP;
                currentLevel = statsLevel;
            }
            else
            {
                if (debugMode) Debug.Log($"[WeaponSkinManager] Preserving cloud data: Level {currentLevel}, XP {currentXP}");
            }
        }
        else
        {
            if (debugMode) Debug.Log($"[WeaponSkinManager] PlayerStats not ready - preserving cloud data: Level {currentLevel}, XP {currentXP}");
        }
        
        // Save with the XP and level kept above (not overwritten), including ALL weapon progression
        bool success = await CloudSaveManager.I.SaveWithSkins(currentXP, currentLevel, allWeaponsXP, allWeaponsLevel, unlockedSkinsData, equippedSkinsData);
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Cloud save {(success ? "successful" : "failed")} - preserved player stats");
    }
    
    /// <summary>
    /// Helper method to calculate total progress value for comparison
    /// Level is weighted more heavily than XP since level is harder to achieve
    /// </summary>
    private int GetTotalProgressValue(int level, int xp)
    {
        // Level is worth 1000 XP conceptually for progress comparison
        return (level * 1000) + xp;
    }
    
    /// <summary>
    /// Check for newly unlocked skins based on current weapon level
    /// </summary>
    public void CheckForNewUnlocks()
    {
        if (!base.IsOwner || weaponProgression == null || sharedSkinDatabase == null) return;
        
        bool hasNewUnlocks = false;
        
        foreach (var skin in sharedSkinDatabase.AllSkins)
        {
            if (!IsSkinUnlocked(skin) && CanUnlockSkin(skin))
            {
                UnlockSkinInternal(skin);
                hasNewUnlocks = true;
                if (debugMode) Debug.Log($"[WeaponSkinManager] New skin unlocked: {skin.skinName} for {skin.weaponType}");
            }
        }
        
        if (hasNewUnlocks)
        {
            // The save is fire-and-forget. Its result is only logged, and the skin is reapplied
            // without waiting for it.
            _ = SaveToCloud();
            ApplySkinToCurrentWeapon();
        }
    }
    
    /// <summary>
    /// Clean up event listeners
    /// </summary>
    void OnDestroy()
    {
        // Both handlers are removed whichever role subscribed. Removing a handler that was never
        // added has no effect.
        if (weaponHandler != null)
        {
            weaponHandler.OnWeaponEquipped -= OnWeaponEquipped;
            weaponHandler.OnWeaponEquipped -= OnWeaponEquippedSpectator;
        }
        
        if (loadoutManager != null)
        {
            loadoutManager.OnLoadoutChanged -= OnLoadoutChanged;
        }
    }
    
    // Public API for UI and other systems
    
    /// <summary>
    /// Check if skin can be unlocked based on weapon level
    /// </summary>
    public bool CanUnlockSkin(WeaponSkinData skin)
    {
        // Default skins are always unlockable and, below, always count as unlocked, whether or not
        // their id is in the set.
        if (skin.isDefaultSkin) return true;
        if (weaponProgression == null) return false;
        
        int weaponLevel = weaponProgression.GetWeaponLevel(skin.weaponType);
        return weaponLevel >= skin.requiredWeaponLevel;
    }
    
    /// <summary>
    /// Unlock a skin - owner only
    /// </summary>
    public void UnlockSkin(WeaponSkinData skin)
    {
        if (!base.IsOwner) return; // Owner controls their own unlocks
        
        var skinId = GetSkinId(skin);
        if (unlockedSkins.Contains(skinId)) return;
        
        UnlockSkinInternal(skin);
        _ = SaveToCloud();
    }
    
    /// <summary>
    /// Check if skin is unlocked and can be equipped
    /// </summary>
    public bool IsSkinUnlocked(WeaponSkinData skin)
    {
        if (skin.isDefaultSkin) return true;
        
        var skinId = GetSkinId(skin);
        return unlockedSkins.Contains(skinId);
    }
    
    /// <summary>
    /// Equip a skin for a weapon
    /// </summary>
    public bool EquipSkin(WeaponNames weapon, WeaponSkinData skin)
    {
        if (!base.IsOwner) return false; // Only owner can equip skins
        
        if (!IsSkinUnlocked(skin))
        {
            if (debugMode) Debug.LogWarning($"[WeaponSkinManager] Cannot equip locked skin: {skin.skinName}");
            return false;
        }
        
        // A skin can only be equipped on the weapon type it was made for.
        if (skin.weaponType != weapon)
        {
            if (debugMode) Debug.LogWarning($"[WeaponSkinManager] Skin {skin.skinName} is not for weapon {weapon}");
            return false;
        }
        
        equippedSkins[weapon] = skin;
        OnSkinChanged?.Invoke(weapon, skin);
        _ = SaveToCloud();
        
        // Sync to other players immediately
        var skinId = GetSkinId(skin);
        // The server sends it on to the other clients; the owner is left out.
        ServerRpcSyncSkin(weapon, skinId);
        
        // Apply to current weapon if this weapon is equipped
        if (weaponHandler?.Weapon?.WeaponName == weapon)
        {
            ApplySkinToCurrentWeapon();
        }
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Equipped skin {skin.skinName} for {weapon}");
        return true;
    }
    
    [ObserversRpc]
    private void RpcSyncSkin(WeaponNames weapon, string skinId)
    {
        Debug.Log($"[WeaponSkinManager] RPC RECEIVED: {weapon} = {skinId} for player {base.Owner?.ClientId} (My IsOwner: {base.IsOwner}, My GameObject: {gameObject.name})");
        
        // The owner already set and applied the skin in EquipSkin, so only other clients act on
        // it.
        if (base.IsOwner) return; // Owner already applied it
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Received skin sync: {weapon} = {skinId} for player {base.Owner?.ClientId}");
        
        // Store the skin data for when this player becomes a spectator
        spectatorEquippedSkins[weapon] = skinId;
        
        // Apply skin to this player's weapon
        if (weaponHandler?.Weapon?.WeaponName == weapon)
        {
            ApplySkinToCurrentWeaponDelayed();
        }
    }
    
    [ObserversRpc]
    private void RpcSyncAllSkins(WeaponNames[] weapons, string[] skinIds)
    {
        if (base.IsOwner) return; // Owner already has these
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Received all skins sync for player {base.Owner?.ClientId}");
        
        // Store all skin data for future weapon equips
        for (int i = 0; i < weapons.Length && i < skinIds.Length; i++)
        {
            spectatorEquippedSkins[weapons[i]] = skinIds[i];
        }
        
        // Apply current weapon skin if applicable
        if (weaponHandler?.Weapon != null)
        {
            ApplySkinToCurrentWeaponDelayed();
        }
    }
    
    /// <summary>
    /// Get currently equipped skin for weapon
    /// </summary>
    public WeaponSkinData GetEquippedSkin(WeaponNames weapon)
    {
        // If the weapon has no default skin either, this returns null.
        if (equippedSkins.TryGetValue(weapon, out var skin))
            return skin;
            
        // Return default skin if none equipped
        return GetDefaultSkin(weapon);
    }
    
    /// <summary>
    /// Get all available skins for a weapon
    /// </summary>
    public List<WeaponSkinData> GetSkinsForWeapon(WeaponNames weapon)
    {
        if (skinsByWeapon.TryGetValue(weapon, out var skins))
            return skins;
            
        // A fresh empty list is returned for weapons with no skins, so callers may modify it
        // without affecting the tables.
        return new List<WeaponSkinData>();
    }
    
    /// <summary>
    /// Get unlocked skins for a weapon  
    /// </summary>
    public List<WeaponSkinData> GetUnlockedSkinsForWeapon(WeaponNames weapon)
    {
        var allSkins = GetSkinsForWeapon(weapon);
        return allSkins.Where(skin => IsSkinUnlocked(skin)).ToList();
    }
    
    /// <summary>
    /// Apply skin to weapon visuals
    /// </summary>
    public void ApplySkinToWeapon(Weapon weapon, WeaponSkinData skin)
    {
        if (weapon == null || skin == null) return;
        
        switch (skin.skinType)
        {
            case SkinType.Material:
                ApplyMaterialSkin(weapon, skin);
                break;
                
            case SkinType.Prefab:
                // Prefab skins would require destroying and reinstantiating the weapon
                // This is more complex and would need integration with WeaponHandler
                if (debugMode) Debug.Log($"[WeaponSkinManager] Prefab skin {skin.skinName} requires weapon reload");
                break;
                
            case SkinType.Hybrid:
                // Apply material first, then modify prefab if needed
                ApplyMaterialSkin(weapon, skin);
                ApplyEffects(weapon, skin);
                break;
        }
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Applied {skin.skinType} skin {skin.skinName} to {weapon.name}");
    }
    
    // Private methods
    
    private void ApplyMaterialSkin(Weapon weapon, WeaponSkinData skin)
    {
        // Apply to BOTH first and third person models since syncing handles visual consistency
        if (debugMode) Debug.Log($"[WeaponSkinManager] Applying material skin {skin.skinName} to both perspectives of {weapon.name}");
        
        if (skin.skinMaterials == null || skin.skinMaterials.Length == 0)
        {
            if (debugMode) Debug.LogWarning($"[WeaponSkinManager] No materials found for {skin.skinName}");
            return;
        }
        
        int appliedCount = 0;
        
        // Apply to first-person model
        var firstPersonModel = weapon.GetFirstPersonModel();
        if (firstPersonModel != null)
        {
            // Passing true includes inactive children, so parts hidden at the moment are skinned
            // too.
            var renderers = firstPersonModel.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer != null)
                {
                    ApplyMaterialToRenderer(renderer, skin);
                    appliedCount++;
                }
            }
            
            if (debugMode) Debug.Log($"[WeaponSkinManager] Applied skin to {renderers.Length} first-person renderers");
        }
        else
        {
            if (debugMode) Debug.LogWarning($"[WeaponSkinManager] FirstPersonModel is null for {weapon.name}");
        }
        
        // Apply to third-person model
        var thirdPersonModel = weapon.GetThirdPersonModel();
        if (thirdPersonModel != null)
        {
            var renderers = thirdPersonModel.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer != null)
                {
                    ApplyMaterialToRenderer(renderer, skin);
                    appliedCount++;
                }
            }
            
            if (debugMode) Debug.Log($"[WeaponSkinManager] Applied skin to {renderers.Length} third-person renderers");
        }
        else
        {
            if (debugMode) Debug.LogWarning($"[WeaponSkinManager] ThirdPersonModel is null for {weapon.name}");
        }
        
        if (debugMode) Debug.Log($"[WeaponSkinManager] Total renderers skinned: {appliedCount}");
    }
    
    /// <summary>
    /// Find the actual visual weapon model (first-person viewmodel)
    /// </summary>
    private GameObject FindVisualWeaponModel(Weapon weapon)
    {
        // DEPRECATED: We now use direct model references via weapon.GetFirstPersonModel()
        // and weapon.GetThirdPersonModel() instead of searching
        if (debugMode) Debug.Log($"[WeaponSkinManager] FindVisualWeaponModel called - using direct model references instead");
        
        return weapon.GetFirstPersonModel()?.gameObject;
    }
    
    /// <summary>
    /// Apply material to a renderer, handling single or multiple materials
    /// </summary>
    private void ApplyMaterialToRenderer(Renderer renderer, WeaponSkinData skin)
    {
        if (renderer == null || skin.skinMaterials == null || skin.skinMaterials.Length == 0) return;
        
        // A single material replaces only the renderer's first material slot through
        // renderer.material.
        if (skin.skinMaterials.Length == 1)
        {
            // Single material for entire weapon
            if (skin.skinMaterials[0] != null)
            {
                renderer.material = skin.skinMaterials[0];
            }
        }
        else
        {
            // Multiple materials - assume they map to different parts
            var currentMaterials = new Material[renderer.materials.Length];
            // Materials map to slots by index. Extra skin materials beyond the renderer's slot
            // count are ignored, and null or missing entries keep the current material.
            for (int i = 0; i < currentMaterials.Length; i++)
            {
                if (i < skin.skinMaterials.Length && skin.skinMaterials[i] != null)
                {
                    currentMaterials[i] = skin.skinMaterials[i];
                }
                else
                {
                    // Keep original material if no skin material for this part
                    currentMaterials[i] = renderer.materials[i];
                }
            }
            renderer.materials = currentMaterials;
        }
    }
    
    private void ApplyEffects(Weapon weapon, WeaponSkinData skin)
    {
    }
    
    private void UnlockSkinInternal(WeaponSkinData skin)
    {
        var skinId = GetSkinId(skin);
        unlockedSkins.Add(skinId);
    }
    
    private string GetSkinId(WeaponSkinData skin)
    {
        // Use shared database method to ensure consistency
        if (sharedSkinDatabase != null)
        {
            return sharedSkinDatabase.GetSkinId(skin);
        }
        
        // Fallback (should not happen)
        return $"{skin.weaponType}_{skin.skinName}";
    }
    
    private WeaponSkinData FindSkinById(string skinId)
    {
        if (sharedSkinDatabase == null) return null;
        return sharedSkinDatabase.FindSkinById(skinId);
    }
    
    private WeaponSkinData GetDefaultSkin(WeaponNames weapon)
    {
        var weaponSkins = GetSkinsForWeapon(weapon);
        return weaponSkins.FirstOrDefault(s => s.isDefaultSkin);
    }
    
    // Debug methods
    
    [ContextMenu("Debug: Apply Current Skins")]
    public void DebugApplyCurrentSkins()
    {
        ApplySkinToCurrentWeapon();
    }
    
    [ContextMenu("Debug: Unlock All Skins")]
    public void DebugUnlockAllSkins()
    {
        // Only the owner can unlock all skins, and the result is saved to the cloud like a real
        // unlock.
        if (!base.IsOwner || sharedSkinDatabase == null) return;
        
        foreach (var skin in sharedSkinDatabase.AllSkins)
        {
            UnlockSkinInternal(skin);
        }
        
        _ = SaveToCloud();
        Debug.Log($"[WeaponSkinManager] DEBUG: All skins unlocked");
    }
    
    [ContextMenu("Debug: Check Unlocks")]
    public void DebugCheckUnlocks()
    {
        CheckForNewUnlocks();
    }
    
    [ContextMenu("Debug: Find Visual Weapon")]
    public void DebugFindVisualWeapon()
    {
        if (weaponHandler?.Weapon == null)
        {
            Debug.Log($"[WeaponSkinManager] No weapon equipped for debugging");
            return;
        }
        
        Debug.Log($"=== VISUAL WEAPON DEBUG ===");
        var weapon = weaponHandler.Weapon;
        Debug.Log($"Logical weapon: {weapon.name} ({weapon.WeaponName})");
        
        var visualModel = FindVisualWeaponModel(weapon);
        if (visualModel != null)
        {
            Debug.Log($"Found visual weapon: {visualModel.name}");
            var renderers = visualModel.GetComponentsInChildren<Renderer>();
            Debug.Log($"Renderers found: {renderers.Length}");
            foreach (var r in renderers)
            {
                Debug.Log($"  - {r.name} ({r.GetType().Name})");
            }
        }
        else
        {
            Debug.LogError($"Could not find visual weapon!");
        }
        
        Debug.Log($"=== END DEBUG ===");
    }
}
