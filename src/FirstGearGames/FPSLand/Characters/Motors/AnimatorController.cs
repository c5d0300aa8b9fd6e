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
        private const string WeaponIndexParameter = "WeaponIndex";
        private const string HorizontalParameter = "Horizontal";
        private const string ForwardParameter = "Forward";
        private const string PitchParameter = "Pitch";
        private const string JumpParameter = "Jump";
        private const string ReloadParameter = "Reload";
        private const string AttackParameter = "Attack";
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
                _animator.SetInteger(WeaponIndexParameter, index);
        }

        /// <summary>
        /// Sets the local movement direction: x strafes, z goes forward.
        /// </summary>
        public void SetMovementDirection(Vector3 direction)
        {
            if (_animator == null)
                return;
            _animator.SetFloat(HorizontalParameter, direction.x);
            _animator.SetFloat(ForwardParameter, direction.z);
        }

        /// <summary>
        /// Sets the look pitch in degrees; negative looks up.
        /// </summary>
        public void SetPitch(float pitch)
        {
            if (_animator != null)
                _animator.SetFloat(PitchParameter, pitch);
        }

        /// <summary>
        /// Plays the jump.
        /// </summary>
        public void Jump()
        {
            if (_animator != null)
                _animator.SetTrigger(JumpParameter);
        }

        /// <summary>
        /// Plays the reload.
        /// </summary>
        public void Reload()
        {
            if (_animator != null)
                _animator.SetTrigger(ReloadParameter);
        }

        /// <summary>
        /// Plays the attack.
        /// </summary>
        public void Attack()
        {
            if (_animator != null)
                _animator.SetTrigger(AttackParameter);
        }
    }
}
