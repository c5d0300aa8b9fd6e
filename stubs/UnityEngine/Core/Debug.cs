// Stand-in for UnityEngine (Unity engine): logging to the console.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Logging: Log and LogWarning print to stdout, LogError and LogException to stderr.
    /// </summary>
    public static class Debug
    {
        /// <summary>Always true here (a development build).</summary>
        public static bool isDebugBuild => true;

        /// <summary>Prints a message.</summary>
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        /// <summary>Prints a warning.</summary>
        public static void LogWarning(object message)
        {
            Console.Out.WriteLine("Warning: " + message);
        }

        /// <summary>Prints an error to stderr.</summary>
        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        /// <summary>Prints an exception to stderr.</summary>
        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine("Exception: " + exception);
        }

        /// <summary>Prints an exception to stderr.</summary>
        public static void LogException(Exception exception, Object context)
        {
            LogException(exception);
        }

        /// <summary>Editor line drawing: nothing here.</summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f)
        {
        }
    }
}
