using FirstGearGames.FPSLand.Characters.Stats;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    /// <summary>
    /// Which weapons the player has unlocked, by the rules of the WeaponUnlockDatabase against
    /// the player's level and career stats. Sits beside LoadoutManager on the character.
    /// </summary>
    public class WeaponUnlockManager : MonoBehaviour
    {
        #region Public.
        public delegate void WeaponUnlocked(WeaponNames weapon, WeaponUnlockData unlockData);
        /// <summary>
        /// Called when a weapon becomes unlocked after the first check.
        /// </summary>
        public event WeaponUnlocked OnWeaponUnlocked;
        /// <summary>
        /// True once the unlocks have been worked out from the player's loaded stats.
        /// </summary>
        public bool IsInitialized { get; private set; }
        #endregion

        #region Serialized.
        /// <summary>
        /// Unlock rules of every weapon.
        /// </summary>
        [Tooltip("Unlock rules of every weapon.")]
        [SerializeField]
        private WeaponUnlockDatabase _unlockDatabase;
        #endregion

        #region Private.
        /// <summary>
        /// Player level source.
        /// </summary>
        private PlayerStats _playerStats;
        /// <summary>
        /// Kills and playtime source; optional.
        /// </summary>
        private PlayerCareerStats _careerStats;
        /// <summary>
        /// Weapons unlocked so far, including debug unlocks.
        /// </summary>
        private readonly HashSet<WeaponNames> _unlocked = new HashSet<WeaponNames>();
        #endregion

        private void Awake()
        {
            _playerStats = GetComponent<PlayerStats>();
            _careerStats = GetComponent<PlayerCareerStats>();
        }

        private void Update()
        {
            // The first check waits for the loaded level, so weapons owned from earlier sessions
            // do not count as newly unlocked.
            if (IsInitialized || _unlockDatabase == null)
                return;
            if (_playerStats != null && !_playerStats.IsInitialized)
                return;

            _unlockDatabase.Initialize();
            CheckUnlocks(false);
            IsInitialized = true;
            if (_playerStats != null)
                _playerStats.OnStatsChanged += CheckUnlocks;
            if (_careerStats != null)
                _careerStats.OnCareerStatsUpdated += CheckUnlocks;
            Debug.Log($"[WeaponUnlockManager] Initialized with {_unlocked.Count} unlocked weapon(s).");
        }

        private void OnDestroy()
        {
            if (_playerStats != null)
                _playerStats.OnStatsChanged -= CheckUnlocks;
            if (_careerStats != null)
                _careerStats.OnCareerStatsUpdated -= CheckUnlocks;
        }

        /// <summary>
        /// True when the weapon is unlocked. A weapon without unlock rules is never locked.
        /// </summary>
        public bool IsWeaponUnlocked(WeaponNames weapon)
        {
            return (_unlocked.Contains(weapon) || GetWeaponUnlockData(weapon) == null);
        }

        /// <summary>
        /// Unlocked weapons of a category.
        /// </summary>
        public List<WeaponNames> GetUnlockedWeaponsForCategory(WeaponCategory category)
        {
            if (_unlockDatabase == null)
                return new List<WeaponNames>();
            return _unlockDatabase.GetWeaponsForCategory(category)
                .Select(d => d.weaponName)
                .Where(IsWeaponUnlocked)
                .ToList();
        }

        /// <summary>
        /// Progress towards unlocking a weapon, 0 to 1.
        /// </summary>
        public float GetUnlockProgress(WeaponNames weapon)
        {
            WeaponUnlockData data = GetWeaponUnlockData(weapon);
            if (data == null || _unlocked.Contains(weapon))
                return 1f;
            return _unlockDatabase.GetUnlockProgress(data, ReturnUnlockStats());
        }

        /// <summary>
        /// Progress text such as "Level 5/10".
        /// </summary>
        public string GetProgressText(WeaponNames weapon)
        {
            WeaponUnlockData data = GetWeaponUnlockData(weapon);
            if (data == null)
                return "Unlocked";
            if (_unlocked.Contains(weapon) && !data.isDefaultWeapon)
                return "Unlocked";
            return _unlockDatabase.GetProgressText(data, ReturnUnlockStats());
        }

        /// <summary>
        /// Unlock rules of a weapon; null when it has none.
        /// </summary>
        public WeaponUnlockData GetWeaponUnlockData(WeaponNames weapon)
        {
            return (_unlockDatabase == null) ? null : _unlockDatabase.GetWeaponUnlockData(weapon);
        }

        /// <summary>
        /// Unlocks a weapon for this session whatever its rules say.
        /// </summary>
        public void DebugUnlockWeapon(WeaponNames weapon)
        {
            Unlock(weapon, true);
        }

        /// <summary>
        /// Unlocks every weapon whose rules the player now meets.
        /// </summary>
        private void CheckUnlocks()
        {
            CheckUnlocks(true);
        }

        /// <summary>
        /// Unlocks every weapon whose rules the player meets, announcing new ones when notify.
        /// </summary>
        private void CheckUnlocks(bool notify)
        {
            foreach (WeaponNames weapon in _unlockDatabase.GetUnlockableWeapons(ReturnUnlockStats()))
                Unlock(weapon, notify);
        }

        /// <summary>
        /// Adds a weapon to the unlocked set and announces it when it is new and notify is true.
        /// </summary>
        private void Unlock(WeaponNames weapon, bool notify)
        {
            if (!_unlocked.Add(weapon) || !notify)
                return;
            Debug.Log($"[WeaponUnlockManager] Unlocked {weapon}.");
            WeaponUnlockData data = GetWeaponUnlockData(weapon);
            if (data != null)
                OnWeaponUnlocked?.Invoke(weapon, data);
        }

        /// <summary>
        /// The player's numbers the unlock rules are checked against.
        /// </summary>
        private WeaponUnlockStats ReturnUnlockStats()
        {
            WeaponUnlockStats stats = new WeaponUnlockStats();
            if (_playerStats != null)
                stats.playerLevel = _playerStats.GetLevel();
            if (_careerStats != null && _careerStats.CareerStats != null)
            {
                stats.totalKills = _careerStats.CareerStats.totalKills;
                stats.playtimeHours = _careerStats.CareerStats.totalPlaytimeHours;
                foreach (KeyValuePair<WeaponNames, WeaponStats> pair in _careerStats.GetAllCareerWeaponStats())
                    stats.weaponKills[pair.Key] = pair.Value.kills;
            }
            return stats;
        }
    }
}
