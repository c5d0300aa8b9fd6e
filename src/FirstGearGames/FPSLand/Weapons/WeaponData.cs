using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    /// <summary>
    /// Per-model weapon settings; WeaponADS takes the aiming profile of the active one.
    /// </summary>
    public class WeaponData : MonoBehaviour
    {
        /// <summary>
        /// Aiming profile of this weapon.
        /// </summary>
        public WeaponADSProfile adsProfile;
    }
}
