using UnityEngine;

namespace FirstGearGames.FPSLand.Managers.Gameplay
{
    /// <summary>
    /// The map's spawn points, handed out in turn.
    /// </summary>
    public class SpawnManager : MonoBehaviour
    {
        #region Serialized.
        /// <summary>
        /// Spawn points; when none are assigned, this object's children are used.
        /// </summary>
        [Tooltip("Spawn points; when none are assigned, this object's children are used.")]
        [SerializeField]
        private Transform[] _spawnPoints = new Transform[0];
        #endregion

        #region Private.
        /// <summary>
        /// Index of the next spawn point to return.
        /// </summary>
        private int _nextIndex;
        #endregion

        /// <summary>
        /// Returns the next spawn point in turn, or null when there is none.
        /// </summary>
        public Transform ReturnSpawnPoint()
        {
            if (_spawnPoints == null || _spawnPoints.Length == 0)
            {
                _spawnPoints = new Transform[transform.childCount];
                for (int i = 0; i < _spawnPoints.Length; i++)
                    _spawnPoints[i] = transform.GetChild(i);
            }

            if (_spawnPoints.Length == 0)
            {
                Debug.LogWarning("[SpawnManager] No spawn points.");
                return null;
            }

            Transform result = _spawnPoints[_nextIndex % _spawnPoints.Length];
            _nextIndex = (_nextIndex + 1) % _spawnPoints.Length;
            return result;
        }
    }
}
