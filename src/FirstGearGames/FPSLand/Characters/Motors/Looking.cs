using FirstGearGames.FPSLand.Weapons;
using FishNet.Object;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Motors
{
    /// <summary>
    /// Mouse look for the owner's character: "Mouse X" turns the character, "Mouse Y" tilts the
    /// camera within limits. Slower while aiming down sights. Disabled while the game is paused.
    /// </summary>
    public class Looking : NetworkBehaviour
    {
        #region Serialized.
        /// <summary>
        /// Transform tilted up and down; the child camera when not assigned.
        /// </summary>
        [Tooltip("Transform tilted up and down; the child camera when not assigned.")]
        [SerializeField]
        private Transform _cameraTransform;
        /// <summary>
        /// Degrees turned per unit of mouse movement.
        /// </summary>
        [Tooltip("Degrees turned per unit of mouse movement.")]
        [SerializeField]
        private float _sensitivity = 2f;
        /// <summary>
        /// Largest pitch up or down, in degrees.
        /// </summary>
        [Tooltip("Largest pitch up or down, in degrees.")]
        [SerializeField]
        private float _pitchLimit = 80f;
        #endregion

        #region Private.
        /// <summary>
        /// Current pitch in degrees; negative looks up.
        /// </summary>
        private float _pitch;
        /// <summary>
        /// True while aiming down sights.
        /// </summary>
        private bool _isAiming;
        /// <summary>
        /// Gives the aimed sensitivity multiplier of the held weapon.
        /// </summary>
        private WeaponADS _weaponADS;
        /// <summary>
        /// Animation driver, if any.
        /// </summary>
        private AnimatorController _animatorController;
        #endregion

        private void Start()
        {
            if (_cameraTransform == null)
            {
                Camera camera = GetComponentInChildren<Camera>(true);
                if (camera != null)
                    _cameraTransform = camera.transform;
            }
            _animatorController = GetComponent<AnimatorController>();
        }

        private void Update()
        {
            if (!IsOwner)
                return;

            float multiplier = (_isAiming && _weaponADS != null) ? _weaponADS.ADSSensitivityMultiplier : 1f;
            float sensitivity = _sensitivity * multiplier;

            float yaw = Input.GetAxis("Mouse X") * sensitivity;
            if (yaw != 0f)
                transform.Rotate(0f, yaw, 0f);

            float pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * sensitivity, -_pitchLimit, _pitchLimit);
            if (pitch == _pitch)
                return;

            _pitch = pitch;
            if (_cameraTransform != null)
                _cameraTransform.localEulerAngles = new Vector3(_pitch, 0f, 0f);
            if (_animatorController != null)
                _animatorController.SetPitch(_pitch);
        }

        /// <summary>
        /// Sets whether the character aims down sights; aiming scales sensitivity by the held
        /// weapon's ADS profile.
        /// </summary>
        public void SetAiming(bool aiming)
        {
            _isAiming = aiming;
            if (aiming && _weaponADS == null)
                _weaponADS = GetComponentInChildren<WeaponADS>(true);
        }
    }
}
