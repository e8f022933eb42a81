using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Platform.Agents;
using Platform.Agents.Mcp;
using Platform.Interaction;
using Platform.World;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Ashgrid.Tests
{
    public class AgentTests
    {
        readonly ITestOutputHelper o;
        public AgentTests(ITestOutputHelper o) { this.o = o; }

        void Show(string tool, object args = null)
        {
            var r = TestWorld.Call(tool, args);
            o.WriteLine($"{tool} {JObject.FromObject(args ?? new object())}: {(r.IsError ? "ERR " : "")}{r.FirstText}");
        }

        [Fact]
        public void Probe()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            TestWorld.Start(autopilotOff: true);
            o.WriteLine("start " + sw.ElapsedMilliseconds);
            float t0 = Time.time;
            EngineLoop.RunFor(10);
            o.WriteLine("10s game: " + sw.ElapsedMilliseconds);
            Show("move_to", new { x = -4, z = 5 });
            Show("move_to", new { x = 28, z = -14 });
            o.WriteLine("t " + Time.time + " " + sw.ElapsedMilliseconds);
            Show("move_to", new { entity = "stone-block" });
            Show("interact", new { entity = "lamp-2" });
            o.WriteLine("t " + Time.time + " " + sw.ElapsedMilliseconds);
            o.WriteLine(string.Join("\n", TestWorld.Errors));
        }
    }
}
