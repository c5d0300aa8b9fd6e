using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    /// <summary>
    /// How a weapon behaves while aiming down sights; read by WeaponADS.
    /// </summary>
    [CreateAssetMenu(fileName = "WeaponADSProfile", menuName = "Weapons/ADS Profile")]
    public class WeaponADSProfile : ScriptableObject
    {
        /// <summary>
        /// Recoil scale while aiming.
        /// </summary>
        public float recoilMultiplier = 0.5f;
        /// <summary>
        /// Look sensitivity scale while aiming.
        /// </summary>
        public float sensitivityMultiplier = 0.6f;
        /// <summary>
        /// Weapon sway scale while aiming.
        /// </summary>
        public float swayMultiplier = 0.3f;
        /// <summary>
        /// How fast the weapon moves between hip and aim, per second.
        /// </summary>
        public float adsSpeed = 10f;
        /// <summary>
        /// Local offset of the weapon while aiming.
        /// </summary>
        public Vector3 adsPosition = Vector3.zero;
        /// <summary>
        /// Local euler angles of the weapon while aiming.
        /// </summary>
        public Vector3 adsRotation = Vector3.zero;
        /// <summary>
        /// True to hide the arms while aiming.
        /// </summary>
        public bool hideArmsWhileAiming = false;
    }
}
