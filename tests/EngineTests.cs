/*
 * Drives the project's movement, perception, measuring, pathing, door, capture, HTTP and game code
 * through real engine frames and checks the results against numbers that follow from the scene's
 * layout. Each test starts the world with the autopilot off, so only the test's own input moves
 * the agent. Time is advanced with EngineLoop or with TestWorld.RunUntil, which steps frames until
 * a condition holds, within a time limit and with a description of what is awaited. Every test
 * ends with TestWorld.NoErrors, so a logged error fails it even when every other assertion passes.
 * The HTTP tests pair LlmHttp with a local scripted server that queues replies and records each
 * request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Platform.Agents;
using Platform.Agents.Llm;
using Platform.Characters;
using Platform.Programs;
using Platform.World;
using StbImageSharp;
using UnityEngine;
using Xunit;

namespace Ashgrid.Tests
{
    /// <summary>
    /// The project's movement, senses, measuring, navigation, doors, camera capture, HTTP and games,
    /// run over the engine stand-in's physics, rendering and networking.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// Looks an entity up by its id and throws with that id in the message when none is
        /// registered, so a misspelt id fails at once instead of yielding null later.
        /// </summary>
        static WorldEntity Entity(string id) => WorldEntity.TryGet(id, out var e) ? e : throw new Exception("no entity " + id);

        /// <summary>A 1 m (scaled) cube with its collider; an entity when a name is given.</summary>
        static GameObject Cube(Vector3 position, Vector3 size, string entityName = null)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.transform.position = position;
            // The scale is the real extent: a size of (3, 4, 0.5) gives a wall 3 m wide, 4 m high
            // and half a metre thick, centred on position.
            go.transform.localScale = size;
            if (entityName != null)
            {
                // The name is set before WorldEntity is added; the tests later find the entity by
                // an id formed from it, such as probe-ahead for "Probe Ahead".
                go.name = entityName;
                go.AddComponent<WorldEntity>();
            }
            return go;
        }

        [Fact]
        public void TheAgentsInputWalksTheBodyUntilAWallStopsItThenItJumpsAndLands()
        {
            TestWorld.Start(autopilotOff: true);
            var motor = TestWorld.Find<CharacterMotor>();
            var input = motor.GetComponent<AgentInputSource>();
            // Half a second with no input lets the body settle, so IsGrounded holds before any
            // movement.
            EngineLoop.RunFor(0.5f);
            Assert.True(motor.IsGrounded);

            // Straight ahead (+z) the Clock Pyramid's wall stands at z = 31.
            input.Move = new Vector2(0f, 1f);
            EngineLoop.RunFor(3f);
            // In 3 s at up to 4.5 m/s the body could cover 13.5 m; the lower bound of 10 allows
            // for the time spent speeding up from rest.
            Assert.InRange(motor.transform.position.z, 10f, 15f);   // 4.5 m/s, after the speed-up
            // Eight more seconds would carry it well past z = 31, so ending between 30.4 and 30.7
            // shows the wall stopped it just short of its face, and x and y near zero show it
            // neither slid sideways nor climbed.
            EngineLoop.RunFor(8f);
            var p = motor.transform.position;
            Assert.InRange(p.z, 30.4f, 30.7f);
            Assert.InRange(p.x, -0.05f, 0.05f);
            Assert.InRange(p.y, -0.05f, 0.05f);
            Assert.True(motor.IsGrounded);

            // The jump is pressed from the agent's actions, which run before the motor in a frame.
            input.Move = Vector2.zero;
            // Stays null until the jump's callback fires, which the wait below takes as the
            // landing.
            AgentActions.Result? jumped = null;
            motor.GetComponent<AgentActions>().Jump(r => jumped = r);
            var peak = p.y;
            // Each check of the condition also records the highest y seen, so peak is the top of
            // the arc as sampled once a frame.
            TestWorld.RunUntil(() => { peak = Mathf.Max(peak, motor.transform.position.y); return jumped.HasValue; }, 3f, "the landing");
            Assert.True(jumped.Value.Success, jumped.Value.Message);
            // The top of the arc is 0.9 to 1.4 m above the ground at y 0, and the body comes back
            // down to within 5 cm of it.
            Assert.InRange(peak, 0.9f, 1.4f);
            Assert.InRange(motor.transform.position.y, -0.05f, 0.05f);
            Assert.True(motor.IsGrounded);
            TestWorld.NoErrors();
        }

        [Fact]
        public void SensesSeeWhatIsAheadNotWhatAWallHidesAndFeelWhatIsCloseBehind()
        {
            TestWorld.Start(autopilotOff: true);
            // Its nearest face is at z = 11.5, which gives the 11.4 to 11.6 m asserted below for
            // an agent standing at the origin.
            Cube(new Vector3(0f, 0.5f, 12f), Vector3.one, "Probe Ahead");
            Cube(new Vector3(8f, 0.5f, 14f), Vector3.one, "Probe Hidden");
            // Spanning x 4.5 to 7.5 at z 10.5, it crosses the line from the origin to the hidden
            // probe at (8, 14), which passes x = 6 at that z.
            Cube(new Vector3(6f, 2f, 10.5f), new Vector3(3f, 4f, 0.5f));          // a wall between it and the eye
            Cube(new Vector3(0f, 1.5f, -1.5f), new Vector3(4f, 3f, 0.2f));         // a wall behind the agent
            // Its nearest face is at z = -2.5, which gives the 2.4 to 2.7 m asserted below.
            Cube(new Vector3(0f, 0.5f, -3f), Vector3.one, "Probe Close Behind");   // behind that wall, within 4 m
            // Its nearest face is 7.5 m away, beyond the 4 m reach behind the agent, so it must
            // not be perceived at all.
            Cube(new Vector3(0f, 0.5f, -8f), Vector3.one, "Probe Far Behind");
            // A frame passes before perceiving, so the new cubes are part of the world the senses
            // query.
            EngineLoop.Frame();

            // Keyed by entity id: a missing key means the entity was not perceived at all, while a
            // key with InView false means it was felt but not seen.
            var seen = TestWorld.Find<AgentSenses>().Perceive(100).ToDictionary(x => x.Entity.Id);
            Assert.True(seen["probe-ahead"].InView);
            Assert.InRange(seen["probe-ahead"].Bearing, -1f, 1f);
            Assert.InRange(seen["probe-ahead"].Distance, 11.4f, 11.6f);
            Assert.False(seen.ContainsKey("probe-hidden"));
            Assert.False(seen["probe-close-behind"].InView);
            Assert.InRange(seen["probe-close-behind"].Distance, 2.4f, 2.7f);
            Assert.False(seen.ContainsKey("probe-far-behind"));
            // The scene's lamp, at (6, 0, 8) ahead and to the side, is seen as well.
            Assert.True(seen["lamp-1"].InView);
            TestWorld.NoErrors();
        }

        [Fact]
        public void BoundsComeFromRenderersElseCollidersAndClosestPointsFromExactColliders()
        {
            TestWorld.Start(autopilotOff: true);
            EngineLoop.Frame();

            // Lamp 1: a post (3 m cylinder) and a glowing 0.6 m sphere at 3.2 m, at (6, 0, 8).
            var lamp = Entity("lamp-1");
            var b = lamp.GetBounds();
            // The box spans both parts: the post from y 0 up to the sphere's top at 3.2 + 0.3 =
            // 3.5, and across to 6 + 0.3 = 6.3 on the right.
            Assert.Equal(0f, b.min.y, 2);
            Assert.Equal(3.5f, b.max.y, 2);
            Assert.Equal(6.3f, b.max.x, 2);
            // From up and to the side, the sphere's own surface, not the corner of the box.
            var glow = lamp.ClosestPoint(new Vector3(16f, 13.2f, 8f));
            // A point exactly 0.3 m from the sphere's centre lies on the sphere; a corner of the
            // lamp's overall box would lie further away.
            Assert.Equal(0.3f, Vector3.Distance(glow, new Vector3(6f, 3.2f, 8f)), 2);

            // A door renders nothing: its trigger's box.
            b = Entity("pixel-baseball-derby-entrance").GetBounds();
            // That is, the trigger spans x 13 to 15, y 0 to 2.4 and z 21 to 22.
            Assert.Equal(new Vector3(14f, 1.2f, 21.5f), b.center);
            Assert.Equal(new Vector3(2f, 2.4f, 1f), b.size);

            // The observer renders nothing and has no collider: an empty box where it is.
            var player = Entity("player");
            // With neither a renderer nor a collider there is a zero-size box at its position, and
            // its nearest point to anything is that position.
            Assert.Equal(new Bounds(player.transform.position, Vector3.zero), player.GetBounds());
            Assert.Equal(player.transform.position, player.ClosestPoint(Vector3.zero));

            // The agent's character controller is not measured: its drawn body's box is.
            var agent = Entity("agent");
            // A point above and beside the body, where the drawn body's box and the controller's
            // capsule give different nearest points.
            var from = new Vector3(3f, 4f, 3f);
            Assert.Equal(agent.GetBounds().ClosestPoint(from), agent.ClosestPoint(from));
            Assert.NotEqual(agent.GetComponent<CharacterController>().ClosestPoint(from), agent.ClosestPoint(from));

            // A turned box: a concave mesh collider counts as its box, a convex one exactly.
            var turned = Cube(new Vector3(0f, 5f, 60f), Vector3.one * 2f, "Turned Block");
            turned.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
            UnityEngine.Object.DestroyImmediate(turned.GetComponent<Collider>());
            var mesh = turned.AddComponent<MeshCollider>();
            var entity = turned.GetComponent<WorldEntity>();
            // Turned 45° about y, the cube's local z axis points along (1, 0, 1) in the world, so
            // this point lies square to a face. Measured exactly, the nearest point is that face's
            // centre at distance 1 from (0, 5, 60): x = √0.5 ≈ 0.707. Measured against the
            // world-aligned box around the turned cube, whose half-width in x and z is √2, x is
            // clamped to √2 ≈ 1.414.
            var offFace = new Vector3(10f, 5f, 70f);   // square to one of its faces
            // The concave mesh collider gives the box answer of √2.
            Assert.Equal(Mathf.Sqrt(2f), entity.ClosestPoint(offFace).x, 3);
            mesh.convex = true;
            // Made convex, the same collider gives the exact answer of √0.5.
            Assert.Equal(Mathf.Sqrt(0.5f), entity.ClosestPoint(offFace).x, 3);
            TestWorld.NoErrors();
        }

        [Fact]
        public void PathsGoStraightOrAroundWhatStandsInTheWayAndMeasureTheirWalk()
        {
            TestWorld.Start(autopilotOff: true);
            var corners = new List<Vector3>();

            // A clear straight walk gives just its two ends, start and goal, and a length of 20 m.
            Assert.True(WorldNavigation.TryPath(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 20f), corners, out var complete));
            Assert.True(complete);
            Assert.Equal(2, corners.Count);
            Assert.Equal(20f, WorldNavigation.Length(corners), 2);

            // Behind the Clock Pyramid (x -5..5, z 31..41): around its corners.
            var goal = new Vector3(0f, 0f, 46f);
            Assert.True(WorldNavigation.TryPath(Vector3.zero, goal, corners, out complete));
            Assert.True(complete);
            // At least one corner lies between start and goal, and every inner corner is outside
            // the pyramid's x range of -5 to 5, so the path goes around it instead of through it.
            Assert.True(corners.Count >= 3);
            Assert.Equal(0f, Vector3.Distance(corners[0], Vector3.zero), 1);
            Assert.Equal(0f, Vector3.Distance(corners[corners.Count - 1], goal), 1);
            Assert.All(corners.Skip(1).Take(corners.Count - 2), c => Assert.True(Mathf.Abs(c.x) > 5f, "corner " + c));
            var walked = 0f;
            // Sums the corner-to-corner distances separately, so Length is checked against a plain
            // sum.
            for (var i = 1; i < corners.Count; i++) walked += Vector3.Distance(corners[i - 1], corners[i]);
            Assert.Equal(walked, WorldNavigation.Length(corners), 3);
            // The straight line is 46 m, so at least 47 m shows a detour, and at most 60 m bounds
            // how wide it goes.
            Assert.InRange(walked, 47f, 60f);

            // A goal far above the ground snaps down to it; a start that high finds no ground.
            Assert.True(WorldNavigation.TryPath(Vector3.zero, new Vector3(0f, 20f, 10f), corners, out _));
            // The last corner lies on the ground at y 0, even though the goal was asked for 20 m
            // up.
            Assert.Equal(0f, corners[corners.Count - 1].y, 1);
            Assert.False(WorldNavigation.TryPath(new Vector3(0f, 20f, 10f), Vector3.zero, corners, out _));
            // The failed search leaves the list empty and does not keep the previous path's
            // corners.
            Assert.Empty(corners);
            TestWorld.NoErrors();
        }

        [Fact]
        public void ADoorAdmitsTheAgentThatWalksIntoItAsItsTargetButNotOneWalkingBy()
        {
            TestWorld.Start(autopilotOff: true);
            var motor = TestWorld.Find<CharacterMotor>();
            var input = motor.GetComponent<AgentInputSource>();
            // Inside the door's trigger, which spans z 21 to 22, at about eye height.
            var door = new Vector3(14f, 1.6f, 21.5f);

            // Walked into without being its target: the door stays shut.
            input.LookAtPoint(door);
            input.Move = new Vector2(0f, 1f);
            // Flat compares only x and z, because the door point is 1.6 m up while the body stands
            // near the ground.
            TestWorld.RunUntil(() => Vector3.Distance(Flat(motor.transform.position), Flat(door)) < 0.6f, 15f, "the agent at the door");
            // A further second at the door gives the trigger time to act if it would.
            EngineLoop.RunFor(1f);
            input.ReleaseAll();
            Assert.False(ProgramHost.IsBusy);

            // Its target: the trigger lets it in, and with no play program it is taught and sent out.
            var result = TestWorld.Call("move_to", new { entity = "pixel-baseball-derby-entrance" });
            // The door was entered, and with no play program written the agent was sent back out.
            Assert.Contains("entered Pixel Baseball Derby but has no play program", result.FirstText);
            // It is set down at (14, 0.1, 18), 3.5 m in front of the trigger's centre; rounding to
            // one decimal means it is within 0.05 m.
            Assert.Equal(0f, Vector3.Distance(motor.transform.position, new Vector3(14f, 0.1f, 18f)), 1);
            TestWorld.NoErrors();
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void ACapturedViewIsAJpegOfTheAskedSizeShowingTheCamerasRender()
        {
            TestWorld.Start(autopilotOff: true);
            var eyes = Entity("agent").GetComponentInChildren<Camera>(true);
            // The middle pixel is expected to show this background, about (255, 128, 0) in bytes;
            // the ranges below allow for JPEG loss.
            eyes.backgroundColor = new Color(1f, 0.5f, 0f);
            // Kept so that capturing at 320 by 200, a different shape, can be checked to leave the
            // camera's own aspect unchanged.
            var aspect = eyes.aspect;

            var jpg = ViewCapture.CaptureJpg(eyes, 320, 200);

            var image = ImageResult.FromMemory(jpg, ColorComponents.RedGreenBlue);
            Assert.Equal(320, image.Width);
            Assert.Equal(200, image.Height);
            // Row 100, column 160 of 3-byte RGB pixels gives (100 × 320 + 160) × 3 = 96480, the
            // red byte; green and blue follow it.
            var middle = (100 * 320 + 160) * 3;
            Assert.InRange(image.Data[middle], 245, 255);
            Assert.InRange(image.Data[middle + 1], 118, 138);
            Assert.InRange(image.Data[middle + 2], 0, 10);
            // No render target is left on the camera, so it goes on rendering to the screen after
            // the capture.
            Assert.Null(eyes.targetTexture);
            Assert.Equal(aspect, eyes.aspect);
            TestWorld.NoErrors();
        }

        /// <summary>A local HTTP server that answers each request with the next scripted reply (null: never).</summary>
        sealed class ScriptedServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Each incoming request takes the next entry; a null entry leaves that request
            /// unanswered.
            /// </summary>
            readonly ConcurrentQueue<(int status, string body)?> replies = new ConcurrentQueue<(int, string)?>();
            /// <summary>
            /// Every request's body and x-api-key header, in arrival order, including held ones.
            /// </summary>
            public readonly ConcurrentQueue<(string body, string key)> Requests = new ConcurrentQueue<(string, string)>();
            public readonly string Url;

            public ScriptedServer()
            {
                // Binding port 0 lets the system pick a free loopback port; the probe is stopped
                // at once so the HttpListener can take that same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = $"http://127.0.0.1:{port}/v1/test";
                // The root prefix covers the /v1/test path that the client posts to.
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Serve runs on a pool task for the server's whole life; the listener has already
                // started, so a request sent right after construction is accepted.
                Task.Run(Serve);
            }

            public void Reply(int status, string body) => replies.Enqueue((status, body));
            public void Hold() => replies.Enqueue(null);

            async Task Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener makes the pending GetContextAsync throw, which ends the
                    // loop here.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    using var reader = new System.IO.StreamReader(context.Request.InputStream);
                    Requests.Enqueue((reader.ReadToEnd(), context.Request.Headers["x-api-key"]));
                    // With no reply queued, or a null one, the context is left open and
                    // unanswered, so the client keeps waiting until it gives up or is cancelled.
                    if (!replies.TryDequeue(out var reply) || reply == null) continue;
                    var bytes = Encoding.UTF8.GetBytes(reply.Value.body);
                    context.Response.StatusCode = reply.Value.status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Closing the listener also ends Serve through the exception caught above.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        static T Await<T>(Task<T> task, string what)
        {
            // A retry's 2 s backoff is real time, which moves on by at least a frame's time each frame.
            TestWorld.RunUntil(() => task.IsCompleted, 30f, what);
            // GetResult returns the value, or rethrows the task's own exception rather than an
            // AggregateException.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The key header that the server records and the first test checks.
        /// </summary>
        static readonly Dictionary<string, string> Headers = new Dictionary<string, string> { ["x-api-key"] = "k1" };

        [Fact]
        public void PostJsonReturnsTheAnswerAfterRetryingA429OrA5xx()
        {
            TestWorld.Start(autopilotOff: true);
            using var server = new ScriptedServer();
            var log = new List<string>();
            // The first argument is asked whether to give up, here never; the second receives each
            // log line, gathered for the checks below.
            var http = new LlmHttp(() => false, log.Add);

            server.Reply(200, "{\"id\":\"r1\",\"n\":1}");
            var answer = Await(http.PostJson(server.Url, Headers, new JObject { ["q"] = "one" }), "the first answer");
            Assert.Equal("r1", (string)answer["id"]);
            // The request reached the server with its JSON body and the key header.
            Assert.True(server.Requests.TryDequeue(out var request));
            Assert.Equal("one", (string)JObject.Parse(request.body)["q"]);
            Assert.Equal("k1", request.key);

            // The first attempt is refused with a 429; the retry after the backoff gets the 200
            // with r2.
            server.Reply(429, "{\"error\":{\"type\":\"rate_limit_error\",\"message\":\"slow down\"}}");
            server.Reply(200, "{\"id\":\"r2\"}");
            Assert.Equal("r2", (string)Await(http.PostJson(server.Url, Headers, new JObject()), "the answer after a 429")["id"]);
            server.Reply(503, "overloaded");
            server.Reply(200, "{\"id\":\"r3\"}");
            Assert.Equal("r3", (string)Await(http.PostJson(server.Url, Headers, new JObject()), "the answer after a 503")["id"]);
            // Two log lines, one for each retried failure; the successful answers add nothing to
            // the log.
            Assert.Equal(2, log.Count);
            Assert.Equal("API error 429 (rate_limit_error): slow down, retrying in 2s...", log[0]);
            // The 503's body is not JSON, so it is logged by its status.
            Assert.StartsWith("HTTP 503: ", log[1]);
            TestWorld.NoErrors();
        }

        [Fact]
        public void PostJsonGivesTheApisErrorForA4xxAndNullOnceCancelled()
        {
            TestWorld.Start(autopilotOff: true);
            using var server = new ScriptedServer();
            var cancelled = false;
            // The log callback sets cancelled, so any line LlmHttp logs makes the next
            // cancellation check give up.
            var http = new LlmHttp(() => cancelled, _ => cancelled = true);

            server.Reply(400, "{\"type\":\"error\",\"error\":{\"type\":\"invalid_request_error\",\"message\":\"max_tokens: required\"}}");
            var failing = http.PostJson(server.Url, Headers, new JObject());
            TestWorld.RunUntil(() => failing.IsCompleted, 30f, "the 400");
            // A 400 is not retried: a single request reached the server, and the task fails with
            // LlmApiException carrying the status and the API's error type and message.
            var error = Assert.Throws<LlmApiException>(() => failing.GetAwaiter().GetResult());
            Assert.Equal(400, error.Status);
            Assert.Equal("API error 400 (invalid_request_error): max_tokens: required", error.Message);
            Assert.Single(server.Requests);

            // Cancelled while the answer is awaited.
            server.Hold();
            var held = http.PostJson(server.Url, Headers, new JObject());
            // Waiting for the second request makes sure it is already held at the server before
            // cancelling.
            TestWorld.RunUntil(() => server.Requests.Count == 2, 30f, "the held request");
            cancelled = true;
            // The cancelled call completes with null instead of throwing.
            Assert.Null(Await(held, "the cancelled request"));

            // Cancelled during the wait before a retry (the log line that announces it cancels here).
            cancelled = false;
            server.Reply(500, "{}");
            var retried = http.PostJson(server.Url, Headers, new JObject());
            TestWorld.RunUntil(() => server.Requests.Count == 3, 30f, "the request answered with a 500");
            // Less than a second of real time shows the call stopped inside the 2 s backoff
            // instead of waiting it out, and the count of 3 shows no retry was sent.
            var started = Time.realtimeSinceStartup;
            Assert.Null(Await(retried, "the cancelled retry"));
            Assert.True(Time.realtimeSinceStartup - started < 1f, "waited out the backoff");
            Assert.Equal(3, server.Requests.Count);
            TestWorld.NoErrors();
        }

        [Fact]
        public void BothGamesStartOnTheHostsCameraAndPlayThroughFrames()
        {
            TestWorld.Start(autopilotOff: true);
            var agent = Entity("agent").transform;
            // The world's camera before the launch; the game's own camera replaces it and this one
            // must come back on afterwards.
            var worldCamera = Camera.main;

            ProgramHost.Instance.Launch("pixel-baseball-derby", Entity("pixel-baseball-derby-entrance").GetComponent<ProgramPortal>(),
                agent, ProgramPlayer.Human);
            var events = new List<string>();
            // Launch does not make the game Running at once, so frames run until it does.
            TestWorld.RunUntil(() => ProgramHost.Instance.Running != null, 3f, "the derby to start");
            var derby = (IAgentPlayable)ProgramHost.Instance.Running;
            // Subscribed once Running is set; only event names are kept.
            derby.Emitted += e => events.Add(e.Name);
            var camera = GameObject.Find("Pixel Baseball Derby Camera").GetComponent<Camera>();
            Assert.True(camera.enabled);
            Assert.True(camera.orthographic);
            Assert.False(worldCamera.enabled);
            EngineLoop.RunFor(1f);
            // Space is pressed after a second of frames; waiting for a result event shows a pitch
            // was thrown and resolved.
            EngineInput.Press("space");
            TestWorld.RunUntil(() => events.Contains("result"), 30f, "a pitch in the derby");
            EngineInput.Press("escape");
            // Escape leaves the derby; once the host is no longer busy the world camera is on
            // again.
            TestWorld.RunUntil(() => !ProgramHost.IsBusy, 3f, "the way back");
            Assert.True(worldCamera.enabled);

            ProgramHost.Instance.Launch("street-hockey", Entity("street-hockey-entrance").GetComponent<ProgramPortal>(),
                agent, ProgramPlayer.Human);
            TestWorld.RunUntil(() => ProgramHost.Instance.Running != null, 3f, "the shootout to start");
            var hockey = (IAgentPlayable)ProgramHost.Instance.Running;
            Assert.True(GameObject.Find("Street Hockey Shootout Camera").GetComponent<Camera>().enabled);
            Assert.False(worldCamera.enabled);
            events.Clear();
            hockey.Emitted += e =>
            {
                events.Add(e.Name);
                // Each shot_ready is answered from inside the handler with a shot at (0.7, 0.9)
                // with 0.9 power, so shots follow one another without the test's loop.
                if (e.Name == "shot_ready") hockey.Act("shoot", new JObject { ["x"] = 0.7, ["y"] = 0.9, ["power"] = 0.9 });
            };
            EngineLoop.RunFor(1f);
            // Level 1 starts the shootout; two result events mean two shots were resolved.
            hockey.Act("start", new JObject { ["level"] = 1 });
            TestWorld.RunUntil(() => events.Count(n => n == "result") >= 2, 60f, "two shots");
            // The shootout is left through the host's Exit instead of the Escape key.
            ProgramHost.Instance.Exit();
            TestWorld.RunUntil(() => !ProgramHost.IsBusy, 3f, "the way back");
            TestWorld.NoErrors();
        }
    }
}
