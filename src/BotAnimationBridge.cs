using UnityEngine;
using UnityEngine.AI;
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.Characters;

/// <summary>
/// BotAnimationBridge - Connects your bot AI to the existing AnimatorController system
/// This bridge system allows bots to drive your existing AnimatorController component
/// </summary>
public class BotAnimationBridge : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private AnimatorController _animatorController; // Your existing AnimatorController component
    [SerializeField] private NavMeshAgent _navAgent;
    [SerializeField] private Transform _headTransform;
    
    [Header("Animation Settings")]
    [SerializeField] private float _movementSmoothTime = 0.1f;
    [SerializeField] private float _pitchSmoothTime = 0.2f;
    [SerializeField] private bool _enablePitchAnimation = true;
    [SerializeField] private bool _setWeaponOnStart = true;
    
    [Header("Weapon Settings")]
    [SerializeField] private int _defaultWeaponIndex = 0;
    
    [Header("Debug")]
    [SerializeField] private bool _showDebugLogs = false;
    
    // Animation state tracking
    private Vector3 _smoothedMovementDirection;
    /// <summary>
    /// SmoothDamp keeps its rate of change in this field, so it must persist between frames;
    /// resetting it each call makes the motion jerky.
    /// </summary>
    private Vector3 _movementVelocity;
    private float _smoothedPitch;
    /// <summary>
    /// Holds the rate of change for SmoothDampAngle across frames, like _movementVelocity.
    /// </summary>
    private float _pitchVelocity;
    private Transform _currentTarget;
    private Vector3 _lastPosition;
    
    private void Awake()
    {
        // Get AnimatorController reference if not assigned
        if (_animatorController == null)
            _animatorController = GetComponent<AnimatorController>();
        
        // Get NavMeshAgent reference if not assigned
        if (_navAgent == null)
            _navAgent = GetComponent<NavMeshAgent>();
        
        // Validate references
        if (_animatorController == null)
        {
            Debug.LogError($"[BotAnimationBridge] No AnimatorController found on {gameObject.name}! This script requires the existing AnimatorController component.");
            // A component disabled in Awake gets neither Start nor Update. Other scripts can still
            // call the public Trigger and Set methods, which is why they check for null
            // themselves.
            enabled = false;
            return;
        }
        
        if (_navAgent == null)
        {
            Debug.LogError($"[BotAnimationBridge] No NavMeshAgent found on {gameObject.name}!");
            enabled = false;
            return;
        }
        
        // Initialize position tracking
        _lastPosition = transform.position;
        
        if (_showDebugLogs)
        {
            Debug.Log($"[BotAnimationBridge] Initialized on {gameObject.name}");
        }
    }
    
    /// <summary>
    /// Start runs after every Awake, so the AnimatorController has finished its own setup before
    /// the weapon index is applied.
    /// </summary>
    private void Start()
    {
        // Set default weapon when bot spawns
        if (_setWeaponOnStart && _animatorController != null)
        {
            _animatorController.SetWeaponIndex(_defaultWeaponIndex);
            
            if (_showDebugLogs)
            {
                Debug.Log($"[BotAnimationBridge] Set weapon index to {_defaultWeaponIndex}");
            }
        }
    }
    
    private void Update()
    {
        UpdateMovementAnimation();
        UpdatePitchAnimation();
    }
    
    /// <summary>
    /// Update movement direction for the AnimatorController
    /// </summary>
    private void UpdateMovementAnimation()
    {
        if (_animatorController == null || _navAgent == null)
            return;
        
        // Calculate movement direction based on NavMeshAgent velocity
        Vector3 velocity = _navAgent.velocity;
        // Local space makes x the strafe and z the forward or back component relative to where the
        // bot faces. For example, a bot facing world +X that moves along +X at 3.5 gives local z =
        // 3.5 and x = 0.
        Vector3 localVelocity = transform.InverseTransformDirection(velocity);
        
        // Convert velocity to normalized direction for AnimatorController
        Vector3 targetMovementDirection = Vector3.zero;
        
        // A speed of zero would divide by zero. Skipping the division leaves the target at zero,
        // so the smoothing eases back to idle. For example, with speed 3.5, a local z of 3.5
        // becomes 1, and a local z of 7 is clamped to 1. y always stays 0.
        if (_navAgent.speed > 0)
        {
            // Normalize by the agent's speed to get consistent values
            targetMovementDirection.x = Mathf.Clamp(localVelocity.x / _navAgent.speed, -1f, 1f);
            targetMovementDirection.z = Mathf.Clamp(localVelocity.z / _navAgent.speed, -1f, 1f);
        }
        
        // Smooth the movement direction
        _smoothedMovementDirection = Vector3.SmoothDamp(
            _smoothedMovementDirection, 
            targetMovementDirection, 
            ref _movementVelocity, 
            _movementSmoothTime
        );
        
        // Update AnimatorController
        _animatorController.SetMovementDirection(_smoothedMovementDirection);
        
        // Logs once every 60 frames instead of every frame.
        if (_showDebugLogs && Time.frameCount % 60 == 0)
        {
            Debug.Log($"[BotAnimationBridge] {gameObject.name} Movement - Local: {localVelocity:F2}, Target: {targetMovementDirection:F2}, Smoothed: {_smoothedMovementDirection:F2}");
        }
    }
    
    /// <summary>
    /// Update pitch animation for looking up/down
    /// </summary>
    private void UpdatePitchAnimation()
    {
        if (!_enablePitchAnimation || _animatorController == null)
            return;
        
        // SmoothDampAngle below wraps at 360 degrees, so the pitch never swings the long way
        // round.
        float targetPitch = CalculateTargetPitch();
        
        // Smooth the pitch
        _smoothedPitch = Mathf.SmoothDampAngle(_smoothedPitch, targetPitch, ref _pitchVelocity, _pitchSmoothTime);
        
        // Update AnimatorController
        _animatorController.SetPitch(_smoothedPitch);
    }
    
    /// <summary>
    /// Calculate target pitch based on bot's current target
    /// </summary>
    private float CalculateTargetPitch()
    {
        // If we have a target, look at it
        if (_currentTarget != null)
        {
            Vector3 directionToTarget = (_currentTarget.position - transform.position).normalized;
            // Asin of the normalized y gives the elevation angle, negated so a target above gives
            // a negative pitch. For example, a target 10 up and 10 ahead gives y 0.707, which is
            // 45 degrees and so a pitch of -45. An explicit target is not clamped and can reach
            // ±90.
            return -Mathf.Asin(directionToTarget.y) * Mathf.Rad2Deg;
        }
        
        // Otherwise, look at the nearest player if close enough
        Transform nearestPlayer = FindNearestPlayer();
        // The fallback only reacts to players within 30 units, and its pitch is clamped to ±45.
        if (nearestPlayer != null && Vector3.Distance(transform.position, nearestPlayer.position) < 30f)
        {
            Vector3 directionToPlayer = (nearestPlayer.position - transform.position).normalized;
            float pitch = -Mathf.Asin(directionToPlayer.y) * Mathf.Rad2Deg;
            return Mathf.Clamp(pitch, -45f, 45f);
        }
        
        return 0f; // Look forward
    }
    
    /// <summary>
    /// Find the nearest player as potential target
    /// </summary>
    private Transform FindNearestPlayer()
    {
        // While no target is set, this runs every frame and scans all active spawners in the
        // scene.
        CustomPlayerSpawner[] playerSpawners = FindObjectsOfType<CustomPlayerSpawner>();
        Transform nearest = null;
        float nearestDistance = float.MaxValue;
        
        foreach (var spawner in playerSpawners)
        {
            // Skips spawners that have no spawned character or network object yet.
            if (spawner.SpawnedCharacterData?.NetworkObject != null)
            {
                Transform playerTransform = spawner.SpawnedCharacterData.NetworkObject.transform;
                float distance = Vector3.Distance(transform.position, playerTransform.position);
                
                // Strict less-than means the first of two equally close players is kept. With no
                // spawners the result is null.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = playerTransform;
                }
            }
        }
        
        return nearest;
    }
    
    /// <summary>
    /// Set the current target for the bot (called by AI system)
    /// </summary>
    public void SetTarget(Transform target)
    {
        // Passing null clears the target, and the pitch falls back to the nearest player.
        _currentTarget = target;
        
        if (_showDebugLogs)
        {
            Debug.Log($"[BotAnimationBridge] {gameObject.name} target set to: {(target != null ? target.name : "null")}");
        }
    }
    
    /// <summary>
    /// Trigger jump animation (called by AI system)
    /// </summary>
    public void TriggerJump()
    {
        if (_animatorController != null)
        {
            _animatorController.Jump();
            
            if (_showDebugLogs)
            {
                Debug.Log($"[BotAnimationBridge] {gameObject.name} triggered jump");
            }
        }
    }
    
    /// <summary>
    /// Trigger reload animation (called by AI system)
    /// </summary>
    public void TriggerReload()
    {
        if (_animatorController != null)
        {
            _animatorController.Reload();
            
            if (_showDebugLogs)
            {
                Debug.Log($"[BotAnimationBridge] {gameObject.name} triggered reload");
            }
        }
    }
    
    /// <summary>
    /// Trigger attack animation (called by AI system)
    /// </summary>
    public void TriggerAttack()
    {
        if (_animatorController != null)
        {
            _animatorController.Attack();
            
            if (_showDebugLogs)
            {
                Debug.Log($"[BotAnimationBridge] {gameObject.name} triggered attack");
            }
        }
    }
    
    /// <summary>
    /// Change weapon index (called by AI system or weapon switching)
    /// </summary>
    public void SetWeapon(int weaponIndex)
    {
        if (_animatorController != null)
        {
            _animatorController.SetWeaponIndex(weaponIndex);
            
            if (_showDebugLogs)
            {
                Debug.Log($"[BotAnimationBridge] {gameObject.name} weapon set to index: {weaponIndex}");
            }
        }
    }
    
    #region Debug and Testing Methods
    
    /// <summary>
    /// Debug current animation state
    /// </summary>
    [ContextMenu("Debug Bot Animation")]
    public void DebugBotAnimation()
    {
        Debug.Log($"=== BOT ANIMATION DEBUG ({gameObject.name}) ===");
        Debug.Log($"AnimatorController: {(_animatorController != null ? "Found" : "NULL")}");
        Debug.Log($"NavMeshAgent: {(_navAgent != null ? "Found" : "NULL")}");
        Debug.Log($"Current Movement Direction: {_smoothedMovementDirection}");
        Debug.Log($"Current Pitch: {_smoothedPitch:F2}");
        Debug.Log($"NavAgent Velocity: {(_navAgent != null ? _navAgent.velocity.ToString("F2") : "N/A")}");
        Debug.Log($"Current Target: {(_currentTarget != null ? _currentTarget.name : "None")}");
        
        // This lists the nearest player even when an explicit target is set.
        Transform nearestPlayer = FindNearestPlayer();
        Debug.Log($"Nearest Player: {(nearestPlayer != null ? nearestPlayer.name : "None")}");
    }
    
    /// <summary>
    /// Test attack animation
    /// </summary>
    [ContextMenu("Test Attack Animation")]
    public void TestAttackAnimation()
    {
        TriggerAttack();
    }
    
    /// <summary>
    /// Test reload animation
    /// </summary>
    [ContextMenu("Test Reload Animation")]
    public void TestReloadAnimation()
    {
        TriggerReload();
    }
    
    #endregion
}
