/*
 * Exposes a serialized exit-point transform of a weapon model to other components.
 */
using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    public class WeaponModel : MonoBehaviour
    {
        [Tooltip("Exit point for this weapon.")]
        [SerializeField] private Transform _exitPoint;
        public Transform ExitPoint => _exitPoint;
    }
}
