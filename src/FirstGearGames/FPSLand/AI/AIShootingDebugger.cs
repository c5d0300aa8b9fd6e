/*
 * Diagnoses an AI character's hitscan firing from a child transform used as its eye. On demand it
 * logs the current weapon, casts a ray along the eye's forward against the default and hitbox
 * layers, and on a hitbox hit applies real damage to the owning Health and reports the health
 * before and after. Awake caches the sibling WeaponHandler and SimpleAIShooter. Start then
 * resolves the eye and, if enabled, starts a coroutine that runs the test when T is pressed. The
 * tests can also be started from the component's context menu, and the nearest-player test first
 * turns the eye toward a spawned character.
 */
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.Managers.Global;
using UnityEngine;

namespace FirstGearGames.FPSLand.AI
{
    /// <summary>
    /// Debug utility to diagnose AI shooting mechanics and ensure bullets are actually being fired.
    /// </summary>
    public class AIShootingDebugger : MonoBehaviour
    {
        [Header("Debug Settings")]
        [SerializeField] private bool _enableShootingDebug = true;
        /// <summary>
        /// Gates both the Debug.DrawRay lines and the scene gizmos drawn below.
        /// </summary>
        [SerializeField] private bool _visualizeRaycasts = true;
        /// <summary>
        /// Seconds each Debug.DrawRay line stays visible in the Scene view, and in the Game view
        /// when gizmos are on.
        /// </summary>
        [SerializeField] private float _raycastVisualizationDuration = 2f;
        [SerializeField] private bool _detailedLogging = true;
        
        private WeaponHandler _weaponHandler;
        private SimpleAIShooter _aiShooter;
        /// <summary>
        /// Origin and aim for every test ray; it is null until Start, and the public tests return
        /// early while it stays null.
        /// </summary>
        private Transform _cameraTransform;
        
        private void Awake()
        {
            // Both lookups search this GameObject only; a missing component leaves its field null,
            // which the monitor and the tests check before use.
            _weaponHandler = GetComponent<WeaponHandler>();
            _aiShooter = GetComponent<SimpleAIShooter>();
        }
        
        private void Start()
        {
            FindCameraTransform();
            
            if (_enableShootingDebug)
            {
                StartCoroutine(MonitorShooting());
            }
        }
        
        private void FindCameraTransform()
        {
            // Transform.Find matches only a direct child with exactly this name; a deeper child
            // would need a path.
            _cameraTransform = transform.Find("AI_FakeCamera");
            
            if (_cameraTransform == null)
            {
                // Try to find any camera-like component
                var children = GetComponentsInChildren<Transform>();
                // GetComponentsInChildren lists this object's own Transform first and then active
                // descendants in hierarchy order, so a root whose name matches wins. Both sides
                // are lowered, so the match ignores case, e.g. Head_Bone or MainCamera.
                foreach (var child in children)
                {
                    if (child.name.ToLower().Contains("camera") || child.name.ToLower().Contains("head"))
                    {
                        _cameraTransform = child;
                        break;
                    }
                }
            }
            
            // Only logs the result; a null eye is handled later by the early returns in the tests.
            if (_cameraTransform == null)
            {
                Debug.LogWarning($"[AIShootingDebugger] No camera transform found for {name}");
            }
            else
            {
                Debug.Log($"[AIShootingDebugger] Using camera transform: {_cameraTransform.name}");
            }
        }
        
        /// <summary>
        /// Polls every frame for the manual test key, since GetKeyDown is only true on the frame
        /// of the press.
        /// </summary>
        private System.Collections.IEnumerator MonitorShooting()
        {
            while (true)
            {
                yield return null;
                
                // While either component is missing or no weapon is selected, the key check is
                // skipped, so pressing T does nothing rather than logging the error
                // TestShootingMechanics would.
                if (_aiShooter == null || _weaponHandler == null || !_weaponHandler.WeaponIndexValid())
                    continue;
                
                if (Input.GetKeyDown(KeyCode.T)) // Manual test trigger
                {
                    TestShootingMechanics();
                }
            }
        }
        
        [ContextMenu("Test Shooting Mechanics")]
        public void TestShootingMechanics()
        {
            if (_weaponHandler == null || !_weaponHandler.WeaponIndexValid())
            {
                Debug.LogError("[AIShootingDebugger] No valid weapon to test!");
                return;
            }
            
            if (_cameraTransform == null)
            {
                Debug.LogError("[AIShootingDebugger] No camera transform for shooting test!");
                return;
            }
            
            Debug.Log("=== TESTING AI SHOOTING MECHANICS ===");
            
            // Uses the eye's current pose as it stands; unlike TestShootAtNearestPlayer, nothing
            // here re-aims it.
            var firePosition = _cameraTransform.position;
            var fireDirection = _cameraTransform.forward;
            
            Debug.Log($"Fire Position: {firePosition}");
            Debug.Log($"Fire Direction: {fireDirection}");
            Debug.Log($"Current Weapon: {_weaponHandler.Weapon.name}");
            Debug.Log($"Weapon Type: {_weaponHandler.Weapon.WeaponType}");
            Debug.Log($"Weapon Damage: {_weaponHandler.Weapon.Damage}");
            
            // Test raycast
            TestWeaponRaycast(firePosition, fireDirection);
        }
        
        private void TestWeaponRaycast(Vector3 position, Vector3 direction)
        {
            Debug.Log("--- TESTING WEAPON RAYCAST ---");
            
            var ray = new Ray(position, direction);
            // OR-ing the two masks sets both layer bits, e.g. masks 1 and 256 give 257, so the ray
            // stops at whichever collider on either layer is nearest.
            LayerMask raycastLayers = GlobalManager.LayerManager.DefaultLayer | GlobalManager.LayerManager.HitboxLayer;
            
            Debug.Log($"Raycast Layers: {raycastLayers.value}");
            Debug.Log($"Default Layer: {GlobalManager.LayerManager.DefaultLayer.value}");
            Debug.Log($"Hitbox Layer: {GlobalManager.LayerManager.HitboxLayer.value}");
            
            // The distance is unlimited here, while the fallback below stops at 50 units;
            // colliders on other layers are passed through.
            if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, (int)raycastLayers))
            {
                Debug.Log($"✅ RAYCAST HIT: {hit.collider.name}");
                Debug.Log($"  - Hit Position: {hit.point}");
                Debug.Log($"  - Hit Distance: {hit.distance:F2}m");
                Debug.Log($"  - Hit Layer: {hit.collider.gameObject.layer}");
                Debug.Log($"  - Hit GameObject: {hit.collider.gameObject.name}");
                
                // Check if it's a hitbox
                var hitbox = hit.collider.GetComponent<Hitbox>();
                if (hitbox != null)
                {
                    Debug.Log($"  - ✅ FOUND HITBOX: {hitbox.name}");
                    Debug.Log($"  - Hitbox Multiplier: {hitbox.Multiplier}");
                    Debug.Log($"  - Hitbox Parent: {hitbox.TopmostParent.name}");
                    
                    // Calculate expected damage
                    int expectedDamage = Mathf.CeilToInt(hitbox.Multiplier * _weaponHandler.Weapon.Damage);
                    // The expected value rounds the scaled damage up, e.g. a multiplier of 1.5
                    // with damage 25 gives 37.5, logged as 38, for comparison with the actual drop
                    // logged later.
                    Debug.Log($"  - Expected Damage: {expectedDamage}");
                    
                    // Test damage application with the weapon's damage: Health applies the
                    // hitbox multiplier itself.
                    TestApplyDamage(hitbox, _weaponHandler.Weapon.Damage);
                }
                else
                {
                    Debug.LogWarning($"  - ⚠️ NOT A HITBOX: {hit.collider.name}");
                }
                
                // Visualize hit
                if (_visualizeRaycasts)
                {
                    // The red segment ends exactly at the hit point, and the short yellow upward
                    // tick marks the point itself.
                    Debug.DrawRay(position, direction * hit.distance, Color.red, _raycastVisualizationDuration);
                    Debug.DrawRay(hit.point, Vector3.up * 0.5f, Color.yellow, _raycastVisualizationDuration);
                }
            }
            else
            {
                Debug.LogWarning("❌ RAYCAST MISSED - No hit detected");
                
                // Visualize miss
                if (_visualizeRaycasts)
                {
                    // Drawn with a fixed 50-unit length to match the fallback cast range, even
                    // though the missed cast had no limit.
                    Debug.DrawRay(position, direction * 50f, Color.blue, _raycastVisualizationDuration);
                }
                
                // Test with broader raycast
                TestBroaderRaycast(position, direction);
            }
        }
        
        private void TestBroaderRaycast(Vector3 position, Vector3 direction)
        {
            Debug.Log("--- TESTING BROADER RAYCAST ---");
            
            // Test with all layers
            var hits = Physics.RaycastAll(position, direction, 50f);
            // RaycastAll returns hits in no set distance order. With no mask given, it uses
            // Unity's default raycast layers, which leave out Ignore Raycast. The layers listed
            // here can be compared with the mask logged above to see what the filtered cast
            // skipped.
            Debug.Log($"Found {hits.Length} hits with all layers:");
            
            for (int i = 0; i < hits.Length; i++)
            {
                var hit = hits[i];
                Debug.Log($"  Hit {i}: {hit.collider.name} (Layer: {hit.collider.gameObject.layer}, Distance: {hit.distance:F2}m)");
                
                var hitbox = hit.collider.GetComponent<Hitbox>();
                if (hitbox != null)
                {
                    Debug.Log($"    - This is a hitbox! Multiplier: {hitbox.Multiplier}");
                }
            }
        }
        
        private void TestApplyDamage(Hitbox hitbox, int damage)
        {
            Debug.Log("--- TESTING DAMAGE APPLICATION ---");
            
            // Health is looked up only on the hitbox's TopmostParent, not on the hitbox object
            // itself or on anything in between.
            var health = hitbox.TopmostParent.GetComponent<Health>();
            if (health != null)
            {
                // This test changes real state: the Hit call below lowers the target's health,
                // with this GameObject passed as its first argument.
                var healthBefore = health.CurrentHealth;
                Debug.Log($"Health before damage: {healthBefore}");
                
                // Apply test damage
                hitbox.Hit(gameObject, damage);
                
                // Measured straight after Hit, so only a change made during that call is counted.
                var healthAfter = health.CurrentHealth;
                var actualDamage = healthBefore - healthAfter;
                
                Debug.Log($"Health after damage: {healthAfter}");
                Debug.Log($"Actual damage dealt: {actualDamage}");
                
                // Any positive drop counts as success; it is not compared with the expected damage
                // logged earlier.
                if (actualDamage > 0)
                {
                    Debug.Log("✅ DAMAGE SYSTEM WORKING!");
                }
                else
                {
                    Debug.LogWarning("⚠️ NO DAMAGE DEALT - There might be an issue!");
                }
            }
            else
            {
                Debug.LogError("❌ No Health component found on hitbox parent!");
            }
        }
        
        [ContextMenu("Test Shoot At Nearest Player")]
        public void TestShootAtNearestPlayer()
        {
            if (_cameraTransform == null)
            {
                Debug.LogError("[AIShootingDebugger] No camera transform for shooting test!");
                return;
            }
            
            // Find players
            var spawners = FindObjectsOfType<Clients.CustomPlayerSpawner>();
            Transform nearestTarget = null;
            float nearestDistance = float.MaxValue;
            
            foreach (var spawner in spawners)
            {
                if (spawner.SpawnedCharacterData?.NetworkObject != null)
                {
                    var target = spawner.SpawnedCharacterData.NetworkObject.transform;
                    // Distance is measured from this object's root, not from the eye, so the
                    // chosen target can differ from the one nearest the eye.
                    var distance = Vector3.Distance(transform.position, target.position);
                    
                    // Strict less-than keeps the first of several equally distant targets, and
                    // starting at float.MaxValue lets any finite distance replace the start value.
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestTarget = target;
                    }
                }
            }
            
            if (nearestTarget != null)
            {
                Debug.Log($"Found nearest player: {nearestTarget.name} at {nearestDistance:F2}m");
                
                // Set camera direction to target
                var direction = (nearestTarget.position + Vector3.up * 1.5f - _cameraTransform.position).normalized;
                // The eye keeps this rotation after the test, so later TestShootingMechanics calls
                // and the gizmo ray use the new aim.
                _cameraTransform.rotation = Quaternion.LookRotation(direction);
                
                // Test shooting
                TestWeaponRaycast(_cameraTransform.position, direction);
            }
            else
            {
                Debug.LogWarning("No players found to test shooting at!");
            }
        }
        
        private void OnDrawGizmos()
        {
            // The eye is found in Start, so nothing is drawn in edit mode before play begins.
            if (_cameraTransform != null && _visualizeRaycasts)
            {
                // Draw camera position
                Gizmos.color = Color.green;
                Gizmos.DrawWireSphere(_cameraTransform.position, 0.1f);
                
                // Draw forward direction
                Gizmos.color = Color.red;
                // A fixed 10-unit ray showing where TestShootingMechanics would fire.
                Gizmos.DrawRay(_cameraTransform.position, _cameraTransform.forward * 10f);
            }
        }
        
        [ContextMenu("Simulate TriggerPull")]
        public void SimulateTriggerPull()
        {
            if (_weaponHandler == null)
            {
                Debug.LogError("No WeaponHandler found!");
                return;
            }
            
            Debug.Log("=== SIMULATING TRIGGERPULL ===");
            
            var weaponValid = _weaponHandler.WeaponIndexValid();
            var hasAmmo = !_weaponHandler.Weapon.IsClipEmpty();
            
            Debug.Log($"Weapon Valid: {weaponValid}");
            Debug.Log($"Ammo Available: {hasAmmo}");
            
            // Fires only when a weapon is selected and its clip holds ammo. Unlike the raycast
            // tests above, TriggerPull goes through the handler's own firing path.
            if (weaponValid && hasAmmo)
            {
                Debug.Log("Conditions met, calling TriggerPull...");
                _weaponHandler.TriggerPull();
                Debug.Log("TriggerPull completed");
            }
            else
            {
                Debug.LogWarning("Conditions not met for TriggerPull");
            }
        }
    }
}
