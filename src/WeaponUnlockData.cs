/*
 * Describes, as an editor-created asset, which weapon it covers and the one condition, chosen by
 * unlockType, that unlocks it. It turns that condition into display text or a configuration check.
 * WeaponUnlockStats holds progress values matching those conditions: level, total kills,
 * per-weapon kills, playtime and completed challenge ids.
 */
using UnityEngine;
using FirstGearGames.FPSLand.Weapons;

/// <summary>
/// CreateAssetMenu makes these assets available from the Create menu under Weapons/Unlock Data.
/// </summary>
[CreateAssetMenu(fileName = "WeaponUnlock", menuName = "Weapons/Unlock Data")]
public class WeaponUnlockData : ScriptableObject
{
    [Header("Weapon Identity")]
    public WeaponNames weaponName;
    public string displayName;
    public WeaponCategory category;
    public Sprite weaponIcon;
    
    [Header("Unlock Requirements")]
    public UnlockType unlockType;
    /// <summary>
    /// When true, GetUnlockRequirementText reports a default weapon whatever unlockType holds.
    /// </summary>
    public bool isDefaultWeapon = false;
    
    [Header("Player Level Requirement")]
    [SerializeField] private int requiredPlayerLevel = 1;
    
    [Header("Kill Requirements")]
    [SerializeField] private WeaponNames killsWithWeapon = WeaponNames.Unset;
    [SerializeField] private int requiredKills = 0;
    
    [Header("Total Stats Requirements")]
    [SerializeField] private int requiredTotalKills = 0;
    [SerializeField] private float requiredPlaytimeHours = 0f;
    
    [Header("Challenge Requirements")]
    [SerializeField] private string challengeId = "";
    [SerializeField] private string challengeDescription = "";
    
    [Header("Visual Settings")]
    public Color rarityColor = Color.white;
    
    [TextArea(2, 4)]
    public string unlockDescription = "";
    
    // Properties
    public int RequiredPlayerLevel { get => requiredPlayerLevel; set => requiredPlayerLevel = value; }
    public WeaponNames KillsWithWeapon => killsWithWeapon;
    public int RequiredKills => requiredKills;
    public int RequiredTotalKills => requiredTotalKills;
    public float RequiredPlaytimeHours => requiredPlaytimeHours;
    public string ChallengeId => challengeId;
    
    /// <summary>
    /// Get a human-readable description of what's needed to unlock this weapon.
    /// </summary>
    public string GetUnlockRequirementText()
    {
        // This check comes before the switch, so it overrides unlockType here; ValidateUnlockData
        // does not look at this flag.
        if (isDefaultWeapon)
            return "Default Weapon";
            
        switch (unlockType)
        {
            case UnlockType.PlayerLevel:
                return $"Reach Level {requiredPlayerLevel}";
                
            case UnlockType.WeaponKills:
                return $"Get {requiredKills} kills with {killsWithWeapon}";
                
            case UnlockType.TotalKills:
                return $"Get {requiredTotalKills} total kills";
                
            case UnlockType.Playtime:
                // F1 prints one decimal, so 2.5 gives "Play for 2.5 hours".
                return $"Play for {requiredPlaytimeHours:F1} hours";
                
            case UnlockType.Challenge:
                // Shows challengeDescription, while ValidateUnlockData checks only challengeId.
                return challengeDescription;
                
            case UnlockType.Default:
                return "Always Available";
                
            default:
                return "Unknown Requirement";
        }
    }
    
    /// <summary>
    /// Validate that unlock data is properly configured.
    /// </summary>
    public bool ValidateUnlockData()
    {
        // Each case checks only the threshold its own case uses, and an unrecognized unlockType
        // returns false.
        switch (unlockType)
        {
            case UnlockType.PlayerLevel:
                return requiredPlayerLevel > 0;
                
            case UnlockType.WeaponKills:
                // Needs both a chosen weapon and a positive count, so Unset with 10 kills returns
                // false.
                return killsWithWeapon != WeaponNames.Unset && requiredKills > 0;
                
            case UnlockType.TotalKills:
                return requiredTotalKills > 0;
                
            case UnlockType.Playtime:
                return requiredPlaytimeHours > 0f;
                
            case UnlockType.Challenge:
                return !string.IsNullOrEmpty(challengeId);
                
            case UnlockType.Default:
                return true;
                
            default:
                return false;
        }
    }
}

/// <summary>
/// Runtime weapon unlock tracking data.
/// </summary>
[System.Serializable]
public class WeaponUnlockStats
{
    public int playerLevel;
    public int totalKills;
    public float playtimeHours;
    public System.Collections.Generic.Dictionary<WeaponNames, int> weaponKills = new System.Collections.Generic.Dictionary<WeaponNames, int>();
    public System.Collections.Generic.HashSet<string> completedChallenges = new System.Collections.Generic.HashSet<string>();
    
    /// <summary>
    /// Starts at level 1 with no kills or playtime. The field initializers create both collections
    /// empty, so neither is null after construction.
    /// </summary>
    public WeaponUnlockStats()
    {
        playerLevel = 1;
        totalKills = 0;
        playtimeHours = 0f;
    }
}
