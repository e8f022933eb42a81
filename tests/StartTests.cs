/*
 * Starts the default world, with the autopilot on, and checks what the agent first sees and does:
 * the observe and describe tool replies parsed as JSON, and the timing of the autopilot's first
 * rounds.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Platform.Agents;
using Platform.Agents.Mcp;
using Platform.Interaction;
using Platform.World;
using UnityEngine;
using Xunit;

namespace Ashgrid.Tests
{
    public class StartTests
    {
        [Fact]
        public void ObserveListsThePlacesAroundAndDescribeFindsTheDerbyThroughItsDoor()
        {
            TestWorld.Start();
            EngineLoop.Frame();
            // observe returns JSON text whose "perceived" array lists nearby entities with their
            // id, distance_m and a "can" list of offered actions.
            var near = (JArray)JObject.Parse(TestWorld.Call("observe").FirstText)["perceived"];
            var lamp = near.First(e => (string)e["id"] == "lamp-1");
            Assert.InRange((float)lamp["distance_m"], 5f, 12f);
            Assert.Contains("interact (Turn off)", lamp["can"].Values<string>());
            Assert.Contains(near, e => (string)e["id"] == "pixel-baseball-derby-entrance"
                && e["can"].Values<string>().Any(c => c.StartsWith("enter")));
            // describe on the program id returns its details under "program".
            var derby = JObject.Parse(TestWorld.Call("describe", new { entity = "pixel-baseball-derby" }).FirstText);
            Assert.Equal("pixel-baseball-derby", (string)derby["program"]["id"]);
            Assert.Contains("home runs", (string)derby["program"]["objective"]);
            TestWorld.NoErrors();
        }

        [Fact]
        public void AfterTwoSecondsTheAutopilotExploresUsesALampAndSaysThePlace()
        {
            TestWorld.Start();
            // Nothing has been said at 1.5 s, and the Explore script starts within the next 2 s,
            // so the autopilot begins at about two seconds.
            EngineLoop.RunFor(1.5f);
            Assert.False(TestWorld.Said("Starting my rounds."));
            TestWorld.RunUntil(() => TestWorld.Said("Starting my rounds."), 2f, "the Explore script to start");
            WorldEntity.TryGet("lamp-1", out var lamp);
            TestWorld.RunUntil(() => TestWorld.Said("Lamp 1."), 60f, "the agent to reach lamp 1");
            // Reaching lamp 1 also meant using it, so it now offers "Turn on".
            Assert.Equal("Turn on", lamp.GetComponent<ToggleLight>().Prompt);
            TestWorld.RunUntil(() => TestWorld.Find<AgentActions>().CurrentAction.StartsWith("move_to"), 10f, "the next walk");
            TestWorld.NoErrors();
        }
    }
}
