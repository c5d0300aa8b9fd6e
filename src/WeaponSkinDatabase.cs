/*
 * Holds the skins assigned in the inspector and answers lookups by weapon, by derived id and by
 * the default flag. Initialize builds a dictionary grouping skins by weapon type once, guarded by
 * isInitialized. The lookup methods call it on first use, so callers need not initialize first.
 * ValidateDatabase, run from the inspector context menu, checks that each weapon type has exactly
 * one default skin.
 */
using System.Collections.Generic;
using UnityEngine;
using FirstGearGames.FPSLand.Weapons;
using System.Linq;

/// <summary>
/// Lets designers create this asset from the Weapons submenu of the Create menu.
/// </summary>
[CreateAssetMenu(fileName = "WeaponSkinDatabase", menuName = "Weapons/Skin Database")]
public class WeaponSkinDatabase : ScriptableObject
{
    [Header("All Available Skins")]
    [SerializeField] private WeaponSkinData[] allSkins;
    
    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = false;
    
    // Cache for faster lookups
    private Dictionary<WeaponNames, List<WeaponSkinData>> skinsByWeapon;
    /// <summary>
    /// Once true, later edits to allSkins are not reflected in skinsByWeapon until the flag is
    /// cleared.
    /// </summary>
    private bool isInitialized = false;
    
    public WeaponSkinData[] AllSkins => allSkins;
    
    // Initialize the database cache
    public void Initialize()
    {
        if (isInitialized) return;
        
        skinsByWeapon = new Dictionary<WeaponNames, List<WeaponSkinData>>();
        
        // Group skins by weapon type for fast lookups
        foreach (var skin in allSkins)
        {
            // Example: skins A and B of type X and C of type Y give X → [A, B] and Y → [C], in
            // array order.
            if (!skinsByWeapon.ContainsKey(skin.weaponType))
                skinsByWeapon[skin.weaponType] = new List<WeaponSkinData>();
            
            skinsByWeapon[skin.weaponType].Add(skin);
        }
        
        isInitialized = true;
        
        if (enableDebugLogging)
            Debug.Log($"[WeaponSkinDatabase] Initialized with {allSkins.Length} skins across {skinsByWeapon.Count} weapons");
    }
    
    // Get all skins for a specific weapon
    public List<WeaponSkinData> GetSkinsForWeapon(WeaponNames weapon)
    {
        Debug.Log($"[WeaponSkinDatabase] GetSkinsForWeapon called for {weapon}. isInitialized: {isInitialized}");
        
        if (!isInitialized) 
        {
            Debug.Log($"[WeaponSkinDatabase] Not initialized, calling Initialize()...");
            Initialize();
        }
        
        // Safety check for null skinsByWeapon
        if (skinsByWeapon == null)
        {
            // A length of -1 in this log means allSkins itself is null.
            Debug.LogError($"[WeaponSkinDatabase] skinsByWeapon is NULL! isInitialized: {isInitialized}, allSkins.Length: {allSkins?.Length ?? -1}");
            Debug.LogError($"[WeaponSkinDatabase] This suggests Initialize() failed. Database name: {this.name}");
            
            // Try to recover by forcing re-initialization
            isInitialized = false;
            // Clearing the flag is required, because Initialize returns immediately while it is
            // true.
            Initialize();
            
            if (skinsByWeapon == null)
            {
                Debug.LogError($"[WeaponSkinDatabase] STILL NULL after forced re-initialization!");
                return new List<WeaponSkinData>();
            }
        }
        
        // The cached list itself is returned, so a caller that adds or removes items changes what
        // later lookups see.
        if (skinsByWeapon.TryGetValue(weapon, out var weaponSkins))
        {
            Debug.Log($"[WeaponSkinDatabase] Found {weaponSkins.Count} skins for {weapon}");
            return weaponSkins;
        }
        
        Debug.Log($"[WeaponSkinDatabase] No skins found for weapon: {weapon}");
        // Unknown weapons get a fresh empty list rather than null.
        return new List<WeaponSkinData>();
    }
    
    // Get default skin for a weapon
    public WeaponSkinData GetDefaultSkin(WeaponNames weapon)
    {
        var weaponSkins = GetSkinsForWeapon(weapon);
        // Returns the first default-flagged skin in array order, or null when the weapon has none.
        return weaponSkins.FirstOrDefault(s => s.isDefaultSkin);
    }
    
    // Find skin by skin ID
    public WeaponSkinData FindSkinById(string skinId)
    {
        if (!isInitialized) Initialize();
        
        // A linear scan over every skin, comparing derived ids. It does not use the dictionary.
        return allSkins.FirstOrDefault(s => GetSkinId(s) == skinId);
    }
    
    // Helper to generate skin ID
    public string GetSkinId(WeaponSkinData skin)
    {
        // A weapon type X with skin name Y yields "X_Y", so two skins with the same type and name
        // share an id.
        return $"{skin.weaponType}_{skin.skinName}";
    }
    
    // Check if player can unlock a skin
    public bool CanUnlockSkin(WeaponSkinData skin, int weaponLevel)
    {
        // Default skins bypass the level check. Otherwise, for example, level 3 against a
        // requiredWeaponLevel of 5 gives false.
        if (skin.isDefaultSkin) return true; // Always unlocked
        return weaponLevel >= skin.requiredWeaponLevel;
    }
    
    // Get all weapons that have skins
    public List<WeaponNames> GetWeaponsWithSkins()
    {
        if (!isInitialized) Initialize();
        // Keys exist only for weapon types with at least one skin.
        return skinsByWeapon.Keys.ToList();
    }
    
    // Editor method to validate database
    [ContextMenu("Validate Database")]
    public void ValidateDatabase()
    {
        if (allSkins == null || allSkins.Length == 0)
        {
            Debug.LogError("[WeaponSkinDatabase] No skins assigned!");
            return;
        }
        
        // Grouping uses the same weaponType key as the cache.
        var weaponGroups = allSkins.GroupBy(s => s.weaponType);
        
        foreach (var weaponGroup in weaponGroups)
        {
            var defaultSkins = weaponGroup.Where(s => s.isDefaultSkin).ToList();
            
            if (defaultSkins.Count == 0)
            {
                Debug.LogError($"[WeaponSkinDatabase] No default skin found for {weaponGroup.Key}!");
            }
            else if (defaultSkins.Count > 1)
            {
                Debug.LogError($"[WeaponSkinDatabase] Multiple default skins found for {weaponGroup.Key}!");
            }
        }
        
        // weaponGroups is a deferred LINQ query, so Count() regroups the array here.
        Debug.Log($"[WeaponSkinDatabase] Validation complete - {allSkins.Length} skins for {weaponGroups.Count()} weapons");
    }
}
