// Stand-in for Unity.Services.Core (Unity Gaming Services): plain start-up with nothing to connect to.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    /// <summary>
    /// Entry point of the services; here starting them only takes a moment.
    /// </summary>
    public static class UnityServices
    {
        /// <summary>
        /// Starts the services. Completes after a short delay, as the real call does over the network.
        /// </summary>
        public static async Task InitializeAsync()
        {
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// A service request that failed; the message says why.
    /// </summary>
    public class RequestFailedException : Exception
    {
        /// <summary>
        /// Creates the exception with the reason.
        /// </summary>
        public RequestFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Where the stand-in services keep their files: the game's data folder.
    /// </summary>
    internal static class ServicesStorage
    {
        /// <summary>
        /// Lock shared by the services' file work.
        /// </summary>
        internal static readonly object Sync = new object();

        /// <summary>
        /// Full path of a file in the data folder (the folder is created when missing).
        /// </summary>
        internal static string PathOf(params string[] parts)
        {
            string path = Path.Combine(UnityEngine.Application.persistentDataPath, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
