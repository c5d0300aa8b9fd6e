using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Environment;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.UI;
using FirstGearGames.FPSLand.Weapons;
using FishNet.Object;
using TMPro;
using UnityEngine;
using Image = UnityEngine.UI.Image;
using static Host.SceneKit;

namespace Host
{
    /// <summary>
    /// The map scene "Arena": a 40 x 40 walled floor with a crate for cover, four spawn points,
    /// a kill zone along the west wall, the match's scene network objects, its HUD canvases and
    /// the in-match loadout UI.
    /// Objects are named after the field they fill and sit inside their panel.
    /// </summary>
    public static class MapScene
    {
        /// <summary>
        /// Scene name (also the map's name in the game configuration).
        /// </summary>
        public const string Name = "Arena";

        /// <summary>
        /// Builds the scene's objects (the scene builder registered under <see cref="Name"/>).
        /// </summary>
        public static void Build()
        {
            BuildWorld();
            BuildSpawnPoints();
            BuildNetworkObjects();

            var canvas = CanvasRoot("HUDCanvas");
            var weaponSkinUI = MainMenuScene.BuildWeaponSkinUI(canvas, false);
            BuildGameModeCanvas(weaponSkinUI);
            BuildScoreboard(canvas);
            BuildHitmarker(canvas);
            BuildXPLevelCanvas(canvas);
            BuildPingCanvas(canvas);
            BuildLoadingUI();
        }

        // ---------- world ----------

        private static void BuildWorld()
        {
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            Box("NorthWall", new Vector3(0f, 2f, 20.5f), new Vector3(42f, 4f, 1f));
            Box("SouthWall", new Vector3(0f, 2f, -20.5f), new Vector3(42f, 4f, 1f));
            Box("EastWall", new Vector3(20.5f, 2f, 0f), new Vector3(1f, 4f, 40f));
            Box("WestWall", new Vector3(-20.5f, 2f, 0f), new Vector3(1f, 4f, 40f));
            Box("Crate", new Vector3(8f, 0.75f, 0f), new Vector3(2f, 1.5f, 2f));

            // A strip of hazard along the west wall: walking into it kills at once.
            // On Unity's "Ignore Raycast" layer (2), so movement and shot rays pass into it.
            var killZone = Root("KillZone");
            killZone.layer = 2;
            killZone.transform.position = new Vector3(-18f, 1f, 0f);
            killZone.AddComponent<NetworkObject>();
            var trigger = killZone.AddComponent<BoxCollider>();
            trigger.size = new Vector3(4f, 2f, 40f);
            trigger.isTrigger = true;
            killZone.AddComponent<KillZone>();
        }

        /// <summary>
        /// A static box on the default layer (which blocks movement, sight and shots).
        /// </summary>
        public static void Box(string name, Vector3 position, Vector3 size)
        {
            var go = Root(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<MeshRenderer>().material = Assets.Art<Material>(name + "Material");
        }

        /// <summary>
        /// Four spawn points, two at each end facing the middle, under the SpawnManager (also
        /// tagged "SpawnPoint" for the spawner's fallback search).
        /// </summary>
        private static void BuildSpawnPoints()
        {
            var manager = Root("SpawnManager");
            var points = new[]
            {
                (new Vector3(-10f, 0f, -15f), 0f), (new Vector3(10f, 0f, -15f), 0f),
                (new Vector3(-10f, 0f, 15f), 180f), (new Vector3(10f, 0f, 15f), 180f),
            };
            var transforms = new Transform[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                var point = Child(manager, "SpawnPoint" + (i + 1));
                point.tag = "SpawnPoint";
                point.transform.position = points[i].Item1;
                point.transform.rotation = Quaternion.Euler(0f, points[i].Item2, 0f);
                transforms[i] = point.transform;
            }
            Set(manager.AddComponent<SpawnManager>(), "_spawnPoints", transforms);
        }

        /// <summary>
        /// Scene network objects spawned when the map loads under the running server: player
        /// score registration and the bot spawner (MapLoader hands it the lobby's bot settings;
        /// it spawns from its bot configurations). The match controller (NetworkGameManager) is
        /// spawned by PersistentGameManager from its prefab.
        /// </summary>
        private static void BuildNetworkObjects()
        {
            var scoring = Root("IndividualScoringManager");
            scoring.AddComponent<NetworkObject>();
            scoring.AddComponent<IndividualScoringManager>();
            var bots = Root("AISpawner");
            bots.AddComponent<NetworkObject>();
            Set(bots.AddComponent<AISpawner>(), "_aiSpawnConfigs", Prefabs.BotSpawnSettings());
        }

        // ---------- HUD ----------

        /// <summary>
        /// The match's GameModeCanvas: HUD texts and inventory slots, then the game-over, loading,
        /// pause (with the in-match loadout button), respawn and kill panels. Its lobby fields
        /// stay empty: the Lobby scene has its own GameModeCanvas.
        /// </summary>
        private static void BuildGameModeCanvas(WeaponSkinUI weaponSkinUI)
        {
            var root = CanvasRoot("GameModeCanvas");
            root.AddComponent<CanvasGroup>();
            var canvas = root.AddComponent<GameModeCanvas>();
            canvas.weaponSkinUI = weaponSkinUI;

            var hud = Child(root, "HUD");
            Set(canvas, "_gameStateText", Text(hud, "GameStateText"));
            Set(canvas, "_gameTimerText", Text(hud, "GameTimerText"));
            Set(canvas, "_redScoreText", Text(hud, "RedScoreText"));
            Set(canvas, "_blueScoreText", Text(hud, "BlueScoreText"));
            Set(canvas, "_gameModeText", Text(hud, "GameModeText"));
            Set(canvas, "_mapNameText", Text(hud, "MapNameText"));
            Set(canvas, "_playerXPText", Text(hud, "PlayerXPText"));
            Set(canvas, "_playerLevelText", Text(hud, "PlayerLevelText"));
            Set(canvas, "_xpProgressBar", Slider(hud, "XpProgressBar"));
            var inventory = Child(hud, "Inventory");
            InventoryEntry(inventory, "PrimaryEntry", WeaponCategory.Primary);
            InventoryEntry(inventory, "SecondaryEntry", WeaponCategory.Secondary);
            InventoryEntry(inventory, "MeleeEntry", WeaponCategory.Melee);

            var gameOver = Panel(root, "GameOverPanel", false);
            Set(canvas, "_gameOverPanel", gameOver);
            Set(canvas, "_winnerText", Text(gameOver, "WinnerText"));
            Set(canvas, "_finalScoreText", Text(gameOver, "FinalScoreText"));
            Set(canvas, "_gameOverExitButton", Button(gameOver, "GameOverExitButton", "Please wait..."));

            var loading = Panel(root, "LoadingPanel", false);
            Set(canvas, "_loadingPanel", loading);
            Set(canvas, "_loadingText", Text(loading, "LoadingText"));
            Set(canvas, "_loadingProgressBar", Slider(loading, "LoadingProgressBar"));

            var pause = Panel(root, "PausePanel", false);
            Set(canvas, "_pausePanel", pause);
            Set(canvas, "_resumeButton", Button(pause, "ResumeButton", "Resume"));
            Set(canvas, "_exitToLobbyButton", Button(pause, "ExitToLobbyButton", "Exit to Lobby"));
            Set(canvas, "_quitGameButton", Button(pause, "QuitGameButton", "Quit to Main Menu"));
            Set(canvas, "_openWeaponCustomizationButton", Button(pause, "OpenWeaponCustomizationButton", "Weapon Loadout"));

            var respawn = Panel(root, "RespawnPanel", false);
            Set(canvas, "_respawnPanel", respawn);
            Set(canvas, "_respawnText", Text(respawn, "RespawnText"));
            Set(canvas, "_respawnButton", Button(respawn, "RespawnButton", "Respawn"));

            var kill = Panel(root, "KillDisplayPanel", false);
            Set(canvas, "_killDisplayPanel", kill);
            Set(canvas, "_killerTeamBackground", kill.GetComponent<Image>());
            Set(canvas, "_killMessageText", Text(kill, "KillMessageText"));
            Set(canvas, "_killerNameText", Text(kill, "KillerNameText"));
        }

        /// <summary>
        /// One inventory slot: WeaponHandler finds these and shows its weapons in them.
        /// </summary>
        private static void InventoryEntry(GameObject parent, string name, WeaponCategory category)
        {
            var go = Child(parent, name);
            var entry = go.AddComponent<InventoryCanvasEntry>();
            Set(entry, "_weaponCategory", category);
            Set(entry, "_backgroundImage", Child(go, "BackgroundImage").AddComponent<Image>());
            Set(entry, "_weaponNameText", Text(go, "WeaponNameText", category.ToString()));
        }

        internal static void BuildScoreboard(GameObject canvas)
        {
            var host = Child(canvas, "ScoreboardUI");
            var scoreboard = host.AddComponent<ScoreboardUI>();
            var panel = Panel(host, "ScoreboardPanel", false);
            Set(scoreboard, "_scoreboardPanel", panel);
            Set(scoreboard, "_scoreboardCanvasGroup", panel.AddComponent<CanvasGroup>());

            var teams = Child(panel, "TeamModeLayout");
            Set(scoreboard, "_teamModeLayout", teams);
            Set(scoreboard, "_redTeamHeader", Text(teams, "RedTeamHeader", "Red Team"));
            Set(scoreboard, "_redTeamContainer", Child(teams, "RedTeamContainer").transform);
            Set(scoreboard, "_blueTeamHeader", Text(teams, "BlueTeamHeader", "Blue Team"));
            Set(scoreboard, "_blueTeamContainer", Child(teams, "BlueTeamContainer").transform);

            var ffa = Child(panel, "FfaModeLayout");
            Set(scoreboard, "_ffaModeLayout", ffa);
            Set(scoreboard, "_ffaHeader", Text(ffa, "FfaHeader", "Free For All"));
            Set(scoreboard, "_ffaPlayerContainer", Child(ffa, "FfaPlayerContainer").transform);

            var row = Prefab("PlayerRow");
            row.AddComponent<Image>();
            var rowScript = row.AddComponent<ScoreboardPlayerRow>();
            Set(rowScript, "_backgroundImage", row.GetComponent<Image>());
            Set(rowScript, "_rankText", Text(row, "RankText"));
            Set(rowScript, "_nameText", Text(row, "NameText"));
            Set(rowScript, "_killsText", Text(row, "KillsText"));
            Set(rowScript, "_deathsText", Text(row, "DeathsText"));
            Set(rowScript, "_kdRatioText", Text(row, "KdRatioText"));
            Set(scoreboard, "_playerRowPrefab", row);
        }

        private static void BuildHitmarker(GameObject canvas)
        {
            var host = Child(canvas, "HitmarkerXPFeedback");
            host.AddComponent<AudioSource>();
            var feedback = host.AddComponent<HitmarkerXPFeedback>();
            Set(feedback, "_hitmarkerImage", Child(host, "HitmarkerImage").AddComponent<Image>());
            Set(feedback, "_hitSound", Assets.Clip("HitmarkerHit", 0.1f));
            Set(feedback, "_killSound", Assets.Clip("HitmarkerKill", 0.3f));
            Set(feedback, "_xpFeedbackParent", Child(host, "XpFeedbackParent").transform);
            var popup = Prefab("XpFeedback");
            popup.AddComponent<CanvasGroup>();
            popup.AddComponent<TextMeshProUGUI>();
            popup.AddComponent<XPFeedbackElement>();
            Set(feedback, "_xpFeedbackPrefab", popup);
        }

        private static void BuildXPLevelCanvas(GameObject canvas)
        {
            var host = Child(canvas, "XPLevelCanvas");
            var xp = host.AddComponent<XPLevelCanvas>();
            Set(xp, "canvasGroup", host.AddComponent<CanvasGroup>());
            Set(xp, "levelText", Text(host, "LevelText"));
            Set(xp, "xpText", Text(host, "XpText"));
            Set(xp, "xpSlider", Slider(host, "XpSlider"));
        }

        internal static void BuildPingCanvas(GameObject canvas)
        {
            var host = Child(canvas, "PingCanvas");
            Set(host.AddComponent<PingCanvas>(), "_pingText", Text(host, "PingText"));
        }

        /// <summary>
        /// The pre-game overlay, on its own canvas above the HUD.
        /// </summary>
        internal static void BuildLoadingUI()
        {
            var root = CanvasRoot("SimpleLoadingUI");
            var loading = root.AddComponent<SimpleLoadingUI>();
            Set(loading, "canvasGroup", root.AddComponent<CanvasGroup>());
            Set(loading, "statusText", Text(root, "StatusText"));
            Set(loading, "playerCountText", Text(root, "PlayerCountText"));
            Set(loading, "loadingSpinner", Child(root, "LoadingSpinner"));
            Set(loading, "progressBar", Slider(root, "ProgressBar"));
        }
    }
}
