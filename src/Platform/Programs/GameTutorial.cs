using System;
using System.IO;
using UnityEngine;
using Platform.World;

namespace Platform.Programs
{
    /// <summary>
    /// The agent's first game, taught end to end. A new agent has no play program for the
    /// derby, so it has to read the manifest, write a play script, walk back into the game,
    /// and then rewrite that script from the report. The card on screen shows the current
    /// step of that. The step is persisted, and Reset starts over.
    /// </summary>
    public static class GameTutorial
    {
        /// <summary>
        /// Must match PixelBaseballDerbyProgram.ProgramId, or none of the step hooks below will
        /// ever fire.
        /// </summary>
        public const string ProgramId = "pixel-baseball-derby";

        /// <summary>
        /// The order matters: the overlay maps ReadManifest..Learn onto StepTitles by subtracting
        /// one, and the integer value is what gets persisted.
        /// </summary>
        public enum Step
        {
            /// <summary>No first game in progress.</summary>
            NotStarted,

            /// <summary>Turned back at the door; reading the game's manifest.</summary>
            ReadManifest,

            /// <summary>Writing the play program from the manifest.</summary>
            WriteProgram,

            /// <summary>A play program exists; walking back in.</summary>
            ReEnter,

            /// <summary>Played; reading the report and rewriting the play program.</summary>
            Learn,

            Complete
        }

        [Serializable]
        private class State { public int step; }

        /// <summary>
        /// One title for each step from ReadManifest to Learn, in the same order as the enum.
        /// </summary>
        public static readonly string[] StepTitles = new[]
        {
            "Read the manifest",
            "Write a play program",
            "Re-enter the game",
            "Learn from the report"
        };

        private static State state;
        private static float cardUntil;

        private static string Path => System.IO.Path.Combine(Application.persistentDataPath, "tutorial.json");

        /// <summary>
        /// Every read loads lazily, and every write saves at once, so the step survives a restart.
        /// </summary>
        public static Step Current
        {
            get { Load(); return (Step)state.step; }
            private set { Load(); state.step = (int)value; Save(); }
        }

        public static bool IsActive => Current != Step.NotStarted && Current != Step.Complete;

        /// <summary>The sentence the agent is following.</summary>
        public static string Instruction
        {
            get
            {
                switch (Current)
                {
                    case Step.ReadManifest:
                        return "TUTORIAL step 1 of 4: you have no play program for Pixel Baseball Derby. Read its manifest first: read_manifest('pixel-baseball-derby') (or describe its entrance). It explains the objective, rules, timing, the fairness levels, the inputs the game streams and the actions it accepts.";
                    case Step.WriteProgram:
                        return "TUTORIAL step 2 of 4: write a play program from the manifest. It is Lua made of on(event, fn) handlers: in on('enter') call game.start{level = 1}; in on('pitch_release') schedule the swing with game.swing{at = e.time + e.crossing_in_s, angle = 6, power = 1}; in on('result') log e.outcome and e.timing_error_ms; in on('session_over') call game.quit(). Save it with write_play_script('pixel-baseball-derby', lua). Level 1 gives you the crossing time; levels 2 and 3 make you predict it.";
                    case Step.ReEnter:
                        return "TUTORIAL step 3 of 4: your play program is saved. Walk back into the game: move_to('pixel-baseball-derby-entrance'). The play program runs automatically and plays the derby for you, and move_to returns when the session is over. The door only opens for a deliberate move_to of the entrance.";
                    case Step.Learn:
                        return "TUTORIAL step 4 of 4: the derby is being played (or just finished). Read game_report('pixel-baseball-derby'): each pitch's outcome and timing_error_ms (positive = you swung early). Rewrite the play program to fix what went wrong before you enter again. Try a higher level when you are hitting home runs. A one-shot script ends with done(), or the autopilot runs it again in 5 s.";
                    default:
                        return null;
                }
            }
        }

        /// <summary>True for a few seconds after the agent was turned back at the door;
        /// the overlay emphasises the card meanwhile.</summary>
        public static bool CardEmphasised => Time.unscaledTime < cardUntil;

        /// <summary>
        /// An agent walked into a game it has no play program for. For the derby this starts
        /// (or rewinds) the tutorial, and the refusal carries the current instruction.
        /// </summary>
        public static string OnEnteredWithoutProgram(IProgram program, string agentName)
        {
            // Only the derby has a tutorial; any other game just gets the generic read, write and
            // re-enter advice.
            if (program.Id != ProgramId)
            {
                WorldEvents.Record(agentName, "was turned back at " + program.DisplayName + ": no play program yet", Vector3.zero);
                return agentName + " entered " + program.DisplayName + " but has no play program for it, so nothing happened."
                    + " Read its manifest (read_manifest('" + program.Id + "')),"
                    + " write a play program for it with write_play_script('" + program.Id + "', lua),"
                    + " then walk back in.";
            }
            // Entering without a program when nothing is in progress, or after completion, starts
            // the tutorial over at the first step.
            if (Current == Step.NotStarted || Current == Step.Complete) Current = Step.ReadManifest;
            // A program was expected by now but the agent has none, so the tutorial rewinds to
            // writing one.
            if (Current == Step.ReEnter) Current = Step.WriteProgram;
            // Keeps the card emphasised for 8 s of unscaled time, so it still runs while the game
            // is paused.
            cardUntil = Time.unscaledTime + 8f;
            string message = agentName + " entered " + program.DisplayName + " but has no play program, so nothing happened. "
                + Instruction;
            WorldEvents.Record(agentName, "was turned back at " + program.DisplayName + ": no play program yet", Vector3.zero);
            return message;
        }

        /// <summary>Reading the derby's manifest moves on to writing the play program.</summary>
        public static void OnManifestRead(string programId)
        {
            if (programId == ProgramId && Current == Step.ReadManifest) Current = Step.WriteProgram;
        }

        /// <summary>A play program was saved for the derby.</summary>
        public static void OnProgramWritten(string programId)
        {
            if (programId != ProgramId) return;
            // Saving again during ReEnter leaves the step alone, and so does saving before the
            // manifest was read while the tutorial is inactive.
            if (Current == Step.ReadManifest || Current == Step.WriteProgram) Current = Step.ReEnter;
        }

        /// <summary>Walking back in after a program exists: the learning step.</summary>
        public static void OnEnteredWithProgram(string programId)
        {
            // Any active step jumps to Learn here, even one that was never reached in order.
            if (programId == ProgramId && IsActive) Current = Step.Learn;
        }

        /// <summary>A finished session completes the tutorial.</summary>
        public static void OnSessionFinished(string programId)
        {
            if (programId == ProgramId && IsActive) Current = Step.Complete;
        }

        public static void Reset()
        {
            // Writes the state file, so the reset persists.
            Current = Step.NotStarted;
            cardUntil = 0f;
        }

        /// <summary>
        /// Clears the cached state so it is read from disk again; otherwise a reload with domain
        /// reload disabled would keep the old step.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            state = null;
            cardUntil = 0f;
        }

        private static void Load()
        {
            if (state != null) return;
            try
            {
                // A file that is missing, unreadable or yields null falls back to a fresh state,
                // which is NotStarted.
                if (File.Exists(Path)) state = JsonUtility.FromJson<State>(File.ReadAllText(Path));
            }
            catch (Exception e) { Debug.LogWarning("[Tutorial] Could not read " + Path + ": " + e.Message); }
            if (state == null) state = new State();
        }

        private static void Save()
        {
            // Failing to save only logs a warning; the in-memory step keeps going and is lost on
            // restart.
            try { File.WriteAllText(Path, JsonUtility.ToJson(state)); }
            catch (Exception e) { Debug.LogWarning("[Tutorial] Could not save " + Path + ": " + e.Message); }
        }
    }
}
