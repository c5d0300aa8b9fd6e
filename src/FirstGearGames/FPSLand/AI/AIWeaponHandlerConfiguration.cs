using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Weapons;
using UnityEngine;

namespace FirstGearGames.FPSLand.AI
{
    /// <summary>
    /// Readies a bot's WeaponHandler: no player input, its guns in the inventory with full
    /// ammunition, and one of them held. SimpleAIShooter then fires through TriggerPull.
    /// </summary>
    public class AIWeaponHandlerConfiguration : MonoBehaviour
    {
        #region Private.
        /// <summary>
        /// WeaponHandler on this bot.
        /// </summary>
        private WeaponHandler _weaponHandler;
        /// <summary>
        /// True once ConfigureForAI has run.
        /// </summary>
        private bool _configured = false;
        #endregion

        /// <summary>
        /// Gives the bot every raycast weapon it has (every weapon if none is raycast) with a full
        /// reserve, stops the handler reading input and equips the first weapon.
        /// </summary>
        public void ConfigureForAI()
        {
            _weaponHandler = GetComponent<WeaponHandler>();
            if (_weaponHandler == null)
            {
                Debug.LogError($"[AIWeaponHandlerConfiguration] No WeaponHandler on {name}.");
                return;
            }
            _weaponHandler.ReadsInput = false;
            _weaponHandler.enabled = true;

            bool anyRaycast = System.Array.Exists(_weaponHandler.Weapons, w => w.WeaponType == WeaponTypes.Raycast);
            foreach (Weapon weapon in _weaponHandler.Weapons)
            {
                if (anyRaycast && weapon.WeaponType != WeaponTypes.Raycast)
                    continue;
                _weaponHandler.AddToWeaponReserve(new WeaponReserveData(weapon.WeaponName, weapon.ReturnReserveSize(), true));
            }
            _configured = true;
            ForceEquipFirstWeapon();
            Debug.Log($"[AIWeaponHandlerConfiguration] {name} configured with {_weaponHandler.Weapons.Length} weapon(s), holding {(_weaponHandler.Weapon != null ? _weaponHandler.Weapon.WeaponName.ToString() : "nothing")}.");
        }

        /// <summary>
        /// Refills the bot's ammunition after a respawn.
        /// </summary>
        public void OnAIRespawned()
        {
            if (!_configured)
            {
                ConfigureForAI();
                return;
            }
            if (_weaponHandler != null)
                _weaponHandler.RefillAmmunition();
        }

        /// <summary>
        /// Holds the first weapon of the inventory.
        /// </summary>
        public void ForceEquipFirstWeapon()
        {
            if (_weaponHandler == null)
                _weaponHandler = GetComponent<WeaponHandler>();
            if (_weaponHandler != null)
                _weaponHandler.EquipFirstWeapon();
        }
    }
}
