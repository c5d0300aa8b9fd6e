using System;
using System.IO;
using Host;
using UnityEngine;
using Unity.Services.Authentication;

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
            if (AuthenticationService.Instance.IsSignedIn)
                AuthenticationService.Instance.SignOut();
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
                session.WaitForShow("Please sign in to access your player profile");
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
        }
    }
}
