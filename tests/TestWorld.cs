using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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

        /// <summary>Starts a tool call the way the brains do, without waiting for its answer.</summary>
        public static Task<ToolResult> Begin(string tool, object args = null) =>
            AgentTools.Create().First(t => t.Name == tool).Handler(args == null ? new JObject() : JObject.FromObject(args));

        /// <summary>Calls a tool the way the brains do, running frames until its answer is in.</summary>
        public static ToolResult Call(string tool, object args = null, float maxSeconds = 130f)
        {
            var task = Begin(tool, args);
            RunUntil(() => task.IsCompleted, maxSeconds, tool);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>Whether anyone said these words, as a world event.</summary>
        public static bool Said(string words) => WorldEvents.Since(0, 256).Any(e => e.Text == $"said: \"{words}\"");

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
    }

    /// <summary>A person at the screen: keys and clicks through the engine's input, what was drawn read back.</summary>
    public static class Person
    {
        /// <summary>One frame down, one frame up.</summary>
        public static void Press(string keys)
        {
            EngineInput.Press(keys);
            EngineLoop.Frame();
            EngineLoop.Frame();
        }

        /// <summary>The control drawn last frame that reads TEXT (or the field of that name), scrolled into view.</summary>
        public static EngineScreen.Target Target(string text, int occurrence = 1)
        {
            var t = EngineScreen.FindAll(text).ElementAtOrDefault(occurrence - 1);
            Assert.True(t != null, $"nothing drawn reads '{text}'\n{EngineScreen.Describe()}");
            if (!t.InView)
            {
                var needed = EngineScreen.ScrollNeeded(t.Control, out var view);
                Assert.True(view != null, $"'{text}' is out of view\n{EngineScreen.Describe()}");
                EngineInput.MouseTo(view.Visible.center.x, view.Visible.center.y);
                EngineInput.Scroll(needed);
                EngineLoop.Frame();
                t = EngineScreen.FindAll(text)[occurrence - 1];
            }
            return t;
        }

        /// <summary>A click on that control, as a person aims one; occurrence 2 is the second control that reads it.</summary>
        public static void Click(string text, int occurrence = 1)
        {
            var p = Target(text, occurrence).Point;
            EngineInput.MouseClick(p.x, p.y);
            EngineLoop.Frame();
            EngineLoop.Frame();
        }

        public static bool Drawn(string text) => EngineScreen.Controls.Any(c => c.Text.Contains(text));
    }

    /// <summary>
    /// Tests that begin with no model keys or base URLs set (other tests leave theirs in the environment), and put
    /// back what was there after.
    /// </summary>
    public abstract class WithoutModelKeys : IDisposable
    {
        static readonly string[] Vars = { "ANTHROPIC_API_KEY", "OPENAI_API_KEY", "ANTHROPIC_BASE_URL", "OPENAI_BASE_URL" };
        readonly string[] saved = Vars.Select(Environment.GetEnvironmentVariable).ToArray();

        protected WithoutModelKeys()
        {
            foreach (var v in Vars) Environment.SetEnvironmentVariable(v, null);
        }

        public void Dispose()
        {
            for (var i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], saved[i]);
        }
    }
}
