// Plain stand-in for the Unity engine (physics part): casts, the physics step, triggers and primitives.
// Written from the project's callers (Interactor, AgentSenses, ProgramPortal, HumanoidBody,
// HockeyFigure), not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>Whether a query sees triggers: UseGlobal sees them, as the engine does by default.</summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    /// <summary>What a cast found.</summary>
    public struct RaycastHit
    {
        Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    /// <summary>
    /// Casts against the enabled colliders of active objects, and the step that moves bodies and
    /// reports triggers (run by EngineLoop.Frame before Update).
    /// </summary>
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

        internal static void Register(Collider c) => colliders.Add(c);

        // Removed by reference: a destroyed object compares equal to every other destroyed one.
        internal static void Unregister(Collider c) => colliders.RemoveAll(x => ReferenceEquals(x, c));

        internal static void Register(Rigidbody b) => bodies.Add(b);
        internal static void Unregister(Rigidbody b) => bodies.RemoveAll(x => ReferenceEquals(x, b));

        /// <summary>The colliders taking part in physics now.</summary>
        internal static List<Collider> LiveColliders() => colliders.Where(c => c.Live).ToList();

        // ---------------------------------------------------------------- casts

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal sees triggers, as the engine's default queriesHitTriggers does.
            var triggers = q != QueryTriggerInteraction.Ignore;
            foreach (var c in colliders)
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                   int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            var dir = direction.normalized;
            var found = false;
            var best = float.PositiveInfinity;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.WorldShape().Raycast(origin, dir, Math.Min(maxDistance, best), out var t, out var n)) continue;
                if (found && t >= best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit(c, origin + dir * t, n, t);
            }
            return found;
        }

        /// <summary>
        /// A sphere swept along the ray: the nearest collider it touches. Colliders the sphere already
        /// overlaps at the start are not reported, as in the engine.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                      int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            var dir = direction.normalized;
            var found = false;
            var best = float.PositiveInfinity;
            var region = new Bounds(origin, Vector3.zero);
            if (!float.IsInfinity(maxDistance)) region.Encapsulate(origin + dir * maxDistance);
            region.Expand(2f * radius + 0.01f);
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                var shape = c.WorldShape();
                if (!float.IsInfinity(maxDistance) && !shape.Aabb().Intersects(region)) continue;
                if (!shape.SphereCast(origin, dir, radius, Math.Min(maxDistance, best), out var t, out var p, out var n)) continue;
                if (found && t >= best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit(c, p, n, t);
            }
            return found;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                      int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// The solid (non-trigger) colliders whose boxes meet the region, with their shapes, except
        /// those the filter refuses.
        /// </summary>
        internal static List<(Collider collider, Shape shape)> Obstacles(Bounds region, Func<Collider, bool> keep)
        {
            var result = new List<(Collider, Shape)>();
            foreach (var c in colliders)
            {
                if (!c.Live || c.isTrigger) continue;
                var shape = c.WorldShape();
                if (!shape.Aabb().Intersects(region) || !keep(c)) continue;
                result.Add((c, shape));
            }
            return result;
        }

        // ---------------------------------------------------------------- the step

        /// <summary>One physics step: bodies move, then triggers report. Character controllers move in their own Move calls.</summary>
        internal static void Step(float dt)
        {
            if (dt > 0f)
                foreach (var body in bodies.ToList())
                    if (!body.destroyed && body.gameObject.activeInHierarchy) body.Simulate(dt);

            StepTriggers();
        }

        /// <summary>
        /// OnTriggerEnter when a character controller or a body's collider starts to overlap a trigger,
        /// OnTriggerStay each step while it does, OnTriggerExit when it stops; sent to both sides.
        /// </summary>
        static void StepTriggers()
        {
            var live = LiveColliders();
            var triggers = live.Where(c => c.isTrigger).ToList();
            var now = new HashSet<(Collider, Collider)>();
            if (triggers.Count > 0)
            {
                // Each mover's body and box, worked out once for every trigger.
                var movers = live.Where(c => !c.isTrigger && (c is CharacterController || c.attachedRigidbody != null))
                    .Select(c => (collider: c, body: c.attachedRigidbody, box: c.bounds)).ToList();
                foreach (var trigger in triggers)
                {
                    var shape = trigger.WorldShape();
                    var box = shape.Aabb();
                    var triggerBody = trigger.attachedRigidbody;
                    foreach (var (other, otherBody, b) in movers)
                    {
                        // A body's own triggers, and triggers inside a character, do not see it.
                        if (triggerBody != null && triggerBody == otherBody) continue;
                        if (other is CharacterController && trigger.transform.IsChildOf(other.transform)) continue;
                        if (!box.Intersects(b)) continue;
                        if (!shape.BoxPenetration(b.center, b.extents, out _, out _)) continue;
                        now.Add((trigger, other));
                    }
                }
            }

            var before = touching;
            touching = now;
            foreach (var pair in now)
                SendTrigger(pair.Item1, pair.Item2, before.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in before)
                if (!now.Contains(pair) && pair.Item1.Live && pair.Item2.Live)
                    SendTrigger(pair.Item1, pair.Item2, "OnTriggerExit");
        }

        static void SendTrigger(Collider trigger, Collider other, string message)
        {
            if (!trigger.Live || !other.Live) return;
            SendTo(trigger.gameObject, message, other);
            var triggerBody = trigger.attachedRigidbody;
            if (triggerBody != null && triggerBody.gameObject != trigger.gameObject) SendTo(triggerBody.gameObject, message, other);
            SendTo(other.gameObject, message, trigger);
            var otherBody = other.attachedRigidbody;
            if (otherBody != null && otherBody.gameObject != other.gameObject) SendTo(otherBody.gameObject, message, trigger);
        }

        /// <summary>To every script on the object that declares the message, enabled or not, as the engine does.</summary>
        static void SendTo(GameObject target, string message, Collider arg)
        {
            if (target == null) return;
            foreach (var m in target.components.OfType<MonoBehaviour>().ToList())
                if (!m.destroyed && Messages.Has(m, message, 1)) Messages.Send(m, message, arg);
        }
    }

    /// <summary>GameObject.CreatePrimitive: a drawn shape with the matching collider, sized as the engine's.</summary>
    internal static class Primitives
    {
        public static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var bounds = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f)),
                PrimitiveType.Plane => new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)),
                PrimitiveType.Quad => new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)),
                _ => new Bounds(Vector3.zero, Vector3.one),
            };
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = bounds };
            go.AddComponent<MeshRenderer>().localBounds = bounds;
            switch (type)
            {
                case PrimitiveType.Cube:
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    var sphere = go.AddComponent<SphereCollider>();
                    sphere.center = Vector3.zero;
                    sphere.radius = 0.5f;
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.center = Vector3.zero;
                    capsule.radius = 0.5f;
                    capsule.height = 2f;
                    capsule.direction = 1;
                    break;
                case PrimitiveType.Plane:
                    // A thin slab whose top is the plane, so what stands on it stands at its height.
                    var slab = go.AddComponent<BoxCollider>();
                    slab.center = new Vector3(0f, -0.05f, 0f);
                    slab.size = new Vector3(10f, 0.1f, 10f);
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }
    }
}
