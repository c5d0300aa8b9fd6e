using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Connection;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.GameModes;

namespace FirstGearGames.FPSLand.AI
{
    /// <summary>
    /// NavMesh bot that patrols, searches for enemies, fights from a shooting stance,
    /// recovers when stuck, and retaliates immediately when shot.
    /// </summary>
    public class SimpleNavMeshBot : NetworkBehaviour
    {
        [Header("Bot Configuration")]
        [SerializeField] private float _detectionRange = 35f;
        [SerializeField] private float _combatRange = 15f;           // Ideal fighting distance
        [SerializeField] private float _fieldOfView = 160f;
        [SerializeField] private float _shootingRange = 25f;
        
        [Header("Patrol")]
        [SerializeField] private float _patrolRadius = 20f;
        [SerializeField] private float _patrolWaitTime = 1.5f;
        [SerializeField] private float _stuckDetectionTime = 3f;     // Time before considered stuck
        
        [Header("Performance")]
        [SerializeField] private float _searchFrequency = 0.8f;
        [SerializeField] private int _maxTargetsToCheck = 10;
        
        [Header("Combat Behavior")]
        [SerializeField] private float _shootingStanceTime = 2f;
        [SerializeField] private float _maxShootingTime = 8f;        // Force exit after this time
        
        [Header("Debug")]
        [SerializeField] private bool _debugMode = false;            // Default false, enable with Right-click -> Enable Debug Mode
        [SerializeField] private bool _debugCombat = false;          // Combat debugging
        [SerializeField] private bool _enablePeriodicStatus = false; // Periodic status logging
        
        [Header("Shot Detection")]
        [SerializeField] private float _shotDetectionRange = 30f;   // Range to alert nearby friendly bots when shot
        [SerializeField] private float _underAttackPriorityTime = 5f; // How long to prioritize attacker after being shot
        [SerializeField] private bool _alertNearbyBots = true;      // Should this bot alert nearby friendlies when shot
        
        // Components
        private NavMeshAgent _navAgent;
        private Health _health;
        private PlayerTeam _playerTeam;
        private SimpleAIShooter _aiShooter;
        
        // State variables
        private Transform _currentTarget;
        private Vector3 _patrolDestination;
        private float _nextSearchTime;
        private float _nextRoamTime;
        private float _patrolWaitTimer;
        private bool _isInCombat;
        
        // Shooting stance tracking
        private bool _inShootingStance;
        private float _shootingStanceStartTime;
        private Vector3 _shootingPosition;
        
        // Under attack tracking
        private bool _isUnderAttack;
        private float _underAttackStartTime;
        private Transform _priorityAttacker;
        
        // Stuck detection
        private Vector3 _lastPosition;
        private float _stuckTimer;
        private bool _wasStuck;
        private const float STUCK_DISTANCE_THRESHOLD = 0.5f;
        
        // Debug
        private int _botId;
        private static int _globalBotCounter;
        
        // Status tracking
        private int _totalTargetsFound;
        private float _lastTargetTime;
        
        // Pause/Resume functionality for AI Training Tests
        private bool _isPaused = false;
        
        public void SetDebugMode(bool enabled)
        {
            _debugMode = enabled;
        }
        
        /// <summary>
        /// Pause AI behavior
        /// </summary>
        public void PauseAI()
        {
            _isPaused = true;
            if (_navAgent != null)
            {
                _navAgent.isStopped = true;
                // Zeroing the velocity stops the agent at once. isStopped alone lets it coast to a
                // halt.
                _navAgent.velocity = Vector3.zero;
            }
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} paused");
        }
        
        /// <summary>
        /// Resume AI behavior
        /// </summary>
        public void ResumeAI()
        {
            _isPaused = false;
            if (_navAgent != null)
                _navAgent.isStopped = false;
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} resumed");
        }
        
        /// <summary>
        /// Set search frequency (for performance testing)
        /// </summary>
        public void SetSearchFrequency(float frequency)
        {
            // Clamping keeps the interval between 0.3 s and 2 s. For example,
            // SetSearchFrequency(0.1f) stores 0.3.
            _searchFrequency = Mathf.Clamp(frequency, 0.3f, 2.0f);
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} search frequency set to {_searchFrequency:F2}s");
        }
        
        /// <summary>
        /// Set detection range (for performance testing)
        /// </summary>
        public void SetDetectionRange(float range)
        {
            // The range is clamped to 15–60 m. This also scales the 1.2x alert range and the 1.5x
            // counter-attack range.
            _detectionRange = Mathf.Clamp(range, 15f, 60f);
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} detection range set to {_detectionRange:F1}m");
        }
        
        public override void Awake()
        {
            base.Awake();
            
            // Get components
            _navAgent = GetComponent<NavMeshAgent>();
            _health = GetComponent<Health>();
            _playerTeam = GetComponent<PlayerTeam>();
            _aiShooter = GetComponent<SimpleAIShooter>();
            
            // The counter is static, so IDs are unique per process and in creation order. It is
            // never reset.
            _botId = _globalBotCounter++;
            _lastPosition = transform.position;
            
            if (_navAgent == null)
            {
                UnityEngine.Debug.LogError($"[AI Bot] No NavMeshAgent found on {name}!");
            }
            
            if (_aiShooter == null)
            {
                UnityEngine.Debug.LogError($"[AI Bot] No SimpleAIShooter found on {name}!");
            }
        }
        
        public override void OnStartServer()
        {
            base.OnStartServer();
            
            // Subscribe to events
            if (_health != null)
            {
                _health.OnDeath += OnBotDeath;
                _health.OnRespawned += OnBotRespawned;
            }
            
            // Start patrol
            SetNewPatrolDestination();
            
            // Stagger searches to prevent all bots searching same frame
            _nextSearchTime = Time.time + UnityEngine.Random.Range(0f, _searchFrequency);
            
            // Register with difficulty manager
            this.RegisterWithDifficultyManager();
            
            // Setup periodic status logging if enabled
            if (_enablePeriodicStatus)
            {
                // The first status log comes after 10 s, then one every 15 s, until Disable Debug
                // Mode cancels it.
                InvokeRepeating(nameof(LogPeriodicStatus), 10f, 15f); // Every 15 seconds
            }
            
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} initialized (ID: {_botId})");
        }
        
        private void OnDestroy()
        {
            // Unregister from difficulty manager
            if (AIDifficultyManager.Instance != null)
            {
                AIDifficultyManager.Instance.UnregisterBot(this);
            }
        }
        
        private void Update()
        {
            // Server only logic
            if (!IsServer || _health == null || _health.CurrentHealth <= 0)
                return;
            
            // Check if paused by AI Training Tests
            if (_isPaused)
                return;
            
            // Search for enemies at configurable frequency for performance
            if (Time.time >= _nextSearchTime)
            {
                SearchForEnemies();
                _nextSearchTime = Time.time + _searchFrequency;
            }
            
            // Handle different AI states
            UpdateBehavior();
            
            // Check if bot is stuck
            CheckStuckState();
            
            // Check if should roam when not in combat
            CheckRoam();
        }
        
        /// <summary>
        /// Called when this bot is shot by another entity.
        /// Immediately prioritizes the attacker and bypasses cooldowns
        /// </summary>
        public void OnShotAt(GameObject attacker)
        {
            if (attacker == null)
                return;
            
            UnityEngine.Debug.Log($"[AI Bot] {name} SHOT BY {attacker.name} - IMMEDIATE RESPONSE!");
            
            // Set attacker as priority target
            _priorityAttacker = attacker.transform;
            _currentTarget = _priorityAttacker;
            _isInCombat = true;
            _isUnderAttack = true;
            _underAttackStartTime = Time.time;
            
            // Force exit any shooting stance to prioritize retaliation
            ExitShootingStance();
            
            // Force immediate re-evaluation (bypasses search cooldown)
            _nextSearchTime = Time.time;
            
            // Alert nearby friendly bots if enabled
            if (_alertNearbyBots)
            {
                AlertNearbyBots(attacker);
            }
            
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} is now prioritizing attacker: {attacker.name}");
        }
        
        /// <summary>
        /// Alert nearby friendly bots about the threat
        /// </summary>
        private void AlertNearbyBots(GameObject threat)
        {
            if (threat == null)
                return;
            
            // Find nearby bots
            Collider[] nearbyColliders = Physics.OverlapSphere(transform.position, _shotDetectionRange);
            int alertedBots = 0;
            
            foreach (var collider in nearbyColliders)
            {
                SimpleNavMeshBot otherBot = collider.GetComponent<SimpleNavMeshBot>();
                // OverlapSphere can return several colliders of the same bot, so one bot may be
                // alerted and counted more than once.
                if (otherBot != null && otherBot != this)
                {
                    // Check if it's a friendly bot (not enemy)
                    if (IsFriendlyBot(otherBot))
                    {
                        otherBot.OnNearbyBotUnderAttack(threat);
                        alertedBots++;
                    }
                }
            }
            
            if (_debugMode && alertedBots > 0)
                UnityEngine.Debug.Log($"[AI Bot] {name} alerted {alertedBots} nearby friendly bots about {threat.name}");
        }
        
        /// <summary>
        /// Called when a nearby friendly bot is under attack
        /// </summary>
        public void OnNearbyBotUnderAttack(GameObject threat)
        {
            // An existing target blocks the alert, so a bot already fighting keeps its own target.
            // The alert also needs the threat within 1.2x detection range, 42 m by default, but
            // CanSeeTarget below limits it to the plain detection range anyway.
            if (threat == null || _currentTarget != null) // Don't interrupt if already in combat
                return;
            
            if (Vector3.Distance(transform.position, threat.transform.position) <= _detectionRange * 1.2f)
            {
                UnityEngine.Debug.Log($"[AI Bot] {name} alerted about nearby threat: {threat.name}");
                
                // Quick target check
                if (CanSeeTarget(threat.transform))
                {
                    _currentTarget = threat.transform;
                    _isInCombat = true;
                    ExitShootingStance();
                    
                    if (_debugMode)
                        UnityEngine.Debug.Log($"[AI Bot] {name} responding to nearby bot alert - targeting {threat.name}");
                }
            }
        }
        
        /// <summary>
        /// Determine if another bot is friendly (same team)
        /// </summary>
        private bool IsFriendlyBot(SimpleNavMeshBot otherBot)
        {
            // If either bot lacks a team, it is not friendly and is not alerted. This is the
            // opposite default from IsEnemy.
            if (_playerTeam == null || otherBot._playerTeam == null)
                return false;
            
            return _playerTeam.CurrentTeam == otherBot._playerTeam.CurrentTeam;
        }
        
        /// <summary>
        /// Search that checks a limited number of targets.
        /// Prioritizes a recent attacker over normal targeting.
        /// </summary>
        private void SearchForEnemies()
        {
            // *** PRIORITY: If under attack, check for attacker first ***
            if (_isUnderAttack && _priorityAttacker != null)
            {
                // Check if priority time has expired
                if (Time.time - _underAttackStartTime > _underAttackPriorityTime)
                {
                    _isUnderAttack = false;
                    _priorityAttacker = null;
                    
                    if (_debugMode)
                        UnityEngine.Debug.Log($"[AI Bot] {name} no longer prioritizing attacker (timeout)");
                }
                else if (IsValidTarget(_priorityAttacker))
                {
                    // Check if attacker is still within reasonable range
                    float distanceToAttacker = Vector3.Distance(transform.position, _priorityAttacker.position);
                    // Counter-attacks reach 1.5x the detection range, for example 52.5 m with the
                    // 35 m default. That is farther than normal acquisition. If the attacker is
                    // beyond it, the code falls through to the normal search while _isUnderAttack
                    // stays set until timeout.
                    if (distanceToAttacker <= _detectionRange * 1.5f) // Extended range for counter-attacks
                    {
                        _currentTarget = _priorityAttacker;
                        _isInCombat = true;
                        
                        // Time.time % 2f < _searchFrequency is true for about one search in every
                        // two-second window, so this log fires roughly every two seconds and not
                        // on every search. If _searchFrequency is 2 or more it fires on every
                        // search.
                        if (_debugMode && Time.time % 2f < _searchFrequency)
                            UnityEngine.Debug.Log($"[AI Bot] {name} still prioritizing attacker: {_priorityAttacker.name}");
                        
                        // Returning here keeps the attacker locked as the target. Without it the
                        // closest-target scan below could swap to a nearer enemy, or clear the
                        // target when the attacker fails field of view or line of sight.
                        return; // Don't do normal search while prioritizing attacker
                    }
                }
                else
                {
                    // Attacker is no longer valid
                    _isUnderAttack = false;
                    _priorityAttacker = null;
                    
                    if (_debugMode)
                        UnityEngine.Debug.Log($"[AI Bot] {name} priority attacker no longer valid");
                }
            }
            
            // *** NORMAL TARGET SEARCH (when not prioritizing attacker) ***
            Health[] allHealthComponents = FindObjectsOfType<Health>();
            
            Transform closestTarget = null;
            float closestDistance = float.MaxValue;
            int validTargetsFound = 0;
            int checksPerformed = 0;
            
            foreach (Health targetHealth in allHealthComponents)
            {
                // Performance limit: don't check too many entities
                if (checksPerformed >= _maxTargetsToCheck)
                    break;
                
                // Skip self or dead
                if (targetHealth.gameObject == gameObject || targetHealth.CurrentHealth <= 0)
                    continue;
                
                // Quick distance check first (cheapest test)
                float distance = Vector3.Distance(transform.position, targetHealth.transform.position);
                if (distance > _detectionRange)
                    continue;
                
                // Team check
                PlayerTeam targetTeam = targetHealth.GetComponent<PlayerTeam>();
                if (!IsEnemy(targetTeam))
                    continue;
                
                // Only enemies in range use up the check budget, which limits the costlier view
                // and sight tests below.
                checksPerformed++;
                
                // Field of view check
                if (!IsInFieldOfView(targetHealth.transform))
                    continue;
                
                // Line of sight check (most expensive, do last)
                if (!CanSeeTarget(targetHealth.transform))
                    continue;
                
                validTargetsFound++;
                
                // Check if this is the closest valid target
                if (distance < closestDistance)
                {
                    closestTarget = targetHealth.transform;
                    closestDistance = distance;
                }
            }
            
            // Update target
            if (closestTarget != null && closestTarget != _currentTarget)
            {
                _currentTarget = closestTarget;
                _isInCombat = true;
                _totalTargetsFound++;
                _lastTargetTime = Time.time;
                
                // Exit shooting stance when tracking new target
                ExitShootingStance();
                
                if (_debugMode)
                    UnityEngine.Debug.Log($"[AI Bot] {name} acquired target: {_currentTarget.name} at {closestDistance:F1}m");
            }
            else if (closestTarget == null && _currentTarget != null)
            {
                // Lost target
                if (_debugMode)
                    UnityEngine.Debug.Log($"[AI Bot] {name} lost target: {_currentTarget.name}");
                
                ClearCurrentTarget();
            }
            
            // Same throttling as above on a five-second window. With the default 0.8 s frequency
            // the condition is true for one search in about six.
            if (_debugMode && Time.time % 5f < _searchFrequency)
                UnityEngine.Debug.Log($"[AI Bot] {name} scan: {validTargetsFound} valid enemies of {checksPerformed} checked");
        }
        
        private bool IsInFieldOfView(Transform target)
        {
            Vector3 directionToTarget = (target.position - transform.position).normalized;
            float angle = Vector3.Angle(transform.forward, directionToTarget);
            return angle <= _fieldOfView / 2f;
        }
        
        private bool CanSeeTarget(Transform target)
        {
            if (target == null)
                return false;
            
            // Simple distance check
            float distance = Vector3.Distance(transform.position, target.position);
            if (distance > _detectionRange)
                return false;
            
            // Line of sight check using SimpleAIShooter method
            if (_aiShooter != null)
            {
                return _aiShooter.HasLineOfSight(target);
            }
            
            // Fallback: return true if in range
            return true;
        }
        
        private bool IsEnemy(PlayerTeam targetTeam)
        {
            // A missing team component on either side counts as an enemy. Entities without
            // PlayerTeam therefore become targets.
            if (_playerTeam == null || targetTeam == null)
                return true;
            
            TeamType myTeam = _playerTeam.CurrentTeam;
            TeamType theirTeam = targetTeam.CurrentTeam;
            
            // In FFA, everyone is enemy
            if (PersistentGameManager.Instance != null)
            {
                // When the game mode is not team-based everyone is an enemy, including teammates
                // with the same TeamType.
                return !PersistentGameManager.Instance.CurrentGameMode.IsTeamBased() || (myTeam != theirTeam);
            }
            
            // Default: different teams are enemies
            return myTeam != theirTeam;
        }
        
        /// <summary>
        /// Main behavior update with shooting stance logic
        /// </summary>
        private void UpdateBehavior()
        {
            // Only handle combat if we have an active target
            // Patrol switching is handled by CheckRoam()
            if (_isInCombat && _currentTarget != null)
            {
                HandleCombat();
            }
        }
        
        /// <summary>
        /// Combat behavior with shooting stance management
        /// </summary>
        private void HandleCombat()
        {
            if (_currentTarget == null || !IsValidTarget(_currentTarget))
            {
                ClearCurrentTarget();
                return;
            }
            
            float distanceToTarget = Vector3.Distance(transform.position, _currentTarget.position);
            
            // State machine: Normal and Shooting states
            bool shouldEnterShootingStance = !_inShootingStance && 
                distanceToTarget <= _shootingRange && 
                distanceToTarget >= 6f && // Don't stop too close
                CanSeeTarget(_currentTarget); // Need clear line of sight
            
            bool shouldExitShootingStance = _inShootingStance && (
                (Time.time - _shootingStanceStartTime > _maxShootingTime) || // Force exit for fresh decisions
                distanceToTarget > _shootingRange * 1.2f || // Target moved out of range
                distanceToTarget < 4f || // Too close for effective shooting
                !CanSeeTarget(_currentTarget) // Lost line of sight
            );
            
            // State transitions
            if (shouldEnterShootingStance)
            {
                EnterShootingStance();
            }
            else if (shouldExitShootingStance)
            {
                ExitShootingStance();
            }
            
            // Current state behavior
            if (!_inShootingStance)
            {
                // Normal state - position relative to target
                if (distanceToTarget > _combatRange)
                {
                    // Move closer
                    if (!_wasStuck && !_navAgent.pathPending)
                    {
                        _navAgent.SetDestination(_currentTarget.position);
                    }
                }
                else if (distanceToTarget < _combatRange * 0.5f)
                {
                    // Too close - back up
                    Vector3 backupDirection = (transform.position - _currentTarget.position).normalized;
                    NavMeshHit hit;
                    if (NavMesh.SamplePosition(transform.position + backupDirection * 3f, out hit, 5f, NavMesh.AllAreas))
                    {
                        _navAgent.SetDestination(hit.position);
                    }
                }
                else
                {
                    // At medium range - hold position
                    _navAgent.ResetPath();
                }
            }
            else
            {
                // Shooting state - stand still
                _navAgent.ResetPath();
                _navAgent.velocity = Vector3.zero;
            }
            
            // Face the target
            if (_inShootingStance || Vector3.Angle(transform.forward, _currentTarget.position - transform.position) > 45f)
            {
                Vector3 lookDirection = (_currentTarget.position - transform.position).normalized;
                // Flattening the direction keeps the bot upright. Near-vertical targets leave a
                // short vector, which the 0.1 magnitude check skips so LookRotation never gets a
                // zero vector.
                lookDirection.y = 0;
                
                if (lookDirection.magnitude > 0.1f)
                {
                    Quaternion lookRotation = Quaternion.LookRotation(lookDirection);
                    // Slower rotation in shooting stance
                    float rotationSpeed = _inShootingStance ? 2f : 4f;
                    // Slerp by deltaTime * speed is an exponential approach and never snaps. At 60
                    // fps with speed 2 it covers about 3% of the remaining angle per frame.
                    transform.rotation = Quaternion.Slerp(transform.rotation, lookRotation, Time.deltaTime * rotationSpeed);
                }
            }
            
            // Attack logic
            TryShoot();
            
            // This is true for at most one frame in each two-second window. A frame hitch that
            // skips the window means no log for that cycle.
            if (_debugCombat && Time.time % 2f < Time.deltaTime) // Every 2 seconds
            {
                UnityEngine.Debug.Log($"[Combat] {name} vs {_currentTarget.name}: dist={distanceToTarget:F1}m, shooting stance={_inShootingStance}");
            }
        }
        
        /// <summary>
        /// Enter shooting state
        /// </summary>
        private void EnterShootingStance()
        {
            _inShootingStance = true;
            _shootingStanceStartTime = Time.time;
            _shootingPosition = transform.position;
            
            // Stop movement completely for shooting (Shooting State)
            _navAgent.ResetPath();
            _navAgent.velocity = Vector3.zero;
            
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} ENTERED SHOOTING STANCE");
        }
        
        /// <summary>
        /// Exit shooting stance, return to Normal state
        /// </summary>
        private void ExitShootingStance()
        {
            _inShootingStance = false;
            
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} EXITED SHOOTING STANCE");
        }
        
        private void TryShoot()
        {
            if (_currentTarget == null || !IsValidTarget(_currentTarget))
            {
                ClearCurrentTarget();
                return;
            }
            
            if (_aiShooter == null)
                return;
            
            float distanceToTarget = Vector3.Distance(transform.position, _currentTarget.position);
            
            // Stop shooting if target goes out of range
            if (distanceToTarget > _shootingRange)
                return;
            
            // Attempt to shoot
            bool shot = _aiShooter.TryShoot(_currentTarget);
            
            if (shot)
            {
                if (_debugMode || _debugCombat)
                {
                    UnityEngine.Debug.Log($"[AI Bot] {name} fired at {_currentTarget.name}!");
                }
            }
        }
        
        /// <summary>
        /// Stuck detection and recovery
        /// </summary>
        private void CheckStuckState()
        {
            // Don't check stuck state while shooting (bot is supposed to stand still)
            if (_inShootingStance)
                return;
                
            float distanceMoved = Vector3.Distance(transform.position, _lastPosition);
            
            // The test also requires hasPath, so a bot holding position or waiting at a patrol
            // point never builds up stuck time.
            if (distanceMoved < STUCK_DISTANCE_THRESHOLD && _navAgent.hasPath)
            {
                _stuckTimer += Time.deltaTime;
                
                // _wasStuck makes recovery run once per stuck episode. It is reset only after the
                // bot moves at least 0.5 m from where the window began, or on respawn.
                if (_stuckTimer > _stuckDetectionTime && !_wasStuck)
                {
                    HandleStuckState();
                }
            }
            else
            {
                // Reset stuck timer when moving normally
                _stuckTimer = 0f;
                if (_wasStuck)
                {
                    _wasStuck = false;
                    if (_debugMode)
                        UnityEngine.Debug.Log($"[AI Bot] {name} unstuck");
                }
                // Distance is measured from where the stuck window began, not frame to frame, so
                // a bot walking under 0.5 m per frame is not counted as stuck.
                _lastPosition = transform.position;
            }
        }
        
        /// <summary>
        /// Handle stuck state with corrective actions
        /// </summary>
        private void HandleStuckState()
        {
            _wasStuck = true;
            
            if (_debugMode)
                UnityEngine.Debug.Log($"[AI Bot] {name} stuck - taking corrective action");
            
            // Exit shooting stance if stuck
            ExitShootingStance();
            
            // Clear problematic targets
            if (_isInCombat)
            {
                ClearCurrentTarget();
            }
            
            // Set new patrol destination
            SetNewPatrolDestination();
            
            // Force a quick nearby destination
            Vector3 randomOffset = UnityEngine.Random.insideUnitSphere * 3f;
            randomOffset.y = 0;
            Vector3 quickDestination = transform.position + randomOffset;
            
            NavMeshHit hit;
            if (NavMesh.SamplePosition(quickDestination, out hit, 5f, NavMesh.AllAreas))
            {
                _navAgent.SetDestination(hit.position);
            }
        }
        
        /// <summary>
        /// Roaming with cooldown and target conflict prevention
        /// </summary>
        private void CheckRoam()
        {
            // Don't roam if in combat
            if (_isInCombat)
                return;
            
            // Don't switch patrol destinations too frequently
            if (Time.time < _nextRoamTime)
                return;
            
            // Check if we've reached our patrol destination
            if (_patrolDestination != Vector3.zero && 
                Vector3.Distance(transform.position, _patrolDestination) < 3f)
            {
                _patrolWaitTimer += Time.deltaTime;
                
                if (_patrolWaitTimer > _patrolWaitTime)
                {
                    SetNewPatrolDestination();
                    _patrolWaitTimer = 0f;
                }
            }
            else if (!_navAgent.hasPath)
            {
                // A bot still walking to its patrol point keeps it; one with no path gets a new one
                _nextRoamTime = Time.time + 3f; // At least 3 seconds before switching again
                SetNewPatrolDestination();
            }
        }
        
        private void SetNewPatrolDestination()
        {
            // Try to find a valid random point within patrol radius
            for (int i = 0; i < 5; i++)
            {
                Vector3 randomDirection = UnityEngine.Random.insideUnitSphere;
                randomDirection.y = 0;
                randomDirection.Normalize();
                
                Vector3 randomPoint = transform.position + randomDirection * UnityEngine.Random.Range(_patrolRadius * 0.5f, _patrolRadius);
                
                NavMeshHit hit;
                if (NavMesh.SamplePosition(randomPoint, out hit, 10f, NavMesh.AllAreas))
                {
                    // Check if path is feasible
                    NavMeshPath path = new NavMeshPath();
                    // Only points with a complete path are accepted, so destinations on
                    // disconnected NavMesh islands are rejected. There are up to 5 attempts, each
                    // allocating a NavMeshPath.
                    if (_navAgent.CalculatePath(hit.position, path) && path.status == NavMeshPathStatus.PathComplete)
                    {
                        _patrolDestination = hit.position;
                        _navAgent.SetDestination(_patrolDestination);
                        
                        if (_debugMode)
                            UnityEngine.Debug.Log($"[AI Bot] {name} new patrol destination");
                        return;
                    }
                }
            }

            // No valid destination found - retry soon
            _nextRoamTime = Time.time + 1.5f;
        }
        
        private bool IsValidTarget(Transform target)
        {
            if (target == null)
                return false;
            
            // Check if target still exists with null safety
            try 
            {
                // Force a null test by accessing transform
                string name = target.name;
                
                // Check if target is still alive
                Health targetHealth = target.GetComponent<Health>();
                return targetHealth != null && targetHealth.CurrentHealth > 0;
            }
            catch
            {
                // Target was destroyed
                return false;
            }
        }
        
        private void ClearCurrentTarget()
        {
            _currentTarget = null;
            _isInCombat = false;
            // Don't clear priority attacker when losing normal target (shooting)
            // Only clear when attack on us, not when we attack
            if (!_isUnderAttack)
            {
                _priorityAttacker = null;
            }
            ExitShootingStance();
            
            // No immediate re-search; go back to patrol/roaming behavior
            
            // Add small cooldown before allowing new roam to prevent immediate re-acquisition
            _nextRoamTime = Time.time + 1.0f; // Brief pause before roaming again
        }
        
        private void OnBotDeath()
        {
            ClearCurrentTarget();
            if (_navAgent != null)
                _navAgent.ResetPath();
        }
        
        private void OnBotRespawned()
        {
            _isInCombat = false;
            ClearCurrentTarget();
            SetNewPatrolDestination();
            
            // Reset stuck state
            _wasStuck = false;
            _stuckTimer = 0f;
        }
        
        /// <summary>
        /// Periodic status logging to track bot behavior over time
        /// </summary>
        private void LogPeriodicStatus()
        {
            UnityEngine.Debug.Log($"[AI Status] {name}: Target={(_currentTarget?.name ?? "None")}, " +
                      $"Targets found={_totalTargetsFound}, Last target={Time.time - _lastTargetTime:F1}s ago");
        }
        
        /// <summary>
        /// Toggle debug mode for troubleshooting specific bots.
        /// </summary>
        [ContextMenu("Enable Debug Mode")]
        public void EnableDebugMode()
        {
            _debugMode = true;
            _debugCombat = true;
            UnityEngine.Debug.Log($"[AI Bot] Debug mode enabled for {name}");
        }
        
        [ContextMenu("Disable Debug Mode")]
        public void DisableDebugMode()
        {
            _debugMode = false;
            _debugCombat = false;
            _enablePeriodicStatus = false;
            CancelInvoke(); // The periodic status log is the only invoke
            UnityEngine.Debug.Log($"[AI Bot] Debug mode disabled for {name}");
        }
        
        /// <summary>
        /// Debug function to quickly check bot status.
        /// </summary>
        [ContextMenu("Bot Status Summary")]
        public void QuickStatus()
        {
            UnityEngine.Debug.Log($"\n=== {name} STATUS ===");
            UnityEngine.Debug.Log($"Current Target: {_currentTarget?.name ?? "None"}");
            UnityEngine.Debug.Log($"In Combat: {_isInCombat}");
            UnityEngine.Debug.Log($"In Shooting Stance: {_inShootingStance}");
            UnityEngine.Debug.Log($"Health: {_health?.CurrentHealth}/{_health?.MaximumHealth}");
            UnityEngine.Debug.Log($"Team: {_playerTeam?.CurrentTeam}");
            UnityEngine.Debug.Log($"Targets Found: {_totalTargetsFound}");
            UnityEngine.Debug.Log($"Last Target: {Time.time - _lastTargetTime:F1}s ago");
            UnityEngine.Debug.Log($"Detection Range: {_detectionRange:F1}m");
            UnityEngine.Debug.Log($"Search Frequency: {_searchFrequency:F2}s");
            UnityEngine.Debug.Log($"Is Stuck: {_wasStuck}");
            UnityEngine.Debug.Log($"==================");
        }
        
        /// <summary>
        /// Debug function to force immediate target search.
        /// </summary>
        [ContextMenu("Force Target Search")]
        public void ForceTargetSearch()
        {
            // Debug mode is forced on so the search logs its result. The caller's setting is
            // restored afterwards.
            bool originalDebug = _debugMode;
            _debugMode = true;
            
            UnityEngine.Debug.Log($"[AI Bot] Forcing target search for {name}...");
            SearchForEnemies();
            
            _debugMode = originalDebug;
        }
        
        /// <summary>
        /// Debug function to check shot detection status
        /// </summary>
        [ContextMenu("Debug Shot Detection Status")]
        public void DebugShotDetection()
        {
            UnityEngine.Debug.Log($"\n=== SHOT DETECTION STATUS ({name}) ===");
            UnityEngine.Debug.Log($"Under Attack: {_isUnderAttack}");
            UnityEngine.Debug.Log($"Priority Attacker: {_priorityAttacker?.name ?? "None"}");
            UnityEngine.Debug.Log($"Time Since Attack: {Time.time - _underAttackStartTime:F1}s");
            UnityEngine.Debug.Log($"Current Target: {_currentTarget?.name ?? "None"}");
            UnityEngine.Debug.Log($"Alert Range: {_shotDetectionRange:F1}m");
            UnityEngine.Debug.Log($"==========================================");
        }
    }
}
