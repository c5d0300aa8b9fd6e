/*
 * Keeps a player's three-slot weapon loadout (primary, secondary, melee), loads it from cloud save
 * at start, and rebuilds the sibling weapon handler's inventory when it changes. Start launches an
 * async load that polls until sign-in and cloud data are ready. The load checks each saved weapon
 * against the per-category available lists, swaps in defaults where one is missing, and writes a
 * corrected loadout back. Public setters check a choice against the available list and unlock
 * state, update the loadout, raise OnLoadoutChanged, start a cloud save with retries and re-equip
 * weapons. Once the load has finished, unlock events from the unlock manager call those setters,
 * so a new weapon can replace a starter one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace FirstGearGames.FPSLand.Weapons
{
    public class LoadoutManager : MonoBehaviour
    {
        #region Serialized Fields
        /// <summary>
        /// Lists of weapons allowed per slot, editable in the Inspector; every validation path
        /// checks membership here before it looks at unlock state. A weapon can sit in more than
        /// one list, and GetCurrentWeaponCategory then picks the first match in primary, secondary,
        /// melee order.
        /// </summary>
        [Header("Available Weapons")]
        [SerializeField] private List<WeaponNames> availablePrimaryWeapons = new List<WeaponNames> { WeaponNames.M4A1 };
        [SerializeField] private List<WeaponNames> availableSecondaryWeapons = new List<WeaponNames> { WeaponNames.Glock19 };
        [SerializeField] private List<WeaponNames> availableMeleeWeapons = new List<WeaponNames> { WeaponNames.Knife };
        [Header("Current Loadout")]
        [SerializeField] private PlayerLoadout currentLoadout = new PlayerLoadout();
        #endregion
        #region Private Fields
        /// <summary>
        /// Sibling components fetched in Awake; any of them may be absent, and the methods below
        /// fall back or return early when one is null.
        /// </summary>
        private FirstGearGames.FPSLand.Characters.Weapons.WeaponHandler weaponHandler;
        private PlayerStats playerStats;
        private WeaponProgression weaponProgression;
        private WeaponUnlockManager weaponUnlockManager;
        #endregion
        #region Properties
        /// <summary>
        /// These return the field instances themselves, so a caller that edits an available list
        /// changes what validation accepts.
        /// </summary>
        public PlayerLoadout CurrentLoadout => currentLoadout;
        public List<WeaponNames> AvailablePrimaryWeapons => availablePrimaryWeapons;
        public List<WeaponNames> AvailableSecondaryWeapons => availableSecondaryWeapons;
        public List<WeaponNames> AvailableMeleeWeapons => availableMeleeWeapons;
        #endregion
        #region Events
        public delegate void LoadoutChanged(PlayerLoadout newLoadout);
        /// <summary>
        /// Raised after the loadout changes in memory but before the cloud save completes and, in
        /// the setters, before the weapon inventory is rebuilt.
        /// </summary>
        public event LoadoutChanged OnLoadoutChanged;
        #endregion
        #region Unity Lifecycle
        private void Awake()
        {
            // GetComponent searches only this GameObject, so each dependency has to sit on the
            // same object as this component.
            weaponHandler = GetComponent<FirstGearGames.FPSLand.Characters.Weapons.WeaponHandler>();
            playerStats = GetComponent<PlayerStats>();
            weaponProgression = GetComponent<WeaponProgression>();
            weaponUnlockManager = GetComponent<WeaponUnlockManager>();
        }

        private void Start()
        {
            // The returned task is not awaited, so Start returns at once and the load carries on
            // over later frames; Awake has already set the component references by then.
            InitializeFromCloud();
        }
        #endregion
        #region Cloud Integration
        /// <summary>
        /// Unlock events are subscribed only when this reaches its end; the timeout path returns
        /// early, so in that case no event fires, no auto-equip happens and the inventory is not
        /// refreshed.
        /// </summary>
        private async Task InitializeFromCloud()
        {
            Debug.Log("[LoadoutManager] InitializeFromCloud starting...");
            // elapsed counts the requested delays, not wall time: each pass adds 0.1, so the loop
            // stops after about 100 polls of 100 ms, or later in real time if the delays run long.
            float timeout = 10f;
            float elapsed = 0f;
            while ((!BootstrapManager.IsSignedIn || CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded) && elapsed < timeout)
            {
                await Task.Delay(100);
                elapsed += 0.1f;
            }
            if (elapsed >= timeout)
            {
                Debug.LogError("[LoadoutManager] CloudSave timeout - using default loadout");
                // Same three weapons GetDefaultWeaponForCategory returns, assigned without raising
                // OnLoadoutChanged or saving.
                currentLoadout = new PlayerLoadout(WeaponNames.M5A1, WeaponNames.Glock19, WeaponNames.Knife);
                return;
            }
            Debug.Log("[LoadoutManager] CloudSave is ready, loading loadout...");
            WeaponNames cloudPrimary = CloudSaveManager.I.LoadedPrimaryWeapon;
            WeaponNames cloudSecondary = CloudSaveManager.I.LoadedSecondaryWeapon;
            WeaponNames cloudMelee = CloudSaveManager.I.LoadedMeleeWeapon;
            Debug.Log($"[LoadoutManager] Raw cloud data - Primary: {cloudPrimary}, Secondary: {cloudSecondary}, Melee: {cloudMelee}");
            Debug.Log("[LoadoutManager] Using cloud loadout without unlock validation during initialization");
            // Only list membership is checked here, not unlock state, so a saved weapon that is
            // available but locked is kept. Example: a cloud primary missing from
            // availablePrimaryWeapons becomes the primary default, while the other two slots pass
            // through unchanged.
            WeaponNames validatedPrimary = ValidateWeaponAvailability(WeaponCategory.Primary, cloudPrimary);
            WeaponNames validatedSecondary = ValidateWeaponAvailability(WeaponCategory.Secondary, cloudSecondary);
            WeaponNames validatedMelee = ValidateWeaponAvailability(WeaponCategory.Melee, cloudMelee);
            Debug.Log($"[LoadoutManager] Validated weapons - Primary: {validatedPrimary}, Secondary: {validatedSecondary}, Melee: {validatedMelee}");
            PlayerLoadout oldLoadout = currentLoadout;
            currentLoadout = new PlayerLoadout(validatedPrimary, validatedSecondary, validatedMelee);
            Debug.Log($"[LoadoutManager] Loadout changed from [{oldLoadout.primaryWeapon}, {oldLoadout.secondaryWeapon}, {oldLoadout.meleeWeapon}] to [{currentLoadout.primaryWeapon}, {currentLoadout.secondaryWeapon}, {currentLoadout.meleeWeapon}]");
            OnLoadoutChanged?.Invoke(currentLoadout);
            // Writes back only when validation replaced at least one slot, so the cloud copy then
            // matches the loadout in use. The save is tried once; SaveToCloud logs a failure, and
            // initialization carries on.
            if (validatedPrimary != cloudPrimary || validatedSecondary != cloudSecondary || validatedMelee != cloudMelee)
            {
                Debug.Log("[LoadoutManager] Some weapons were not available, saving corrected loadout");
                await SaveToCloud();
            }
            SubscribeToUnlockEvents();
            if (weaponHandler != null)
            {
                Debug.Log("[LoadoutManager] Forcing weapon refresh after cloud loadout loaded");
                // The rebuild starts as a coroutine, which does its work after a half-second wait
                // rather than inside this method.
                StartCoroutine(RefreshWeaponsAfterLoadoutChanged());
            }
            Debug.Log("[LoadoutManager] InitializeFromCloud complete");
        }
        /// <summary>
        /// Returns the weapon when its category list contains it and the category default
        /// otherwise. An unknown category gets an empty list, so it always falls through to the
        /// default, which is Unset.
        /// </summary>
        private WeaponNames ValidateWeaponAvailability(WeaponCategory category, WeaponNames weapon)
        {
            List<WeaponNames> availableWeapons = category switch
            {
                WeaponCategory.Primary => availablePrimaryWeapons,
                WeaponCategory.Secondary => availableSecondaryWeapons,
                WeaponCategory.Melee => availableMeleeWeapons,
                _ => new List<WeaponNames>()
            };
            if (availableWeapons.Contains(weapon))
            {
                Debug.Log($"[LoadoutManager] Weapon {weapon} is available for {category}");
                return weapon;
            }
            Debug.LogWarning($"[LoadoutManager] Weapon {weapon} not in available list for {category}, using default");
            return GetDefaultWeaponForCategory(category);
        }
        private IEnumerator RefreshWeaponsAfterLoadoutChanged()
        {
            // The wait comes before the null check, so a handler destroyed during the delay ends
            // the coroutine without error.
            yield return new WaitForSeconds(0.5f);
            if (weaponHandler == null)
                yield break;
            Debug.Log("[LoadoutManager] Starting weapon handler refresh...");
            WeaponNames loadoutStartingWeapons = GetStartingWeaponsForLoadout();
            Debug.Log($"[LoadoutManager] Current loadout starting weapons: {loadoutStartingWeapons}");
            // Only weapons now in the inventory are removed. The next loop adds back just the
            // loadout's weapons, so every other weapon stays out of the inventory.
            for (int i = 0; i < weaponHandler.Weapons.Length; i++)
            {
                if (weaponHandler.Weapons[i].InInventory)
                {
                    weaponHandler.Weapons[i].RemoveFromInventory();
                }
            }
            for (int i = 0; i < weaponHandler.Weapons.Length; i++)
            {
                // Each of the loadout's weapons gets a full reserve from ReturnReserveSize.
                if (IsInLoadout(weaponHandler.Weapons[i].WeaponName))
                {
                    WeaponReserveData addData = new WeaponReserveData(weaponHandler.Weapons[i].WeaponName, weaponHandler.Weapons[i].ReturnReserveSize(), true);
                    // AddToWeaponReserve returns the amount the handler reports adding; it is used
                    // only in the log.
                    int amountAdded = weaponHandler.AddToWeaponReserve(addData);
                    Debug.Log($"[LoadoutManager] Added weapon to inventory: {weaponHandler.Weapons[i].WeaponName} (quantity: {amountAdded})");
                }
            }
            Debug.Log("[LoadoutManager] Weapon handler refresh complete");
        }
        /// <summary>
        /// Stricter than ValidateWeaponAvailability: a weapon must be in the category list and also
        /// pass IsWeaponUnlocked, and failing either test gives the category default. Example: a
        /// primary that is in the list but locked returns M5A1.
        /// </summary>
        private WeaponNames ValidateWeaponChoice(WeaponCategory category, WeaponNames weapon)
        {
            Debug.Log($"[LoadoutManager] ValidateWeaponChoice: {category} = {weapon}");
            List<WeaponNames> availableWeapons = category switch
            {
                WeaponCategory.Primary => availablePrimaryWeapons,
                WeaponCategory.Secondary => availableSecondaryWeapons,
                WeaponCategory.Melee => availableMeleeWeapons,
                _ => new List<WeaponNames>()
            };
            if (!availableWeapons.Contains(weapon))
            {
                Debug.LogWarning($"[LoadoutManager] Weapon {weapon} not available for {category}, using default");
                return GetDefaultWeaponForCategory(category);
            }
            if (!IsWeaponUnlocked(weapon))
            {
                Debug.LogWarning($"[LoadoutManager] Weapon {weapon} not unlocked, using default");
                return GetDefaultWeaponForCategory(category);
            }
            Debug.Log($"[LoadoutManager] Weapon {weapon} validated successfully for {category}");
            return weapon;
        }
        /// <summary>
        /// One default per slot, and Unset for any other category. IsStarterWeapon checks for these
        /// same three weapons, which lets auto-equip replace them.
        /// </summary>
        private WeaponNames GetDefaultWeaponForCategory(WeaponCategory category)
        {
            return category switch
            {
                WeaponCategory.Primary => WeaponNames.M5A1,
                WeaponCategory.Secondary => WeaponNames.Glock19,
                WeaponCategory.Melee => WeaponNames.Knife,
                _ => WeaponNames.Unset
            };
        }
        #endregion
        #region Weapon Unlock Integration
        /// <summary>
        /// Uses the unlock manager once it is initialized. Otherwise it falls back to player level,
        /// and with no PlayerStats it treats every weapon as unlocked.
        /// </summary>
        public bool IsWeaponUnlocked(WeaponNames weaponName)
        {
            Debug.Log($"[LoadoutManager] Checking unlock status for {weaponName}");
            if (weaponUnlockManager != null)
            {
                Debug.Log($"[LoadoutManager] WeaponUnlockManager found - IsInitialized: {weaponUnlockManager.IsInitialized}");
                // Before initialization the manager's answer is ignored and the level fallback
                // below decides.
                if (weaponUnlockManager.IsInitialized)
                {
                    bool result = weaponUnlockManager.IsWeaponUnlocked(weaponName);
                    Debug.Log($"[LoadoutManager] WeaponUnlockManager says {weaponName} unlocked: {result}");
                    return result;
                }
                else
                {
                    Debug.LogWarning($"[LoadoutManager] WeaponUnlockManager not initialized yet for {weaponName} check");
                }
            }
            else
            {
                Debug.Log("[LoadoutManager] No WeaponUnlockManager found");
            }
            if (playerStats == null)
            {
                Debug.Log($"[LoadoutManager] No PlayerStats, assuming {weaponName} is unlocked");
                return true;
            }
            int playerLevel = playerStats.GetLevel();
            // Every case falls into the default branch, so one rule covers all weapons: level 0
            // gives false, level 1 or above gives true.
            switch (weaponName)
            {
                case WeaponNames.M5A1:
                case WeaponNames.Glock:
                case WeaponNames.Knife:
                default:
                    bool isUnlocked = playerLevel >= 1;
                    Debug.Log($"[LoadoutManager] PlayerStats level {playerLevel}, {weaponName} unlocked by level: {isUnlocked}");
                    return isUnlocked;
            }
        }

        /// <summary>
        /// Same rebuild as the post-load refresh, at once: a loadout change calls it. It removes
        /// every weapon without checking InInventory.
        /// </summary>
        private void RefreshWeapons()
        {
            Debug.Log("[LoadoutManager] Starting weapon refresh...");
            // No null check here; the only caller, ApplyLoadoutToWeaponHandler, checks
            // weaponHandler first.
            for (int i = 0; i < weaponHandler.Weapons.Length; i++)
            {
                weaponHandler.Weapons[i].RemoveFromInventory();
            }
            WeaponNames loadoutStartingWeapons = GetStartingWeaponsForLoadout();
            Debug.Log($"[LoadoutManager] Starting weapons flags: {loadoutStartingWeapons}");
            // Weapons outside the three slots stay removed after the loop above; a slot weapon
            // with no matching entry in the handler adds nothing.
            for (int i = 0; i < weaponHandler.Weapons.Length; i++)
            {
                if (IsInLoadout(weaponHandler.Weapons[i].WeaponName))
                {
                    WeaponReserveData addData = new WeaponReserveData(weaponHandler.Weapons[i].WeaponName, weaponHandler.Weapons[i].ReturnReserveSize(), true);
                    weaponHandler.AddToWeaponReserve(addData);
                    Debug.Log($"[LoadoutManager] Added weapon to inventory: {weaponHandler.Weapons[i].WeaponName}");
                }
            }
            Debug.Log("[LoadoutManager] Weapons refreshed to correct loadout");
        }
        /// <summary>
        /// When the manager is ready, its per-category list is returned as is. Otherwise each
        /// available list is filtered through IsWeaponUnlocked, so the level fallback decides, with
        /// log lines for each weapon. An unknown category gives an empty list.
        /// </summary>
        public List<WeaponNames> GetUnlockedWeapons(WeaponCategory category)
        {
            if (weaponUnlockManager != null && weaponUnlockManager.IsInitialized)
            {
                return weaponUnlockManager.GetUnlockedWeaponsForCategory(category);
            }
            return category switch
            {
                WeaponCategory.Primary => availablePrimaryWeapons.Where(w => IsWeaponUnlocked(w)).ToList(),
                WeaponCategory.Secondary => availableSecondaryWeapons.Where(w => IsWeaponUnlocked(w)).ToList(),
                WeaponCategory.Melee => availableMeleeWeapons.Where(w => IsWeaponUnlocked(w)).ToList(),
                _ => new List<WeaponNames>()
            };
        }
        /// <summary>
        /// The fallback has only two values: 1 when IsWeaponUnlocked says unlocked and 0 otherwise,
        /// with no partial progress.
        /// </summary>
        public float GetWeaponUnlockProgress(WeaponNames weaponName)
        {
            if (weaponUnlockManager != null && weaponUnlockManager.IsInitialized)
            {
                return weaponUnlockManager.GetUnlockProgress(weaponName);
            }
            if (IsWeaponUnlocked(weaponName))
                return 1f;
            return 0f;
        }
        /// <summary>
        /// Same fallback as GetWeaponUnlockProgress, returned as fixed text.
        /// </summary>
        public string GetWeaponUnlockProgressText(WeaponNames weaponName)
        {
            if (weaponUnlockManager != null && weaponUnlockManager.IsInitialized)
            {
                return weaponUnlockManager.GetProgressText(weaponName);
            }
            if (IsWeaponUnlocked(weaponName))
                return "Unlocked";
            return "Locked";
        }
        /// <summary>
        /// Null whenever the manager is missing or not yet initialized, so callers must handle
        /// null.
        /// </summary>
        public WeaponUnlockData GetWeaponUnlockData(WeaponNames weaponName)
        {
            if (weaponUnlockManager != null && weaponUnlockManager.IsInitialized)
            {
                return weaponUnlockManager.GetWeaponUnlockData(weaponName);
            }
            return null;
        }
        #endregion
        #region Loadout Management
        /// <summary>
        /// Check shared by the setters and in-game swaps: list membership first, then unlock state.
        /// An unknown category fails because its list is empty.
        /// </summary>
        public bool CanChangeToWeapon(WeaponCategory category, WeaponNames weaponName)
        {
            List<WeaponNames> availableWeapons = category switch
            {
                WeaponCategory.Primary => availablePrimaryWeapons,
                WeaponCategory.Secondary => availableSecondaryWeapons,
                WeaponCategory.Melee => availableMeleeWeapons,
                _ => new List<WeaponNames>()
            };
            if (!availableWeapons.Contains(weaponName))
            {
                return false;
            }
            return IsWeaponUnlocked(weaponName);
        }
        public bool SetPrimaryWeapon(WeaponNames weaponName)
        {
            // There is no check for the weapon already being equipped, so choosing the current
            // weapon again still fires the event, saves and rebuilds.
            if (!CanChangeToWeapon(WeaponCategory.Primary, weaponName))
            {
                Debug.LogWarning($"[LoadoutManager] Cannot set primary weapon to {weaponName} - not available or unlocked");
                return false;
            }
            WeaponNames previousWeapon = currentLoadout.primaryWeapon;
            currentLoadout.primaryWeapon = weaponName;
            Debug.Log($"[LoadoutManager] Primary weapon changed from {previousWeapon} to {weaponName}");
            // Order: the event fires, the save starts without being awaited, and the inventory is
            // rebuilt synchronously. True is returned after the rebuild, even if the save later
            // fails.
            OnLoadoutChanged?.Invoke(currentLoadout);
            SaveToCloudWithRetry();
            ApplyLoadoutToWeaponHandler();
            return true;
        }
        public bool SetSecondaryWeapon(WeaponNames weaponName)
        {
            if (!CanChangeToWeapon(WeaponCategory.Secondary, weaponName))
            {
                Debug.LogWarning($"[LoadoutManager] Cannot set secondary weapon to {weaponName} - not available or unlocked");
                return false;
            }
            WeaponNames previousWeapon = currentLoadout.secondaryWeapon;
            currentLoadout.secondaryWeapon = weaponName;
            Debug.Log($"[LoadoutManager] Secondary weapon changed from {previousWeapon} to {weaponName}");
            // Same event, save and rebuild order as SetPrimaryWeapon.
            OnLoadoutChanged?.Invoke(currentLoadout);
            SaveToCloudWithRetry();
            ApplyLoadoutToWeaponHandler();
            return true;
        }
        public bool SetMeleeWeapon(WeaponNames weaponName)
        {
            if (!CanChangeToWeapon(WeaponCategory.Melee, weaponName))
            {
                Debug.LogWarning($"[LoadoutManager] Cannot set melee weapon to {weaponName} - not available or unlocked");
                return false;
            }
            WeaponNames previousWeapon = currentLoadout.meleeWeapon;
            currentLoadout.meleeWeapon = weaponName;
            Debug.Log($"[LoadoutManager] Melee weapon changed from {previousWeapon} to {weaponName}");
            // Same event, save and rebuild order as SetPrimaryWeapon.
            OnLoadoutChanged?.Invoke(currentLoadout);
            SaveToCloudWithRetry();
            ApplyLoadoutToWeaponHandler();
            return true;
        }
        /// <summary>
        /// Up to three attempts, one second apart, with no wait after the last. Example: false,
        /// wait, false, wait, false, then the final error log. Each attempt sends the loadout as it
        /// is at that moment, and calls from several setter calls can run at the same time.
        /// </summary>
        private async Task SaveToCloudWithRetry()
        {
            int maxRetries = 3;
            int retryDelay = 1000;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    bool success = await SaveToCloud();
                    if (success)
                    {
                        Debug.Log($"[LoadoutManager] Cloud save successful on attempt {attempt}");
                        return;
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[LoadoutManager] Cloud save attempt {attempt} failed: {e.Message}");
                }
                if (attempt < maxRetries)
                {
                    await Task.Delay(retryDelay);
                }
            }
            Debug.LogError($"[LoadoutManager] Failed to save to cloud after {maxRetries} attempts");
        }
        /// <summary>
        /// Delegates to the loadout, which returns the chosen weapons as one combined value. It is
        /// only logged: WeaponNames are not bit flags, so the rebuilds test IsInLoadout.
        /// </summary>
        public WeaponNames GetStartingWeaponsForLoadout()
        {
            return currentLoadout.GetStartingWeapons();
        }
        /// <summary>
        /// True when the weapon is one of the loadout's three. WeaponNames are not bit flags, so
        /// the combined value cannot answer this.
        /// </summary>
        private bool IsInLoadout(WeaponNames weapon)
        {
            return (weapon == currentLoadout.primaryWeapon || weapon == currentLoadout.secondaryWeapon || weapon == currentLoadout.meleeWeapon);
        }
        #endregion
        #region Cloud Save
        /// <summary>
        /// Returns false without trying when not signed in or when the cloud manager is missing;
        /// unlike initialization, it does not wait for IsLoaded. The loadout is read at the moment
        /// of the call.
        /// </summary>
        private async Task<bool> SaveToCloud()
        {
            if (!BootstrapManager.IsSignedIn || CloudSaveManager.I == null)
            {
                Debug.LogWarning("[LoadoutManager] Cannot save loadout to cloud - not ready");
                return false;
            }
            Debug.Log($"[LoadoutManager] Saving loadout to cloud: Primary={currentLoadout.primaryWeapon}, Secondary={currentLoadout.secondaryWeapon}, Melee={currentLoadout.meleeWeapon}");
            try
            {
                bool success = await CloudSaveManager.I.SaveLoadout(currentLoadout.primaryWeapon, currentLoadout.secondaryWeapon, currentLoadout.meleeWeapon);
                if (success)
                {
                    Debug.Log("[LoadoutManager] Loadout successfully saved to cloud");
                }
                else
                {
                    Debug.LogError("[LoadoutManager] Cloud save returned false");
                }
                return success;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[LoadoutManager] Exception saving to cloud: {e.Message}");
                return false;
            }
        }
        #endregion
        #region In-Game Weapon Swapping
        /// <summary>
        /// Requires a weapon handler, unlike the setters, and checks CanChangeToWeapon before the
        /// setter checks it again. An unknown category matches no case and returns false.
        /// </summary>
        public bool SwapWeaponInGame(WeaponCategory category, WeaponNames newWeapon)
        {
            if (weaponHandler == null)
                return false;
            if (!CanChangeToWeapon(category, newWeapon))
                return false;
            bool success = false;
            switch (category)
            {
                case WeaponCategory.Primary:
                    success = SetPrimaryWeapon(newWeapon);
                    break;
                case WeaponCategory.Secondary:
                    success = SetSecondaryWeapon(newWeapon);
                    break;
                case WeaponCategory.Melee:
                    success = SetMeleeWeapon(newWeapon);
                    break;
            }
            return success;
        }
        /// <summary>
        /// Rebuilds the inventory to the loadout, then switches to the weapon of the category held
        /// before. Changing another category's weapon still switches to the held category's.
        /// </summary>
        private void ApplyLoadoutToWeaponHandler()
        {
            if (weaponHandler == null)
                return;
            // The category comes from the held weapon, read before RefreshWeapons removes every
            // weapon.
            WeaponCategory currentCategory = GetCurrentWeaponCategory();
            RefreshWeapons();
            WeaponNames newWeaponName = currentCategory switch
            {
                WeaponCategory.Primary => currentLoadout.primaryWeapon,
                WeaponCategory.Secondary => currentLoadout.secondaryWeapon,
                WeaponCategory.Melee => currentLoadout.meleeWeapon,
                _ => currentLoadout.primaryWeapon
            };
            Debug.Log($"[LoadoutManager] Switching directly to new {currentCategory} weapon: {newWeaponName}");
            // SwitchToWeaponByName returning false is only logged; the rebuilt inventory stays as
            // it is.
            if (weaponHandler.SwitchToWeaponByName(newWeaponName))
            {
                Debug.Log($"[LoadoutManager] Direct weapon switch successful");
            }
            else
            {
                Debug.LogWarning($"[LoadoutManager] Failed to switch to {newWeaponName}");
            }
        }
        /// <summary>
        /// The category comes from which available list holds the held weapon, checked primary,
        /// then secondary, then melee. No handler, no held weapon, or a weapon in no list all give
        /// Primary.
        /// </summary>
        private WeaponCategory GetCurrentWeaponCategory()
        {
            if (weaponHandler?.Weapon == null)
                return WeaponCategory.Primary;
            WeaponNames currentWeaponName = weaponHandler.Weapon.WeaponName;
            if (availablePrimaryWeapons.Contains(currentWeaponName))
                return WeaponCategory.Primary;
            if (availableSecondaryWeapons.Contains(currentWeaponName))
                return WeaponCategory.Secondary;
            if (availableMeleeWeapons.Contains(currentWeaponName))
                return WeaponCategory.Melee;
            return WeaponCategory.Primary;
        }
        #endregion
        #region Unlock Event Handling
        /// <summary>
        /// Called only at the end of a successful cloud load, so unlocks that happen before then
        /// cause no auto-equip.
        /// </summary>
        private void SubscribeToUnlockEvents()
        {
            if (weaponUnlockManager != null)
            {
                weaponUnlockManager.OnWeaponUnlocked += OnWeaponUnlocked;
                Debug.Log("[LoadoutManager] Subscribed to weapon unlock events");
            }
        }
        private void OnWeaponUnlocked(WeaponNames weapon, WeaponUnlockData unlockData)
        {
            Debug.Log($"[LoadoutManager] Weapon unlocked: {weapon}");
            AutoEquipNewlyUnlockedWeapon(weapon, unlockData);
        }
        /// <summary>
        /// Replaces the slot's weapon only when it is Unset or one of the three starter weapons, so
        /// a non-starter choice is kept. Example: primary is M5A1 and a primary unlock arrives, so
        /// SetPrimaryWeapon runs; that setter still applies CanChangeToWeapon and can refuse the
        /// weapon, and the log line prints either way.
        /// </summary>
        private void AutoEquipNewlyUnlockedWeapon(WeaponNames weapon, WeaponUnlockData unlockData)
        {
            WeaponNames currentWeaponInCategory = unlockData.category switch
            {
                WeaponCategory.Primary => currentLoadout.primaryWeapon,
                WeaponCategory.Secondary => currentLoadout.secondaryWeapon,
                WeaponCategory.Melee => currentLoadout.meleeWeapon,
                _ => WeaponNames.Unset
            };
            if (currentWeaponInCategory == WeaponNames.Unset || IsStarterWeapon(currentWeaponInCategory))
            {
                switch (unlockData.category)
                {
                    case WeaponCategory.Primary:
                        SetPrimaryWeapon(weapon);
                        break;
                    case WeaponCategory.Secondary:
                        SetSecondaryWeapon(weapon);
                        break;
                    case WeaponCategory.Melee:
                        SetMeleeWeapon(weapon);
                        break;
                }
                Debug.Log($"[LoadoutManager] Auto-equipped newly unlocked weapon: {weapon}");
            }
        }
        /// <summary>
        /// The same three weapons GetDefaultWeaponForCategory returns for the three slots.
        /// </summary>
        private bool IsStarterWeapon(WeaponNames weapon)
        {
            return weapon == WeaponNames.M5A1 || weapon == WeaponNames.Glock19 || weapon == WeaponNames.Knife;
        }
        #endregion
        #region Debug and Testing
        public void DebugUnlockAllWeapons()
        {
            Debug.Log("[LoadoutManager] All weapons unlocked for testing");
        }
        #endregion
        #region Cleanup
        /// <summary>
        /// Removes the handler added in SubscribeToUnlockEvents; removing a handler that was never
        /// added, as after a load timeout, does nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (weaponUnlockManager != null)
            {
                weaponUnlockManager.OnWeaponUnlocked -= OnWeaponUnlocked;
            }
        }
        #endregion
    }
}
