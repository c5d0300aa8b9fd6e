using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Motors
{
    /// <summary>
    /// Passes the character's movement, aim and actions to its Animator as parameters.
    /// </summary>
    public class AnimatorController : MonoBehaviour
    {
        #region Serialized.
        /// <summary>
        /// Animator to drive; found in children when not assigned.
        /// </summary>
        [Tooltip("Animator to drive; found in children when not assigned.")]
        [SerializeField]
        private Animator _animator;
        #endregion

        #region Const.
        private const string WEAPON_INDEX_PARAMETER = "WeaponIndex";
        private const string HORIZONTAL_PARAMETER = "Horizontal";
        private const string FORWARD_PARAMETER = "Forward";
        private const string PITCH_PARAMETER = "Pitch";
        private const string JUMP_PARAMETER = "Jump";
        private const string RELOAD_PARAMETER = "Reload";
        private const string ATTACK_PARAMETER = "Attack";
        #endregion

        private void Awake()
        {
            if (_animator == null)
                _animator = GetComponentInChildren<Animator>();
            if (_animator == null)
                Debug.LogWarning($"[AnimatorController] No Animator found on {gameObject.name}.");
        }

        /// <summary>
        /// Sets which weapon the character holds.
        /// </summary>
        public void SetWeaponIndex(int index)
        {
            if (_animator != null)
                _animator.SetInteger(WEAPON_INDEX_PARAMETER, index);
        }

        /// <summary>
        /// Sets the local movement direction: x strafes, z goes forward.
        /// </summary>
        public void SetMovementDirection(Vector3 direction)
        {
            if (_animator == null)
                return;
            _animator.SetFloat(HORIZONTAL_PARAMETER, direction.x);
            _animator.SetFloat(FORWARD_PARAMETER, direction.z);
        }

        /// <summary>
        /// Sets the look pitch in degrees; negative looks up.
        /// </summary>
        public void SetPitch(float pitch)
        {
            if (_animator != null)
                _animator.SetFloat(PITCH_PARAMETER, pitch);
        }

        /// <summary>
        /// Plays the jump.
        /// </summary>
        public void Jump()
        {
            if (_animator != null)
                _animator.SetTrigger(JUMP_PARAMETER);
        }

        /// <summary>
        /// Plays the reload.
        /// </summary>
        public void Reload()
        {
            if (_animator != null)
                _animator.SetTrigger(RELOAD_PARAMETER);
        }

        /// <summary>
        /// Plays the attack.
        /// </summary>
        public void Attack()
        {
            if (_animator != null)
                _animator.SetTrigger(ATTACK_PARAMETER);
        }
    }
}
