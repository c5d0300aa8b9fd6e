using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using static Host.SceneKit;

namespace Host
{
    /// <summary>
    /// The Lobby scene: networking (NetworkManager, AdvancedIPSystem, the disconnect watchdog, ping),
    /// the match setup (PersistentGameManager with MapLoader, GameModeCanvas's lobby controls), the
    /// scoreboard, pre-game overlay and in-match loadout UI, and the scene network objects.
    /// Objects are named after the field they fill and sit inside their panel.
    /// </summary>
    public static class LobbyScene
    {
        /// <summary>
        /// Scene name.
        /// </summary>
        public const string Name = "Lobby";

        /// <summary>
        /// Builds the scene's objects (the scene builder registered under <see cref="Name"/>).
        /// </summary>
        public static void Build()
        {
            // Both keep themselves across scenes: made only on the first visit, as a second copy
            // would destroy itself.
            if (InstanceFinder.NetworkManager == null)
                BuildNetworkManager();
            if (PersistentGameManager.Instance == null)
                BuildPersistentGameManager();

            Root("NetworkDisconnectSpawner").AddComponent<NetworkDisconnectSpawner>();
            Set(SceneNetworkObject<AISpawner>("AISpawner"), "_aiSpawnConfigs", Prefabs.BotSpawnSettings());
            SceneNetworkObject<IndividualScoringManager>("IndividualScoringManager");

            var canvas = CanvasRoot("LobbyCanvas");
            BuildAdvancedIPSystem(canvas);
            var leave = Button(canvas, "LobbyMainMenuButton", "Main Menu");
            Set(leave.gameObject.AddComponent<LobbyMainMenuButton>(), "_button", leave);
            MapScene.BuildPingCanvas(canvas);
            MapScene.BuildScoreboard(canvas);
            var weaponSkinUI = MainMenuScene.BuildWeaponSkinUI(canvas, false);
            BuildGameModeCanvas(weaponSkinUI);
            MapScene.BuildLoadingUI();
        }

        private static void BuildNetworkManager()
        {
            var networkManager = Root("NetworkManager").AddComponent<NetworkManager>();
            networkManager.PlayerPrefab = GameAssets.ClientInstancePrefab().GetComponent<NetworkObject>();
        }

        private static void BuildPersistentGameManager()
        {
            var go = Root("PersistentGameManager");
            var manager = go.AddComponent<PersistentGameManager>();
            Set(manager, "_gameConfig", GameAssets.Configuration);
            Set(manager, "_networkGameManagerPrefab", GameAssets.NetworkGameManagerPrefab());
            // On the same kept object, so its map load outlives the lobby it replaces.
            Set(go.AddComponent<MapLoader>(), "_gameConfig", GameAssets.Configuration);
        }

        private static T SceneNetworkObject<T>(string name) where T : Component
        {
            var go = Root(name);
            go.AddComponent<NetworkObject>();
            return go.AddComponent<T>();
        }

        private static void BuildAdvancedIPSystem(GameObject canvas)
        {
            var host = Child(canvas, "AdvancedIPSystem");
            var ip = host.AddComponent<AdvancedIPSystem>();
            Set(ip, "_showConnectionPanelButton", Button(host, "ShowConnectionPanelButton", "Play Online"));

            var panel = Panel(host, "ConnectionPanel");
            Set(ip, "_connectionPanel", panel);
            Set(ip, "_statusText", Text(panel, "StatusText"));
            Set(ip, "_yourIPText", Text(panel, "YourIPText"));
            Set(ip, "_roomCodeDisplay", Text(panel, "RoomCodeDisplay", "Room Code: ------"));
            Set(ip, "_hostButton", Button(panel, "HostButton", "Host Room"));
            Set(ip, "_roomCodeInput", InputField(panel, "RoomCodeInput"));
            Set(ip, "_joinButton", Button(panel, "JoinButton", "Join Room"));
            Set(ip, "_directIPInput", InputField(panel, "DirectIPInput"));
            Set(ip, "_directConnectButton", Button(panel, "DirectConnectButton", "Direct Connect"));
            Set(ip, "_backButton", Button(panel, "BackButton", "Back"));

            var connected = Panel(panel, "ConnectedPanel", false);
            Set(ip, "_connectedPanel", connected);
            Set(ip, "_disconnectButton", Button(connected, "DisconnectButton", "Disconnect"));
        }

        /// <summary>
        /// The lobby's GameModeCanvas: match settings, bot settings and the map loading panel. Its
        /// HUD, game-over, pause and respawn parts live in the map scene's own GameModeCanvas.
        /// </summary>
        private static void BuildGameModeCanvas(WeaponSkinUI weaponSkinUI)
        {
            var root = CanvasRoot("GameModeCanvas");
            root.AddComponent<CanvasGroup>();
            var canvas = root.AddComponent<GameModeCanvas>();
            canvas.weaponSkinUI = weaponSkinUI;

            var lobby = Panel(root, "LobbyPanel");
            Set(canvas, "_lobbyPanel", lobby);
            Set(canvas, "_gameStateText", Text(lobby, "GameStateText"));
            Set(canvas, "_gameModeText", Text(lobby, "GameModeText"));
            Set(canvas, "_mapNameText", Text(lobby, "MapNameText"));
            Set(canvas, "_playerCountText", Text(lobby, "PlayerCountText"));
            Set(canvas, "_gameModeDropdown", Dropdown(lobby, "GameModeDropdown"));
            Set(canvas, "_mapDropdown", Dropdown(lobby, "MapDropdown"));
            Set(canvas, "_enableBotsToggle", Toggle(lobby, "EnableBotsToggle", true));
            Set(canvas, "_botCountSlider", Slider(lobby, "BotCountSlider", 0f, 12f, 6f));
            Set(canvas, "_botCountText", Text(lobby, "BotCountText"));
            Set(canvas, "_botDifficultyDropdown", Dropdown(lobby, "BotDifficultyDropdown"));
            Set(canvas, "_autoBalanceBotsToggle", Toggle(lobby, "AutoBalanceBotsToggle", true));
            Set(canvas, "_openWeaponCustomizationButton", Button(lobby, "OpenWeaponCustomizationButton", "Weapon Loadout"));
            Set(canvas, "_startGameButton", Button(lobby, "StartGameButton", "Start Game"));

            var loading = Panel(root, "LoadingPanel", false);
            Set(canvas, "_loadingPanel", loading);
            Set(canvas, "_loadingText", Text(loading, "LoadingText"));
            Set(canvas, "_loadingProgressBar", Slider(loading, "LoadingProgressBar"));
        }
    }
}
