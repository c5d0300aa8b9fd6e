using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FirstGearGames.FPSLand.Weapons;

/// <summary>
/// Database of all weapon unlock configurations
/// Provides centralized management of weapon unlock requirements
/// </summary>
[CreateAssetMenu(fileName = "WeaponUnlockDatabase", menuName = "Weapons/Unlock Database")]
public class WeaponUnlockDatabase : ScriptableObject
{
    [Header("All Weapon Unlocks")]
    [SerializeField] private WeaponUnlockData[] allWeaponUnlocks;
    
    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = false;
    
    // Cached dictionaries for performance
    private Dictionary<WeaponNames, WeaponUnlockData> unlocksByWeapon;
    private Dictionary<WeaponCategory, List<WeaponUnlockData>> unlocksByCategory;
    private bool isInitialized = false;
    
    #region Public Properties
    public WeaponUnlockData[] AllWeaponUnlocks => allWeaponUnlocks;
    #endregion
    
    #region Initialization
    /// <summary>
    /// Initializes the database by building lookup dictionaries
    /// </summary>
    public void Initialize()
    {
        // The flag alone is not trusted. A lookup that is null forces a rebuild even when the flag
        // was left set.
        if (isInitialized && unlocksByCategory != null && unlocksByWeapon != null)
            return;
            
        // Always initialize fresh to avoid cross-session contamination
        unlocksByWeapon = new Dictionary<WeaponNames, WeaponUnlockData>();
        unlocksByCategory = new Dictionary<WeaponCategory, List<WeaponUnlockData>>();
        
        // An empty or unassigned array still counts as initialized. Every lookup then finds
        // nothing.
        if (allWeaponUnlocks == null || allWeaponUnlocks.Length == 0)
        {
            // Database is empty but initialized - this is valid for a new/empty database
            isInitialized = true;
            return;
        }
            
        foreach (var unlockData in allWeaponUnlocks)
        {
            // Null slots in the serialized array are skipped, so they never appear in either
            // lookup.
            if (unlockData == null)
                continue;
                
            // Index by weapon name (overwrites any existing entry)
            unlocksByWeapon[unlockData.weaponName] = unlockData;
            
            // Index by category
            if (!unlocksByCategory.ContainsKey(unlockData.category))
            {
                unlocksByCategory[unlockData.category] = new List<WeaponUnlockData>();
            }
            unlocksByCategory[unlockData.category].Add(unlockData);
        }
        
        isInitialized = true;
    }
    #endregion
    
    #region Data Access
    /// <summary>
    /// Gets unlock data for a specific weapon
    /// </summary>
    /// <param name="weapon">Weapon to get unlock data for</param>
    /// <returns>Weapon unlock data or null if not found</returns>
    public WeaponUnlockData GetWeaponUnlockData(WeaponNames weapon)
    {
        if (!isInitialized)
            Initialize();
            
        // A weapon with no entry gives null through the out default.
        unlocksByWeapon.TryGetValue(weapon, out WeaponUnlockData data);
        return data;
    }
    
    /// <summary>
    /// Gets all weapons in a specific category
    /// </summary>
    /// <param name="category">Weapon category to filter by</param>
    /// <returns>List of weapon unlock data in the category (never null)</returns>
    public List<WeaponUnlockData> GetWeaponsForCategory(WeaponCategory category)
    {
        if (!isInitialized)
            Initialize();
            
        // Defensive check - return empty list if dictionary is still null
        if (unlocksByCategory == null)
            return new List<WeaponUnlockData>();
            
        if (unlocksByCategory.TryGetValue(category, out List<WeaponUnlockData> weapons))
        {
            // The list that comes back is the cached one, so changes made by a caller affect later
            // lookups.
            return weapons ?? new List<WeaponUnlockData>();
        }
        
        return new List<WeaponUnlockData>();
    }
    
    /// <summary>
    /// Gets all default unlocked weapons
    /// </summary>
    /// <returns>List of weapon names that are unlocked by default</returns>
    public List<WeaponNames> GetDefaultWeapons()
    {
        if (!isInitialized)
            Initialize();
            
        // This reads the raw array rather than the cached lookups. Null entries are skipped, and
        // duplicates of a weapon each add their name.
        return allWeaponUnlocks
            .Where(unlock => unlock != null && unlock.isDefaultWeapon)
            .Select(unlock => unlock.weaponName)
            .ToList();
    }
    
    /// <summary>
    /// Gets all weapons with a specific unlock type
    /// </summary>
    /// <param name="unlockType">Unlock type to filter by</param>
    /// <returns>List of weapon unlock data with the specified type</returns>
    public List<WeaponUnlockData> GetWeaponsByUnlockType(UnlockType unlockType)
    {
        if (!isInitialized)
            Initialize();
            
        // This filters the raw array, so every duplicate entry of a matching type is returned.
        return allWeaponUnlocks
            .Where(unlock => unlock != null && unlock.unlockType == unlockType)
            .ToList();
    }
    
    /// <summary>
    /// Checks if a weapon has unlock data
    /// </summary>
    /// <param name="weapon">Weapon to check</param>
    /// <returns>True if weapon has unlock data</returns>
    public bool HasWeaponUnlock(WeaponNames weapon)
    {
        if (!isInitialized)
            Initialize();
            
        return unlocksByWeapon.ContainsKey(weapon);
    }
    
    /// <summary>
    /// Gets all available weapon categories
    /// </summary>
    /// <returns>List of all weapon categories</returns>
    public List<WeaponCategory> GetAvailableCategories()
    {
        if (!isInitialized)
            Initialize();
            
        // Only categories with at least one non-null entry appear, in dictionary order.
        return unlocksByCategory.Keys.ToList();
    }
    #endregion
    
    #region Unlock Processing
    /// <summary>
    /// Processes unlock requirements for a player and returns newly unlockable weapons
    /// </summary>
    /// <param name="playerStats">Player's current stats</param>
    /// <returns>List of weapon names that can be unlocked</returns>
    public List<WeaponNames> GetUnlockableWeapons(WeaponUnlockStats playerStats)
    {
        if (!isInitialized)
            Initialize();
            
        var unlockableWeapons = new List<WeaponNames>();
        
        // Every entry is tested, including ones whose weapon is already owned. Null entries are
        // rejected by CanUnlockWeapon, so they never reach the Add.
        foreach (var unlockData in allWeaponUnlocks)
        {
            if (CanUnlockWeapon(unlockData, playerStats))
            {
                unlockableWeapons.Add(unlockData.weaponName);
            }
        }
        
        return unlockableWeapons;
    }
    
    /// <summary>
    /// Checks if a player meets the requirements for a specific weapon unlock
    /// </summary>
    /// <param name="unlockData">Weapon unlock data to check</param>
    /// <param name="playerStats">Player's current stats</param>
    /// <returns>True if player can unlock the weapon</returns>
    public bool CanUnlockWeapon(WeaponUnlockData unlockData, WeaponUnlockStats playerStats)
    {
        if (unlockData == null || playerStats == null)
            return false;
            
        // The default flag wins over any unlock type and its requirement fields.
        if (unlockData.isDefaultWeapon)
            return true;
            
        switch (unlockData.unlockType)
        {
            case UnlockType.PlayerLevel:
                return playerStats.playerLevel >= unlockData.RequiredPlayerLevel;
                
            case UnlockType.WeaponKills:
                // The requirement counts kills with the weapon named in KillsWithWeapon. This need
                // not be the weapon being unlocked.
                return GetWeaponKills(playerStats, unlockData.KillsWithWeapon) >= unlockData.RequiredKills;
                
            case UnlockType.TotalKills:
                return playerStats.totalKills >= unlockData.RequiredTotalKills;
                
            case UnlockType.Playtime:
                return playerStats.playtimeHours >= unlockData.RequiredPlaytimeHours;
                
            case UnlockType.Challenge:
                // Only an exact match on the challenge id counts. There is no partial credit.
                return playerStats.completedChallenges.Contains(unlockData.ChallengeId);
                
            case UnlockType.Default:
                return true;
                
            // Any unlock type not handled above is treated as locked.
            default:
                return false;
        }
    }
    
    /// <summary>
    /// Gets kills with a specific weapon from player stats
    /// </summary>
    /// <param name="playerStats">Player's current stats</param>
    /// <param name="weapon">Weapon to get kills for</param>
    /// <returns>Number of kills with the specified weapon</returns>
    private int GetWeaponKills(WeaponUnlockStats playerStats, WeaponNames weapon)
    {
        // A weapon the player has no kill record for counts as zero kills.
        return playerStats.weaponKills.TryGetValue(weapon, out int kills) ? kills : 0;
    }
    
    /// <summary>
    /// Gets progress towards unlocking a specific weapon
    /// </summary>
    /// <param name="unlockData">Weapon unlock data</param>
    /// <param name="playerStats">Player's current stats</param>
    /// <returns>Progress as a value between 0 and 1</returns>
    public float GetUnlockProgress(WeaponUnlockData unlockData, WeaponUnlockStats playerStats)
    {
        if (unlockData == null || playerStats == null)
            return 0f;
            
        // Any met requirement returns 1 here, before the divisions below. A requirement of zero is
        // met by any stat of zero or more, so that case never reaches a division.
        if (unlockData.isDefaultWeapon || CanUnlockWeapon(unlockData, playerStats))
            return 1f;
            
        switch (unlockData.unlockType)
        {
            case UnlockType.PlayerLevel:
                // Partial progress is a plain ratio clamped to 0..1. For example, level 5 of a
                // required 10 gives 0.5.
                return Mathf.Clamp01((float)playerStats.playerLevel / unlockData.RequiredPlayerLevel);
                
            case UnlockType.WeaponKills:
                return Mathf.Clamp01((float)GetWeaponKills(playerStats, unlockData.KillsWithWeapon) / unlockData.RequiredKills);
                
            case UnlockType.TotalKills:
                return Mathf.Clamp01((float)playerStats.totalKills / unlockData.RequiredTotalKills);
                
            case UnlockType.Playtime:
                // Hours are already a float, so no cast is needed. For example, 1.5 of 6 hours
                // gives 0.25.
                return Mathf.Clamp01(playerStats.playtimeHours / unlockData.RequiredPlaytimeHours);
                
            case UnlockType.Challenge:
                return playerStats.completedChallenges.Contains(unlockData.ChallengeId) ? 1f : 0f;
                
            case UnlockType.Default:
                return 1f;
                
            default:
                return 0f;
        }
    }
    
    /// <summary>
    /// Gets user-friendly progress text for an unlock requirement
    /// </summary>
    /// <param name="unlockData">Weapon unlock data</param>
    /// <param name="playerStats">Player's current stats</param>
    /// <returns>Progress text (e.g., "Level 5/10", "3/20 kills with M4A1")</returns>
    public string GetProgressText(WeaponUnlockData unlockData, WeaponUnlockStats playerStats)
    {
        if (unlockData == null || playerStats == null)
            return "Unknown";
            
        // The order matters. A default weapon reports "Default Weapon" instead of "Unlocked", even
        // though CanUnlockWeapon is true for it.
        if (unlockData.isDefaultWeapon)
            return "Default Weapon";
            
        if (CanUnlockWeapon(unlockData, playerStats))
            return "Unlocked";
            
        switch (unlockData.unlockType)
        {
            case UnlockType.PlayerLevel:
                return $"Level {playerStats.playerLevel}/{unlockData.RequiredPlayerLevel}";
                
            case UnlockType.WeaponKills:
                // The text names the weapon the kills must come from, using its enum name.
                return $"{GetWeaponKills(playerStats, unlockData.KillsWithWeapon)}/{unlockData.RequiredKills} kills with {unlockData.KillsWithWeapon}";
                
            case UnlockType.TotalKills:
                return $"{playerStats.totalKills}/{unlockData.RequiredTotalKills} total kills";
                
            case UnlockType.Playtime:
                // Hours show one decimal place. For example, 2.35 of 10 prints as "2.4/10.0 hours"
                // in an invariant culture.
                return $"{playerStats.playtimeHours:F1}/{unlockData.RequiredPlaytimeHours:F1} hours";
                
            case UnlockType.Challenge:
                return "Complete challenge";
                
            case UnlockType.Default:
                return "Available";
                
            default:
                return "Unknown requirement";
        }
    }
    #endregion
    
    #region Debug and Validation
    /// <summary>
    /// Validates the entire database for configuration errors
    /// </summary>
    [ContextMenu("Validate Database")]
    public void ValidateDatabase()
    {
        // Validation stops here when there is nothing to check, so none of the later counts are
        // logged.
        if (allWeaponUnlocks == null || allWeaponUnlocks.Length == 0)
        {
            Debug.LogError("[WeaponUnlockDatabase] No weapon unlocks assigned!");
            return;
        }
        
        // Empty slots are skipped, as Initialize skips them.
        var unlocks = allWeaponUnlocks.Where(unlock => unlock != null).ToArray();
        
        // Check for duplicate weapons
        var duplicates = unlocks
            .GroupBy(unlock => unlock.weaponName)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key);
            
        // Each weapon that has more than one entry is reported once, whatever the number of
        // copies.
        foreach (var duplicate in duplicates)
        {
            Debug.LogError($"[WeaponUnlockDatabase] Duplicate unlock data found for weapon: {duplicate}");
        }
        
        // Check that each category has a default weapon
        foreach (var categoryGroup in unlocks.GroupBy(unlock => unlock.category))
        {
            var category = categoryGroup.Key;
            // A category passes this check if any of its entries has the default flag, whatever
            // its unlock type.
            var defaultWeapons = categoryGroup.Where(unlock => unlock.isDefaultWeapon).ToList();
            
            if (defaultWeapons.Count == 0)
            {
                Debug.LogWarning($"[WeaponUnlockDatabase] No default weapon found for category: {category}");
            }
        }
        
        // Validate individual unlock data
        var invalidUnlocks = unlocks.Where(unlock => !unlock.ValidateUnlockData()).ToList();
        foreach (var invalidUnlock in invalidUnlocks)
        {
            Debug.LogError($"[WeaponUnlockDatabase] Invalid unlock data for weapon: {invalidUnlock.weaponName}");
        }
        
        // The duplicate count runs the grouping query again, because it was never materialized.
        Debug.Log($"[WeaponUnlockDatabase] Validation complete - {allWeaponUnlocks.Length} weapons, {duplicates.Count()} duplicates, {invalidUnlocks.Count} invalid");
    }
    
    /// <summary>
    /// Creates sample unlock data for testing
    /// </summary>
    [ContextMenu("Generate Sample Unlocks")]
    public void GenerateSampleUnlocks()
    {
        // Every enum value is used except Unset. New enum members get entries automatically, with
        // category and level taken from the fallbacks below.
        var weaponNames = System.Enum.GetValues(typeof(WeaponNames)).Cast<WeaponNames>();
        var unlocks = new List<WeaponUnlockData>();
        
        foreach (var weaponName in weaponNames)
        {
            if (weaponName == WeaponNames.Unset)
                continue;
                
            // The entries are created in memory as ScriptableObject instances and are not saved as
            // separate assets.
            var unlock = CreateInstance<WeaponUnlockData>();
            unlock.weaponName = weaponName;
            unlock.displayName = weaponName.ToString();
            unlock.category = GetDefaultCategory(weaponName);
            
            // Set default unlock configuration
            if (IsStarterWeapon(weaponName))
            {
                unlock.isDefaultWeapon = true;
                unlock.unlockType = UnlockType.Default;
                unlock.unlockDescription = "Starting weapon";
            }
            else
            {
                unlock.unlockType = UnlockType.PlayerLevel;
                unlock.RequiredPlayerLevel = GetSuggestedLevel(weaponName);
                unlock.unlockDescription = $"Unlocked at level {GetSuggestedLevel(weaponName)}";
            }
            
            unlocks.Add(unlock);
        }
        
        // The whole array is replaced, so any entries configured by hand are discarded. The
        // lookups are built again from it on the next Initialize.
        allWeaponUnlocks = unlocks.ToArray();
        isInitialized = false;
        Debug.Log($"[WeaponUnlockDatabase] Generated {unlocks.Count} sample unlocks");
    }
    
    private WeaponCategory GetDefaultCategory(WeaponNames weapon)
    {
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
                
            // Weapons not listed fall back to Primary.
            default:
                return WeaponCategory.Primary;
        }
    }
    
    private bool IsStarterWeapon(WeaponNames weapon)
    {
        // Exactly one starter is chosen per category used by the generator.
        return weapon == WeaponNames.M4A1 || weapon == WeaponNames.Glock || weapon == WeaponNames.Knife;
    }
    
    private int GetSuggestedLevel(WeaponNames weapon)
    {
        switch (weapon)
        {
            case WeaponNames.M5A1: return 5;
            case WeaponNames.AK47: return 10;
            case WeaponNames.UZI: return 8;
            case WeaponNames.Intervention: return 15;
            case WeaponNames.Glock19: return 3;
            case WeaponNames.DesertEagle: return 12;
            case WeaponNames.Scythe: return 20;
            // Weapons not listed are suggested at level 1.
            default: return 1;
        }
    }
    #endregion
}
