using System;
using System.IO;
using Platform.Agents.Llm;
using Platform.Agents.Scripting;
using UnityEngine;

namespace Platform.Agents
{
    /// <summary>
    /// Keeps the NPC brain alive: starts the configured brain and starts it again after it finishes,
    /// so the NPCs run without any key presses.
    ///
    /// The mode lives in persistentDataPath/autopilot.json:
    ///   off    - never starts anything (you drive behaviors manually)
    ///   script - runs the Lua mission scripts on a loop, with seconds-long restarts
    ///   llm    - runs the LLM agent; each cycle is a full tool-using conversation (paid API calls)
    ///
    /// A run that reports a done reason is not restarted.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class AgentAutopilot : MonoBehaviour
    {
        [Serializable]
        public class Settings
        {
            public Mode mode = Mode.Script;
            [Tooltip("Seconds before a finished script runs again.")]
            public float scriptRestartDelay = 5f;
            [Tooltip("Seconds before retrying after a script or LLM error (avoids hammering on a broken script).")]
            public float errorRetryDelay = 30f;
            [Tooltip("Seconds between LLM cycles. Each cycle is several paid API calls.")]
            public float llmCycleDelay = 60f;
            [Tooltip("Seconds after the world loads before the autopilot starts.")]
            public float startDelay = 2f;
        }

        public enum Mode { Off, Script, Llm }

        [SerializeField] private LuaAgentRunner lua;
        [SerializeField] private LlmAgentRunner llm;

        private Settings settings;
        private string pauseReason;
        private string status = "starting";
        private string finishedReason;
        private float nextRunAt;
        private bool wasActive;

        /// <summary>
        /// Loaded lazily on first use, so Status or SetMode work even if they are called before
        /// Start.
        /// </summary>
        public Settings Config => settings ?? (settings = LoadSettings());

        public Mode CurrentMode => Config.mode;
        public bool IsPaused => pauseReason != null;

        private static string SettingsPath => Path.Combine(Application.persistentDataPath, "autopilot.json");

        public string Status
        {
            get
            {
                if (IsPaused) return "paused (" + pauseReason + ")";
                if (Config.mode == Mode.Off) return "off";
                // Checked before finishedReason, so a run still in progress shows as running even
                // if Finish was called meanwhile.
                if (BrainActive) return Config.mode == Mode.Llm
                    ? $"running LLM goal (step {llm.Step}/{llm.Config.maxSteps})"
                    : "running script";
                if (finishedReason != null) return "finished: " + finishedReason + " (Run starts it again)";
                if (HoldRestarts) return status + ", restart held while you edit";
                float wait = nextRunAt - Time.time;
                return wait > 0 ? $"{status}, next run in {wait:0}s" : status;
            }
        }

        private bool BrainActive =>
            (lua != null && lua.IsActive) || (llm != null && llm.IsActive);

        /// <summary>
        /// True while the player is editing behavior files. Stops the autopilot from starting
        /// a run, so there is no mid-edit conflict to resolve. Re-running the
        /// behavior afterwards uses the new files, because every script run loads them fresh.
        /// </summary>
        public bool HoldRestarts { get; set; }

        /// <summary>Marks the autopilot finished until it is run again.</summary>
        public void Finish(string reason)
        {
            // A blank or missing reason still sets a non-null finishedReason, so Update stops
            // restarting until SetMode clears it.
            finishedReason = string.IsNullOrWhiteSpace(reason) ? "done" : reason.Trim();
            status = "finished";
        }

        private void Awake()
        {
            if (lua == null) lua = FindAnyObjectByType<LuaAgentRunner>();
            if (llm == null) llm = FindAnyObjectByType<LlmAgentRunner>();
            // NPCs keep working when the game window loses focus.
            Application.runInBackground = true;
        }

        private void Start()
        {
            nextRunAt = Time.time + Config.startDelay;
        }

        public void SetMode(Mode mode, bool start)
        {
            // Stops any running brain and clears a finished state, so switching mode always begins
            // a fresh run.
            Config.mode = mode;
            SaveSettings();
            StopBrains();
            finishedReason = null;
            status = mode == Mode.Off ? "off" : "waiting";
            // With start false the next run waits the start delay; with true, Update would also
            // start it this frame if the immediate start is skipped while paused. Off has no brain
            // to start.
            nextRunAt = start ? Time.time : Time.time + Config.startDelay;
            if (start && !IsPaused && mode != Mode.Off) StartBrain();
        }

        public void Pause(string reason)
        {
            if (IsPaused) return;
            pauseReason = reason;
            StopBrains();
        }

        public void Resume()
        {
            if (!IsPaused) return;
            pauseReason = null;
            // One second of grace after resuming before Update may start a new run.
            nextRunAt = Time.time + 1f;
        }

        private void Update()
        {
            // Resetting wasActive here keeps the stop done by Pause from being seen later as a run
            // that ended, which would schedule a restart or finish.
            if (IsPaused || Config.mode == Mode.Off)
            {
                wasActive = false;
                return;
            }

            bool active = BrainActive;
            // Only the active-to-idle edge schedules the next run, so the delay is counted from
            // when the run ended, not from when it started.
            if (wasActive && !active) ScheduleAfterRun();
            wasActive = active;

            // A finished reason or a held restart blocks new runs until SetMode clears the reason
            // or the hold is lifted.
            if (!active && Time.time >= nextRunAt && finishedReason == null && !HoldRestarts) StartBrain();
        }

        private void StartBrain()
        {
            if (Config.mode == Mode.Script)
            {
                if (lua == null) { status = "no Lua runner"; return; }
                lua.Run(AgentScriptLibrary.Load());
            }
            else if (Config.mode == Mode.Llm)
            {
                if (llm == null) { status = "no LLM runner"; return; }
                llm.Run();
            }
            // A run that ends within Run itself never appears active, so it is scheduled here
            // instead of in Update.
            wasActive = BrainActive;
            if (!wasActive) ScheduleAfterRun(); // run did not start
        }

        private void ScheduleAfterRun()
        {
            // A done reason from the runner of the current mode ends the loop rather than
            // scheduling another cycle.
            var doneReason = Config.mode == Mode.Script ? lua?.DoneReason : llm?.DoneReason;
            if (doneReason != null)
            {
                Finish(doneReason);
                return;
            }
            bool failed = Config.mode == Mode.Script
                ? lua.State == LuaAgentRunner.RunState.Failed
                : llm.State == LlmAgentRunner.RunState.Failed;
            // Failures wait errorRetryDelay in either mode; for example, with defaults a failed
            // script retries after 30 s instead of 5 s.
            float delay = failed ? Config.errorRetryDelay
                : Config.mode == Mode.Script ? Config.scriptRestartDelay : Config.llmCycleDelay;
            status = failed ? "last run failed" : "last run finished";
            nextRunAt = Time.time + delay;
        }

        private void StopBrains()
        {
            if (lua != null && lua.IsActive) lua.Stop();
            if (llm != null && llm.IsActive) llm.Stop();
            wasActive = false;
        }

        private static Settings LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonUtility.FromJson<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings();
            }
            catch (Exception e) { Debug.LogWarning($"[Autopilot] Could not read {SettingsPath}: {e.Message}"); }
            return new Settings();
        }

        public void SaveSettings()
        {
            try { File.WriteAllText(SettingsPath, JsonUtility.ToJson(Config, true)); }
            catch (Exception e) { Debug.LogWarning($"[Autopilot] Could not save settings: {e.Message}"); }
        }
    }
}
