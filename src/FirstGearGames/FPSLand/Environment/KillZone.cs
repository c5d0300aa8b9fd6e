using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Characters.Vitals;
using UnityEngine;
using FishNet.Object;

namespace FirstGearGames.FPSLand.Environment
{

    public class KillZone : NetworkBehaviour
    {


        #region Serialized.
        [Header("Kill Zone Settings")]
        [Tooltip("Damage amount to deal (set high enough to guarantee kill)")]
        [SerializeField] private int killDamage = 9999;
        [Tooltip("Optional death message for debug logs")]
        [SerializeField] private string deathReason = "Fell out of bounds";
        [Tooltip("Whether to show debug messages")]
        [SerializeField] private bool showDebugMessages = true;
        #endregion

        public override void Awake()
        {
            // A missing collider is only logged, so the zone will never fire.
            EnsureTriggerCollider();
            base.Awake();
        }

        /// <summary>
        /// Ensures this object has a collider which is set as a trigger.
        /// </summary>
        private void EnsureTriggerCollider()
        {
            //Ensure we have a collider and it's a trigger
            Collider col = GetComponent<Collider>();
            if (col == null)
            {
                Debug.LogError($"[KillZone] {gameObject.name} needs a Collider component!");
                return;
            }
            
            if (!col.isTrigger)
            {
                Debug.LogWarning($"[KillZone] {gameObject.name} collider should be set as Trigger!");
                // Forcing trigger mode makes entrants raise OnTriggerEnter instead of being
                // blocked by a solid collider.
                col.isTrigger = true;
            }
        }

        /// <summary>
        /// Force-kills any entity that enters this zone.
        /// </summary>
        /// <param name="other">The collider that entered the zone.</param>
        private void OnTriggerEnter(Collider other)
        {
            // Only the server applies damage, so trigger events on clients do nothing.
            if (!IsServer) return;

            if (showDebugMessages)
                Debug.Log($"[KillZone] Something entered kill zone: {other.gameObject.name}");

            // Only entities with Health can be killed.
            Health entityHealth = other.GetComponentInParent<Health>();
            // The parent lookup lets a child collider, such as a limb hitbox, resolve to the
            // Health on its root.
            if (entityHealth != null)
            {
                if (showDebugMessages)
                    Debug.Log($"[KillZone] Killing {other.gameObject.name} - {deathReason}");

                // Verify this is actually a player or bot (not a prop)
                if (IsPlayerOrBot(other.gameObject))
                {
                    // Just kill it - no source needed
                    entityHealth.RemoveHealth(killDamage);
                    
                    if (showDebugMessages)
                        Debug.Log($"[KillZone] {other.gameObject.name} killed by {deathReason}");
                }
                else
                {
                    if (showDebugMessages)
                        Debug.Log($"[KillZone] {other.gameObject.name} has Health but is not a player/bot, ignoring");
                }
            }
            else
            {
                if (showDebugMessages)
                    Debug.Log($"[KillZone] {other.gameObject.name} has no Health component, ignoring");
            }
        }
        
        /// <summary>
        /// Check if object is a player or bot (not a prop)
        /// </summary>
        private bool IsPlayerOrBot(GameObject obj)
        {
            // Check for player (has NetworkObject with OwnerId)
            NetworkObject networkObj = obj.GetComponentInParent<NetworkObject>();
            // An object owned by a client counts as a player. Unowned objects fall through to the
            // bot component checks.
            if (networkObj != null && networkObj.OwnerId >= 0)
                return true;
            
            // Check for bot (has AIPlayerIdData or SimpleNavMeshBot)
            if (obj.GetComponentInParent<AIPlayerIdData>() != null)
                return true;
            
            if (obj.GetComponentInParent<SimpleNavMeshBot>() != null)
                return true;
            
            return false;
        }
        
        /// <summary>
        /// Visualize the kill zone in editor.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                Gizmos.color = Color.red;
                Gizmos.matrix = transform.localToWorldMatrix;
                
                // The gizmo matrix is the object's local space, so a collider's local center and
                // size can be drawn directly.
                if (col is BoxCollider boxCol)
                {
                    Gizmos.DrawWireCube(boxCol.center, boxCol.size);
                }
                else if (col is SphereCollider sphereCol)
                {
                    Gizmos.DrawWireSphere(sphereCol.center, sphereCol.radius);
                }
                else
                {
                    // Other colliders give only world-space bounds, drawn in world space.
                    Gizmos.matrix = Matrix4x4.identity;
                    Gizmos.DrawWireCube(col.bounds.center, col.bounds.size);
                }
            }
        }
    }

}
