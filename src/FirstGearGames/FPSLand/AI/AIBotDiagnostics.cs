/*
 * Inspects the components on its own GameObject and reports weapon, health, animation, network and
 * layer setup to the Unity console. RunFullDiagnostics calls six checks in a fixed order, and each
 * check reads siblings through GetComponent on its own. Only the conflict check changes anything:
 * when _autoFixIssues is set, it disables extra components whose type name contains "shoot". Start
 * schedules the full run one second later. Three context-menu commands fire the weapon once, apply
 * a 10-point hit to the first hitbox, or disable shooting components regardless of the auto-fix
 * flag.
 */
using System.Linq;
using UnityEngine;
using FirstGearGames.FPSLand.Characters.Bodies;
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.Managers.Global;
using FirstGearGames.FPSLand.Weapons;

namespace FirstGearGames.FPSLand.AI
{
    public class AIBotDiagnostics : MonoBehaviour
    {
        [Header("Diagnostic Settings")]
        [SerializeField] private bool _runDiagnosticsOnStart = true;
        [SerializeField] private bool _showDetailedLogs = true;
        /// <summary>
        /// Read only by CheckForConflictingComponents; when false, conflicts are still logged as
        /// warnings but every component keeps its enabled state.
        /// </summary>
        [SerializeField] private bool _autoFixIssues = true;

        private void Start()
        {
            if (_runDiagnosticsOnStart)
            {
                // The one-second delay gives sibling components time to build their weapon arrays
                // and for the network object to spawn, so the checks read settled values rather
                // than defaults.
                Invoke(nameof(RunFullDiagnostics), 1f); // Run after everything is initialized
            }
        }

        [ContextMenu("Run Full Diagnostics")]
        public void RunFullDiagnostics()
        {
            Debug.Log("=== RUNNING FULL DIAGNOSTICS FOR " + gameObject.name + " ===");

            CheckForConflictingComponents();
            CheckWeaponSystem();
            CheckDamageSystem();
            CheckAnimationSystem();
            CheckNetworkComponents();
            CheckLayerConfiguration();

            Debug.Log("=== DIAGNOSTICS COMPLETE FOR " + gameObject.name + " ===");
        }

        /// <summary>
        /// Lists every MonoBehaviour whose type name suggests shooting, firing or weapons, then
        /// flags and optionally disables the shooting ones that are neither the first
        /// SimpleAIShooter nor the first WeaponHandler.
        /// </summary>
        private void CheckForConflictingComponents()
        {
            Debug.Log("--- CHECKING FOR CONFLICTING COMPONENTS ---");

            SimpleAIShooter simpleShooter = GetComponent<SimpleAIShooter>();
            WeaponHandler weaponHandler = GetComponent<WeaponHandler>();
            SimpleNavMeshBot navMeshBot = GetComponent<SimpleNavMeshBot>();

            MonoBehaviour[] allComponents = GetComponents<MonoBehaviour>();
            // Matching lowercases the type name and looks for a substring, so "SimpleAIShooter"
            // matches "shoot" and "WeaponHandler" matches "weapon"; a component is counted once
            // even if it matches several keywords.
            var shootingRelated = allComponents.Where(mb =>
                mb.GetType().Name.ToLower().Contains("shoot") ||
                mb.GetType().Name.ToLower().Contains("fire") ||
                mb.GetType().Name.ToLower().Contains("weapon")).ToArray();

            Debug.Log($"Found {shootingRelated.Length} shooting-related components:");
            foreach (var component in shootingRelated)
            {
                Debug.Log($"  - {component.GetType().Name} (Enabled: {component.enabled})");

                // Only "shoot" names count as conflicts; "fire" or "weapon" matches are listed and
                // left alone. GetComponent returns just the first instance, so a second
                // SimpleAIShooter on the same object fails the reference comparison and is
                // flagged, and possibly disabled.
                if (component != simpleShooter && component != weaponHandler &&
                    component.GetType().Name.ToLower().Contains("shoot"))
                {
                    Debug.LogWarning($"  ⚠️ POTENTIAL CONFLICT: {component.GetType().Name} might interfere with SimpleAIShooter");

                    // The enabled test keeps the auto-fix log limited to components whose state
                    // actually changed.
                    if (_autoFixIssues && component.enabled)
                    {
                        component.enabled = false;
                        Debug.Log($"  ✅ AUTO-FIX: Disabled {component.GetType().Name}");
                    }
                }
            }
        }

        private void CheckWeaponSystem()
        {
            Debug.Log("--- CHECKING WEAPON SYSTEM ---");

            WeaponHandler weaponHandler = GetComponent<WeaponHandler>();
            // Each early return skips the per-weapon listing and the equipped-weapon check,
            // because both read from the handler's Weapons array.
            if (weaponHandler == null)
            {
                Debug.LogError("❌ No WeaponHandler found!");
                return;
            }

            Debug.Log($"✅ WeaponHandler found (Enabled: {weaponHandler.enabled})");

            if (weaponHandler.Weapons == null)
            {
                Debug.LogError("❌ WeaponHandler.Weapons is null!");
                return;
            }

            Debug.Log($"✅ Weapons array found with {weaponHandler.Weapons.Length} weapons");

            // Null slots are logged and skipped instead of ending the loop, so the printed indices
            // still match the array positions.
            for (int i = 0; i < weaponHandler.Weapons.Length; i++)
            {
                Weapon weapon = weaponHandler.Weapons[i];
                if (weapon != null)
                {
                    Debug.Log($"  Weapon {i}: {weapon.name}");
                    Debug.Log($"    - In Inventory: {weapon.InInventory}");
                    Debug.Log($"    - Weapon Type: {weapon.WeaponType}");
                    Debug.Log($"    - Damage: {weapon.Damage}");
                    Debug.Log($"    - Clip: {weapon.ReturnClipRemaining()}/{weapon.ReturnClipSize()}");
                    Debug.Log($"    - Reserve: {weapon.ReturnReserveAmmunitionRemaining()}");
                }
                else
                {
                    Debug.LogWarning($"  Weapon {i}: NULL");
                }
            }

            // WeaponIndexValid guards the read of weaponHandler.Weapon, which is touched only when
            // the index check passes.
            if (weaponHandler.WeaponIndexValid())
            {
                Debug.Log($"✅ Current weapon is valid: {weaponHandler.Weapon.name}");
            }
            else
            {
                Debug.LogWarning("⚠️ No valid weapon currently equipped!");
            }
        }

        private void CheckDamageSystem()
        {
            Debug.Log("--- CHECKING DAMAGE SYSTEM ---");

            Health health = GetComponent<Health>();
            if (health != null)
            {
                Debug.Log($"✅ Health component found");
                Debug.Log($"  - Current Health: {health.CurrentHealth}/{health.MaximumHealth}");
                // The null-conditional prints 0 when Hitboxes is null; the loop below repeats the
                // null test before iterating.
                Debug.Log($"  - Hitboxes: {health.Hitboxes?.Length ?? 0}");

                if (health.Hitboxes != null)
                {
                    for (int i = 0; i < health.Hitboxes.Length; i++)
                    {
                        Hitbox hitbox = health.Hitboxes[i];
                        if (hitbox != null)
                        {
                            // Layer here is the index from 0 to 31, not a bitmask. Null hitbox
                            // entries are skipped without any log line.
                            Debug.Log($"    Hitbox {i}: {hitbox.name} (Layer: {hitbox.gameObject.layer}, Multiplier: {hitbox.Multiplier})");
                        }
                    }
                }
            }
            else
            {
                Debug.LogError("❌ No Health component found!");
            }

            // Check for proper layers
            Debug.Log($"GameObject layer: {gameObject.layer}");
        }

        private void CheckAnimationSystem()
        {
            Debug.Log("--- CHECKING ANIMATION SYSTEM ---");

            Animator animator = GetComponent<Animator>();
            if (animator != null)
            {
                Debug.Log($"✅ Animator found (Enabled: {animator.enabled})");
                Debug.Log($"  - Controller: {animator.runtimeAnimatorController?.name ?? "NULL"}");
                Debug.Log($"  - Avatar: {animator.avatar?.name ?? "NULL"}");
            }
            else
            {
                Debug.LogWarning("⚠️ No Animator found");
            }

            // The Unity Animator and this AnimatorController component are checked separately; a
            // missing one only produces a warning and does not stop the other checks.
            AnimatorController animController = GetComponent<AnimatorController>();
            if (animController != null)
            {
                Debug.Log($"✅ AnimatorController found (Enabled: {animController.enabled})");
            }
            else
            {
                Debug.LogWarning("⚠️ No AnimatorController found");
            }

            // There is no else branch, so a missing BodiesConfigurations produces no log line. A
            // null body object below is reported as false.
            BodiesConfigurations bodiesConfig = GetComponent<BodiesConfigurations>();
            if (bodiesConfig != null)
            {
                Debug.Log($"✅ BodiesConfigurations found");
                Debug.Log($"  - First Person Active: {bodiesConfig.FirstPersonObject?.activeInHierarchy ?? false}");
                Debug.Log($"  - Third Person Active: {bodiesConfig.ThirdPersonObject?.activeInHierarchy ?? false}");
            }
        }

        private void CheckNetworkComponents()
        {
            Debug.Log("--- CHECKING NETWORK COMPONENTS ---");

            // The flags show the network state at the moment of the run, which depends on the
            // delayed start above.
            FishNet.Object.NetworkObject networkObj = GetComponent<FishNet.Object.NetworkObject>();
            if (networkObj != null)
            {
                Debug.Log($"✅ NetworkObject found");
                Debug.Log($"  - Is Spawned: {networkObj.IsSpawned}");
                Debug.Log($"  - Is Server: {networkObj.IsServer}");
                Debug.Log($"  - Is Client: {networkObj.IsClient}");
                Debug.Log($"  - Is Owner: {networkObj.IsOwner}");
            }
            else
            {
                Debug.LogError("❌ No NetworkObject found!");
            }
        }

        private void CheckLayerConfiguration()
        {
            Debug.Log("--- CHECKING LAYER CONFIGURATION ---");

            // With no layer manager, nothing is logged about masks or membership; an error is
            // logged instead.
            if (GlobalManager.LayerManager != null)
            {
                var layerManager = GlobalManager.LayerManager;
                // The three values are bitmasks, so a mask holding only layer 8 prints 256.
                Debug.Log($"Character Layer: {layerManager.CharacterLayer.value}");
                Debug.Log($"Hitbox Layer: {layerManager.HitboxLayer.value}");
                Debug.Log($"Movement Blocking Layers: {layerManager.MovementBlockingLayers.value}");
                Debug.Log($"This GameObject layer: {gameObject.layer}");

                // Check if this GameObject is on the character layer
                bool isOnCharacterLayer = (1 << gameObject.layer & layerManager.CharacterLayer) != 0;
                // The test shifts 1 by the layer index and ANDs it with the character mask,
                // because shift binds tighter than &. For layer 8, 1 << 8 = 256, and a mask of 256
                // gives a nonzero result, so the flag is true.
                Debug.Log($"Is on Character Layer: {isOnCharacterLayer}");
            }
            else
            {
                Debug.LogError("❌ GlobalManager.LayerManager is null!");
            }
        }

        [ContextMenu("Test Shooting Mechanics")]
        public void TestShootingMechanics()
        {
            Debug.Log("--- TESTING SHOOTING MECHANICS ---");

            WeaponHandler weaponHandler = GetComponent<WeaponHandler>();
            if (weaponHandler == null)
            {
                Debug.LogError("❌ No WeaponHandler for shooting test!");
                return;
            }

            // Test the shooting method
            Debug.Log("Testing TriggerPull...");
            try
            {
                // A single direct call with exceptions caught, so a failure is logged and the
                // editor command ends normally; success means only that no exception was thrown,
                // not that a shot was fired.
                weaponHandler.TriggerPull();
                Debug.Log("✅ TriggerPull executed successfully");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"❌ TriggerPull failed: {e.Message}");
            }
        }

        [ContextMenu("Test Damage Reception")]
        public void TestDamageReception()
        {
            Debug.Log("--- TESTING DAMAGE RECEPTION ---");

            Health health = GetComponent<Health>();
            if (health == null)
            {
                Debug.LogError("❌ No Health component for damage test!");
                return;
            }

            // The order of the tests matters: null before Length, and Length before indexing, so
            // each condition is safe to evaluate.
            if (health.Hitboxes == null || health.Hitboxes.Length == 0 || health.Hitboxes[0] == null)
            {
                Debug.LogError("❌ No hitboxes found for damage test!");
                return;
            }

            // Test damage on first hitbox
            Debug.Log($"Testing damage on first hitbox: {health.Hitboxes[0].name}");
            float beforeHealth = health.CurrentHealth;

            // Passes this GameObject as the first argument. The result is measured as a change in
            // CurrentHealth, so it can differ from 10 depending on how Hit applies the hitbox.
            health.Hitboxes[0].Hit(gameObject, 10); // Hit with 10 damage

            float afterHealth = health.CurrentHealth;
            float damageDealt = beforeHealth - afterHealth;

            Debug.Log($"Health before: {beforeHealth}, Health after: {afterHealth}, Damage dealt: {damageDealt}");

            // For example, 100 before and 90 after gives 10 and passes; a health value that does
            // not change gives 0 and logs the warning.
            if (damageDealt > 0)
            {
                Debug.Log("✅ Damage system working correctly!");
            }
            else
            {
                Debug.LogWarning("⚠️ No damage was dealt - there might be an issue!");
            }
        }

        [ContextMenu("Clean Up Conflicting Components")]
        public void CleanUpConflictingComponents()
        {
            Debug.Log("--- CLEANING UP CONFLICTING COMPONENTS ---");

            MonoBehaviour[] allComponents = GetComponents<MonoBehaviour>();
            SimpleAIShooter mainShooter = GetComponent<SimpleAIShooter>();

            foreach (var component in allComponents)
            {
                // Unlike the start-up check, this ignores _autoFixIssues and does not spare
                // WeaponHandler, whose name lacks "shoot" anyway. Only the first SimpleAIShooter
                // is kept enabled.
                if (component != mainShooter && component.GetType().Name.ToLower().Contains("shoot"))
                {
                    if (component.enabled)
                    {
                        component.enabled = false;
                        Debug.Log($"✅ Disabled conflicting component: {component.GetType().Name}");
                    }
                }
            }
        }
    }
}
