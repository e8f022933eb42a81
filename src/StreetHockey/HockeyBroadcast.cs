/*
 * Turns a bound HockeyGame's state and events into presentation: a smoothed camera, a ball trail
 * and light, an on-screen score bug, speed readout, intro cards, a countdown and banners. Bind
 * sets up the camera under the game's transform, adds the trail and light to the ball, and
 * subscribes OnEvent to the game's Emitted event. OnEvent writes shared fields: trail and light
 * settings, speed text, banner text and colour, and a held result camera pose with its expiry
 * time. Each frame LateUpdate picks a target pose from the game's state or intro progress, smooths
 * toward it and moves the card fade. OnGUI draws from those same fields, and both per-frame
 * methods do nothing until Bind has set game.
 */
using System;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace StreetHockey
{
    /// <summary>Broadcast polish around HockeyGame: the camera, the intro reveal cards, the "FIRST SHOT"
    /// countdown, the on-screen score bug, banners and the ball trail. Listens to the game's events and
    /// changes nothing in the game.</summary>
    public class HockeyBroadcast : MonoBehaviour
    {
        private HockeyGame game;
        private Camera cam;
        private Transform ball;
        private Light ballLight;
        private TrailRenderer trail;
        /// <summary>
        /// Current smoothed field of view; Bind applies the starting 40 before any smoothing runs.
        /// </summary>
        private float fov = 40f;
        /// <summary>
        /// camPos and camLook are in the game's local space, because the camera is parented to the
        /// game transform and the look point is converted with TransformPoint before LookAt.
        /// </summary>
        private Vector3 camPos;
        private Vector3 camLook;
        /// <summary>
        /// SmoothDamp velocity state carried from frame to frame; LateUpdate zeroes both on a cut
        /// so the next move starts from rest.
        /// </summary>
        private Vector3 posVelocity;
        private Vector3 lookVelocity;
        private float fovVelocity;
        /// <summary>
        /// Until Time.time passes this, LateUpdate aims at holdPos and holdLook, unless the game is
        /// in Intro, which takes priority.
        /// </summary>
        private float resultCamUntil;
        private Vector3 holdPos;
        private Vector3 holdLook;
        /// <summary>
        /// Shown while Time.time is below bannerUntil; a null or empty banner draws nothing.
        /// </summary>
        private string banner;
        private float bannerUntil;
        private float speedUntil;
        private string speedText = "";
        private Color bannerColor = Color.white;
        private string cardTitle;
        private string cardLine;
        /// <summary>
        /// Intro card opacity from 0 to 1, moved at 4 per second in LateUpdate, so a full fade
        /// takes a quarter second.
        /// </summary>
        private float cardAlpha;
        /// <summary>
        /// Built lazily on the first OnGUI call, since GUI.skin may only be used inside OnGUI.
        /// </summary>
        private GUIStyle bugStyle, bugBold, bannerStyle, smallStyle, cardTitleStyle, cardLineStyle, countStyle;
        private Texture2D bugBg;
        /// <summary>
        /// -1 means no intro phase seen yet, so the first IntroCamera call counts as a cut.
        /// </summary>
        private int introPhase = -1;
        /// <summary>
        /// Read through a clamp to 1..3, so index 0 is never shown.
        /// </summary>
        private static readonly string[] LevelNames = { "", "OPEN", "PERCEPTUAL", "PRO" };

        /// <summary>
        /// Used in three places: the Flight camera's interpolation range, the shooter card text and
        /// IntroCamera.
        /// </summary>
        private const float ShotDistance = 8f;
        /// <summary>
        /// These bounds split intro progress into four phases; for example p = 0.45 falls in phase
        /// 1 with u = (0.45 - 0.316) / 0.263 ≈ 0.51.
        /// </summary>
        private const float IntroDeckEnd = 0.316f;
        private const float IntroGoalieEnd = 0.579f;
        private const float IntroShooterEnd = 0.842f;

        /// <summary>Called once the game is built: parents the camera to the game and adds the ball's
        /// trail and light.</summary>
        public void Bind(HockeyGame g, Camera camera, Transform ballTransform)
        {
            game = g;
            cam = camera;
            ball = ballTransform;
            // worldPositionStays is false, so the local position set below is measured in the
            // game's space, like camPos.
            cam.transform.SetParent(g.transform, false);
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.08f;
            cam.farClipPlane = 200f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.02f, 0.025f, 0.035f);
            // Starting camPos and camLook at the title pose gives the first LateUpdate smoothing a
            // sensible starting point.
            camPos = TitlePosition();
            camLook = TitleLook();
            cam.transform.localPosition = camPos;
            cam.transform.LookAt(g.transform.TransformPoint(camLook));

            // Each Bind call adds another trail, light and event handler, so it is meant to run
            // once per ball.
            trail = ball.gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.35f;
            trail.startWidth = 0.09f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.02f;
            trail.material = HockeyRink.Neon("Ball Trail", new Color(1.0f, 0.5f, 0.1f), 1.2f);
            // The trail stays off until shot_fired, so repositioning the ball between shots leaves
            // no streak.
            trail.emitting = false;

            var li = new GameObject("Ball Light");
            // Parenting the light to the ball makes it follow with no per-frame code.
            li.transform.SetParent(ball, false);
            ballLight = li.AddComponent<Light>();
            ballLight.type = LightType.Point;
            ballLight.color = new Color(1.0f, 0.55f, 0.15f);
            ballLight.range = 2.5f;
            ballLight.intensity = 0.4f;
            ballLight.shadows = LightShadows.None;

            game.Emitted += OnEvent;
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the game from invoking OnEvent on a destroyed component.
            if (game != null) game.Emitted -= OnEvent;
        }

        // ---- game events: ball trail, light, speed readout and banners ----
        private void OnEvent(string name, JObject data, float time)
        {
            // Event names not listed here are ignored.
            switch (name)
            {
                case "session_start":
                    // Resetting the phase makes the next intro open with a cut; clearing the
                    // banner drops any leftover final score.
                    introPhase = -1;
                    banner = null;
                    break;
                case "shot_ready":
                    trail.emitting = false;
                    // Clear removes the previous shot's points so the new trail does not streak
                    // from the old spot.
                    trail.Clear();
                    ballLight.intensity = 0.6f;
                    speedText = "";
                    break;
                case "shot_fired":     // ball speed, shown in km/h
                    trail.emitting = true;
                    ballLight.intensity = 2.5f;
                    // The payload value is read as a float and truncated toward zero; for example
                    // 87.9 shows "87 km/h".
                    speedText = $"{(int)(float)data["speed_kmh"]} km/h";
                    speedUntil = Time.time + 3f;
                    break;
                case "result":         // the banner words; the camera holds for a beat so the replay lands
                    // Any outcome other than goal, save or post, including a missing one, falls to
                    // WIDE; a save with no saved_by still shows "SAVE  ·  " with no name after it.
                    string outcome = (string)data["outcome"];
                    (banner, bannerColor) = outcome switch
                    {
                        "goal" => ("GOAL!", new Color(0.2f, 0.95f, 1f)),
                        "save" => ("SAVE  ·  " + ((string)data["saved_by"] ?? "").ToUpperInvariant(),
                                   new Color(1f, 0.35f, 0.3f)),
                        "post" => ("OFF THE POST", new Color(1f, 0.8f, 0.3f)),
                        _ => ("WIDE", new Color(0.8f, 0.8f, 0.85f)),
                    };
                    // The banner lasts 1.6 s, and OnGUI fades it over the last 0.4 s.
                    bannerUntil = Time.time + 1.6f;
                    float cross = (float)data["cross_x"];
                    // A cross_x of exactly zero counts as the right side; for example cross_x =
                    // 0.8 puts the camera at x = -2.6 looking at x = 0.4.
                    float side = cross >= 0f ? -1f : 1f;   // an angle from the side opposite the cross
                    holdPos = new Vector3(side * 2.6f, 1.9f, -4.2f);
                    holdLook = new Vector3(cross * 0.5f, 0.7f, 0.3f);
                    // The camera hold lasts 1.7 s, a tenth longer than the banner.
                    resultCamUntil = Time.time + 1.7f;
                    ballLight.intensity = outcome == "goal" ? 4f : 1.2f;
                    break;
                case "session_over":
                    // The goal count is read from the payload as an int.
                    banner = $"FINAL  ·  {(int)data["goals"]} GOALS";
                    bannerColor = new Color(0.2f, 0.95f, 1f);
                    bannerUntil = Time.time + 4f;
                    break;
            }
        }

        // ---- camera ----

        /// <summary>Seated behind the shooter, lane side.</summary>
        private static Vector3 ReadyPosition() => new Vector3(2.3f, 2.1f, -12.6f);
        private static Vector3 ReadyLook() => new Vector3(0f, 0.9f, -3f);
        /// <summary>Title wander: behind the out-of-play pose, framing the parked shooter and the goalie.</summary>
        private static Vector3 TitlePosition() => new Vector3(-5f, 2.8f, -18f);
        private static Vector3 TitleLook() => new Vector3(0.3f, 0.9f, -5f);

        private void LateUpdate()
        {
            if (game == null) return;
            Vector3 wantPos, wantLook;
            // The default 0.28 s smooth time holds for the result hold, Windup and the default
            // branch; Intro, Title and Flight override it.
            float wantFov, smooth = 0.28f;
            bool cut = false;
            // Priority order: intro shots first, then the timed result hold, then a pose per game
            // state.
            if (game.Current == HockeyGame.State.Intro)
            {
                IntroCamera(out wantPos, out wantLook, out wantFov, out cut);
                smooth = 0.9f;
            }
            else if (Time.time < resultCamUntil)
            {
                wantPos = holdPos; wantLook = holdLook; wantFov = 34f;
            }
            else switch (game.Current)
                {
                    case HockeyGame.State.Title:      // a slow sway behind the parked out-of-play pose
                        // A sideways sway of ±0.6 with a period of about 42 s (2π / 0.15).
                        wantPos = TitlePosition() + new Vector3(Mathf.Sin(Time.time * 0.15f) * 0.6f, 0f, 0f);
                        wantLook = TitleLook();
                        wantFov = 46f;
                        smooth = 1.2f;
                        break;
                    case HockeyGame.State.Windup:   // the reveal: the stick rises, the shooter settles
                        wantPos = ReadyPosition() + new Vector3(-0.3f, -0.15f, 1f);
                        wantLook = ReadyLook();
                        wantFov = 38f;
                        break;
                    case HockeyGame.State.Flight:   // follow at the ball: over the shooter's shoulder, then down-ice
                        Vector3 b = ball.localPosition;
                        // u runs from 0 with the ball at z = -8 to 1 at z = 0, and is clamped
                        // outside that; a ball at z = -4 gives u = 0.5, so the camera sits at x =
                        // 1.5, z = -8.
                        float u = Mathf.InverseLerp(-ShotDistance, 0f, b.z);
                        wantPos = new Vector3(Mathf.Lerp(2f, 1f, u), 1.9f, b.z - 4f);
                        // The look point leads the ball by 2.5 along z and never drops below a
                        // height of 0.5.
                        wantLook = new Vector3(b.x * 0.6f, Mathf.Max(0.5f, b.y * 0.7f + 0.3f), b.z + 2.5f);
                        wantFov = 36f;
                        // The short smooth time keeps the camera close behind a fast ball.
                        smooth = 0.08f;
                        break;
                    default:                        // seated/ready, the prolonged ·SET·, and anything else
                        wantPos = ReadyPosition(); wantLook = ReadyLook(); wantFov = 40f;
                        break;
                }
            // The dolly: smoothed position, look and field of view; a cut jumps straight to the target.
            float dt = Time.deltaTime;
            // Zeroing the velocities stops momentum from before a cut leaking into the next
            // frame's smoothing.
            if (cut) posVelocity = lookVelocity = Vector3.zero;
            // Position and look speed are capped at 50 units per second.
            camPos = cut ? wantPos : Vector3.SmoothDamp(camPos, wantPos, ref posVelocity, smooth, 50f, dt);
            camLook = cut ? wantLook : Vector3.SmoothDamp(camLook, wantLook, ref lookVelocity, smooth, 50f, dt);
            // The field of view uses its own fixed 0.25 s smooth time whatever the branch chose.
            fov = cut ? wantFov : Mathf.SmoothDamp(fov, wantFov, ref fovVelocity, 0.25f, 100f, dt);
            cam.transform.localPosition = camPos;
            // LookAt needs a world point, so the local look target is converted through the game
            // transform.
            cam.transform.LookAt(game.transform.TransformPoint(camLook));
            cam.fieldOfView = fov;

            // The intro reveal cards fade in during the intro and out after it.
            float wantAlpha = game.Current == HockeyGame.State.Intro && introPhase < 3 ? 1f : 0f;
            cardAlpha = Mathf.MoveTowards(cardAlpha, wantAlpha, dt * 4f);
        }

        /// <summary>Intro shots: the rink, the goalie, the shooter, then the dolly back to the ready pose;
        /// each new phase is a cut.</summary>
        private void IntroCamera(out Vector3 pos, out Vector3 look, out float fovOut, out bool cut)
        {
            // The phase bounds treat progress as running from 0 to 1.
            float p = game.IntroProgress;
            int phase;
            float u;   // 0..1 within the phase, for the slow pushes
            if (p < IntroDeckEnd) { phase = 0; u = p / IntroDeckEnd; }
            else if (p < IntroGoalieEnd)
            { phase = 1; u = (p - IntroDeckEnd) / (IntroGoalieEnd - IntroDeckEnd); }
            else if (p < IntroShooterEnd)
            { phase = 2; u = (p - IntroGoalieEnd) / (IntroShooterEnd - IntroGoalieEnd); }
            else { phase = 3; u = (p - IntroShooterEnd) / (1f - IntroShooterEnd); }
            // Any phase change counts as a cut, including the first frame after introPhase was
            // reset to -1.
            cut = phase != introPhase;
            introPhase = phase;

            // The goalie's profile supplies the reaction time and shuffle speed shown on the phase
            // 1 card.
            HockeyGoalie.Profile prof = game.Goalie.Settings;
            switch (phase)
            {
                case 0:   // the rink, high and wide, holding for the call
                    // A slow push from the far wide pose toward the rink across the phase.
                    pos = Vector3.Lerp(new Vector3(-5.8f, 3f, -19.5f), new Vector3(-4.4f, 2.6f, -15.5f), u);
                    look = TitleLook();
                    fovOut = 50f;
                    cardTitle = "STREET HOCKEY SHOOTOUT";
                    // The level number is shown as given, but its name comes from the clamp, so
                    // level 0 shows OPEN and level 7 shows PRO.
                    cardLine = $"DECK 3  ·  ASHGRID   ·   10 SHOTS   ·   LEVEL {game.FairnessLevel}  {LevelNames[Mathf.Clamp(game.FairnessLevel, 1, 3)]}";
                    break;
                case 1:   // the AI goalie between the posts, close
                    pos = Vector3.Lerp(new Vector3(-2.8f, 1.5f, -4.6f), new Vector3(-2.1f, 1.35f, -3.8f), u);
                    look = new Vector3(0.1f, 1.0f, -1f);
                    fovOut = 34f;
                    cardTitle = "GOALIE   ·   AI";
                    // Seconds become milliseconds, for example 0.25 gives "REACTS IN 250 ms".
                    cardLine = $"REACTS IN {Mathf.RoundToInt(prof.ReactionSeconds * 1000f)} ms   ·   SHUFFLES {prof.LateralSpeed:0.0} m/s   ·   LEARNS THE SHOOTER'S PATTERN";
                    break;
                case 2:   // the shooter, at the camera angle, eight metres off
                    pos = Vector3.Lerp(new Vector3(-2.3f, 1.4f, -6.1f), new Vector3(-1.8f, 1.3f, -6.4f), u);
                    look = new Vector3(0.5f, 1.0f, -8.5f);
                    fovOut = 34f;
                    cardTitle = $"SHOOTER   ·   {game.ShooterName.ToUpperInvariant()}";
                    cardLine = $"10 SHOTS FROM {ShotDistance:0} m   ·   AIMS WITH ITS OWN PLAY PROGRAM   ·   CORNERS SCORE";
                    break;
                default:  // dolly back to the opening pose — including the ·SET· hold
                    // The dolly ends exactly on ReadyPosition, the default state target, so
                    // leaving Intro needs no jump.
                    pos = Vector3.Lerp(ReadyPosition() + new Vector3(0.6f, 0.4f, -0.8f), ReadyPosition(), u);
                    look = ReadyLook();
                    fovOut = 40f;
                    // The shooter's card stays drawn while its alpha fades to zero during the final
                    // phase, before the countdown shows.
                    break;
            }
        }

        // ---- screen: score bug, speed, intro cards, countdown and banners ----

        private void OnGUI()
        {
            if (game == null) return;
            // One-time setup, done on the first OnGUI call after Bind.
            if (bugStyle == null)
            {
                // A 1×1 translucent texture, stretched to draw every panel background.
                bugBg = new Texture2D(1, 1);
                bugBg.SetPixel(0, 0, new Color(0.02f, 0.03f, 0.05f, 0.78f));
                bugBg.Apply();
                bugStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, normal = { textColor = new Color(0.85f, 0.9f, 0.95f) } };
                bugBold = new GUIStyle(bugStyle) { fontStyle = FontStyle.Bold, fontSize = 17, normal = { textColor = Color.white } };
                bannerStyle = new GUIStyle(GUI.skin.label) { fontSize = 46, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = new Color(0.6f, 0.9f, 1f) } };
                cardTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
                cardLineStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, normal = { textColor = new Color(0.6f, 0.9f, 1f) } };
                countStyle = new GUIStyle(GUI.skin.label) { fontSize = 72, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            }
            // In these states the current shot counts as in progress on the bug.
            bool playing = game.Current == HockeyGame.State.Ready || game.Current == HockeyGame.State.Windup
                || game.Current == HockeyGame.State.Flight || game.Current == HockeyGame.State.Set;
            string goalie = game.Current == HockeyGame.State.Title ? "warming up"
                : game.Current == HockeyGame.State.Intro ? "taking the crease"
                : game.Current == HockeyGame.State.Over ? "done" : "ready";
            var rect = new Rect(24, Screen.height - 96, 440, 72);
            GUI.DrawTexture(rect, bugBg);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 6, rect.height), Texture2D.whiteTexture);   // city accent
            GUI.Label(new Rect(rect.x + 16, rect.y + 8, 300, 22), "STREET HOCKEY SHOOTOUT  ·  DECK 3", smallStyle);
            GUI.Label(new Rect(rect.x + 16, rect.y + 30, 200, 26), $"{game.ShooterName.ToUpperInvariant()}   {game.Goals}", bugBold);
            // For example, with 3 shots taken during Flight it reads SHOT 4 / 10; the count never
            // goes above 10.
            GUI.Label(new Rect(rect.x + 170, rect.y + 30, 260, 26),
                $"SHOT {Mathf.Min(game.ShotsTaken + (playing ? 1 : 0), 10)} / 10   ·   LEVEL {game.FairnessLevel}", bugStyle);
            GUI.Label(new Rect(rect.x + 16, rect.y + 50, 300, 20), $"GOALIE  ·  {goalie}", smallStyle);

            // The speed panel shows for 3 s after a shot and only when text is set, so
            // shot_ready's empty text hides it.
            if (Time.time < speedUntil && speedText.Length > 0)
            {
                var sp = new Rect(Screen.width - 180, Screen.height - 76, 156, 40);
                GUI.DrawTexture(sp, bugBg);
                GUI.Label(new Rect(sp.x + 12, sp.y + 8, 140, 24), speedText, bugBold);
            }

            // The intro reveal cards, one at a time.
            if (cardAlpha > 0.01f && cardTitle != null)
            {
                Color prev = GUI.color;
                // GUI.color's alpha fades everything drawn for the card, and it is restored
                // afterwards so later elements are unaffected.
                GUI.color = new Color(1, 1, 1, cardAlpha);
                var cardRect = new Rect(Screen.width * 0.08f, Screen.height - 190, Screen.width * 0.84f, 78);
                GUI.DrawTexture(cardRect, bugBg);
                GUI.DrawTexture(new Rect(cardRect.x, cardRect.y, 6, cardRect.height), Texture2D.whiteTexture);
                GUI.Label(new Rect(cardRect.x + 22, cardRect.y + 8, cardRect.width - 40, 40), cardTitle, cardTitleStyle);
                // The line shows as empty if no card text has been set.
                GUI.Label(new Rect(cardRect.x + 24, cardRect.y + 46, cardRect.width - 40, 24), cardLine ?? "", cardLineStyle);
                GUI.color = prev;
            }

            // The countdown to the first shot during the last intro phase.
            if (game.Current == HockeyGame.State.Intro && game.IntroProgress >= IntroShooterEnd)
            {
                // Maps the last phase to a countdown: at p = 0.842 left is about 1.5, "2" shows
                // until p ≈ 0.895 (left = 1), "1" until p ≈ 0.947 (left = 0.5), then "GO".
                float left = (1f - game.IntroProgress) * 9.5f;
                GUI.Label(new Rect(0, Screen.height * 0.14f, Screen.width, 60), "FIRST SHOT",
                    new GUIStyle(bannerStyle) { fontSize = 30, normal = { textColor = new Color(0.6f, 0.9f, 1f) } });
                GUI.Label(new Rect(0, Screen.height * 0.22f, Screen.width, 90), left > 1f ? "2" : left > 0.5f ? "1" : "GO", countStyle);
            }

            if (Time.time < bannerUntil && !string.IsNullOrEmpty(banner))
            {
                // Alpha stays at 1 until the last 0.4 s, then falls linearly; with 0.2 s left it
                // is 0.5.
                float a = Mathf.Clamp01((bannerUntil - Time.time) / 0.4f);
                Color prev = GUI.color;
                GUI.color = new Color(bannerColor.r, bannerColor.g, bannerColor.b, a);
                GUI.Label(new Rect(0, Screen.height * 0.16f, Screen.width, 70), banner, bannerStyle);
                GUI.color = prev;
            }
            // The title screen prompt shows for as long as the game waits in Title.
            if (game.Current == HockeyGame.State.Title)
                GUI.Label(new Rect(0, Screen.height * 0.5f - 20, Screen.width, 40), "WAITING FOR THE SHOOTER'S PLAY PROGRAM  (game.start{level = n})",
                    new GUIStyle(bannerStyle) { fontSize = 18, normal = { textColor = new Color(0.7f, 0.8f, 0.9f) } });
        }
    }
}
