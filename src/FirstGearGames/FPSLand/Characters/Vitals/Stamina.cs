using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Vitals
{
    public class Stamina : NetworkBehaviour
    {
        #region Public.
        public event System.Action<float, float> OnStaminaChanged;
        public event System.Action OnRespawned;
        public float CurrentStamina => _currentStamina;
        public float MaxStamina => _maxStamina;
        /// <summary>
        /// A max stamina of zero makes this divide by zero.
        /// </summary>
        public float StaminaPercent => _currentStamina / _maxStamina;
        public bool HasStamina => _currentStamina > 0f;
        #endregion

        #region Serialized.
        [Header("Stamina Settings")]
        [SerializeField] private float _maxStamina = 5.0f;
        [SerializeField] private float _drainRate = 1.0f; // Stamina per second while sprinting
        [SerializeField] private float _rechargeRate = 1.0f; // Stamina per second while not sprinting
        #endregion

        #region Private.
        /// <summary>
        /// Current stamina remaining.
        /// </summary>
        private float _currentStamina;
        private bool _isSprinting = false;
        #endregion

        public override void Awake()
        {
            base.Awake();
            InitializeStamina();
        }
        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Fired once here so listeners that subscribed before the network started get the
            // starting values.
            OnStaminaChanged?.Invoke(_currentStamina, _maxStamina);
        }

        private void InitializeStamina()
        {
            _currentStamina = _maxStamina;
        }

        private void Update()
        {
            // Only owner should manage stamina locally
            if (!IsOwner)
                return;

            UpdateStamina();
        }

        private void UpdateStamina()
        {
            float previousStamina = _currentStamina;

            // With max 5 and a drain rate of 1, half a second of sprinting leaves 4.5; the value
            // is clamped at zero.
            if (_isSprinting && _currentStamina > 0f)
            {
                _currentStamina = Mathf.Max(0f, _currentStamina - _drainRate * Time.deltaTime);
            }
            else if (!_isSprinting && _currentStamina < _maxStamina)
            {
                _currentStamina = Mathf.Min(_maxStamina, _currentStamina + _rechargeRate * Time.deltaTime);
            }



            // Notify UI if stamina changed
            if (previousStamina != _currentStamina)
            {
                OnStaminaChanged?.Invoke(_currentStamina, _maxStamina);
            }
        }

        public void StartSprinting()
        {
            _isSprinting = true;
        }

        public void StopSprinting()
        {
            _isSprinting = false;
        }

        public bool CanSprint()
        {
            return _currentStamina > 0f;
        }

        /// <summary>
        /// Restores stamina to maximum for this object and all observers.
        /// </summary>
        public void RestoreStamina()
        {
            _currentStamina = _maxStamina;
            // The sprint flag is cleared, so the caller must call StartSprinting again to resume
            // draining.
            _isSprinting = false; // Stop sprinting when stamina is restored
            
            // Notify local observers
            OnStaminaChanged?.Invoke(_currentStamina, _maxStamina);

            // If server, notify all clients
            if (IsServer)
            {
                ObserversRestoreStamina();
            }
        }

        public void Respawned()
        {
            OnRespawned?.Invoke();

            // If server, notify all clients
            if (IsServer)
            {
                ObserversRespawned();
            }
        }


        [ObserversRpc]
        private void ObserversRestoreStamina()
        {
            // Skip if this is the server (already updated)
            if (IsServer)
                return;

            RestoreStamina();
        }

        [ObserversRpc]
        private void ObserversRespawned()
        {
            // Skip if this is the server (already updated)
            if (IsServer)
                return;

            Respawned();
        }
    }
}
