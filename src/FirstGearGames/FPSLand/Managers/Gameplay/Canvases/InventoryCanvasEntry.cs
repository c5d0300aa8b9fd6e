using FirstGearGames.FPSLand.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FirstGearGames.FPSLand.Managers.Gameplay.Canvases
{
    /// <summary>
    /// One slot per weapon category. It shows the held weapon's short name, or the category name
    /// when no weapon is set, and tints its background to mark the selected slot.
    /// </summary>
    public class InventoryCanvasEntry : MonoBehaviour
    {

        #region Serialized.
        /// <summary>
        /// Weapon category for this inventory entry.
        /// </summary>
        [Tooltip("Weapon category for this inventory entry.")]
        [SerializeField]
        private WeaponCategory _weaponCategory;
        /// <summary>
        /// Image to color for selected indicator.
        /// </summary>
        [Tooltip("Image to color for selected indicator.")]
        [SerializeField]
        private Image _backgroundImage;
        /// <summary>
        /// Optional text to show weapon name when active.
        /// </summary>
        [Tooltip("Optional text to show current weapon name")]
        [SerializeField]
        private TextMeshProUGUI _weaponNameText;
        #endregion

        #region Private.
        /// <summary>
        /// Color for background when selected.
        /// </summary>
        private readonly Color _selectedColor = new Color(1f, 1f, 1f, 0.3f);
        /// <summary>
        /// Color for background when deselected.
        /// </summary>
        private readonly Color _deselectedColor = new Color(0f, 0f, 0f, 0.2f);
        /// <summary>
        /// Current weapon name being displayed.
        /// </summary>
        private WeaponNames _currentWeapon;
        #endregion

        #region Properties.
        /// <summary>
        /// Gets the weapon category for this entry.
        /// </summary>
        public WeaponCategory WeaponCategory => _weaponCategory;
        #endregion

        /// <summary>
        /// Sets selection status.
        /// </summary>
        public void SetSelected(bool selected)
        {
            // Only the background tint changes. Selected is a light translucent white and
            // deselected a fainter black, so the slot's text stays readable either way.
            _backgroundImage.color = selected ? _selectedColor : _deselectedColor;
        }

        /// <summary>
        /// Sets whether or not this inventory entry has a weapon.
        /// </summary>
        public void SetHasWeapon(bool hasWeapon)
        {
            // An empty slot is hidden by deactivating its whole GameObject rather than clearing
            // its text, so it disappears from the layout entirely.
            this.gameObject.SetActive(hasWeapon);
        }

        /// <summary>
        /// Sets the current weapon name.
        /// </summary>
        /// <param name="weaponName">Current weapon name in the slot.</param>
        public void SetCurrentWeapon(WeaponNames weaponName)
        {
            // The weapon is stored even when no name text is assigned, because that text is
            // optional.
            _currentWeapon = weaponName;
            if (_weaponNameText != null)
            {
                // Unset shows the category name, so a slot with no specific weapon still gets a
                // label, e.g. "Pistol".
                if (weaponName == WeaponNames.Unset)
                {
                    _weaponNameText.text = _weaponCategory.ToString();
                }
                else
                {
                    _weaponNameText.text = GetShortWeaponName(weaponName);
                }
            }
        }

        /// <summary>
        /// Returns a short weapon name for display purposes.
        /// </summary>
        /// <param name="weapon">Weapon to get short name for.</param>
        /// <returns>Shortened weapon name.</returns>
        private string GetShortWeaponName(WeaponNames weapon)
        {
            // Abbreviations keep labels short for the slot. Any value not listed falls back to its
            // enum name, so newly added weapons still display.
            switch (weapon)
            {
                case WeaponNames.M4A1:
                    return "M4A1";
                case WeaponNames.M5A1:
                    return "M5A1";
                case WeaponNames.AK47:
                    return "AK47";
                case WeaponNames.Glock:
                    return "Glock";
                case WeaponNames.Glock19:
                    return "G19";
                case WeaponNames.DesertEagle:
                    return "Deagle";
                case WeaponNames.UZI:
                    return "UZI";
                case WeaponNames.Intervention:
                    return "Sniper";
                case WeaponNames.Knife:
                    return "Knife";
                case WeaponNames.FragGrenade:
                    return "Gren";
                default:
                    return weapon.ToString();
            }
        }
    }


}
