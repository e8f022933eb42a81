/*
 * Builds a jointed roller-hockey player out of Unity primitives and poses it procedurally every
 * frame. Build creates a GameObject with this component. BuildRig then nests empty joint
 * transforms and primitive parts, with their colliders removed, into hips, spine, neck, two arms,
 * two legs and a stick or paddle. Callers drive the pose through the Set methods, which only clamp
 * and store targets. LateUpdate eases smoothed copies toward those targets and hands off to
 * PoseShooter, which blends four key poses by shot progress, or to PoseGoalie. Both set the body
 * and leg joints directly, then place the arms last with the two-bone IK in SolveArm.
 */
using UnityEngine;

namespace StreetHockey
{
    /// Articulated roller-hockey figure built from primitives; a shooter or a
    /// goalie on one rig. The shooter holds the stick with the right hand on
    /// top of the shaft.
    public class HockeyFigure : MonoBehaviour
    {
        /// <summary>
        /// Chosen once in Build and fixed afterwards; it decides which parts BuildRig creates and
        /// which pose routine LateUpdate calls.
        /// </summary>
        public enum Kind { Shooter, Goalie }

        // Bone lengths (local pivot to pivot); the arms are solved to reach
        // their targets every frame.
        const float UpperArm = 0.30f, Forearm = 0.30f, ShaftLength = 1.30f;
        /// <summary>
        /// Forward distance of the blade tip from the shaft line. The shooter's stick solve
        /// subtracts it to find where the shaft must end, and the goalie lowers the paddle hand's
        /// resting height by the same amount.
        /// </summary>
        const float BladeOffset = 0.10f;

        public Kind Type { get; private set; }

        /// <summary>
        /// Joint transforms filled in by BuildRig; LateUpdate returns early while hips is still
        /// null.
        /// </summary>
        Transform figure, hips, spine, neck;
        Transform shoulderL, shoulderR, elbowL, elbowR;
        Transform hipL, hipR, kneeL, kneeR;
        Transform stick;            // shooter's stick, or the goalie's paddle
        /// <summary>
        /// Marker at the lower end of the shooter's blade, readable from outside; it stays null for
        /// a goalie.
        /// </summary>
        public Transform BladeTip { get; private set; }

        /// <summary>
        /// Standing hip height for the kind. The goalie pose measures its crouch and butterfly drop
        /// down from it, while the shooter takes hip height from its key poses instead.
        /// </summary>
        float hipHeight;

        // Targets set by the caller; the rig eases toward them each frame.
        float shot;     // forehand phase 0..1
        float crouch, butterfly, gloveUp, blockerOut, lean;
        /// <summary>
        /// The idle target starts at full, but its smoothed copy sIdle starts at zero, so the sway
        /// fades in rather than popping on.
        /// </summary>
        float idle = 1f;
        /// <summary>
        /// SmoothDamp velocity state, one per smoothed value; it must persist between frames or the
        /// easing restarts from rest.
        /// </summary>
        float vCrouch, vButterfly, vGlove, vBlocker, vLean, vIdle;
        /// <summary>
        /// Goalie reach target as figure-local x and height. PoseGoalie clamps it separately for
        /// each hand, so one value steers the glove on the left and the paddle on the right.
        /// </summary>
        Vector2 reach = new Vector2(-0.45f, 0.95f);

        // Where the play is (yaw and pitch in degrees), plus the smoothed
        // pose state.
        float trackYaw, trackPitch;
        /// <summary>
        /// Smoothed tracking angles. The shooter puts half of them on the neck, and the goalie
        /// spreads them over hips, spine and neck.
        /// </summary>
        float sTrackYaw, sTrackPitch, vTrackYaw, vTrackPitch;
        float sCrouch, sButterfly, sGlove, sBlocker, sLean, sIdle;
        /// <summary>
        /// Seconds accumulated while updating; it only feeds the sine waves of the idle motion.
        /// </summary>
        float phase;

        // ------------------------------------------------------ construction

        /// Builds the figure under `parent` and returns its rig.
        public static HockeyFigure Build(string name, Transform parent, Kind kind,
                                         Material skin, Material jersey, Material pants,
                                         Material gear, Material accent,
                                         Material leather = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var fig = go.AddComponent<HockeyFigure>();
            fig.Type = kind;
            // A missing leather material falls back to gear, so the gloves, cuff and blocker
            // always get a material.
            fig.BuildRig(skin, jersey, pants, gear, accent,
                         leather != null ? leather : gear);
            return fig;
        }

        void BuildRig(Material skin, Material jersey, Material pants,
                      Material gear, Material accent, Material leather)
        {
            // Every size and part choice below branches on this flag; the goalie gets a wider
            // body, pads, mask and paddle.
            bool goalie = Type == Kind.Goalie;
            hipHeight = goalie ? 0.88f : 0.95f;

            // An extra Figure joint sits between the component's transform and the hips, and its
            // local space, with +Z forward, is the frame for all key poses and hand targets.
            figure = Joint("Figure", transform, Vector3.zero);
            hips = Joint("Hips", figure, new Vector3(0f, hipHeight, 0f));
            // Pelvis reads as a connected block below the jersey hem.
            Part(hips, "Pelvis", PrimitiveType.Cube, new Vector3(0f, 0.03f, 0f),
                 new Vector3(goalie ? 0.42f : 0.36f, 0.20f, 0.24f), pants);
            spine = Joint("Spine", hips, new Vector3(0f, 0.10f, 0f));

            // Torso and the squared-off roller hockey jersey.
            Part(spine, "Torso", PrimitiveType.Capsule, new Vector3(0f, 0.26f, 0f),
                 goalie ? new Vector3(0.56f, 0.30f, 0.34f) : new Vector3(0.42f, 0.28f, 0.26f), jersey);
            Part(spine, "Number Front", PrimitiveType.Cube, new Vector3(0f, 0.30f, goalie ? 0.17f : 0.13f),
                 new Vector3(0.16f, 0.12f, 0.01f), accent);
            Part(spine, "Number Back", PrimitiveType.Cube, new Vector3(0f, 0.30f, goalie ? -0.17f : -0.13f),
                 new Vector3(0.22f, 0.20f, 0.01f), accent);
            Part(spine, "Hem Stripe", PrimitiveType.Cube, new Vector3(0f, 0.02f, 0f),
                 goalie ? new Vector3(0.58f, 0.05f, 0.36f) : new Vector3(0.44f, 0.05f, 0.28f), accent);
            Part(spine, "Shoulder Cap L", PrimitiveType.Sphere, new Vector3(goalie ? -0.30f : -0.25f, 0.44f, 0f),
                 new Vector3(0.17f, 0.12f, 0.17f), jersey);
            Part(spine, "Shoulder Cap R", PrimitiveType.Sphere, new Vector3(goalie ? 0.30f : 0.25f, 0.44f, 0f),
                 new Vector3(0.17f, 0.12f, 0.17f), jersey);
            if (goalie)
            {
                Part(spine, "Chest Protector", PrimitiveType.Cube, new Vector3(0f, 0.30f, 0.10f),
                     new Vector3(0.50f, 0.40f, 0.16f), gear);
            }

            // Head: mask or helmet, neck seated into the collar.
            neck = Joint("Neck", spine, new Vector3(0f, 0.52f, 0f));
            Part(neck, "Neck", PrimitiveType.Cylinder, new Vector3(0f, 0.02f, 0f),
                 new Vector3(0.10f, 0.04f, 0.10f), skin);
            Part(neck, "Head", PrimitiveType.Sphere, new Vector3(0f, 0.14f, 0.01f),
                 new Vector3(0.21f, 0.25f, 0.23f), skin);
            if (goalie)
            {
                Part(neck, "Mask", PrimitiveType.Sphere, new Vector3(0f, 0.14f, 0.03f),
                     new Vector3(0.25f, 0.29f, 0.26f), gear);
                Part(neck, "Cage", PrimitiveType.Cube, new Vector3(0f, 0.12f, 0.14f),
                     new Vector3(0.16f, 0.14f, 0.03f), accent);
            }
            else
            {
                Part(neck, "Helmet", PrimitiveType.Sphere, new Vector3(0f, 0.19f, -0.01f),
                     new Vector3(0.23f, 0.17f, 0.24f), gear);
                Part(neck, "Visor", PrimitiveType.Cube, new Vector3(0f, 0.14f, 0.11f),
                     new Vector3(0.19f, 0.05f, 0.03f), accent);
            }

            // Arms: shoulder → elbow, both rotated by the IK solver; gloves
            // hang off the elbow pivot. Legs: hip → knee.
            for (int s = -1; s <= 1; s += 2)
            {
                string tag = s < 0 ? "L" : "R";
                // s is -1 for left and +1 for right, so the same offsets mirror across the body;
                // the shoulder x matches the shoulder cap spheres above.
                Transform shoulder = Joint("Shoulder " + tag, spine,
                    new Vector3((goalie ? 0.30f : 0.25f) * s, 0.44f, 0f));
                Part(shoulder, "Upper Arm", PrimitiveType.Capsule, new Vector3(0f, -UpperArm / 2f, 0f),
                     new Vector3(0.12f, 0.17f, 0.12f), jersey);
                // The elbow pivot sits exactly UpperArm below the shoulder, which SolveArm's
                // law-of-cosines step assumes when it places the elbow.
                Transform elbow = Joint("Elbow " + tag, shoulder, new Vector3(0f, -UpperArm, 0f));
                // A capsule's y scale is half its height, so Forearm / 2 gives a capsule one
                // forearm long, centred half way down the bone.
                Part(elbow, "Forearm", PrimitiveType.Capsule, new Vector3(0f, -Forearm / 2f + 0.02f, 0f),
                     new Vector3(0.10f, Forearm / 2f, 0.10f), jersey);
                // Only the goalie's left side gets the catching glove; its right side gets the
                // blocker, and the paddle is later attached to that elbow.
                if (goalie && s < 0)
                {
                    // Catching glove: leather cuff and trapper.
                    Part(elbow, "Cuff", PrimitiveType.Cylinder, new Vector3(0f, -Forearm + 0.04f, 0f),
                         new Vector3(0.16f, 0.05f, 0.16f), leather);
                    Part(elbow, "Trapper", PrimitiveType.Sphere, new Vector3(0.02f, -Forearm - 0.06f, 0.05f),
                         new Vector3(0.34f, 0.36f, 0.14f), leather);
                    Part(elbow, "Web", PrimitiveType.Cube, new Vector3(0.10f, -Forearm - 0.16f, 0.09f),
                         new Vector3(0.14f, 0.12f, 0.02f), accent);
                }
                else if (goalie)
                {
                    // Blocker pad with the glove behind it.
                    Part(elbow, "Blocker", PrimitiveType.Cube, new Vector3(0.04f, -0.32f, 0.03f),
                         new Vector3(0.07f, 0.30f, 0.26f), leather);
                    Part(elbow, "Blocker Glove", PrimitiveType.Sphere, new Vector3(-0.02f, -0.32f, 0f),
                         new Vector3(0.10f, 0.12f, 0.10f), leather);
                }
                else
                {
                    Part(elbow, "Glove", PrimitiveType.Sphere, new Vector3(0f, -Forearm, 0f),
                         new Vector3(0.11f, 0.13f, 0.10f), leather);
                }

                // The hip joints sit 0.11 to either side, and each knee pivot hangs 0.44 below its
                // hip.
                Transform hip = Joint("Hip " + tag, hips, new Vector3(0.11f * s, 0f, 0f));
                Part(hip, "Thigh", PrimitiveType.Capsule, new Vector3(0f, -0.22f, 0f),
                     new Vector3(0.16f, 0.24f, 0.16f), pants);
                Transform knee = Joint("Knee " + tag, hip, new Vector3(0f, -0.44f, 0f));
                if (goalie)
                {
                    Part(knee, "Leg Pad", PrimitiveType.Cube, new Vector3(0f, -0.22f, 0.04f),
                         new Vector3(0.30f, 0.50f, 0.20f), gear);
                }
                else
                {
                    Part(knee, "Shin", PrimitiveType.Capsule, new Vector3(0f, -0.21f, 0f),
                         new Vector3(0.12f, 0.23f, 0.12f), pants);
                }
                // The stripe is slightly wider than the pad or shin it wraps (0.31 against 0.30,
                // 0.125 against 0.12), so it shows on their surface instead of sitting hidden
                // inside.
                Part(knee, "Sock Stripe", PrimitiveType.Cube, new Vector3(0f, -0.30f, 0f),
                     new Vector3(goalie ? 0.31f : 0.125f, 0.04f, goalie ? 0.21f : 0.125f), accent);
                Part(knee, "Shoe", PrimitiveType.Cube, new Vector3(0f, -0.46f, 0.05f),
                     new Vector3(0.12f, 0.08f, 0.28f), gear);

                // The pose code needs these joints every frame, and the per-side locals are gone
                // after the loop, so they are stored here.
                if (s < 0) { shoulderL = shoulder; elbowL = elbow; hipL = hip; kneeL = knee; }
                else { shoulderR = shoulder; elbowR = elbow; hipR = hip; kneeR = knee; }
            }

            if (!goalie)
            {
                // Shooter's stick: the pivot sits at the top of the shaft;
                // the blade and its tip marker hang at the lower end.
                stick = Joint("Stick", figure, new Vector3(0.15f, 0.92f, 0f));
                // A cylinder two units tall scaled to 0.65 in y is 1.30 long, matching
                // ShaftLength, and centring it 0.65 down puts its top on the pivot.
                Part(stick, "Shaft", PrimitiveType.Cylinder, new Vector3(0f, -0.65f, 0f),
                     new Vector3(0.035f, 0.65f, 0.035f), gear);
                Part(stick, "Blade", PrimitiveType.Cube, new Vector3(0f, -0.65f - ShaftLength / 2f + 0.03f, 0.12f),
                     new Vector3(0.03f, 0.08f, 0.30f), accent);
                // The marker ends 1.26 below the pivot and BladeOffset forward; PoseShooter aims
                // the shaft so it settles close to the tip target.
                BladeTip = Joint("Blade Tip", stick, new Vector3(0f, -0.65f - ShaftLength / 2f + 0.04f, BladeOffset));
            }
            else
            {
                // Goalie's paddle is carried by the blocker hand.
                stick = Joint("Stick", elbowR, new Vector3(0.06f, -0.33f, 0.02f));
                // Fixed tilt relative to the blocker forearm; the paddle only moves with the right
                // arm's IK and is never posed on its own.
                stick.localRotation = Quaternion.Euler(20f, 0f, -12f);
                Part(stick, "Paddle", PrimitiveType.Cube, new Vector3(0f, -0.45f, 0f),
                     new Vector3(0.05f, 0.70f, 0.10f), gear);
                Part(stick, "Blade", PrimitiveType.Cube, new Vector3(0f, -0.84f, 0.10f),
                     new Vector3(0.04f, 0.08f, 0.32f), accent);
            }
        }

        // ------------------------------------------------------------ driver

        public void SetShot(float progress) { shot = Mathf.Clamp01(progress); }
        /// <summary>
        /// The Set methods only store clamped targets, and nothing moves until the next LateUpdate
        /// eases toward them. Crouch, butterfly, glove, blocker, lean and reach are read only by
        /// PoseGoalie; shot only by PoseShooter.
        /// </summary>
        public void SetCrouch(float value) { crouch = Mathf.Clamp01(value); }
        public void SetButterfly(float value) { butterfly = Mathf.Clamp01(value); }
        public void SetGlove(float value) { gloveUp = Mathf.Clamp01(value); }
        public void SetBlocker(float value) { blockerOut = Mathf.Clamp01(value); }
        public void SetLean(float value) { lean = Mathf.Clamp(value, -1f, 1f); }
        /// <summary>
        /// Reach is stored unclamped; PoseGoalie clamps it per hand.
        /// </summary>
        public void SetReach(float localX, float height) { reach = new Vector2(localX, height); }
        public void SetIdle(float value) { idle = Mathf.Clamp01(value); }

        /// Turns the body and head toward the play (degrees, clamped).
        public void SetTrack(float yawDegrees, float pitchDegrees)
        {
            trackYaw = Mathf.Clamp(yawDegrees, -60f, 60f);
            trackPitch = Mathf.Clamp(pitchDegrees, -30f, 45f);
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so Set calls made during Update take
        /// effect the same frame.
        /// </summary>
        void LateUpdate()
        {
            // Skips a component that was added without Build, whose joint fields are all null.
            if (hips == null) { return; }
            float dt = Time.deltaTime;
            phase += dt;

            // Smooth times differ per channel. Glove, blocker and butterfly react in 0.06 to 0.07
            // s, and crouch, lean and idle react more slowly. A speed cap of 100 never binds for
            // the 0..1 channels, while the degree-valued tracking angles get 0.08 s and a cap of
            // 500 per second.
            sCrouch = Mathf.SmoothDamp(sCrouch, crouch, ref vCrouch, 0.15f, 100f, dt);
            sButterfly = Mathf.SmoothDamp(sButterfly, butterfly, ref vButterfly, 0.07f, 100f, dt);
            sGlove = Mathf.SmoothDamp(sGlove, gloveUp, ref vGlove, 0.06f, 100f, dt);
            sBlocker = Mathf.SmoothDamp(sBlocker, blockerOut, ref vBlocker, 0.06f, 100f, dt);
            sLean = Mathf.SmoothDamp(sLean, lean, ref vLean, 0.20f, 100f, dt);
            sIdle = Mathf.SmoothDamp(sIdle, idle, ref vIdle, 0.25f, 100f, dt);
            sTrackYaw = Mathf.SmoothDamp(sTrackYaw, trackYaw, ref vTrackYaw, 0.08f, 500f, dt);
            sTrackPitch = Mathf.SmoothDamp(sTrackPitch, trackPitch, ref vTrackPitch, 0.08f, 500f, dt);

            if (Type == Kind.Shooter) { PoseShooter(); } else { PoseGoalie(); }
        }

        /// <summary>
        /// Cubic ease 3u² - 2u³, flat at both ends: u = 0.5 gives 0.5, and u = 0.25 gives 0.15625.
        /// </summary>
        static float SmoothStep(float u) { return u * u * (3f - 2f * u); }

        /// <summary>
        /// One whole-body pose for the shot. Tip and Hands are figure-local targets for the stick
        /// solve, Hips is the hip joint position, and the angle fields are Euler degrees for the
        /// hips, spine and leg joints.
        /// </summary>
        struct ShotKey
        {
            public Vector3 Tip, Hands, Hips;
            public float HipYaw, SpinePitch, SpineYaw, SpineRoll;
            public float HipL, HipR, KneeL, KneeR;

            /// <summary>
            /// Blends every field linearly; Vector3.Lerp and Mathf.Lerp clamp u to 0..1.
            /// </summary>
            public static ShotKey Lerp(in ShotKey a, in ShotKey b, float u)
            {
                return new ShotKey
                {
                    Tip = Vector3.Lerp(a.Tip, b.Tip, u),
                    Hands = Vector3.Lerp(a.Hands, b.Hands, u),
                    Hips = Vector3.Lerp(a.Hips, b.Hips, u),
                    HipYaw = Mathf.Lerp(a.HipYaw, b.HipYaw, u),
                    SpinePitch = Mathf.Lerp(a.SpinePitch, b.SpinePitch, u),
                    SpineYaw = Mathf.Lerp(a.SpineYaw, b.SpineYaw, u),
                    SpineRoll = Mathf.Lerp(a.SpineRoll, b.SpineRoll, u),
                    HipL = Mathf.Lerp(a.HipL, b.HipL, u),
                    HipR = Mathf.Lerp(a.HipR, b.HipR, u),
                    KneeL = Mathf.Lerp(a.KneeL, b.KneeL, u),
                    KneeR = Mathf.Lerp(a.KneeR, b.KneeR, u)
                };
            }
        }

        // Shot key poses in figure-local space; the body faces +Z.
        static readonly ShotKey Stance = new ShotKey
        {
            Tip = new Vector3(-0.45f, 0.045f, 0.50f), Hands = new Vector3(0.15f, 0.92f, 0f),
            Hips = new Vector3(0f, 0.76f, 0f),
            HipYaw = -10f, SpinePitch = 32f, SpineYaw = -5f, SpineRoll = -4f,
            HipL = -30f, HipR = -26f, KneeL = 46f, KneeR = 44f
        };

        /// <summary>
        /// Back-swing: the tip pulls back to z = 0 beside the body, hands and hips shift back, and
        /// the weight loads onto the right leg (HipR -38, KneeR 56).
        /// </summary>
        static readonly ShotKey Loaded = new ShotKey
        {
            Tip = new Vector3(-0.50f, 0.045f, 0f), Hands = new Vector3(0.20f, 0.86f, -0.05f),
            Hips = new Vector3(0.04f, 0.72f, -0.08f),
            HipYaw = -14f, SpinePitch = 34f, SpineYaw = -10f, SpineRoll = -8f,
            HipL = -22f, HipR = -38f, KneeL = 40f, KneeR = 56f
        };

        /// <summary>
        /// The stick meets the puck: the tip is driven forward to z = 0.75, the hips turn past
        /// square, and the weight moves to the left leg.
        /// </summary>
        static readonly ShotKey Contact = new ShotKey
        {
            Tip = new Vector3(-0.40f, 0.050f, 0.75f), Hands = new Vector3(0f, 0.84f, 0.15f),
            Hips = new Vector3(0f, 0.72f, 0.08f),
            HipYaw = 5f, SpinePitch = 34f, SpineYaw = 8f, SpineRoll = 2f,
            HipL = -38f, HipR = -10f, KneeL = 50f, KneeR = 30f
        };

        // Follow-through: hands forward and up, the blade lifted high.
        static readonly ShotKey Finish = new ShotKey
        {
            Tip = new Vector3(-0.10f, 0.95f, 1.35f), Hands = new Vector3(-0.10f, 1.02f, 0.30f),
            Hips = new Vector3(-0.02f, 0.77f, 0.18f),
            HipYaw = 25f, SpinePitch = 24f, SpineYaw = 22f, SpineRoll = 8f,
            HipL = -40f, HipR = 10f, KneeL = 50f, KneeR = 18f
        };

        /// <summary>
        /// Blends the key poses, adds idle motion, writes the body joints, then fits the stick and
        /// solves both arms onto it. The arms must come last because their hand targets are read
        /// off the stick that was just placed.
        /// </summary>
        void PoseShooter()
        {
            // 0-0.55 wind-up, 0.55-0.75 the stick meets the puck, 0.75-1
            // follow-through.
            ShotKey k;
            if (shot < 0.55f)
            {
                // Example: shot 0.275 gives u 0.5 and SmoothStep 0.5, half way from Stance to
                // Loaded, eased at both ends.
                k = ShotKey.Lerp(Stance, Loaded, SmoothStep(shot / 0.55f));
            }
            else if (shot < 0.75f)
            {
                float u = (shot - 0.55f) / 0.20f;
                // Squaring u eases in: shot 0.65 gives u 0.5 and weight 0.25, so the stick speeds
                // up into contact.
                k = ShotKey.Lerp(Loaded, Contact, u * u);
            }
            else
            {
                float u = (shot - 0.75f) / 0.25f;
                // This eases out instead: shot 0.875 gives u 0.5 and weight 0.75, so the
                // follow-through slows toward Finish.
                k = ShotKey.Lerp(Contact, Finish, 1f - (1f - u) * (1f - u));
            }

            // Idle life: the body sways, the stick head waggles a little.
            // Both fade out early in the wind-up.
            float life = sIdle * (1f - Mathf.Clamp01(shot / 0.15f));
            // life is zero from shot 0.15 on and half of sIdle at 0.075. The two sines at 1.6 and
            // 2.2 rad/s keep the sway and the waggle out of step.
            float sway = Mathf.Sin(phase * 1.6f) * life;
            float waggle = Mathf.Sin(phase * 2.2f) * life;

            k.Tip.x += 0.07f * waggle;
            // A cosine of the same frequency moves the tip in z a quarter cycle apart from x, so
            // the blade traces a small ellipse.
            k.Tip.z += 0.04f * Mathf.Cos(phase * 2.2f) * life;
            k.Hands.x += 0.02f * waggle;
            k.Hands.y += 0.01f * sway;

            hips.localPosition = k.Hips + new Vector3(0f, 0.006f * sway, 0f);
            hips.localRotation = Quaternion.Euler(0f, k.HipYaw, 0f);
            spine.localRotation = Quaternion.Euler(k.SpinePitch + 1.5f * sway, k.SpineYaw, k.SpineRoll);
            // The neck undoes 90% of the hip plus spine yaw and all of the spine roll, so the head
            // stays near forward, then adds half the smoothed tracking. In Stance, yaws of -10 and
            // -5 give 13.5 degrees before tracking.
            neck.localRotation = Quaternion.Euler(
                -30f - k.SpinePitch * 0.3f + sTrackPitch * 0.5f,
                -(k.HipYaw + k.SpineYaw) * 0.9f + sTrackYaw * 0.5f, -k.SpineRoll);

            // The hips splay ±10 degrees in z; the key poses only set flexion about x.
            hipL.localRotation = Quaternion.Euler(k.HipL, 0f, 10f);
            hipR.localRotation = Quaternion.Euler(k.HipR, 0f, -10f);
            kneeL.localRotation = Quaternion.Euler(k.KneeL, 0f, 0f);
            kneeR.localRotation = Quaternion.Euler(k.KneeR, 0f, 0f);

            if (stick == null) { return; }

            // Axes are read from the Figure joint, so the key poses follow wherever the figure is
            // placed and turned.
            Vector3 fwd = figure.forward, right = figure.right, up = figure.up;
            Vector3 tipW = figure.TransformPoint(k.Tip);
            Vector3 handsW = figure.TransformPoint(k.Hands);

            // Place the stick so the blade tip lands on the tip target and
            // the shaft points toward the hands; two passes refine the
            // blade offset.
            Vector3 gripPoint = tipW;
            // First guess for the shaft rotation, aiming from the hands straight at the tip
            // target.
            Quaternion shaftR = BoneRotation(gripPoint - handsW, fwd);
            for (int pass = 0; pass < 2; pass++)
            {
                // gripPoint is where the shaft line ends at the blade: the tip target moved back
                // by BladeOffset along the current shaft's local Z.
                gripPoint = tipW - shaftR * new Vector3(0f, 0f, BladeOffset);
                Vector3 v = handsW - gripPoint;
                // The shaft top goes a full ShaftLength from gripPoint toward the hands, so the
                // hands target sets only the direction. The second pass reuses the new rotation
                // for the offset, and once it settles the Blade Tip marker ends about 0.04 up the
                // shaft from the tip target.
                Vector3 shaftTipV = gripPoint + v.normalized * ShaftLength;
                shaftR = BoneRotation(gripPoint - shaftTipV, fwd);
                stick.position = shaftTipV;
                stick.rotation = shaftR;
            }

            // Grips are read off the placed stick, 0.05 and 0.40 below its top, so they follow
            // whatever rotation the passes produced.
            Vector3 handR = stick.TransformPoint(new Vector3(0f, -0.05f, 0f));
            Vector3 handL = stick.TransformPoint(new Vector3(0f, -0.40f, 0f));

            // Right hand near the top of the shaft, left hand lower down.
            SolveArm(shoulderR, elbowR, handR, right * 0.8f - fwd * 0.4f + up * 0.2f, fwd);
            // The left elbow is pushed out to the side, down and back; both arms use the figure's
            // forward as the facing hint.
            SolveArm(shoulderL, elbowL, handL, -right * 0.8f - up * 0.25f - fwd * 0.2f, fwd);
        }

        /// <summary>
        /// Builds the goalie pose straight from the smoothed values rather than key poses: hip drop
        /// and body angles, then leg spread, then both arms by IK toward blended hand targets.
        /// </summary>
        void PoseGoalie()
        {
            // Idle motion: a slow sway and a side-to-side weight rock.
            float roll = Mathf.Sin(phase * 1.4f) * sIdle;
            float rock = Mathf.Sin(phase * 0.9f) * sIdle;
            // Example: full crouch alone drops the hips 0.18, from 0.88 to 0.70; full crouch plus
            // full butterfly drops them 0.60, to 0.28.
            float drop = sCrouch * 0.18f + sButterfly * 0.42f;
            hips.localPosition = new Vector3(0.025f * rock, hipHeight - drop + 0.006f * roll, 0f);
            // Tracking yaw is shared out as 0.25 on the hips, 0.35 on the spine and 0.4 on the
            // neck, totalling 1.0 of the smoothed angle.
            hips.localRotation = Quaternion.Euler(0f, sTrackYaw * 0.25f, -sLean * 10f - rock * 2f);
            spine.localRotation = Quaternion.Euler(20f + sCrouch * 15f - sButterfly * 10f + roll * 1.5f,
                                                   sTrackYaw * 0.35f, -sLean * 8f);
            neck.localRotation = Quaternion.Euler(-25f - sCrouch * 10f + sTrackPitch * 0.6f,
                                                  sTrackYaw * 0.4f, sLean * 6f);

            // Butterfly spreads the legs and rolls the knees.
            float spread = 15f + sButterfly * 55f;
            // Upright, the legs spread 15 degrees and the knees bend 38. At full butterfly that
            // becomes 70 and 93, plus up to 18 more knee bend from crouch.
            float knee = 38f + sCrouch * 18f + sButterfly * 55f;
            hipL.localRotation = Quaternion.Euler(-24f - sCrouch * 6f - sButterfly * 50f, 0f, spread);
            hipR.localRotation = Quaternion.Euler(-24f - sCrouch * 6f - sButterfly * 50f, 0f, -spread);
            // The knee roll runs opposite to its hip's spread on each side.
            kneeL.localRotation = Quaternion.Euler(knee, 0f, -sButterfly * 30f);
            kneeR.localRotation = Quaternion.Euler(knee, 0f, sButterfly * 30f);

            // Ready state: glove and paddle held at the sides; raising the
            // glove or blocker moves each toward the clamped reach target.
            float standY = 0.82f - sCrouch * 0.12f - sButterfly * 0.30f;
            // The resting hand spots sink with standY as the goalie crouches and drift with the
            // weight rock; the paddle hand sits BladeOffset lower.
            Vector3 glovePlant = new Vector3(-0.46f + 0.03f * rock, standY + 0.04f * roll, 0.38f);
            Vector3 paddlePlant = new Vector3(0.44f + 0.03f * rock, standY - BladeOffset, 0.32f);
            // Both hands read the same reach, but the x clamps keep the glove on the left and the
            // paddle on the right. With the default reach (-0.45, 0.95), the glove target is
            // (-0.45, 0.95, 0.30), and the paddle's x is pushed up to 0.15.
            Vector3 gloveTarget = new Vector3(
                Mathf.Clamp(reach.x, -0.75f, -0.15f), Mathf.Clamp(reach.y, 0.25f, 1.45f), 0.30f);
            Vector3 paddleTarget = new Vector3(
                Mathf.Clamp(reach.x, 0.15f, 0.70f), Mathf.Clamp(reach.y, 0.25f, 1.35f), 0.26f);

            // sGlove and sBlocker are the blend weights, so a half-raised glove sits half way
            // between its plant and its target.
            Vector3 gloveW = Vector3.Lerp(glovePlant, gloveTarget, sGlove);
            Vector3 paddleW = Vector3.Lerp(paddlePlant, paddleTarget, sBlocker);
            // In the butterfly, a hand that isn't reaching drops by the pads.
            gloveW = Vector3.Lerp(gloveW, new Vector3(-0.5f, 0.42f, 0.34f), sButterfly * (1f - sGlove));
            // The weight sButterfly * (1 - sBlocker) is zero for a fully raised hand, so a
            // reaching hand is not pulled down to the pads.
            paddleW = Vector3.Lerp(paddleW, new Vector3(0.48f, 0.38f, 0.30f), sButterfly * (1f - sBlocker));

            // The targets above are figure-local and only become world points here, since SolveArm
            // works in world space.
            Vector3 fwd = figure.forward, right = figure.right, up = figure.up;
            SolveArm(shoulderL, elbowL, figure.TransformPoint(gloveW), -right * 0.8f - up * 0.4f - fwd * 0.3f, fwd);
            SolveArm(shoulderR, elbowR, figure.TransformPoint(paddleW), right * 0.8f - up * 0.4f - fwd * 0.3f, fwd);
        }

        // ------------------------------------------------------------- parts

        /// Two-bone IK for a shoulder→elbow→hand chain: the hand reaches
        /// `target` (clamped to the arm's reach), the elbow bends toward
        /// `pole`, and `palm` sets the facing of both bones.
        static void SolveArm(Transform shoulder, Transform elbow, Vector3 target,
                             Vector3 pole, Vector3 palm)
        {
            Vector3 origin = shoulder.position;
            Vector3 toTarget = target - origin;
            // The distance is held between 0.02 and 0.595, so the triangle below always exists. A
            // target beyond that is only aimed at, and the hand stops short on the line to it.
            float length = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(UpperArm - Forearm) + 0.02f,
                                       UpperArm + Forearm - 0.005f);
            // A target at the shoulder itself falls back to straight down instead of a zero
            // direction.
            Vector3 dir = toTarget.sqrMagnitude > 1e-6f ? toTarget.normalized : Vector3.down;

            // Removes the part of the pole that lies along the arm line, leaving the sideways
            // direction the elbow bows toward. If almost nothing is left, a direction crossing the
            // arm line with world up is used instead.
            Vector3 bend = pole - Vector3.Dot(pole, dir) * dir;
            if (bend.sqrMagnitude < 1e-4f) { bend = Vector3.Cross(dir, Vector3.up); }
            bend.Normalize();

            // The law of cosines gives the cosine of the shoulder angle. For length 0.5: (0.09 +
            // 0.25 - 0.09) / 0.3 = 0.833, and across is 0.553. The elbow then sits 0.25 along and
            // 0.166 aside, exactly 0.30 from the target.
            float along = (UpperArm * UpperArm + length * length - Forearm * Forearm) / (2f * UpperArm * length);
            // The clamp keeps the square root below from seeing rounding just past ±1.
            along = Mathf.Clamp(along, -1f, 1f);
            float across = Mathf.Sqrt(1f - along * along);
            Vector3 elbowW = origin + dir * (UpperArm * along) + bend * (UpperArm * across);

            // The shoulder must be set first. The elbow is its child, so turning the shoulder
            // afterwards would drag the forearm off its aim.
            shoulder.rotation = BoneRotation(elbowW - origin, palm);
            elbow.rotation = BoneRotation(target - elbowW, palm);
        }

        /// Rotation whose local -Y points along `along`, with `facing` as the
        /// up hint for the look rotation.
        static Quaternion BoneRotation(Vector3 along, Vector3 facing)
        {
            // A near-zero vector falls back to pointing down instead of going to LookRotation as
            // zero.
            if (along.sqrMagnitude < 1e-8f) { along = Vector3.down; }
            // LookRotation aims local +Z, and the extra -90 degrees about X turns local -Y onto
            // that axis, which suits the limbs and stick that all hang along -Y from their pivots.
            return Quaternion.LookRotation(along.normalized, facing) *
                   Quaternion.Euler(-90f, 0f, 0f);
        }

        /// <summary>
        /// Empty transform used as a pivot; with worldPositionStays false, localPosition is
        /// measured from the parent's pivot.
        /// </summary>
        static Transform Joint(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name).transform;
            go.SetParent(parent, false);
            go.localPosition = localPosition;
            return go;
        }

        static void Part(Transform parent, string name, PrimitiveType type,
                         Vector3 localPosition, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // Each primitive comes with a collider, which is destroyed so the figure's parts take
            // no part in physics collisions.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = scale;
            // sharedMaterial keeps the passed material itself on the renderer rather than giving
            // each part its own copy.
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }
    }
}
