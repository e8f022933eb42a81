/*
 * Drives the Lua agent runner in two ways: through the Script tab's on-screen controls (Press,
 * Click and Drawn from Person), and by calling Run directly. It then checks the world, the spoken
 * lines and the collected Output lines. Start must come first in every test, since it builds the
 * world and hooks the runner's output into the list. RunToEnd runs a script as the Run button does
 * and steps the world until it is no longer active. The API tests fix each function's return
 * shape: actions give ok and a message, and lookups give nil and a reason for unknown ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelServer;
using Platform.Agents;
using Platform.Agents.Scripting;
using Platform.Interaction;
using Platform.World;
using UnityEngine;
using Xunit;
using static Ashgrid.Tests.Person;

namespace Ashgrid.Tests
{
    /// <summary>
    /// The Script tab and the Lua agent API: scripts run as the window runs them (its buttons, or
    /// LuaAgentRunner.Run as its Run calls it), what they did read back from the world and the Output.
    /// </summary>
    // Keys other tests leave behind would point ask() at a server that is gone.
    public class LuaTests : WithoutModelKeys
    {
        /// <summary>
        /// Every Output line in order, errors included. The isError flag is dropped, so a failure
        /// shows only by its text, e.g. the "✖" prefix.
        /// </summary>
        readonly List<string> output = new List<string>();
        LuaAgentRunner lua;

        /// <summary>A fresh world with the autopilot off, its Lua runner's Output collected.</summary>
        string Start(string dir = null)
        {
            // With no folder the world starts with the autopilot off. Passing a folder reopens it
            // with autopilotOff false. The folder is returned so a later Start can reuse it.
            dir = TestWorld.Start(dir, autopilotOff: dir == null);
            lua = TestWorld.Find<LuaAgentRunner>();
            lua.OnOutput += (line, isError) => output.Add(line);
            return dir;
        }

        /// <summary>Runs a script as the Script tab's Run does and waits for it to end.</summary>
        void RunToEnd(string code, float maxSeconds = 120f)
        {
            lua.Run(code);
            TestWorld.RunUntil(() => !lua.IsActive, maxSeconds, "the script to end");
        }

        /// <summary>
        /// All Output joined by newlines, for substring checks and as a failing assert's message.
        /// </summary>
        string Output => string.Join("\n", output);

        /// <summary>
        /// First throws if no example has exactly this name.
        /// </summary>
        static string Example(string name) => AgentScriptLibrary.Examples.First(e => e.Name == name).Code;

        /// <summary>
        /// A lamp's current ToggleLight prompt: "Turn off" before it is used and "Turn on" after
        /// one interact, as the tests expect.
        /// </summary>
        static string Prompt(string lamp)
        {
            WorldEntity.TryGet(lamp, out var e);
            return e.GetComponent<ToggleLight>().Prompt;
        }

        // ---- the Script tab ----

        [Fact]
        public void TheTurnOffALampExampleRunsFromTheScriptTabAndTheScriptIsThereAfterARestart()
        {
            var dir = Start();
            // The backquote key opens the window whose Examples, Run and Help buttons the clicks
            // below press.
            Press("backquote");
            Click("Examples");
            Click("Turn off a lamp");
            Click("Run");
            // Waits for Finished specifically, so a failed or stopped script times out here
            // instead of passing.
            TestWorld.RunUntil(() => lua.State == LuaAgentRunner.RunState.Finished, 60f, "the lamp script to finish");
            // Only lamp-1 was turned off; lamp-2 still offers "Turn off".
            Assert.Equal("Turn on", Prompt("lamp-1"));
            Assert.Equal("Turn off", Prompt("lamp-2"));
            Assert.True(TestWorld.Said("I'll get Lamp 1.") && TestWorld.Said("Lights out!"));
            // One frame, so the window is drawn with the latest Output before Drawn looks for it.
            EngineLoop.Frame();
            Assert.True(Drawn("interact:\ttrue\tused Lamp 1 (turn off)") && Drawn("✔ Done: turned off a lamp"), EngineScreen.Describe());

            Click("Help");
            Assert.True(Drawn("ACTIONS (wait until done, return ok, message)"));
            // Running from the tab saved the editor text as agent_script.lua in the world folder.
            Assert.Equal(AgentScriptLibrary.TurnOffLamp, File.ReadAllText(Path.Combine(dir, "agent_script.lua")));

            // A second start on the same folder: the editor holds the saved script.
            Start(dir);
            Press("backquote");
            // On the second start, the editor control named "code" holds the saved script.
            Assert.Equal(AgentScriptLibrary.TurnOffLamp, EngineScreen.Controls.First(c => c.Name == "code").Text);
            TestWorld.NoErrors();
        }

        [Fact]
        public void HybridExploreAsksTheModelAndWalksUntilStopStopsItWhereItStands()
        {
            using var server = StandInServer.StartNew(0, _ => { });
            // ask() in the example needs a key. Both base URLs point here whichever provider is
            // picked.
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.BaseUrl);
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", server.BaseUrl);
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test");
            Start();
            Press("backquote");
            Click("Examples");
            Click("Hybrid explore");
            Click("Run");
            // The server's reply starts "You asked: " and then the prompt, and the agent says that
            // reply aloud.
            TestWorld.RunUntil(() => WorldEvents.Since(0, 256).Any(e => e.Text.StartsWith("said: \"You asked: You just arrived at ")),
                60f, "the agent to arrive and say the model's line");
            // The request must carry the example's planning prompt, which shows the spoken line
            // came from the model call.
            Assert.Contains(server.Exchanges, x => x.RequestBody.Contains("Pick ONE place to visit next"));
            // Waits until the next walk has begun, so Stop lands in the middle of a move.
            TestWorld.RunUntil(() => lua.CurrentAction == "move_to", 30f, "the next walk");

            var agent = TestWorld.Find<AgentActions>();
            // Stop must end the script and switch the autopilot to Off.
            Click("Stop");
            Assert.Equal(LuaAgentRunner.RunState.Stopped, lua.State);
            Assert.Equal(AgentAutopilot.Mode.Off, TestWorld.Find<AgentAutopilot>().CurrentMode);
            var at = agent.transform.position;
            // Two seconds later the agent must be idle and within half a metre of where it stood,
            // so the walk was cancelled and not finished.
            EngineLoop.RunFor(2f);
            Assert.Equal("idle", agent.CurrentAction);
            Assert.True(Vector3.Distance(at, agent.transform.position) < 0.5f);
            Assert.True(Drawn("■ Stopped"));
            TestWorld.NoErrors();
        }

        /// <summary>A derby play program that swings at the release: every pitch is missed, so a derby is short.</summary>
        const string MissingDerby =
            "on('enter', function() game.start{level = 1} end)\n" +
            "on('pitch_release', function(e) game.swing{at = e.time} end)\n" +
            "on('session_over', function() game.quit() end)\n";

        [Fact]
        public void PlayTheDerbyOncePlaysWithTheSavedPlayProgramPrintsTheReportAndRests()
        {
            Start();
            // Saved under the derby's id, MissingDerby is the play program the example uses, so
            // every pitch is missed. The session ends with 0 home runs and 10 outs.
            PlayScriptRunner.SaveScript("pixel-baseball-derby", MissingDerby);
            Press("backquote");
            Click("Examples");
            Click("Play the derby once");
            Click("Run");
            TestWorld.RunUntil(() => lua.State == LuaAgentRunner.RunState.Finished, 150f, "the derby script to finish");
            Assert.Contains("played Pixel Baseball Derby: level 1, home_runs 0, outs 10", Output);
            // The report is also printed as one tab-separated line of label and value pairs.
            Assert.Contains("level\t1\thome runs\t0\touts\t10\tlongest\t0", output);
            Assert.Contains(output, l => l.StartsWith("10\t"));
            Assert.True(TestWorld.Said("I hit 0 home runs."));
            // The done banner is the last Output line; nothing prints after done.
            Assert.Equal("✔ Done: played one derby", output.Last());
            Assert.StartsWith("finished: played one derby", TestWorld.Find<AgentAutopilot>().Status);
            TestWorld.NoErrors();
        }

        [Fact]
        public void TourTheGamesPlaysBothGamesInTurnAndSaysHowEachWent()
        {
            Start();
            PlayScriptRunner.SaveScript("pixel-baseball-derby", MissingDerby);
            // HockeyLevel1 scores a number of goals that the test does not fix, so the count is
            // read back from the output.
            PlayScriptRunner.SaveScript("street-hockey", PlayScriptLibrary.HockeyLevel1);
            RunToEnd(Example("Tour the games"), 200f);
            var played = output.Where(l => l.StartsWith("played ")).ToList();
            Assert.Equal(2, played.Count);
            Assert.StartsWith("played Pixel Baseball Derby: level 1, home_runs 0, outs 10", played[0]);
            Assert.StartsWith("played Street Hockey Shootout: level 1, goals ", played[1]);
            // Takes the text between "goals " and the next comma, e.g. "goals 3, ..." gives "3",
            // so the spoken line can be matched whatever the count.
            var goals = played[1].Split("goals ")[1].Split(',')[0];
            Assert.True(TestWorld.Said("Off to street-hockey.") && TestWorld.Said("I hit 0 home runs.") && TestWorld.Said($"I scored {goals} goals."));
            Assert.Equal("finished my tour", lua.DoneReason);
            TestWorld.NoErrors();
        }

        // ---- the Lua API ----

        [Fact]
        public void TheActionsReturnOkAndAMessageAndAFailureReturnsFalseAndWhy()
        {
            Start();
            // Each action prints its name, ok and message, tab-separated. jump's landing spot
            // varies, so only the message's prefix is checked. done ends the script at once, so
            // "never" is not printed.
            RunToEnd(@"
local function show(name, ok, msg) print(name, ok, msg) end
show('move_to xz', move_to(2, 3))
show('pick_up', pick_up('crate'))
local s = status()
print('carrying', s.carrying, s.last_action)
show('throw', throw('lamp-2'))
show('run_to', run_to('lamp-1'))
show('look_at', look_at('clock-pyramid'))
show('interact', interact('lamp-1'))
local ok, msg = jump()
print('jump', ok, msg:match('^jumped and landed at') ~= nil)
local t = time()
show('wait', wait(0.5))
print('waited', time() - t >= 0.5)
show('drop', drop())
show('pick_up heavy', pick_up('stone-block'))
show('move_to nope', move_to('nope'))
show('throw nope', throw('nope'))
done('all tried')
print('never')
");
            // The exact Output, in order, starting with the run banner. Failures, such as drop
            // with empty hands or a block too heavy to lift, return false and a reason instead of
            // raising. Unknown ids point to observe.
            Assert.Equal(new[]
            {
                "▶ Running on 'agent'",
                "move_to xz\ttrue\tarrived at (2.0, 3.0)",
                "pick_up\ttrue\tpicked up Crate",
                "carrying\tcrate\tpick_up crate: succeeded (picked up Crate)",
                "throw\ttrue\tthrew Crate at Lamp 2",
                "run_to\ttrue\treached Lamp 1",
                "look_at\ttrue\tfacing (0.0, 3.5, 36.0)",
                "interact\ttrue\tused Lamp 1 (turn off); it now offers \"Turn on\"",
                "jump\ttrue\ttrue",
                "wait\ttrue\twaited 0.5 s",
                "waited\ttrue",
                "drop\tfalse\tnot carrying anything",
                "pick_up heavy\tfalse\tcould not pick up Stone Block: too heavy to lift",
                "move_to nope\tfalse\tNo entity 'nope'. Use observe to see valid ids.",
                "throw nope\tfalse\tNo entity 'nope'. Use observe to see valid ids.",
                "✔ Done: all tried",
            }, output);
            // The script's interact toggled lamp-1, while the throw at lamp-2 is not checked here.
            Assert.Equal("Turn on", Prompt("lamp-1"));
            TestWorld.NoErrors();
        }

        [Fact]
        public void TheSensesAndInstantCallsAnswerAsTheHelpSaysAndUnknownsGiveNilAndAMessage()
        {
            Start();
            // Each assert names the call it checks, so a failure message in Output points to it.
            // next_frame advances one 1/60 s frame. ask returns nil and a reason because
            // WithoutModelKeys leaves no key.
            RunToEnd(@"
local o = observe()
assert(o.self.id == 'agent' and #o.perceived > 0 and o.events_since_last_observe, 'observe')
local n = nearest('light')
assert(n.id == 'lamp-1' and n.name == 'Lamp 1' and n.distance > 5 and n.tags[1] == 'light', 'nearest by tag')
assert(nearest('LAMP 3').id == 'lamp-3' and nearest('market-st').id:find('market%-stall') and nearest('zzz') == nil, 'nearest by name, id')
local all = entities('')
assert(#all > 20 and #entities('light') == 4 and #entities('zzz') == 0, 'entities')
for i = 2, #all do assert(all[i].distance >= all[i - 1].distance, 'nearest first') end
for _, e in ipairs(all) do assert(e.id ~= 'agent', 'not itself') end
assert(describe('crate').id == 'crate', 'describe')
local d, err = describe('nope')
assert(d == nil and err:find('No entity'), 'describe nope')
assert(prompt('lamp-1') == 'Turn off' and prompt('crate') == nil and prompt('nope') == nil, 'prompt')
assert(math.abs(distance('lamp-1') - n.distance) < 0.1 and distance('nope') == nil, 'distance')
local p = position()
assert(math.abs(p.x) < 0.5 and math.abs(p.z) < 0.5 and p.y ~= nil, 'position')
assert(status().current_action == 'idle', 'status')
local t = time()
next_frame()
assert(math.abs(time() - t - 1 / 60) < 0.001, 'next_frame')
assert(in_game() == false, 'in_game')
assert(manifest('pixel-baseball-derby').id == 'pixel-baseball-derby', 'manifest')
local m, merr = manifest('nope')
assert(m == nil and merr:find('No playable program'), 'manifest nope')
local r, rerr = game_report('nope')
assert(r == nil and rerr:find('No finished session'), 'game_report none')
assert(play_script('street-hockey', '-- mine\n'):find('Saved'), 'play_script write')
assert(play_script('street-hockey') == '-- mine\n', 'play_script read')
local a, aerr = ask('Which lamp?')
assert(a == nil and aerr:find('API key'), 'ask without a key: ' .. tostring(aerr))
say('Checked.')
print('all', 'good', 3)
");
            // Output serves as the message, so a failed Lua assert shows its name.
            Assert.True(lua.State == LuaAgentRunner.RunState.Finished, Output);
            Assert.Contains("all\tgood\t3", output);
            Assert.True(TestWorld.Said("Checked."));
            // play_script with text writes the program that PlayScriptRunner loads back, and
            // without text it returns that program.
            Assert.Equal("-- mine\n", PlayScriptRunner.LoadScript("street-hockey"));
            TestWorld.NoErrors();
        }

        [Fact]
        public void AnErrorStopsTheScriptWithItsMessageInOutputAndABusyLoopDoesNotHoldTheFrame()
        {
            Start();
            RunToEnd("say('before')\nlocal t = nil\nprint(t.x)\nsay('after')");
            Assert.Equal(LuaAgentRunner.RunState.Failed, lua.State);
            // The error text gives "(3," as the Lua error's position, line first.
            Assert.Matches(@"^✖ script:\(3,.*attempt to index a nil value", output.Last());
            Assert.True(TestWorld.Said("before"));
            Assert.False(TestWorld.Said("after"));

            lua.Run("this is not lua");
            Assert.Equal(LuaAgentRunner.RunState.Failed, lua.State);
            Assert.StartsWith("✖ script:(1,", output.Last());

            // A loop that never calls an action: after half a second of frames the runner still
            // reports Running. RunFor still returns, which shows the loop did not hold the frame.
            lua.Run("while true do end");
            EngineLoop.RunFor(0.5f);
            Assert.Equal(LuaAgentRunner.RunState.Running, lua.State);
            // Stop ends even this loop and prints "■ Stopped" as the last line.
            lua.Stop();
            Assert.Equal(LuaAgentRunner.RunState.Stopped, lua.State);
            Assert.Equal("■ Stopped", output.Last());
            TestWorld.NoErrors();
        }
    }
}
