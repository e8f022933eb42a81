using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Platform.Agents.Scripting;
using Platform.Programs;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Ashgrid.Tests
{
    public class GameTests
    {
        readonly ITestOutputHelper output;
        public GameTests(ITestOutputHelper o) { output = o; }

        [Fact]
        public void Perf()
        {
            TestWorld.Start(autopilotOff: true);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            EngineLoop.RunFor(30f);
            output.WriteLine($"world 30 s: {sw.ElapsedMilliseconds} ms");
            PlayScriptRunner.SaveScript("pixel-baseball-derby", "on('enter', function() game.start{level=1} end)");
            var tool = Platform.Agents.Mcp.AgentTools.Create().First(x => x.Name == "move_to");
            var task = tool.Handler(JObject.FromObject(new { entity = "pixel-baseball-derby-entrance" }));
            EngineLoop.RunUntil(() => ProgramHost.ActiveGame != null, 30f);
            EngineLoop.RunFor(1f);
            sw.Restart();
            EngineLoop.RunFor(30f);
            output.WriteLine($"derby 30 s: {sw.ElapsedMilliseconds} ms");
        }

        [Fact]
        public void Scratch()
        {
            var dir = TestWorld.Start(autopilotOff: true);
            PlayScriptRunner.SaveScript("street-hockey", PlayScriptLibrary.HockeyLevel1);
            PlayScriptRunner.Instance.OnOutput += (l, e) => output.WriteLine($"[{Time.time:0.00}] out: {l}");
            var tool = Platform.Agents.Mcp.AgentTools.Create().First(x => x.Name == "move_to");
            var task = tool.Handler(JObject.FromObject(new { entity = "street-hockey-entrance" }));
            bool hooked = false;
            EngineLoop.RunUntil(() =>
            {
                if (!hooked && ProgramHost.ActiveGame != null)
                {
                    hooked = true;
                    ProgramHost.ActiveGame.Emitted += e => { if (e.Name != "ball" && e.Name != "tick") output.WriteLine($"[{e.Time:0.00}] {e.Name} {e.Data?.ToString(Newtonsoft.Json.Formatting.None)}"); };
                }
                return task.IsCompleted;
            }, 200f);
            output.WriteLine(task.IsCompleted ? task.Result.FirstText : "not done");
            foreach (var l in TestWorld.Log) output.WriteLine(l);
        }
    }
}
