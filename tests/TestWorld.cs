using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Platform.Agents.Mcp;
using Platform.World;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ashgrid.Tests
{
    /// <summary>
    /// Starts the world the way the runner does (EngineLoop.Boot over the project's assembly), each
    /// time in a fresh data folder, and keeps the log so a test can check that nothing went wrong.
    /// </summary>
    public static class TestWorld
    {
        public static readonly List<string> Errors = new List<string>();
        public static readonly List<string> Log = new List<string>();
        static bool hooked;

        /// <summary>
        /// A fresh data folder, then the world started from it. With the autopilot off (its saved
        /// mode), the agent stands still until the test drives it.
        /// </summary>
        public static string Start(string dataDir = null, bool autopilotOff = false)
        {
            // The world before quits first, as a program does, so what it saves on the way out
            // (PlayerPrefs, the window's editors) goes to its own folder.
            EngineLoop.Quit();
            dataDir ??= Path.Combine(Path.GetTempPath(), "ashgrid-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);
            if (autopilotOff) File.WriteAllText(Path.Combine(dataDir, "autopilot.json"), "{\"mode\":0}");
            Environment.SetEnvironmentVariable("ASHGRID_DATA_DIR", dataDir);
            if (!hooked)
            {
                hooked = true;
                Debug.Output = line => Log.Add(line);
                Application.logMessageReceived += (text, stack, type) =>
                {
                    if (type == LogType.Error || type == LogType.Exception) Errors.Add(text + "\n" + stack);
                };
            }
            Errors.Clear();
            Log.Clear();
            EngineLoop.Boot(typeof(WorldEntity).Assembly);
            return dataDir;
        }

        /// <summary>Runs frames until the condition holds; fails the test when it never does.</summary>
        public static void RunUntil(Func<bool> condition, float maxSeconds, string what)
        {
            Assert.True(EngineLoop.RunUntil(condition, maxSeconds), $"timed out waiting for {what}\n" + string.Join("\n", Log));
        }

        public static void NoErrors() => Assert.True(Errors.Count == 0, string.Join("\n", Errors));

        /// <summary>Calls a tool the way the brains do, running frames until its answer is in.</summary>
        public static ToolResult Call(string tool, object args = null, float maxSeconds = 130f)
        {
            var t = AgentTools.Create().First(x => x.Name == tool);
            var task = t.Handler(args == null ? new JObject() : JObject.FromObject(args));
            RunUntil(() => task.IsCompleted, maxSeconds, tool);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>Whether anyone said these words, as a world event.</summary>
        public static bool Said(string words) => WorldEvents.Since(0, 256).Any(e => e.Text == $"said: \"{words}\"");

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
    }
}
