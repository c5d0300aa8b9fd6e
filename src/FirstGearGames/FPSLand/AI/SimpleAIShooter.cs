using System.Reflection;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Network;
using FirstGearGames.Managers.Global;
using FishNet.Object;
using UnityEngine;
using FirstGearGames.FPSLand.Weapons;
using UnityEngine.AI;

namespace FirstGearGames.FPSLand.AI
{
    /// <summary>
    /// Server-side shooting for a computer-controlled player. Callers drive it through TryShoot
    /// each frame, and this class decides cooldown, range, line of sight, aim spread and burst
    /// pacing.
    /// </summary>
    public class SimpleAIShooter : NetworkBehaviour
    {
        [Header("Debug")]
        [SerializeField] private bool _debugMode = false;

        #region Serialized Fields
        [Header("AI Shooting Settings")]
        [SerializeField] private float _aimAccuracy = 0.5f; // Base accuracy 0-1
        [SerializeField] private float _reactionTime = 0.8f; // Seconds before first shot
        [SerializeField] private float _burstFireDelay = 0.25f; // Directly configurable burst delay
        [SerializeField] private int _burstSize = 3; // Shots per burst
        [SerializeField] private float _maxRange = 35f; // Maximum shooting range
        [Header("Reload Settings")]
        [SerializeField] private bool _autoReload = true;
        [SerializeField] private float _reloadDelayMin = 0.2f; // Minimum delay before reloading
        [SerializeField] private float _reloadDelayMax = 0.8f; // Maximum delay before reloading
        [Header("Accuracy Modifiers")]
        [SerializeField] private float _movingAccuracyPenalty = 0.2f; // Penalty when moving while shooting
        [SerializeField] private float _distanceAccuracyFalloff = 0.015f; // Steeper falloff per meter
        [SerializeField] private float _burstAccuracyDegradation = 0.1f; // Accuracy loss per shot in burst
        [Header("Aggression Settings")]
        [SerializeField] private float _aggressionMultiplier = 1f; // Overall aggression modifier
        [SerializeField] private bool _allowSuppressiveFire = true; // Can shoot without clear LOS
        [SerializeField] private float _suppressiveFireChance = 0.3f; // Chance to suppress instead of nothing

        #endregion

        #region Private Fields
        private WeaponHandler _weaponHandler;
        private Transform _cameraTransform;
        private float _nextShotTime = 0f;
        private int _burstCount = 0;
        private bool _isBursting = false;
        private Transform _lastTarget;

        // Reload tracking
        private bool _isReloading = false;
        private float _reloadCompleteTime = 0f;

        // Burst tracking
        private float _currentBurstAccuracy;

        // Performance optimization
        private float _lastWeaponCheck = 0f;
        private bool _weaponReady = false;
        private const float WEAPON_CHECK_INTERVAL = 0.5f; // Check weapon readiness every 0.5s

        // Difficulty adjustment tracking
        private float _lastSuccessfulShotTime;
        private int _missedShotsInRow = 0;
        private const int MAX_MISSED_SHOTS_BEFORE_BOOST = 3;
        #endregion

        #region Public API
        /// <summary>
        /// Configure AI shooting parameters at runtime
        /// </summary>
        public void SetAccuracy(float accuracy)
        {
            // Accuracy is kept in 0..1 because the spread formula computes (1 - accuracy).
            _aimAccuracy = Mathf.Clamp01(accuracy);
            if (_debugMode) Debug.Log($"[AI Shooter] {name} accuracy set to {_aimAccuracy:F2}");
        }

        public void SetReactionTime(float reactionTime)
        {
            // The 0.1 s floor keeps a pause after each burst (0.1 * 0.85 = 0.085 s at minimum).
            _reactionTime = Mathf.Max(0.1f, reactionTime);
            if (_debugMode) Debug.Log($"[AI Shooter] {name} reaction time set to {_reactionTime:F2}s");
        }

        public void SetBurstSettings(int burstSize, float burstDelay)
        {
            // At least one shot per burst and 0.05 s between shots, so shots cannot all land in
            // the same frame.
            _burstSize = Mathf.Max(1, burstSize);
            _burstFireDelay = Mathf.Max(0.05f, burstDelay);
            if (_debugMode) Debug.Log($"[AI Shooter] {name} burst: {_burstSize} shots, {_burstFireDelay:F2}s delay");
        }

        public void SetAggressionMultiplier(float multiplier)
        {
            // This multiplier scales both accuracy and suppression chance. At 2x, a 0.5 base
            // accuracy becomes 1.0 before penalties.
            _aggressionMultiplier = Mathf.Clamp(multiplier, 0.5f, 2f);
            if (_debugMode) Debug.Log($"[AI Shooter] {name} aggression set to {_aggressionMultiplier:F2}x");
        }
        #endregion

        #region Initialization
        public override void Awake()
        {
            // OnAwake runs between FishNet's early and late network initialization steps.
            NetworkInitialize___Early();
            OnAwake();
            NetworkInitialize__Late();
        }

        private void OnAwake()
        {
            // The WeaponHandler must be on the same GameObject. If it is missing, TryShoot always
            // returns false.
            _weaponHandler = GetComponent<WeaponHandler>();
            if (_weaponHandler == null)
            {
                Debug.LogError($"[AI Shooter] No WeaponHandler found on {name}! AI shooting will not work.");
            }

            // Initialize burst accuracy
            _currentBurstAccuracy = _aimAccuracy;
        }

        private void Start()
        {
            // The camera is found in Start, after Awake has cached _weaponHandler, so a created
            // fake camera can be handed to the handler.
            FindCameraTransform();


            // Register with difficulty manager if it exists
            AIBotExtensions.RegisterWithDifficultyManager(this);
        }

        private void OnDestroy()
        {
            // Unregister from difficulty manager
            if (AIDifficultyManager.Instance != null)
            {
                AIDifficultyManager.Instance.UnregisterShooter(this);
            }
        }
        #endregion

        #region Update Loop
        private void Update()
        {
            // Shooting state is only advanced on the server. Clients never clear _isReloading or
            // refresh _weaponReady.
            if (!IsServer)
                return;

            // Handle reload completion
            if (_isReloading && Time.time >= _reloadCompleteTime)
            {
                _isReloading = false;
                if (_debugMode) Debug.Log($"[AI Shooter] {name} finished reloading");
            }

            // Periodic weapon readiness check (instead of checking every frame)
            if (Time.time >= _lastWeaponCheck + WEAPON_CHECK_INTERVAL)
            {
                _lastWeaponCheck = Time.time;
                _weaponReady = CanShootBasic();
            }
        }
        #endregion

        #region Shooting Logic
        /// <summary>
        /// Returns true only when the trigger was pulled this call. Every early return leaves burst
        /// and miss state untouched, except the not-ready path, which may start a reload.
        /// </summary>
        public bool TryShoot(Transform target)
        {
            if (!IsServer)
                return false;

            if (_weaponHandler == null || target == null)
                return false;

            // Check if reloading
            if (_isReloading)
            {
                if (_debugMode && UnityEngine.Random.value < 0.1f)
                    Debug.Log($"[AI Shooter] {name} is reloading, cannot shoot");
                return false;
            }

            // Cooldown check (from burst delay or shot delay)
            if (Time.time < _nextShotTime)
            {
                if (_debugMode && UnityEngine.Random.value < 0.05f)
                    Debug.Log($"[AI Shooter] {name} on cooldown for {TimeUntilNextShot:F2}s");
                return false;
            }

            // Don't target self
            if (target == transform || target.root == transform.root)
            {
                if (_debugMode)
                    Debug.LogWarning($"[AI Shooter] {name} prevented self-targeting!");
                return false;
            }

            _lastTarget = target;

            // Check if weapon is actually ready
            if (!_weaponReady)
            {
                // Only attempt reload if not already reloading
                if (_autoReload && NeedsReload())
                {
                    TryReload();
                }
                return false;
            }

            float distance = Vector3.Distance(transform.position, target.position);

            // Range check
            if (distance > _maxRange)
            {
                if (_debugMode && UnityEngine.Random.value < 0.05f)
                    Debug.Log($"[AI Shooter] {name} target too far: {distance:F1}m > {_maxRange}m");
                return false;
            }

            // Enhanced line of sight check with suppressive fire
            bool hasLineOfSight = HasLineOfSight(target);

            // Suppressive fire logic
            if (!hasLineOfSight && _allowSuppressiveFire)
            {
                // Higher chance to suppress if we've been missing
                float suppressionChance = _suppressiveFireChance * _aggressionMultiplier;
                if (_missedShotsInRow >= MAX_MISSED_SHOTS_BEFORE_BOOST)
                {
                    suppressionChance += 0.2f; // AI gets desperate
                }

                if (UnityEngine.Random.value < suppressionChance)
                {
                    // A successful roll overrides the line-of-sight result, so the shot goes ahead
                    // through cover.
                    hasLineOfSight = true; // Engage without clear LOS
                    if (_debugMode)
                        Debug.Log($"[AI Shooter] {name} engaging in suppressive fire!");
                }
            }

            if (!hasLineOfSight)
            {
                if (_debugMode && UnityEngine.Random.value < 0.05f)
                    Debug.Log($"[AI Shooter] {name} no clear shot");
                return false;
            }

            // Aim at target
            AimAtTarget(target, distance);

            // Fire!
            bool didFire = FireWeapon();

            if (didFire)
            {
                HandleSuccessfulShot(target, distance);
                HandleBurstFire();
                return true;
            }
            else
            {
                HandleFailedShot();
                return false;
            }
        }

        private void AimAtTarget(Transform target, float distance)
        {
            if (_cameraTransform == null || target == null)
                return;

            // Calculate target position (aim at center mass)
            Vector3 targetPos = target.position + Vector3.up * 1.5f;

            // Calculate accuracy spread
            float effectiveAccuracy = CalculateEffectiveAccuracy(distance);

            // Boost accuracy if we haven't hit in a while (desperation mode)
            if (Time.time - _lastSuccessfulShotTime > 5f)
            {
                effectiveAccuracy = Mathf.Min(effectiveAccuracy * 1.2f, 1f); // 20% accuracy boost, at most perfect aim
            }

            // Convert accuracy to spread angle
            float spreadAngle = (1f - effectiveAccuracy) * 2.2f;

            // Add random spread (reduced Y spread for more predictable vertical aiming)
            Vector3 spread = UnityEngine.Random.insideUnitSphere * spreadAngle;
            spread.y *= 0.3f; // Less vertical spread

            Vector3 finalTargetPos = targetPos + spread;

            // Rotate camera to face target
            Vector3 direction = (finalTargetPos - _cameraTransform.position).normalized;
            _cameraTransform.rotation = Quaternion.LookRotation(direction);

            // Also rotate body to face target horizontally
            Vector3 bodyDirection = (target.position - transform.position).normalized;
            // Flattening keeps the body upright. The 0.1 check skips rotation when the target is
            // almost directly above or below.
            bodyDirection.y = 0;
            if (bodyDirection.magnitude > 0.1f)
            {
                // The body turns only part of the way each frame toward the target, so it lags
                // behind the instantly snapped camera.
                transform.rotation = Quaternion.Slerp(
                    transform.rotation,
                    Quaternion.LookRotation(bodyDirection),
                    Time.deltaTime * 5f // Rotation speed
                );
            }
            if (_debugMode && UnityEngine.Random.value < 0.05f)
            {
                Debug.Log($"[AI Shooter] {name} aiming with {effectiveAccuracy:F2} accuracy at {distance:F1}m");
            }
        }

        /// <summary>
        /// Example: 0.5 base * 1.0 aggression - 20 m * 0.015 = 0.2. If moving, subtract 0.2 to get
        /// 0.0, which is clamped to 0.12. Also stores the result in _currentBurstAccuracy.
        /// </summary>
        private float CalculateEffectiveAccuracy(float distance)
        {
            float accuracy = _aimAccuracy * _aggressionMultiplier;

            // Distance penalty
            accuracy -= distance * _distanceAccuracyFalloff;

            // Moving penalty (is AI moving?)
            UnityEngine.AI.NavMeshAgent agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null)
            {
                float speed = agent.velocity.magnitude;
                // Only NavMeshAgent speed above 1 m/s counts as moving. Bots without an agent
                // never take this penalty.
                if (speed > 1f)
                {
                    accuracy -= _movingAccuracyPenalty;
                }
            }

            // Burst degradation
            if (_isBursting && _burstCount > 1)
            {
                accuracy -= (_burstCount - 1) * _burstAccuracyDegradation;
            }

            // Clamp accuracy
            accuracy = Mathf.Clamp(accuracy, 0.12f, 0.95f);

            _currentBurstAccuracy = accuracy;
            return accuracy;
        }

        /// <summary>
        /// Called whenever the trigger pull did not throw. It resets the miss streak per shot
        /// fired, whether or not anything was hit.
        /// </summary>
        private void HandleSuccessfulShot(Transform target, float distance)
        {
            _lastSuccessfulShotTime = Time.time;
            _missedShotsInRow = 0;

            if (_debugMode)
            {
                Debug.Log($"[AI Shooter] ✅ {name} HIT {target.name} at {distance:F1}m!");
            }
        }

        private void HandleFailedShot()
        {
            _missedShotsInRow++;

            if (_debugMode)
            {
                Debug.LogWarning($"[AI Shooter] ❌ {name} shot failed (misses: {_missedShotsInRow})");
            }
        }

        /// <summary>
        /// Returns true unless the handler throws. Weapon-side refusals that do not throw still
        /// count as fired.
        /// </summary>
        private bool FireWeapon()
        {
            if (_weaponHandler == null)
                return false;

            try
            {
                // Ensure camera transform is set
                if (_cameraTransform != null)
                {
                    _weaponHandler.SetCameraTransform(_cameraTransform);
                }

                // Fire the weapon
                _weaponHandler.TriggerPull();

                if (_debugMode && UnityEngine.Random.value < 0.1f)
                    Debug.Log($"[AI Shooter] {name} fired weapon");

                return true;
            }
            catch (System.Exception e)
            {
                if (_debugMode)
                    Debug.LogWarning($"[AI Shooter] Failed to fire weapon: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// A burst ends on the shot where _burstCount reaches _burstSize. That size check only runs
        /// on shots after the first. Example: size 3 with reaction time 0.8 gives three shots 0.25
        /// s apart, then a 0.68 s pause.
        /// </summary>
        private void HandleBurstFire()
        {
            if (!_isBursting)
            {
                // Starting a burst
                _isBursting = true;
                _burstCount = 1;
                _nextShotTime = Time.time + _burstFireDelay; // Shorter delay between burst shots
                _currentBurstAccuracy = _aimAccuracy;
            }
            else
            {
                // Continuing burst
                _burstCount++;

                if (_burstCount >= _burstSize)
                {
                    // Burst complete, longer reaction time
                    _isBursting = false;
                    _burstCount = 0;
                    _nextShotTime = Time.time + (_reactionTime * 0.85f); // ~85% of reaction time
                    _currentBurstAccuracy = _aimAccuracy;
                }
                else
                {
                    // Still bursting, short delay
                    _nextShotTime = Time.time + _burstFireDelay;
                }
            }
        }
        #endregion

        #region Weapon Checks
        private bool CanShootBasic()
        {
            // Check if weapon handler exists and weapon is enabled
            if (_weaponHandler == null || !_weaponHandler.enabled)
                return false;

            // Check if weapon is valid
            if (!_weaponHandler.WeaponIndexValid())
                return false;

            // Check if weapon has ammo in clip
            if (_weaponHandler.Weapon.IsClipEmpty())
                return false;

            return true;
        }

        private bool NeedsReload()
        {
            if (_weaponHandler == null || !_weaponHandler.WeaponIndexValid())
                return false;

            Weapon weapon = _weaponHandler.Weapon;
            // The float cast avoids integer division, which would give 0 for any partly full clip.
            // Example: 9/30 = 0.3 triggers a reload when reserve ammo is above 0.
            return (float)weapon.ReturnClipRemaining() / weapon.ReturnClipSize() <= 0.3f &&
                   weapon.ReturnReserveAmmunitionRemaining() > 0;
        }

        /// <summary>
        /// Reload the AI's weapon with a random delay for realism
        /// </summary>
        public void TryReload()
        {
            // Don't start reload if already reloading
            if (_isReloading)
                return;

            if (_weaponHandler == null || !_weaponHandler.WeaponIndexValid())
                return;

            Weapon weapon = _weaponHandler.Weapon;

            // Only reload if we actually need to
            if (!NeedsReload())
                return;

            // Check if reload is valid (not infinite ammo type)
            if (weapon.ReturnReloadDuration() == -1f)
                return;

            if (_debugMode) Debug.Log($"[AI Shooter] {name} starting reload");

            _isReloading = true;
            // Example: a 2 s weapon reload plus 0.2..0.8 s gives 2.2..2.8 s before shooting
            // resumes.
            float totalReloadTime = weapon.ReturnReloadDuration() + Random.Range(_reloadDelayMin, _reloadDelayMax);
            _reloadCompleteTime = Time.time + totalReloadTime;

            // Trigger reload on server
            TriggerReload();
        }

        /// <summary>
        /// Actually perform the reload on server
        /// </summary>
        private void TriggerReload()
        {
            if (_weaponHandler == null)
                return;

            // Use reflection to call the private ReloadWeapon method
            System.Reflection.MethodInfo reloadMethod = _weaponHandler.GetType()
                .GetMethod("ReloadWeapon", System.Reflection.BindingFlags.NonPublic |
                                         System.Reflection.BindingFlags.Instance);

            if (reloadMethod != null)
            {
                reloadMethod.Invoke(_weaponHandler, null);
            }
            else
            {
                // Fallback: direct reload on server
                if (_weaponHandler.WeaponIndexValid())
                {
                    // This path reloads on the server only, as a fallback when the method above is
                    // not found.
                    _weaponHandler.Weapon.Reload(NetworkRoles.Server, false);
                }
            }
        }
        #endregion

        #region Line of Sight
        /// <summary>
        /// Check if AI has clear line of sight to target
        /// </summary>
        public bool HasLineOfSight(Transform target)
        {
            if (target == null || _cameraTransform == null)
                return false;

            // Calculate origin and direction
            Vector3 origin = _cameraTransform.position;
            Vector3 targetPos = target.position + Vector3.up * 1.5f;
            Vector3 direction = (targetPos - origin).normalized;

            float distance = Vector3.Distance(origin, targetPos);
            LayerMask raycastLayers = GlobalManager.LayerManager.MovementBlockingLayers;

            // Occasionally use a sphere check at the midpoint for more forgiving checks
            if (UnityEngine.Random.value < 0.3f) // 30% of checks use a sphere check
            {
                Vector3 checkPoint = origin + direction * (distance * 0.5f); // Check at midpoint
                return !Physics.CheckSphere(checkPoint, 0.5f, raycastLayers);
            }

            RaycastHit hit;
            if (Physics.Raycast(origin, direction, out hit, distance, raycastLayers))
            {
                // Check if we hit the target
                Transform hitRoot = hit.collider.transform.root;
                Transform targetRoot = target.root;

                // Accept hit if it's our target
                return (hitRoot == targetRoot) ||
                       (hit.collider.transform == target);
            }

            // No hit means clear shot
            return true;
        }
        #endregion

        #region Setup
        private void FindCameraTransform()
        {
            // Try to find camera transform
            _cameraTransform = transform.Find("AI_FakeCamera");

            if (_cameraTransform == null)
            {
                // Look for any camera-like transform
                Transform[] children = GetComponentsInChildren<Transform>();
                foreach (Transform child in children)
                {
                    // GetComponentsInChildren includes this transform itself. The first name
                    // containing "camera" or "head", in any case, is used.
                    if (child.name.ToLower().Contains("camera") ||
                        child.name.ToLower().Contains("head"))
                    {
                        _cameraTransform = child;
                        break;
                    }
                }
            }

            // Create fake camera if still not found
            if (_cameraTransform == null)
            {
                CreateFakeCameraTransform();
            }
        }

        private void CreateFakeCameraTransform()
        {
            GameObject cameraObj = new GameObject("AI_FakeCamera");
            cameraObj.transform.SetParent(transform);
            // The point is 1.7 m up and 0.3 m forward in local space, so it follows the bot's
            // rotation.
            cameraObj.transform.localPosition = new Vector3(0, 1.7f, 0.3f);
            cameraObj.transform.localRotation = Quaternion.identity;
            _cameraTransform = cameraObj.transform;

            // Set camera transform on weapon handler
            if (_weaponHandler != null)
            {
                _weaponHandler.SetCameraTransform(_cameraTransform);
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Never negative. It reads 0 once the cooldown has passed.
        /// </summary>
        public float TimeUntilNextShot => Mathf.Max(0, _nextShotTime - Time.time);
        public bool IsBursting => _isBursting;
        public bool IsReloading => _isReloading;
        #endregion

        #region Debug
        [ContextMenu("Debug AI Shooter Status")]
        public void DebugShooter()
        {
            Debug.Log($"=== AI SHOOTER STATUS ({name}) ===");
            Debug.Log($"Accuracy: {_aimAccuracy:F2} (Current burst: {_currentBurstAccuracy:F2})");
            Debug.Log($"Reaction Time: {_reactionTime:F2}s");
            Debug.Log($"Aggression: {_aggressionMultiplier:F2}x");
            Debug.Log($"Burst: {_burstSize} shots, {_burstFireDelay:F2}s delay");
            Debug.Log($"Is Bursting: {_isBursting} (Count: {_burstCount}/{_burstSize})");
            Debug.Log($"Missed shots: {_missedShotsInRow}");
            // Before the first hit, _lastSuccessfulShotTime is 0, so this shows time since
            // startup.
            Debug.Log($"Last success: {Time.time - _lastSuccessfulShotTime:F1}s ago");
            Debug.Log($"================================");
        }

        [ContextMenu("Test Current Difficulty")]
        public void TestCurrentDifficulty()
        {
            if (AIDifficultyManager.Instance != null)
            {
                Debug.Log($"[AI Shooter] Current difficulty info:");
                Debug.Log(AIDifficultyManager.Instance.GetCurrentDifficultyInfo());
            }
            else
            {
                Debug.LogWarning("[AI Shooter] No AIDifficultyManager found!");
            }
        }
        #endregion
    }
}
