/*
 * Keeps XP and a level for each weapon of the owning player and persists them through the cloud
 * save. On the owner's client it waits for sign-in and loaded cloud data. It then seeds one entry
 * per WeaponNames value except Unset and overwrites those entries from the saved dictionaries.
 * Server-side hooks turn damage, kills and shots into XP and send the amount by TargetRpc to the
 * owner. The owner adds the XP, rolls over levels, asks WeaponSkinManager for unlocks, raises
 * OnWeaponXPChanged and saves every weapon entry.
 */
using UnityEngine;
using FishNet.Connection;
using FishNet.Object;
using FirstGearGames.FPSLand.Characters.Weapons;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FirstGearGames.FPSLand.Weapons
{
    [System.Serializable]
    public class WeaponXPData
    {
        public WeaponNames weaponName;
        public int xp;
        public int level;
        
        public WeaponXPData() { }
        public WeaponXPData(WeaponNames weapon, int xp = 0, int level = 1)
        {
            this.weaponName = weapon;
            this.xp = xp;
            this.level = level;
        }
    }

    public class WeaponProgression : NetworkBehaviour
    {
        public delegate void WeaponXPChanged(WeaponNames weapon, int newXP, int newLevel);
        /// <summary>
        /// Raised on the owning client after each grant, with XP already reduced to what is left
        /// past the last level-up.
        /// </summary>
        public event WeaponXPChanged OnWeaponXPChanged;

        /// <summary>
        /// Flat XP cost of every level; leftover XP carries into the next level.
        /// </summary>
        [Header("Weapon XP Settings")]
        [SerializeField] private int weaponXPToLevelUp = 50;
        /// <summary>
        /// Filled only on the owner; elsewhere it stays empty and the getters return their
        /// defaults.
        /// </summary>
        private List<WeaponXPData> weaponProgressionData = new List<WeaponXPData>();
        private WeaponHandler weaponHandler;

        public override void Awake()
        {
            base.Awake();
            weaponHandler = GetComponent<WeaponHandler>();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            if (base.IsOwner)
            {
                Debug.Log($"[WeaponProgression] OnStartClient for owner player {Owner?.ClientId}");
                InitFromCloud();

            }
            else
            {
                Debug.Log($"[WeaponProgression] OnStartClient for non-owner player {Owner?.ClientId}");
            }
        }

        private async Task InitFromCloud()
        {
            if (!base.IsOwner) return;

            // Defaults are laid down before the cloud values, so weapons missing from the save
            // keep level 1 and 0 XP.
            Debug.Log($"[WeaponProgression] InitFromCloud starting...");

            // wait for bootstrap/cloudsave
            while (!BootstrapManager.IsSignedIn || CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded)
                await Task.Yield();

            // default entries for all weapons
            InitializeDefaultWeapons();

            // load from cloud save
            LoadFromCloudSave();

            Debug.Log($"[WeaponProgression] Player {Owner?.ClientId} initialized with {weaponProgressionData.Count} weapons");
        }

        private void LoadFromCloudSave()
        {
            // Saved dictionaries are keyed by the enum name; saved names with no matching weapon
            // are ignored, and XP and level are restored independently.
            var xpDict = CloudSaveManager.I.LoadedWeaponXP;
            var levelDict = CloudSaveManager.I.LoadedWeaponLevels;

            foreach (var wpData in weaponProgressionData)
            {
                string weaponName = wpData.weaponName.ToString();

                // update xp
                if (xpDict.TryGetValue(weaponName, out int savedXP))
                {
                    wpData.xp = savedXP;
                }

                // update level
                if (levelDict.TryGetValue(weaponName, out int savedLevel))
                {
                    wpData.level = savedLevel;
                }
            }

            Debug.Log($"[WeaponProgression] Player {Owner?.ClientId} loaded weapon data from cloud: " +
                      $"{xpDict.Count} XP entries, {levelDict.Count} level entries");
        }

        private void InitializeDefaultWeapons()
        {
            // Clearing first means a repeated initialization rebuilds the entries instead of
            // duplicating them.
            weaponProgressionData.Clear();
            
            WeaponNames[] allWeapons = (WeaponNames[])System.Enum.GetValues(typeof(WeaponNames));
            foreach (WeaponNames weapon in allWeapons)
            {
                // skip Unset
                if (weapon == WeaponNames.Unset) continue;

                weaponProgressionData.Add(new WeaponXPData(weapon, 0, 1));
            }
        }

        [Server]
        public void GainWeaponXP(WeaponNames weaponName, int xpAmount)
        {
            // Sent to the object's owner, so only that client applies and saves the grant.
            TargetGainWeaponXP(base.Owner, weaponName, xpAmount);
        }

        [TargetRpc]
        private void TargetGainWeaponXP(NetworkConnection conn, WeaponNames weaponName, int xpAmount)
        {
            if (!base.IsOwner) return;

            // Before initialization finishes there is no entry, so the XP is logged and dropped.
            WeaponXPData data = GetWeaponData(weaponName);
            if (data == null)
            {
                Debug.LogWarning($"[WeaponProgression] Weapon {weaponName} not found!");
                return;
            }

            int oldXP = data.xp;
            int oldLevel = data.level;
            data.xp += xpAmount;

            // level up check
            bool leveledUp = false;
            // With the default cost of 50, 40 XP plus 65 gives 105; the loop runs twice and leaves
            // 5 XP and two levels gained.
            while (data.xp >= weaponXPToLevelUp)
            {
                data.xp -= weaponXPToLevelUp;
                data.level++;
                leveledUp = true;
            }

            // check for skin unlocks after level up
            if (leveledUp)
            {
                WeaponSkinManager skinManager = GetComponent<WeaponSkinManager>();
                if (skinManager != null)
                {
                    skinManager.CheckForNewUnlocks();
                }
            }
            
            Debug.Log($"[WeaponProgression] Player {Owner?.ClientId} - {weaponName}: +{xpAmount}XP | " +
                      $"XP {oldXP}→{data.xp}, Level {oldLevel}→{data.level}");

            OnWeaponXPChanged?.Invoke(weaponName, data.xp, data.level);
            
            // save to cloud after XP change
            SaveToCloud();
        }
        
        private async Task SaveToCloud()
        {
            // Skipped with a warning when not signed in or when the manager is missing; nothing
            // retries the save here.
            if (!base.IsOwner || !BootstrapManager.IsSignedIn || CloudSaveManager.I == null)
            {
                Debug.LogWarning($"[WeaponProgression] Player {Owner?.ClientId} cannot save to cloud - not ready");
                return;
            }

            Debug.Log($"[WeaponProgression] Player {Owner?.ClientId} saving weapon data");

            // build weapon data dictionaries
            Dictionary<string, int> weaponXP = new Dictionary<string, int>();
            Dictionary<string, int> weaponLevels = new Dictionary<string, int>();

            // The dictionaries are rebuilt from the whole list, so every weapon is saved and not
            // only the one that changed; account XP and level go back exactly as they were loaded.
            foreach (var wpData in weaponProgressionData)
            {
                string weaponName = wpData.weaponName.ToString();
                weaponXP[weaponName] = wpData.xp;
                weaponLevels[weaponName] = wpData.level;
            }

            // save to cloud through CloudSaveManager. Skins are left out (null keeps
            // them): WeaponSkinManager saves them itself, also a skin this same level-up unlocks.
            bool success = await CloudSaveManager.I.SaveWithSkins(
                CloudSaveManager.I.LoadedXP,
                CloudSaveManager.I.LoadedLevel,
                weaponXP,
                weaponLevels
            );

            if (success)
            {
                Debug.Log($"[WeaponProgression] Player {Owner?.ClientId} successfully saved {weaponXP.Count} weapon progressions to cloud");
            }
            else
            {
                Debug.LogWarning($"[WeaponProgression] Player {Owner?.ClientId} failed to save weapon progression to cloud");
            }
        }

        public WeaponXPData GetWeaponData(WeaponNames weaponName)
        {
            // Linear search that returns null when the weapon has no entry.
            return weaponProgressionData.FirstOrDefault(w => w.weaponName == weaponName);
        }

        public int GetWeaponLevel(WeaponNames weaponName)
        {
            // Falls back to level 1 here and to 0 XP below, matching the seeded defaults.
            return GetWeaponData(weaponName)?.level ?? 1;
        }

        public int GetWeaponXP(WeaponNames weaponName)
        {
            return GetWeaponData(weaponName)?.xp ?? 0;
        }

        // Call this when a shot hits (damage dealt)
        public void OnDamageDealt(WeaponNames weaponName, int damage)
        {
            if (!base.IsServer) return;
            
            // Integer division with a floor of 1: 35 damage gives 3 XP, and 5 damage gives 1.
            int xp = Mathf.Max(1, damage / 10);
            GainWeaponXP(weaponName, xp);
        }

        // Call this on kill
        public void OnKill(WeaponNames weaponName)
        {
            if (!base.IsServer) return;
            // A kill is worth a fixed 25, half a level at the default cost.
            GainWeaponXP(weaponName, 25);
            Debug.Log($"[WeaponProgression] Kill bonus: +25 XP to {weaponName}");
        }

        // Call this when weapon fires (for XP accumulation)
        public void OnWeaponFired(WeaponNames weaponName)
        {
            if (!base.IsServer) return;
            // Every shot grants 1 XP, and each grant starts a full cloud save on the owner.
            GainWeaponXP(weaponName, 1);
        }

        // for testing!!!
        [Server]
        public void DebugGainWeaponXP(WeaponNames weaponName, int amount = 10)
        {
            GainWeaponXP(weaponName, amount);
        }
    }
}
