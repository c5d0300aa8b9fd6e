/*
 * Builds the MainMenu scene from code by adding components to new objects and wiring their fields.
 * Build first makes the root service objects, the music manager and the scene transition manager.
 * It then makes one canvas and adds the stats UI and the skin UI to it, and passes both to the
 * MainMenuManager, which adds its own panels to the same canvas. The music controls and community
 * link go on the canvas after that, and the button audio setup comes last. BuildWeaponSkinUI is
 * public and is also used by the lobby, in in-match mode, to build its loadout picker.
 */
using FirstGearGames.FPSLand.Audio;
using FirstGearGames.FPSLand.Managers;
using FirstGearGames.FPSLand.UI;
using UnityEngine;
using Image = UnityEngine.UI.Image;
using static Host.SceneKit;

namespace Host
{
    /// <summary>
    /// The MainMenu scene: services, the menu with its panels, stats, loadout and skins, music,
    /// button sounds, the community link and the scene transition manager. Objects are named after
    /// the field they fill (_guestLoginButton → GuestLoginButton) and sit inside their panel.
    /// </summary>
    public static class MainMenuScene
    {
        /// <summary>
        /// Scene name.
        /// </summary>
        public const string Name = "MainMenu";

        /// <summary>
        /// Builds the scene's objects (the scene builder registered under <see cref="Name"/>).
        /// </summary>
        public static void Build()
        {
            // Service objects are separate roots, each holding a single component with no fields
            // set here.
            Root("BootstrapManager").AddComponent<BootstrapManager>();
            Root("CloudSaveManager").AddComponent<CloudSaveManager>();
            // Both managers are roots built before the canvas, so they are not children of the
            // menu UI.
            BuildMusicManager();
            BuildSceneTransitionManager();

            var canvas = CanvasRoot("Canvas");
            // The stats and skin UIs are built before the MainMenuManager because it takes both as
            // references. They therefore come before the loading, login and main panels among the
            // canvas's children.
            var playerStatsUI = BuildPlayerStatsUI(canvas);
            // This call passes true for main-menu mode; the lobby builds its own copy with false.
            var weaponSkinUI = BuildWeaponSkinUI(canvas, true);
            BuildMainMenuManager(canvas, weaponSkinUI, playerStatsUI);
            BuildMusicControls(canvas);
            BuildDiscordLink(canvas);

            // Last, so its Awake finds every button of the scene.
            var audioSetup = Root("UniversalButtonAudioSetup").AddComponent<UniversalButtonAudioSetup>();
            // These are the default hover and click sounds for the buttons the setup finds.
            Set(audioSetup, "_defaultHoverSound", Assets.Clip("ButtonHover", 0.1f));
            Set(audioSetup, "_defaultClickSound", Assets.Clip("ButtonClick", 0.15f));
        }

        /// <summary>
        /// Creates the menu controller on its own root object, while its panels sit under the
        /// canvas. The two UI references are plain field assignments. Every other field is filled
        /// through Set by its name string, so a renamed field also needs its string changed here.
        /// </summary>
        private static void BuildMainMenuManager(GameObject canvas, WeaponSkinUI weaponSkinUI, PlayerStatsUI playerStatsUI)
        {
            var menu = Root("MainMenuManager").AddComponent<MainMenuManager>();
            menu.weaponSkinUI = weaponSkinUI;
            menu.playerStatsUI = playerStatsUI;

            // Unlike the login and main panels below, the loading panel is built without the false
            // flag.
            var loading = Panel(canvas, "LoadingPanel");
            Set(menu, "_loadingPanel", loading);
            Set(menu, "_loadingText", Text(loading, "LoadingText", "Loading..."));
            Set(menu, "_loadingProgressBar", Slider(loading, "LoadingProgressBar"));

            // The login and main panels are both built with the false flag. Which of the three
            // panels shows next is left to MainMenuManager.
            var login = Panel(canvas, "LoginPanel", false);
            Set(menu, "_loginPanel", login);
            Set(menu, "_loginStatusText", Text(login, "LoginStatusText"));
            Set(menu, "_usernameInput", InputField(login, "UsernameInput"));
            Set(menu, "_passwordInput", InputField(login, "PasswordInput"));
            Set(menu, "_loginButton", Button(login, "LoginButton", "Sign In"));
            Set(menu, "_signUpButton", Button(login, "SignUpButton", "Create Account"));
            Set(menu, "_guestLoginButton", Button(login, "GuestLoginButton", "Play as Guest"));

            // Six buttons, from Play to Quit, are placed under this panel in order.
            var main = Panel(canvas, "MainMenuPanel", false);
            Set(menu, "_mainMenuPanel", main);
            Set(menu, "_playerStatsText", Text(main, "PlayerStatsText"));
            Set(menu, "_playButton", Button(main, "PlayButton", "Play"));
            Set(menu, "_loadoutButton", Button(main, "LoadoutButton", "Weapon Loadout"));
            Set(menu, "_statsButton", Button(main, "StatsButton", "Player Statistics"));
            Set(menu, "_settingsButton", Button(main, "SettingsButton", "Settings"));
            Set(menu, "_signOutButton", Button(main, "SignOutButton", "Sign Out"));
            Set(menu, "_quitButton", Button(main, "QuitButton", "Quit"));
        }

        /// <summary>
        /// Builds the statistics window, with its own AudioSource for the tab click sound, and
        /// returns the component for MainMenuManager.
        /// </summary>
        private static PlayerStatsUI BuildPlayerStatsUI(GameObject canvas)
        {
            var host = Child(canvas, "PlayerStatsUI");
            var ui = host.AddComponent<PlayerStatsUI>();
            Set(ui, "audioSource", host.AddComponent<AudioSource>());
            Set(ui, "buttonClickSound", Assets.Clip("StatsClick", 0.1f));

            // The whole stats panel and the no-data panel are built with the false flag.
            var panel = Panel(host, "StatsPanel", false);
            Set(ui, "statsPanel", panel);
            Set(ui, "overviewTabButton", Button(panel, "OverviewTabButton", "Overview"));
            Set(ui, "weaponsTabButton", Button(panel, "WeaponsTabButton", "Weapons"));
            Set(ui, "gameModeTabButton", Button(panel, "GameModeTabButton", "Game Modes"));
            Set(ui, "closeButton", Button(panel, "CloseButton", "Close"));

            // Of the three tab contents, only the overview is made without the false flag, so it
            // is the odd one out at build time.
            var overview = Child(panel, "OverviewTabContent");
            Set(ui, "overviewTabContent", overview);
            Set(ui, "overviewStatsText", Text(overview, "OverviewStatsText"));
            var weapons = Child(panel, "WeaponsTabContent", false);
            Set(ui, "weaponsTabContent", weapons);
            Set(ui, "weaponStatsText", Text(weapons, "WeaponStatsText"));
            var modes = Child(panel, "GameModeTabContent", false);
            Set(ui, "gameModeTabContent", modes);
            Set(ui, "gameModeStatsText", Text(modes, "GameModeStatsText"));

            var noData = Panel(host, "NoDataPanel", false);
            Set(ui, "noDataPanel", noData);
            Set(ui, "noDataText", Text(noData, "NoDataText"));
            return ui;
        }

        /// <summary>
        /// The loadout and skin picker under canvas, in main-menu mode (cloud data) or in-match mode
        /// (the owned player's loadout), with the shared skin and unlock databases.
        /// </summary>
        public static WeaponSkinUI BuildWeaponSkinUI(GameObject canvas, bool mainMenuMode = true)
        {
            // Each call adds a new child named WeaponSkinUI under the canvas it is given, so the
            // menu and the lobby each get their own picker.
            var host = Child(canvas, "WeaponSkinUI");
            var ui = host.AddComponent<WeaponSkinUI>();
            // The mode flag and both shared databases are set before any panels are made, on the
            // same component that receives all the panel fields below.
            Set(ui, "isMainMenuMode", mainMenuMode);
            Set(ui, "sharedSkinDatabase", Assets.SkinDatabase);
            Set(ui, "sharedUnlockDatabase", Assets.UnlockDatabase);
            Set(ui, "audioSource", host.AddComponent<AudioSource>());
            Set(ui, "buttonClickSound", Assets.Clip("LoadoutClick", 0.1f));
            Set(ui, "skinEquipSound", Assets.Clip("SkinEquip", 0.4f));

            // This panel is the only one here that gets a CanvasGroup; the sub-panels under it are
            // built with the false flag except the weapon info panel.
            var main = Panel(host, "MainPanel", false);
            main.AddComponent<CanvasGroup>();
            Set(ui, "mainPanel", main);
            Set(ui, "closeButton", Button(main, "CloseButton", "Close"));
            Set(ui, "primaryCategoryButton", Button(main, "PrimaryCategoryButton", "Primary"));
            Set(ui, "secondaryCategoryButton", Button(main, "SecondaryCategoryButton", "Secondary"));
            Set(ui, "meleeCategoryButton", Button(main, "MeleeCategoryButton", "Melee"));

            var info = Panel(main, "WeaponInfoPanel");
            Set(ui, "weaponInfoPanel", info);
            Set(ui, "currentWeaponNameText", Text(info, "CurrentWeaponNameText"));
            Set(ui, "currentWeaponLevelText", Text(info, "CurrentWeaponLevelText"));
            Set(ui, "currentWeaponXPText", Text(info, "CurrentWeaponXPText"));
            Set(ui, "currentSkinNameText", Text(info, "CurrentSkinNameText"));
            Set(ui, "currentSkinIcon", Child(info, "CurrentSkinIcon").AddComponent<Image>());
            Set(ui, "changeWeaponButton", Button(info, "ChangeWeaponButton", "Change Weapon"));
            Set(ui, "customizeSkinsButton", Button(info, "CustomizeSkinsButton", "Customize Skins"));

            var weapons = Panel(main, "WeaponSelectionPanel", false);
            Set(ui, "weaponSelectionPanel", weapons);
            Set(ui, "weaponSelectionTitleText", Text(weapons, "WeaponSelectionTitleText"));
            Set(ui, "weaponButtonParent", Child(weapons, "WeaponButtonParent").transform);
            // The button template comes from Prefab and is not placed under WeaponButtonParent.
            // The parent transform is handed over separately in the field set just above.
            Set(ui, "weaponButtonPrefab", ButtonOn(Prefab("WeaponButton"), "Weapon"));
            Set(ui, "backFromWeaponsButton", Button(weapons, "BackFromWeaponsButton", "Back"));

            var preview = Panel(main, "WeaponPreviewPanel", false);
            Set(ui, "weaponPreviewPanel", preview);
            Set(ui, "previewWeaponIcon", Child(preview, "PreviewWeaponIcon").AddComponent<Image>());
            Set(ui, "previewWeaponNameText", Text(preview, "PreviewWeaponNameText"));
            Set(ui, "previewWeaponUnlockStatusText", Text(preview, "PreviewWeaponUnlockStatusText"));
            Set(ui, "previewWeaponProgressText", Text(preview, "PreviewWeaponProgressText"));
            Set(ui, "previewWeaponProgressBar", Child(preview, "PreviewWeaponProgressBar").AddComponent<Image>());
            Set(ui, "equipWeaponButton", Button(preview, "EquipWeaponButton", "Equip"));
            Set(ui, "backFromWeaponPreviewButton", Button(preview, "BackFromWeaponPreviewButton", "Back"));
            // The debug unlock button is wired like any other preview button.
            Set(ui, "debugUnlockWeaponButton", Button(preview, "DebugUnlockWeaponButton", "Debug Unlock"));

            var skins = Panel(main, "SkinSelectionPanel", false);
            Set(ui, "skinSelectionPanel", skins);
            Set(ui, "skinSelectionTitleText", Text(skins, "SkinSelectionTitleText"));
            Set(ui, "skinButtonParent", Child(skins, "SkinButtonParent").transform);
            // The skin list follows the same template and parent pattern as the weapon list.
            Set(ui, "skinButtonPrefab", ButtonOn(Prefab("SkinButton"), "Skin"));
            Set(ui, "backFromSkinsButton", Button(skins, "BackFromSkinsButton", "Back"));

            var skinPreview = Panel(main, "SkinPreviewPanel", false);
            Set(ui, "skinPreviewPanel", skinPreview);
            Set(ui, "previewSkinIcon", Child(skinPreview, "PreviewSkinIcon").AddComponent<Image>());
            Set(ui, "previewSkinNameText", Text(skinPreview, "PreviewSkinNameText"));
            Set(ui, "previewSkinRarityText", Text(skinPreview, "PreviewSkinRarityText"));
            Set(ui, "previewUnlockStatusText", Text(skinPreview, "PreviewUnlockStatusText"));
            Set(ui, "equipSkinButton", Button(skinPreview, "EquipSkinButton", "Equip Skin"));
            Set(ui, "backFromPreviewButton", Button(skinPreview, "BackFromPreviewButton", "Back"));
            return ui;
        }

        /// <summary>
        /// The AudioSource is added to the same object but not assigned to a field, unlike the UIs
        /// above that get their source through Set.
        /// </summary>
        private static void BuildMusicManager()
        {
            var go = Root("MusicManager");
            go.AddComponent<AudioSource>();
            var music = go.AddComponent<MusicManager>();
            // Two tracks are passed in this order: the theme first, then the ambience.
            Set(music, "_musicTracks", new[] { Assets.Clip("MenuTheme", 150f), Assets.Clip("MenuAmbience", 120f) });
        }

        /// <summary>
        /// The play and pause button is built with a null label. The two icon sprites are passed in
        /// for the controls to show on that button.
        /// </summary>
        private static void BuildMusicControls(GameObject canvas)
        {
            var go = Child(canvas, "UltraSimpleMusicControls");
            var controls = go.AddComponent<UltraSimpleMusicControls>();
            // A null label here gives the button no caption text.
            Set(controls, "_playPauseButton", Button(go, "PlayPauseButton", null));
            Set(controls, "_volumeSlider", Slider(go, "VolumeSlider"));
            Set(controls, "_playIcon", Assets.Art<Sprite>("PlayIcon"));
            Set(controls, "_pauseIcon", Assets.Art<Sprite>("PauseIcon"));
        }

        /// <summary>
        /// The button here is built directly from UnityEngine.UI.Button, fully named because the
        /// plain name Button refers to the SceneKit helper. The Image added first is on the same
        /// object as the button.
        /// </summary>
        private static void BuildDiscordLink(GameObject canvas)
        {
            var go = Child(canvas, "SuperSimpleDiscordLink");
            go.AddComponent<Image>();
            var button = go.AddComponent<UnityEngine.UI.Button>();
            var link = go.AddComponent<SuperSimpleDiscordLink>();
            Set(link, "_button", button);
            // The icon and caption are children of the clickable object, so they sit inside the
            // button's area.
            Set(link, "_discordIcon", Child(go, "DiscordIcon").AddComponent<Image>());
            Set(link, "_discordText", Text(go, "DiscordText", "Join Discord"));
            Set(link, "_clickSound", Assets.Clip("LinkClick", 0.1f));
        }

        /// <summary>
        /// The transition manager gets its own Canvas on a root object, so its panel does not
        /// depend on the menu's "Canvas" root.
        /// </summary>
        private static void BuildSceneTransitionManager()
        {
            var go = Root("SceneTransitionManager");
            go.AddComponent<Canvas>();
            var manager = go.AddComponent<SceneTransitionManager>();
            // The transition panel is built with the false flag, and its text and progress bar are
            // created inside it.
            var panel = Panel(go, "TransitionPanel", false);
            Set(manager, "_transitionPanel", panel);
            Set(manager, "_transitionText", Text(panel, "TransitionText"));
            Set(manager, "_progressBar", Slider(panel, "ProgressBar"));
        }
    }
}
