using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Platform.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace Platform.Programs
{
    /// <summary>
    /// Owns one program at a time (§9): the Visitor enters through a door,
    /// the world's camera switches off, a fade sweep runs, and the program
    /// gets a stage of its own kilometres below to run on, behind its own
    /// camera. Exit is the inverse. No world state is ever destroyed.
    /// </summary>
    public sealed class ProgramHost : MonoBehaviour
    {
        // Far below anything the world ever generates.
        private static readonly Vector3 ProgramOrigin = new Vector3(0f, -10000f, 0f);
        private static readonly Color Cyan = new Color(0.1f, 0.85f, 1f);
        private const float SweepSeconds = 0.45f;

        // Last report per program id, kept after the game ends so the agent can
        // read the totals from outside the game.
        private static readonly Dictionary<string, JObject> lastReports
            = new Dictionary<string, JObject>();

        private static ProgramHost instance;

        // Whether an agent currently occupies the cabinet. Volatile because the
        // game loop reads it off the main thread.
        private static volatile bool agentPlaying;

        private IProgram running;
        private ProgramPortal portal;
        private Transform visitor;
        private ProgramPlayer player;
        private Camera programCamera;
        private Camera worldCamera;
        private AudioListener worldListener;
        private int savedFrameRate;
        private bool transitioning;
        private float overlayAlpha;
        private string overlayLabel;
        private float sweepLine = -1f;

        public static ProgramHost Instance
        {
            get
            {
                if (instance == null) instance = FindAnyObjectByType<ProgramHost>();
                if (instance == null)
                    instance = new GameObject("Program Host").AddComponent<ProgramHost>();
                return instance;
            }
        }

        /// <summary>
        /// Busy covers the fade as well as the play itself, so a second door, or the same door's
        /// trigger firing again on the next frame, cannot start a launch while a sweep is still
        /// running.
        /// </summary>
        public static bool IsBusy => instance != null && (instance.running != null || instance.transitioning);

        // While the world is suspended behind a program, its own UI must not be
        // clickable through the overlay — a tower would otherwise raise its shade
        // mid-game. Only a game the human is playing claims the mouse; the agent's
        // game leaves the human free to look around (§9.10).
        public static bool BlocksWorldUI =>
            instance != null && (instance.transitioning ||
                (instance.running != null && instance.player == ProgramPlayer.Human));

        /// <summary>The game that wants control of the mouse, if any — the vending
        /// tray is laid out from its reply in screen coordinates, so the two windows
        /// must agree about which one is speaking (§9.10).</summary>
        public static IAgentPlayable ActiveGame =>
            instance != null ? instance.running as IAgentPlayable : null;

        /// <summary>The most recent totals for a program, so the agent can still
        /// ask how a game went after leaving it. Kept in memory, and otherwise
        /// read from the newest report saved on disk (§9.10).</summary>
        public static JObject LastReportOf(string programId)
        {
            // A null id is looked up as the empty string, so the dictionary never throws. A miss
            // falls through to the disk, which returns null for a null or empty id.
            if (lastReports.TryGetValue(programId ?? "", out var known)) return known;
            JObject fromDisk = LoadLatestReport(programId);
            // Only a report actually found is cached, so a game that has never been played is
            // looked for on disk again on every call.
            if (fromDisk != null) lastReports[programId] = fromDisk;
            return fromDisk;
        }

        /// <summary>True while some agent has a program on screen.</summary>
        public static bool AgentIsPlaying => agentPlaying;

        //--- Game reports, stored durably --------------------------------------
        //
        // Reports are saved to disk (§8.4), so the next run of the world keeps them.

        public static string ReportsDir =>
            System.IO.Path.Combine(Application.persistentDataPath, "reports");

        /// <summary>A game's complete report, written the instant the play
        /// ends, so nothing depends on anybody remembering to save it.</summary>
        private static void SaveReport(string programId, JObject report)
        {
            try
            {
                System.IO.Directory.CreateDirectory(ReportsDir);
                string file = System.IO.Path.Combine(
                    ReportsDir, $"{programId}_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.json");
                System.IO.File.WriteAllText(file, report.ToString());
            }
            catch (System.Exception error)
            {
                // A failed save only logs. The report is still held in memory for this run, so the
                // exit is never interrupted.
                Debug.LogWarning($"[ProgramHost] Could not save the report for {programId}: {error.Message}");
            }
        }

        /// <summary>The newest report on disk for one game, so totals survive a
        /// relaunch of the world (§8.4, §5.8.5).</summary>
        private static JObject LoadLatestReport(string programId)
        {
            try
            {
                if (string.IsNullOrEmpty(programId) || !System.IO.Directory.Exists(ReportsDir))
                    return null;
                // The pattern also matches any id that begins with this one followed by an
                // underscore, such as "derby" matching "derby_night_…"; only names of this id plus
                // the 20-character "_yyyy-MM-dd_HH-mm-ss" stamp are kept.
                string[] files = System.Array.FindAll(
                    System.IO.Directory.GetFiles(ReportsDir, programId + "_*.json"),
                    f => System.IO.Path.GetFileNameWithoutExtension(f).Length == programId.Length + 20);
                if (files.Length == 0) return null;
                // The files are named "<id>_yyyy-MM-dd_HH-mm-ss.json", so the last entry after an
                // ordinal sort is the newest, for example "_2024-05-01_09-00-00" sorting before
                // "_2024-05-01_10-00-00".
                System.Array.Sort(files, System.StringComparer.Ordinal);
                return JObject.Parse(System.IO.File.ReadAllText(files[files.Length - 1]));
            }
            catch (System.Exception error)
            {
                Debug.LogWarning($"[ProgramHost] Could not read a saved report for {programId}: {error.Message}");
                return null;
            }
        }

        /// <summary>One chat line for one finished game — the report's plain
        /// values, nothing invented. If a game keeps no totals, the line says
        /// so.</summary>
        private static string Summarise(JObject report)
        {
            var fields = new List<string>();
            foreach (var property in report.Properties())
            {
                // These two are bookkeeping rather than totals. "finished" is read separately, on
                // exit.
                if (property.Name == "program" || property.Name == "finished") continue;
                // Nested objects and arrays are left out, so the chat line stays to one short row
                // of plain values. For example, {score: 3, lives: 0} becomes "score 3, lives 0".
                if (!(property.Value is JValue value)) continue;
                fields.Add($"{property.Name} {value}");
            }
            return fields.Count > 0
                ? string.Join(", ", fields)
                : "no totals";
        }

        /// <summary>Who is playing the game that is on screen right now.</summary>
        public static ProgramPlayer? ActivePlayer =>
            instance != null && instance.running != null ? instance.player : (ProgramPlayer?)null;
        public IProgram Running => running;

        /// <summary>Goes through a door. Human visitors get a free cursor;
        /// agent visitors have their movement and actions locked for the
        /// session instead, since there is no input to take away from them
        /// (§9.2, §9.10).</summary>
        public void Launch(string programId, ProgramPortal from, Transform body, ProgramPlayer who)
        {
            // Running and mid-fade both refuse a new launch, so a door triggered twice does
            // nothing the second time.
            if (IsBusy) return;
            IProgram program = ProgramRegistry.Create(programId);
            if (program == null)
            {
                Debug.LogWarning($"[ProgramHost] No program with id '{programId}'.");
                return;
            }

            // These are set before the teaching check so that VisitorName and ReturnPlayerToPortal
            // already know the body when the agent is turned away.
            visitor = body;
            player = who;

            // A game an agent picks up must be learned first: without its script,
            // the agent is taught instead and sent back out through the door (§8.5).
            if (who == ProgramPlayer.Agent && program is IAgentPlayable &&
                !Agents.Scripting.PlayScriptRunner.HasScript(program.Id))
            {
                string teaching = GameTutorial.OnEnteredWithoutProgram(
                    program, VisitorName);
                if (teaching != null)
                {
                    var agent = body.GetComponent<Agents.AgentActions>();
                    if (agent != null) agent.Interrupt(teaching);
                    // The portal has to be set here, because the launch routine that normally sets
                    // it never runs, and ReturnPlayerToPortal returns early without it.
                    portal = from;
                    ReturnPlayerToPortal();
                    return;
                }
            }
            StartCoroutine(LaunchRoutine(program, from));
        }

        public void Exit()
        {
            if (running == null || transitioning) return;
            StartCoroutine(ExitRoutine());
        }

        private IEnumerator LaunchRoutine(IProgram program, ProgramPortal from)
        {
            // The transitioning flag is raised first so that Exit, Escape and other doors are all
            // ignored until the fade-in has finished.
            transitioning = true;
            if (player == ProgramPlayer.Human) UIFocus.CapturesInput = true;
            else
            {
                LockAgent(VisitorName + " is playing " + program.DisplayName);
                // The agent is locked before the sweep starts, so it cannot walk off during the
                // fade while its game is loading.
                agentPlaying = true;
            }
            overlayLabel = "LOADING  " + program.DisplayName.ToUpperInvariant();
            yield return Sweep(true);

            portal = from;
            // The world camera and its listener are disabled rather than destroyed, so exit can
            // switch the same objects back on. The frame rate is saved for the same reason.
            worldCamera = Camera.main;
            if (worldCamera != null)
            {
                worldCamera.enabled = false;
                worldListener = worldCamera.GetComponent<AudioListener>();
                if (worldListener != null) worldListener.enabled = false;
            }
            savedFrameRate = Application.targetFrameRate;

            var camObj = new GameObject(program.DisplayName + " Camera");
            camObj.transform.position = ProgramOrigin + new Vector3(0f, 0f, -10f);
            programCamera = camObj.AddComponent<Camera>();
            // Under URP, a camera made at runtime needs this component to be drawn by the
            // pipeline.
            camObj.AddComponent<UniversalAdditionalCameraData>();
            if (player == ProgramPlayer.Human)
            {
                // Click-drag controls (paddle, dinosaur) need a free cursor.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // Running is set before Start so that a failed Start still leaves something for
            // ExitRoutine to stop and tear down.
            running = program;
            bool loaded = false;
            try
            {
                program.Start(new ProgramContext
                {
                    Player = player,
                    Origin = ProgramOrigin,
                    Camera = programCamera,
                    // Entry and exit are both the shop's doing, and the shop
                    // says both sentences aloud (§9.9) — so that is where the
                    // memory entry is made, not in each game's own voice.
                    RecordEvent = text => RecordPlayerEvent(text),
                    RequestExit = () => Exit()
                });
                RecordPlayerEvent("entered " + program.DisplayName);
                loaded = true;
            }
            catch (System.Exception error) { Debug.LogException(error); }
            // If loading fails, the full exit runs. That restores the camera and cursor and
            // unlocks an agent, so the visitor is never left stuck behind the overlay.
            if (!loaded) { yield return ExitRoutine(); yield break; }

            // An agent can only use a program through its declared verbs (§9.9),
            // so its play script is started here, by the program's own id.
            if (player == ProgramPlayer.Agent && program is IAgentPlayable agentPlayed)
            {
                Agents.Scripting.PlayScriptRunner.Instance.Begin(agentPlayed, program.Id);
                GameTutorial.OnEnteredWithProgram(program.Id);
            }
            overlayLabel = null;
            yield return Sweep(false);
            // The flag is cleared only after the fade-out, so Escape cannot trigger an exit
            // partway through the sweep.
            transitioning = false;
        }

        private IEnumerator ExitRoutine()
        {
            transitioning = true;
            // The running program is captured before the sweep, because running is cleared later
            // in this routine.
            var program = running;
            overlayLabel = "RETURNING TO THE WORLD";
            yield return Sweep(true);
            // The finished session's report is kept in memory and on disk, and
            // summarised for the agent (§5.8); leaving before anything was
            // played is said too.
            string lastResult = null;
            if (program is IAgentPlayable played)
            {
                // The play script is stopped before Stop tears the game down, so no verb reaches a
                // program that is being shut down.
                Agents.Scripting.PlayScriptRunner.Instance.End();
                if (played.LastReport != null)
                {
                    lastReports[program.Id] = played.LastReport;
                    SaveReport(program.Id, played.LastReport);
                    // The result, with the way to see the whole of it.
                    lastResult = "played " + program.DisplayName + ": "
                               + Summarise(played.LastReport)
                               + ". Full report: game_report('" + program.Id + "')";
                    // A missing or non-boolean "finished" casts to null, so only an explicit true
                    // counts here.
                    if ((bool?)played.LastReport["finished"] == true)
                        // Told after the session ended, never in the middle of it (§9.10).
                        GameTutorial.OnSessionFinished(program.Id);
                }
                else lastResult = "left " + program.DisplayName + " before anything was played";
            }
            // Stop is guarded so that a failing game still hands the camera, the cursor and the
            // agent back.
            try { program?.Stop(); } catch (System.Exception error) { Debug.LogException(error); }
            if (programCamera != null) Destroy(programCamera.gameObject);
            programCamera = null;
            running = null;

            if (worldCamera != null) worldCamera.enabled = true;
            if (worldListener != null) worldListener.enabled = true;
            // The frame rate is restored whatever the game set it to. After a failed Start it is
            // simply written back unchanged.
            Application.targetFrameRate = savedFrameRate;

            // The visitor is moved back while the screen is still black, so the jump to the door
            // is never seen.
            ReturnPlayerToPortal();
            if (program != null) RecordPlayerEvent("left " + program.DisplayName);
            if (player == ProgramPlayer.Human)
            {
                UIFocus.CapturesInput = false;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            else
            {
                agentPlaying = false;
                // The summary is passed with the unlock, so the agent learns the result the moment
                // it can act again. It is null for a program that cannot be played by an agent.
                UnlockAgent(lastResult);
            }
            overlayLabel = null;
            yield return Sweep(false);
            transitioning = false;
        }

        private void ReturnPlayerToPortal()
        {
            if (portal == null || visitor == null) return;
            Transform exit = portal.ExitPoint;
            var motor = visitor.GetComponent<Characters.CharacterMotor>();
            if (motor != null) motor.Teleport(exit.position);
            else visitor.position = exit.position;
            // Only the door's yaw is kept, so a tilted exit point never leaves the visitor
            // leaning.
            visitor.rotation = Quaternion.Euler(0f, exit.eulerAngles.y, 0f);
        }

        private string VisitorName =>
            visitor != null && visitor.GetComponent<World.WorldEntity>() is World.WorldEntity entity
                ? entity.DisplayName : "Someone";

        /// <summary>An agent Visitor stays put while a program holds the screen
        /// (§9.10), and is told why.</summary>
        private void LockAgent(string reason)
        {
            var actions = visitor != null ? visitor.GetComponent<Agents.AgentActions>() : null;
            if (actions != null) actions.Lock(reason);
        }

        private void UnlockAgent(string summary)
        {
            var actions = visitor != null ? visitor.GetComponent<Agents.AgentActions>() : null;
            if (actions != null) actions.Unlock(summary);
        }

        /// <summary>Entering and leaving a program count as visitor events (§8.3),
        /// kept short so that one outing cannot crowd out the rest of a
        /// session's memory (§5.8).</summary>
        private void RecordPlayerEvent(string text)
        {
            var entity = visitor != null ? visitor.GetComponent<World.WorldEntity>() : null;
            Vector3 at = portal != null ? portal.transform.position : Vector3.zero;
            World.WorldEvents.Record(entity != null ? entity.DisplayName : "Someone", text, at);
        }

        private IEnumerator Sweep(bool fadeIn)
        {
            float start = Time.unscaledTime;
            while (true)
            {
                // Unscaled time keeps the fade running even if a game pauses time by setting
                // timeScale to 0. At 0.45 s, 0.2 s gives a fraction of about 0.44.
                float fraction = Mathf.Clamp01((Time.unscaledTime - start) / SweepSeconds);
                overlayAlpha = fadeIn ? fraction : 1f - fraction;
                // The cyan line sweeps downward only while fading in. While fading out, -1 hides
                // it.
                sweepLine = fadeIn ? fraction : -1f;
                if (fraction >= 1f) break;
                yield return null;
            }
            sweepLine = -1f;
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            // When an agent is playing and a text field has focus, the Escape key belongs to that
            // field, not to the game.
            bool agentTyping = player == ProgramPlayer.Agent && UIFocus.CapturesInput;
            if (running != null && !transitioning && !agentTyping && keyboard != null
                && keyboard.escapeKey.wasPressedThisFrame) Exit();
        }

        private void OnDisable()
        {
            // A host removed mid-game still hands input back.
            if (running != null || transitioning)
            {
                // For a human there is no agent to unlock, so handing back UI focus is all that is
                // needed.
                if (player == ProgramPlayer.Human)
                {
                    UIFocus.CapturesInput = false;
                    return;
                }
            }
            // An agent left locked here would never move again, so the lock is released whenever it
            // is still held, by a running game or by a launch fade not yet finished.
            if (agentPlaying)
            {
                agentPlaying = false;
                UnlockAgent("the world was torn down mid-game");
            }
        }

        private GUIStyle labelStyle, hintStyle;

        private void OnGUI()
        {
            // A low depth draws this overlay above other OnGUI layers, so the fade covers world UI
            // too.
            GUI.depth = -1000;
            if (labelStyle == null)
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter, normal = { textColor = Cyan }
                };
            if (hintStyle == null)
                hintStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12, normal = { textColor = new Color(0.75f, 0.9f, 1f, 0.85f) }
                };

            var full = new Rect(0f, 0f, Screen.width, Screen.height);
            if (overlayAlpha > 0f)
            {
                Color previous = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, overlayAlpha);
                GUI.DrawTexture(full, Texture2D.whiteTexture);
                if (sweepLine >= 0f)
                {
                    GUI.color = Cyan;
                    // The line is 3 px tall, centred on the sweep fraction of the screen height.
                    // At 0.5 on a 1080 px screen it spans y = 538 to 541.
                    GUI.DrawTexture(new Rect(0f, sweepLine * Screen.height - 2f, Screen.width, 3f), Texture2D.whiteTexture);
                }
                GUI.color = new Color(1f, 1f, 1f, overlayAlpha);
                if (!string.IsNullOrEmpty(overlayLabel))
                    GUI.Label(full, overlayLabel, labelStyle);
                GUI.color = previous;
            }

            if (running != null && !transitioning)
            {
                if (player == ProgramPlayer.Agent)
                    GUI.Label(new Rect(Screen.width / 2f - 300f, 10f, 600f, 22f),
                        VisitorName.ToUpperInvariant() + " IS PLAYING  ·  `  agent brain  ·  ESC  end " +
                        VisitorName + "'s game", new GUIStyle(hintStyle) { alignment = TextAnchor.MiddleCenter });
                else
                    GUI.Label(new Rect(12f, Screen.height - 26f, 320f, 22f), "ESC  ·  back to the world", hintStyle);
            }
        }
    }

    /// <summary>
    /// A door in the World (§9.2) — the only way into a program. A human
    /// walking into its trigger, or an agent whose target is this door, is
    /// taken into the program.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class ProgramPortal : MonoBehaviour
    {
        [SerializeField] private string programId = "pixel-baseball-derby";
        [Tooltip("Where the player stands after leaving the program. Should be outside this trigger.")]
        [SerializeField] private Transform exitPoint;

        public string ProgramId => programId;
        /// <summary>
        /// With no exit point set, the door itself is used, which puts the visitor inside the
        /// trigger. The stay check would then admit them again once the host is free.
        /// </summary>
        public Transform ExitPoint => exitPoint != null ? exitPoint : transform;

        public void Configure(string id, Transform exit)
        {
            programId = id;
            exitPoint = exit;
        }

        /// <summary>
        /// The door only ever detects overlaps, so walking into it never blocks movement.
        /// </summary>
        private void Awake() => GetComponent<Collider>().isTrigger = true;

        private void OnTriggerEnter(Collider other) => TryAdmit(other);

        // Spawning directly onto a door also counts: "overlaps the trigger".
        private void OnTriggerStay(Collider other) => TryAdmit(other);

        private void TryAdmit(Collider other)
        {
            if (ProgramHost.IsBusy) return;
            var motor = other.GetComponentInParent<Characters.CharacterMotor>();
            if (motor == null) return;
            // A disabled input source counts as an agent, so a body driven by an agent is never
            // mistaken for a human.
            bool human = motor.GetComponent<Characters.PlayerInputSource>() is Characters.PlayerInputSource source
                && source.isActiveAndEnabled;
            // For agents, only the one whose target is this door counts, so
            // walking by never opens somebody's game.
            if (!human)
            {
                var agent = motor.GetComponent<Agents.AgentActions>();
                var entity = GetComponent<World.WorldEntity>();
                // The door itself must be a WorldEntity to be a target at all. Without one, only
                // humans can enter.
                if (agent == null || entity == null || agent.CurrentTarget != entity) return;
            }
            ProgramHost.Instance.Launch(programId, this, motor.transform,
                human ? ProgramPlayer.Human : ProgramPlayer.Agent);
        }
    }
}
