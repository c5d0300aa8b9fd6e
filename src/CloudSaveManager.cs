/*
 * Keeps one persistent copy of the player's progression (XP, level, per-weapon XP and levels, skin
 * unlocks, equipped skins, loadout and career statistics) in memory and moves it to and from Unity
 * Cloud Save. LoadPlayerData reads every key in one request and rebuilds the in-memory cache from
 * it. The save methods each build a key-to-value map from their arguments, falling back to cached
 * values for some keys, write that map with SaveAsync, and then copy what they wrote back into the
 * cache. Because JsonUtility cannot serialize dictionaries or these stats types directly, nested
 * wrapper classes flatten them into parallel arrays before they are stored as JSON strings.
 * Callers must be signed in, and should load after sign-in and before saving so the cache
 * fallbacks hold stored data rather than defaults.
 */
using UnityEngine;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.FPSLand.Characters.Stats;

/// <summary>
/// Manages player data in Unity Cloud Save
/// Includes career stats persistence
/// </summary>
public class CloudSaveManager : MonoBehaviour
{
    /// <summary>
    /// Singleton reference set in Awake. The first instance to wake keeps it for the rest of the
    /// session; any later instance destroys its own GameObject.
    /// </summary>
    public static CloudSaveManager I { get; private set; }

    /// <summary>
    /// In-memory cache of the stored values. The save methods read these as fallbacks, so their
    /// contents decide what gets written back for keys a caller leaves out.
    /// </summary>
    private int loadedXP;
    private int loadedLevel = 1;
    /// <summary>
    /// Loadout defaults. Load only overwrites these when a loadout key exists and parses, so
    /// otherwise a previous session value or these defaults stay in place.
    /// </summary>
    private WeaponNames loadedPrimaryWeapon = WeaponNames.M5A1;
    private WeaponNames loadedSecondaryWeapon = WeaponNames.Glock19;
    private WeaponNames loadedMeleeWeapon = WeaponNames.Knife;
    /// <summary>
    /// These dictionaries are exposed directly through the Loaded* properties. Load and the save
    /// methods replace them with new instances, so a reference a caller keeps from before a load or
    /// save no longer tracks the cache.
    /// </summary>
    private Dictionary<string, int> loadedWeaponXP = new Dictionary<string, int>();
    private Dictionary<string, int> loadedWeaponLevels = new Dictionary<string, int>();
    private Dictionary<string, int> loadedSkinData = new Dictionary<string, int>();
    private Dictionary<string, string> loadedEquippedSkins = new Dictionary<string, string>();

    // Career stats
    private OverallStats loadedCareerStats = new OverallStats();
    /// <summary>
    /// Career stats are keyed by string. The strings are whatever keys callers pass to
    /// SaveWithCareerStats, and the same keys come back on load.
    /// </summary>
    private Dictionary<string, WeaponStats> loadedCareerWeaponStats = new Dictionary<string, WeaponStats>();
    private Dictionary<string, GameModeStats> loadedCareerGameModeStats = new Dictionary<string, GameModeStats>();
    // True while the career stats cache holds the stored stats: after a load that succeeded or a
    // save that wrote them.
    private bool careerStatsLoaded;

    /// <summary>
    /// Cloud Save key names. Load and every save must use the same strings; renaming one would
    /// leave data stored under the old key unread.
    /// </summary>
    private const string XP_KEY = "player_xp";
    private const string LVL_KEY = "player_level";
    private const string LOADOUT_PRIMARY_KEY = "player_loadout_primary";
    private const string LOADOUT_SECONDARY_KEY = "player_loadout_secondary";
    private const string LOADOUT_MELEE_KEY = "player_loadout_melee";
    private const string WEAPON_XP_KEY = "weapon_xp_data";
    private const string WEAPON_LEVELS_KEY = "weapon_levels_data";
    private const string SKIN_UNLOCK_KEY = "skin_unlock_data";
    private const string EQUIPPED_SKINS_KEY = "equipped_skins_data";

    // Career stats keys
    private const string CAREER_OVERALL_STATS_KEY = "career_overall_stats";
    /// <summary>
    /// The per-weapon and per-mode career keys are written only by SaveWithCareerStats. The other
    /// save methods leave them untouched.
    /// </summary>
    private const string CAREER_WEAPON_STATS_KEY = "career_weapon_stats";
    private const string CAREER_GAMEMODE_STATS_KEY = "career_gamemode_stats";

    /// <summary>
    /// Static events, so subscribers stay attached regardless of which instance is the singleton.
    /// Load raises the load events. Save, SaveWithSkins and SaveWithCareerStats raise the save
    /// events. SaveLoadout raises none.
    /// </summary>
    public static System.Action OnLoadStarted;
    public static System.Action OnLoadCompleted;
    public static System.Action<string> OnLoadFailed;
    public static System.Action OnSaveCompleted;
    public static System.Action<string> OnSaveFailed;

    // Public properties for accessing loaded data
    public WeaponNames LoadedPrimaryWeapon => loadedPrimaryWeapon;
    public WeaponNames LoadedSecondaryWeapon => loadedSecondaryWeapon;
    public WeaponNames LoadedMeleeWeapon => loadedMeleeWeapon;

    /// <summary>
    /// Update career stats cache in memory (doesn't save to cloud immediately)
    /// </summary>
    public void UpdateCareerStatsCache(OverallStats newStats)
    {
        // Copies each field into the existing cached object rather than replacing the reference.
        // Anyone holding LoadedCareerStats sees the new numbers. After SaveWithCareerStats the
        // cached object is the caller's own instance, so this also changes that instance. It
        // writes nothing to the cloud, and it does not set careerStatsLoaded, so SaveWithSkins
        // only persists these numbers if a load or a career save has already set that flag.
        loadedCareerStats.totalKills = newStats.totalKills;
        loadedCareerStats.totalHeadshots = newStats.totalHeadshots;
        loadedCareerStats.totalDeaths = newStats.totalDeaths;
        loadedCareerStats.totalMatches = newStats.totalMatches;
        loadedCareerStats.totalWins = newStats.totalWins;
        loadedCareerStats.totalPlaytimeHours = newStats.totalPlaytimeHours;
        loadedCareerStats.totalDamageDealt = newStats.totalDamageDealt;
        loadedCareerStats.totalDamageReceived = newStats.totalDamageReceived;
        loadedCareerStats.humanKills = newStats.humanKills;
        loadedCareerStats.botKills = newStats.botKills;
        loadedCareerStats.deathsByHumans = newStats.deathsByHumans;
        loadedCareerStats.deathsByBots = newStats.deathsByBots;
        loadedCareerStats.primaryKills = newStats.primaryKills;
        loadedCareerStats.secondaryKills = newStats.secondaryKills;
        loadedCareerStats.meleeKills = newStats.meleeKills;
        loadedCareerStats.grenadeKills = newStats.grenadeKills;

        // Only two of the copied fields are logged, as a quick check that a match result reached
        // the cache.
        Debug.Log($"[CloudSave] Career stats cache updated - Matches: {loadedCareerStats.totalMatches}, Wins: {loadedCareerStats.totalWins}");
    }

    /// <summary>
    /// Becomes true after any load attempt that reaches the service, whether it succeeds or fails,
    /// and after ResetToDefaults. It becomes false only through ClearLoadedState. It does not mean
    /// the data came from the cloud; careerStatsLoaded is closer to that.
    /// </summary>
    public bool IsLoaded { get; private set; } = false;

    public int LoadedXP => loadedXP;
    public int LoadedLevel => loadedLevel;
    /// <summary>
    /// Each property returns the live cached dictionary, not a copy. Changing it changes what the
    /// fallback paths in Save and SaveWithCareerStats write next.
    /// </summary>
    public Dictionary<string, int> LoadedWeaponXP => loadedWeaponXP;
    public Dictionary<string, int> LoadedWeaponLevels => loadedWeaponLevels;
    public Dictionary<string, int> LoadedSkinData => loadedSkinData;
    public Dictionary<string, string> LoadedEquippedSkins => loadedEquippedSkins;

    // Career stats accessors
    public OverallStats LoadedCareerStats => loadedCareerStats;
    /// <summary>
    /// These are also live references into the cache and may be empty when no career data has been
    /// stored.
    /// </summary>
    public Dictionary<string, WeaponStats> LoadedCareerWeaponStats => loadedCareerWeaponStats;
    public Dictionary<string, GameModeStats> LoadedCareerGameModeStats => loadedCareerGameModeStats;

    /// <summary>
    /// Field-for-field mirror of OverallStats made serializable for JsonUtility. The field names
    /// become the JSON property names, so renaming a field stops existing stored values from
    /// loading into it.
    /// </summary>
    [System.Serializable]
    public class SerializableOverallStats
    {
        public int totalKills;
        public int totalHeadshots;
        public int totalDeaths;
        public int totalMatches;
        public int totalWins;
        public float totalPlaytimeHours;
        public float totalDamageDealt;
        public float totalDamageReceived;
        public int humanKills;
        public int botKills;
        public int deathsByHumans;
        public int deathsByBots;
        public int primaryKills;
        public int secondaryKills;
        public int meleeKills;
        public int grenadeKills;

        /// <summary>
        /// Copies every counter from the source stats. A null argument would throw, and the only
        /// caller in this class checks for null first.
        /// </summary>
        public SerializableOverallStats(OverallStats stats)
        {
            totalKills = stats.totalKills;
            totalHeadshots = stats.totalHeadshots;
            totalDeaths = stats.totalDeaths;
            totalMatches = stats.totalMatches;
            totalWins = stats.totalWins;
            totalPlaytimeHours = stats.totalPlaytimeHours;
            totalDamageDealt = stats.totalDamageDealt;
            totalDamageReceived = stats.totalDamageReceived;
            humanKills = stats.humanKills;
            botKills = stats.botKills;
            deathsByHumans = stats.deathsByHumans;
            deathsByBots = stats.deathsByBots;
            primaryKills = stats.primaryKills;
            secondaryKills = stats.secondaryKills;
            meleeKills = stats.meleeKills;
            grenadeKills = stats.grenadeKills;
        }

        /// <summary>
        /// Builds a new OverallStats so the object read from JSON is not shared with the cache.
        /// </summary>
        public OverallStats ToOverallStats()
        {
            return new OverallStats
            {
                totalKills = totalKills,
                totalHeadshots = totalHeadshots,
                totalDeaths = totalDeaths,
                totalMatches = totalMatches,
                totalWins = totalWins,
                totalPlaytimeHours = totalPlaytimeHours,
                totalDamageDealt = totalDamageDealt,
                totalDamageReceived = totalDamageReceived,
                humanKills = humanKills,
                botKills = botKills,
                deathsByHumans = deathsByHumans,
                deathsByBots = deathsByBots,
                primaryKills = primaryKills,
                secondaryKills = secondaryKills,
                meleeKills = meleeKills,
                grenadeKills = grenadeKills
            };
        }
    }

    /// <summary>
    /// JSON form of one weapon's career counters. It is stored inside
    /// SerializableWeaponStatsDictionary, not under a key of its own.
    /// </summary>
    [System.Serializable]
    public class SerializableWeaponStats
    {
        public int kills;
        public int headshots;
        public int deaths;
        public int shotsFired;
        public int shotsHit;
        public float damageDealt;
        public float damageReceived;
        public int humanKills;
        public int botKills;

        /// <summary>
        /// Copies the nine counters. Any field WeaponStats has beyond these is not persisted.
        /// </summary>
        public SerializableWeaponStats(WeaponStats stats)
        {
            kills = stats.kills;
            headshots = stats.headshots;
            deaths = stats.deaths;
            shotsFired = stats.shotsFired;
            shotsHit = stats.shotsHit;
            damageDealt = stats.damageDealt;
            damageReceived = stats.damageReceived;
            humanKills = stats.humanKills;
            botKills = stats.botKills;
        }

        public WeaponStats ToWeaponStats()
        {
            return new WeaponStats
            {
                kills = kills,
                headshots = headshots,
                deaths = deaths,
                shotsFired = shotsFired,
                shotsHit = shotsHit,
                damageDealt = damageDealt,
                damageReceived = damageReceived,
                humanKills = humanKills,
                botKills = botKills
            };
        }
    }

    /// <summary>
    /// JSON form of one game mode's career record, stored as an element of
    /// SerializableGameModeStatsDictionary.
    /// </summary>
    [System.Serializable]
    public class SerializableGameModeStats
    {
        public int matches;
        public int wins;
        public int losses;
        public int draws;
        public float totalPlaytimeMinutes;

        /// <summary>
        /// Copies the five fields; playtime is in minutes here, while the overall stats keep hours.
        /// </summary>
        public SerializableGameModeStats(GameModeStats stats)
        {
            matches = stats.matches;
            wins = stats.wins;
            losses = stats.losses;
            draws = stats.draws;
            totalPlaytimeMinutes = stats.totalPlaytimeMinutes;
        }

        public GameModeStats ToGameModeStats()
        {
            return new GameModeStats
            {
                matches = matches,
                wins = wins,
                losses = losses,
                draws = draws,
                totalPlaytimeMinutes = totalPlaytimeMinutes
            };
        }
    }

    /// <summary>
    /// Flattens a name-to-WeaponStats dictionary into two parallel arrays, because JsonUtility
    /// cannot serialize Dictionary. Element i of weaponNames pairs with element i of weaponStats.
    /// </summary>
    [System.Serializable]
    public class SerializableWeaponStatsDictionary
    {
        public string[] weaponNames;
        public SerializableWeaponStats[] weaponStats;

        /// <summary>
        /// Both arrays are sized to the dictionary count and filled in enumeration order, so an
        /// empty dictionary gives two empty arrays.
        /// </summary>
        public SerializableWeaponStatsDictionary(Dictionary<string, WeaponStats> dict)
        {
            weaponNames = new string[dict.Count];
            weaponStats = new SerializableWeaponStats[dict.Count];

            // A single index advances both arrays together, which keeps each name aligned with its
            // stats.
            int index = 0;
            foreach (var kvp in dict)
            {
                weaponNames[index] = kvp.Key;
                weaponStats[index] = new SerializableWeaponStats(kvp.Value);
                index++;
            }
        }

        /// <summary>
        /// Rebuilds the dictionary pair by pair. Assigning by indexer means a duplicate name keeps
        /// its last entry instead of throwing.
        /// </summary>
        public Dictionary<string, WeaponStats> ToDictionary()
        {
            var dict = new Dictionary<string, WeaponStats>();
            // Stops at the shorter array. For example, 3 names and 2 stats entries give 2 entries,
            // and the third name is dropped.
            for (int i = 0; i < weaponNames.Length && i < weaponStats.Length; i++)
            {
                dict[weaponNames[i]] = weaponStats[i].ToWeaponStats();
            }
            return dict;
        }
    }

    /// <summary>
    /// Same parallel-array layout as the weapon version, for per-mode stats.
    /// </summary>
    [System.Serializable]
    public class SerializableGameModeStatsDictionary
    {
        public string[] gameModeNames;
        public SerializableGameModeStats[] gameModeStats;

        /// <summary>
        /// Builds the arrays in dictionary enumeration order. An empty dictionary serializes as two
        /// empty arrays.
        /// </summary>
        public SerializableGameModeStatsDictionary(Dictionary<string, GameModeStats> dict)
        {
            gameModeNames = new string[dict.Count];
            gameModeStats = new SerializableGameModeStats[dict.Count];

            int index = 0;
            foreach (var kvp in dict)
            {
                gameModeNames[index] = kvp.Key;
                gameModeStats[index] = new SerializableGameModeStats(kvp.Value);
                index++;
            }
        }

        /// <summary>
        /// Reads both arrays up to the shorter length; a repeated mode name keeps the later record.
        /// </summary>
        public Dictionary<string, GameModeStats> ToDictionary()
        {
            var dict = new Dictionary<string, GameModeStats>();
            for (int i = 0; i < gameModeNames.Length && i < gameModeStats.Length; i++)
            {
                dict[gameModeNames[i]] = gameModeStats[i].ToGameModeStats();
            }
            return dict;
        }
    }

    /// <summary>
    /// General string-to-int wrapper used for weapon XP, weapon levels and skin unlocks. For
    /// example, {"AK":3,"M4":7} becomes keys ["AK","M4"] and values [3,7], which JsonUtility writes
    /// as {"keys":["AK","M4"],"values":[3,7]}.
    /// </summary>
    [System.Serializable]
    public class SerializableDictionary
    {
        public string[] keys;
        public int[] values;

        /// <summary>
        /// Fills keys and values at the same index so each key stays paired with its value.
        /// </summary>
        public SerializableDictionary(Dictionary<string, int> dict)
        {
            keys = new string[dict.Count];
            values = new int[dict.Count];

            int index = 0;
            foreach (var kvp in dict)
            {
                keys[index] = kvp.Key;
                values[index] = kvp.Value;
                index++;
            }
        }

        /// <summary>
        /// Inverse of the constructor. Indexer assignment lets a repeated key overwrite an earlier
        /// one instead of throwing.
        /// </summary>
        public Dictionary<string, int> ToDictionary()
        {
            var dict = new Dictionary<string, int>();
            // Bounded by both lengths, so mismatched arrays lose only the unmatched tail.
            for (int i = 0; i < keys.Length && i < values.Length; i++)
            {
                dict[keys[i]] = values[i];
            }
            return dict;
        }
    }

    /// <summary>
    /// Same layout as SerializableDictionary with string values, used for the equipped skins map.
    /// </summary>
    [System.Serializable]
    public class SerializableStringDictionary
    {
        public string[] keys;
        public string[] values;

        public SerializableStringDictionary(Dictionary<string, string> dict)
        {
            keys = new string[dict.Count];
            values = new string[dict.Count];

            int index = 0;
            foreach (var kvp in dict)
            {
                keys[index] = kvp.Key;
                values[index] = kvp.Value;
                index++;
            }
        }

        /// <summary>
        /// Rebuilds the map up to the shorter array; a later duplicate key wins.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            var dict = new Dictionary<string, string>();
            for (int i = 0; i < keys.Length && i < values.Length; i++)
            {
                dict[keys[i]] = values[i];
            }
            return dict;
        }
    }

    private void Awake()
    {
        // A duplicate destroys its whole GameObject, not just this component, so no other
        // components should share that object.
        if (I != null)
        {
            Destroy(gameObject);
            return;
        }

        I = this;
        // Keeps the cache alive across scene loads; data loaded in one scene is read in later
        // ones.
        DontDestroyOnLoad(gameObject);
        // Don't auto-load here - loading is triggered manually after sign-in
        Debug.Log("[CloudSave] CloudSaveManager created - waiting for manual load trigger");
    }

    /// <summary>
    /// Load player data from Cloud Save service
    /// </summary>
    public async Task<bool> LoadPlayerData()
    {
        // Both readiness checks fail fast with OnLoadFailed. Unlike the exception path below, they
        // leave IsLoaded and the cache as they were.
        if (!BootstrapManager.ServicesReady)
        {
            Debug.LogError("[CloudSave] Unity Services not ready");
            OnLoadFailed?.Invoke("Unity Services not ready");
            return false;
        }

        // Loading requires a signed-in player. The save methods check only this flag, not
        // ServicesReady.
        if (!BootstrapManager.IsSignedIn)
        {
            Debug.LogError("[CloudSave] Not signed in");
            OnLoadFailed?.Invoke("Not signed in");
            return false;
        }

        try
        {
            Debug.Log("[CloudSave] Loading player data from cloud...");
            // Raised only after both checks pass, so a listener never sees a start without a
            // matching completed or failed event.
            OnLoadStarted?.Invoke();

            // Load ALL keys that we need
            var keys = new HashSet<string> 
            { 
                XP_KEY, 
                LVL_KEY, 
                WEAPON_XP_KEY,
                WEAPON_LEVELS_KEY,
                SKIN_UNLOCK_KEY,
                EQUIPPED_SKINS_KEY,
                CAREER_OVERALL_STATS_KEY,
                CAREER_WEAPON_STATS_KEY,
                CAREER_GAMEMODE_STATS_KEY,
                LOADOUT_PRIMARY_KEY,
                LOADOUT_SECONDARY_KEY,
                LOADOUT_MELEE_KEY
            };
            
            // Fetches all twelve keys in one request. Keys that have never been saved are simply
            // absent from the result, and each TryGetValue below leaves its default in place.
            var data = await CloudSaveService.Instance.Data.Player.LoadAsync(keys);

            // Parse XP and level
            loadedXP = 0;
            // The cache is reset only after the request returns. If the request throws, the catch
            // block does the reset instead, so a failed load never leaves half of the old data
            // mixed with new.
            loadedLevel = 1;
            loadedWeaponXP.Clear();
            loadedWeaponLevels.Clear();
            loadedSkinData.Clear();
            loadedEquippedSkins.Clear();
            loadedCareerStats = new OverallStats();
            loadedCareerWeaponStats.Clear();
            loadedCareerGameModeStats.Clear();

            // XP and level are read back as text and parsed. Text that isn't an integer leaves the
            // defaults of XP 0 and level 1.
            if (data.TryGetValue(XP_KEY, out var xpItem))
            {
                // int.TryParse also rejects values outside the int range, so an oversized value
                // yields 0 instead of throwing.
                if (int.TryParse(xpItem.Value.GetAsString(), out int xp))
                {
                    loadedXP = xp;
                }
            }

            if (data.TryGetValue(LVL_KEY, out var levelItem))
            {
                if (int.TryParse(levelItem.Value.GetAsString(), out int level))
                {
                    loadedLevel = level;
                }
            }

            // Parse weapon XP
            if (data.TryGetValue(WEAPON_XP_KEY, out var weaponXPItem))
            {
                // Each JSON key is parsed inside its own try, so a malformed value only logs a
                // warning and leaves that one cache entry empty while the other keys still load.
                try
                {
                    string json = weaponXPItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableDictionary>(json);
                        // Replaces the cleared dictionary with a new instance. References taken
                        // from LoadedWeaponXP before this point stay on the old, emptied
                        // dictionary.
                        loadedWeaponXP = serializable.ToDictionary();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse weapon XP data: {e.Message}");
                }
            }

            // Parse weapon levels
            if (data.TryGetValue(WEAPON_LEVELS_KEY, out var weaponLevelsItem))
            {
                try
                {
                    string json = weaponLevelsItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableDictionary>(json);
                        loadedWeaponLevels = serializable.ToDictionary();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse weapon levels data: {e.Message}");
                }
            }

            // Parse skin unlock data
            if (data.TryGetValue(SKIN_UNLOCK_KEY, out var skinUnlockItem))
            {
                try
                {
                    string json = skinUnlockItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableDictionary>(json);
                        loadedSkinData = serializable.ToDictionary();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse skin unlock data: {e.Message}");
                }
            }

            // Parse equipped skins
            if (data.TryGetValue(EQUIPPED_SKINS_KEY, out var equippedSkinsItem))
            {
                try
                {
                    string json = equippedSkinsItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableStringDictionary>(json);
                        loadedEquippedSkins = serializable.ToDictionary();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse equipped skins data: {e.Message}");
                }
            }

            // Parse career overall stats
            if (data.TryGetValue(CAREER_OVERALL_STATS_KEY, out var careerStatsItem))
            {
                try
                {
                    string json = careerStatsItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableOverallStats>(json);
                        loadedCareerStats = serializable.ToOverallStats();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse career overall stats: {e.Message}");
                }
            }

            // Parse career weapon stats
            if (data.TryGetValue(CAREER_WEAPON_STATS_KEY, out var careerWeaponStatsItem))
            {
                try
                {
                    string json = careerWeaponStatsItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableWeaponStatsDictionary>(json);
                        loadedCareerWeaponStats = serializable.ToDictionary();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse career weapon stats: {e.Message}");
                }
            }

            // Parse career gamemode stats
            if (data.TryGetValue(CAREER_GAMEMODE_STATS_KEY, out var careerGameModeStatsItem))
            {
                try
                {
                    string json = careerGameModeStatsItem.Value.GetAsString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var serializable = JsonUtility.FromJson<SerializableGameModeStatsDictionary>(json);
                        loadedCareerGameModeStats = serializable.ToDictionary();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[CloudSave] Failed to parse career game mode stats: {e.Message}");
                }
            }

            // Parse loadout
            if (data.TryGetValue(LOADOUT_PRIMARY_KEY, out var primaryItem))
            {
                // Stored as the enum member's name. Enum.TryParse also accepts a numeric string. A
                // missing or unknown name keeps whatever weapon was already cached.
                if (System.Enum.TryParse<WeaponNames>(primaryItem.Value.GetAsString(), out WeaponNames primary))
                {
                    loadedPrimaryWeapon = primary;
                }
            }

            if (data.TryGetValue(LOADOUT_SECONDARY_KEY, out var secondaryItem))
            {
                if (System.Enum.TryParse<WeaponNames>(secondaryItem.Value.GetAsString(), out WeaponNames secondary))
                {
                    loadedSecondaryWeapon = secondary;
                }
            }

            if (data.TryGetValue(LOADOUT_MELEE_KEY, out var meleeItem))
            {
                if (System.Enum.TryParse<WeaponNames>(meleeItem.Value.GetAsString(), out WeaponNames melee))
                {
                    loadedMeleeWeapon = melee;
                }
            }

            // Set whenever the request itself returned, even if no career key existed, because the
            // blank stats then match what is stored. SaveWithSkins relies on this flag before
            // writing overall career stats.
            careerStatsLoaded = true;
            // Set before OnLoadCompleted fires, so listeners can read IsLoaded and the Loaded*
            // values from inside the callback.
            IsLoaded = true;
            OnLoadCompleted?.Invoke();

            Debug.Log($"[CloudSave] Player data loaded successfully - XP: {loadedXP}, Level: {loadedLevel}, Weapons: {loadedWeaponXP.Count}, Skins: {loadedSkinData.Count}, Career Stats: {loadedCareerStats.totalKills} kills");
            return true;
        }
        catch (System.Exception e)
        {
            // Reached when the request or some other unguarded step throws. The cache is reset to
            // defaults so that later saves fall back to defaults, not to stale values.
            Debug.LogError($"[CloudSave] Failed to load player data: {e.Message}");
            loadedXP = 0;
            loadedLevel = 1;
            loadedWeaponXP.Clear();
            loadedWeaponLevels.Clear();
            loadedSkinData.Clear();
            loadedEquippedSkins.Clear();
            loadedCareerStats = new OverallStats();
            loadedCareerWeaponStats.Clear();
            loadedCareerGameModeStats.Clear();
            careerStatsLoaded = false;
            // IsLoaded is still set to true so callers waiting on it can go ahead with defaults.
            // careerStatsLoaded stays false, which keeps SaveWithSkins from writing blank career
            // stats over the stored ones.
            IsLoaded = true;
            OnLoadFailed?.Invoke(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Save player data with career stats
    /// </summary>
    public async Task<bool> SaveWithCareerStats(
        int xp, 
        int lvl, 
        Dictionary<string, int> weaponXP = null,
        Dictionary<string, int> weaponLevels = null,
        Dictionary<string, int> skinUnlocks = null,
        Dictionary<string, string> equippedSkins = null,
        OverallStats careerStats = null,
        Dictionary<string, WeaponStats> careerWeaponStats = null,
        Dictionary<string, GameModeStats> careerGameModeStats = null)
    {
        // Only sign-in is checked; a save without it raises OnSaveFailed and returns false.
        if (!BootstrapManager.IsSignedIn)
        {
            Debug.LogWarning("[CloudSave] Cannot save - not signed in");
            OnSaveFailed?.Invoke("Not signed in");
            return false;
        }

        try
        {
            // Builds one map of key to value that is written in a single SaveAsync call. Keys left
            // out of the map are not written by this call, which is how stored data is kept when
            // an argument is null.
            Debug.Log($"[CloudSave] Saving with career stats - XP: {xp}, Level: {lvl}, Career Kills: {careerStats?.totalKills ?? 0}");

            // Save XP, level, and ALL data (if parameters are null, keep existing cloud data)
            var data = new Dictionary<string, object>
            {
                { XP_KEY, xp },
                { LVL_KEY, lvl }
            };

            // Only save weapon XP if provided, otherwise keep cloud data
            if (weaponXP != null && weaponXP.Count > 0)
            {
                // A supplied non-empty dictionary is written. A null or empty one falls back to
                // the cached copy, and if that is also empty the key is left out. For example,
                // passing null with two weapons cached rewrites those two weapons.
                var weaponXPSerializable = new SerializableDictionary(weaponXP);
                data[WEAPON_XP_KEY] = JsonUtility.ToJson(weaponXPSerializable);
            }
            else if (loadedWeaponXP.Count > 0)
            {
                // Keep existing data from cloud
                var weaponXPSerializable = new SerializableDictionary(loadedWeaponXP);
                data[WEAPON_XP_KEY] = JsonUtility.ToJson(weaponXPSerializable);
            }

            // Only save weapon levels if provided, otherwise keep cloud data
            if (weaponLevels != null && weaponLevels.Count > 0)
            {
                var weaponLevelsSerializable = new SerializableDictionary(weaponLevels);
                data[WEAPON_LEVELS_KEY] = JsonUtility.ToJson(weaponLevelsSerializable);
            }
            else if (loadedWeaponLevels.Count > 0)
            {
                // Keep existing data from cloud
                var weaponLevelsSerializable = new SerializableDictionary(loadedWeaponLevels);
                data[WEAPON_LEVELS_KEY] = JsonUtility.ToJson(weaponLevelsSerializable);
            }

            // Save skins if provided, otherwise keep existing skins from cache
            if (skinUnlocks != null && skinUnlocks.Count > 0)
            {
                var skinUnlockSerializable = new SerializableDictionary(skinUnlocks);
                data[SKIN_UNLOCK_KEY] = JsonUtility.ToJson(skinUnlockSerializable);
            }
            else if (loadedSkinData.Count > 0)
            {
                // Same fallback for skins: cached unlocks are rewritten when the caller supplies
                // none.
                var skinUnlockSerializable = new SerializableDictionary(loadedSkinData);
                data[SKIN_UNLOCK_KEY] = JsonUtility.ToJson(skinUnlockSerializable);
            }

            if (equippedSkins != null && equippedSkins.Count > 0)
            {
                var equippedSkinsSerializable = new SerializableStringDictionary(equippedSkins);
                data[EQUIPPED_SKINS_KEY] = JsonUtility.ToJson(equippedSkinsSerializable);
            }
            else if (loadedEquippedSkins.Count > 0)
            {
                var equippedSkinsSerializable = new SerializableStringDictionary(loadedEquippedSkins);
                data[EQUIPPED_SKINS_KEY] = JsonUtility.ToJson(equippedSkinsSerializable);
            }

            // Save career stats
            if (careerStats != null)
            {
                // Unlike the dictionaries, overall career stats have no cache fallback. Passing
                // null leaves the key out, so the stored value stays as it was.
                var careerStatsSerializable = new SerializableOverallStats(careerStats);
                data[CAREER_OVERALL_STATS_KEY] = JsonUtility.ToJson(careerStatsSerializable);
            }

            // Per-weapon and per-mode career stats are written only when non-empty and never from
            // the cache.
            if (careerWeaponStats != null && careerWeaponStats.Count > 0)
            {
                var careerWeaponStatsSerializable = new SerializableWeaponStatsDictionary(careerWeaponStats);
                data[CAREER_WEAPON_STATS_KEY] = JsonUtility.ToJson(careerWeaponStatsSerializable);
            }

            if (careerGameModeStats != null && careerGameModeStats.Count > 0)
            {
                var careerGameModeStatsSerializable = new SerializableGameModeStatsDictionary(careerGameModeStats);
                data[CAREER_GAMEMODE_STATS_KEY] = JsonUtility.ToJson(careerGameModeStatsSerializable);
            }

            // Add loadout data
            if (loadedPrimaryWeapon != default(WeaponNames))
            {
                // The loadout is taken from the cache, not from arguments. An enum value equal to
                // default(WeaponNames), the member with value zero, is never written here.
                data[LOADOUT_PRIMARY_KEY] = loadedPrimaryWeapon.ToString();
            }

            if (loadedSecondaryWeapon != default(WeaponNames))
            {
                data[LOADOUT_SECONDARY_KEY] = loadedSecondaryWeapon.ToString();
            }

            if (loadedMeleeWeapon != default(WeaponNames))
            {
                data[LOADOUT_MELEE_KEY] = loadedMeleeWeapon.ToString();
            }

            // Nothing in the cache changes until this call succeeds, so a failed save leaves
            // memory matching the last successful load or save.
            await CloudSaveService.Instance.Data.Player.SaveAsync(data);

            // Update local cache with all saved data
            loadedXP = xp;
            loadedLevel = lvl;
            // Any non-null argument, empty ones included, replaces the cache with a new dictionary
            // copied from it. Later changes to the caller's dictionary do not reach the cache.
            if (weaponXP != null)
            {
                loadedWeaponXP = new Dictionary<string, int>(weaponXP);
            }
            if (weaponLevels != null)
            {
                loadedWeaponLevels = new Dictionary<string, int>(weaponLevels);
            }
            if (skinUnlocks != null)
            {
                loadedSkinData = new Dictionary<string, int>(skinUnlocks);
            }
            if (equippedSkins != null)
            {
                loadedEquippedSkins = new Dictionary<string, string>(equippedSkins);
            }
            if (careerStats != null)
            {
                // Stores the caller's instance itself, not a copy. Setting the flag lets
                // SaveWithSkins persist these stats later.
                loadedCareerStats = careerStats;
                careerStatsLoaded = true;
            }
            if (careerWeaponStats != null)
            {
                loadedCareerWeaponStats = new Dictionary<string, WeaponStats>(careerWeaponStats);
            }
            if (careerGameModeStats != null)
            {
                loadedCareerGameModeStats = new Dictionary<string, GameModeStats>(careerGameModeStats);
            }

            // Raised only after the cloud write and the cache update have both finished.
            OnSaveCompleted?.Invoke();
            Debug.Log("[CloudSave] Data with career stats saved successfully");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[CloudSave] Failed to save data with career stats: {e.Message}");
            OnSaveFailed?.Invoke(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Save player data with explicit skins included
    /// </summary>
    public async Task<bool> SaveWithSkins(
        int xp, 
        int lvl, 
        Dictionary<string, int> weaponXP = null,
        Dictionary<string, int> weaponLevels = null,
        Dictionary<string, int> skinUnlocks = null,
        Dictionary<string, string> equippedSkins = null)
    {
        // Same sign-in guard and failure event as the other save methods.
        if (!BootstrapManager.IsSignedIn)
        {
            Debug.LogWarning("[CloudSave] Cannot save - not signed in");
            OnSaveFailed?.Invoke("Not signed in");
            return false;
        }

        try
        {
            Debug.Log($"[CloudSave] Saving with skins - XP: {xp}, Level: {lvl}, Weapons: {weaponXP?.Count ?? 0}, Skins: {skinUnlocks?.Count ?? 0}");

            // Unlike Save and SaveWithCareerStats, the dictionaries here have no cache fallback: a
            // null or empty argument just leaves its key unwritten, so the stored value stays.
            var data = new Dictionary<string, object>
            {
                { XP_KEY, xp },
                { LVL_KEY, lvl }
            };

            // Save weapon XP if provided
            if (weaponXP != null && weaponXP.Count > 0)
            {
                // Supplied, non-empty weapon XP is serialized to a parallel-array JSON string.
                var weaponXPSerializable = new SerializableDictionary(weaponXP);
                data[WEAPON_XP_KEY] = JsonUtility.ToJson(weaponXPSerializable);
            }

            // Save weapon levels if provided
            if (weaponLevels != null && weaponLevels.Count > 0)
            {
                var weaponLevelsSerializable = new SerializableDictionary(weaponLevels);
                data[WEAPON_LEVELS_KEY] = JsonUtility.ToJson(weaponLevelsSerializable);
            }

            // Save skin unlock data if provided
            if (skinUnlocks != null && skinUnlocks.Count > 0)
            {
                var skinUnlockSerializable = new SerializableDictionary(skinUnlocks);
                data[SKIN_UNLOCK_KEY] = JsonUtility.ToJson(skinUnlockSerializable);
            }

            // Save equipped skins if provided
            if (equippedSkins != null && equippedSkins.Count > 0)
            {
                var equippedSkinsSerializable = new SerializableStringDictionary(equippedSkins);
                data[EQUIPPED_SKINS_KEY] = JsonUtility.ToJson(equippedSkinsSerializable);
            }

            // Save career stats if the cache holds the stored ones (preserve from before)
            if (careerStatsLoaded)
            {
                // Writes the cached overall stats back only when careerStatsLoaded is true. After
                // a failed load or a reset, the blank cache would otherwise overwrite the stored
                // career totals. Per-weapon and per-mode career stats are never written here.
                var careerStatsSerializable = new SerializableOverallStats(loadedCareerStats);
                data[CAREER_OVERALL_STATS_KEY] = JsonUtility.ToJson(careerStatsSerializable);
            }

            // Add loadout data
            if (loadedPrimaryWeapon != default(WeaponNames))
            {
                data[LOADOUT_PRIMARY_KEY] = loadedPrimaryWeapon.ToString();
            }

            if (loadedSecondaryWeapon != default(WeaponNames))
            {
                data[LOADOUT_SECONDARY_KEY] = loadedSecondaryWeapon.ToString();
            }

            if (loadedMeleeWeapon != default(WeaponNames))
            {
                data[LOADOUT_MELEE_KEY] = loadedMeleeWeapon.ToString();
            }

            // One write for all keys in the map. The cache is updated only after it returns.
            await CloudSaveService.Instance.Data.Player.SaveAsync(data);

            // Update local cache
            loadedXP = xp;
            loadedLevel = lvl;
            // Non-null arguments replace the cache. Career stats and loadout are not touched,
            // since this method only rewrote them from the cache.
            if (weaponXP != null)
            {
                loadedWeaponXP = new Dictionary<string, int>(weaponXP);
            }
            if (weaponLevels != null)
            {
                loadedWeaponLevels = new Dictionary<string, int>(weaponLevels);
            }
            if (skinUnlocks != null)
            {
                loadedSkinData = new Dictionary<string, int>(skinUnlocks);
            }
            if (equippedSkins != null)
            {
                loadedEquippedSkins = new Dictionary<string, string>(equippedSkins);
            }

            OnSaveCompleted?.Invoke();
            Debug.Log("[CloudSave] Data with skins saved successfully");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[CloudSave] Failed to save data with skins: {e.Message}");
            OnSaveFailed?.Invoke(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Progression-only save. Skins come from the cache and career stats are left out entirely, so
    /// their stored values are unchanged by this call.
    /// </summary>
    public async Task<bool> Save(
        int xp, 
        int lvl, 
        Dictionary<string, int> weaponXP = null,
        Dictionary<string, int> weaponLevels = null)
    {
        // Returns false and raises OnSaveFailed when not signed in.
        if (!BootstrapManager.IsSignedIn)
        {
            Debug.LogWarning("[CloudSave] Cannot save - not signed in");
            OnSaveFailed?.Invoke("Not signed in");
            return false;
        }

        try
        {
            Debug.Log($"[CloudSave] Saving player data - XP: {xp}, Level: {lvl}, Weapons: {weaponXP?.Count ?? 0}");

            // Save XP, level, and ALL data (if parameters are null, keep existing cloud data)
            var data = new Dictionary<string, object>
            {
                { XP_KEY, xp },
                { LVL_KEY, lvl }
            };

            // Only save weapon XP if provided, otherwise keep cloud data
            if (weaponXP != null && weaponXP.Count > 0)
            {
                var weaponXPSerializable = new SerializableDictionary(weaponXP);
                data[WEAPON_XP_KEY] = JsonUtility.ToJson(weaponXPSerializable);
            }
            else if (loadedWeaponXP.Count > 0)
            {
                // Keep existing data from cloud
                var weaponXPSerializable = new SerializableDictionary(loadedWeaponXP);
                data[WEAPON_XP_KEY] = JsonUtility.ToJson(weaponXPSerializable);
            }

            // Only save weapon levels if provided, otherwise keep cloud data
            if (weaponLevels != null && weaponLevels.Count > 0)
            {
                var weaponLevelsSerializable = new SerializableDictionary(weaponLevels);
                data[WEAPON_LEVELS_KEY] = JsonUtility.ToJson(weaponLevelsSerializable);
            }
            else if (loadedWeaponLevels.Count > 0)
            {
                // Keep existing data from cloud
                var weaponLevelsSerializable = new SerializableDictionary(loadedWeaponLevels);
                data[WEAPON_LEVELS_KEY] = JsonUtility.ToJson(weaponLevelsSerializable);
            }

            // Save existing skins from cache (preserves skin data)
            if (loadedSkinData.Count > 0)
            {
                // Skins are always taken from the cache because this method has no skin
                // parameters; an empty cache leaves the stored skins alone.
                var skinUnlockSerializable = new SerializableDictionary(loadedSkinData);
                data[SKIN_UNLOCK_KEY] = JsonUtility.ToJson(skinUnlockSerializable);
            }

            if (loadedEquippedSkins.Count > 0)
            {
                var equippedSkinsSerializable = new SerializableStringDictionary(loadedEquippedSkins);
                data[EQUIPPED_SKINS_KEY] = JsonUtility.ToJson(equippedSkinsSerializable);
            }

            // Loadout keys are not in this map, so this save leaves the stored loadout as it was.
            await CloudSaveService.Instance.Data.Player.SaveAsync(data);

            // Update local cache with all saved data
            loadedXP = xp;
            loadedLevel = lvl;
            // Only the XP, level and weapon entries change in the cache; skins were written from
            // it and did not change.
            if (weaponXP != null)
            {
                loadedWeaponXP = new Dictionary<string, int>(weaponXP);
            }
            if (weaponLevels != null)
            {
                loadedWeaponLevels = new Dictionary<string, int>(weaponLevels);
            }

            OnSaveCompleted?.Invoke();
            Debug.Log("[CloudSave] Player data saved successfully (preserved all existing data)");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[CloudSave] Failed to save player data: {e.Message}");
            OnSaveFailed?.Invoke(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Save player loadout (selected weapons)
    /// </summary>
    public async Task<bool> SaveLoadout(WeaponNames primary, WeaponNames secondary, WeaponNames melee)
    {
        // Returns false without raising OnSaveFailed. Callers must check the returned value, since
        // none of the static save events fire from this method.
        if (!BootstrapManager.IsSignedIn)
        {
            Debug.LogWarning("[CloudSave] Cannot save loadout - not signed in");
            return false;
        }

        try
        {
            Debug.Log($"[CloudSave] Saving loadout - Primary: {primary}, Secondary: {secondary}, Melee: {melee}");

            // All three slots are always written, including any enum value equal to
            // default(WeaponNames), unlike the loadout writes in the other save methods.
            var data = new Dictionary<string, object>
            {
                { LOADOUT_PRIMARY_KEY, primary.ToString() },
                { LOADOUT_SECONDARY_KEY, secondary.ToString() },
                { LOADOUT_MELEE_KEY, melee.ToString() }
            };

            // Writes only the three loadout keys; all other stored data is left as it was.
            await CloudSaveService.Instance.Data.Player.SaveAsync(data);

            // Update local cache for immediate use
            loadedPrimaryWeapon = primary;
            // The cache is updated after the write succeeds, so the later XP and skin saves write
            // back these same weapons.
            loadedSecondaryWeapon = secondary;
            loadedMeleeWeapon = melee;

            Debug.Log("[CloudSave] Loadout saved successfully");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError("[CloudSave] Failed to save loadout: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Reset local data to defaults
    /// </summary>
    public void ResetToDefaults()
    {
        // Restores the same defaults as the field initializers and a fresh load with no stored
        // data.
        loadedXP = 0;
        loadedLevel = 1;
        loadedWeaponXP.Clear();
        loadedWeaponLevels.Clear();
        loadedSkinData.Clear();
        loadedEquippedSkins.Clear();
        loadedCareerStats = new OverallStats();
        loadedCareerWeaponStats.Clear();
        loadedCareerGameModeStats.Clear();
        loadedPrimaryWeapon = WeaponNames.M5A1;
        loadedSecondaryWeapon = WeaponNames.Glock19;
        loadedMeleeWeapon = WeaponNames.Knife;
        careerStatsLoaded = false;
        // Marks data as loaded so waiting callers continue with defaults. careerStatsLoaded is
        // false, so SaveWithSkins will not push blank career stats until a load or career save
        // sets it again.
        IsLoaded = true;
        Debug.Log("[CloudSave] Player data reset to defaults (including career stats)");
    }

    /// <summary>
    /// Clear loaded state (for logout)
    /// </summary>
    public void ClearLoadedState()
    {
        // Cleared first so anything checking IsLoaded treats the cache as unusable. LoadPlayerData
        // must run again before the data is used or saved.
        IsLoaded = false;
        careerStatsLoaded = false;
        loadedXP = 0;
        loadedLevel = 1;
        loadedWeaponXP.Clear();
        loadedWeaponLevels.Clear();
        loadedSkinData.Clear();
        loadedEquippedSkins.Clear();
        loadedCareerStats = new OverallStats();
        loadedCareerWeaponStats.Clear();
        loadedCareerGameModeStats.Clear();
        // Same loadout defaults as ResetToDefaults; the two differ only in the value left in
        // IsLoaded.
        loadedPrimaryWeapon = WeaponNames.M5A1;
        loadedSecondaryWeapon = WeaponNames.Glock19;
        loadedMeleeWeapon = WeaponNames.Knife;
        Debug.Log("[CloudSave] Cleared loaded state (including career stats)");
    }
}
