using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The start: `dotnet run --project host`. Loads MainMenu and runs the player loop; commands are
    /// read one a line from standard input on a background thread and run between frames on the main
    /// thread. At the end of input the host quits.
    /// </summary>
    public static class Program
    {
        private static readonly ConcurrentQueue<string> _commands = new ConcurrentQueue<string>();
        private static volatile bool _inputEnded;

        /// <summary>
        /// Entry point.
        /// </summary>
        public static int Main(string[] args)
        {
            Engine.QuitHandler = code =>
            {
                Console.Out.Flush();
                Environment.Exit(code);
            };
            var reader = new Thread(ReadInput) { IsBackground = true, Name = "Commands" };
            HostLoop.StartGame();
            reader.Start();

            while (true)
            {
                if (_commands.TryDequeue(out string line))
                {
                    Console.WriteLine("> " + line);
                    HostCommands.Execute(line, Console.Out);
                }
                else if (_inputEnded && _commands.IsEmpty)
                {
                    Engine.QuitHandler(0);
                    return 0;
                }
                HostLoop.Frame();
            }
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    _commands.Enqueue(line.Trim());
            }
            _inputEnded = true;
        }
    }
}
