using GameKit.Utilities.ObjectPooling;
using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    /// <summary>
    /// Removes or pools its object once _delay seconds of scaled game time have passed since it was
    /// enabled.
    /// </summary>
    public class DestroyAfterDelay : MonoBehaviour
    {


        #region Serialized.
        /// <summary>
        /// How long after OnEnable to destroy this object
        /// </summary>
        [SerializeField]
        private float _delay = 0.5f;
        /// <summary>
        /// True to use the object pool to return or despawn this object.
        /// </summary>
        [SerializeField]
        private bool _usePool = false;
        #endregion

        #region Private.
        /// <summary>
        /// Time at which this object is destroyed; -1f while disabled.
        /// </summary>
        private float _destroyTime = 0f;
        #endregion

        private void OnEnable()
        {
            // Restarts on every enable, so a reused pooled object gets a full delay again.
            _destroyTime = Time.time + _delay;
        }

        private void OnDisable()
        {
            // Sentinel that Update checks before comparing times.
            _destroyTime = -1f;
        }


        private void Update()
        {
            if (_destroyTime == -1f)
                return;

            // Time.time stops while timeScale is 0, so a pause holds the object.
            if (Time.time < _destroyTime)
                return;

            if (_usePool)
                ObjectPool.Store(this.gameObject, true);
            else
                Destroy(this.gameObject);
        }

    }


}
