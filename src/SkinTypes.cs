using UnityEngine;
using FirstGearGames.FPSLand.Weapons;

/// <summary>
/// Defines all skin types and their properties
/// </summary>
[System.Serializable]
public enum SkinType
{
    /// <summary>
    /// Members have no explicit values, so inserting one renumbers the ones after it in any saved
    /// data.
    /// </summary>
    Material,    // Texture/material swap only
    Prefab,      // Complete weapon prefab replacement
    Hybrid       // Both material and prefab
}

/// <summary>
/// Skin rarity levels
/// </summary>
[System.Serializable]
public enum SkinRarity
{
    /// <summary>
    /// Ordered lowest to highest; ordinal values run from 0 for Common to 4 for Legendary.
    /// </summary>
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary
}

/// <summary>
/// Skin unlock conditions
/// </summary>
[System.Serializable]
public enum UnlockType
{
    PlayerLevel,        // Unlock at player level
    WeaponKills,        // Kill X enemies with weapon
    TotalKills,         // Total kills across all weapons
    /// <summary>
    /// No fixed values, so adding a member in the middle shifts the stored numbers of the rest.
    /// </summary>
    Playtime,
    Challenge,          // Complete specific challenge
    Default             // Available from start
}
