using System;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Vitals
{
    /// <summary>
    /// Receives hits for one body zone and keeps the last attacker so damage can be credited; the
    /// multiplier is only exposed here and never applied in this class.
    /// </summary>
    public class Hitbox : MonoBehaviour
    {
        #region Public.
        /// <summary>
        /// Listeners get the raw damage passed to Hit and read Multiplier themselves.
        /// </summary>
        public event Action<Hitbox, int> OnHit;
        public Transform TopmostParent { get; private set; }
        #endregion

        #region Serialized.
        /// <summary>
        /// Amount of multiplier to apply towards normal damage when this hitbox is hit.
        /// </summary>
        [Tooltip("Amount of multiplier to apply towards normal damage when this hitbox is hit.")]
        [SerializeField]
        private float _multiplier = 1f;
        #endregion
        public void SetTopmostParent(Transform t) { TopmostParent = t; }



        #region Private.
        /// <summary>
        /// Last attacker to hit this Hitbox.
        /// </summary>
        private GameObject _lastAttacker = null;
        #endregion

        public GameObject LastAttacker => _lastAttacker;

        public float Multiplier => _multiplier;
        public void Hit(int damage)
        {
            // A hit with no attacker clears the previous one, so a stale attacker is never
            // credited for it.
            _lastAttacker = null;
            OnHit?.Invoke(this, damage);
        }
        public void Hit(GameObject attacker, int damage)
        {
            _lastAttacker = attacker;
            OnHit?.Invoke(this, damage);
        }
        public void ClearLastAttacker()
        {
            _lastAttacker = null;
        }

        /// <summary>
        /// Sets the Attacker as a game object.
        /// </summary>
        public void SetAttacker(GameObject attacker)
        {
            _lastAttacker = attacker;
        }
    }
}
