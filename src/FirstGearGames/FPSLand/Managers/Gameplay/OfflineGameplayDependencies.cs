using UnityEngine;

namespace FirstGearGames.FPSLand.Managers.Gameplay
{
    /// <summary>
    /// Scene objects gameplay code needs, found in the loaded scene.
    /// </summary>
    public static class OfflineGameplayDependencies
    {
        /// <summary>
        /// The loaded map's SpawnManager; null until found, and again once its scene unloads.
        /// </summary>
        public static SpawnManager SpawnManager { get; private set; }

        /// <summary>
        /// Finds the dependencies in the loaded scene again.
        /// </summary>
        public static void RefreshDependencies()
        {
            SpawnManager = Object.FindObjectOfType<SpawnManager>();
            Debug.Log($"[OfflineGameplayDependencies] SpawnManager {(SpawnManager != null ? "found" : "not found")}.");
        }
    }
}
