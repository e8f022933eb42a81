/*
 * Plays the two arcade games end to end. Most tests write a Lua play program through the
 * write_play_script tool, have the agent walk through a game's door with move_to, and then read
 * back what the program printed and logged, the tool's JSON message, the saved report and the
 * program's memory file. Starting TestWorld again on the folder returned by Start checks what
 * outlives a restart. The tutorial test follows one step number through tutorial.json, observe's
 * tutorial field and the on-screen card, and the person test drives the derby with keys and reads
 * its HUD sprites. Output must be called before the move, as it only gathers lines printed after
 * it subscribes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Platform.Agents.Mcp;
using Platform.Agents.Scripting;
using Platform.Programs;
using UnityEngine;
using Xunit;

namespace Ashgrid.Tests
{
    /// <summary>
    /// The arcade games: played by the agent's play program through the door (jobs 8 and 12, and the
    /// games' rules behind them), the tutorial that teaches the first one (job 10), and the derby
    /// played by a person through the takeover (job 11).
    /// </summary>
    public class GameTests
    {
        const string Derby = PixelBaseballDerbyProgram.ProgramId;
        /// <summary>
        /// The door's entity id is the program id with -entrance added; move_to on it enters the
        /// game.
        /// </summary>
        const string DerbyDoor = Derby + "-entrance";
        const string Hockey = StreetHockeyProgram.ProgramId;

        /// <summary>
        /// Swings at the release, far too early, so every pitch is a strike and a derby is 10 quick
        /// outs. Counts its sessions in its memory; from the second one on it leaves at the windup.
        /// </summary>
        const string Strikeout = @"
local session = (recall('sessions') or 0) + 1
remember('sessions', session)
local windups, balls = 0, 0
on('enter', function() game.start{level = 1} end)
on('pitch_windup', function()
  windups = windups + 1
  if session > 1 then print('session', session) game.quit() end
end)
on('pitch_release', function(e) game.swing{at = e.time} end)
on('ball', function(b) balls = balls + 1 end)
on('result', function(e) log(e.outcome, e.miss_reason) end)
on('session_over', function(e)
  print('over', e.outs, e.home_runs, windups, balls > 100)
  game.quit()
end)
";

        // ---- job 8: a game played by the agent -------------------------------------------------

        [Fact]
        public void AnAgentPlaysAWholeDerbyWithItsPlayProgramAndTheReportAndMemoryOutliveARestart()
        {
            // Start returns the world's folder; saved files are read from it, and it is passed
            // back to Start to restart.
            var dir = TestWorld.Start(autopilotOff: true);
            // With no play program yet, the door turns the agent back with tutorial step 1, and no
            // game becomes active.
            var turnedBack = Json(TestWorld.Call("move_to", new { entity = DerbyDoor }));
            Assert.False((bool)turnedBack["success"]);
            Assert.StartsWith("Agent entered Pixel Baseball Derby but has no play program, so nothing happened. TUTORIAL step 1 of 4",
                (string)turnedBack["message"]);
            Assert.Null(ProgramHost.ActiveGame);

            TestWorld.Call("write_play_script", new { program = Derby, lua = Strikeout });
            // Subscribed before the move, so every line printed during the derby is caught.
            var output = Output();
            // Begin leaves the tool call running, so this test can act while the derby is being
            // played.
            var move = TestWorld.Begin("move_to", new { entity = DerbyDoor });
            TestWorld.RunUntil(() => ProgramHost.ActiveGame != null, 30f, "the agent to walk in");
            // A jump while playing is refused, and the message names the game.
            var jump = Json(TestWorld.Call("jump"));
            Assert.False((bool)jump["success"]);
            Assert.Equal("Agent is playing Pixel Baseball Derby", (string)jump["message"]);
            TestWorld.RunUntil(() => move.IsCompleted, 120f, "the derby to end");

            var played = Json(move.Result);
            Assert.True((bool)played["success"]);
            Assert.StartsWith("played Pixel Baseball Derby: level 1, home_runs 0, outs 10, longest_ft 0, best_score 0",
                (string)played["message"]);
            Assert.Equal("idle", (string)played["self"]["current_action"]);
            // print and log join their arguments with tabs; the result handler logs one strike per
            // pitch, each TooEarly because the swing is set for the release time.
            Assert.Equal(Enumerable.Repeat("strike\tTooEarly", 10), output.Where(l => l.StartsWith("strike")));
            // Ten outs, no home runs, ten windups and more than 100 ball events.
            Assert.Contains("over\t10\t0\t10\ttrue", output);
            // Exactly one report file for the derby in the reports folder, marked finished.
            var saved = Directory.GetFiles(Path.Combine(dir, "reports"), Derby + "_*.json");
            Assert.True((bool)JObject.Parse(File.ReadAllText(Assert.Single(saved)))["finished"]);

            // Same folder: the report and the program's memory are read back from disk.
            TestWorld.Start(dir, autopilotOff: true);
            var report = Json(TestWorld.Call("game_report", new { program = Derby }));
            Assert.True((bool)report["finished"]);
            Assert.Equal(10, (int)report["outs"]);
            // One pitch record for each out.
            Assert.Equal(10, report["pitches"].Count());
            output = Output();
            // The script's sessions counter now reads 2, so it quits at the first windup before
            // any pitch is played.
            var left = Json(TestWorld.Call("move_to", new { entity = DerbyDoor }));
            Assert.Contains("session\t2", output);
            Assert.Equal("left Pixel Baseball Derby before anything was played", (string)left["message"]);
            TestWorld.NoErrors();
        }

        [Fact]
        public void ASwingAtTheCrossingHitsAFarTooLateOneMissesAndTheDerbyRefusesWhatItsRulesForbid()
        {
            TestWorld.Start(autopilotOff: true);
            // The program provokes the derby's refusals, each logged as false and a reason. It
            // then swings on time at the first pitch whose crossing_x is at most 0.15, swings 0.2
            // s late at the second such pitch, and quits after that second result.
            TestWorld.Call("write_play_script", new { program = Derby, lua = @"
local checked, swings = false, 0
on('enter', function()
  log(game.start{level = 4})
  game.start{level = 1}
  log(game.bunt())
end)
on('pitch_windup', function()
  if checked then return end
  checked = true
  log(game.start{level = 1})
  log(game.swing{})
end)
on('pitch_release', function(e)
  if e.crossing_x > 0.15 then return end   -- it would come off the end of the bat: let it pass
  swings = swings + 1
  local late = swings == 2 and 0.2 or 0
  game.swing{at = e.time + e.crossing_in_s + late, angle = 6, power = 1}
  if swings == 1 then log(game.swing{at = e.time}) end
end)
on('result', function(e)
  if e.swung then log('result', e.made_contact, e.miss_reason, math.abs(e.timing_error_ms) < 20) end
  if swings == 2 then game.quit() end
end)
" });
            var output = Output();
            var played = Json(TestWorld.Call("move_to", new { entity = DerbyDoor }));

            // The refusals in order: level 4 on enter, the unknown bunt, a second start at the
            // first windup, a swing at that windup with no pitch in flight, and a second swing at
            // the release while the first is scheduled. Then come the on-time hit, with a timing
            // error under 20 ms, and the late miss.
            Assert.Equal(new[]
            {
                "false\tlevel must be 1, 2 or 3",
                "false\tunknown action 'bunt' (start, swing, take, quit)",
                "false\ta derby is already in progress",
                "false\tno pitch in flight (swing only between pitch_release and the result)",
                "false\ta swing is already scheduled or in progress",
                "result\ttrue\tnil\ttrue",
                "result\tfalse\tTooLate\tfalse",
            }, output.Where(l => l.StartsWith("false") || l.StartsWith("result")));
            // Quitting mid-derby still ends the session, with a report of what was played.
            Assert.StartsWith("played Pixel Baseball Derby: level 1, ", (string)played["message"]);
            // The report is unfinished after a quit, and holds two pitches other than takes: the
            // two that were swung at.
            var report = Json(TestWorld.Call("game_report", new { program = Derby }));
            Assert.False((bool)report["finished"]);
            Assert.Equal(2, report["pitches"].Count(p => (string)p["outcome"] != "take"));
            TestWorld.NoErrors();
        }

        [Fact]
        public void ASwingAtAPitchThatNeverReachesThePlateEndsAsAStrike()
        {
            TestWorld.Start(autopilotOff: true);
            TestWorld.Call("write_play_script", new { program = Derby, lua = @"
on('enter', function() game.start{level = 1} end)
on('pitch_release', function(e) game.swing{at = e.time + 0.3} end)
on('result', function(e) log('result', e.outcome) game.quit() end)
" });
            var output = Output();
            // Begin, so the pitch settings can be changed while the derby runs.
            var move = TestWorld.Begin("move_to", new { entity = DerbyDoor });
            TestWorld.RunUntil(() => ProgramHost.ActiveGame != null, 30f, "the agent to walk in");
            // A pitch settings asset whose path ends (at the mitt) before the contact plane.
            const System.Reflection.BindingFlags Field = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reads the running GameController's private _pitchSettings object and sets its
            // private _endPlaneZ to 2.
            var pitch = typeof(PixelBaseballDerby.Core.GameController).GetField("_pitchSettings", Field)
                .GetValue(TestWorld.Find<PixelBaseballDerby.Core.GameController>());
            pitch.GetType().GetField("_endPlaneZ", Field).SetValue(pitch, 2f);
            // The swing 0.3 s after the release finds no ball at the plate, and the pitch still
            // counts as a strike.
            TestWorld.RunUntil(() => move.IsCompleted, 30f, "the swing to be resolved");
            Assert.Contains("result\tstrike", output);
            TestWorld.NoErrors();
        }

        [Fact]
        public void APlaceholderIsNoProgramAndAFaultyHandlerIsCutOffWhileThePlayGoesOn()
        {
            var dir = TestWorld.Start(autopilotOff: true);
            // The library's placeholder counts as no program, so the door turns the agent back.
            TestWorld.Call("write_play_script", new { program = Derby, lua = PlayScriptLibrary.Placeholder });
            var turnedBack = Json(TestWorld.Call("move_to", new { entity = DerbyDoor }));
            Assert.False((bool)turnedBack["success"]);
            Assert.Contains("has no play program", (string)turnedBack["message"]);

            // forget_all clears the stale entry, so only kept, a nested table, reaches the memory
            // file; the windup handler loops forever, and the result handler quits and then raises
            // an error.
            TestWorld.Call("write_play_script", new { program = Derby, lua = @"
remember('stale', true)
forget_all()
remember('kept', {runs = {1, 2}})
on('enter', function() game.start{level = 1} end)
on('pitch_windup', function() while true do end end)
on('pitch_release', function(e) game.swing{at = e.time} end)
on('result', function(e) game.quit() error('boom') end)
" });
            var output = Output();
            var played = Json(TestWorld.Call("move_to", new { entity = DerbyDoor }));

            // One out: the first result's handler quits the derby despite its error, and the
            // endless windup handler did not stop the pitch.
            Assert.StartsWith("played Pixel Baseball Derby: level 1, home_runs 0, outs 1, ", (string)played["message"]);
            // The runner's own lines carry the ✖ mark and the handler's name.
            Assert.Contains("✖ on('pitch_windup') ran too long and was cut off", output);
            Assert.Contains(output, l => l.StartsWith("✖ on('result'):") && l.Contains("boom"));
            // The memory file, play_<program id>_memory.json in the world folder.
            var memory = JObject.Parse(File.ReadAllText(Path.Combine(dir, "play_" + Derby + "_memory.json")));
            Assert.Equal(new[] { "kept" }, memory.Properties().Select(p => p.Name));
            // The Lua array {1, 2} is stored as a JSON array.
            Assert.Equal(new[] { 1, 2 }, memory["kept"]["runs"].Values<int>());
            TestWorld.NoErrors();
        }

        // ---- job 10: the tutorial for the first game ---------------------------------------------

        [Fact]
        public void FromAFreshFolderTheTutorialTakesTheAgentThroughItsFourStepsToComplete()
        {
            var dir = TestWorld.Start(autopilotOff: true);
            // A frame first, so the card check reads what has been drawn.
            EngineLoop.Frame();
            // A fresh folder has no tutorial in observe and no card on screen.
            Assert.Null(TutorialField());
            Assert.Empty(Card());

            // Step 1 begins when the door turns the agent back.
            TestWorld.Call("move_to", new { entity = DerbyDoor });
            AtStep(dir, 1);
            Assert.Contains(EngineScreen.Controls, c => c.Text == "TUTORIAL · the agent was turned back at the door");
            // Reading the manifest moves it to step 2, writing a play program to step 3, and
            // entering with it to step 4.
            TestWorld.Call("read_manifest", new { program = Derby });
            AtStep(dir, 2);
            TestWorld.Call("write_play_script", new { program = Derby, lua = Strikeout });
            AtStep(dir, 3);
            var move = TestWorld.Begin("move_to", new { entity = DerbyDoor });
            // Waits until the game is active and no longer blocks the world UI, so the frame drawn
            // in AtStep can show step 4.
            TestWorld.RunUntil(() => ProgramHost.ActiveGame != null && !ProgramHost.BlocksWorldUI,
                30f, "the agent's derby to be on screen");
            AtStep(dir, 4);
            TestWorld.RunUntil(() => move.IsCompleted, 120f, "the derby to end");

            // Once the derby ends, the file holds 5, one past the last step, and both the field
            // and the card are gone.
            Assert.Equal(5, StepInFile(dir));
            Assert.Null(TutorialField());
            EngineLoop.Frame();
            Assert.Empty(Card());
            TestWorld.NoErrors();
        }

        /// <summary>
        /// Card titles in step order; row i + 1 carries title i.
        /// </summary>
        static readonly string[] Steps = { "Read the manifest", "Write a play program", "Re-enter the game", "Learn from the report" };

        /// <summary>The step is kept in tutorial.json, given in observe's tutorial field and ticked off on the card.</summary>
        static void AtStep(string dir, int step)
        {
            Assert.Equal(step, StepInFile(dir));
            Assert.StartsWith($"TUTORIAL step {step} of 4: ", TutorialField());
            // A frame, so the card shows the step just reached.
            EngineLoop.Frame();
            // Rows before the step get ✔, the step itself ▶, and later rows ○, each followed by
            // two spaces, the number and the title. At step 2 this gives "✔  1. Read the
            // manifest", "▶  2. Write a play program", then two ○ rows.
            var expected = Steps.Select((title, i) => (i + 1 < step ? "✔" : i + 1 == step ? "▶" : "○") + "  " + (i + 1) + ". " + title);
            Assert.Equal(expected, Card());
        }

        /// <summary>
        /// The step number stored in tutorial.json in the world folder.
        /// </summary>
        static int StepInFile(string dir) => (int)JObject.Parse(File.ReadAllText(Path.Combine(dir, "tutorial.json")))["step"];

        /// <summary>
        /// The tutorial field of observe's JSON, which is null when no tutorial runs.
        /// </summary>
        static string TutorialField() => (string)Json(TestWorld.Call("observe"))["tutorial"];

        /// <summary>The overlay card's checklist rows, as the last frame drew them.</summary>
        static IEnumerable<string> Card() => EngineScreen.Controls
            .Where(c => c.Kind == "label" && c.Text.Length > 3 && "✔▶○".Contains(c.Text[0]) && c.Text.Substring(1, 2) == "  ")
            .Select(c => c.Text).ToList();

        // ---- job 12: Street Hockey Shootout --------------------------------------------------------

        [Fact]
        public void TheAgentsPlayProgramTakesTenShotsToSessionOver()
        {
            TestWorld.Start(autopilotOff: true);
            // The program provokes three refusals, then answers each shot_ready on the side away
            // from the goalie's lean: x = -0.76 when the lean is positive, 0.76 otherwise. At
            // session over it prints shots, results and goals.
            TestWorld.Call("write_play_script", new { program = Hockey, lua = @"
local results = 0
on('enter', function()
  log(game.shoot{})
  log(game.start{level = 4})
  game.start{level = 1}
  log(game.start{level = 1})
end)
on('shot_ready', function(e) game.shoot{x = (e.goalie_lean or 0) > 0 and -0.76 or 0.76, y = 1.02, power = 0.9} end)
on('result', function(e) results = results + 1 end)
on('session_over', function(e)
  print('over', e.shots, results, e.goals)
  game.quit()
end)
" });
            var output = Output();
            var played = Json(TestWorld.Call("move_to", new { entity = Hockey + "-entrance" }));

            // The refusals in order: a shot before shot_ready, level 4, and a second start.
            Assert.Equal(new[]
            {
                "false\tnot ready to shoot (wait for shot_ready)",
                "false\tlevel must be 1, 2 or 3",
                "false\ta shootout is already in progress",
            }, output.Where(l => l.StartsWith("false")));
            // Exactly one over line, with 10 shots and 10 results; its fourth field, the goals,
            // must match the played message. For example, "over\t10\t10\t4" splits into over, 10,
            // 10 and 4.
            var over = Assert.Single(output, l => l.StartsWith("over\t10\t10\t")).Split('\t');
            Assert.StartsWith($"played Street Hockey Shootout: level 1, goals {over[3]}, shots_taken 10, ", (string)played["message"]);
            var report = Json(TestWorld.Call("game_report", new { program = Hockey }));
            Assert.True((bool)report["finished"]);
            // The finished report holds one record for each of the ten shots.
            Assert.Equal(10, report["shots"].Count());
            TestWorld.NoErrors();
        }

        // ---- job 11: Pixel Baseball Derby played by a person ---------------------------------------

        [Fact]
        public void APersonTakesTheBodyIntoTheDerbyPlaysItWithTheKeysAndTheBestScoreSurvivesARestart()
        {
            var dir = TestWorld.Start(autopilotOff: true);
            WalkIntoTheDerby();
            // A fresh folder shows a best of zero.
            Assert.Contains("BEST 0 HOME RUNS", HudLines());

            var results = new List<JObject>();
            JObject ball = null, before = null;
            var game = ProgramHost.ActiveGame;
            game.Emitted += e =>
            {
                // Keeps the two latest ball events, so before and ball give the distance the ball
                // moved in one update.
                if (e.Name == "ball") (before, ball) = (ball, e.Data);
                if (e.Name == "result") results.Add(e.Data);
            };
            // Reads the game's current state from Observe.
            string State() => (string)game.Observe()["state"];
            // Space starts the derby, and the HUD shows zero counts.
            EngineInput.Press("space");
            EngineLoop.RunFor(0.1f);
            Assert.Contains("HOME RUNS 0   OUTS 0/10", HudLines());

            // Up held, Space as the ball reaches the plate, until one goes out of the park.
            while (results.All(r => (string)r["outcome"] != "home_run"))
            {
                // At most nine swings; reaching nine means the timing never produced a home run.
                Assert.True(results.Count < 9, "no home run in nine well-timed swings");
                TestWorld.RunUntil(() => State() == "pitch", 20f, "the pitch");
                // Cleared, so the condition needs two fresh ball events from this pitch.
                ball = before = null;
                EngineInput.KeyDown("up");
                // Swings when the ball is nearer the plate than 0.75 of its last step. For
                // example, after moving from 3.0 to 2.0 m it must be under 0.75 m, so its next
                // step would carry it past the plate.
                TestWorld.RunUntil(() => ball != null && before != null
                    && (float)ball["z_to_plate"] < ((float)before["z_to_plate"] - (float)ball["z_to_plate"]) * 0.75f, 3f, "the ball at the plate");
                EngineInput.Press("space");
                TestWorld.RunUntil(() => State() == "result", 20f, "the result");
                // Up is released only after the result, and a frame lets the HUD draw the new
                // counts, which are separated by three spaces.
                EngineInput.KeyUp("up");
                EngineLoop.Frame();
                Assert.Contains("HOME RUNS " + (int)results.Last()["home_runs"] + "   OUTS " + (int)results.Last()["outs"] + "/10", HudLines());
            }
            // Holding Up gave every swing in this loop an attack angle offset of +8 degrees.
            Assert.All(results, r => Assert.Equal(8f, (float)r["attack_angle_offset_deg"]));
            var homeRuns = (int)results.Last()["home_runs"];

            // S held, Space at the release: far too early, a strike each, until the derby is over.
            var early = results.Count;
            while (State() != "gameover")
            {
                TestWorld.RunUntil(() => State() == "pitch" || State() == "gameover", 20f, "the pitch");
                if (State() == "gameover") break;
                // S is held and Space pressed as soon as the pitch state begins, far too early.
                EngineInput.KeyDown("s");
                EngineInput.Press("space");
                TestWorld.RunUntil(() => State() == "result", 5f, "the strike");
                EngineInput.KeyUp("s");
                EngineLoop.Frame();
                Assert.Contains("STRIKE", HudLines());
                Assert.Contains(HudLines(), l => l.StartsWith("TOO EARLY "));
            }
            Assert.All(results.Skip(early), r => Assert.Equal(-8f, (float)r["attack_angle_offset_deg"]));
            Assert.Contains("DERBY OVER", HudLines());
            // The final line starts with the home-run count reached above.
            Assert.Contains(HudLines(), l => l.StartsWith(homeRuns + " HOME RUNS"));

            EngineInput.Press("escape");
            TestWorld.RunUntil(() => !ProgramHost.IsBusy, 3f, "the way back to the world");
            // Back in the world, the cursor is locked again.
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Same folder: the best score is read back after the restart.
            TestWorld.Start(dir, autopilotOff: true);
            WalkIntoTheDerby();
            Assert.Contains($"BEST {homeRuns} HOME RUNS", HudLines());
            TestWorld.NoErrors();
        }

        /// <summary>T takes the body; turned towards the derby's door, Shift and W run it in.</summary>
        static void WalkIntoTheDerby()
        {
            EngineLoop.RunFor(0.2f);
            // T takes the body.
            EngineInput.Press("t");
            EngineLoop.RunFor(0.1f);
            // 327 pixels at 0.1° each turn it 32.7°, about the door's 33°.
            EngineInput.MouseMove(327f, 0f);   // 0.1° a pixel: the door is 33° right of north
            EngineLoop.Frame();
            // Shift and W are held until the active player is the person, which means the body
            // went through the door.
            EngineInput.KeyDown("shift+w");
            TestWorld.RunUntil(() => ProgramHost.ActivePlayer == ProgramPlayer.Human, 15f, "the person to walk in");
            EngineInput.KeyUp("shift+w");
            // A further 0.6 s for the derby to come up before its HUD is read.
            EngineLoop.RunFor(0.6f);
        }

        /// <summary>The derby HUD's lit lines: each is a sprite whose texture is named after its text.</summary>
        static List<string> HudLines() => TestWorld.Find<PixelBaseballDerby.UI.Hud>()
            .GetComponentsInChildren<SpriteRenderer>(true)
            .Where(r => r.enabled && r.sprite != null)
            .Select(r => r.sprite.texture.name).ToList();

        // ---- helpers -------------------------------------------------------------------------------

        static JObject Json(ToolResult result) => JObject.Parse(result.FirstText);

        /// <summary>What the play program prints and logs from now on, with its runner's own lines.</summary>
        static List<string> Output()
        {
            var lines = new List<string>();
            // Both ordinary and error lines are kept, as isError is ignored; the handler is not
            // removed here, so the list keeps filling with later lines.
            PlayScriptRunner.Instance.OnOutput += (line, isError) => lines.Add(line);
            return lines;
        }
    }
}
