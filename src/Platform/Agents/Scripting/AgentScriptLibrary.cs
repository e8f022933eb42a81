/*
 * Keeps one player-editable Lua script in a single file under Unity's persistent data folder, and
 * supplies built-in starter scripts. Load reads that file whole and falls back to the Explore
 * starter when the file is absent or cannot be read. Save overwrites the file with whatever text
 * it is given. Neither method throws on file errors: both log a warning and carry on, so a caller
 * learns of a failure only from the log. Examples pairs a short title with each starter's source,
 * and the text Load falls back to is the same as the first entry.
 */
using System;
using System.IO;
using UnityEngine;

namespace Platform.Agents.Scripting
{
    /// <summary>The scripted agent's brain lives in a Lua file that the player owns and edits.</summary>
    public static class AgentScriptLibrary
    {
        /// <summary>
        /// Computed on each access rather than cached. Path.Combine joins the per-platform writable
        /// folder with a fixed file name, so Load and Save always address the same file.
        /// </summary>
        public static string ScriptPath =>
            Path.Combine(Application.persistentDataPath, "agent_script.lua");

        /// <summary>
        /// Returns the saved script text, or the Explore starter when nothing usable is on disk. An
        /// existing but empty file yields an empty string, not the starter, because only a missing
        /// file or a read error reaches the fallback.
        /// </summary>
        public static string Load()
        {
            // Exists and ReadAllText both sit inside the try, so an IO or permission error from
            // either becomes a warning instead of reaching the caller.
            try
            {
                // The file can disappear between this check and the read. In that case ReadAllText
                // throws, and the catch below handles it like any other read failure.
                if (File.Exists(ScriptPath))
                    return File.ReadAllText(ScriptPath);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace. Execution then falls
                // through to the starter return.
                Debug.LogWarning($"[AgentScripts] Could not read {ScriptPath}: {e.Message}");
            }
            // Reached both when no file exists and after a caught read error, so the caller gets
            // the Explore text in either case.
            return Explore;
        }

        /// <summary>
        /// Replaces the whole file with code; nothing is appended or merged. Saving null writes an
        /// empty file, which a later Load returns as an empty string rather than the starter.
        /// </summary>
        public static void Save(string code)
        {
            try
            {
                // The ?? turns null into an empty string so WriteAllText always receives text.
                // WriteAllText creates the file if it is absent and overwrites it otherwise.
                File.WriteAllText(ScriptPath, code ?? "");
            }
            catch (Exception e)
            {
                // Save returns normally whether or not the write succeeded, so callers get no
                // signal of failure beyond this warning.
                Debug.LogWarning($"[AgentScripts] Could not save {ScriptPath}: {e.Message}");
            }
        }

        /// <summary>
        /// Each entry refers to a const declared further down. Consts are compile-time values, so
        /// this initializer sees their full text even though those fields come later in the class.
        /// Explore is first here and is also what Load returns when no script is saved.
        /// </summary>
        public static readonly (string Name, string Code)[] Examples =
        {
            ("Explore", Explore),
            ("Hybrid explore", HybridExplore),
            ("Turn off a lamp", TurnOffLamp),
            ("Play the derby once", PlayDerbyOnce),
            ("Tour the games", TourGames),
        };

        // --- starter scripts ---

        /// Explore the world and SAY what is there: landmarks and structures.
        public const string Explore =
@"-- Explore (pure Lua). Runs forever: the autopilot restarts it if it ever stops.
-- Visits the nearest place it hasn't seen recently, uses anything usable there
-- (lamps), says what it found, and moves on.

local REVISIT_AFTER = 600   -- seconds before a place counts as new again
local MAX_DISTANCE = 160    -- metres: ignore places too far away
local seen = {}             -- id -> time we were last there

local function places()
  local list = {}
  for _, tag in ipairs({""landmark"", ""structure"", ""light"", ""building""}) do
    for _, e in ipairs(entities(tag)) do list[#list + 1] = e end
  end
  return list
end

local function next_place()
  local best = nil
  for _, e in ipairs(places()) do
    local last = seen[e.id]
    local fresh = last == nil or time() - last > REVISIT_AFTER
    if fresh and e.distance < MAX_DISTANCE and (best == nil or e.distance < best.distance) then
      best = e
    end
  end
  return best
end

say(""Starting my rounds."")
while true do
  local place = next_place()
  if place == nil then
    seen = {}
    say(""I've seen everything nearby. Starting over."")
    wait(10)
  else
    seen[place.id] = time()
    local ok, msg = move_to(place.id)
    if ok then
      look_at(place.id)
      if prompt(place.id) ~= nil then interact(place.id) end   -- e.g. switch a lamp
      say(place.name .. ""."")
      wait(3)
    else
      print(""couldn't reach "" .. place.name .. "": "" .. msg)
      wait(1)
    end
  end
end
";

        /// Lua walks; the LLM adds judgment. Needs an API key in the Agent tab.
        public const string HybridExplore =
@"-- Hybrid explore: Lua does the walking, the LLM adds judgment (needs an API key,
-- set in the Agent tab; uses that tab's provider, model and instructions).
-- ask(question) returns the model's text answer, or nil plus an error.

local seen = {}

while true do
  -- Lua gathers the options...
  local options, names = {}, {}
  for _, tag in ipairs({""landmark"", ""structure"", ""light"", ""building""}) do
    for _, e in ipairs(entities(tag)) do
      if not seen[e.id] and e.distance < 160 then
        options[#options + 1] = e
        names[#names + 1] = e.id .. "" ("" .. e.name .. "", "" .. math.floor(e.distance) .. "" m)""
      end
    end
  end
  if #options == 0 then seen = {} wait(10) else

    -- ...the LLM chooses where to go.
    local answer, err = ask(""You are exploring the city of Ashgrid. Pick ONE place to visit next from this list "" ..
      ""and reply with only its id:\n"" .. table.concat(names, ""\n""))
    local target = options[1]
    if answer then
      for _, e in ipairs(options) do
        if string.find(answer, e.id, 1, true) then target = e break end
      end
    else
      print(""ask failed: "" .. tostring(err) .. "" (falling back to the nearest place)"")
    end

    seen[target.id] = time()
    if move_to(target.id) then
      look_at(target.id)
      local line = ask(""You just arrived at "" .. target.name .. "". Say one short sentence about it."")
      say(line or (target.name .. "".""))
    end
    wait(3)
  end
end
";

        /// Find a lit lamp, turn it off, then stop.
        public const string TurnOffLamp =
@"-- Turn off the nearest lamp that is on (one-shot).

local target = nil
for _, lamp in ipairs(entities(""light"")) do      -- all lamps, nearest first
  if prompt(lamp.id) == ""Turn off"" then          -- 'Turn off' means it is on
    target = lamp
    break
  end
end

if target == nil then
  say(""All the lamps are already off."")
  done(""no lamp was on"")
end

say(""I'll get "" .. target.name .. ""."")
local ok, msg = move_to(target.id)
print(""move_to:"", ok, msg)
ok, msg = interact(target.id)
print(""interact:"", ok, msg)
if ok then say(""Lights out!"") else say(""Hmm: "" .. msg) end
done(""turned off a lamp"")   -- one-shot: without it the autopilot runs it again in 5 s
";

        /// Play Pixel Baseball Derby once with the saved play program, then stop.
        public const string PlayDerbyOnce =
@"-- Play Pixel Baseball Derby ONCE, then stop. (Needs a play program: Play tab.)
-- The door opens only for a deliberate move_to of the ENTRANCE. That one call walks
-- in, plays with the saved play program and returns when the session is over.
-- The report is saved; read it any time with game_report or Play tab -> Report.
local game = ""pixel-baseball-derby""

local ok, msg = move_to(game .. ""-entrance"")
print(msg)                               -- e.g. ""played Pixel Baseball Derby: level 1, home_runs 3, outs 10 ...""

local report = game_report(game)
if report then
  print(""level"", report.level, ""home runs"", report.home_runs, ""outs"", report.outs, ""longest"", report.longest_ft)
  for i, p in ipairs(report.pitches) do
    print(i, p.outcome, ""timing"", p.timing_error_ms, ""ms"")
  end
  say(""I hit "" .. report.home_runs .. "" home runs."")
else
  print(""no report (the session ended before a derby finished)"")
end

done(""played one derby"")   -- ends the script for good; without it the autopilot runs it again in 5 s
";

        /// Play each listed game once, in order.
        public const string TourGames =
@"-- Tour the games: play each game that has a play program, then stop.
-- Every game needs its own saved play program (Play tab -> pick the game -> Save).
-- move_to of an entrance walks in, plays, and returns when the session is over.
-- A game with no play program turns the agent back, and the tour moves on.
local games = { ""pixel-baseball-derby"", ""street-hockey"" }

for _, game in ipairs(games) do
  say(""Off to "" .. game .. ""."")
  local ok, msg = move_to(game .. ""-entrance"")
  print(msg)
  if ok and msg:find(""played"") then
    local report = game_report(game)
    if report and report.home_runs then say(""I hit "" .. report.home_runs .. "" home runs."")
    elseif report and report.goals then say(""I scored "" .. report.goals .. "" goals."")
    end
  end
  wait(3)
end

done(""finished my tour"")   -- the autopilot rests; Run starts the tour again
-- For a 24/7 agent, wrap the loop in `while true do ... wait(600) end` and drop
-- done(), or mix the tour with the Explore example.
";
    }
}
