// Plain stand-in for the Unity player: it does the engine's part of starting the world (loads the
// project's assembly, calls its RuntimeInitializeOnLoadMethod methods, runs frames) and reads typed
// commands on standard input, one a line, printing the engine's log as it goes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Runner
{
    public static partial class Program
    {
        /// <summary>The typed commands: each takes the rest of its line and returns false to stop.</summary>
        static readonly Dictionary<string, Func<string, bool>> commands = new Dictionary<string, Func<string, bool>>
        {
            ["wait"] = rest => { EngineLoop.RunFor(Number(rest)); return true; },
            ["quit"] = _ => false,
        };

        public static int Main(string[] args)
        {
            AddInputCommands(commands);
            EngineLoop.Boot(Assembly.Load("Assembly-CSharp"));
            Console.WriteLine($"[{Time.time,8:0.00}] world started; commands: {string.Join(", ", commands.Keys)}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var space = line.IndexOf(' ');
                var name = space < 0 ? line : line.Substring(0, space);
                var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                if (!commands.TryGetValue(name, out var run))
                {
                    Console.WriteLine($"unknown command '{name}'; commands: {string.Join(", ", commands.Keys)}");
                    continue;
                }
                try
                {
                    if (!run(rest)) break;
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    Console.WriteLine($"{name}: {e.Message}");
                }
            }
            EngineLoop.Quit();
            Console.WriteLine($"[{Time.time,8:0.00}] quit");
            return 0;
        }

        /// <summary>The input and screen commands; filled in by InputCommands.cs.</summary>
        static partial void AddInputCommands(Dictionary<string, Func<string, bool>> table);
    }
}
