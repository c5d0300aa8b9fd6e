using System;

namespace FirstGearGames.FPSLand.Weapons
{
    /// <summary>
    /// The weapons a player chose to spawn with, one for each category.
    /// </summary>
    [Serializable]
    public class PlayerLoadout
    {
        /// <summary>
        /// Primary weapon.
        /// </summary>
        public WeaponNames primaryWeapon = WeaponNames.M5A1;
        /// <summary>
        /// Secondary weapon.
        /// </summary>
        public WeaponNames secondaryWeapon = WeaponNames.Glock19;
        /// <summary>
        /// Melee weapon.
        /// </summary>
        public WeaponNames meleeWeapon = WeaponNames.Knife;

        public PlayerLoadout() { }

        public PlayerLoadout(WeaponNames primary, WeaponNames secondary, WeaponNames melee)
        {
            primaryWeapon = primary;
            secondaryWeapon = secondary;
            meleeWeapon = melee;
        }

        /// <summary>
        /// The loadout's three weapons combined into one value, as LoadoutManager reads it.
        /// </summary>
        public WeaponNames GetStartingWeapons()
        {
            return (primaryWeapon | secondaryWeapon | meleeWeapon);
        }
    }
}
