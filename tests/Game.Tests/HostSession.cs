using System;
using System.IO;
using System.Reflection;
using Host;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>
    /// The host driven in-process: a fresh world and data folder, the host's own scenes and commands,
    /// with what the game prints kept for the test to read.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        // The runner's context, put back on Dispose: Engine.Frame leaves its frame context on the
        // thread, and a runner continuation posted there would run inside a later test's frame.
        private readonly System.Threading.SynchronizationContext _runnerContext = System.Threading.SynchronizationContext.Current;

        /// <summary>
        /// Exit code passed to Application.Quit, or null.
        /// </summary>
        public int? QuitCode { get; private set; }

        /// <summary>
        /// Everything printed since the session started (commands' output and the game's log).
        /// </summary>
        public string Log => _log.ToString();

        private HostSession()
        {
            Console.SetOut(_log);
            World.Fresh();
            Engine.QuitHandler = code => QuitCode = code;
            HostLoop.StartGame();
        }

        /// <summary>
        /// Starts the host at the main menu; with settle, waits for the login panel.
        /// </summary>
        public static HostSession AtMainMenu(bool settle = true)
        {
            var session = new HostSession();
            if (settle)
            {
                session.WaitForShow("Please sign in to access your player profile");
                session.WaitForMenuStart();
            }
            return session;
        }

        /// <summary>
        /// Starts the host and signs in as a guest at the main menu.
        /// </summary>
        public static HostSession SignedInAsGuest()
        {
            var session = AtMainMenu();
            session.Do("click GuestLoginButton");
            session.WaitForShow("Welcome, Guest");
            return session;
        }

        /// <summary>
        /// Starts the host, signs in as a guest and plays into the Lobby, its scripts started.
        /// </summary>
        public static HostSession InLobby()
        {
            var session = SignedInAsGuest();
            session.Do("click PlayButton");
            session.WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Lobby");
            session.WaitForShow("Waiting for players...");
            session.Wait(0.05);
            return session;
        }

        /// <summary>
        /// Quits and starts the host again on the same data folder (a restart), at the login panel.
        /// </summary>
        public void Restart()
        {
            // A new process starts signed out.
            if (Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn)
                Unity.Services.Authentication.AuthenticationService.Instance.SignOut();
            Engine.Reset();
            HostLoop.StartGame();
            WaitForShow("Please sign in to access your player profile");
            WaitForMenuStart();
        }

        /// <summary>
        /// Runs frames until the main menu's own start has finished: when the services were ready
        /// before it began (after a restart), 0.5 s later it shows the login screen again, or loads
        /// the data of a player signed in by then, which would undo what a quicker test typed or
        /// opened.
        /// </summary>
        private void WaitForMenuStart()
        {
            var started = typeof(MainMenuManager).GetField("_isInitialized", BindingFlags.NonPublic | BindingFlags.Instance);
            Xunit.Assert.True(WaitFor(() => (bool)started.GetValue(UnityEngine.Object.FindObjectOfType<MainMenuManager>())));
        }

        /// <summary>
        /// Runs host commands, one a line; returns what they printed.
        /// </summary>
        public string Do(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string command in commands)
            {
                HostCommands.Execute(command, output);
                HostLoop.Frame();
            }
            _log.Write(output.ToString());
            return output.ToString();
        }

        /// <summary>
        /// What the host's show command prints now.
        /// </summary>
        public string Show()
        {
            return Do("show");
        }

        /// <summary>
        /// Runs frames in real time for the given seconds.
        /// </summary>
        public void Wait(double seconds)
        {
            HostLoop.RunFor(seconds);
        }

        /// <summary>
        /// Runs frames until the condition holds or the timeout passes; returns the condition.
        /// </summary>
        public bool WaitFor(Func<bool> condition, double timeoutSeconds = 5)
        {
            double end = HostLoop.Now + timeoutSeconds;
            while (!condition() && HostLoop.Now < end)
                HostLoop.Frame();
            return condition();
        }

        /// <summary>
        /// Runs frames until show prints the text; returns show's last output.
        /// </summary>
        public string WaitForShow(string text, double timeoutSeconds = 5)
        {
            string shown = "";
            WaitFor(() => (shown = HostShow()).Contains(text), timeoutSeconds);
            return shown;
        }

        private static string HostShow()
        {
            var output = new StringWriter();
            HostCommands.Show(output);
            return output.ToString();
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            System.Threading.SynchronizationContext.SetSynchronizationContext(_runnerContext);
        }

        /// <summary>
        /// Signs in as a guest, plays into the Lobby and hosts a room: the start button is usable.
        /// </summary>
        public static HostSession HostingInLobby()
        {
            var session = SignedInAsGuest();
            session.HostRoom();
            return session;
        }

        /// <summary>
        /// Signs in as a guest, hosts in the Lobby, picks the mode (its dropdown text) and the bot
        /// count, starts the match and waits until the match controller runs it (InGame).
        /// </summary>
        public static HostSession InMatch(string mode, int bots = 0)
        {
            var session = SignedInAsGuest();
            session.PlayMatch(mode, bots);
            return session;
        }

        /// <summary>
        /// The match controller, or null.
        /// </summary>
        public static FirstGearGames.FPSLand.GameModes.NetworkGameManager Match =>
            UnityEngine.Object.FindObjectOfType<FirstGearGames.FPSLand.GameModes.NetworkGameManager>();

        /// <summary>
        /// Starts the host and signs up a new account; waits for the main menu.
        /// </summary>
        public static HostSession SignedUp(string username, string password)
        {
            var session = AtMainMenu();
            session.LogIn(username, password, "SignUpButton");
            return session;
        }

        /// <summary>
        /// Types the account into the login panel, clicks the button and waits for the main menu
        /// with the player's cloud data loaded.
        /// </summary>
        public void LogIn(string username, string password, string button = "LoginButton")
        {
            Do($"type UsernameInput {username}", $"type PasswordInput {password}", $"click {button}");
            WaitForShow("Matches\"", 10);
        }

        /// <summary>
        /// From the signed-in main menu: plays into the Lobby, hosts, picks the mode and the bot
        /// count, starts the match and waits until it runs (InGame).
        /// </summary>
        public void PlayMatch(string mode, int bots = 0)
        {
            HostRoom();
            var modes = World.Named("GameModeDropdown").GetComponent<TMPro.TMP_Dropdown>().options;
            Do($"select GameModeDropdown {modes.FindIndex(o => o.text == mode)}", $"slide BotCountSlider {bots}",
                "click StartGameButton");
            WaitFor(() => Match?._gameState == FirstGearGames.FPSLand.GameModes.GameState.InGame, 20);
        }

        /// <summary>
        /// From the signed-in main menu: plays into the Lobby and hosts a room, until the start
        /// button is usable.
        /// </summary>
        private void HostRoom()
        {
            Do("click PlayButton");
            WaitForShow("ShowConnectionPanelButton", 10);
            Do("click ShowConnectionPanelButton", "click HostButton");
            WaitFor(() => FishNet.InstanceFinder.NetworkManager?.ClientManager?.Started == true, 10);
            WaitForShow("Text \"Start Game\"", 10);
        }
    }
}
