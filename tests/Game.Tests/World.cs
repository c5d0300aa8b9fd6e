using System;
using System.IO;
using System.Linq;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.GameModes;
using Unity.Services.Authentication;
using UnityEngine;
using Xunit;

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
        /// The host player's character, once spawned.
        /// </summary>
        public static GameObject Player(HostSession host)
        {
            Assert.True(host.WaitFor(() => UnityEngine.Object.FindObjectsOfType<PlayerCareerStats>().Any(s => s.IsOwner), 10));
            return UnityEngine.Object.FindObjectsOfType<PlayerCareerStats>().Single(s => s.IsOwner).gameObject;
        }

        /// <summary>
        /// The live bots, in spawn order.
        /// </summary>
        public static Health[] Bots()
        {
            return UnityEngine.Object.FindObjectsOfType<AIPlayerIdData>().OrderBy(b => b.playerId)
                .Select(b => b.GetComponent<Health>()).ToArray();
        }

        /// <summary>
        /// An unowned copy of the player character, spawned on the server standing distance
        /// ahead of the given character.
        /// </summary>
        public static Health Target(GameObject player, float distance)
        {
            GameObject target = UnityEngine.Object.Instantiate(Host.Prefabs.Character());
            target.transform.position = player.transform.position + player.transform.forward * distance;
            FishNet.InstanceFinder.ServerManager.Spawn(target, null);
            Engine.Frame(Step);
            return target.GetComponent<Health>();
        }

        /// <summary>
        /// Stops a bot's own walking and shooting so it stays where the test puts it.
        /// </summary>
        public static void Freeze(Health bot)
        {
            bot.GetComponent<SimpleNavMeshBot>().enabled = false;
            bot.GetComponent<SimpleAIShooter>().enabled = false;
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
