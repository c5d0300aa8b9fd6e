/*
 * Moves a first-person weapon between a hip pose and an aim-down-sights pose, and reports
 * multipliers that depend on aiming. Start attaches the object to the right-hand bone. Every
 * Update rescans the child WeaponData components so that the first active one supplies the ADS
 * profile. LateUpdate eases the local pose toward that profile's offset while aiming, or toward
 * the zero hip offset otherwise. SetAiming, ResetToHip and ForceReset change the shared aiming
 * flag, Looking and the arm renderers.
 */
using UnityEngine;
using FirstGearGames.FPSLand.Characters.Motors;

namespace FirstGearGames.FPSLand.Weapons
{
    public class WeaponADS : MonoBehaviour
    {
        /// <summary>
        /// Start parents the weapon here with a zero local pose, so every offset below is measured
        /// in this bone's space.
        /// </summary>
        [Header("References")]
        [SerializeField] private Transform _rightHandBone;
        [SerializeField] private Renderer[] _armRenderers;

        private WeaponADSProfile _adsProfile;
        private WeaponData _currentWeaponData;
        private WeaponData _lastActiveWeapon;
        private Looking _looking;
        
        /// <summary>
        /// Both values stay zero, so the hip pose is the origin of the hand bone itself.
        /// </summary>
        private Vector3 _hipPosition = Vector3.zero;
        private Vector3 _hipRotation = Vector3.zero;
        /// <summary>
        /// LateUpdate writes these eased values to the transform each frame; they carry over
        /// between frames, which is what makes the blend gradual.
        /// </summary>
        private Vector3 _currentOffsetPos = Vector3.zero;
        private Vector3 _currentOffsetRot = Vector3.zero;
        
        private bool _isAiming = false;
        private bool _wasAiming = false;

        public bool IsAiming => _isAiming;

        /// <summary>
        /// Each multiplier is the profile's value only while aiming with a profile present;
        /// otherwise it is 1, so callers can always multiply by it.
        /// </summary>
        public float ADSRecoilMultiplier
        {
            get
            {
                if (_adsProfile != null && _isAiming)
                    return _adsProfile.recoilMultiplier;
                return 1f;
            }
        }

        public float ADSSensitivityMultiplier
        {
            get
            {
                if (_adsProfile != null && _isAiming)
                    return _adsProfile.sensitivityMultiplier;
                return 1f;
            }
        }

        public float ADSSwayMultiplier
        {
            get
            {
                if (_adsProfile != null && _isAiming)
                    return _adsProfile.swayMultiplier;
                return 1f;
            }
        }

        private void Start()
        {
            // SetParent with false keeps the local values, and the next two lines zero them to
            // seat the weapon on the bone.
            if (_rightHandBone != null)
            {
                transform.SetParent(_rightHandBone, false);
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
            }
            else
            {
                Debug.LogError("WeaponADS: RightHandBone not assigned!");
            }

            _hipPosition = Vector3.zero;
            _hipRotation = Vector3.zero;

            // This runs after reparenting, so the search walks up from the hand bone rather than
            // from the original parent.
            _looking = GetComponentInParent<Looking>();
            if (_looking != null)
            {
                Debug.Log("[WeaponADS] Found Looking component");
            }
            else
            {
                Debug.LogWarning("[WeaponADS] Looking component not found!");
            }

            UpdateActiveWeaponProfile();
        }

        private void Update()
        {
            UpdateActiveWeaponProfile();
        }

        private void LateUpdate()
        {
            // With no active weapon, or a weapon without a profile, the transform stays where it
            // is.
            if (_adsProfile == null)
                return;

            Vector3 targetOffsetPos = _isAiming ? _adsProfile.adsPosition : _hipPosition;
            Vector3 targetOffsetRot = _isAiming ? _adsProfile.adsRotation : _hipRotation;

            // Lerp clamps its factor to 0..1, so each frame closes a fixed share of the remaining
            // gap; with adsSpeed 10 at 60 fps that share is about 0.17, and a product of 1 or more
            // snaps straight to the target.
            _currentOffsetPos = Vector3.Lerp(
                _currentOffsetPos, 
                targetOffsetPos, 
                _adsProfile.adsSpeed * Time.deltaTime
            );
            
            // The Euler angles are blended as three plain numbers, not as a rotation.
            _currentOffsetRot = Vector3.Lerp(
                _currentOffsetRot, 
                targetOffsetRot, 
                _adsProfile.adsSpeed * Time.deltaTime
            );

            transform.localPosition = _currentOffsetPos;
            transform.localEulerAngles = _currentOffsetRot;

            if (_isAiming != _wasAiming)
            {
                Debug.Log($"[ADS] Aiming changed to: {_isAiming}, RecoilMultiplier={ADSRecoilMultiplier}, SensitivityMultiplier={ADSSensitivityMultiplier}");
                _wasAiming = _isAiming;
            }
        }

        public void SetAiming(bool aiming)
        {
            // Repeated calls with the same value return here, so Looking and the arms change only
            // on an actual change.
            if (_isAiming == aiming)
                return;

            _isAiming = aiming;

            if (_looking != null)
            {
                _looking.SetAiming(aiming);
                Debug.Log($"[WeaponADS] Notified Looking component - IsAiming: {aiming}");
            }

            // Arms hide only for a profile that hides them, but always show again on release,
            // whichever weapon's profile is current by then.
            if ((!aiming || (_adsProfile != null && _adsProfile.hideArmsWhileAiming)) && _armRenderers != null)
            {
                foreach (Renderer renderer in _armRenderers)
                {
                    if (renderer != null)
                        renderer.enabled = !aiming;
                }
            }
        }

        /// <summary>
        /// Snaps instead of easing, and tells Looking and the arms to leave aim mode even when
        /// aiming was already off.
        /// </summary>
        public void ResetToHip()
        {
            _isAiming = false;
            _wasAiming = false;
            _currentOffsetPos = _hipPosition;
            _currentOffsetRot = _hipRotation;
            transform.localPosition = _hipPosition;
            transform.localEulerAngles = _hipRotation;

            if (_looking != null)
            {
                _looking.SetAiming(false);
            }

            if (_armRenderers != null)
            {
                foreach (Renderer renderer in _armRenderers)
                {
                    if (renderer != null)
                        renderer.enabled = true;
                }
            }
        }

        public void ForceReset()
        {
            Debug.Log("[WeaponADS] ForceReset - Clearing all references");
            // Back to hip first, so hidden arms show and Looking stops aiming.
            ResetToHip();
            // Clearing the cached weapon makes the lookup below treat even the same active weapon
            // as a switch, so its profile is read again.
            _lastActiveWeapon = null;
            _currentWeaponData = null;
            _adsProfile = null;
            _isAiming = false;
            _wasAiming = false;
            _currentOffsetPos = _hipPosition;
            _currentOffsetRot = _hipRotation;
            transform.localPosition = _hipPosition;
            transform.localEulerAngles = _hipRotation;
            UpdateActiveWeaponProfile();
            Debug.Log($"[WeaponADS] ForceReset complete - Profile: {(_adsProfile != null ? _adsProfile.name : "NULL")}");
        }

        /// <summary>
        /// Reacts only when a different weapon has become active; a new profile on the same
        /// WeaponData is read only through ForceReset.
        /// </summary>
        public void RefreshProfile()
        {
            UpdateActiveWeaponProfile();
        }

        private void UpdateActiveWeaponProfile()
        {
            // Passing true also returns inactive children, which the loop then skips; the first
            // child that is active in the hierarchy wins.
            WeaponData[] weaponDataArray = GetComponentsInChildren<WeaponData>(true);
            
            Debug.Log($"[WeaponADS] UpdateActiveWeaponProfile - Found {weaponDataArray.Length} WeaponData components");
            
            foreach (WeaponData weaponData in weaponDataArray)
            {
                Debug.Log($"[WeaponADS] Checking {weaponData.name} - Active: {weaponData.gameObject.activeInHierarchy}");
                
                if (weaponData.gameObject.activeInHierarchy)
                {
                    if (_lastActiveWeapon == weaponData)
                    {
                        Debug.Log($"[WeaponADS] No change - still {weaponData.name}");
                        return;
                    }
                    
                    _lastActiveWeapon = weaponData;
                    _currentWeaponData = weaponData;
                    // A null profile is still stored, which stops the LateUpdate blending and
                    // returns every multiplier to 1.
                    _adsProfile = weaponData.adsProfile;
                    
                    if (_adsProfile != null)
                    {
                        Debug.Log($"[WeaponADS] ✓ Switched to weapon: {weaponData.name}, Profile: {_adsProfile.name}");
                        Debug.Log($"[WeaponADS] ✓ RecoilMult: {_adsProfile.recoilMultiplier}, SensMult: {_adsProfile.sensitivityMultiplier}");
                    }
                    else
                    {
                        Debug.LogWarning($"[WeaponADS] ✗ Weapon {weaponData.name} has NO ADS PROFILE!");
                    }
                    
                    return;
                }
            }
            
            Debug.LogError("[WeaponADS] ✗ NO ACTIVE WEAPON FOUND - Setting profile to null");
            // Reached when every child is inactive or there are none; all three caches are
            // cleared, so the next active weapon counts as new.
            _adsProfile = null;
            _currentWeaponData = null;
            _lastActiveWeapon = null;
        }
    }
}
