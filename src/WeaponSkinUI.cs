/*
 * Drives a weapon and skin customization panel that works in one of two modes set by
 * isMainMenuMode. In-game, it reads and changes the owning network player's LoadoutManager,
 * WeaponProgression and WeaponSkinManager. In the main menu, it works on local copies of
 * CloudSaveManager data plus the shared skin and unlock databases. Most data queries go through
 * wrapper methods that branch on the mode, so the panel code above them is the same for both.
 * Navigation is a five-state machine in which SetUIState shows at most one sub-panel inside
 * mainPanel, the weapon and skin lists are rebuilt from prefabs whenever they open, and main-menu
 * changes are written back with fire-and-forget async saves.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.Managers.Gameplay;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using TMPro;

/// <summary>
/// UI references are null-checked where they are used, so an unassigned one mostly just leaves that
/// element out of the display instead of stopping the panel.
/// </summary>
public class WeaponSkinUI : MonoBehaviour
{
    [Header("*** MODE CONFIGURATION ***")]
    [SerializeField] private bool isMainMenuMode = false; // Enable this for main menu usage
    /// <summary>
    /// Required in main menu mode: InitializeMainMenuMode, OpenWeaponCustomization and
    /// OpenSkinSelection all stop when it is null. Its GetSkinId values are the keys of the
    /// main-menu skin unlock and equipped-skin dictionaries.
    /// </summary>
    [SerializeField] private WeaponSkinDatabase sharedSkinDatabase; // Use the same database instance
    
    [Header("*** WEAPON UNLOCK DATABASE ***")]
    [SerializeField] private WeaponUnlockDatabase sharedUnlockDatabase; // Assign for proper unlock functionality

    [Header("Main UI")]
    [SerializeField] private GameObject mainPanel;
    [SerializeField] private Button closeButton;
    
    [Header("Category Selection")]
    [SerializeField] private Button primaryCategoryButton;
    [SerializeField] private Button secondaryCategoryButton;
    [SerializeField] private Button meleeCategoryButton;
    
    [Header("Current Weapon Display")]
    [SerializeField] private GameObject weaponInfoPanel;
    [SerializeField] private TextMeshProUGUI currentWeaponNameText;
    [SerializeField] private TextMeshProUGUI currentWeaponLevelText;
    [SerializeField] private TextMeshProUGUI currentWeaponXPText;
    [SerializeField] private TextMeshProUGUI currentSkinNameText;
    [SerializeField] private Image currentSkinIcon;
    [SerializeField] private Button changeWeaponButton;
    [SerializeField] private Button customizeSkinsButton;
    
    [Header("Weapon Selection")]
    [SerializeField] private GameObject weaponSelectionPanel;
    [SerializeField] private Transform weaponButtonParent;
    [SerializeField] private Button weaponButtonPrefab;
    [SerializeField] private TextMeshProUGUI weaponSelectionTitleText;
    [SerializeField] private Button backFromWeaponsButton;
    
    [Header("Skin Selection")]
    [SerializeField] private GameObject skinSelectionPanel;
    [SerializeField] private Transform skinButtonParent;
    [SerializeField] private Button skinButtonPrefab;
    [SerializeField] private TextMeshProUGUI skinSelectionTitleText;
    [SerializeField] private Button backFromSkinsButton;
    
    [Header("Skin Preview")]
    [SerializeField] private GameObject skinPreviewPanel;
    [SerializeField] private Image previewSkinIcon;
    [SerializeField] private TextMeshProUGUI previewSkinNameText;
    [SerializeField] private TextMeshProUGUI previewSkinRarityText;
    [SerializeField] private TextMeshProUGUI previewUnlockStatusText;
    [SerializeField] private Button equipSkinButton;
    [SerializeField] private Button backFromPreviewButton;
    
    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip buttonClickSound;
    [SerializeField] private AudioClip skinEquipSound;
    
    /// <summary>
    /// The flag below gates ForceEnablePlayerInput and is reported by HasDisabledPlayerInput;
    /// ForceEnablePlayerInput sets it back to false.
    /// </summary>
    [Header("Input Management")]
    private bool _playerInputDisabled = false;
    
    [Header("Weapon Unlock UI")]
    [SerializeField] private GameObject weaponPreviewPanel;
    [SerializeField] private Image previewWeaponIcon;
    [SerializeField] private TextMeshProUGUI previewWeaponNameText;
    [SerializeField] private TextMeshProUGUI previewWeaponUnlockStatusText;
    [SerializeField] private TextMeshProUGUI previewWeaponProgressText;
    [SerializeField] private Image previewWeaponProgressBar;
    [SerializeField] private Button equipWeaponButton;
    [SerializeField] private Button backFromWeaponPreviewButton;
    [SerializeField] private Button debugUnlockWeaponButton;
    
    // Core components (handle null when in main menu mode)
    private LoadoutManager loadoutManager;
    /// <summary>
    /// These two and loadoutManager are set together by OnPlayerCharacterUpdated from one player
    /// GameObject. loadoutManager also serves as the in-game readiness check in
    /// OpenWeaponCustomization and UpdateCurrentWeaponDisplay, and as the first source in
    /// GetLocalPlayerObject.
    /// </summary>
    private WeaponProgression weaponProgression;
    private WeaponSkinManager skinManager;
    
    // Main menu specific data (when isMainMenuMode = true)
    private Dictionary<string, int> mainMenuWeaponXP = new Dictionary<string, int>();
    /// <summary>
    /// XP, level and equipped-skin entries are keyed by WeaponNames.ToString(), while skin unlocks
    /// are keyed by the database skin ID, with the value 1 meaning unlocked. LoadDataFromCloudSave
    /// replaces all four with fresh copies, and SaveMainMenuDataToCloud sends them back whole.
    /// </summary>
    private Dictionary<string, int> mainMenuWeaponLevels = new Dictionary<string, int>();
    private Dictionary<string, int> mainMenuSkinUnlocks = new Dictionary<string, int>();
    private Dictionary<string, string> mainMenuEquippedSkins = new Dictionary<string, string>();
    /// <summary>
    /// Holds the main-menu primary, secondary and melee choices; SelectCategory reads it to pick
    /// selectedWeapon, and ChangeWeapon writes it before saving.
    /// </summary>
    private PlayerLoadout mainMenuLoadout = new PlayerLoadout();
    
    // State management
    private WeaponNames previewingWeapon = WeaponNames.Unset;
    private UIState currentUIState = UIState.CategorySelection;
    private WeaponCategory selectedCategory = WeaponCategory.Primary;
    /// <summary>
    /// The weapon in the loadout slot of selectedCategory. Unset blanks the info panel and disables
    /// both action buttons, and the EQUIPPED checks in the weapon and skin screens compare against
    /// it.
    /// </summary>
    private WeaponNames selectedWeapon = WeaponNames.Unset;
    /// <summary>
    /// previewingWeapon above and this field hold what the preview panels show; Unset or null makes
    /// the matching Update and Equip methods return early.
    /// </summary>
    private WeaponSkinData previewingSkin = null;
    
    // UI lists
    private List<Button> activeWeaponButtons = new List<Button>();
    /// <summary>
    /// These lists track the buttons instantiated from the prefabs, so ClearWeaponButtons and
    /// ClearSkinButtons can destroy them before a rebuild and when the UI closes or is destroyed.
    /// </summary>
    private List<Button> activeSkinButtons = new List<Button>();
    
    // Settings
    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = true;
    
    private CursorLockMode previousCursorLockMode;
    private bool previousCursorVisible;
    /// <summary>
    /// Each value maps to one sub-panel in SetUIState; OnSkinChanged checks currentUIState to
    /// decide whether the skin list must be rebuilt.
    /// </summary>
    private enum UIState
    {
        CategorySelection,
        WeaponSelection,
        WeaponPreview,
        SkinSelection,
        SkinPreview
    }
    
    // ========== INITIALIZATION ==========
    void Awake()
    {
        // Subscribing in Awake lets a spawn event raised before Start still reach
        // OnPlayerCharacterUpdated; OnDestroy removes the same handler under the same mode check.
        if (!isMainMenuMode)
        {
            CustomPlayerSpawner.OnCharacterUpdated += OnPlayerCharacterUpdated;
            DebugLog("Subscribed to CustomPlayerSpawner.OnCharacterUpdated");
        }
    }
    
    void Start()
    {
        DebugLog($"=== WeaponSkinUI Start() - Mode: {(isMainMenuMode ? "MAIN MENU" : "IN-GAME")} ===");
        
        // Listeners are wired before SetupInitialState hides mainPanel, so the UI starts closed in
        // both modes with its buttons ready for the first open.
        SetupEventListeners();
        SetupInitialState();
        
        if (!isMainMenuMode)
        {
            // The player may already exist when this component starts, in which case its spawn
            // event was missed; TryFindPlayerComponents looks for it directly.
            TryFindPlayerComponents();
        }
        else
        {
            InitializeMainMenuMode();
        }
        
        DebugLog("=== WeaponSkinUI Start() Complete ===");
    }
    
    void OnDestroy()
    {
        if (!isMainMenuMode)
        {
            // CustomPlayerSpawner.OnCharacterUpdated is a static event, so it holds this handler
            // and keeps this component reachable until the handler is removed here.
            CustomPlayerSpawner.OnCharacterUpdated -= OnPlayerCharacterUpdated;
            
            if (skinManager != null)
            {
                skinManager.OnSkinChanged -= OnSkinChanged;
            }
            
            if (loadoutManager != null)
            {
                loadoutManager.OnLoadoutChanged -= OnLoadoutChanged;
            }
        }
        
        // The spawned buttons are destroyed explicitly because they live under weaponButtonParent
        // and skinButtonParent, which need not be children of this GameObject.
        ClearWeaponButtons();
        ClearSkinButtons();
    }
    
    // ========== MAIN MENU SPECIFIC METHODS ==========
    private void InitializeMainMenuMode()
    {
        if (!isMainMenuMode) return;
        
        DebugLog("=== Initializing Main Menu Mode ===");
        
        // Check for required shared skin database
        if (sharedSkinDatabase == null)
        {
            // Without the skin database no cloud data is loaded and the dictionaries stay empty;
            // OpenWeaponCustomization also refuses to open for the same reason.
            DebugLog("ERROR: Shared skin database not assigned! Please assign it in the inspector.");
            return;
        }
        
        // Check for shared unlock database
        if (sharedUnlockDatabase == null)
        {
            DebugLog("WARNING: Shared unlock database not assigned! Using fallback weapon lists.");
        }
        else
        {
            DebugLog($"Found shared unlock database: {sharedUnlockDatabase.name}");
            sharedUnlockDatabase.Initialize();
            DebugLog("Shared unlock database initialized");
        }
        
        DebugLog($"Found shared skin database: {sharedSkinDatabase.name}");
        DebugLog("About to initialize shared skin database...");
        
        // This must run before LoadDataFromCloudSave, because InitializeDefaultSkinUnlocks, which
        // that method calls, reads AllSkins and GetSkinId from this database.
        sharedSkinDatabase.Initialize();
        
        // Test if the shared database is working
        DebugLog("Testing skin database directly...");
        // AllSkins and AllWeaponUnlocks are read here only to log their counts; a null array logs
        // as 0.
        var allSkins = sharedSkinDatabase.AllSkins;
        DebugLog($"Skin database has {allSkins?.Length ?? 0} total skins");
        
        // Test unlock database if available
        if (sharedUnlockDatabase != null)
        {
            DebugLog("Testing unlock database directly...");
            var allUnlocks = sharedUnlockDatabase.AllWeaponUnlocks;
            DebugLog($"Unlock database has {allUnlocks?.Length ?? 0} total weapons");
        }
        
        // Load data from CloudSaveManager
        LoadDataFromCloudSave();
        
        DebugLog("=== Main Menu Mode Initialization Complete ===");
    }
    
    
    /// <summary>
    /// Leaves mainMenuLoadout untouched when cloud data is not ready. LoadDataFromCloudSave handles
    /// those cases with default weapons before it reaches this call, so here the checks always
    /// pass.
    /// </summary>
    private void LoadMainMenuLoadoutFromCloud()
    {
        if (!isMainMenuMode || CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded) return;
        
        var primaryWeapon = CloudSaveManager.I.LoadedPrimaryWeapon;
        var secondaryWeapon = CloudSaveManager.I.LoadedSecondaryWeapon;
        var meleeWeapon = CloudSaveManager.I.LoadedMeleeWeapon;
        
        mainMenuLoadout = new PlayerLoadout(primaryWeapon, secondaryWeapon, meleeWeapon);
        
        DebugLog($"[WeaponSkinUI] Main menu loadout loaded from cloud - Primary: {primaryWeapon}, Secondary: {secondaryWeapon}, Melee: {meleeWeapon}");
    }

    /// <summary>
    /// Called from InitializeMainMenuMode and again on every OpenWeaponCustomization, so each open
    /// starts from CloudSaveManager's current values.
    /// </summary>
    private void LoadDataFromCloudSave()
    {
        if (!isMainMenuMode) return;
        
        DebugLog("=== Loading data from CloudSaveManager for main menu ===");
        
        // Check if CloudSaveManager is ready
        if (CloudSaveManager.I == null)
        {
            // Without cloud data, the loadout falls back to the three starter weapons that
            // IsDefaultStarterWeapon always treats as unlocked, and the dictionaries keep their
            // earlier contents. The save triggered by InitializeDefaultSkinUnlocks then returns at
            // once, because SaveMainMenuDataToCloud also needs loaded cloud data.
            DebugLog("WARNING: CloudSaveManager.I is null - using defaults");
            // Use defaults when CloudSaveManager is not available
            mainMenuLoadout = new PlayerLoadout(WeaponNames.M5A1, WeaponNames.Glock19, WeaponNames.Knife);
            InitializeDefaultSkinUnlocks();
            return;
        }
        
        if (!CloudSaveManager.I.IsLoaded)
        {
            DebugLog("WARNING: CloudSaveManager not loaded - using defaults");
            // Use defaults when CloudSaveManager is not loaded
            mainMenuLoadout = new PlayerLoadout(WeaponNames.M5A1, WeaponNames.Glock19, WeaponNames.Knife);
            InitializeDefaultSkinUnlocks();
            return;
        }
        
        DebugLog("CloudSaveManager is ready, loading data...");
        
        // Copy data from CloudSaveManager
        mainMenuWeaponXP = new Dictionary<string, int>(CloudSaveManager.I.LoadedWeaponXP);
        mainMenuWeaponLevels = new Dictionary<string, int>(CloudSaveManager.I.LoadedWeaponLevels);
        mainMenuSkinUnlocks = new Dictionary<string, int>(CloudSaveManager.I.LoadedSkinData);
        mainMenuEquippedSkins = new Dictionary<string, string>(CloudSaveManager.I.LoadedEquippedSkins);
        
        // Runs after the dictionary copies, so the loadout matches the same cloud state; its
        // readiness checks repeat the ones already passed above.
        LoadMainMenuLoadoutFromCloud();
        
        // Default skins are merged in after the copy, so they fill gaps without overwriting stored
        // choices: a weapon that already has an equipped entry keeps it.
        InitializeDefaultSkinUnlocks();
        DebugLog("Cloud data loading complete");
    }
    
    private void InitializeDefaultSkinUnlocks()
    {
        if (!isMainMenuMode || sharedSkinDatabase == null)
        {
            DebugLog("Cannot initialize default skins - wrong mode or database missing");
            return;
        }
        
        DebugLog("=== Initializing default skin unlocks ===");
        bool hasChanges = false;
        
        var allSkins = sharedSkinDatabase.AllSkins;
        DebugLog($"Processing {allSkins.Length} skins for default unlocks");
        
        // Each default skin is added to the unlock set with value 1, and it is equipped only if
        // its weapon has no entry yet. If two default skins share a weaponType, the first in
        // AllSkins order is equipped. Example: the cloud stores M5A1 → idA and a default skin idB
        // exists for M5A1; idB becomes unlocked, but idA stays equipped.
        foreach (var skin in allSkins)
        {
            if (skin == null)
            {
                DebugLog("Warning: null skin found in database");
                continue;
            }
            
            if (skin.isDefaultSkin)
            {
                string skinId = sharedSkinDatabase.GetSkinId(skin);
                DebugLog($"Processing default skin: {skin.skinName} (ID: {skinId}) for weapon {skin.weaponType}");
                
                // Unlock default skin
                if (!mainMenuSkinUnlocks.ContainsKey(skinId))
                {
                    mainMenuSkinUnlocks[skinId] = 1;
                    hasChanges = true;
                    DebugLog($"Unlocked default skin: {skin.skinName}");
                }
                
                // Auto-equip default skin for its weapon type
                string weaponType = skin.weaponType.ToString();
                if (!mainMenuEquippedSkins.ContainsKey(weaponType))
                {
                    mainMenuEquippedSkins[weaponType] = skinId;
                    hasChanges = true;
                    DebugLog($"Auto-equipped default skin {skin.skinName} for {skin.weaponType}");
                }
            }
        }
        
        // Saves only when something was added, so reopening with unchanged data writes nothing.
        // The save task is discarded and not awaited.
        if (hasChanges)
        {
            DebugLog("New default skins were unlocked/equipped - saving to cloud");
            _ = SaveMainMenuDataToCloud();
        }
        
        DebugLog($"Default skin initialization complete. Total unlocked: {mainMenuSkinUnlocks.Count}, Total equipped: {mainMenuEquippedSkins.Count}");
    }
    
    /// <summary>
    /// Saves whole-dictionary copies together with the account XP and level that were loaded
    /// earlier. It does nothing unless the user is signed in and the cloud data has loaded.
    /// Callers discard the task, so overlapping saves can finish in any order.
    /// </summary>
    private async Task SaveMainMenuDataToCloud()
    {
        if (!isMainMenuMode) return;
        
        // Using existing CloudSaveManager methods
        if (!BootstrapManager.IsSignedIn || CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded) return;
        
        // Use existing save methods
        int currentXP = CloudSaveManager.I.LoadedXP;
        int currentLevel = CloudSaveManager.I.LoadedLevel;
        
        // Account XP and level are passed through exactly as last loaded, since this screen never
        // changes them. The loadout save starts only after the progression save completes, and
        // neither result changes local state; both are only logged.
        bool progressionSuccess = await CloudSaveManager.I.SaveWithSkins(
            currentXP,
            currentLevel,
            mainMenuWeaponXP,
            mainMenuWeaponLevels,
            mainMenuSkinUnlocks,
            mainMenuEquippedSkins
        );
        
        bool loadoutSuccess = await CloudSaveManager.I.SaveLoadout(
            mainMenuLoadout.primaryWeapon,
            mainMenuLoadout.secondaryWeapon,
            mainMenuLoadout.meleeWeapon
        );
        
        if (enableDebugLogging)
        {
            Debug.Log($"[WeaponSkinUI] Main menu save results - Progression: {progressionSuccess}, Loadout: {loadoutSuccess}");
        }
    }
    
    /// <summary>
    /// Writes the slot locally, then saves only the three loadout weapons. It needs just a non-null
    /// CloudSaveManager.I, without the sign-in and IsLoaded checks that SaveMainMenuDataToCloud
    /// makes. A category outside the three cases changes no slot but still saves the current
    /// loadout.
    /// </summary>
    private async Task UpdateMainMenuLoadout(WeaponCategory category, WeaponNames weapon)
    {
        // Update local loadout first
        switch (category)
        {
            case WeaponCategory.Primary:
                mainMenuLoadout.primaryWeapon = weapon;
                break;
            case WeaponCategory.Secondary:
                mainMenuLoadout.secondaryWeapon = weapon;
                break;
            case WeaponCategory.Melee:
                mainMenuLoadout.meleeWeapon = weapon;
                break;
        }
        
        // Save to cloud if available
        if (CloudSaveManager.I != null)
        {
            bool saveSuccess = await CloudSaveManager.I.SaveLoadout(
                mainMenuLoadout.primaryWeapon,
                mainMenuLoadout.secondaryWeapon,
                mainMenuLoadout.meleeWeapon
            );
            
            if (enableDebugLogging)
            {
                Debug.Log($"[WeaponSkinUI] Loadout updated and saved: {category} = {weapon}, Success: {saveSuccess}");
            }
        }
    }
    
    /// <summary>
    /// A missing key yields level 1, the same value the in-game path returns when weaponProgression
    /// is null. Lookup is by exact enum name, so a key stored under any other spelling is not
    /// found.
    /// </summary>
    private int GetMainMenuWeaponLevel(WeaponNames weapon)
    {
        string weaponKey = weapon.ToString();
        DebugLog($"GetMainMenuWeaponLevel: Looking for weapon '{weapon}' with key '{weaponKey}'");
        
        if (mainMenuWeaponLevels.TryGetValue(weaponKey, out int level))
        {
            DebugLog($"Found level for {weapon}: {level}");
            return level;
        }
        
        DebugLog($"No level found for {weapon}, returning default level 1");
        DebugLog($"Available level keys: {string.Join(", ", mainMenuWeaponLevels.Keys)}");
        return 1;
    }

    /// <summary>
    /// A missing key yields 0 XP, which also makes the kill estimates for that weapon 0.
    /// </summary>
    private int GetMainMenuWeaponXP(WeaponNames weapon)
    {
        string weaponKey = weapon.ToString();
        DebugLog($"GetMainMenuWeaponXP: Looking for weapon '{weapon}' with key '{weaponKey}'");
        
        if (mainMenuWeaponXP.TryGetValue(weaponKey, out int xp))
        {
            DebugLog($"Found XP for {weapon}: {xp}");
            return xp;
        }
        
        DebugLog($"No XP found for {weapon}, returning default XP 0");
        DebugLog($"Available XP keys: {string.Join(", ", mainMenuWeaponXP.Keys)}");
        return 0;
    }
    
    /// <summary>
    /// Default skins count as unlocked even without an entry. Any other skin needs an entry equal
    /// to exactly 1, so a stored 0 or any other number reads as locked.
    /// </summary>
    private bool IsMainMenuSkinUnlocked(WeaponSkinData skin)
    {
        if (skin.isDefaultSkin) return true;
        
        string skinId = sharedSkinDatabase.GetSkinId(skin);
        return mainMenuSkinUnlocks.ContainsKey(skinId) && mainMenuSkinUnlocks[skinId] == 1;
    }
    
    /// <summary>
    /// Resolves in two steps: the stored skin ID for the weapon's enum name, then FindSkinById. If
    /// either step finds nothing, the weapon's default skin is returned instead; the result is null
    /// only when the database has no default skin for that weapon.
    /// </summary>
    private WeaponSkinData GetMainMenuEquippedSkin(WeaponNames weapon)
    {
        if (sharedSkinDatabase == null)
        {
            DebugLog("ERROR: SharedSkinDatabase is null when trying to get equipped skin!");
            return null;
        }
        
        if (mainMenuEquippedSkins.TryGetValue(weapon.ToString(), out string skinId))
        {
            var equippedSkin = sharedSkinDatabase.FindSkinById(skinId);
            if (equippedSkin != null)
            {
                DebugLog($"Found equipped skin for {weapon}: {equippedSkin.skinName}");
                return equippedSkin;
            }
            else
            {
                DebugLog($"Could not find skin with ID: {skinId} for weapon {weapon}");
            }
        }
        else
        {
            DebugLog($"No equipped skin found for {weapon}, falling back to default");
        }
        
        // Return default skin
        var defaultSkin = sharedSkinDatabase.GetDefaultSkin(weapon);
        if (defaultSkin != null)
        {
            DebugLog($"Using default skin for {weapon}: {defaultSkin.skinName}");
        }
        else
        {
            DebugLog($"ERROR: No default skin found for {weapon}!");
        }
        return defaultSkin;
    }
    
    /// <summary>
    /// The lock check comes before the weapon match, so a locked skin for another weapon is
    /// reported as locked. On success, the new ID overwrites the weapon's entry and true is
    /// returned at once, before the discarded save task finishes and regardless of its result.
    /// </summary>
    private bool EquipMainMenuSkin(WeaponNames weapon, WeaponSkinData skin)
    {
        if (!IsMainMenuSkinUnlocked(skin))
        {
            DebugLog($"Cannot equip locked skin: {skin.skinName}");
            return false;
        }
        
        if (skin.weaponType != weapon)
        {
            DebugLog($"Skin {skin.skinName} is not for weapon {weapon}");
            return false;
        }
        
        string skinId = sharedSkinDatabase.GetSkinId(skin);
        mainMenuEquippedSkins[weapon.ToString()] = skinId;
        
        DebugLog($"Equipped skin {skin.skinName} for {weapon} in main menu");
        
        // Save changes
        _ = SaveMainMenuDataToCloud();
        
        return true;
    }

    /// <summary>
    /// Returns every weapon the unlock database lists for the category, locked or not; lock state
    /// is decided per button by IsWeaponUnlocked. Without the database, a fixed list per category
    /// is used, and an unknown category gives an empty list.
    /// </summary>
    private List<WeaponNames> GetMainMenuAvailableWeapons(WeaponCategory category)
    {
        // Use the shared unlock database if available
        if (sharedUnlockDatabase != null)
        {
            sharedUnlockDatabase.Initialize();
            var unlockedWeapons = sharedUnlockDatabase.GetWeaponsForCategory(category)
                .Select(weaponData => weaponData.weaponName).ToList();
            
            DebugLog($"Main menu mode: Got {unlockedWeapons.Count} weapons for {category} from unlock database: {string.Join(", ", unlockedWeapons)}");
            return unlockedWeapons;
        }
        
        // Fallback to hardcoded weapons if no unlock database assigned
        DebugLog($"Main menu mode: No unlock database assigned, using fallback for {category}");
        
        return category switch
        {
            WeaponCategory.Primary => new List<WeaponNames> { WeaponNames.M4A1, WeaponNames.M5A1, WeaponNames.UZI, WeaponNames.Intervention },
            WeaponCategory.Secondary => new List<WeaponNames> { WeaponNames.Glock19, WeaponNames.DesertEagle },
            WeaponCategory.Melee => new List<WeaponNames> { WeaponNames.Knife },
            _ => new List<WeaponNames>()
        };
    }

    private List<WeaponNames> GetFallbackPrimaryWeapons() =>
        new List<WeaponNames> { WeaponNames.M5A1, WeaponNames.AK47, WeaponNames.UZI, WeaponNames.Intervention };

    private List<WeaponNames> GetFallbackSecondaryWeapons() =>
        new List<WeaponNames> { WeaponNames.Glock19, WeaponNames.DesertEagle };

    private List<WeaponNames> GetFallbackMeleeWeapons() =>
        new List<WeaponNames> { WeaponNames.Knife, WeaponNames.Scythe };
    
    // ========== UNIFIED DATA ACCESS METHODS ==========
    private int GetWeaponLevel(WeaponNames weapon)
    {
        // This method and the wrappers below are where reads split by mode: local dictionaries and
        // shared databases in the main menu, player components in-game. When the in-game component
        // is missing, each wrapper falls back to a neutral value: level 1, XP 0, locked, no skin,
        // an empty list, or false.
        if (isMainMenuMode)
        {
            return GetMainMenuWeaponLevel(weapon);
        }
        return weaponProgression?.GetWeaponLevel(weapon) ?? 1;
    }
    
    private int GetWeaponXP(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            return GetMainMenuWeaponXP(weapon);
        }
        return weaponProgression?.GetWeaponXP(weapon) ?? 0;
    }
    
    private bool IsSkinUnlocked(WeaponSkinData skin)
    {
        if (isMainMenuMode)
        {
            return IsMainMenuSkinUnlocked(skin);
        }
        return skinManager?.IsSkinUnlocked(skin) ?? false;
    }
    
    private WeaponSkinData GetEquippedSkin(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            return GetMainMenuEquippedSkin(weapon);
        }
        return skinManager?.GetEquippedSkin(weapon);
    }
    
    private List<WeaponSkinData> GetSkinsForWeapon(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            return sharedSkinDatabase?.GetSkinsForWeapon(weapon) ?? new List<WeaponSkinData>();
        }
        return skinManager?.GetSkinsForWeapon(weapon) ?? new List<WeaponSkinData>();
    }
    
    private bool EquipSkin(WeaponNames weapon, WeaponSkinData skin)
    {
        if (isMainMenuMode)
        {
            return EquipMainMenuSkin(weapon, skin);
        }
        return skinManager?.EquipSkin(weapon, skin) ?? false;
    }
    
    private List<WeaponNames> GetAvailableWeapons(WeaponCategory category)
    {
        if (isMainMenuMode)
        {
            return GetMainMenuAvailableWeapons(category);
        }
        return loadoutManager?.GetUnlockedWeapons(category) ?? new List<WeaponNames>();
    }
    
    /// <summary>
    /// A locked weapon is refused, and its requirement is written to the log by
    /// ShowWeaponUnlockInfo. In the main menu, the change counts as successful as soon as the local
    /// slot is written; UpdateMainMenuLoadout sets the same slot and saves, and only logs the save
    /// result. In-game, success is what the LoadoutManager setter returns, or false without a
    /// LoadoutManager.
    /// </summary>
    private bool ChangeWeapon(WeaponCategory category, WeaponNames newWeapon)
    {
        // Check if weapon is unlocked first
        if (!IsWeaponUnlocked(newWeapon))
        {
            ShowWeaponUnlockInfo(newWeapon);
            return false;
        }
        
        if (isMainMenuMode)
        {
            // Update main menu loadout and save to cloud
            switch (category)
            {
                case WeaponCategory.Primary:
                    mainMenuLoadout.primaryWeapon = newWeapon;
                    break;
                case WeaponCategory.Secondary:
                    mainMenuLoadout.secondaryWeapon = newWeapon;
                    break;
                case WeaponCategory.Melee:
                    mainMenuLoadout.meleeWeapon = newWeapon;
                    break;
            }
            
            // Save to cloud asynchronously
            _ = UpdateMainMenuLoadout(category, newWeapon);
            
            Debug.Log($"[WeaponSkinUI] Changed {category} weapon to {newWeapon} in main menu and saved to cloud");
            return true;
        }
        
        switch (category)
        {
            case WeaponCategory.Primary:
                return loadoutManager?.SetPrimaryWeapon(newWeapon) ?? false;
            case WeaponCategory.Secondary:
                return loadoutManager?.SetSecondaryWeapon(newWeapon) ?? false;
            case WeaponCategory.Melee:
                return loadoutManager?.SetMeleeWeapon(newWeapon) ?? false;
            default:
                return false;
        }
    }
    
    // ========== PLAYER REFERENCE MANAGEMENT ==========
    private void OnPlayerCharacterUpdated(GameObject playerObj)
    {
        if (isMainMenuMode) return; // No player in main menu
        
        DebugLog($"=== OnPlayerCharacterUpdated: {playerObj?.name ?? "NULL"} ===");
        
        // The earlier player's handlers go first, so the same or a new player is subscribed once.
        if (loadoutManager != null)
        {
            loadoutManager.OnLoadoutChanged -= OnLoadoutChanged;
        }
        if (skinManager != null)
        {
            skinManager.OnSkinChanged -= OnSkinChanged;
        }
        
        // A null player drops all three references, so the in-game wrappers return their fallback
        // values and OpenWeaponCustomization will search for a player again.
        if (playerObj == null)
        {
            loadoutManager = null;
            weaponProgression = null;
            skinManager = null;
            
            DebugLog("Player components cleared");
            return;
        }
        
        // All three components are read from the same GameObject; any of them may be missing, and
        // each is null-checked on its own below.
        loadoutManager = playerObj.GetComponent<LoadoutManager>();
        weaponProgression = playerObj.GetComponent<WeaponProgression>();
        skinManager = playerObj.GetComponent<WeaponSkinManager>();
        
        DebugLog($"Player components found - LoadoutManager: {loadoutManager != null}, " +
                $"WeaponProgression: {weaponProgression != null}, " +
                $"SkinManager: {skinManager != null}");
        
        if (loadoutManager != null)
        {
            loadoutManager.OnLoadoutChanged += OnLoadoutChanged;
            var loadout = loadoutManager.CurrentLoadout;
            DebugLog($"Current loadout - Primary: {loadout.primaryWeapon}, " +
                    $"Secondary: {loadout.secondaryWeapon}, " +
                    $"Melee: {loadout.meleeWeapon}");
        }

        if (skinManager != null)
        {
            skinManager.OnSkinChanged += OnSkinChanged;
        }
        
        // If the panel is already open, SelectCategory re-reads the slot from the new loadout, so
        // the display stops showing the previous player's weapon.
        if (mainPanel != null && mainPanel.activeInHierarchy)
        {
            DebugLog("UI is open, refreshing display...");
            SelectCategory(selectedCategory);
        }
    }
    
    /// <summary>
    /// Scans every LoadoutManager in the scene and takes the first whose NetworkObject is locally
    /// owned. It passes that GameObject to OnPlayerCharacterUpdated, so subscriptions are made the
    /// same way as for the spawn event. If none is owned, nothing changes and the spawn event is
    /// relied on.
    /// </summary>
    private void TryFindPlayerComponents()
    {
        if (isMainMenuMode) return; // No player components needed in main menu
        
        DebugLog("Trying to find player components...");
        
        var loadoutManagers = FindObjectsOfType<LoadoutManager>();
        DebugLog($"Found {loadoutManagers.Length} LoadoutManager(s) in scene");
        
        foreach (var lm in loadoutManagers)
        {
            var networkObj = lm.GetComponent<FishNet.Object.NetworkObject>();
            bool isOwner = networkObj != null && networkObj.IsOwner;
            
            DebugLog($"LoadoutManager '{lm.name}' - IsOwner: {isOwner}");
            
            if (isOwner)
            {
                OnPlayerCharacterUpdated(lm.gameObject);
                return;
            }
        }
        
        DebugLog("No owner LoadoutManager found, will wait for player spawn event");
        return;
    }
    
    // ========== UI MANAGEMENT ==========
    private void SetupEventListeners()
    {
        DebugLog("Setting up event listeners...");
        
        // Each listener plays the click sound, then navigates; the equip-skin button plays
        // skinEquipSound instead. These are added once from Start, and AddListener does not
        // replace existing listeners, so a second call would double every action.
        if (closeButton != null)
            closeButton.onClick.AddListener(() => { PlaySound(buttonClickSound); CloseWeaponCustomization(); });
        
        if (primaryCategoryButton != null)
            primaryCategoryButton.onClick.AddListener(() => { PlaySound(buttonClickSound); SelectCategory(WeaponCategory.Primary); });
        
        if (secondaryCategoryButton != null)
            secondaryCategoryButton.onClick.AddListener(() => { PlaySound(buttonClickSound); SelectCategory(WeaponCategory.Secondary); });
        
        if (meleeCategoryButton != null)
            meleeCategoryButton.onClick.AddListener(() => { PlaySound(buttonClickSound); SelectCategory(WeaponCategory.Melee); });
        
        if (changeWeaponButton != null)
            changeWeaponButton.onClick.AddListener(() => { PlaySound(buttonClickSound); OpenWeaponSelection(); });
        
        if (customizeSkinsButton != null)
            customizeSkinsButton.onClick.AddListener(() => { PlaySound(buttonClickSound); OpenSkinSelection(); });
        
        if (backFromWeaponsButton != null)
            backFromWeaponsButton.onClick.AddListener(() => { PlaySound(buttonClickSound); BackToCategorySelection(); });
        
        if (backFromSkinsButton != null)
            backFromSkinsButton.onClick.AddListener(() => { PlaySound(buttonClickSound); BackToCategorySelection(); });
        
        // Each preview's back button returns to its own list, not to category selection; only the
        // list screens' back buttons go to category selection.
        if (backFromPreviewButton != null)
            backFromPreviewButton.onClick.AddListener(() => { PlaySound(buttonClickSound); BackToSkinSelection(); });
        
        if (equipWeaponButton != null)
            equipWeaponButton.onClick.AddListener(() => { PlaySound(buttonClickSound); EquipPreviewedWeapon(); });
        
        if (backFromWeaponPreviewButton != null)
            backFromWeaponPreviewButton.onClick.AddListener(() => { PlaySound(buttonClickSound); BackToWeaponSelection(); });
        
        if (debugUnlockWeaponButton != null)
            debugUnlockWeaponButton.onClick.AddListener(() => { PlaySound(buttonClickSound); DebugUnlockPreviewedWeapon(); });
        
        if (equipSkinButton != null)
            equipSkinButton.onClick.AddListener(() => { PlaySound(skinEquipSound); EquipPreviewedSkin(); });
        
        DebugLog("Event listeners setup complete");
    }
    
    /// <summary>
    /// Hiding mainPanel here makes IsUIOpen false at start, so Update ignores Escape until the
    /// panel is opened.
    /// </summary>
    private void SetupInitialState()
    {
        DebugLog("Setting up initial state...");
        
        SetPanelActive(mainPanel, false);
        selectedCategory = WeaponCategory.Primary;
        
        DebugLog("Initial state setup complete");
    }
    
    /// <summary>
    /// Only changes to the weapon currently shown matter. The skin list is rebuilt only while it is
    /// the visible state, so no buttons are created in a hidden panel.
    /// </summary>
    private void OnSkinChanged(WeaponNames weapon, WeaponSkinData newSkin)
    {
        if (isMainMenuMode) return; // No skin change events in main menu
        
        if (weapon == selectedWeapon)
        {
            UpdateCurrentWeaponDisplay();
            if (currentUIState == UIState.SkinSelection)
            {
                PopulateSkinButtons();
            }
        }
    }
    
    private void OnLoadoutChanged(PlayerLoadout newLoadout)
    {
        if (isMainMenuMode) return;
        
        DebugLog($"OnLoadoutChanged - Primary: {newLoadout.primaryWeapon}, " +
                $"Secondary: {newLoadout.secondaryWeapon}, " +
                $"Melee: {newLoadout.meleeWeapon}");
        
        // Only the slot of the selected category is compared. Example: with Secondary selected, a
        // change to the primary weapon leaves selectedWeapon and the display as they are until
        // Primary is selected.
        var currentWeapon = selectedCategory switch
        {
            WeaponCategory.Primary => newLoadout.primaryWeapon,
            WeaponCategory.Secondary => newLoadout.secondaryWeapon,
            WeaponCategory.Melee => newLoadout.meleeWeapon,
            _ => WeaponNames.Unset
        };
        
        if (currentWeapon != selectedWeapon)
        {
            selectedWeapon = currentWeapon;
            UpdateCurrentWeaponDisplay();
        }
    }
    
    // ========== PUBLIC METHODS ==========
    public void OpenWeaponCustomization()
    {
        DebugLog($"=== OpenWeaponCustomization() - Mode: {(isMainMenuMode ? "MAIN MENU" : "IN-GAME")} ===");
        
        // In-game, opening needs a LoadoutManager; one more TryFindPlayerComponents attempt covers
        // a missed spawn event before giving up. The canvas order is raised again on every open.
        if (!isMainMenuMode)
        {
            // In-game requirements
            if (loadoutManager == null)
            {
                DebugLog("WARNING: LoadoutManager not available yet - trying to find it...");
                TryFindPlayerComponents();
                
                if (loadoutManager == null)
                {
                    DebugLog("ERROR: Cannot open weapon customization - player not spawned yet!");
                    return;
                }
            }
            
            // Set proper canvas sort order on UI to appear above pause menu
            EnsureUILayerAbovePauseMenu();
        }
        else
        {
            // Main menu requirements
            if (CloudSaveManager.I == null || !CloudSaveManager.I.IsLoaded)
            {
                DebugLog("ERROR: Cannot open weapon customization - player data not loaded!");
                return;
            }
            
            if (sharedSkinDatabase == null)
            {
                DebugLog("ERROR: Shared skin database not assigned!");
                return;
            }
            
            // Refresh main menu data from CloudSaveManager
            DebugLog("Refreshing main menu data from CloudSave...");
            // Reloading on every open replaces the local dictionaries and loadout with
            // CloudSaveManager's current values, so data changed elsewhere since the last open is
            // shown.
            LoadDataFromCloudSave();
        }
        
        // The state resets to category selection on every open, while selectedCategory survives
        // from the last session, so reopening returns to the same tab.
        SetPanelActive(mainPanel, true);
        SetUIState(UIState.CategorySelection);
        SelectCategory(selectedCategory);
        
        DebugLog("=== OpenWeaponCustomization() Complete ===");
    }
    
    /// <summary>
    /// Looks for this UI's canvas on mainPanel or its parents, then on this GameObject or its
    /// parents, and for the pause canvas on the GameModeCanvas object or its parents. Example: a
    /// pause canvas at sortingOrder 5 gives this canvas 15; when no pause canvas is found, it gets
    /// a fixed 100. overrideSorting is what lets a nested canvas use its own order.
    /// </summary>
    private void EnsureUILayerAbovePauseMenu()
    {
        if (isMainMenuMode) return; // Not needed in main menu
        
        // Find our canvas
        Canvas ourCanvas = null;
        if (mainPanel != null)
        {
            ourCanvas = mainPanel.GetComponent<Canvas>();
            if (ourCanvas == null)
                ourCanvas = mainPanel.GetComponentInParent<Canvas>();
        }
        
        if (ourCanvas == null)
        {
            ourCanvas = GetComponent<Canvas>();
            if (ourCanvas == null)
                ourCanvas = GetComponentInParent<Canvas>();
        }
        
        if (ourCanvas != null)
        {
            // Find pause menu canvas
            var gameModeCanvas = FindObjectOfType<GameModeCanvas>();
            if (gameModeCanvas != null)
            {
                var pauseMenuCanvas = gameModeCanvas.GetComponent<Canvas>();
                if (pauseMenuCanvas == null)
                    pauseMenuCanvas = gameModeCanvas.GetComponentInParent<Canvas>();
                
                if (pauseMenuCanvas != null)
                {
                    // Set our canvas sort order higher than pause menu
                    int pauseSortOrder = pauseMenuCanvas.sortingOrder;
                    ourCanvas.sortingOrder = pauseSortOrder + 10; // Well above pause menu
                    DebugLog($"Set WeaponUI canvas sort order to {ourCanvas.sortingOrder} (pause menu: {pauseSortOrder})");
                }
                else
                {
                    ourCanvas.sortingOrder = 100; // High default
                    DebugLog("Pause menu canvas not found - set WeaponUI sort order to 100");
                }
            }
            else
            {
                ourCanvas.sortingOrder = 100;
                DebugLog("GameModeCanvas not found - set WeaponUI sort order to 100");
            }
            
            // Override sorting to use our own sort order
            ourCanvas.overrideSorting = true;
        }
        else
        {
            DebugLog("WARNING: Could not find WeaponUI canvas for sort order adjustment");
        }
    }
    
    /// <summary>
    /// Hides mainPanel but keeps the category and selected weapon; OpenWeaponCustomization resets
    /// the sub-panel state. Buttons are destroyed, so the next open rebuilds them from current
    /// data.
    /// </summary>
    public void CloseWeaponCustomization()
    {
        DebugLog($"Closing weapon customization - Mode: {(isMainMenuMode ? "MAIN MENU" : "IN-GAME")}");
        
        SetPanelActive(mainPanel, false);
        
        ClearWeaponButtons();
        ClearSkinButtons();
        previewingSkin = null;
    }
    
    public bool IsUIOpen()
    {
        return mainPanel != null && mainPanel.activeInHierarchy;
    }
    
    /// <summary>
    /// Does nothing unless _playerInputDisabled is set. It re-enables the look, motor and weapon
    /// handler components on the local player, and clears the flag even when no player object is
    /// found, so a later call does not try again.
    /// </summary>
    public void ForceEnablePlayerInput()
    {
        if (isMainMenuMode) return; // No player in main menu
        
        if (!_playerInputDisabled) return;
        var localPlayer = GetLocalPlayerObject();
        if (localPlayer != null)
        {
            var looking = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Motors.Looking>();
            var motor = localPlayer.GetComponent<FirstGearGames.FPSLand.Characters.Motors.Motor>();
            var weaponHandler = localPlayer.GetComponent<WeaponHandler>();
            
            if (looking != null) looking.enabled = true;
            if (motor != null) motor.enabled = true;
            if (weaponHandler != null) weaponHandler.enabled = true;
            
            DebugLog("Player input force-enabled by external system");
        }
        _playerInputDisabled = false;
    }
    
    public bool HasDisabledPlayerInput()
    {
        return _playerInputDisabled;
    }
    
    /// <summary>
    /// Tries three sources in order: the cached LoadoutManager's GameObject, the spawned character
    /// of a locally owned CustomPlayerSpawner, and any locally owned NetworkObject tagged Player.
    /// Returns null when none matches.
    /// </summary>
    private GameObject GetLocalPlayerObject()
    {
        if (isMainMenuMode) return null;
        
        if (loadoutManager != null)
        {
            return loadoutManager.gameObject;
        }
        
        var spawners = FindObjectsOfType<CustomPlayerSpawner>();
        foreach (var spawner in spawners)
        {
            if (spawner.IsOwner && spawner.SpawnedCharacterData.NetworkObject != null)
            {
                return spawner.SpawnedCharacterData.NetworkObject.gameObject;
            }
        }
        
        var networkObjects = FindObjectsOfType<FishNet.Object.NetworkObject>();
        foreach (var netObj in networkObjects)
        {
            if (netObj.IsOwner && netObj.CompareTag("Player"))
            {
                return netObj.gameObject;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Escape closes the whole UI from any sub-state in one step, unlike the back buttons, which go
    /// back one panel.
    /// </summary>
    private void Update()
    {
        // Handle escape key to close
        if (IsUIOpen() && Input.GetKeyDown(KeyCode.Escape))
        {
            DebugLog("Escape pressed in WeaponSkinUI");
            CloseWeaponCustomization();
        }
    }
    
    // ========== CATEGORY SELECTION ==========
    private void SelectCategory(WeaponCategory category)
    {
        DebugLog($"=== SelectCategory({category}) ===");
        
        // The selected weapon is always read from the loadout slot for the category. In-game
        // without a LoadoutManager, it becomes Unset, which blanks the info panel.
        selectedCategory = category;
        var previousWeapon = selectedWeapon;
        
        if (isMainMenuMode)
        {
            // Select weapon based on main menu loadout
            selectedWeapon = selectedCategory switch
            {
                WeaponCategory.Primary => mainMenuLoadout.primaryWeapon,
                WeaponCategory.Secondary => mainMenuLoadout.secondaryWeapon,
                WeaponCategory.Melee => mainMenuLoadout.meleeWeapon,
                _ => WeaponNames.Unset
            };
        }
        else if (loadoutManager != null)
        {
            var loadout = loadoutManager.CurrentLoadout;
            
            selectedWeapon = selectedCategory switch
            {
                WeaponCategory.Primary => loadout.primaryWeapon,
                WeaponCategory.Secondary => loadout.secondaryWeapon,
                WeaponCategory.Melee => loadout.meleeWeapon,
                _ => WeaponNames.Unset
            };
        }
        else
        {
            selectedWeapon = WeaponNames.Unset;
        }
        
        DebugLog($"Selected weapon changed from {previousWeapon} to {selectedWeapon}");
        
        UpdateCategoryButtons();
        UpdateCurrentWeaponDisplay();
        
        DebugLog($"=== SelectCategory({category}) Complete - Selected Weapon: {selectedWeapon} ===");
    }
    
    /// <summary>
    /// All three tabs are reset to white first, so only the selected tab keeps the green normal
    /// color. ColorBlock is a struct, so it is copied, changed and assigned back.
    /// </summary>
    private void UpdateCategoryButtons()
    {
        ResetButton(primaryCategoryButton);
        ResetButton(secondaryCategoryButton);
        ResetButton(meleeCategoryButton);
        
        var activeButton = selectedCategory switch
        {
            WeaponCategory.Primary => primaryCategoryButton,
            WeaponCategory.Secondary => secondaryCategoryButton,
            WeaponCategory.Melee => meleeCategoryButton,
            _ => null
        };
        
        if (activeButton != null)
        {
            var colors = activeButton.colors;
            colors.normalColor = new Color(0.2f, 0.8f, 0.2f, 1f);
            activeButton.colors = colors;
        }
    }
    
    private void ResetButton(Button button)
    {
        if (button != null)
        {
            var colors = button.colors;
            colors.normalColor = Color.white;
            button.colors = colors;
        }
    }
    
    /// <summary>
    /// Called after every selection, equip and loadout or skin event, so it rebuilds all labels and
    /// button states from the current data instead of updating them incrementally.
    /// </summary>
    private void UpdateCurrentWeaponDisplay()
    {
        DebugLog($"=== UpdateCurrentWeaponDisplay() - selectedWeapon: {selectedWeapon} ===");
        
        if (selectedWeapon == WeaponNames.Unset)
        {
            ClearWeaponDisplay();
            return;
        }
        
        if (currentWeaponNameText != null)
        {
            currentWeaponNameText.text = GetWeaponDisplayName(selectedWeapon);
            currentWeaponNameText.color = Color.white;
        }
        
        var weaponLevel = GetWeaponLevel(selectedWeapon);
        var weaponXP = GetWeaponXP(selectedWeapon);
        
        if (currentWeaponLevelText != null)
        {
            currentWeaponLevelText.text = $"Level {weaponLevel}";
        }
        
        if (currentWeaponXPText != null)
        {
            currentWeaponXPText.text = $"{weaponXP} XP";
        }
        
        // A default skin shows as "Default" rather than its name, and the name is tinted with the
        // skin's rarity color.
        var equippedSkin = GetEquippedSkin(selectedWeapon);
        
        if (equippedSkin != null)
        {
            if (currentSkinNameText != null)
            {
                currentSkinNameText.text = equippedSkin.isDefaultSkin ? "Default" : equippedSkin.skinName;
                currentSkinNameText.color = equippedSkin.rarityColor;
            }
            
            if (currentSkinIcon != null && equippedSkin.skinIcon != null)
            {
                currentSkinIcon.sprite = equippedSkin.skinIcon;
            }
        }
        
        // Changing weapons needs only a data source, while skin customization also needs a
        // selected weapon. In-game, canCustomizeSkins depends on skinManager alone, because
        // isMainMenuMode is false there.
        bool canInteract = isMainMenuMode || loadoutManager != null;
        bool canCustomizeSkins = ((isMainMenuMode && sharedSkinDatabase != null) || 
                                (skinManager != null)) && 
                                selectedWeapon != WeaponNames.Unset;
        
        if (changeWeaponButton != null)
        {
            changeWeaponButton.interactable = canInteract;
        }
        
        if (customizeSkinsButton != null)
        {
            customizeSkinsButton.interactable = canCustomizeSkins;
        }
        
        DebugLog("=== UpdateCurrentWeaponDisplay() Complete ===");
    }
    
    private bool IsWeaponUnlocked(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            return IsMainMenuWeaponUnlocked(weapon);
        }
        return loadoutManager?.IsWeaponUnlocked(weapon) ?? false;
    }

    /// <summary>
    /// Checks run from starter weapons, to the fallback level table when no unlock database exists,
    /// to the database entry. A weapon with no entry in the database counts as unlocked.
    /// </summary>
    private bool IsMainMenuWeaponUnlocked(WeaponNames weapon)
    {
        // Default weapons are always unlocked
        if (IsDefaultStarterWeapon(weapon))
        {
            return true;
        }
        
        // Use the shared unlock database
        if (sharedUnlockDatabase == null)
        {
            // Example: at account level 6 without a database, UZI (level 5) is unlocked and
            // DesertEagle (level 8) is not.
            DebugLog($"WARNING: SharedUnlockDatabase not assigned - using simple level check");
            return GetSimpleWeaponUnlockLevel(weapon) <= GetMainMenuPlayerLevel();
        }
        
        var unlockData = sharedUnlockDatabase.GetWeaponUnlockData(weapon);
        if (unlockData == null)
        {
            DebugLog($"No unlock data found for {weapon} - assuming unlocked");
            return true;
        }
        
        // Check if marked as default in unlock data
        if (unlockData.isDefaultWeapon)
        {
            return true;
        }
        
        // Check unlock requirements based on type
        switch (unlockData.unlockType)
        {
            case UnlockType.PlayerLevel:
                return GetMainMenuPlayerLevel() >= unlockData.RequiredPlayerLevel;
                
            // Kill rules are judged from XP at 10 XP per kill, using integer division. Example:
            // 125 XP on the weapon named by KillsWithWeapon gives 12 kills, which meets a
            // requirement of 12 but not 13.
            case UnlockType.WeaponKills:
                // For main menu, we can't track actual weapon kills, so estimate from XP
                int estimatedKills = GetEstimatedKillsFromXP(unlockData.KillsWithWeapon);
                return estimatedKills >= unlockData.RequiredKills;
                
            // XP is summed over every stored weapon before dividing. Example: 45 XP on one weapon
            // and 55 on another give 10 kills, not 4 + 5 = 9.
            case UnlockType.TotalKills:
                // Estimate total kills from all weapon XP
                int totalEstimatedKills = GetEstimatedTotalKills();
                return totalEstimatedKills >= unlockData.RequiredTotalKills;
                
            case UnlockType.Default:
                return true;
                
            default:
                // Fallback: treat as level requirement
                return GetMainMenuPlayerLevel() >= 5;
        }
    }

    /// <summary>
    /// These three match the default loadout set in LoadDataFromCloudSave, so the starting loadout
    /// stays equippable whatever the unlock database says.
    /// </summary>
    private bool IsDefaultStarterWeapon(WeaponNames weapon)
    {
        return weapon == WeaponNames.M5A1 || 
               weapon == WeaponNames.Glock19 || 
               weapon == WeaponNames.Knife;
    }

    /// <summary>
    /// Falls back to level 1 when cloud data isn't ready, so only weapons needing level 1 or less
    /// pass a level check.
    /// </summary>
    private int GetMainMenuPlayerLevel()
    {
        if (CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded)
        {
            return CloudSaveManager.I.LoadedLevel;
        }
        return 1; // Default
    }

    /// <summary>
    /// Weapons not listed need level 1, so without a database they are unlocked from the start.
    /// </summary>
    private int GetSimpleWeaponUnlockLevel(WeaponNames weapon)
    {
        // Fallback when no unlock database is assigned
        return weapon switch
        {
            WeaponNames.M5A1 or WeaponNames.Knife => 1,
            WeaponNames.Glock19 => 3,
            WeaponNames.UZI => 5,
            WeaponNames.DesertEagle => 8,
            WeaponNames.AK47 => 10,
            WeaponNames.Intervention => 15,
            WeaponNames.Scythe => 20,
            _ => 1
        };
    }

    /// <summary>
    /// Integer division drops the remainder: 9 XP counts as 0 kills.
    /// </summary>
    private int GetEstimatedKillsFromXP(WeaponNames weapon)
    {
        int weaponXP = GetMainMenuWeaponXP(weapon);
        return weaponXP / 10; // Rough estimation: 10 XP per kill
    }

    private int GetEstimatedTotalKills()
    {
        int totalXP = 0;
        foreach (var kvp in mainMenuWeaponXP)
        {
            totalXP += kvp.Value;
        }
        return totalXP / 10; // Rough estimation
    }

    /// <summary>
    /// Returns a fraction from 0 to 1 for the progress bar. In the main menu, an unlocked weapon
    /// gives 1. Otherwise, estimated stats go to the unlock database; without a database, it is
    /// account level over required level. Example: level 4 against UZI's 5 gives 0.8, and Clamp01
    /// caps anything above at 1.
    /// </summary>
    private float GetWeaponUnlockProgress(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            if (IsMainMenuWeaponUnlocked(weapon))
            {
                return 1f; // 100% - already unlocked
            }
            
            if (sharedUnlockDatabase != null)
            {
                var unlockData = sharedUnlockDatabase.GetWeaponUnlockData(weapon);
                if (unlockData != null)
                {
                    // Create stats from main menu data
                    var stats = new WeaponUnlockStats
                    {
                        playerLevel = GetMainMenuPlayerLevel(),
                        totalKills = GetEstimatedTotalKills(),
                        playtimeHours = 0f // No playtime data in main menu
                    };
                    
                    // Add weapon-specific kills estimation
                    foreach (var kvp in mainMenuWeaponXP)
                    {
                        // Per-weapon kills are estimated only for XP keys that parse as a
                        // WeaponNames value; other keys are skipped. The estimate reads the XP
                        // again through GetMainMenuWeaponXP by the parsed enum name.
                        if (System.Enum.TryParse<WeaponNames>(kvp.Key, out var w))
                        {
                            stats.weaponKills[w] = GetEstimatedKillsFromXP(w);
                        }
                    }
                    
                    return sharedUnlockDatabase.GetUnlockProgress(unlockData, stats);
                }
            }
            
            // Fallback simple level-based progress
            int requiredLevel = GetSimpleWeaponUnlockLevel(weapon);
            return Mathf.Clamp01((float)GetMainMenuPlayerLevel() / requiredLevel);
        }
        
        return loadoutManager?.GetWeaponUnlockProgress(weapon) ?? 0f;
    }

    /// <summary>
    /// Builds the same estimated stats as GetWeaponUnlockProgress. Without a database, it shows
    /// current over required level, for example "Level 4/5" for UZI at level 4.
    /// </summary>
    private string GetWeaponUnlockProgressText(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            if (IsMainMenuWeaponUnlocked(weapon))
            {
                return "Unlocked";
            }
            
            if (sharedUnlockDatabase != null)
            {
                var unlockData = sharedUnlockDatabase.GetWeaponUnlockData(weapon);
                if (unlockData != null)
                {
                    var stats = new WeaponUnlockStats
                    {
                        playerLevel = GetMainMenuPlayerLevel(),
                        totalKills = GetEstimatedTotalKills(),
                        playtimeHours = 0f
                    };
                    
                    foreach (var kvp in mainMenuWeaponXP)
                    {
                        if (System.Enum.TryParse<WeaponNames>(kvp.Key, out var w))
                        {
                            stats.weaponKills[w] = GetEstimatedKillsFromXP(w);
                        }
                    }
                    
                    return sharedUnlockDatabase.GetProgressText(unlockData, stats);
                }
            }
            
            // Fallback text
            int requiredLevel = GetSimpleWeaponUnlockLevel(weapon);
            int currentLevel = GetMainMenuPlayerLevel();
            return $"Level {currentLevel}/{requiredLevel}";
        }
        
        return loadoutManager?.GetWeaponUnlockProgressText(weapon) ?? "Unknown";
    }

    /// <summary>
    /// In the main menu, a null unlock database gives null, which makes UpdateWeaponPreview and
    /// ShowWeaponUnlockInfo skip the requirement text.
    /// </summary>
    private WeaponUnlockData GetWeaponUnlockData(WeaponNames weapon)
    {
        if (isMainMenuMode)
        {
            return sharedUnlockDatabase?.GetWeaponUnlockData(weapon);
        }
        return loadoutManager?.GetWeaponUnlockData(weapon);
    }
    
    /// <summary>
    /// Both action buttons are disabled here, so the weapon and skin screens cannot be opened
    /// without a selected weapon.
    /// </summary>
    private void ClearWeaponDisplay()
    {
        if (currentWeaponNameText != null)
            currentWeaponNameText.text = "No Weapon";
        
        if (currentWeaponLevelText != null)
            currentWeaponLevelText.text = "";
        
        if (currentWeaponXPText != null)
            currentWeaponXPText.text = "";
        
        if (currentSkinNameText != null)
            currentSkinNameText.text = "";
        
        if (currentSkinIcon != null)
            currentSkinIcon.sprite = null;
        
        if (changeWeaponButton != null)
            changeWeaponButton.interactable = false;
        
        if (customizeSkinsButton != null)
            customizeSkinsButton.interactable = false;
    }
    
    // ========== WEAPON SELECTION ==========
    private void OpenWeaponSelection()
    {
        DebugLog($"=== OpenWeaponSelection() for category {selectedCategory} ===");
        
        SetUIState(UIState.WeaponSelection);
        
        if (weaponSelectionTitleText != null)
            weaponSelectionTitleText.text = $"Select {selectedCategory} Weapon";
        
        PopulateWeaponButtons();
    }
    
    /// <summary>
    /// Old buttons are destroyed before the prefab and parent are checked, so a missing prefab
    /// leaves an empty list rather than stale buttons.
    /// </summary>
    private void PopulateWeaponButtons()
    {
        ClearWeaponButtons();
        
        if (weaponButtonParent == null || weaponButtonPrefab == null)
            return;
        
        var weapons = GetAllAvailableWeapons(selectedCategory);
        
        DebugLog($"=== PopulateWeaponButtons() ===");
        DebugLog($"Category: {selectedCategory}");
        DebugLog($"Found {weapons.Count} total weapons for category");
        
        foreach (var weapon in weapons)
        {
            DebugLog($"Creating button for weapon: {weapon}");
            CreateWeaponButton(weapon);
        }
        
        DebugLog($"Created {weapons.Count} weapon buttons for {selectedCategory}");
    }
    
    /// <summary>
    /// In-game, this returns the LoadoutManager's Available lists, not the GetUnlockedWeapons
    /// result used by GetAvailableWeapons, and lock state is shown per button. When no
    /// LoadoutManager exists in-game, the main-menu lists are used as well.
    /// </summary>
    private List<WeaponNames> GetAllAvailableWeapons(WeaponCategory category)
    {
        if (!isMainMenuMode && loadoutManager != null)
        {
            // In-game mode: use loadout manager's unlock data
            var weapons = category switch
            {
                WeaponCategory.Primary => loadoutManager.AvailablePrimaryWeapons,
                WeaponCategory.Secondary => loadoutManager.AvailableSecondaryWeapons,
                WeaponCategory.Melee => loadoutManager.AvailableMeleeWeapons,
                _ => new List<WeaponNames>()
            };
        
            DebugLog($"LoadoutManager available {category} weapons: {string.Join(", ", weapons)}");
            
            return weapons;
        }
        else
        {
            // Main menu mode: use direct weapon data
            return GetMainMenuAvailableWeapons(category);
        }
    }
    
    /// <summary>
    /// Each listener captures its own weapon and opens the preview rather than equipping, so locked
    /// weapons can still be opened to read their requirements. Colors: grey when locked, gold when
    /// it is the equipped weapon, white otherwise; unlockProgress is only logged here.
    /// </summary>
    private void CreateWeaponButton(WeaponNames weapon)
    {
        var weaponButton = Instantiate(weaponButtonPrefab, weaponButtonParent);
        weaponButton.gameObject.SetActive(true);
        
        var isUnlocked = IsWeaponUnlocked(weapon);
        var unlockProgress = GetWeaponUnlockProgress(weapon);
        var unlockProgressText = GetWeaponUnlockProgressText(weapon);
        
        DebugLog($"Creating button for {weapon} - Unlocked: {isUnlocked}, Progress: {unlockProgress:F2}");
        
        var buttonText = weaponButton.GetComponentInChildren<TextMeshProUGUI>();
        if (buttonText != null)
        {
            var displayName = GetWeaponDisplayName(weapon);
            if (isUnlocked)
            {
                buttonText.text = $"{displayName}\n✓ Unlocked";
                buttonText.color = Color.white;
            }
            else
            {
                buttonText.text = $"{displayName}\n🔒 {unlockProgressText}";
                buttonText.color = Color.gray;
            }
        }
        
        weaponButton.onClick.AddListener(() => { 
            PlaySound(buttonClickSound); 
            PreviewWeapon(weapon);
        });
        
        var colors = weaponButton.colors;
        if (!isUnlocked)
        {
            colors.normalColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        }
        else if (weapon == selectedWeapon)
        {
            colors.normalColor = new Color(1f, 0.8f, 0.2f, 1f);
        }
        else
        {
            colors.normalColor = Color.white;
        }
        weaponButton.colors = colors;
        
        activeWeaponButtons.Add(weaponButton);
    }
    
    private void PreviewWeapon(WeaponNames weapon)
    {
        DebugLog($"=== PreviewWeapon({weapon}) ===");
        
        previewingWeapon = weapon;
        SetUIState(UIState.WeaponPreview);
        UpdateWeaponPreview();
    }
    
    /// <summary>
    /// Recomputes everything from current data, so equip and debug unlock call it again to refresh
    /// the labels. Unlocked weapons show level and XP; locked ones show progress text, the
    /// requirement line and the progress bar. Equip is enabled only for an unlocked weapon that is
    /// not already selected.
    /// </summary>
    private void UpdateWeaponPreview()
    {
        if (previewingWeapon == WeaponNames.Unset)
            return;
        
        DebugLog($"=== UpdateWeaponPreview({previewingWeapon}) ===");
        
        var isUnlocked = IsWeaponUnlocked(previewingWeapon);
        var unlockProgress = GetWeaponUnlockProgress(previewingWeapon);
        var unlockProgressText = GetWeaponUnlockProgressText(previewingWeapon);
        var isEquipped = previewingWeapon == selectedWeapon;
        
        if (previewWeaponNameText != null)
        {
            previewWeaponNameText.text = GetWeaponDisplayName(previewingWeapon);
            previewWeaponNameText.color = isUnlocked ? Color.white : Color.gray;
        }
        
        if (previewWeaponIcon != null)
        {
            var weaponIcon = GetWeaponIcon(previewingWeapon);
            if (weaponIcon != null)
            {
                previewWeaponIcon.sprite = weaponIcon;
                previewWeaponIcon.color = isUnlocked ? Color.white : Color.gray;
            }
            else
            {
                previewWeaponIcon.sprite = null;
                DebugLog($"No icon found for weapon: {previewingWeapon}");
            }
        }
        
        if (previewWeaponUnlockStatusText != null)
        {
            if (isUnlocked)
            {
                previewWeaponUnlockStatusText.text = isEquipped ? "EQUIPPED" : "UNLOCKED";
                previewWeaponUnlockStatusText.color = isEquipped ? Color.green : Color.blue;
            }
            else
            {
                previewWeaponUnlockStatusText.text = "LOCKED";
                previewWeaponUnlockStatusText.color = Color.red;
            }
        }
        
        if (previewWeaponProgressText != null)
        {
            if (isUnlocked)
            {
                var weaponLevel = GetWeaponLevel(previewingWeapon);
                var weaponXP = GetWeaponXP(previewingWeapon);
                previewWeaponProgressText.text = $"Level {weaponLevel} ({weaponXP} XP)";
            }
            else
            {
                previewWeaponProgressText.text = unlockProgressText;
                
                var unlockData = GetWeaponUnlockData(previewingWeapon);
                if (unlockData != null)
                {
                    previewWeaponProgressText.text += $"\nRequirement: {unlockData.GetUnlockRequirementText()}";
                }
            }
        }
        
        if (previewWeaponProgressBar != null)
        {
            previewWeaponProgressBar.fillAmount = unlockProgress;
            previewWeaponProgressBar.gameObject.SetActive(!isUnlocked);
        }
        
        if (equipWeaponButton != null)
        {
            equipWeaponButton.interactable = isUnlocked && !isEquipped;
            
            var buttonText = equipWeaponButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null)
            {
                if (isEquipped)
                    buttonText.text = "EQUIPPED";
                else if (isUnlocked)
                    buttonText.text = "EQUIP";
                else
                    buttonText.text = "LOCKED";
            }
        }
        
        if (debugUnlockWeaponButton != null)
        {
            // The debug unlock button appears only for locked weapons in the editor and
            // development builds, where Debug.isDebugBuild is true.
            debugUnlockWeaponButton.gameObject.SetActive(!isUnlocked && Debug.isDebugBuild);
        }
    }

    /// <summary>
    /// The shared unlock database wins in both modes when it has an icon; the LoadoutManager's data
    /// is asked only in-game.
    /// </summary>
    private Sprite GetWeaponIcon(WeaponNames weapon)
    {
        // First try to get icon from shared unlock database (for main menu mode)
        if (sharedUnlockDatabase != null)
        {
            var sharedUnlockData = sharedUnlockDatabase.GetWeaponUnlockData(weapon);
            if (sharedUnlockData != null && sharedUnlockData.weaponIcon != null)
            {
                return sharedUnlockData.weaponIcon;
            }
        }
        
        // Fallback to loadout manager's unlock database (for in-game mode)
        if (!isMainMenuMode && loadoutManager != null)
        {
            var loadoutUnlockData = loadoutManager.GetWeaponUnlockData(weapon);
            if (loadoutUnlockData != null && loadoutUnlockData.weaponIcon != null)
            {
                return loadoutUnlockData.weaponIcon;
            }
        }
        
        DebugLog($"No weapon icon found for {weapon} in either database");
        return null;
    }
    
    /// <summary>
    /// selectedWeapon changes only after ChangeWeapon reports success. The panel then stays on the
    /// preview, which now reads EQUIPPED.
    /// </summary>
    private void EquipPreviewedWeapon()
    {
        if (previewingWeapon == WeaponNames.Unset)
            return;
        
        if (ChangeWeapon(selectedCategory, previewingWeapon))
        {
            selectedWeapon = previewingWeapon;
            UpdateWeaponPreview();
            UpdateCurrentWeaponDisplay();
            DebugLog($"Equipped weapon: {previewingWeapon}");
        }
    }
    
    // Debug method to unlock weapons during testing
    private void DebugUnlockPreviewedWeapon()
    {
        // Works only in-game and in debug builds, through a WeaponUnlockManager on the player's
        // GameObject; in the main menu the button does nothing.
        if (!Debug.isDebugBuild || previewingWeapon == WeaponNames.Unset)
            return;
        
        if (!isMainMenuMode && loadoutManager != null)
        {
            var unlockManager = loadoutManager.GetComponent<WeaponUnlockManager>();
            if (unlockManager != null)
            {
                unlockManager.DebugUnlockWeapon(previewingWeapon);
                UpdateWeaponPreview();
                DebugLog($"DEBUG: Unlocked weapon {previewingWeapon}");
            }
        }
    }
    
    /// <summary>
    /// Returns to the weapon list without rebuilding it. Clearing previewingWeapon makes
    /// EquipPreviewedWeapon return early until another weapon is previewed.
    /// </summary>
    private void BackToWeaponSelection()
    {
        SetUIState(UIState.WeaponSelection);
        previewingWeapon = WeaponNames.Unset;
    }
    
    private void SelectWeaponForCategory(WeaponNames weapon)
    {
        if (ChangeWeapon(selectedCategory, weapon))
        {
            selectedWeapon = weapon;
            BackToCategorySelection();
            DebugLog($"Selected {weapon} for {selectedCategory}");
        }
    }
    
    private void ClearWeaponButtons()
    {
        foreach (var button in activeWeaponButtons)
        {
            if (button != null)
                Destroy(button.gameObject);
        }
        activeWeaponButtons.Clear();
    }
    
    /// <summary>
    /// Only writes the requirement and progress to the log; nothing is shown on screen, and nothing
    /// is logged when no unlock data exists.
    /// </summary>
    private void ShowWeaponUnlockInfo(WeaponNames weapon)
    {
        var unlockData = GetWeaponUnlockData(weapon);
        if (unlockData != null)
        {
            var message = $"Weapon: {GetWeaponDisplayName(weapon)}\n\n" +
                         $"Unlock Requirement:\n{unlockData.GetUnlockRequirementText()}\n\n" +
                         $"Current Progress:\n{GetWeaponUnlockProgressText(weapon)}";
            
            Debug.Log($"[WeaponSkinUI] Unlock Info:\n{message}");
        }
    }
    
    // Debug method to unlock weapons during testing
    private void DebugUnlockWeapon(WeaponNames weapon)
    {
        if (!Debug.isDebugBuild)
            return;
        
        if (!isMainMenuMode && loadoutManager != null)
        {
            var unlockManager = loadoutManager.GetComponent<WeaponUnlockManager>();
            if (unlockManager != null)
            {
                unlockManager.DebugUnlockWeapon(weapon);
                UpdateCurrentWeaponDisplay();
                if (currentUIState == UIState.WeaponSelection)
                {
                    PopulateWeaponButtons();
                }
                Debug.Log($"[WeaponSkinUI] DEBUG: Unlocked weapon {weapon}");
            }
        }
    }

    // ========== SKIN SELECTION ==========
    private void OpenSkinSelection()
    {
        // These guards mirror canCustomizeSkins in UpdateCurrentWeaponDisplay, so a button enabled
        // there passes here.
        if (selectedWeapon == WeaponNames.Unset)
        {
            DebugLog("Cannot open skin selection - no weapon selected");
            return;
        }
        
        if ((isMainMenuMode && sharedSkinDatabase == null) || 
            (!isMainMenuMode && skinManager == null))
        {
            DebugLog("Cannot open skin selection - required components not found");
            return;
        }
        
        SetUIState(UIState.SkinSelection);
        
        if (skinSelectionTitleText != null)
            skinSelectionTitleText.text = $"{GetWeaponDisplayName(selectedWeapon)} Skins";
        
        PopulateSkinButtons();
    }
    
    /// <summary>
    /// The equipped skin is fetched once and compared with == for each skin, so only buttons whose
    /// skin equals it get the equipped mark.
    /// </summary>
    private void PopulateSkinButtons()
    {
        ClearSkinButtons();
        
        if (skinButtonParent == null || skinButtonPrefab == null)
            return;
        
        var skins = GetSkinsForWeapon(selectedWeapon);
        var equippedSkin = GetEquippedSkin(selectedWeapon);
        
        foreach (var skin in skins)
        {
            CreateSkinButton(skin, skin == equippedSkin);
        }
        
        DebugLog($"Created {skins.Count} skin buttons for {selectedWeapon}");
    }
    
    /// <summary>
    /// The label adds a lock when the skin is locked and a check when it is equipped, tinted by
    /// rarity. Equipped buttons go green and locked ones grey; the equipped branch comes first.
    /// </summary>
    private void CreateSkinButton(WeaponSkinData skin, bool isEquipped)
    {
        var skinButton = Instantiate(skinButtonPrefab, skinButtonParent);
        skinButton.gameObject.SetActive(true);
        
        var buttonText = skinButton.GetComponentInChildren<TextMeshProUGUI>();
        if (buttonText != null)
        {
            var lockStatus = IsSkinUnlocked(skin) ? "" : " 🔒";
            var equippedStatus = isEquipped ? " ✓" : "";
            buttonText.text = $"{skin.skinName}{lockStatus}{equippedStatus}";
            buttonText.color = skin.rarityColor;
        }
        
        skinButton.onClick.AddListener(() => { 
            PlaySound(buttonClickSound); 
            PreviewSkin(skin);
        });
        
        if (isEquipped)
        {
            var colors = skinButton.colors;
            colors.normalColor = new Color(0.2f, 0.8f, 0.2f, 1f);
            skinButton.colors = colors;
        }
        else if (!IsSkinUnlocked(skin))
        {
            var colors = skinButton.colors;
            colors.normalColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            skinButton.colors = colors;
        }
        
        activeSkinButtons.Add(skinButton);
    }
    
    private void ClearSkinButtons()
    {
        foreach (var button in activeSkinButtons)
        {
            if (button != null)
                Destroy(button.gameObject);
        }
        activeSkinButtons.Clear();
    }
    
    private void PreviewSkin(WeaponSkinData skin)
    {
        previewingSkin = skin;
        SetUIState(UIState.SkinPreview);
        UpdateSkinPreview();
    }
    
    /// <summary>
    /// The locked message shows requiredWeaponLevel, but lock state comes from IsSkinUnlocked,
    /// which in the main menu reads stored unlocks rather than comparing levels.
    /// </summary>
    private void UpdateSkinPreview()
    {
        if (previewingSkin == null)
            return;
        
        if (previewSkinIcon != null && previewingSkin.skinIcon != null)
        {
            previewSkinIcon.sprite = previewingSkin.skinIcon;
        }
        
        if (previewSkinNameText != null)
        {
            previewSkinNameText.text = previewingSkin.skinName;
            previewSkinNameText.color = previewingSkin.rarityColor;
        }
        
        if (previewSkinRarityText != null)
        {
            previewSkinRarityText.text = $"Rarity: {previewingSkin.rarity}";
            previewSkinRarityText.color = previewingSkin.rarityColor;
        }
        
        var isUnlocked = IsSkinUnlocked(previewingSkin);
        // Compares against the equipped skin for selectedWeapon, the weapon the skin list was
        // opened for.
        var isEquipped = GetEquippedSkin(selectedWeapon) == previewingSkin;
        
        if (previewUnlockStatusText != null)
        {
            if (previewingSkin.isDefaultSkin)
            {
                previewUnlockStatusText.text = "Default Skin";
                previewUnlockStatusText.color = Color.green;
            }
            else if (isUnlocked)
            {
                previewUnlockStatusText.text = "Unlocked";
                previewUnlockStatusText.color = Color.green;
            }
            else
            {
                previewUnlockStatusText.text = $"Requires Level {previewingSkin.requiredWeaponLevel}";
                previewUnlockStatusText.color = Color.red;
            }
        }
        
        if (equipSkinButton != null)
        {
            equipSkinButton.interactable = isUnlocked && !isEquipped;
            
            var buttonText = equipSkinButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null)
            {
                if (isEquipped)
                    buttonText.text = "EQUIPPED";
                else if (isUnlocked)
                    buttonText.text = "EQUIP";
                else
                    buttonText.text = "LOCKED";
            }
        }
    }
    
    /// <summary>
    /// On success, the preview and the info panel are redrawn from the newly equipped skin.
    /// </summary>
    private void EquipPreviewedSkin()
    {
        if (previewingSkin == null)
            return;
        
        if (EquipSkin(selectedWeapon, previewingSkin))
        {
            UpdateSkinPreview();
            UpdateCurrentWeaponDisplay();
            DebugLog($"Equipped skin: {previewingSkin.skinName}");
        }
    }
    
    // ========== UI STATE MANAGEMENT ==========
    private void SetUIState(UIState newState)
    {
        // All five sub-panels are hidden before the new state's panel is shown, so at most one is
        // visible; mainPanel itself is left as it is.
        currentUIState = newState;
        
        SetPanelActive(weaponInfoPanel, false);
        SetPanelActive(weaponSelectionPanel, false);
        SetPanelActive(weaponPreviewPanel, false);
        SetPanelActive(skinSelectionPanel, false);
        SetPanelActive(skinPreviewPanel, false);
        
        switch (newState)
        {
            case UIState.CategorySelection:
                SetPanelActive(weaponInfoPanel, true);
                break;
            case UIState.WeaponSelection:
                SetPanelActive(weaponSelectionPanel, true);
                break;
            case UIState.WeaponPreview:
                SetPanelActive(weaponPreviewPanel, true);
                break;
            case UIState.SkinSelection:
                SetPanelActive(skinSelectionPanel, true);
                break;
            case UIState.SkinPreview:
                SetPanelActive(skinPreviewPanel, true);
                break;
        }
    }
    
    /// <summary>
    /// The info panel is refreshed because the sub-screens may have changed the weapon or skin.
    /// </summary>
    private void BackToCategorySelection()
    {
        SetUIState(UIState.CategorySelection);
        UpdateCurrentWeaponDisplay();
    }
    
    private void BackToSkinSelection()
    {
        SetUIState(UIState.SkinSelection);
        previewingSkin = null;
    }
    
    /// <summary>
    /// When the panel has a CanvasGroup, its alpha, interactable and blocksRaycasts follow the same
    /// flag as SetActive, so a shown panel is visible and clickable.
    /// </summary>
    private void SetPanelActive(GameObject panel, bool active)
    {
        if (panel != null)
        {
            var canvasGroup = panel.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = active ? 1f : 0f;
                canvasGroup.interactable = active;
                canvasGroup.blocksRaycasts = active;
            }
            
            panel.SetActive(active);
        }
    }
    
    // ========== HELPER METHODS ==========
    private string GetWeaponDisplayName(WeaponNames weapon)
    {
        // Weapons without a mapped name show their enum name; for example, AK47 shows as "AK47".
        return weapon switch
        {
            WeaponNames.M4A1 => "M4A1 Assault Rifle",
            WeaponNames.M5A1 => "M5A1 Assault Rifle",
            WeaponNames.Glock19 => "Glock Pistol",
            WeaponNames.DesertEagle => "Desert Eagle",
            WeaponNames.UZI => "UZI SMG",
            WeaponNames.Intervention => "Intervention Sniper",
            WeaponNames.Knife => "Combat Knife",
            WeaponNames.FragGrenade => "Frag Grenade",
            _ => weapon.ToString()
        };
    }
    
    /// <summary>
    /// PlayOneShot lets clicks overlap instead of cutting each other off; a missing source or clip
    /// plays nothing.
    /// </summary>
    private void PlaySound(AudioClip clip)
    {
        if (audioSource != null && clip != null)
        {
            audioSource.PlayOneShot(clip);
        }
    }
    
    /// <summary>
    /// Most logging goes through here, but the Debug.Log calls in ChangeWeapon,
    /// ShowWeaponUnlockInfo and DebugUnlockWeapon run regardless of enableDebugLogging.
    /// </summary>
    private void DebugLog(string message)
    {
        if (enableDebugLogging)
        {
            Debug.Log($"[WeaponSkinUI] {message}");
        }
    }
    
    // ========== DEBUG METHODS ==========
    [ContextMenu("Debug Main Menu Loadout")]
    public void DebugMainMenuLoadout()
    {
        // Runs from the component's Inspector context menu and prints the local loadout next to
        // the one CloudSaveManager holds, to spot a difference.
        if (!isMainMenuMode)
        {
            Debug.LogWarning("Not in main menu mode");
            return;
        }
        
        Debug.Log("=== MAIN MENU LOADOUT DEBUG ===");
        Debug.Log($"Current loadout - Primary: {mainMenuLoadout.primaryWeapon}, Secondary: {mainMenuLoadout.secondaryWeapon}, Melee: {mainMenuLoadout.meleeWeapon}");
        
        if (CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded)
        {
            Debug.Log($"CloudSave loadout - Primary: {CloudSaveManager.I.LoadedPrimaryWeapon}, Secondary: {CloudSaveManager.I.LoadedSecondaryWeapon}, Melee: {CloudSaveManager.I.LoadedMeleeWeapon}");
        }
        else
        {
            Debug.Log("CloudSave not ready");
        }
    }
    
    /// <summary>
    /// Prints the state machine, the selection and which data sources are present for the current
    /// mode.
    /// </summary>
    [ContextMenu("Debug UI State")]
    public void DebugUIState()
    {
        Debug.Log("=== WEAPON SKIN UI DEBUG ===");
        Debug.Log($"Mode: {(isMainMenuMode ? "MAIN MENU" : "IN-GAME")}");
        Debug.Log($"Current State: {currentUIState}");
        Debug.Log($"Selected Category: {selectedCategory}");
        Debug.Log($"Selected Weapon: {selectedWeapon}");
        
        if (isMainMenuMode)
        {
            Debug.Log($"SharedSkinDatabase: {sharedSkinDatabase != null}");
            Debug.Log($"CloudSaveManager Ready: {CloudSaveManager.I != null && CloudSaveManager.I.IsLoaded}");
        }
        else
        {
            Debug.Log($"LoadoutManager: {loadoutManager != null}");
            Debug.Log($"WeaponProgression: {weaponProgression != null}");
            Debug.Log($"SkinManager: {skinManager != null}");
        }
    }
    
    /// <summary>
    /// Redraws from current data without changing selectedWeapon; the loadout slot is re-read only
    /// through SelectCategory.
    /// </summary>
    [ContextMenu("Force Refresh Display")]
    public void ForceRefreshDisplay()
    {
        UpdateCurrentWeaponDisplay();
        UpdateCategoryButtons();
    }
}
