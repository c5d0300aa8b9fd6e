using FirstGearGames.FPSLand.Audio;
using FirstGearGames.FPSLand.Audios;
using FirstGearGames.FPSLand.Network;
using FirstGearGames.FPSLand.Weapons;
using GameKit.Utilities.ObjectPooling;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Weapons
{
    /// <summary>
    /// One weapon a character carries: its numbers, clip and reserve ammunition, reload, and the
    /// visible parts of a shot. WeaponHandler decides when it fires.
    /// </summary>
    public class Weapon : MonoBehaviour
    {
        #region Serialized.
        /// <summary>
        /// Name of this weapon.
        /// </summary>
        [Tooltip("Name of this weapon.")]
        [SerializeField]
        private WeaponNames _weaponName = WeaponNames.Unset;
        /// <summary>
        /// How this weapon deals damage.
        /// </summary>
        [Tooltip("How this weapon deals damage.")]
        [SerializeField]
        private WeaponTypes _weaponType = WeaponTypes.Raycast;
        /// <summary>
        /// Inventory slot this weapon fills.
        /// </summary>
        [Tooltip("Inventory slot this weapon fills.")]
        [SerializeField]
        private WeaponCategory _weaponCategory = WeaponCategory.Primary;
        /// <summary>
        /// Damage of one hit before the hitbox multiplier.
        /// </summary>
        [Tooltip("Damage of one hit before the hitbox multiplier.")]
        [SerializeField]
        private int _damage = 20;
        /// <summary>
        /// Seconds between two shots.
        /// </summary>
        [Tooltip("Seconds between two shots.")]
        [SerializeField]
        private float _fireRate = 0.1f;
        /// <summary>
        /// True to keep firing while the trigger is held.
        /// </summary>
        [Tooltip("True to keep firing while the trigger is held.")]
        [SerializeField]
        private bool _automatic = true;
        /// <summary>
        /// How far a shot reaches.
        /// </summary>
        [Tooltip("How far a shot reaches.")]
        [SerializeField]
        private float _range = 100f;
        /// <summary>
        /// Rounds a full clip holds.
        /// </summary>
        [Tooltip("Rounds a full clip holds.")]
        [SerializeField]
        private int _clipSize = 30;
        /// <summary>
        /// Most rounds the reserve holds.
        /// </summary>
        [Tooltip("Most rounds the reserve holds.")]
        [SerializeField]
        private int _reserveSize = 90;
        /// <summary>
        /// Seconds a reload takes.
        /// </summary>
        [Tooltip("Seconds a reload takes.")]
        [SerializeField]
        private float _reloadDuration = 2f;
        /// <summary>
        /// Model seen by the owner.
        /// </summary>
        [Tooltip("Model seen by the owner.")]
        [SerializeField]
        private WeaponModel _firstPersonModel;
        /// <summary>
        /// Model seen by everyone else.
        /// </summary>
        [Tooltip("Model seen by everyone else.")]
        [SerializeField]
        private WeaponModel _thirdPersonModel;
        /// <summary>
        /// Pooled Tracer sent from the exit point to where the shot ends.
        /// </summary>
        [Tooltip("Pooled Tracer sent from the exit point to where the shot ends.")]
        [SerializeField]
        private GameObject _tracerPrefab;
        /// <summary>
        /// Metres a second the tracer travels.
        /// </summary>
        [Tooltip("Metres a second the tracer travels.")]
        [SerializeField]
        private float _tracerSpeed = 300f;
        /// <summary>
        /// Pooled OneShotAudio which plays the fire sound.
        /// </summary>
        [Tooltip("Pooled OneShotAudio which plays the fire sound.")]
        [SerializeField]
        private GameObject _audioPrefab;
        /// <summary>
        /// Sound of one shot.
        /// </summary>
        [Tooltip("Sound of one shot.")]
        [SerializeField]
        private AudioClip _fireClip;
        /// <summary>
        /// Pooled effect placed where a shot lands; it goes away through DestroyAfterDelay.
        /// </summary>
        [Tooltip("Pooled effect placed where a shot lands; it goes away through DestroyAfterDelay.")]
        [SerializeField]
        private GameObject _impactPrefab;
        #endregion

        #region Private.
        /// <summary>
        /// Rounds in the clip.
        /// </summary>
        private int _clipRemaining = 0;
        /// <summary>
        /// Rounds in the reserve.
        /// </summary>
        private int _reserveRemaining = 0;
        /// <summary>
        /// True while this weapon is in the inventory.
        /// </summary>
        private bool _inInventory = false;
        /// <summary>
        /// Time the running reload ends; -1f when not reloading.
        /// </summary>
        private float _reloadEndTime = -1f;
        /// <summary>
        /// Earliest time of the next shot.
        /// </summary>
        private float _nextFireTime = 0f;
        #endregion

        #region Public.
        /// <summary>
        /// Name of this weapon.
        /// </summary>
        public WeaponNames WeaponName => _weaponName;
        /// <summary>
        /// How this weapon deals damage.
        /// </summary>
        public WeaponTypes WeaponType => _weaponType;
        /// <summary>
        /// Inventory slot this weapon fills.
        /// </summary>
        public WeaponCategory WeaponCategory => _weaponCategory;
        /// <summary>
        /// Damage of one hit before the hitbox multiplier.
        /// </summary>
        public int Damage => _damage;
        /// <summary>
        /// Seconds between two shots.
        /// </summary>
        public float FireRate => _fireRate;
        /// <summary>
        /// True to keep firing while the trigger is held.
        /// </summary>
        public bool Automatic => _automatic;
        /// <summary>
        /// How far a shot reaches.
        /// </summary>
        public float Range => _range;
        /// <summary>
        /// True while this weapon is in the inventory.
        /// </summary>
        public bool InInventory => _inInventory;
        /// <summary>
        /// True while a reload runs.
        /// </summary>
        public bool IsReloading
        {
            get
            {
                UpdateReload();
                return (_reloadEndTime != -1f);
            }
        }
        /// <summary>
        /// True when the weapon uses no ammunition (melee).
        /// </summary>
        public bool UsesAmmunition => (_weaponType != WeaponTypes.Melee);
        #endregion

        /// <summary>
        /// Puts this weapon into the inventory with a full clip. Returns false if it was there.
        /// </summary>
        public bool AddToInventory()
        {
            if (_inInventory)
                return false;
            _inInventory = true;
            _clipRemaining = _clipSize;
            return true;
        }

        /// <summary>
        /// Takes this weapon out of the inventory, emptying its clip and reserve.
        /// </summary>
        public void RemoveFromInventory()
        {
            _inInventory = false;
            _clipRemaining = 0;
            _reserveRemaining = 0;
            _reloadEndTime = -1f;
        }

        /// <summary>
        /// Adds rounds to the reserve up to its size. Returns how many were added.
        /// </summary>
        public int AddToReserve(int quantity)
        {
            int added = Mathf.Clamp(quantity, 0, _reserveSize - _reserveRemaining);
            _reserveRemaining += added;
            return added;
        }

        /// <summary>
        /// Fills clip and reserve, ending any reload.
        /// </summary>
        public void RefillAmmunition()
        {
            _reloadEndTime = -1f;
            _clipRemaining = _clipSize;
            _reserveRemaining = _reserveSize;
        }

        /// <summary>
        /// Most rounds the reserve holds.
        /// </summary>
        public int ReturnReserveSize() => _reserveSize;

        /// <summary>
        /// Rounds in the clip.
        /// </summary>
        public int ReturnClipRemaining()
        {
            UpdateReload();
            return _clipRemaining;
        }

        /// <summary>
        /// Rounds a full clip holds.
        /// </summary>
        public int ReturnClipSize() => _clipSize;

        /// <summary>
        /// Rounds in the reserve.
        /// </summary>
        public int ReturnReserveAmmunitionRemaining()
        {
            UpdateReload();
            return _reserveRemaining;
        }

        /// <summary>
        /// True when the clip has no rounds; never for a weapon without ammunition.
        /// </summary>
        public bool IsClipEmpty() => (UsesAmmunition && ReturnClipRemaining() <= 0);

        /// <summary>
        /// Seconds a reload takes, or -1f when this weapon does not reload.
        /// </summary>
        public float ReturnReloadDuration() => (UsesAmmunition && _reloadDuration >= 0f) ? _reloadDuration : -1f;

        /// <summary>
        /// Starts a reload which moves rounds from reserve to clip, after the reload duration or
        /// at once when instant. Ammunition changes only for the Owner or Server role; other
        /// roles only see it. Returns true if a reload started.
        /// </summary>
        public bool Reload(NetworkRoles roles, bool instant)
        {
            if ((roles & (NetworkRoles.Owner | NetworkRoles.Server)) == 0)
                return false;
            if (!_inInventory || IsReloading || ReturnReloadDuration() == -1f)
                return false;
            if (_clipRemaining >= _clipSize || _reserveRemaining <= 0)
                return false;

            if (instant)
                FinishReload();
            else
                _reloadEndTime = Time.time + _reloadDuration;
            return true;
        }

        /// <summary>
        /// True when a shot may be fired now.
        /// </summary>
        public bool CanFire()
        {
            return (_inInventory && !IsReloading && !IsClipEmpty() && Time.time >= _nextFireTime);
        }

        /// <summary>
        /// Uses one round and starts the wait until the next shot.
        /// </summary>
        public void ConsumeRound()
        {
            if (UsesAmmunition)
                _clipRemaining = Mathf.Max(0, _clipRemaining - 1);
            _nextFireTime = Time.time + _fireRate;
        }

        /// <summary>
        /// Shows or hides this weapon and its models; a hidden weapon stops reloading.
        /// </summary>
        public void SetEquipped(bool equipped)
        {
            // A reload whose time has passed is applied first; it only lands when read.
            if (!equipped)
            {
                UpdateReload();
                _reloadEndTime = -1f;
            }
            gameObject.SetActive(equipped);
            if (_firstPersonModel != null)
                _firstPersonModel.gameObject.SetActive(equipped);
            if (_thirdPersonModel != null)
                _thirdPersonModel.gameObject.SetActive(equipped);
        }

        /// <summary>
        /// Model seen by the owner.
        /// </summary>
        public WeaponModel GetFirstPersonModel() => _firstPersonModel;

        /// <summary>
        /// Model seen by everyone else.
        /// </summary>
        public WeaponModel GetThirdPersonModel() => _thirdPersonModel;

        /// <summary>
        /// Plays the visible and audible parts of a shot which ends at endPoint.
        /// </summary>
        /// <param name="firstPerson">True on the shooter's own screen.</param>
        public void PlayShotEffects(Vector3 endPoint, bool firstPerson)
        {
            Vector3 exitPoint = ReturnExitPoint(firstPerson);
            Vector3 direction = (endPoint - exitPoint);
            if (_tracerPrefab != null && direction.sqrMagnitude > 0.01f)
            {
                direction = direction.normalized;
                GameObject tracerObject = ObjectPool.Retrieve(_tracerPrefab, exitPoint, Quaternion.LookRotation(direction));
                Tracer tracer = tracerObject.GetComponent<Tracer>();
                if (tracer != null)
                    tracer.Initialize(direction, _tracerSpeed);
            }
            if (_impactPrefab != null)
            {
                GameObject impact = ObjectPool.Retrieve(_impactPrefab, endPoint, Quaternion.identity);
                // A tracer stops at what it hits, an impact would stay forever without this.
                if (impact.GetComponent<DestroyAfterDelay>() == null)
                    impact.AddComponent<DestroyAfterDelay>();
            }
            if (_audioPrefab != null && _fireClip != null && SimpleAudioLimiter.ShouldPlayGunshot(firstPerson))
            {
                GameObject audioObject = ObjectPool.Retrieve(_audioPrefab, exitPoint, Quaternion.identity);
                AudioSource source = audioObject.GetComponent<AudioSource>();
                // Pooled sources keep a lowered volume; start each shot from full volume.
                if (source != null)
                    source.volume = 1f;
                if (!firstPerson)
                    SimpleAudioLimiter.ApplyDistanceVolume(audioObject, exitPoint);
                OneShotAudio oneShot = audioObject.GetComponent<OneShotAudio>();
                if (oneShot != null)
                    oneShot.Play(_fireClip);
            }
        }

        /// <summary>
        /// Position shots leave the weapon from.
        /// </summary>
        private Vector3 ReturnExitPoint(bool firstPerson)
        {
            WeaponModel model = (firstPerson) ? _firstPersonModel : _thirdPersonModel;
            if (model == null || model.ExitPoint == null)
                model = (firstPerson) ? _thirdPersonModel : _firstPersonModel;
            if (model != null && model.ExitPoint != null)
                return model.ExitPoint.position;
            return transform.position;
        }

        /// <summary>
        /// Ends the running reload once its time has passed.
        /// </summary>
        private void UpdateReload()
        {
            if (_reloadEndTime != -1f && Time.time >= _reloadEndTime)
                FinishReload();
        }

        /// <summary>
        /// Moves rounds from reserve to clip.
        /// </summary>
        private void FinishReload()
        {
            _reloadEndTime = -1f;
            int moved = Mathf.Min(_clipSize - _clipRemaining, _reserveRemaining);
            _clipRemaining += moved;
            _reserveRemaining -= moved;
            Debug.Log($"[Weapon] {_weaponName} reloaded: {_clipRemaining}/{_clipSize}, reserve {_reserveRemaining}");
        }
    }
}
