using System;
using System.IO;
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
    }
}
