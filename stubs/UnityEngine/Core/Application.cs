// Stand-in for UnityEngine (Unity engine): application paths, URL opening and quitting.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// The running application.
    /// </summary>
    public static class Application
    {
        /// <summary>Data folder: $GAME_DATA_DIR, else ~/.local/share/fpsgame (created when missing).</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fpsgame");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Prints "OpenURL: url" (no browser here).</summary>
        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("OpenURL: " + url);
        }

        /// <summary>Ends the application through Engine.QuitHandler.</summary>
        public static void Quit(int exitCode = 0)
        {
            Engine.QuitHandler?.Invoke(exitCode);
        }
    }
}
