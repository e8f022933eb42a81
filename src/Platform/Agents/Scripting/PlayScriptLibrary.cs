/*
 * Holds Lua play programs as C# verbatim strings, where each doubled quote becomes one quote in
 * the Lua text. Every game script registers handlers with on(): "enter" starts the game at a fixed
 * level, a per-shot or per-pitch event calls game.shoot or game.swing, "result" logs and sometimes
 * learns, and "session_over" logs a summary and calls game.quit. The learning scripts keep their
 * state across sessions with recall at load and remember after each result, each under its own
 * key. Examples pairs the six game scripts with a label and a game id, and leaves out Placeholder
 * and Help.
 */
namespace Platform.Agents.Scripting
{
    /// <summary>
    /// Stock play programs. The Examples set doubles as documentation.
    /// </summary>
    public static class PlayScriptLibrary
    {
        /// <summary>
        /// Made only of Lua comments, so loading it registers no handlers and the game gets no
        /// commands.
        /// </summary>
        public const string Placeholder =
@"-- No play program for this game yet.
-- Read the game's manifest (Manifest button, or read_manifest / describe its
-- entrance), then write on(event, fn) handlers here. Examples has one per level.
";

        /// <summary>
        /// The side is the opposite sign of goalie_lean: a lean of 0.3 gives side -1 and a shot at
        /// x = -0.76, y = 1.02. A missing or zero lean counts as not right and gives side +1.
        /// </summary>
        public const string HockeyLevel1 =
@"-- Street Hockey Shootout, LEVEL 1 (open): shot_ready tells us which side the goalie
-- leans to. Shoot a firm shot into the HIGH corner on the open side.
local LEVEL = 1
local POWER = 0.9
local CORNER_X, CORNER_Y = 0.76, 1.02      -- inside the post and under the bar, leaving room for scatter

on(""enter"", function() game.start{level = LEVEL} end)

on(""shot_ready"", function(e)
  local side = (e.goalie_lean or 0) > 0 and -1 or 1     -- goalie leans right -> shoot left
  game.shoot{x = side * CORNER_X, y = CORNER_Y, power = POWER}
end)

on(""result"", function(e)
  log(e.outcome, ""target"", e.target_x, e.target_y, ""crossed"", e.cross_x, e.cross_y, ""goalie"", e.goalie_x_at_cross, e.goalie_move, e.saved_by or """")
end)

on(""session_over"", function(e)
  log(""SHOOTOUT OVER:"", e.goals, ""of"", e.shots, ""goals"")
  game.quit()
end)
";

        /// <summary>
        /// score is a smoothed success rate: an untried corner gives (0+1)/(0+2) = 0.5, and 3 goals
        /// in 4 shots give 4/6 ≈ 0.67. The 0.25 bonus applies only when goalie_x is beyond ±0.1 and
        /// the corner's x has the opposite sign, so at goalie_x = 0.05 no corner gets it. Noise of
        /// at most 0.15 cannot outweigh the bonus between two corners with equal rates. bestScore
        /// starts at -1, so the first corner always beats it. result credits lastCorner, so it
        /// depends on shot_ready having run before it.
        /// </summary>
        public const string HockeyLevel2 =
@"-- Street Hockey Shootout, LEVEL 2 (perceptual): only goalie_x is given. Keep a
-- success table for four corners (remembered across shootouts), prefer the best
-- corner, and shoot away from where the goalie is standing.
local LEVEL = 2
local POWER = 0.88
local corners = {
  {name = ""high_left"",  x = -0.76, y = 1.02},
  {name = ""high_right"", x =  0.76, y = 1.02},
  {name = ""low_left"",   x = -0.76, y = 0.2},
  {name = ""low_right"",  x =  0.76, y = 0.2},
}
local stats = recall(""corner_stats"") or {}   -- name -> {shots, goals}
local lastCorner = nil

local function score(c)
  local s = stats[c.name] or {shots = 0, goals = 0}
  return (s.goals + 1) / (s.shots + 2)             -- optimistic estimate for untried corners
end

on(""enter"", function() game.start{level = LEVEL} end)

on(""shot_ready"", function(e)
  local gx = e.goalie_x or 0
  local best, bestScore = nil, -1
  for _, c in ipairs(corners) do
    local v = score(c)
    if (gx > 0.1 and c.x < 0) or (gx < -0.1 and c.x > 0) then v = v + 0.25 end   -- away from the goalie
    v = v + math.random() * 0.15                                                  -- a little randomness
    if v > bestScore then best, bestScore = c, v end
  end
  lastCorner = best
  game.shoot{x = best.x, y = best.y, power = POWER}
end)

on(""result"", function(e)
  if lastCorner then
    local s = stats[lastCorner.name] or {shots = 0, goals = 0}
    s.shots = s.shots + 1
    if e.outcome == ""goal"" then s.goals = s.goals + 1 end
    stats[lastCorner.name] = s
    remember(""corner_stats"", stats)
  end
  log(e.outcome, lastCorner and lastCorner.name or ""?"", ""goalie"", e.goalie_move, e.saved_by or """")
end)

on(""session_over"", function(e)
  log(""SHOOTOUT OVER:"", e.goals, ""of"", e.shots)
  game.quit()
end)
";

        /// <summary>
        /// After the first shot, the corners on the last shot's side are dropped, which leaves two
        /// of the four. The pick is weighted by rate: with rates 0.5 and 0.75 the total is 1.25, so
        /// r below 0.5 picks the first corner and anything else picks the second. If rounding
        /// leaves r above zero, candidates[1] is kept. Power varies from 0.82 up to 0.95. history
        /// is cleared only when the script reloads, and result credits its last entry.
        /// </summary>
        public const string HockeyLevel3 =
@"-- Street Hockey Shootout, LEVEL 3 (pro): the goalie anticipates your last 10
-- shots. Be unpredictable: rotate through corners, never the same side twice in a
-- row, vary the power, and lean on whatever has worked (remembered across sessions).
local LEVEL = 3
local corners = {
  {name = ""high_left"",  x = -0.76, y = 1.02},
  {name = ""high_right"", x =  0.76, y = 1.02},
  {name = ""low_left"",   x = -0.76, y = 0.2},
  {name = ""low_right"",  x =  0.76, y = 0.2},
}
local stats = recall(""pro_stats"") or {}
local history = {}

local function rate(name)
  local s = stats[name] or {shots = 0, goals = 0}
  return (s.goals + 1) / (s.shots + 2)
end

on(""enter"", function() game.start{level = LEVEL} end)

on(""shot_ready"", function(e)
  local last = history[#history]
  local candidates = {}
  for _, c in ipairs(corners) do
    local sameSide = last and ((last.x < 0) == (c.x < 0))
    if not sameSide then candidates[#candidates + 1] = c end
  end
  -- weighted random pick by success rate
  local total = 0
  for _, c in ipairs(candidates) do total = total + rate(c.name) end
  local r, pick = math.random() * total, candidates[1]
  for _, c in ipairs(candidates) do
    r = r - rate(c.name)
    if r <= 0 then pick = c break end
  end
  history[#history + 1] = pick
  game.shoot{x = pick.x, y = pick.y, power = 0.82 + math.random() * 0.13}
end)

on(""result"", function(e)
  local c = history[#history]
  if c then
    local s = stats[c.name] or {shots = 0, goals = 0}
    s.shots = s.shots + 1
    if e.outcome == ""goal"" then s.goals = s.goals + 1 end
    stats[c.name] = s
    remember(""pro_stats"", stats)
  end
  log(e.outcome, c and c.name or ""?"", ""goalie"", e.goalie_move, e.saved_by or """")
end)

on(""session_over"", function(e)
  log(""SHOOTOUT OVER:"", e.goals, ""of"", e.shots)
  game.quit()
end)
";

        /// <summary>
        /// Plain text, not Lua: a summary of the calls a play program can make and the rules it
        /// must follow.
        /// </summary>
        public const string Help =
@"PLAY PROGRAM API (runs while the agent is inside a game)
  on(event, fn)        handle an input the game emits; fn(e) gets the event's
                       fields plus e.time (game time). See the game's manifest
                       for its events and fields.
  game.start{level=n}  start the game (level chosen here)   -> ok, msg
  game.swing{at=t, angle=a, power=p}   swing at game time t  -> ok, msg
  game.take()          let the pitch pass
  game.quit()          leave the game
  game.time()          current game time (seconds)
  game.observe()       the game's state table
  game.manifest()      the game's manifest table
  remember(key, v)     save a value for this game (survives sessions)
  recall(key)          read it back (nil if none)
  log(...), print(...) write to Output
RULES: register handlers at top level; never loop or sleep. A handler that
runs too long is cut off. Reload with Run while the game is running.";

        /// <summary>
        /// The swing time is release time plus the announced crossing delay. A release at 2.0 s
        /// with crossing_in_s = 0.45 schedules the swing at 2.45 s. Angle and power stay fixed.
        /// </summary>
        public const string DerbyLevel1 =
@"-- Pixel Baseball Derby, LEVEL 1 (open): pitch_release tells us exactly when the
-- ball crosses the plate, so we schedule the swing for that moment.
local LEVEL = 1
local ANGLE = 6        -- a slight uppercut: home runs want ~20-30 deg launch angles
local POWER = 1.0

on(""enter"", function() game.start{level = LEVEL} end)

on(""pitch_release"", function(e)
  -- e.time is the release time; e.crossing_in_s is seconds after release.
  game.swing{at = e.time + e.crossing_in_s, angle = ANGLE, power = POWER}
end)

on(""result"", function(e)
  log(e.outcome, ""timing"", e.timing_error_ms, ""ms"", e.distance_ft and (e.distance_ft .. "" ft"") or """")
end)

on(""session_over"", function(e)
  log(""DERBY OVER:"", e.home_runs, ""home runs, longest"", e.longest_ft, ""ft"")
  game.quit()
end)
";

        /// <summary>
        /// The naive arrival is distance over speed: 90 mph is 40.23 m/s, which gives 16.4 / 40.23
        /// ≈ 0.408 s. offset is added on top of that. A result of +20 ms moves offset by 0.020 ×
        /// 0.6 = 0.012 s. Results without a swing or without timing_error_ms change nothing. Both
        /// offset and the sample count are saved after every update.
        /// </summary>
        public const string DerbyLevel2 =
@"-- Pixel Baseball Derby, LEVEL 2 (perceptual): we know the pitch speed but not the
-- crossing time. Predict arrival = distance / speed, then LEARN a correction from
-- each result's timing_error_ms. The correction is remembered between derbies.
local LEVEL = 2
local ANGLE, POWER = 6, 1.0
local RELEASE_DISTANCE = 16.4            -- metres from release to the plate (manifest)
local MPH = 0.44704                       -- mph -> m/s

local offset = recall(""offset_L2"") or 0.0 -- seconds added to the naive estimate (drag!)
local samples = recall(""samples_L2"") or 0

on(""enter"", function()
  log(""starting with offset"", offset, ""from"", samples, ""samples"")
  game.start{level = LEVEL}
end)

on(""pitch_release"", function(e)
  local naive = RELEASE_DISTANCE / (e.speed_mph * MPH)   -- no drag: arrives too early
  game.swing{at = e.time + naive + offset, angle = ANGLE, power = POWER}
end)

on(""result"", function(e)
  if e.swung and e.timing_error_ms then
    -- positive error = we were early -> swing later next time (increase the offset).
    local err = e.timing_error_ms / 1000
    offset = offset + err * 0.6                -- move 60% of the way, so noise doesn't swing it around
    samples = samples + 1
    remember(""offset_L2"", offset); remember(""samples_L2"", samples)
  end
  log(e.outcome, ""err"", e.timing_error_ms, ""ms"", ""offset now"", string.format(""%.3f"", offset))
end)

on(""session_over"", function(e)
  log(""DERBY OVER:"", e.home_runs, ""home runs, longest"", e.longest_ft, ""ft"")
  game.quit()
end)
";

        /// <summary>
        /// Each pitch_release clears first and scheduled, so each pitch gets one estimate and at
        /// most one swing. The first ball sample is stored, and later samples are ignored until
        /// 0.05 s of their t has passed. Example: z_to_plate falls from 15.0 at t = 0.02 to 13.0 at
        /// t = 0.07, so speed is 2.0 / 0.05 = 40 m/s and remaining is 13 / 40 = 0.325 s. The swing
        /// time adds b.t to release_time, so b.t is measured from the release. Only offset is
        /// saved, under offset_L3, and it is corrected the same way as in level 2.
        /// </summary>
        public const string DerbyLevel3 =
@"-- Pixel Baseball Derby, LEVEL 3 (raw): no speed is given. Estimate it from the
-- first two ball positions, predict the arrival, and learn a correction like level 2.
local LEVEL = 3
local ANGLE, POWER = 6, 1.0

local offset = recall(""offset_L3"") or 0.0
local first = nil           -- the first ball sample of this pitch
local scheduled = false
local release_time = 0

on(""enter"", function() game.start{level = LEVEL} end)

on(""pitch_release"", function(e)
  release_time = e.time
  first = nil
  scheduled = false
end)

on(""ball"", function(b)
  if scheduled then return end
  if first == nil then first = b return end
  if b.t - first.t < 0.05 then return end          -- wait ~3 frames for a stable estimate
  local speed = (first.z_to_plate - b.z_to_plate) / (b.t - first.t)   -- m/s toward the plate
  local remaining = b.z_to_plate / speed            -- seconds until the plate, ignoring drag
  game.swing{at = release_time + b.t + remaining + offset, angle = ANGLE, power = POWER}
  scheduled = true
end)

on(""result"", function(e)
  if e.swung and e.timing_error_ms then
    offset = offset + (e.timing_error_ms / 1000) * 0.6
    remember(""offset_L3"", offset)
  end
  log(e.outcome, ""err"", e.timing_error_ms, ""ms"", ""offset"", string.format(""%.3f"", offset))
end)

on(""session_over"", function(e)
  log(""DERBY OVER:"", e.home_runs, ""home runs, longest"", e.longest_ft, ""ft"")
  game.quit()
end)
";

        /// <summary>(label, game id, script).</summary>
        public static readonly (string Label, string GameId, string Script)[] Examples =
        {
            ("Derby L1 open", "pixel-baseball-derby", DerbyLevel1),
            ("Derby L2 perceptual", "pixel-baseball-derby", DerbyLevel2),
            ("Derby L3 raw", "pixel-baseball-derby", DerbyLevel3),
            ("Hockey L1 open", "street-hockey", HockeyLevel1),
            ("Hockey L2 learn zones", "street-hockey", HockeyLevel2),
            ("Hockey L3 unpredictable", "street-hockey", HockeyLevel3),
        };
    }
}
