using UnityEngine;

namespace StreetHockey
{
    /// <summary>
    /// The shootout's rink, built from primitives in the game's local space: the goal line on
    /// z = 0 with the goal mouth facing -z, the shooting line 8 m out, low boards, overhead lights,
    /// and the runtime materials the game and its broadcast share.
    /// </summary>
    public static class HockeyRink
    {
        /// <summary>
        /// URP's lit shader; the colour, metal and smoothness properties set below are its names.
        /// </summary>
        const string LitShader = "Universal Render Pipeline/Lit";

        // Goal mouth and shot geometry, matching HockeyGoalie's goal and HockeyGame's shot.
        const float ShotDistance = 8f;
        /// <summary>
        /// The steel is centred on the goal lines HockeyGame scores against, so a shot judged to
        /// hit the post is drawn hitting it.
        /// </summary>
        const float PostRadius = 0.035f;
        const float NetDepthBottom = 1.0f;
        const float NetDepthTop = 0.5f;

        // Playing surface, metres. It runs from behind the camera's widest title shot
        // (z = -19.5) to past the back of the net.
        const float RinkHalfWidth = 7f;
        const float RinkNear = -20f;
        const float RinkFar = 6f;
        const float BoardHeight = 1.0f;
        const float LineThickness = 0.006f;

        /// <summary>
        /// Builds the rink under <paramref name="root"/> and hands back the ball's material, which
        /// the game puts on the ball it places itself.
        /// </summary>
        public static void Build(Transform root, out Material ballMaterial)
        {
            var rink = new GameObject("Rink").transform;
            rink.SetParent(root, false);

            var matSurface = Lit("Rink Surface", new Color(0.10f, 0.11f, 0.13f), 0f, 0.55f);
            var matLine = Lit("Rink Line", new Color(0.85f, 0.85f, 0.80f), 0f, 0.4f);
            var matGoalLine = Lit("Goal Line", new Color(0.80f, 0.12f, 0.10f), 0f, 0.4f);
            var matCrease = Lit("Crease", new Color(0.12f, 0.35f, 0.80f), 0f, 0.4f);
            var matBoards = Lit("Boards", new Color(0.16f, 0.17f, 0.20f), 0.2f, 0.5f);
            var matTrim = Neon("Board Trim", new Color(0.95f, 0.20f, 0.75f), 2.5f);
            var matFrame = Lit("Goal Frame", new Color(0.85f, 0.12f, 0.08f), 0.6f, 0.6f);
            var matNet = Lit("Net", new Color(0.90f, 0.90f, 0.88f), 0f, 0.1f);
            ballMaterial = Lit("Ball", new Color(1.0f, 0.45f, 0.05f), 0f, 0.5f);

            // The surface's top face is y = 0, where the game stands its figures and rests the
            // ball.
            float length = RinkFar - RinkNear;
            float middle = (RinkFar + RinkNear) * 0.5f;
            Part(rink, "Surface", PrimitiveType.Cube, new Vector3(0f, -0.05f, middle),
                 new Vector3(RinkHalfWidth * 2f, 0.1f, length), matSurface);

            // Markings are raised a few millimetres so they do not flicker against the surface.
            Part(rink, "Goal Line", PrimitiveType.Cube, new Vector3(0f, LineThickness * 0.5f, 0f),
                 new Vector3(RinkHalfWidth * 2f, LineThickness, 0.05f), matGoalLine);
            Part(rink, "Crease", PrimitiveType.Cube, new Vector3(0f, LineThickness * 0.25f, -0.6f),
                 new Vector3(2.4f, LineThickness * 0.5f, 1.2f), matCrease);
            Part(rink, "Shooting Line", PrimitiveType.Cube, new Vector3(0f, LineThickness * 0.5f, -ShotDistance),
                 new Vector3(3f, LineThickness, 0.05f), matLine);
            Part(rink, "Shooting Spot", PrimitiveType.Cylinder, new Vector3(0f, LineThickness * 0.5f, -ShotDistance),
                 new Vector3(0.3f, LineThickness * 0.5f, 0.3f), matLine);

            BuildGoal(rink, matFrame, matNet);
            BuildBoards(rink, middle, length, matBoards, matTrim);
            BuildLights(rink);
        }

        /// <summary>
        /// An opaque material on the pipeline's lit shader.
        /// </summary>
        public static Material Lit(string name, Color color, float metallic = 0f, float smoothness = 0.3f)
        {
            var m = new Material(LitShaderOrFallback()) { name = name };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);
            return m;
        }

        /// <summary>
        /// A lit material that also glows: its emission is the colour times
        /// <paramref name="intensity"/>, so values above 1 read as neon under bloom.
        /// </summary>
        public static Material Neon(string name, Color color, float intensity)
        {
            var m = Lit(name, color, 0f, 0.5f);
            // The emission colour only shows once the keyword is on.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", color * intensity);
            return m;
        }

        static Shader LitShaderOrFallback()
        {
            // A player build strips shaders nothing references, and new Material(null) throws;
            // the built-in standard shader keeps the rink visible instead.
            var shader = Shader.Find(LitShader);
            return shader != null ? shader : Shader.Find("Standard");
        }

        /// <summary>
        /// Posts and crossbar centred on the goal mouth's edges (±0.915 m, 1.22 m), with the net
        /// behind the line, sloping from 1 m deep at the ice to 0.5 m under the crossbar.
        /// </summary>
        static void BuildGoal(Transform rink, Material frame, Material net)
        {
            var goal = new GameObject("Goal").transform;
            goal.SetParent(rink, false);

            float halfWidth = HockeyGoalie.GoalHalfWidth;
            float height = HockeyGoalie.GoalHeight;
            float diameter = PostRadius * 2f;

            // A cylinder primitive is 2 units tall, so its y scale is half the length it spans.
            float postLength = height + PostRadius;
            for (int s = -1; s <= 1; s += 2)
            {
                Part(goal, s < 0 ? "Post L" : "Post R", PrimitiveType.Cylinder,
                     new Vector3(halfWidth * s, postLength * 0.5f, 0f),
                     new Vector3(diameter, postLength * 0.5f, diameter), frame);
                // Base bars run back along the ice to the foot of the net.
                Part(goal, s < 0 ? "Base L" : "Base R", PrimitiveType.Cylinder,
                     new Vector3(halfWidth * s, PostRadius, NetDepthBottom * 0.5f),
                     new Vector3(diameter, NetDepthBottom * 0.5f, diameter), frame,
                     Quaternion.Euler(90f, 0f, 0f));
                // Side netting, a box spanning the net's mean depth.
                float sideDepth = (NetDepthBottom + NetDepthTop) * 0.5f;
                Part(goal, s < 0 ? "Net L" : "Net R", PrimitiveType.Cube,
                     new Vector3(halfWidth * s, height * 0.5f, sideDepth * 0.5f),
                     new Vector3(0.01f, height, sideDepth), net);
            }
            Part(goal, "Crossbar", PrimitiveType.Cylinder, new Vector3(0f, height, 0f),
                 new Vector3(diameter, halfWidth + PostRadius, diameter), frame,
                 Quaternion.Euler(0f, 0f, 90f));
            Part(goal, "Base Back", PrimitiveType.Cylinder, new Vector3(0f, PostRadius, NetDepthBottom),
                 new Vector3(diameter, halfWidth + PostRadius, diameter), frame,
                 Quaternion.Euler(0f, 0f, 90f));

            Part(goal, "Net Top", PrimitiveType.Cube, new Vector3(0f, height, NetDepthTop * 0.5f),
                 new Vector3(halfWidth * 2f, 0.01f, NetDepthTop), net);
            // The back panel leans from the foot of the net up to the back of the roof: its up
            // axis is tilted back toward the goal line by the slope's angle.
            float run = NetDepthBottom - NetDepthTop;
            float slant = Mathf.Sqrt(run * run + height * height);
            float tilt = -Mathf.Atan2(run, height) * Mathf.Rad2Deg;
            Part(goal, "Net Back", PrimitiveType.Cube,
                 new Vector3(0f, height * 0.5f, (NetDepthBottom + NetDepthTop) * 0.5f),
                 new Vector3(halfWidth * 2f, slant, 0.01f), net, Quaternion.Euler(tilt, 0f, 0f));
        }

        /// <summary>
        /// Low boards round the surface, each with a neon strip along its top edge.
        /// </summary>
        static void BuildBoards(Transform rink, float middle, float length, Material boards, Material trim)
        {
            var walls = new GameObject("Boards").transform;
            walls.SetParent(rink, false);

            for (int s = -1; s <= 1; s += 2)
            {
                string side = s < 0 ? "L" : "R";
                Part(walls, "Board " + side, PrimitiveType.Cube,
                     new Vector3(RinkHalfWidth * s, BoardHeight * 0.5f, middle),
                     new Vector3(0.1f, BoardHeight, length), boards);
                Part(walls, "Trim " + side, PrimitiveType.Cube,
                     new Vector3(RinkHalfWidth * s, BoardHeight + 0.025f, middle),
                     new Vector3(0.12f, 0.05f, length), trim);
            }
            float width = RinkHalfWidth * 2f;
            Part(walls, "Board Far", PrimitiveType.Cube, new Vector3(0f, BoardHeight * 0.5f, RinkFar),
                 new Vector3(width, BoardHeight, 0.1f), boards);
            Part(walls, "Trim Far", PrimitiveType.Cube, new Vector3(0f, BoardHeight + 0.025f, RinkFar),
                 new Vector3(width, 0.05f, 0.12f), trim);
            Part(walls, "Board Near", PrimitiveType.Cube, new Vector3(0f, BoardHeight * 0.5f, RinkNear),
                 new Vector3(width, BoardHeight, 0.1f), boards);
            Part(walls, "Trim Near", PrimitiveType.Cube, new Vector3(0f, BoardHeight + 0.025f, RinkNear),
                 new Vector3(width, 0.05f, 0.12f), trim);
        }

        /// <summary>
        /// The game is launched far from the city's lights, so the rink brings its own: floods
        /// over the goal, the slot and the shooting line.
        /// </summary>
        static void BuildLights(Transform rink)
        {
            float[] along = { 0f, -ShotDistance * 0.5f, -ShotDistance };
            for (int i = 0; i < along.Length; i++)
            {
                var go = new GameObject("Flood Light " + (i + 1));
                go.transform.SetParent(rink, false);
                go.transform.localPosition = new Vector3(0f, 6f, along[i] - 1f);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1.0f, 0.95f, 0.88f);
                light.range = 12f;
                light.intensity = 1.4f;
                light.shadows = LightShadows.None;
            }
        }

        static void Part(Transform parent, string name, PrimitiveType type,
                         Vector3 localPosition, Vector3 scale, Material mat)
        {
            Part(parent, name, type, localPosition, scale, mat, Quaternion.identity);
        }

        static void Part(Transform parent, string name, PrimitiveType type,
                         Vector3 localPosition, Vector3 scale, Material mat, Quaternion localRotation)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // The game places the ball by code and judges the shot by its own numbers, so the
            // rink needs no colliders.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = localRotation;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }
    }
}
