using UnityEngine;

namespace Platform.Characters
{
    /// <summary>
    /// The playable figure (blender/character.blend): a jointed primitive rig
    /// built in code — no external mesh or rig asset needed, and deliberately
    /// not an imported humanoid so there is no Mecanim dependency yet. Sways,
    /// swings its arms and bends its knees in step with what the motor
    /// reports, with speed smoothing and an airborne tuck so jumps read as
    /// jumps. A real animation state machine slots in later by replacing the
    /// driver, not the rig.
    /// </summary>
    public class HumanoidBody : MonoBehaviour
    {
        [Tooltip("The eyes/head transform the figure's head follows (pitch). Optional.")]
        [SerializeField] Transform eyes;
        [SerializeField] float strideDegrees = 32f;
        [Tooltip("Speed (m/s) at which the stride reaches full swing.")]
        [SerializeField] float fullStrideSpeed = 4.5f;

        // Anatomy as authored in Blender (figure at origin, feet on the floor,
        // +Y forward): hips pivot 0.93m up, shoulders at 0.78m + 0.235 x,
        // hip sockets at 0.1 x, arm 0.30m, leg 0.44m, head 1.54m.
        [SerializeField] [HideInInspector] Transform hips, spine, neck;
        [SerializeField] [HideInInspector] Transform shoulderL, shoulderR, elbowL, elbowR;
        [SerializeField] [HideInInspector] Transform hipL, hipR, kneeL, kneeR;

        const float HipHeight = 0.93f;

        CharacterController controller;
        Vector3 lastPosition;
        float phase;
        float stride;
        float airTuck;
        float airTime;
        float smoothSpeed;
        float speedVelocity, strideVelocity, tuckVelocity;

        /// <summary>
        /// Build (or rebuild) the rig as children of the figure transform.
        /// Called by the world authoring for humanoid roles; idempotent.
        /// </summary>
        public static HumanoidBody Build(GameObject character, Transform eyes,
                                         Material skin, Material cloth, Material dark, Material glow)
        {
            var body = character.GetComponent<HumanoidBody>();
            if (body == null)
            {
                body = character.AddComponent<HumanoidBody>();
            }
            body.eyes = eyes;
            body.BuildRig(skin, cloth, dark, glow);
            return body;
        }

        void BuildRig(Material skin, Material cloth, Material dark, Material glow)
        {
            // Removes the old figure first, so rebuilding never stacks two rigs. In play mode
            // Destroy is deferred, so the old figure still exists until the end of the frame.
            var existing = transform.Find("Figure");
            if (existing != null)
            {
                if (Application.isPlaying) Destroy(existing.gameObject);
                else DestroyImmediate(existing.gameObject);
            }

            var figure = Joint("Figure", transform, Vector3.zero);

            // Every joint offset below is relative to its parent joint, so moving one joint
            // carries everything beneath it.
            hips = Joint("Hips", figure, new Vector3(0f, HipHeight, 0f));
            Part(hips, "Pelvis", PrimitiveType.Cube, new Vector3(0, 0.03f, 0), new Vector3(0.34f, 0.18f, 0.21f), dark);
            Part(hips, "Belt", PrimitiveType.Cube, new Vector3(0, 0.11f, 0), new Vector3(0.35f, 0.04f, 0.22f), glow);

            spine = Joint("Spine", hips, new Vector3(0f, 0.10f, 0f));
            Part(spine, "Torso", PrimitiveType.Capsule, new Vector3(0, 0.25f, 0), new Vector3(0.38f, 0.27f, 0.23f), cloth);
            Part(spine, "Chest Seam", PrimitiveType.Cube, new Vector3(0, 0.27f, 0.112f), new Vector3(0.025f, 0.36f, 0.01f), glow);

            neck = Joint("Neck", spine, new Vector3(0f, 0.50f, 0f));
            Part(neck, "Neck", PrimitiveType.Cylinder, new Vector3(0, 0.02f, 0), new Vector3(0.09f, 0.04f, 0.09f), skin);
            Part(neck, "Head", PrimitiveType.Sphere, new Vector3(0, 0.13f, 0.01f), new Vector3(0.20f, 0.25f, 0.23f), skin);
            Part(neck, "Hair", PrimitiveType.Sphere, new Vector3(0, 0.18f, -0.015f), new Vector3(0.21f, 0.18f, 0.22f), dark);
            Part(neck, "Visor", PrimitiveType.Cube, new Vector3(0, 0.135f, 0.10f), new Vector3(0.19f, 0.045f, 0.05f), glow);

            // side is -1 for left and 1 for right, which mirrors every x offset.
            for (int side = -1; side <= 1; side += 2)
            {
                string s = side < 0 ? "L" : "R";

                var shoulder = Joint("Shoulder " + s, spine, new Vector3(0.235f * side, 0.42f, 0f));
                Part(shoulder, "Upper Arm", PrimitiveType.Capsule, new Vector3(0, -0.15f, 0),
                     new Vector3(0.10f, 0.17f, 0.10f), cloth);
                Part(shoulder, "Sleeve Line", PrimitiveType.Cube, new Vector3(0.051f * side, -0.15f, 0),
                     new Vector3(0.01f, 0.24f, 0.02f), glow);

                var elbow = Joint("Elbow " + s, shoulder, new Vector3(0f, -0.30f, 0f));
                Part(elbow, "Forearm", PrimitiveType.Capsule, new Vector3(0, -0.13f, 0),
                     new Vector3(0.085f, 0.15f, 0.085f), cloth);
                Part(elbow, "Hand", PrimitiveType.Sphere, new Vector3(0, -0.30f, 0),
                     new Vector3(0.08f, 0.10f, 0.06f), skin);

                var hip = Joint("Hip " + s, hips, new Vector3(0.1f * side, 0f, 0f));
                Part(hip, "Thigh", PrimitiveType.Capsule, new Vector3(0, -0.22f, 0),
                     new Vector3(0.14f, 0.24f, 0.14f), dark);

                var knee = Joint("Knee " + s, hip, new Vector3(0f, -0.44f, 0f));
                Part(knee, "Shin", PrimitiveType.Capsule, new Vector3(0, -0.21f, 0),
                     new Vector3(0.11f, 0.23f, 0.11f), dark);
                Part(knee, "Foot", PrimitiveType.Cube, new Vector3(0, -0.46f, 0.05f),
                     new Vector3(0.10f, 0.07f, 0.25f), cloth);

                if (side < 0)
                {
                    shoulderL = shoulder; elbowL = elbow; hipL = hip; kneeL = knee;
                }
                else
                {
                    shoulderR = shoulder; elbowR = elbow; hipR = hip; kneeR = knee;
                }
            }
        }

        static Transform Joint(string name, Transform parent, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            // false keeps the local values as given instead of preserving a world position.
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        /// <summary>
        /// Primitive matching one Blender cube/cylinder/sphere part:
        /// same local offsets and scales, collider stripped so the figure can
        /// never push the character, and the shared tier material assigned.
        /// </summary>
        static void Part(Transform parent, string name, PrimitiveType type,
                         Vector3 localPosition, Vector3 scale, Material mat)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = name;
            var collider = part.GetComponent<Collider>();
            // DestroyImmediate is needed outside play mode, where Destroy is not allowed.
            if (Application.isPlaying) Destroy(collider); else DestroyImmediate(collider);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = mat;
        }

        internal static Material RuntimeMaterial(Color color, float emission = 0f)
        {
            // Tied to URP's Lit shader and its property names; the _EMISSION keyword has to be
            // enabled before the emission color shows.
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Smoothness", 0.3f);
            if (emission > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", color * emission);
            }
            return m;
        }

        void Awake()
        {
            controller = GetComponent<CharacterController>();
            // hips is serialized, so a rig built in the editor is kept and is not built again.
            if (hips == null)
            {
                // Not built in the editor (prefab/scene without the rig):
                // build a generic one at runtime so the player is never bare.
                BuildRig(RuntimeMaterial(new Color(0.8f, 0.76f, 0.7f)),
                         RuntimeMaterial(new Color(0.22f, 0.24f, 0.28f)),
                         RuntimeMaterial(new Color(0.09f, 0.1f, 0.12f)),
                         RuntimeMaterial(new Color(0.10f, 0.6f, 0.75f), 2f));
            }
            // Set here so the first LateUpdate does not measure a huge speed from the origin.
            lastPosition = transform.position;
        }

        void LateUpdate()
        {
            // A paused game has zero deltaTime, and dividing by it would produce infinite speed.
            float dt = Time.deltaTime;
            if (dt <= 0f || hips == null)
            {
                return;
            }

            // Speed comes from the change in position, so the figure animates whatever moves it,
            // motor or not.
            Vector3 velocity = (transform.position - lastPosition) / dt;
            lastPosition = transform.position;
            velocity.y = 0f;

            float rawSpeed = velocity.magnitude;
            // Over 20 m/s is treated as a jump in position; the smoothed speed is reused, so the
            // pose does not snap.
            if (rawSpeed > 20f)
            {
                rawSpeed = smoothSpeed; // teleport / knockback spike; hold pose
            }
            smoothSpeed = Mathf.SmoothDamp(smoothSpeed, rawSpeed, ref speedVelocity, 0.12f);

            // Without a controller the figure counts as always grounded, so it never tucks.
            bool grounded = controller == null || controller.isGrounded;
            airTime = grounded ? 0f : airTime + dt;
            // Only airborne after 0.15 s, so stepping off a curb or rolling over a bump does not
            // flash the tuck pose.
            bool airborne = airTime > 0.15f;

            float targetStride = airborne ? 0f : Mathf.Clamp01(smoothSpeed / fullStrideSpeed);
            stride = Mathf.SmoothDamp(stride, targetStride, ref strideVelocity, 0.25f);
            airTuck = Mathf.SmoothDamp(airTuck, airborne ? 1f : 0f, ref tuckVelocity, 0.12f);

            // Cadence: one cycle per two steps; sprint adds leg snap.
            float sprintFactor = Mathf.Clamp01(smoothSpeed / 7.5f - 0.6f);
            // Speeds up to 4.5 m/s keep the 1.4 m cycle; at 7.5 m/s sprintFactor is 0.4, giving
            // 1.6 m per cycle.
            float rate = Mathf.Lerp(1.4f, 1.9f, sprintFactor);
            // Phase advances by distance, not time, so the feet keep pace with the ground; it
            // wraps to stay precise.
            phase = (phase + smoothSpeed * dt * (2f * Mathf.PI / rate)) % (2f * Mathf.PI);

            float swing = Mathf.Sin(phase) * strideDegrees * stride * (1f + 0.3f * sprintFactor);

            // Legs: swing from hip sockets, knees bend on the backswing only.
            hipL.localRotation = Quaternion.Euler(-swing - airTuck * 25f, 0f, 0f);
            // Left and right swing in opposite directions from one sine; the tuck is uneven so the
            // legs do not look mirrored.
            hipR.localRotation = Quaternion.Euler(swing - airTuck * 10f, 0f, 0f);
            kneeL.localRotation = Quaternion.Euler(KneeBend(phase) + airTuck * 45f, 0f, 0f);
            kneeR.localRotation = Quaternion.Euler(KneeBend(phase + Mathf.PI) + airTuck * 20f, 0f, 0f);

            // Arms: counter-swing, softly bent while moving, tucked while airborne.
            float armSwing = Mathf.Sin(phase - 0.25f) * strideDegrees * 0.75f * stride * (1f + 0.3f * sprintFactor);
            // Elbows go from a 12 degree bend at rest to 37 degrees at full stride.
            float bend = -12f - 25f * stride;
            shoulderL.localRotation = Quaternion.Euler(armSwing, 0f, -4f - airTuck * 25f);
            shoulderR.localRotation = Quaternion.Euler(-armSwing, 0f, 4f + airTuck * 25f);
            elbowL.localRotation = Quaternion.Euler(bend - Mathf.Max(0f, armSwing) * 0.3f, 0f, 0f);
            elbowR.localRotation = Quaternion.Euler(bend - Mathf.Max(0f, -armSwing) * 0.3f, 0f, 0f);

            // Idle breathing + step bob on the spine chain.
            float step = 0.5f - 0.5f * Mathf.Cos(phase * 2f); // two bobs per cycle
            float breathe = Mathf.Sin(Time.time * 1.6f) * 0.006f * (1f - stride);
            // At full stride the hips dip up to 3 cm; breathing fades out as stride rises.
            hips.localPosition = new Vector3(0f, HipHeight - 0.03f * stride * step + breathe, 0f);
            hips.localRotation = Quaternion.Euler(0f, swing * 0.12f, 0f);
            spine.localRotation = Quaternion.Euler(4f * stride + 3f * airTuck, -swing * 0.25f, 0f);

            // Head follows where the body is looking (pitch), smoothed.
            if (eyes != null)
            {
                float pitch = eyes.localEulerAngles.x;
                // Euler angles come back in 0 to 360, so 350 becomes -10 before clamping.
                if (pitch > 180f) pitch -= 360f;
                // Only half the look pitch reaches the neck; the rest is left to the eyes.
                neck.localRotation = Quaternion.Euler(Mathf.Clamp(pitch, -40f, 50f) * 0.5f - 4f * stride,
                                                      swing * 0.13f, 0f);
            }
        }

        float KneeBend(float p)
        {
            // Knee lifts through the forward half of the swing only.
            float lift = 0.5f + 0.5f * Mathf.Cos(p);
            // Ranges from 6 degrees to 46 at full stride, peaking at phase 0 and vanishing at π;
            // squaring narrows the peak.
            return stride * (6f + 40f * lift * lift);
        }
    }
}
