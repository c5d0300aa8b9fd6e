using UnityEngine;
using FirstGearGames.FPSLand.Weapons;

/// <summary>
/// One asset per skin. The database groups these by weaponType and builds each skin ID from
/// weaponType and skinName.
/// </summary>
[CreateAssetMenu(fileName = "WeaponSkin", menuName = "Weapons/Skin Data")]
public class WeaponSkinData : ScriptableObject
{
    /// <summary>
    /// Renaming skinName changes the skin ID built from it, so a saved ID that used the old name no
    /// longer matches.
    /// </summary>
    [Header("Skin Identity")]
    public string skinName;
    public WeaponNames weaponType;
    public SkinRarity rarity;
    public SkinType skinType;
    public Sprite skinIcon; // For UI display
    public bool isDefaultSkin; // Cannot be "inspected" or unlocked
    
    [Header("Visual Assets")]
    public Material[] skinMaterials; // Drag your skin materials here (array for multiple materials/submeshes)
    public GameObject weaponPrefabOverride; // Optional: completely different weapon model
    
    [Header("Special Effects (Optional)")]
    public GameObject muzzleFlashOverride; // Custom muzzle flash for this skin
    public AudioClip[] customSounds; // Override fire sounds, reload sounds, etc.
    public ParticleSystem inspectEffect; // Effect to play when inspecting (rare/legendary)
    public bool hasGlowEffect; // Add glowing parts for rare/legendary skins
    
    [Header("Unlock Requirements")]
    public int requiredWeaponLevel = 1; // When this skin becomes available
    
    [Header("Rarity Settings")]
    public Color rarityColor = Color.white; // For UI and inspect effects
}
