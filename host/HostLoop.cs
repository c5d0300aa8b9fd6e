using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// The engine's part: starts the stand-in once, loads the first scene and runs the player loop
    /// at about 60 frames a second in real time.
    /// </summary>
    public static class HostLoop
    {
        /// <summary>
        /// Target frame length in seconds.
        /// </summary>
        public const double FrameSeconds = 1.0 / 60.0;

        /// <summary>
        /// Longest time step a frame is given (Unity's maximum delta time).
        /// </summary>
        public const double MaxStep = 1.0 / 3.0;

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _lastFrame = -1;
        private static bool _started;

        /// <summary>
        /// Seconds since the host started (real time).
        /// </summary>
        public static double Now => _clock.Elapsed.TotalSeconds;

        /// <summary>
        /// Starts the engine stand-in with the game's assembly and registers the scenes (once per
        /// process; later calls do nothing).
        /// </summary>
        public static void Boot()
        {
            if (_started)
                return;
            _started = true;
            Engine.Start(typeof(MainMenuManager).Assembly);
            Scenes.RegisterAll();
        }

        /// <summary>
        /// Boots if needed and loads the MainMenu scene: what the built game does at start.
        /// </summary>
        public static void StartGame()
        {
            Boot();
            SceneManager.LoadScene(MainMenuScene.Name);
            _lastFrame = Now;
        }

        /// <summary>
        /// Waits for the next frame time, then runs one frame with the real elapsed time. An
        /// exception thrown by game code is logged and the loop goes on, as in the engine.
        /// </summary>
        public static void Frame()
        {
            if (_lastFrame < 0)
                _lastFrame = Now - FrameSeconds;
            double wait = _lastFrame + FrameSeconds - Now;
            if (wait > 0)
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            double now = Now;
            double step = Math.Min(now - _lastFrame, MaxStep);
            _lastFrame = now;
            try
            {
                Engine.Frame((float)step);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Host] Exception in frame: {e}");
            }
        }

        /// <summary>
        /// Runs frames in real time for the given number of seconds (at least one frame).
        /// </summary>
        public static void RunFor(double seconds)
        {
            double end = Now + seconds;
            do
            {
                Frame();
            }
            while (Now < end);
        }
    }
}
