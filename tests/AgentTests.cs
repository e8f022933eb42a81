using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ModelServer;
using Newtonsoft.Json.Linq;
using Platform.Agents;
using Platform.Agents.Llm;
using Platform.Agents.Mcp;
using Platform.Agents.Scripting;
using Platform.Interaction;
using Platform.Programs;
using Platform.World;
using UnityEngine;
using Xunit;
using static Ashgrid.Tests.Person;

namespace Ashgrid.Tests
{
    /// <summary>
    /// The agent's brains kept going (the autopilot), its tools, the creator's takeover and its speech.
    /// </summary>
    public class AgentTests
    {
        // ---- job 6: the autopilot ------------------------------------------------------------

        [Fact]
        public void TheAutopilotBarSwitchesOffRunsRestartsHoldsWhileEditingAndPausesForTheCreator()
        {
            // Starts with the autopilot on, so the saved script is expected to start by itself
            // within 3 s.
            TestWorld.Start();
            var lua = TestWorld.Find<LuaAgentRunner>();
            var autopilot = TestWorld.Find<AgentAutopilot>();
            TestWorld.RunUntil(() => lua.IsActive, 3f, "the autopilot to start the saved script");

            // The Off, code and Script labels clicked below are only looked for after this key
            // press, and the 0.1 s run gives the screen time to show them.
            EngineInput.Press("backquote");
            EngineLoop.RunFor(0.1f);
            Click("Off");
            Assert.False(lua.IsActive);
            Assert.Equal("off", autopilot.Status);
            // Eight seconds is longer than the roughly 5 s restart delay measured further down, so
            // a restart would have shown here if Off did not hold.
            EngineLoop.RunFor(8f);
            Assert.False(lua.IsActive);

            Click("code");
            // Ctrl+A selects the editor text so the typed line replaces the script with a single
            // say("tick"), which makes every run add exactly one tick.
            EngineInput.Press("ctrl+a");
            EngineLoop.Frame();
            EngineInput.Type("say(\"tick\")\n");
            EngineLoop.Frame();
            Click("Script", 2);   // the autopilot bar's Script, after the tab of that name
            Assert.Equal(1, Ticks());
            TestWorld.RunUntil(() => !lua.IsActive, 2f, "the script to finish");
            // The window has the keyboard: no restart while the script is being edited.
            EngineLoop.RunFor(7f);
            // Seven seconds is past the 4.5 to 5.5 s restart window, so only the editing hold can
            // explain why there is still one tick.
            Assert.Equal(1, Ticks());
            Assert.EndsWith("restart held while you edit", autopilot.Status);

            EngineInput.Press("escape");
            // The held restart fires within 0.5 s of Escape rather than waiting out a fresh delay.
            TestWorld.RunUntil(() => Ticks() == 2, 0.5f, "the held restart once the window lets go");
            TestWorld.RunUntil(() => !lua.IsActive, 2f, "the second run to finish");
            // With no tick after 4.5 s and the third tick within the next second, the script
            // restart delay lies between 4.5 and 5.5 s.
            EngineLoop.RunFor(4.5f);
            Assert.Equal(2, Ticks());
            TestWorld.RunUntil(() => Ticks() == 3, 1f, "the restart after the script restart delay");

            // T is the creator takeover key; the 8 s with no new tick shows the autopilot stays
            // paused for as long as the takeover lasts.
            EngineInput.Press("t");
            EngineLoop.RunFor(0.1f);
            Assert.Equal("paused (creator control)", autopilot.Status);
            EngineLoop.RunFor(8f);
            Assert.Equal(3, Ticks());
            EngineInput.Press("t");
            TestWorld.RunUntil(() => Ticks() == 4, 2f, "the autopilot to resume after the takeover");
            TestWorld.NoErrors();
        }

        [Fact]
        public void AFailedScriptRetriesAfterTheErrorDelayAndDoneRestsTheAutopilot()
        {
            // Only the error retry delay is given as a number the test relies on: 8 s.
            StartWithAutopilotSettings("{\"mode\":0,\"errorRetryDelay\":8}");
            var lua = TestWorld.Find<LuaAgentRunner>();
            var autopilot = TestWorld.Find<AgentAutopilot>();
            EngineLoop.Frame();
            // The script says tick and then raises an error, so each failed attempt leaves exactly
            // one tick behind.
            AgentScriptLibrary.Save("say(\"tick\")\nerror(\"boom\")");
            autopilot.SetMode(AgentAutopilot.Mode.Script, start: true);
            TestWorld.RunUntil(() => lua.State == LuaAgentRunner.RunState.Failed, 2f, "the script to fail");
            Assert.StartsWith("last run failed", autopilot.Status);
            EngineLoop.RunFor(7f);   // the error delay set in autopilot.json, less a second
            // At 7 s the 8 s error delay has not yet passed, so the count must still be one.
            Assert.Equal(1, Ticks());

            // Each run loads the saved script afresh: the retry runs the mended one.
            AgentScriptLibrary.Save("say(\"tick\")\ndone(\"lamps are lit\")\nsay(\"never\")");
            // The 2 s window puts the retry at about the 8 s mark.
            TestWorld.RunUntil(() => Ticks() == 2, 2f, "the retry after the error delay");
            TestWorld.RunUntil(() => !lua.IsActive, 2f, "the script to end");
            Assert.Equal("finished: lamps are lit (Run starts it again)", autopilot.Status);
            // Three full restart delays pass without a third tick, so done stops the cycle instead
            // of scheduling another run, and the "never" line after done is not reached.
            EngineLoop.RunFor(autopilot.Config.scriptRestartDelay * 3);
            Assert.Equal(2, Ticks());
            Assert.False(TestWorld.Said("never"));
            TestWorld.NoErrors();

            // Off with an immediate start, in a scene with no LLM runner, starts nothing.
            UnityEngine.Object.Destroy(TestWorld.Find<LlmAgentRunner>());
            EngineLoop.Frame();
            // A separate AgentAutopilot on a fresh object, built after the LLM runner is gone, so
            // SetMode has nothing to start.
            var bare = new GameObject("Autopilot").AddComponent<AgentAutopilot>();
            bare.SetMode(AgentAutopilot.Mode.Off, start: true);
            Assert.Equal("off", bare.Status);
        }

        [Fact]
        public void TheLlmAutopilotCyclesAfterItsDelayRetriesAFailureAndTheDoneToolRestsIt()
        {
            using var server = StandInServer.StartNew(0, null);
            // The data folder is kept so the world can be started again on it at the end of the
            // test.
            var dir = StartWithAutopilotSettings("{\"mode\":0,\"errorRetryDelay\":8,\"llmCycleDelay\":12}");
            PointAtServer(server, "invalid-key");
            EngineLoop.Frame();
            var llm = TestWorld.Find<LlmAgentRunner>();
            var autopilot = TestWorld.Find<AgentAutopilot>();
            llm.Config.goal = "call say {\"text\":\"tick\"}";
            autopilot.SetMode(AgentAutopilot.Mode.Llm, start: true);
            TestWorld.RunUntil(() => llm.State == LlmAgentRunner.RunState.Failed, 30f, "the refused key to fail the run");
            EngineLoop.Frame();
            Assert.StartsWith("last run failed", autopilot.Status);

            // The key is changed before the retry, so the retried run succeeds where the first one
            // failed.
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test");
            // Seven of the 8 error-delay seconds pass without a run starting; the run must then
            // start within the next 2 s.
            EngineLoop.RunFor(7f);
            Assert.False(llm.IsActive);
            // The restart itself is due at the delay; its answer comes whenever the server sends it.
            TestWorld.RunUntil(() => llm.IsActive, 2f, "the retry after the error delay");
            TestWorld.RunUntil(() => Ticks() == 1, 30f, "the retried run to act");
            TestWorld.RunUntil(() => llm.State == LlmAgentRunner.RunState.Finished, 30f, "the cycle to finish");
            EngineLoop.RunFor(11f);   // the LLM cycle delay set in autopilot.json, less a second
            Assert.False(llm.IsActive);
            // Eleven seconds with no run and a start within 2 s more place the next cycle at the
            // 12 s LLM cycle delay.
            TestWorld.RunUntil(() => llm.IsActive, 2f, "the next cycle after the LLM delay");
            TestWorld.RunUntil(() => Ticks() == 2, 30f, "the next cycle to act");
            TestWorld.RunUntil(() => !llm.IsActive, 30f, "the cycle to finish");

            llm.Config.goal = "call done {\"reason\":\"goal met\"}\ncall say {\"text\":\"tick\"}";
            // The new goal only takes effect on the next cycle, so the wait allows a full cycle
            // delay plus 2 s (12 + 2 = 14 s).
            TestWorld.RunUntil(() => llm.DoneReason != null, autopilot.Config.llmCycleDelay + 2f, "the cycle that calls done");
            TestWorld.RunUntil(() => autopilot.Status.StartsWith("finished"), 1f, "the autopilot to rest");
            Assert.Equal("finished: goal met (Run starts it again)", autopilot.Status);
            // A whole cycle delay plus a second with no new run confirms that done rests the LLM
            // autopilot.
            EngineLoop.RunFor(autopilot.Config.llmCycleDelay + 1f);
            Assert.False(llm.IsActive);
            Assert.Equal(2, Ticks());
            TestWorld.NoErrors();

            // The mode is kept in autopilot.json across a restart on the same data folder.
            TestWorld.Start(dir);
            Assert.Equal(AgentAutopilot.Mode.Llm, TestWorld.Find<AgentAutopilot>().CurrentMode);
            TestWorld.RunUntil(() => TestWorld.Find<LlmAgentRunner>().IsActive, 3f, "the kept mode to start the LLM");
            TestWorld.NoErrors();
        }

        // ---- job 7: the agent tools ----------------------------------------------------------

        [Fact]
        public void EachToolWorksThroughTheLlmRunnerAndGetViewReachesTheModelAsAnImage()
        {
            using var server = StandInServer.StartNew(0, null);
            // The autopilot is off so nothing but the scripted calls moves the agent.
            TestWorld.Start(autopilotOff: true);
            PointAtServer(server, "test");
            var llm = TestWorld.Find<LlmAgentRunner>();
            var transcript = new System.Collections.Generic.List<string>();
            // Each log entry becomes "kind: text"; the checks below pick out the "result: " lines
            // and match them by position to the calls.
            llm.OnLog += e => transcript.Add(e.Kind + ": " + e.Text);
            llm.Config.provider = LlmAgentRunner.OpenAI;
            // Thirty steps leaves room for the 23 scripted calls.
            llm.Config.maxSteps = 30;
            llm.Config.tools = AgentTools.Create().Select(t => t.Name).ToList();
            // Each entry pairs a call with a fragment its result must contain. The second pick_up
            // exists so that throw has something in hand after drop, and stop reports an idle
            // agent because the wait before it has already finished.
            var calls = new (string call, string result)[]
            {
                ("list_agents {}", "\"id\":\"agent\",\"name\":\"Agent\",\"controllable\":true"),
                ("observe {}", "\"self\":{\"id\":\"agent\""),
                ("get_view {\"width\":320}", "View from Agent at"),
                ("describe {\"entity\":\"lamp-1\"}", "\"id\":\"lamp-1\",\"name\":\"Lamp 1\""),
                ("move_to {\"entity\":\"lamp-1\"}", "\"message\":\"reached Lamp 1\""),
                ("look_at {\"entity\":\"lamp-1\"}", "\"success\":true,\"message\":\"facing"),
                ("interact {\"entity\":\"lamp-1\"}", "it now offers \\\"Turn on\\\""),
                ("pick_up {\"entity\":\"crate\"}", "\"message\":\"picked up Crate\""),
                ("drop {}", "\"message\":\"put down Crate\""),
                ("pick_up {\"entity\":\"crate\"}", "\"message\":\"picked up Crate\""),
                ("throw {\"at\":\"lamp-1\"}", "\"message\":\"threw Crate at Lamp 1\""),
                ("jump {}", "\"message\":\"jumped and landed"),
                ("say {\"text\":\"all tools\"}", "Agent said: \"all tools\""),
                ("wait {\"seconds\":1}", "\"message\":\"waited 1 s\""),
                ("stop {}", "Agent was idle."),
                ("read_manifest {\"program\":\"street-hockey\"}", "\"id\":\"street-hockey\""),
                ("write_play_script {\"program\":\"street-hockey\",\"lua\":\"-- shoot\"}", "Saved (1 lines)."),
                ("read_play_script {\"program\":\"street-hockey\"}", "-- shoot"),
                ("game_observe {}", "The agent is not inside a game."),
                ("game_act {\"action\":\"start\"}", "The agent is not inside a game."),
                ("game_report {\"program\":\"no-such-game\"}", "No finished session for 'no-such-game' yet."),
                ("get_status {}", "\"last_action\":\"wait 1s: succeeded (waited 1 s)\""),
                ("done {\"reason\":\"tried every tool\"}", "Noted."),
            };
            llm.Config.goal = string.Join("\n", calls.Select(c => "call " + c.call));
            llm.Run();
            TestWorld.RunUntil(() => !llm.IsActive, 120f, "the run through every tool");

            Assert.Equal(LlmAgentRunner.RunState.Finished, llm.State);
            Assert.Equal("tried every tool", llm.DoneReason);
            var results = transcript.Where(l => l.StartsWith("result: ")).ToList();
            // Equal counts mean no call was skipped or repeated, so the index pairing in the loop
            // below is valid.
            Assert.Equal(calls.Length, results.Count);
            for (var i = 0; i < calls.Length; i++)
                Assert.True(results[i].Contains(calls[i].result), $"{calls[i].call} gave {results[i]}");
            // There are 23 calls but pick_up appears twice, which gives 22 distinct tool names.
            Assert.Equal(22, calls.Select(c => c.call.Split(' ')[0]).Distinct().Count());

            // The view is sent as a JPEG image, which the model acknowledges.
            llm.Config.provider = LlmAgentRunner.Anthropic;
            llm.Config.goal = "call get_view {}";
            llm.Run();
            TestWorld.RunUntil(() => !llm.IsActive, 30f, "the view run");
            Assert.Contains(transcript, l => l.StartsWith("ai: Done. Last result: View from Agent") && l.Contains("[image received ("));
            var view = TestWorld.Call("get_view");
            var image = view.Content.First(c => (string)c["type"] == "image");
            Assert.Equal("image/jpeg", (string)image["mimeType"]);
            var jpeg = Convert.FromBase64String((string)image["data"]);
            // A JPEG stream starts with the marker bytes FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            TestWorld.NoErrors();
        }

        [Fact]
        public void TheHandsAndFeetReachUseCarryThrowDropJumpWaitAndStop()
        {
            // The lamp starts lit, which is why its first prompt is "Turn off".
            TestWorld.Start(autopilotOff: true);
            var agent = TestWorld.Find<AgentActions>();
            WorldEntity.TryGet("lamp-1", out var lamp);
            WorldEntity.TryGet("crate", out var crate);
            var light = lamp.GetComponent<ToggleLight>();

            Assert.Equal("reached Lamp 1", Message(TestWorld.Call("move_to", new { entity = "lamp-1" })));
            Assert.True(agent.Interactor.InReach(lamp));
            Assert.Equal("Turn off", light.Prompt);
            // Two uses flip the lamp off and then back on, so it ends in the state it started in.
            Assert.Equal("used Lamp 1 (turn off); it now offers \"Turn on\"", Message(TestWorld.Call("interact", new { entity = "lamp-1" })));
            Assert.Equal("Turn on", light.Prompt);
            Assert.Equal("used Lamp 1 (turn on); it now offers \"Turn off\"", Message(TestWorld.Call("interact", new { entity = "lamp-1" })));

            Assert.Equal("picked up Crate", Message(TestWorld.Call("pick_up", new { entity = "crate" })));
            EngineLoop.RunFor(0.5f);
            Assert.InRange(crate.transform.position.y, 1f, 2.5f);   // held up in front
            // Throw with no target names only the object it threw.
            Assert.Equal("threw Crate", Message(TestWorld.Call("throw")));
            EngineLoop.RunFor(2f);
            Assert.Null(agent.Interactor.Carried);
            // More than 4 m from the body and at a height of 0.2 to 0.4 m means the crate flew and
            // then came to rest on the ground.
            Assert.True(Vector3.Distance(crate.transform.position, agent.transform.position) > 4f, "the crate flew off");
            Assert.InRange(crate.transform.position.y, 0.2f, 0.4f);   // and landed

            Assert.Equal("picked up Crate", Message(TestWorld.Call("pick_up", new { entity = "crate" })));
            Assert.Equal("put down Crate", Message(TestWorld.Call("drop")));
            EngineLoop.RunFor(1f);
            Assert.InRange(crate.transform.position.y, 0.2f, 0.4f);
            // Drop puts the crate down close enough that it can be picked up again without
            // walking.
            Assert.True(agent.Interactor.InReach(crate));

            var jump = TestWorld.Call("jump");
            Assert.StartsWith("jumped and landed at", Message(jump));
            Assert.True(agent.Motor.IsGrounded);

            var before = Time.time;
            Assert.Equal("waited 2 s", Message(TestWorld.Call("wait", new { seconds = 2 })));
            // The wait is measured in game time and may overrun by up to 0.2 s.
            Assert.InRange(Time.time - before, 2f, 2.2f);

            // Begin returns the pending call, so the walk can be watched while it is still in
            // progress and then cut short.
            var walk = TestWorld.Begin("move_to", new { entity = "great-hall" });
            EngineLoop.RunFor(1f);
            Assert.Equal("move_to great-hall", agent.CurrentAction);
            Assert.Equal("Stopped.", TestWorld.Call("stop").FirstText);
            Assert.True(walk.IsCompleted);
            var stopped = JObject.Parse(walk.Result.FirstText);
            Assert.False((bool)stopped["success"]);
            // The interrupted walk still completes, with success false and the reason in its
            // message.
            Assert.Equal("stopped on request", (string)stopped["message"]);
            var at = agent.transform.position;
            EngineLoop.RunFor(1f);
            Assert.True(Vector3.Distance(at, agent.transform.position) < 0.5f, "the body stops walking");
            TestWorld.NoErrors();
        }

        [Fact]
        public void ActionsThatCannotBeDoneSayWhy()
        {
            TestWorld.Start(autopilotOff: true);
            var agent = TestWorld.Find<AgentActions>();
            var start = agent.transform.position;

            var far = TestWorld.Call("move_to", new { x = 400, z = 0 });
            // A target with no path fails at once and the agent does not move.
            Assert.Equal("no path to (400.0, 0.0)", Message(far));
            Assert.True(Vector3.Distance(start, agent.transform.position) < 0.5f);

            Assert.Equal("could not pick up Stone Block: too heavy to lift", Message(TestWorld.Call("pick_up", new { entity = "stone-block" })));
            // The weight check comes before any walking, so the agent stays within 0.5 m of where
            // it started.
            Assert.True(Vector3.Distance(start, agent.transform.position) < 0.5f, "refused before walking over");
            Assert.Equal("picked up Crate", Message(TestWorld.Call("pick_up", new { entity = "crate" })));
            Assert.Equal("could not pick up Crate: already carrying Crate", Message(TestWorld.Call("pick_up", new { entity = "crate" })));
            Assert.Equal("Stone Block has nothing to use", Message(TestWorld.Call("interact", new { entity = "stone-block" })));
            Assert.Equal("Lamp 1 is not a loose object that can be picked up", Message(TestWorld.Call("pick_up", new { entity = "lamp-1" })));
            // Drop succeeds here because the crate was picked up just before; the throw after it
            // then has nothing to throw.
            Assert.True(TestWorld.Call("drop").IsError == false);
            Assert.Equal("not carrying anything to throw", Message(TestWorld.Call("throw")));
            // An unknown entity or agent gives plain text rather than JSON, so FirstText is read
            // directly instead of going through Message.
            Assert.StartsWith("No entity 'lamp-9'.", TestWorld.Call("interact", new { entity = "lamp-9" }).FirstText);
            Assert.StartsWith("No agent 'ghost'.", TestWorld.Call("observe", new { agent = "ghost" }).FirstText);

            // A new action replaces the one in progress, which ends with the reason.
            var walk = TestWorld.Begin("move_to", new { entity = "great-hall" });
            EngineLoop.RunFor(0.5f);
            Assert.StartsWith("waited", Message(TestWorld.Call("wait", new { seconds = 0.5 })));
            // The walk that was started with Begin ends with a message naming the action that
            // replaced it.
            Assert.Equal("replaced by wait 0.5s", Message(walk.Result));
            TestWorld.NoErrors();
        }

        [Fact]
        public void AGameTurnsBackOrLocksTheAgentUntilItEnds()
        {
            TestWorld.Start(autopilotOff: true);
            var agent = TestWorld.Find<AgentActions>();

            // No play program: the walk in is interrupted with the tutorial's teaching.
            var turnedBack = TestWorld.Call("move_to", new { entity = "pixel-baseball-derby-entrance" });
            Assert.False((bool)JObject.Parse(turnedBack.FirstText)["success"]);
            Assert.Contains("play program", Message(turnedBack));
            Assert.Null(ProgramHost.ActiveGame);

            // With one, the agent is locked while the game runs; the brains' actions fail with why.
            TestWorld.Call("write_play_script", new { program = "pixel-baseball-derby", lua = "on('enter', function() end)" });
            var entering = TestWorld.Begin("move_to", new { entity = "pixel-baseball-derby-entrance" });
            TestWorld.RunUntil(() => ProgramHost.ActiveGame != null, 30f, "the game to start");
            EngineLoop.RunFor(1f);
            // While the game runs, the current action carries the reason it is locked, and any
            // other action fails with that same reason.
            Assert.Equal("move_to pixel-baseball-derby-entrance (Agent is playing Pixel Baseball Derby)", agent.CurrentAction);
            Assert.Equal("Agent is playing Pixel Baseball Derby", Message(TestWorld.Call("interact", new { entity = "lamp-1" })));
            // The walk into the game stays pending for the whole session and only resolves when
            // the session ends.
            Assert.False(entering.IsCompleted);
            Assert.NotNull(JObject.Parse(TestWorld.Call("game_observe").FirstText)["game"]);
            Assert.Equal("ok", TestWorld.Call("game_act", new { action = "quit" }).FirstText);
            TestWorld.RunUntil(() => entering.IsCompleted, 10f, "the session to end");
            Assert.Equal("left Pixel Baseball Derby before anything was played", Message(entering.Result));
            Assert.Equal("idle", agent.CurrentAction);
            TestWorld.NoErrors();
        }

        [Fact]
        public void AToolThatDoesNotAnswerInTimeEndsAsAnError()
        {
            TestWorld.Start(autopilotOff: true);
            var agent = TestWorld.Find<AgentActions>();
            // The move_to handler is wrapped in a tool with a 1 s limit; the walk to the great
            // hall takes longer than that.
            var walk = AgentTools.Create().First(t => t.Name == "move_to");
            var bounded = new McpTool(walk.Name, walk.Description, walk.InputSchema, walk.Handler, timeoutSeconds: 1);
            var call = bounded.Handler(JObject.FromObject(new { entity = "great-hall" }));
            var clock = Stopwatch.StartNew();
            // Sleeping between frames lets real time pass as well as frames, and the 5 s bound
            // stops the test from hanging if the limit never triggers.
            while (!call.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(50);
                EngineLoop.Frame();
            }
            Assert.True(call.IsCompleted);
            Assert.True(call.Result.IsError);
            Assert.Equal("'move_to' did not finish within 1 s. It may still be running.", call.Result.FirstText);
            // The timed-out call ends as an error, but the walk itself keeps going.
            Assert.Equal("move_to great-hall", agent.CurrentAction);
            TestWorld.NoErrors();
        }

        // ---- job 13: creator takeover ----------------------------------------------------------

        [Fact]
        public void TGivesTheBodyToTheKeyboardAndMouseAndBack()
        {
            // The autopilot is left on so the test can see it pause at the takeover and resume at
            // the end.
            TestWorld.Start();
            var lua = TestWorld.Find<LuaAgentRunner>();
            var autopilot = TestWorld.Find<AgentAutopilot>();
            var agent = TestWorld.Find<AgentActions>();
            var body = agent.transform;
            var eyes = Camera.main.transform;
            WorldEntity.TryGet("crate", out var crate);
            WorldEntity.TryGet("lamp-1", out var lamp);
            EngineLoop.RunFor(1f);
            // A second body that can be taken over: one T press still takes one of them.
            new GameObject("Second agent").AddComponent<Platform.Observer.CreatorTakeover>();
            // The crate also offers a use that is refused: E still picks it up.
            crate.gameObject.AddComponent<LockedLid>();

            EngineInput.Press("t");
            EngineLoop.RunFor(3f);
            Assert.False(lua.IsActive);
            Assert.Equal("paused (creator control)", autopilot.Status);
            Assert.True(Vector3.Distance(eyes.position, agent.Motor.Head.position) < 0.3f, "the view is at the body's head");
            // While a person controls the body, tool calls are refused.
            Assert.Equal("a person is controlling this body right now", Message(TestWorld.Call("jump")));

            // Mouse look toward the crate and down at it, then walk up to it.
            var start = body.position;
            var yaw = body.eulerAngles.y;
            EngineInput.MouseMove(369, -300);
            EngineLoop.RunFor(0.1f);
            Assert.InRange(Mathf.DeltaAngle(yaw, body.eulerAngles.y), 36f, 38f);
            Assert.InRange(agent.Motor.Pitch, 29f, 31f);
            // Holding W for 0.55 s, followed by the 0.3 s that Hold adds, is expected to cover 2
            // to 3 m.
            Hold("w", 0.55f);
            Assert.InRange(Vector3.Distance(start, body.position), 2f, 3f);
            Assert.True(Vector3.Distance(eyes.position, agent.Motor.Head.position) < 0.3f, "the view follows the head");
            // The prompt still offers Pick up although LockedLid is also on the crate and refuses
            // every use.
            Assert.Contains(EngineScreen.Controls, c => c.Text == "[E] Pick up");

            EngineInput.Press("e");
            EngineLoop.RunFor(0.5f);
            Assert.Equal(crate.GetComponent<Grabbable>(), agent.Interactor.Carried);
            Assert.Contains(EngineScreen.Controls, c => c.Text == "[E] Drop    [Click] Throw");
            // The first E drops the crate and the second picks it up again, so the click below has
            // something to throw.
            EngineInput.Press("e");
            EngineLoop.RunFor(0.5f);
            Assert.Null(agent.Interactor.Carried);
            EngineInput.Press("e");
            EngineLoop.RunFor(0.2f);
            // Moving up by 300 units undoes the 30° downward pitch, so the crate is thrown level
            // and not into the ground.
            EngineInput.MouseMove(0, 300);
            EngineInput.MouseClick();
            EngineLoop.RunFor(1.5f);
            Assert.Null(agent.Interactor.Carried);
            Assert.True(Vector3.Distance(crate.transform.position, body.position) > 5f, "the click threw the crate");

            EngineInput.KeyDown("space");
            EngineLoop.RunFor(0.3f);
            Assert.True(body.position.y > 0.8f, "Space jumps");
            EngineInput.KeyUp("space");
            EngineLoop.RunFor(1f);
            Assert.True(agent.Motor.IsGrounded);

            var from = body.position;
            Hold("a", 0.5f);
            // A movement along -right means a step to the body's left.
            Assert.True(Vector3.Dot(body.position - from, -body.right) > 1.5f, "A steps left");
            from = body.position;
            Hold("shift+w", 0.5f);
            Assert.True(Vector3.Dot(body.position - from, body.forward) > 2.7f, "Shift runs");

            // Turned to the lamp and up to it: E switches it and the prompt flips.
            var toLamp = lamp.transform.position - body.position;
            // Turns the body to face the lamp: the yaw difference in degrees, times 10 mouse units
            // per degree.
            EngineInput.MouseMove(Mathf.DeltaAngle(body.eulerAngles.y, Mathf.Atan2(toLamp.x, toLamp.z) * Mathf.Rad2Deg) * 10f, 0f);
            EngineLoop.Frame();
            // Walks for the horizontal distance minus 2 m, divided by 4.5. For example, a lamp 11
            // m away gives a hold of 2 s, which leaves the body about 2 m short of it, within
            // reach.
            Hold("w", (new Vector3(toLamp.x, 0f, toLamp.z).magnitude - 2f) / 4.5f);
            Assert.Contains(EngineScreen.Controls, c => c.Text == "[E] Turn off");
            EngineInput.Press("e");
            EngineLoop.RunFor(0.2f);
            Assert.Equal("Turn on", lamp.GetComponent<ToggleLight>().Prompt);
            Assert.Contains(EngineScreen.Controls, c => c.Text == "[E] Turn on");

            // The second T hands the body back; after that, movement keys and the E prompts no
            // longer apply to it.
            EngineInput.Press("t");
            EngineLoop.RunFor(0.1f);
            from = body.position;
            Hold("w", 0.4f);
            Assert.True(Vector3.Distance(from, body.position) < 0.1f, "W no longer walks the body");
            Assert.DoesNotContain(EngineScreen.Controls, c => c.Text.StartsWith("[E]"));
            Assert.True(eyes.position.y > agent.Motor.Head.position.y + 0.5f, "the observer view rises behind the body");
            TestWorld.RunUntil(() => lua.IsActive, 2f, "the autopilot to resume");
            TestWorld.NoErrors();
        }

        /// <summary>A use that is always refused.</summary>
        class LockedLid : MonoBehaviour, IInteractable
        {
            public string Prompt => "Open";
            /// <summary>
            /// Returns false to every caller, so the crate also offers a use that is always
            /// refused.
            /// </summary>
            public bool CanInteract(Interactor interactor) => false;
            public void Interact(Interactor interactor) { }
        }

        // ---- job 14: speech --------------------------------------------------------------------

        [Fact]
        public void SayShowsTheWordsAboveTheHeadForTheirTimeAndObserveHearsThem()
        {
            TestWorld.Start(autopilotOff: true);
            var agent = TestWorld.Find<AgentActions>();
            const string words = "The lamps of Ashgrid are lit for the night.";   // 43 characters: 1.5 + 43 × 0.06 s
            // This first observe clears the events gathered so far, so the later observe reports
            // only the speech.
            TestWorld.Call("observe");
            var spokenAt = Time.time;
            TestWorld.Call("say", new { text = words });
            EngineLoop.Frame();

            var bubble = EngineScreen.Controls.Single(c => c.Kind == "box" && c.Text == words);
            // The expected position for the bubble is the screen point 1.8 m above the body's
            // feet.
            var head = Camera.main.WorldToScreenPoint(agent.transform.position + Vector3.up * 1.8f);
            Assert.InRange(bubble.Rect.center.x, head.x - 2f, head.x + 2f);
            // Screen points count y up from the bottom, while control rectangles count it down
            // from the top, so the head's y is flipped before the comparison.
            Assert.True(bubble.Rect.yMax < Screen.height - head.y, "the bubble is above the head");

            // The bubble must still show at 4 s and be gone by 4.15 s, which brackets its 4.08 s
            // lifetime.
            EngineLoop.RunUntil(() => Time.time >= spokenAt + 4f, 5f);
            Assert.Contains(EngineScreen.Controls, c => c.Kind == "box" && c.Text == words);
            EngineLoop.RunUntil(() => Time.time >= spokenAt + 4.15f, 5f);
            Assert.DoesNotContain(EngineScreen.Controls, c => c.Kind == "box" && c.Text == words);

            var heard = JObject.Parse(TestWorld.Call("observe").FirstText)["events_since_last_observe"].Values<string>();
            Assert.Contains(heard, e => e.EndsWith("Agent said: \"" + words + "\""));
            TestWorld.NoErrors();
        }

        // ---- helpers -----------------------------------------------------------------------------

        /// <summary>A fresh data folder whose autopilot.json holds these settings, then the world.</summary>
        static string StartWithAutopilotSettings(string json)
        {
            // A new folder name for each call keeps settings from one test out of another.
            var dir = Path.Combine(Path.GetTempPath(), "ashgrid-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "autopilot.json"), json);
            return TestWorld.Start(dir);
        }

        /// <summary>
        /// Counts every event whose text is exactly said: "tick" in the shared event log, so ticks
        /// from earlier runs in the same test add up.
        /// </summary>
        static int Ticks() => WorldEvents.Since(0, 256).Count(e => e.Text == "said: \"tick\"");

        /// <summary>
        /// Both providers get the server's address and the same key. These are process-wide
        /// variables and stay set for later code in the same process.
        /// </summary>
        static void PointAtServer(StandInServer server, string key)
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.BaseUrl);
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", server.BaseUrl);
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", key);
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", key);
        }

        /// <summary>
        /// The 0.3 s run after the key is released is part of every distance that the callers
        /// measure.
        /// </summary>
        static void Hold(string keys, float seconds)
        {
            EngineInput.KeyDown(keys);
            EngineLoop.RunFor(seconds);
            EngineInput.KeyUp(keys);
            EngineLoop.RunFor(0.3f);
        }

        /// <summary>
        /// Expects the first text of the result to be JSON with a message field; plain-text results
        /// are read through FirstText instead.
        /// </summary>
        static string Message(ToolResult result) => (string)JObject.Parse(result.FirstText)["message"];
    }
}
