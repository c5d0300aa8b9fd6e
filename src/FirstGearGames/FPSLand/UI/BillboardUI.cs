using FirstGearGames.FPSLand.Clients;
using FishNet.Object;
using UnityEngine;

namespace FirstGearGames.FPSLand.UI
{
    /// <summary>
    /// Turns a world-space element to face the local player's camera, with optional axis locks and
    /// smoothing.
    /// </summary>
    public class BillboardUI : MonoBehaviour
    {
        [Header("Billboard Settings")]
        [SerializeField] private bool _faceCamera = true;
        [SerializeField] private bool _lockYAxis = false;
        [SerializeField] private bool _lockXAxis = false;
        [SerializeField] private bool _lockZAxis = false;
        [SerializeField] private bool _autoFindCamera = true;
        
        [Header("Camera Reference")]
        [SerializeField] private Camera _targetCamera;
        
        [Header("Performance")]
        [SerializeField] private bool _smoothRotation = false;

        
        [SerializeField] private float _rotationSpeed = 5f;
        
        private Camera _cachedCamera;
        private Transform _cameraTransform;

        private void Start()
        {
            // Auto-find camera if not set
            if (_targetCamera == null && _autoFindCamera)
                FindTargetCamera();
                
            CacheCamera();
        }

        private void Update()
        {
            if (!_faceCamera || _cameraTransform == null)
                return;
            
            FaceCamera();
        }

        /// <summary>
        /// Find the local player's camera
        /// </summary>
        private void FindTargetCamera()
        {
            // Try to find local player's camera
            CustomPlayerSpawner spawner = FindObjectOfType<CustomPlayerSpawner>();
            // Only the owning client's spawner points at the local player's character, whose child
            // camera is preferred.
            if (spawner != null && spawner.IsOwner)
            {
                // This is the local player
                NetworkObject spawnedPlayer = spawner.SpawnedCharacterData?.NetworkObject;
                if (spawnedPlayer != null)
                {
                    _targetCamera = spawnedPlayer.GetComponentInChildren<Camera>();
                }
            }
            
            // Fallback to main camera
            if (_targetCamera == null)
                _targetCamera = Camera.main;
            
            // Last resort - any camera
            if (_targetCamera == null)
                _targetCamera = FindObjectOfType<Camera>();
        }

        /// <summary>
        /// Cache references for performance
        /// </summary>
        private void CacheCamera()
        {
            if (_targetCamera != null)
            {
                _cachedCamera = _targetCamera;
                _cameraTransform = _targetCamera.transform;
            }
            else
            {
                _cachedCamera = null;
                _cameraTransform = null;
            }
        }

        /// <summary>
        /// Make the UI element face the camera
        /// </summary>
        private void FaceCamera()
        {
            if (_cameraTransform == null)
                return;
            
            // Calculate direction to camera
            Vector3 directionToCamera = _cameraTransform.position - transform.position;
            
            // Apply axis constraints
            if (_lockYAxis) directionToCamera.y = 0f;
            // Zeroing a component flattens the look direction; locking Y keeps the element upright
            // while it turns only around the vertical axis.
            if (_lockXAxis) directionToCamera.x = 0f;
            if (_lockZAxis) directionToCamera.z = 0f;
            
            // Don't rotate if direction is zero (camera is at same position)
            if (directionToCamera.magnitude < 0.001f)
                return;
            
            // Get target rotation
            Quaternion targetRotation = Quaternion.LookRotation(-directionToCamera, Vector3.up);
            
            // Apply rotation
            if (_smoothRotation)
            {
                // Smooth interpolation
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, 
                    targetRotation, 
                    Time.deltaTime * _rotationSpeed
                );
            }
            else
            {
                // Immediate rotation (better performance)
                transform.rotation = targetRotation;
            }
        }
        

        /// <summary>
        /// Force immediate camera facing (useful for manual triggering)
        /// </summary>
        public void ForceFaceCamera()
        {
            // Re-find camera if needed
            if (_targetCamera == null && _autoFindCamera)
            {
                FindTargetCamera();
                CacheCamera();
            }
            
            FaceCamera();
        }

        /// <summary>
        /// Handle camera changes (useful for respawning/camera switching)
        /// </summary>
        private void LateUpdate()
        {
            // Check if camera reference is stale
            if (_cachedCamera == null && _autoFindCamera)
            {
                // This search runs every frame for as long as no camera is found.
                FindTargetCamera();
                CacheCamera();
            }
        }

        /// <summary>
        /// Enable or disable billboard effect
        /// </summary>
        public void SetBillboardEnabled(bool enabled)
        {
            _faceCamera = enabled;
        }

        /// <summary>
        /// Get current target camera
        /// </summary>
        public Camera GetTargetCamera()
        {
            return _targetCamera;
        }

        // Public property for target camera
        public Camera targetCamera
        {
            get => _targetCamera;
            set
            {
                _targetCamera = value;
                // Recaching keeps the transform in step with the new camera; assigning null stops
                // facing until a later lookup succeeds.
                CacheCamera();
            }
        }
    }
}
