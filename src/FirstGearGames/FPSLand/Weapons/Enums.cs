/*
 * Weapon identifiers, attack kinds and inventory categories. WeaponNames values are explicit and
 * non-contiguous, so the numbers themselves, not the declaration order, identify each weapon.
 */
namespace FirstGearGames.FPSLand.Weapons
{
    public enum WeaponNames
    {
        Unset = 0,
        M4A1 = 1,
        AK47 = 7,
        Glock = 2,
        FragGrenade = 4,
        Knife = 8,
        M5A1 = 6,
        Scythe = 13,
        Glock19 = 9,
        DesertEagle = 10,
        UZI = 11,
        Intervention = 12,
    }
    public enum WeaponTypes
    {
        Raycast,
        Melee,
        Thrown,
    }

    public enum WeaponCategory
    {
        Primary,
        Secondary,
        Melee,
        Grenade,
    }
}
