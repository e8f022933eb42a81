using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace StreetHockey
{
    /// <summary>
    /// Authored goalie. The level sets reaction time, read noise, slide
    /// speed, anticipation and memory. It reads the shot once at the release
    /// frame, with noise, and commits to that read.
    /// </summary>
    public sealed class HockeyGoalie
    {
        /// <summary>
        /// Per-level tuning, picked by ProfileFor in HockeyGame.
        /// </summary>
        public sealed class Profile
        {
            /// <summary>Push-off delay, seconds from release.</summary>
            public float ReactionSeconds = 0.20f;
            /// <summary>Metres of error in reading the release frame.</summary>
            public float ReadNoise = 0.08f;
            /// <summary>Top slide speed, m/s.</summary>
            public float LateralSpeed = 4.0f;
            /// <summary>Fraction of the setup bias baked into the ready stance.</summary>
            public float Anticipation = 0.4f;
            /// <summary>How many prior shots of setup bias the goalie remembers.</summary>
            public int Memory = 8;
        }

        public Profile Settings { get; }
        public float X { get; private set; }
        public float Lean { get; private set; }
        public bool Butterfly { get; private set; }
        public bool GloveUp { get; private set; }
        public bool BlockerOut { get; private set; }
        public float LastReactionSeconds { get; private set; }
        public Vector2 ReadPoint { get; private set; }

        // Goal mouth, metres.
        public const float GoalHalfWidth = 0.915f;
        public const float GoalHeight = 1.22f;
        public const float Depth = 1.0f;

        // Coverage shapes, metres, relative to the goalie's position.
        const float BodyHalfWidth = 0.30f;
        const float BodyTop = 1.00f;
        const float PadHalfWidthStand = 0.36f;
        const float PadTopStand = 0.50f;
        const float FiveHoleHalf = 0.11f;   // gap between the stand-up pads
        const float FiveHoleTop = 0.30f;
        const float PadHalfWidthButterfly = 0.60f;
        const float PadTopButterfly = 0.40f;
        const float GloveX = 0.50f;
        const float GloveY = 0.95f;
        const float GloveRadius = 0.19f;
        const float BlockerX = -0.50f;
        const float BlockerY = 0.85f;
        const float BlockerRadius = 0.16f;

        float homeX;
        float targetX;
        bool reacting;
        readonly List<Vector2> recentTargets = new List<Vector2>();

        public HockeyGoalie(Profile settings)
        {
            Settings = settings;
        }

        /// <summary>Ready stance for the next shot, from remembered setups.</summary>
        public void Prepare()
        {
            float bias = 0f;
            if (recentTargets.Count > 0)
            {
                float sum = 0f;
                foreach (var t in recentTargets) sum += t.x;
                bias = sum / recentTargets.Count;
            }
            // The average remembered target x is divided by the goal half-width, so a bias of
            // 0.915 m or more gives full lean.
            Lean = Mathf.Clamp(bias / GoalHalfWidth, -1f, 1f);
            // The stance shifts by only the Anticipation fraction of the bias and is capped at
            // 0.45 m from centre. Example: bias 0.6 with anticipation 0.65 gives 0.39.
            homeX = Mathf.Clamp(bias * Settings.Anticipation, -0.45f, 0.45f);

            X = homeX;
            targetX = homeX;
            reacting = false;
            GloveUp = BlockerOut = Butterfly = false;
            ReadPoint = new Vector2(X, 0.6f);
            LastReactionSeconds = Settings.ReactionSeconds;
        }

        /// <summary>
        /// Called at the release frame: read the ball, choose a slide target.
        /// </summary>
        public void OnShotReleased(Vector2 trueCrossing, float flightSeconds)
        {
            // Faster shots are harder to read.
            float slowness = Mathf.InverseLerp(0.25f, 0.7f, flightSeconds);
            float noise = Settings.ReadNoise * Mathf.Lerp(1.4f, 0.8f, slowness);
            var read = trueCrossing + new Vector2(Gaussian() * noise, Gaussian() * noise);
            ReadPoint = read;

            // Exactly one posture is committed per shot: butterfly for low reads, otherwise glove
            // or blocker by the side of the read.
            Butterfly = read.y < 0.45f;
            GloveUp = !Butterfly && read.x >= X;
            BlockerOut = !Butterfly && read.x < X;

            // Slide so the committed hand (or the pads in the butterfly)
            // lines up with the read.
            float handOffset = Butterfly ? 0f : (GloveUp ? GloveX : BlockerX);
            // The glove sits at +0.5 and the blocker at -0.5 relative to X, so the body slides to
            // put that hand on the read. The slide is limited to the goal mouth.
            targetX = Mathf.Clamp(read.x - handOffset, -GoalHalfWidth, GoalHalfWidth);

            reacting = true;
        }

        /// <summary>Advance the slide, starting ReactionSeconds after release.</summary>
        public void Tick(float sinceRelease, float dt)
        {
            // The goalie stays put until the reaction delay has passed.
            if (!reacting || sinceRelease < Settings.ReactionSeconds) return;

            // Butterfly slides run at 60% speed.
            float speed = Settings.LateralSpeed * (Butterfly ? 0.6f : 1f);
            X = Mathf.MoveTowards(X, targetX, speed * dt);
        }

        /// <summary>
        /// Coverage check against the true crossing point, built from the
        /// current posture (pads, body, glove and blocker).
        /// </summary>
        public bool Saves(Vector2 crossing, out string savedBy)
        {
            // All coverage shapes are measured relative to the goalie's current X, using the true
            // crossing rather than the read.
            float dx = crossing.x - X;
            float top = crossing.y;
            savedBy = null;

            if (Butterfly)
            {
                if (Mathf.Abs(dx) <= PadHalfWidthButterfly && top <= PadTopButterfly)
                    savedBy = "pads";
                else if (Mathf.Abs(dx) <= BodyHalfWidth && top <= 0.65f)
                    savedBy = "body";
            }
            else
            {
                // The five-hole between the stand-up pads is open.
                bool fiveHole = Mathf.Abs(dx) <= FiveHoleHalf
                                && top <= FiveHoleTop;
                if (!fiveHole && Mathf.Abs(dx) <= PadHalfWidthStand && top <= PadTopStand)
                    savedBy = "pads";
                else if (!fiveHole && Mathf.Abs(dx) <= BodyHalfWidth && top <= BodyTop)
                    savedBy = "body";
            }

            if (savedBy == null)
            {
                // The committed hand covers 125% of its radius and the other hand 80%.
                float gloveR = GloveRadius * (GloveUp ? 1.25f : 0.80f);
                float blockerR = BlockerRadius * (BlockerOut ? 1.25f : 0.80f);
                // Hands sit lower in the butterfly.
                float gloveH = GloveY - (Butterfly ? 0.3f : 0f);
                float blockerH = BlockerY - (Butterfly ? 0.3f : 0f);
                if (Vector2.Distance(new Vector2(dx, top), new Vector2(GloveX, gloveH)) <= gloveR)
                    savedBy = "glove";
                else if (Vector2.Distance(new Vector2(dx, top), new Vector2(BlockerX, blockerH)) <= blockerR)
                    savedBy = "blocker";
            }

            return savedBy != null;
        }

        /// <summary>Remember this shot's setup for the goalie's anticipation.</summary>
        public void Learn(Vector2 target)
        {
            recentTargets.Add(target);
            // Only the newest Memory targets are kept, oldest first out.
            while (recentTargets.Count > Settings.Memory)
                recentTargets.RemoveAt(0);
        }

        public void Forget() => recentTargets.Clear();

        static float Gaussian()
        {
            float u1 = 1f - Random.value;
            float u2 = Random.value;
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Cos(2f * Mathf.PI * u2);
        }
    }
}
