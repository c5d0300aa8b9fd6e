using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.Managers.Global;
using FishNet.Object;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Motors
{
    /// <summary>
    /// Moves the owner's character from its input: WASD walks, Space jumps, Ctrl crouches and Shift
    /// sprints while stamina lasts. Disabled while the game is paused.
    /// </summary>
    public class Motor : NetworkBehaviour
    {
        #region Types.
        /// <summary>
        /// Input for one tick.
        /// </summary>
        public struct ReplicateData
        {
            public Vector3 WorldDirection;
            public Vector3 LocalDirection;
            public float Rotation;
            public ActionCodes ActionCodes;
        }

        /// <summary>
        /// Motor state the server uses to correct a client.
        /// </summary>
        public struct ReconcileData
        {
            public Vector3 Position;
            public float VerticalVelocity;
            public Vector3 ExternalForces;
            public bool IsSliding;
            public float SlideTimer;
            public bool IsCrouching;
        }
        #endregion

        #region Serialized.
        /// <summary>
        /// Walking speed in units per second.
        /// </summary>
        [Tooltip("Walking speed in units per second.")]
        [SerializeField]
        private float _moveRate = 4f;
        /// <summary>
        /// Speed multiplier while sprinting.
        /// </summary>
        [Tooltip("Speed multiplier while sprinting.")]
        [SerializeField]
        private float _sprintMultiplier = 1.6f;
        /// <summary>
        /// Speed multiplier while crouching.
        /// </summary>
        [Tooltip("Speed multiplier while crouching.")]
        [SerializeField]
        private float _crouchMultiplier = 0.5f;
        /// <summary>
        /// Upward velocity given by a jump.
        /// </summary>
        [Tooltip("Upward velocity given by a jump.")]
        [SerializeField]
        private float _jumpVelocity = 6f;
        /// <summary>
        /// Downward acceleration.
        /// </summary>
        [Tooltip("Downward acceleration.")]
        [SerializeField]
        private float _gravity = 20f;
        /// <summary>
        /// Distance kept from walls.
        /// </summary>
        [Tooltip("Distance kept from walls.")]
        [SerializeField]
        private float _radius = 0.4f;
        #endregion

        #region Private.
        /// <summary>
        /// Stamina spent by sprinting; sprinting is free without one.
        /// </summary>
        private Stamina _stamina;
        /// <summary>
        /// This character's health; a dead character does not move.
        /// </summary>
        private Health _health;
        /// <summary>
        /// Animation driver, if any.
        /// </summary>
        private AnimatorController _animatorController;
        /// <summary>
        /// Current vertical speed; negative falls.
        /// </summary>
        private float _verticalVelocity;
        /// <summary>
        /// True while standing on ground.
        /// </summary>
        private bool _isGrounded;
        /// <summary>
        /// True while sprinting.
        /// </summary>
        private bool _isSprinting;
        /// <summary>
        /// Set when stamina ran out; cleared once Shift is released.
        /// </summary>
        private bool _sprintExhausted;
        /// <summary>
        /// True while crouching.
        /// </summary>
        private bool _isCrouching;
        #endregion

        /// <summary>
        /// Height above the feet from which ground and walls are looked for.
        /// </summary>
        private const float CAST_HEIGHT = 0.5f;

        private void Start()
        {
            _stamina = GetComponent<Stamina>();
            _health = GetComponent<Health>();
            _animatorController = GetComponent<AnimatorController>();
        }

        private void OnDisable()
        {
            SetSprinting(false);
        }

        private void Update()
        {
            if (!IsOwner || (_health != null && _health.CurrentHealth <= 0))
                return;

            Move(BuildReplicateData(), Time.deltaTime);
        }

        /// <summary>
        /// Reads this frame's input.
        /// </summary>
        private ReplicateData BuildReplicateData()
        {
            Vector3 local = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) local.z += 1f;
            if (Input.GetKey(KeyCode.S)) local.z -= 1f;
            if (Input.GetKey(KeyCode.D)) local.x += 1f;
            if (Input.GetKey(KeyCode.A)) local.x -= 1f;
            local = local.normalized;

            ActionCodes codes = ActionCodes.None;
            if (local != Vector3.zero)
                codes |= ActionCodes.Move;
            if (Input.GetKeyDown(KeyCode.Space))
                codes |= ActionCodes.Jump;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                codes |= ActionCodes.Crouch;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                codes |= ActionCodes.Sprint;

            return new ReplicateData
            {
                WorldDirection = transform.TransformDirection(local),
                LocalDirection = local,
                Rotation = transform.eulerAngles.y,
                ActionCodes = codes
            };
        }

        /// <summary>
        /// Moves the character by one tick of input.
        /// </summary>
        private void Move(ReplicateData data, float delta)
        {
            _isCrouching = (data.ActionCodes & ActionCodes.Crouch) != 0;
            UpdateSprinting(data);

            float speed = _moveRate;
            if (_isSprinting)
                speed *= _sprintMultiplier;
            else if (_isCrouching)
                speed *= _crouchMultiplier;

            //Horizontal movement stops short of anything that blocks movement.
            Vector3 step = data.WorldDirection * (speed * delta);
            LayerMask blocking = GlobalManager.LayerManager.MovementBlockingLayers;
            Vector3 castOrigin = transform.position + Vector3.up * CAST_HEIGHT;
            if (step != Vector3.zero && Physics.Raycast(castOrigin, step.normalized, out RaycastHit _, step.magnitude + _radius, blocking))
                step = Vector3.zero;

            if (_isGrounded && !_isCrouching && (data.ActionCodes & ActionCodes.Jump) != 0)
            {
                _verticalVelocity = _jumpVelocity;
                _isGrounded = false;
                if (_animatorController != null)
                    _animatorController.Jump();
            }
            _verticalVelocity -= _gravity * delta;

            //Falls until ground is met below the feet.
            step.y = _verticalVelocity * delta;
            if (_verticalVelocity <= 0f && Physics.Raycast(castOrigin + new Vector3(step.x, 0f, step.z), Vector3.down, out RaycastHit ground, CAST_HEIGHT - step.y, blocking))
            {
                step.y = ground.point.y - transform.position.y;
                _verticalVelocity = 0f;
                _isGrounded = true;
            }
            else
            {
                _isGrounded = false;
            }

            transform.position += step;
            if (_animatorController != null)
                _animatorController.SetMovementDirection(data.LocalDirection);
        }

        /// <summary>
        /// Sprints while Shift is held, the character moves forward, is not crouching and has
        /// stamina. Once stamina runs out, Shift must be released before sprinting again.
        /// </summary>
        private void UpdateSprinting(ReplicateData data)
        {
            bool sprintHeld = (data.ActionCodes & ActionCodes.Sprint) != 0;
            if (!sprintHeld)
                _sprintExhausted = false;
            if (_stamina != null && _isSprinting && !_stamina.CanSprint())
            {
                _sprintExhausted = true;
                Debug.Log("[Motor] Out of stamina; sprint stopped.");
            }

            bool canSprint = (_stamina == null || _stamina.CanSprint()) && !_sprintExhausted;
            SetSprinting(sprintHeld && canSprint && data.LocalDirection.z > 0f && !_isCrouching);
        }

        /// <summary>
        /// Starts or stops sprinting, telling Stamina.
        /// </summary>
        private void SetSprinting(bool sprinting)
        {
            if (sprinting == _isSprinting)
                return;

            _isSprinting = sprinting;
            if (_stamina == null)
                return;
            if (sprinting)
                _stamina.StartSprinting();
            else
                _stamina.StopSprinting();
        }
    }
}
