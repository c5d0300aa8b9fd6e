// Stand-in for FishNet (networking): static access to the NetworkManager and its managers.
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;

namespace FishNet
{
    /// <summary>
    /// Finds the NetworkManager of this process and its managers.
    /// </summary>
    public static class InstanceFinder
    {
        /// <summary>
        /// The NetworkManager, or null when there is none.
        /// </summary>
        public static NetworkManager NetworkManager => NetworkManager.First;
        /// <summary>
        /// The server manager, or null.
        /// </summary>
        public static ServerManager ServerManager => NetworkManager == null ? null : NetworkManager.ServerManager;
        /// <summary>
        /// The time manager, or null.
        /// </summary>
        public static TimeManager TimeManager => NetworkManager == null ? null : NetworkManager.TimeManager;
        /// <summary>
        /// FishNet's scene manager, or null.
        /// </summary>
        public static FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager == null ? null : NetworkManager.SceneManager;
        /// <summary>
        /// True while the server is started.
        /// </summary>
        public static bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    }
}
