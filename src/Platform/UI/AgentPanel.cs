/*
 * Draws an IMGUI window that edits and runs the agent's three brains: a Lua script, an LLM agent
 * configuration and a per-game play program. It also forwards the runners' output into colored,
 * capped logs. Update watches F2 and backquote to open the window or toggle its keyboard focus.
 * SetFocus changes focus, input capture, the autopilot's restart hold and the cursor lock
 * together, and losing focus saves everything. OnGUI draws either a hint label or the window,
 * whose DrawWindow callback handles clipboard and resize before drawing the header, the autopilot
 * bar and the active tab. Runner events subscribed in OnEnable append lines that OnGUI renders
 * every frame, and edits reach storage through SaveAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Agents;
using Platform.Agents.Scripting;
using Platform.Agents.Llm;
using Platform.Programs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace Platform.UI
    {
    /// <summary>
    /// The agent's brains, one shared window:
    ///
    ///  • Script – a program in the scripting language (see LuaAgentRunner).
    ///
    ///  • Agent – a large language model drives the agent (see LlmAgentRunner),
    ///    with its provider, model, tools, instructions and goal set here.
    ///
    ///  • Play – the play program a game runs while the agent is inside it.
    ///
    /// Or switch on the autopilot up top and let whichever one is configured
    /// run the agent.
    ///
    /// F2 (or `) opens the window and gives it the keyboard, or toggles that
    /// focus while it is open. While focused, the game's key controls stop
    /// firing; press Esc or click outside the window to hand them back.
    /// </summary>
    public class AgentPanel : MonoBehaviour
        {
        /// <summary>
        /// Scene references that may be left unassigned in the Inspector; Awake looks them up, and
        /// the uses below null-check them, so a missing runner only replaces its tab with a notice.
        /// </summary>
        [SerializeField] LuaAgentRunner lua;
        [FormerlySerializedAs("llm")] [SerializeField] LlmAgentRunner llm;
        [SerializeField] AgentAutopilot autopilot;
        [SerializeField] PlayScriptRunner play;

        /// <summary>
        /// What the agent's scripts can call, shown in the Script tab's Help.
        /// </summary>
        const string HelpText =
@"ACTIONS (wait until done, return ok, message)
  move_to(id)  move_to(x, z)   walk to an entity or a point
  run_to(id)   run_to(x, z)    same, sprinting
  look_at(id)                  turn to face it
  interact(id)                 use it (e.g. switch a lamp)
  pick_up(id)  drop()          carry things
  throw([id])                  throw what you carry, optionally at id
  jump()                       jump and land
  wait(seconds)                do nothing for a while (max 30)
  done([reason])               end the script for good: the autopilot rests
                               (otherwise it runs the script again in 5 s)

GAMES (see the Play tab)
  move_to(""<game>-entrance"")  walks in, plays with that game's saved play
                               program, returns when the session is over
  game_report(id)              the last report (saved; readable any time)
  in_game()  manifest(id)      inside a game?  the game's rules

INSTANT
  say(text)                    speak (shown above the head, heard by all)
  print(...)                   write to the Output below
  next_frame()                 pause until the next frame

HYBRID (needs an API key in the Agent tab)
  ask(question)                ask the LLM; waits, returns its text answer
                               (or nil, error). Uses the Agent tab's provider,
                               model and instructions.

SENSES (return tables)
  observe()        what the agent perceives now (+ new events)
  nearest(q)       nearest entity matching tag / id prefix / name, or nil
  entities(q)      all matches, nearest first: {id, name, distance, tags}
  describe(id)     details of one entity
  prompt(id)       what using it would do (""Turn off"", ""Turn on"") or nil
  distance(id)     metres to it
  position()       {x, y, z} of the agent
  status()         current action, carrying, last result
  time()           seconds since the game started

TAGS (Ashgrid): landmark, structure, light, building, market, water, prop
IDS  (Ashgrid): clock-pyramid, market, market-stall-N, lamp-N, great-hall,
      confluence-tower, skyway, pixel-baseball-derby, shield-wall-N, ...
      (observe() and entities("""") list everything the agent can find)";

        /// <summary>
        /// Placeholder shown when a game has no stored play program. SaveAll compares trimmed text
        /// against it, so an untouched placeholder is not written on focus loss or tab switches.
        /// RunPlay still saves whatever the editor holds.
        /// </summary>
        const string DefaultPlay =
            "-- No play program for this game yet.\n" +
            "-- Read the game's manifest (Manifest button, or read_manifest / describe its\n" +
            "-- entrance), then write on(event, fn) handlers here. Examples has one per level.\n";

        /// <summary>
        /// Id passed to GUILayout.Window, which IMGUI uses to identify this window from frame to
        /// frame.
        /// </summary>
        const int WindowId = 23057;
        /// <summary>
        /// TitleHeight is the top strip that DragWindow accepts drags on, and ClampToScreen keeps
        /// that much of the window reachable vertically. CollapsedHeight replaces the window height
        /// while collapsed. ResizeHandleSize is the side of the bottom-right square that starts a
        /// resize.
        /// </summary>
        const float TitleHeight = 28f;
        const float CollapsedHeight = 64f;
        const float ResizeHandleSize = 20f;

        /// <summary>
        /// open means the window is drawn, and focused means it owns the keyboard and cursor.
        /// collapsed shows only the header rows. resizing is true during a corner drag, and while
        /// it is set OnGUI's click-outside check does not drop focus.
        /// </summary>
        bool open;
        bool focused;
        bool collapsed;
        bool resizing;

        /// <summary>
        /// window keeps the position and the full size even while collapsed. tab indexes Script 0,
        /// Agent 1 and Play 2, matching the header toolbar order and RunCurrentTab.
        /// </summary>
        Rect window;
        int tab;

        bool showHelp;
        bool showExamples;

        /// <summary>
        /// playCode is the Play editor text and stays null until the tab is first drawn or a game
        /// is picked. playSaved is the text last loaded or saved, and PlayUnsaved compares the two.
        /// </summary>
        string playCode;
        bool showPlayHelp;
        bool showPlayExamples;
        bool showManifest;
        bool showReport;
        string playSaved;
        Vector2 manifestScroll;
        Vector2 playCodeScroll;
        Vector2 playOutputScroll;

        /// <summary>
        /// code is the Script editor text, loaded in Awake and written by SaveScript. The scroll
        /// vectors keep each pane's position between frames.
        /// </summary>
        string code;
        Vector2 codeScroll;
        Vector2 outputScroll;
        Vector2 helpScroll;
        Vector2 agentScroll;
        Vector2 logScroll;

        /// <summary>
        /// Styles are built lazily by EnsureStyles on the first OnGUI pass, because GUI.skin can
        /// only be read inside OnGUI. A null panelStyle marks them as not yet built.
        /// </summary>
        GUIStyle panelStyle;
        GUIStyle monoArea;
        GUIStyle proseArea;
        GUIStyle monoLabel;
        GUIStyle smallLabel;
        GUIStyle headerLabel;
        Font mono;

        /// <summary>
        /// Realtime of the last clipboard action applied. HandleClipboard ignores another action
        /// within 0.15 s, so a shortcut reported as both a key event and a command runs once.
        /// </summary>
        float lastClipboardOp;

        // The game whose play program the Play tab edits.
        string playProgram = "pixel-baseball-derby";
        /// <summary>
        /// Output lists of (text, color) pairs rendered by ColoredLabel. Append caps each list at
        /// 300 entries.
        /// </summary>
        readonly List<(string text, Color color)> playOutput = new List<(string, Color)>();

        /// <summary>
        /// The settings pane starts open. keyInput holds an API key being typed; it is cleared
        /// after each save and on a provider switch, so it is never stored under the wrong
        /// provider.
        /// </summary>
        bool showSettings = true;
        string keyInput = "";

        readonly List<(string text, Color color)> scriptOutput = new List<(string text, Color color)>();
        readonly List<(string text, Color color)> agentLog = new List<(string text, Color color)>();

        /// <summary>
        /// PlayerPrefs key of the saved window rect, stored as four comma-separated whole numbers:
        /// x, y, width, height. MinSize is the smallest size that resizing and clamping allow.
        /// </summary>
        const string RectPrefKey = "AgentPanel.Rect";
        static readonly Vector2 MinSize = new Vector2(380, 240);

        /// <summary>
        /// Falls back to scene lookups for unassigned runners, and takes the play runner from its
        /// static Instance. Then it loads the stored script into the editor and restores the window
        /// rect. Styles wait for OnGUI.
        /// </summary>
        void Awake()
            {
            if (lua == null) lua = FindAnyObjectByType<LuaAgentRunner>();
            if (llm == null) llm = FindAnyObjectByType<LlmAgentRunner>();
            if (autopilot == null) autopilot = FindAnyObjectByType<AgentAutopilot>();
            if (play == null) play = PlayScriptRunner.Instance;
            code = AgentScriptLibrary.Load();
            LoadWindowRect();
            }

        /// <summary>
        /// Handlers are attached only while enabled, and OnDisable detaches the same three. Awake
        /// has already resolved the references before the first OnEnable.
        /// </summary>
        void OnEnable()
            {
            if (lua != null) lua.OnOutput += OnScriptOutput;
            if (play != null) play.OnOutput += OnPlayOutput;
            if (llm != null) llm.OnLog += OnAgentLog;
            }

        void OnDisable()
            {
            if (lua != null) lua.OnOutput -= OnScriptOutput;
            if (play != null) play.OnOutput -= OnPlayOutput;
            if (llm != null) llm.OnLog -= OnAgentLog;
            // Closing on disable releases input capture and the cursor, and through
            // SetFocus(false) it saves every edit.
            if (open) Close();
            }

        void Update()
            {
            // While a program host blocks world UI, the hotkey is ignored; OnGUI stops drawing as
            // well.
            if (ProgramHost.BlocksWorldUI) return;
            var kb = Keyboard.current;
            // Don't steal keystrokes from a field that's being typed into.
            if (kb == null || GUIUtility.keyboardControl != 0) return;
            // F2 or backquote opens a closed window with focus. On an open window it only toggles
            // focus, so the window closes only through the × button or by disabling the component.
            if (!kb.backquoteKey.wasPressedThisFrame && !kb.f2Key.wasPressedThisFrame) return;

            if (!open)
                {
                open = true;
                SetFocus(true);
                }
            else
                SetFocus(!focused);
            }

        /// <summary>
        /// Input capture and the autopilot's HoldRestarts are set only when the window is both open
        /// and focused, so Close, which clears open first, releases them. Resetting keyboardControl
        /// drops any focused text field. The cursor is unlocked and visible while focused, locked
        /// and hidden otherwise. Every loss of focus saves all edits.
        /// </summary>
        void SetFocus(bool value)
            {
            focused = value;
            UIFocus.CapturesInput = open && value;
            if (autopilot != null) autopilot.HoldRestarts = open && value;
            GUIUtility.keyboardControl = 0;
            Cursor.lockState = value ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = value;

            if (!value) SaveAll();
            }

        /// <summary>
        /// Hides the window; the next OnGUI pass draws only the hint label.
        /// </summary>
        void Close()
            {
            open = false;
            SetFocus(false);
            }

        /// <summary>
        /// Writes every editor to storage: script, play program, LLM config and window rect. The
        /// play program is skipped while still null, before the Play tab has been drawn, or while
        /// it is only the placeholder. Called on focus loss and on tab and game switches.
        /// </summary>
        void SaveAll()
            {
            SaveScript();
            if (playCode != null && playCode.Trim() != DefaultPlay.Trim()) SavePlay();
            llm?.SaveConfig();
            SaveWindowRect();
            }

        /// <summary>
        /// Target of Cmd/Ctrl+Enter. Any index other than 0 or 1 runs the Play tab.
        /// </summary>
        void RunCurrentTab()
            {
            if (tab == 0) RunScript();
            else if (tab == 1) RunAgent();
            else RunPlay();
            }

        /// <summary>
        /// Saves first, so storage matches the editor before the run starts. With an autopilot only
        /// the mode is passed, with start set; without one, the editor text goes straight to the
        /// runner. Output is cleared so the pane shows only this run.
        /// </summary>
        void RunScript()
            {
            if (lua == null) return;
            SaveScript();
            scriptOutput.Clear();
            if (autopilot != null)
                autopilot.SetMode(AgentAutopilot.Mode.Script, start: true);
            else
                lua.Run(code);
            }

        /// <summary>
        /// There is no save step here because the settings fields write into llm.Config directly;
        /// SaveAll persists it later. The transcript is cleared for the new run.
        /// </summary>
        void RunAgent()
            {
            if (llm == null) return;
            agentLog.Clear();
            if (autopilot != null)
                autopilot.SetMode(AgentAutopilot.Mode.Llm, start: true);
            else
                llm.Run();
            }

        void StopBrain()
            {
            // With the autopilot in the loop the buttons mean "stop deciding":
            // the autopilot is switched off along with both brains.
            if (autopilot != null) autopilot.SetMode(AgentAutopilot.Mode.Off, start: false);
            // Both runners are stopped, whichever tab's Stop was pressed.
            lua?.Stop();
            llm?.Stop();
            }

        void SaveScript()
            {
            AgentScriptLibrary.Save(code);
            }

        /// <summary>
        /// Points the Play tab at another game and loads its stored program, or the placeholder
        /// when LoadScript returns null. That text is then marked as saved, so the tab opens
        /// without the unsaved marker.
        /// </summary>
        void LoadPlay(string programId)
            {
            playProgram = programId;
            playCode = PlayScriptRunner.LoadScript(programId) ?? DefaultPlay;
            playSaved = playCode;
            }

        void SavePlay()
            {
            PlayScriptRunner.SaveScript(playProgram, playCode);
            playSaved = playCode;
            }

        /// <summary>
        /// True only once a program is loaded and the editor differs from the last load or save.
        /// For example, loading the placeholder and typing one character makes it true.
        /// </summary>
        bool PlayUnsaved => playCode != null && playSaved != null && playCode != playSaved;

        /// <summary>
        /// Always saves first, then tells the tutorial if the game now has a stored script. If the
        /// play runner is active on this same game, it is restarted. Otherwise a grey note in the
        /// output says the program will run on the next entry.
        /// </summary>
        void RunPlay()
            {
            SavePlay();
            if (PlayScriptRunner.HasScript(playProgram))
                GameTutorial.OnProgramWritten(playProgram);
            if (play != null && play.IsActive && play.ActiveProgramId == playProgram)
                play.Restart();
            else
                Append(playOutput, $"saved · runs when the agent enters {playProgram}", new Color(0.7f, 0.74f, 0.78f), ref playOutputScroll);
            }

        /// <summary>
        /// Errors are shown red and other lines light grey, the same colors as the script output.
        /// </summary>
        void OnPlayOutput(string line, bool isError)
            {
            Append(playOutput, line, isError ? new Color(1f, 0.45f, 0.4f) : new Color(0.85f, 0.88f, 0.9f), ref playOutputScroll);
            }

        void OnScriptOutput(string line, bool isError)
            {
            Append(scriptOutput, line, isError ? new Color(1f, 0.45f, 0.4f) : new Color(0.85f, 0.88f, 0.9f), ref outputScroll);
            }

        /// <summary>
        /// Maps each transcript entry's Kind to a prefix and color: goal, AI reply (prefixed with
        /// the active provider's name in capitals), tool call, indented tool result and error.
        /// Unknown kinds get no prefix and the default color.
        /// </summary>
        void OnAgentLog(LlmAgentRunner.LogEntry e)
            {
            var (head, color) = e.Kind switch
                {
                "goal" => ("GOAL  ", new Color(0.95f, 0.85f, 0.5f)),
                // Name the provider specifically — generic "AI" didn't say
                // which provider was live.
                "ai" => ((llm != null ? llm.ActiveProviderName.ToUpperInvariant() : "AI") + " ", new Color(0.75f, 0.85f, 1f)),
                "tool" => ("→ ", new Color(0.6f, 0.9f, 0.7f)),
                "result" => ("   ", new Color(0.65f, 0.68f, 0.7f)),
                "error" => ("✖ ", new Color(1f, 0.45f, 0.4f)),
                _ => ("", new Color(0.85f, 0.88f, 0.9f))
                };
            Append(agentLog, head + e.Text, color, ref logScroll);
            }

        /// <summary>
        /// Adds a line and drops the oldest once the count passes 300, so a list holds at most 300.
        /// Setting the scroll to float.MaxValue makes the scroll view clamp to its bottom, so the
        /// newest line shows.
        /// </summary>
        static void Append(List<(string, Color)> list, string text, Color color, ref Vector2 scroll)
            {
            list.Add((text, color));
            if (list.Count > 300) list.RemoveAt(0);
            scroll.y = float.MaxValue;
            }

        /// <summary>
        /// Runs for every IMGUI event. When closed it draws only a hint label. When open it handles
        /// shortcuts first, then treats a mouse-down outside the visible rect as a click-away:
        /// focus drops and the event is consumed. Hit-testing uses CollapsedHeight while collapsed.
        /// Finally it draws the window and copies its dragged position back.
        /// </summary>
        void OnGUI()
            {
            if (ProgramHost.BlocksWorldUI) return;

            EnsureStyles();
            if (!open)
                {
                GUI.Label(new Rect(16, Screen.height - 30, 400, 22), "[`] Agent brain", smallLabel);
                return;
                }
            HandleShortcuts();

            var evt = Event.current;
            Rect rect = new(window.x, window.y, window.width, collapsed ? CollapsedHeight : window.height);

            // Click outside the window to hand input back to the game.
            if (focused && evt.type == EventType.MouseDown && !rect.Contains(evt.mousePosition) && !resizing)
                {
                SetFocus(false);
                evt.Use();
                return;
                }

            rect = GUILayout.Window(
                WindowId,
                rect,
                DrawWindow,
                GUIContent.none,
                panelStyle,
                GUILayout.Width(rect.width),
                GUILayout.Height(rect.height));

            // Only the position is copied back, so the collapsed height in rect never overwrites
            // the full height kept in window. Resizing writes the size directly.
            window.position = rect.position;
            // Clamped every frame, which also brings a rect restored from PlayerPrefs back onto a
            // smaller screen.
            ClampToScreen();
            }

        /// <summary>
        /// Esc hands the keyboard back to the game while the window has it;
        /// Cmd/Ctrl+Enter runs the current tab.
        /// </summary>
        void HandleShortcuts()
            {
            var evt = Event.current;
            if (evt.type != EventType.KeyDown) return;

            // Esc acts only while focused; unfocused, it is left to the game.
            if (evt.keyCode == KeyCode.Escape && focused)
                {
                SetFocus(false);
                evt.Use();
                return;
                }

            // Enter alone is left to the text areas as a newline, and only with Command or Control
            // does it run the tab. This check does not depend on focus.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                if (evt.command || evt.control)
                    {
                    RunCurrentTab();
                    evt.Use();
                    }
            }

        /// <summary>
        /// Standard text-editing shortcuts for the window's fields, done by hand
        /// against the focused TextEditor: copy/cut into the system buffer, paste
        /// from it, select all. Only while a named field in the window is focused.
        /// </summary>
        private void HandleClipboard()
            {
            var evt = Event.current;
            string op = null;
            // Key path: Cmd/Ctrl plus V, C, X or A.
            if (evt.type == EventType.KeyDown && (evt.command || evt.control))
                op = evt.keyCode switch
                    {
                    KeyCode.V => "Paste",
                    KeyCode.C => "Copy",
                    KeyCode.X => "Cut",
                    KeyCode.A => "SelectAll",
                    _ => null
                    };

            // Command path: the same four operations arriving as named IMGUI commands. Other
            // command names are ignored.
            if (op == null && (evt.type == EventType.ValidateCommand || evt.type == EventType.ExecuteCommand))
                {
                var name = evt.commandName;
                op = name == "Paste" || name == "Copy" || name == "Cut" || name == "SelectAll" ? name : null;
                }

            // Acts only when a control has keyboard focus and was named through
            // SetNextControlName. Unnamed fields keep IMGUI's default handling.
            if (op == null || GUIUtility.keyboardControl == 0) return;
            var controlName = GUI.GetNameOfFocusedControl();
            if (string.IsNullOrEmpty(controlName)) return;

            if (evt.type == EventType.ValidateCommand)
                {
                // Claim the command so its ExecuteCommand comes to us.
                evt.Use();
                return;
                }
            // Eat the event so the focused TextArea doesn't handle it a second time.
            evt.Use();

            // A shortcut can arrive both as a key event and as a command; act on
            // only the first, or Cut and Paste would run twice.
            if (Time.realtimeSinceStartup - lastClipboardOp < 0.15f) return;
            lastClipboardOp = Time.realtimeSinceStartup;

            // Each named field maps to the string it edits, and the result is written straight
            // back. The API key passes a null op for Copy and Cut, so those do nothing there,
            // while Paste and Select All still work. Model, instructions and goal are skipped
            // without an LLM runner.
            var cfg = llm != null ? llm.Config : null;
            switch (controlName)
                {
                case "code":
                    code = ApplyClipboard(code, op, multiline: true); break;
                case "playcode":
                    playCode = ApplyClipboard(playCode, op, multiline: true); break;
                case "apikey":
                    keyInput = ApplyClipboard(keyInput, op == "Copy" || op == "Cut" ? null : op, multiline: false); break;
                case "model" when cfg != null:
                    cfg.Model = ApplyClipboard(cfg.Model, op, multiline: false); break;
                case "system" when cfg != null:
                    cfg.system = ApplyClipboard(cfg.system, op, multiline: true); break;
                case "goal" when cfg != null:
                    cfg.goal = ApplyClipboard(cfg.goal, op, multiline: true); break;
                }
            }

        /// <summary>
        /// Copy/cut/paste/select-all against the TextEditor behind the focused
        /// control. Selection comes from editor.cursorIndex/selectIndex; the
        /// system buffer is what ⌘C/⌘X feed and ⌘V reads.
        /// </summary>
        private static string ApplyClipboard(string value, string op, bool multiline)
            {
            value ??= "";
            // `op` is null where the action is refused (copying the API key out).
            if (op == null) return value;

            // The TextEditor that IMGUI keeps for the focused control supplies the selection. Both
            // ends are clamped into 0..value.Length, so Substring and Remove stay in range.
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            int start = Mathf.Clamp(Mathf.Min(editor.cursorIndex, editor.selectIndex), 0, value.Length);
            int end = Mathf.Clamp(Mathf.Max(editor.cursorIndex, editor.selectIndex), 0, value.Length);
            // After Cut or Paste the selection collapses to one caret position: the selection
            // start, or just past the pasted text.
            int caret = start;

            switch (op)
                {
                case "Copy":
                    // Copy with an empty selection leaves the system buffer unchanged.
                    if (end > start) GUIUtility.systemCopyBuffer = value.Substring(start, end - start);
                    return value;
                case "Cut":
                    if (end > start)
                        {
                        GUIUtility.systemCopyBuffer = value.Substring(start, end - start);
                        value = value.Remove(start, end - start);
                        }
                    break;
                case "Paste":
                    // CRLF becomes LF, and single-line fields lose every newline and surrounding
                    // whitespace, so " abc\r\n" pastes as "abc". A selection is replaced: in
                    // "hello" with 1..3 selected and buffer "XY", the result is "hXYlo" with the
                    // caret at 3.
                    string pasted = (GUIUtility.systemCopyBuffer ?? "").Replace("\r\n", "\n");
                    if (!multiline) pasted = pasted.Replace("\n", "").Trim();
                    value = value.Remove(start, end - start).Insert(start, pasted);
                    caret = start + pasted.Length;
                    break;
                case "SelectAll":
                    // Writes the text back and selects from 0 to the end, leaving the value
                    // unchanged.
                    editor.text = value;
                    editor.selectIndex = 0;
                    editor.cursorIndex = value.Length;
                    return value;
                }

            // Keeps the editor's text and caret in step with the returned value, which the field
            // shows next.
            editor.text = value;
            editor.cursorIndex = editor.selectIndex = caret;
            return value;
            }

        /// <summary>
        /// Body callback of GUILayout.Window. Clipboard and resize handling run before any control
        /// is laid out, so they see events first. The body is dimmed while unfocused. Switching
        /// tabs saves all edits before the index changes. DragWindow comes last, so the title strip
        /// drags only where no earlier control took the event.
        /// </summary>
        void DrawWindow(int id)
            {
            HandleClipboard();
            if (!collapsed) HandleResize();

            GUI.color = focused ? Color.white : new Color(1, 1, 1, 0.7f);

            GUILayout.BeginHorizontal(GUILayout.Height(22));
            GUILayout.Label("Agent Brain", headerLabel);
            if (!collapsed)
                {
                int tabIdx = GUILayout.Toolbar(tab, new[] { "Script", "Agent", "Play" }, GUILayout.Width(190));
                if (tabIdx != tab)
                    {
                    SaveAll();
                    tab = tabIdx;
                    }
                }
            GUILayout.FlexibleSpace();
            GUILayout.Label(focused ? "editing · Esc/click game to play" : "playing · [`] to edit", smallLabel);
            // Collapse switches between the full height and CollapsedHeight; window.height keeps
            // the full value for expanding again.
            if (GUILayout.Button(collapsed ? "▢" : "–", GUILayout.Width(24))) collapsed = !collapsed;
            if (GUILayout.Button("×", GUILayout.Width(24))) Close();
            GUILayout.EndHorizontal();

            DrawAutopilotBar();

            // The active tab still draws while collapsed, showing its button row; each tab returns
            // right after that row when collapsed.
            if (tab == 0)
            DrawScriptTab();
            else if (tab == 1)
            DrawAgentTab();
            else
            DrawPlayTab();

            // The glyph only marks the handle; HandleResize does the dragging.
            if (!collapsed)
                GUI.Label(ResizeHandleRect, "◢", smallLabel);

            GUI.DragWindow(new Rect(0, 0, 10000, TitleHeight));
            }

        /// <summary>
        /// Square at the bottom-right of the full window, in window-local coordinates as used
        /// inside DrawWindow.
        /// </summary>
        Rect ResizeHandleRect => new(
            window.width - ResizeHandleSize,
            window.height - ResizeHandleSize,
            ResizeHandleSize,
            ResizeHandleSize);

        /// <summary>
        /// Drag the bottom-right corner to resize. A control of its own, which
        /// holds hotControl for the length of the drag.
        /// </summary>
        void HandleResize()
            {
            Rect handle = ResizeHandleRect;

            // GetTypeForControl lets this control keep receiving drag and up events while it holds
            // hotControl, even when the pointer leaves the handle.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var evt = Event.current;

            switch (evt.GetTypeForControl(id))
                {
                case EventType.MouseDown:
                    if (handle.Contains(evt.mousePosition))
                        {
                        GUIUtility.hotControl = id;
                        resizing = true;
                        evt.Use();
                        }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                        {
                        // The mouse position is window-local, so it gives the new size, and the 9
                        // px offset puts the corner just past the pointer. For example, a pointer
                        // at (500, 300) gives 509 × 309, while at (200, 100) the minimum of 380 ×
                        // 240 applies.
                        window.width = Mathf.Max(MinSize.x, evt.mousePosition.x + 9);
                        window.height = Mathf.Max(MinSize.y, evt.mousePosition.y + 9);
                        evt.Use();
                        }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                        {
                        // Releasing hotControl and clearing resizing ends the drag and re-enables
                        // OnGUI's click-outside check.
                        GUIUtility.hotControl = 0;
                        resizing = false;
                        evt.Use();
                        }
                    break;
                }
            }

        /// <summary>
        /// Drawn only when an autopilot exists. The toolbar index maps into modes, so the labels
        /// must stay in the same order. Choosing Script saves the editor first, and every mode
        /// except Off is started immediately. The autopilot's Status text follows.
        /// </summary>
        void DrawAutopilotBar()
            {
            if (autopilot == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Autopilot", GUILayout.Width(62));
            var modes = new[] { AgentAutopilot.Mode.Off, AgentAutopilot.Mode.Script, AgentAutopilot.Mode.Llm };
            int current = Array.IndexOf(modes, autopilot.CurrentMode);
            int pick = GUILayout.Toolbar(current, new[] { "Off", "Script", "LLM" }, GUILayout.Width(170));
            if (pick != current)
                {
                if (modes[pick] == AgentAutopilot.Mode.Script) SaveScript();
                autopilot.SetMode(modes[pick], start: modes[pick] != AgentAutopilot.Mode.Off);
                }
            GUILayout.Label(autopilot.Status, smallLabel);
            GUILayout.EndHorizontal();
            }

        /// <summary>
        /// Height for a tab's panes, taken from the full window height; pane sizes below are
        /// fractions of it.
        /// </summary>
        float BodyHeight => window.height - 120;

        /// <summary>
        /// Header row first: Run or Restart, Stop, the Examples and Help toggles, and the runner
        /// state with any current action. When expanded, it then draws the example loader, the help
        /// pane, the code editor and the output.
        /// </summary>
        void DrawScriptTab()
            {
            if (lua == null)
                {
                GUILayout.Label("No LuaAgentRunner in the scene.");
                return;
                }

            GUILayout.BeginHorizontal();
            // The button reads Restart while the runner is active; both labels call RunScript.
            if (GUILayout.Button(lua.IsActive ? "Restart" : "Run ⌘↩", GUILayout.Width(72)))
                RunScript();
            // Stop is available while the runner is active, or while the autopilot
            // has it.
            GUI.enabled = lua.IsActive ||
                (autopilot != null && autopilot.CurrentMode == AgentAutopilot.Mode.Script);
            if (GUILayout.Button("Stop", GUILayout.Width(48))) StopBrain();
            // Re-enabled so the controls after Stop are not greyed out.
            GUI.enabled = true;
            if (!collapsed)
                {
                showExamples = GUILayout.Toggle(showExamples, " Examples", GUILayout.Width(84));
                showHelp = GUILayout.Toggle(showHelp, " Help", GUILayout.Width(54));
                }

            GUILayout.FlexibleSpace();
            GUILayout.Label((collapsed ? "Script · " : "") + lua.State
                + (lua.CurrentAction != null ? $": {lua.CurrentAction}" : ""), smallLabel);
            GUILayout.EndHorizontal();

            if (collapsed) return;

            float bodyH = BodyHeight;
            // Loading an example replaces the editor text without saving; the next save writes it.
            // Dropping keyboard focus makes the text area show the new text, since a focused
            // TextArea keeps displaying its editor's own copy.
            if (showExamples)
                {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Load:", smallLabel, GUILayout.Width(36));
                foreach (var (title, source) in AgentScriptLibrary.Examples)
                    if (GUILayout.Button(title))
                        {
                        code = source;
                        GUIUtility.keyboardControl = 0;
                        showExamples = false;
                        }
                GUILayout.EndHorizontal();
                }

            if (showHelp)
                {
                helpScroll = GUILayout.BeginScrollView(helpScroll, GUILayout.Height(bodyH * 0.4f));
                GUILayout.Label(HelpText, monoLabel);
                GUILayout.EndScrollView();
                }

            // The editor takes 66% of the body, or 32% when Help takes 40% above it; Output fills
            // the rest.
            codeScroll = GUILayout.BeginScrollView(codeScroll,
                GUILayout.Height(bodyH * (showHelp ? 0.32f : 0.66f)));
            // This name ties the area to the "code" case in HandleClipboard.
            GUI.SetNextControlName("code");
            code = GUILayout.TextArea(code, monoArea, GUILayout.ExpandHeight(true));
            GUILayout.EndScrollView();

            GUILayout.Label("Output", smallLabel);
            outputScroll = GUILayout.BeginScrollView(outputScroll, GUILayout.ExpandHeight(true));
            foreach (var (text, color) in scriptOutput) ColoredLabel(text, color);
            GUILayout.EndScrollView();
            }

        /// <summary>
        /// Draws the tab for the game in playProgram and loads its program on first draw. The
        /// header shows Save, or Reload when that game is running, with an asterisk for unsaved
        /// edits, plus Stop, the toggles and the play status. The body holds the game picker,
        /// tutorial progress, the optional panes, the program editor and the output.
        /// </summary>
        void DrawPlayTab()
            {
            if (play == null)
                {
                GUILayout.Label("No PlayScriptRunner in the scene.");
                return;
                }

            if (playCode == null) LoadPlay(playProgram);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button((play.IsActive && play.ActiveProgramId == playProgram ? "Reload" : "Save") + (PlayUnsaved ? "*" : "") + " ⌘↩", GUILayout.Width(84)))
                RunPlay();
            // Stop ends whichever game session is active, not only the selected game's.
            GUI.enabled = play.IsActive;
            if (GUILayout.Button("Stop", GUILayout.Width(48))) play.End();
            GUI.enabled = true;
            if (!collapsed)
                {
                showReport = GUILayout.Toggle(showReport, " Report", GUILayout.Width(66));
                var wasMan = showManifest;
                showManifest = GUILayout.Toggle(showManifest, " Manifest", GUILayout.Width(80));
                // The tutorial is told only on the off-to-on transition, not on every frame the
                // manifest stays open.
                if (!wasMan && showManifest) GameTutorial.OnManifestRead(playProgram);
                showPlayExamples = GUILayout.Toggle(showPlayExamples, " Examples", GUILayout.Width(84));
                showPlayHelp = GUILayout.Toggle(showPlayHelp, " Help", GUILayout.Width(54));
                }
            GUILayout.FlexibleSpace();
            GUILayout.Label((PlayUnsaved ? "unsaved · " : "") + (play.IsActive
                ? $"playing {play.ActiveProgramId} · {play.HandlerErrors} errors"
                : "idle · runs when the agent enters a game"), smallLabel);
            GUILayout.EndHorizontal();

            if (collapsed) return;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Game", GUILayout.Width(36));
            // An unknown playProgram shows as the first game until another is picked. Picking
            // saves the current program before loading the new one.
            var ids = ProgramRegistry.Ids.ToList();
            int cur = Mathf.Max(0, ids.IndexOf(playProgram));
            int pick = GUILayout.Toolbar(cur, ids.ToArray());
            if (pick != cur)
                {
                SaveAll();
                LoadPlay(ids[pick]);
                GUIUtility.keyboardControl = 0;
                }
            // While the tutorial runs, its step shows out of 4 with the title at StepTitles[step −
            // 1], so steps count from 1. Once complete, a reset button appears instead.
            if (GameTutorial.IsActive)
                GUILayout.Label($"tutorial step {(int)GameTutorial.Current}/4: {GameTutorial.StepTitles[(int)GameTutorial.Current - 1]}", smallLabel);
            else if (GameTutorial.Current == GameTutorial.Step.Complete
                && GUILayout.Button("Reset tutorial", GUILayout.Width(100)))
                GameTutorial.Reset();
            GUILayout.EndHorizontal();

            // One pane height, shared by the report, the manifest and the help.
            float paneH = BodyHeight - 24;

            if (showPlayExamples)
                {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Load:", smallLabel, GUILayout.Width(36));
                // Only examples for the selected game are offered. Loading one replaces the editor
                // without saving, so the header marks it unsaved.
                foreach (var (title, id, source) in PlayScriptLibrary.Examples)
                    if (id == playProgram && GUILayout.Button(title))
                        {
                        playCode = source;
                        GUIUtility.keyboardControl = 0;
                        showPlayExamples = false;
                        }
                GUILayout.EndHorizontal();
                }

            if (showReport)
                {
                manifestScroll = GUILayout.BeginScrollView(manifestScroll, GUILayout.Height(paneH * 0.4f));
                // Shows the last finished session's report text, or a placeholder before any
                // session has finished; the report and manifest panes share manifestScroll.
                GUILayout.Label(ProgramHost.LastReportOf(playProgram)?.ToString() ?? "(no finished session yet)", monoLabel);
                GUILayout.EndScrollView();
                }

            if (showManifest)
                {
                manifestScroll = GUILayout.BeginScrollView(manifestScroll, GUILayout.Height(paneH * 0.4f));
                // Shows the game's manifest as JSON, or "(no manifest)" when the registry has
                // none.
                GUILayout.Label(ProgramRegistry.ManifestOf(playProgram)?.ToJson().ToString() ?? "(no manifest)", monoLabel);
                GUILayout.EndScrollView();
                }

            if (showPlayHelp)
                {
                helpScroll = GUILayout.BeginScrollView(helpScroll, GUILayout.Height(paneH * 0.4f));
                GUILayout.Label(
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
runs too long is cut off. Reload with Run while the game is running.", monoLabel);
                GUILayout.EndScrollView();
                }

            // The editor takes 62% of the pane height, or 32% when help is open.
            playCodeScroll = GUILayout.BeginScrollView(playCodeScroll,
                GUILayout.Height(paneH * (showPlayHelp ? 0.32f : 0.62f)));
            // This name ties the area to the "playcode" case in HandleClipboard.
            GUI.SetNextControlName("playcode");
            playCode = GUILayout.TextArea(playCode, monoArea, GUILayout.ExpandHeight(true));
            GUILayout.EndScrollView();

            GUILayout.Label("Output", smallLabel);
            playOutputScroll = GUILayout.BeginScrollView(playOutputScroll, GUILayout.ExpandHeight(true));
            foreach (var (text, color) in playOutput) ColoredLabel(text, color);
            GUILayout.EndScrollView();
            }

        /// <summary>
        /// Draws Run or Restart, then Stop, enabled while the runner is active or the autopilot is
        /// in LLM mode. Example resets the runner's config, and a counter shows the step against
        /// maxSteps. The settings pane and the transcript follow.
        /// </summary>
        private void DrawAgentTab()
            {
            if (llm == null)
                {
                GUILayout.Label("No LlmAgentRunner in the scene.");
                return;
                }
            var cfg = llm.Config;

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(llm.IsActive ? "Restart" : "Run ⌘↩", GUILayout.Width(72)))
                RunAgent();
            GUI.enabled = llm.IsActive ||
                (autopilot != null && autopilot.CurrentMode == AgentAutopilot.Mode.Llm);
            if (GUILayout.Button("Stop", GUILayout.Width(48))) StopBrain();
            GUI.enabled = true;
            if (!collapsed)
                {
                if (GUILayout.Button("Example", GUILayout.Width(66)))
                    {
                    // Keyboard focus is dropped so the fields redraw from the reset values.
                    llm.ResetConfig();
                    GUIUtility.keyboardControl = 0;
                    }
                showSettings = GUILayout.Toggle(showSettings, " Settings", GUILayout.Width(76));
                }

            GUILayout.FlexibleSpace();
            GUILayout.Label($"{(collapsed ? "Agent · " : "")}{llm.State} · step {llm.Step}/{cfg.maxSteps}", smallLabel);
            GUILayout.EndHorizontal();

            if (collapsed) return;

            if (showSettings)
                {
                // Settings take 60% of the body in their own scroll view, and the transcript fills
                // the rest.
                agentScroll = GUILayout.BeginScrollView(agentScroll, GUILayout.Height(BodyHeight * 0.6f));
                DrawAgentSettings(cfg);
                GUILayout.EndScrollView();
                }

            GUILayout.Label("Transcript", smallLabel);
            logScroll = GUILayout.BeginScrollView(logScroll, GUILayout.ExpandHeight(true));
            foreach (var (text, color) in agentLog) ColoredLabel(text, color);
            GUILayout.EndScrollView();
            }

        /// <summary>
        /// The LLM agent's settings: provider, API key, model, step limit,
        /// effort, tools, instructions and goal.
        /// </summary>
        void DrawAgentSettings(LlmAgentRunner.AgentConfig cfg)
            {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Provider", GUILayout.Width(60));
            // Any provider other than "openai" shows as Claude. A switch writes "anthropic" or
            // "openai" and clears the typed key, so it cannot be saved under the new provider.
            int provider = cfg.provider == "openai" ? 1 : 0;
            int newProvider = GUILayout.Toolbar(provider, new[] { "Claude", "OpenAI" }, GUILayout.Width(160));
            if (newProvider != provider)
                {
                cfg.provider = newProvider == 1 ? "openai" : "anthropic";
                keyInput = "";
                }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("API key", GUILayout.Width(60));
            GUI.SetNextControlName("apikey");
            // Masked field; HandleClipboard refuses Copy and Cut on it.
            keyInput = GUILayout.PasswordField(keyInput, '•', GUILayout.Width(150));
            if (GUILayout.Button("Save", GUILayout.Width(44)))
                {
                ApiKeys.Save(cfg.provider, keyInput);
                keyInput = "";
                }
            // Stores the trimmed clipboard as the key without it entering the field. An empty
            // clipboard does nothing.
            if (GUILayout.Button("Paste", GUILayout.Width(48)))
                {
                var clip = (GUIUtility.systemCopyBuffer ?? "").Trim();
                if (clip.Length > 0)
                    {
                    ApiKeys.Save(cfg.provider, clip);
                    keyInput = "";
                    GUIUtility.keyboardControl = 0;
                    }
                }
            // A non-null Source means a key is available for the provider, and its text is shown
            // after the check mark.
            var have = ApiKeys.Source(cfg.provider);
            GUILayout.Label(have != null ? $"✔ {ApiKeys.DisplayName(cfg.provider)} key: {have}"
                : $"✖ no {ApiKeys.DisplayName(cfg.provider)} key",
                smallLabel);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Model", GUILayout.Width(60));
            GUI.SetNextControlName("model");
            cfg.Model = GUILayout.TextField(cfg.Model, GUILayout.Width(140));
            GUILayout.Label("Steps", GUILayout.Width(38));
            // The field is reparsed every frame. Text that doesn't parse leaves maxSteps
            // unchanged, and parsed values are clamped to 1–200, so 500 becomes 200 and 0 becomes
            // 1.
            if (int.TryParse(GUILayout.TextField(cfg.maxSteps.ToString(), GUILayout.Width(34)), out int s))
                cfg.maxSteps = Mathf.Clamp(s, 1, 200);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Effort", GUILayout.Width(60));
            var efforts = new[] { "low", "medium", "high", "xhigh" };
            // An effort not in the list shows as low, and because the toolbar result is written
            // back every frame, it becomes "low" at once.
            int e = Mathf.Max(0, System.Array.IndexOf(efforts, cfg.effort));
            cfg.effort = efforts[GUILayout.Toolbar(e, efforts, GUILayout.Width(240))];
            GUILayout.EndHorizontal();

            GUILayout.Label("Tools", smallLabel);
            // Tools are sorted alphabetically and laid out in rows. perRow fits 110 px per toggle
            // into the window width minus 40, with at least 2; a 470 px window gives 430 / 110 = 3
            // per row.
            var toolNames = llm.AvailableTools.Select(t => t.Name).OrderBy(n => n).ToList();
            int perRow = Mathf.Max(2, (int)((window.width - 40) / 110));
            for (int i = 0; i < toolNames.Count; i += perRow)
                {
                GUILayout.BeginHorizontal();
                foreach (var toolName in toolNames.Skip(i).Take(perRow))
                    {
                    // Toggling adds the name to, or removes it from, cfg.tools, which holds the
                    // enabled set.
                    bool was = cfg.tools.Contains(toolName);
                    bool now = GUILayout.Toggle(was, " " + toolName, GUILayout.Width(106));
                    if (now && !was) cfg.tools.Add(toolName);
                    if (!now && was) cfg.tools.Remove(toolName);
                    }
                GUILayout.EndHorizontal();
                }

            GUILayout.Label("Instructions: who the agent is and how it behaves", smallLabel);
            GUI.SetNextControlName("system");
            // Instructions and goal wrap words, and their names tie them to the "system" and
            // "goal" clipboard cases.
            cfg.system = GUILayout.TextArea(cfg.system, proseArea, GUILayout.MinHeight(90));

            GUILayout.Label("Goal: what to do now", smallLabel);
            GUI.SetNextControlName("goal");
            cfg.goal = GUILayout.TextArea(cfg.goal, proseArea, GUILayout.MinHeight(40));
            }

        /// <summary>
        /// Draws one output line in its color, then restores contentColor so later controls are
        /// unaffected.
        /// </summary>
        void ColoredLabel(string text, Color color)
            {
            var old = GUI.contentColor;
            GUI.contentColor = color;
            GUILayout.Label(text, monoLabel);
            GUI.contentColor = old;
            }

        /// <summary>
        /// Size is kept between MinSize and the screen, never below MinSize even on a small screen.
        /// Position keeps 60 px of the window on screen horizontally and the title strip
        /// vertically. On a 1920 × 1080 screen, a 470-wide window's x stays within −410..1860 and
        /// its y within 0..1052.
        /// </summary>
        void ClampToScreen()
            {
            window.width = Mathf.Clamp(window.width, MinSize.x, Mathf.Max(MinSize.x, Screen.width));
            window.height = Mathf.Clamp(window.height, MinSize.y, Mathf.Max(MinSize.y, Screen.height));
            window.x = Mathf.Clamp(window.x, 60 - window.width, Screen.width - 60);
            window.y = Mathf.Clamp(window.y, 0, Screen.height - TitleHeight);
            }

        /// <summary>
        /// Defaults to 470 × 380, placed 16 px in from the top-right corner. A stored value
        /// replaces it only when it splits into exactly four parts that all parse; otherwise the
        /// caught exception leaves the default.
        /// </summary>
        void LoadWindowRect()
            {
            window = new Rect(Screen.width - 470 - 16, 16, 470, 380);
            try
                {
                var parts = PlayerPrefs.GetString(RectPrefKey, "").Split(',');
                if (parts.Length == 4)
                    window = new Rect(float.Parse(parts[0]), float.Parse(parts[1]), float.Parse(parts[2]), float.Parse(parts[3]));
                }
            catch (Exception) { }
            }

        void SaveWindowRect()
            {
            try
                {
                // Values are rounded to whole pixels. Exceptions are swallowed so that a failed
                // write does not escape SaveAll.
                PlayerPrefs.SetString(RectPrefKey, $"{window.x:0},{window.y:0},{window.width:0},{window.height:0}");
                }
            catch (Exception) { }
            }

        /// <summary>
        /// Built once, on the first OnGUI pass. A 1×1 translucent dark texture is the window
        /// background in both normal and onNormal states. Code and prose areas share the monospace
        /// font and only prose wraps. Rich text is off, so angle brackets in code show as typed.
        /// </summary>
        void EnsureStyles()
            {
            if (panelStyle != null) return;

            mono = LoadMonoFont();
            var background = new Texture2D(1, 1);
            background.SetPixel(0, 0, new Color(0.08f, 0.09f, 0.1f, 0.88f));
            background.Apply();

            panelStyle = new GUIStyle(GUI.skin.window)
                {
                normal = { background = background },
                onNormal = { background = background },
                padding = new RectOffset(10, 10, 6, 22)
                };
            monoArea = new GUIStyle(GUI.skin.textArea) { font = mono, fontSize = 12, wordWrap = false, richText = false };
            proseArea = new GUIStyle(monoArea) { wordWrap = true };
            monoLabel = new GUIStyle(GUI.skin.label) { font = mono, fontSize = 11, wordWrap = true, richText = false };
            smallLabel = new GUIStyle(GUI.skin.label) { fontSize = 11, normal = { textColor = new Color(0.7f, 0.74f, 0.78f) } };
            headerLabel = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            }

        /// <summary>
        /// Returns a 12-point dynamic font for the first installed name in the list, matched
        /// case-insensitively. It returns null when none is installed or the lookup throws, and
        /// styles with a null font fall back to the skin's font.
        /// </summary>
        static Font LoadMonoFont()
            {
            try
                {
                var installed = new HashSet<string>(Font.GetOSInstalledFontNames(), StringComparer.OrdinalIgnoreCase);
                foreach (var name in new[] { "Menlo", "Monaco", "Consolas", "Cascadia Mono", "Courier New", "DejaVu Sans Mono", "Liberation Mono" })
                    if (installed.Contains(name))
                        return Font.CreateDynamicFontFromOSFont(name, 12);
                }
            catch (Exception ex)
                {
                Debug.LogWarning("[AgentPanel] OS font lookup failed, using the default font: " + ex.Message);
                }
            return null;
            }
        }
    }
