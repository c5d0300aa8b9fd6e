using System;
using System.IO;
using System.Linq;
using FirstGearGames.FPSLand.GameModes;
using Unity.Services.Authentication;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>
    /// A fresh engine world for each test: a new data folder, nothing left from the last test.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// One stepped frame's length.
        /// </summary>
        public const float Step = 1f / 60f;

        private static bool _started;

        /// <summary>
        /// Resets the engine stand-in and points the data folder at a new temporary folder.
        /// </summary>
        public static void Fresh()
        {
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", Directory.CreateTempSubdirectory("game-tests-").FullName);
            if (AuthenticationService.Instance.IsSignedIn)
                AuthenticationService.Instance.SignOut();
            if (!_started)
            {
                Engine.Start(typeof(PersistentGameManager).Assembly);
                _started = true;
            }
            Engine.Reset();
        }

        /// <summary>
        /// Steps frames, without sleeping, for the given seconds.
        /// </summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += Step)
                Engine.Frame(Step);
        }

        /// <summary>
        /// Horizontal speed over the given seconds of stepped frames.
        /// </summary>
        public static float Speed(GameObject character, float seconds)
        {
            Vector3 before = character.transform.position;
            Run(seconds);
            Vector3 moved = character.transform.position - before;
            moved.y = 0f;
            return moved.magnitude / seconds;
        }

        /// <summary>
        /// True when the character stands on one of the map's spawn points.
        /// </summary>
        public static bool AtSpawnPoint(GameObject character)
        {
            Vector3 at = character.transform.position;
            return UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name.StartsWith("SpawnPoint")
                && Mathf.Abs(t.position.x - at.x) < 0.1f && Mathf.Abs(t.position.z - at.z) < 0.1f);
        }

        /// <summary>
        /// The object of that name or path, found as the host's commands find it.
        /// </summary>
        public static GameObject Named(string name)
        {
            return Host.HostCommands.Find(name, TextWriter.Null, true);
        }

        /// <summary>
        /// Moves a navigation agent's object at once and drops its path.
        /// </summary>
        public static void Warp(UnityEngine.AI.NavMeshAgent agent, Vector3 position)
        {
            agent.ResetPath();
            agent.velocity = Vector3.zero;
            agent.transform.position = position;
        }
    }
}
