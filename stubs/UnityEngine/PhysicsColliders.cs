// Plain stand-in for the Unity engine (physics part): colliders and the character controller.
// Written from the project's callers (WorldEntity, Interactor, AgentSenses, CharacterMotor,
// ProgramPortal), not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A shape other things bump into, are found by casts, or (as a trigger) walk through.</summary>
    public abstract class Collider : Component
    {
        bool enabledFlag = true;

        /// <summary>A disabled collider is left out of casts, contacts and triggers.</summary>
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }

        /// <summary>A trigger blocks nothing; it only reports what overlaps it.</summary>
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent, which moves this collider.</summary>
        public Rigidbody attachedRigidbody => owner == null ? null : GetComponentInParent<Rigidbody>(true);

        /// <summary>The world box around the collider; empty while it is disabled or its object inactive, as in the engine.</summary>
        public Bounds bounds => Live ? WorldShape().Aabb() : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The collider's nearest point to the given one; a point inside is returned unchanged.</summary>
        public Vector3 ClosestPoint(Vector3 position) => WorldShape().Closest(position);

        /// <summary>Enabled, not destroyed and on an active object: taking part in physics.</summary>
        internal bool Live => enabledFlag && !destroyed && owner != null && owner.activeInHierarchy;

        /// <summary>The shape in world space, from the object's position, rotation and lossy scale.</summary>
        internal abstract Shape WorldShape();

        internal override void OnAdded()
        {
            base.OnAdded();
            Physics.Register(this);
        }

        internal override void DestroyComponent(bool wasActive)
        {
            Physics.Unregister(this);
            base.DestroyComponent(wasActive);
        }

        /// <summary>The bounds of the drawn mesh in local space, which a collider added later fits itself to.</summary>
        internal bool TryRendererBounds(out Bounds local)
        {
            var r = owner.GetComponent<Renderer>();
            local = r != null ? r.localBounds : default;
            return r != null;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal Shape BoxShape(Vector3 center, Vector3 size) =>
            Shape.Box(transform.TransformPoint(center), transform.rotation, Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f);
    }

    /// <summary>A box, sized to the object's mesh when added to a drawn object.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void OnAdded()
        {
            base.OnAdded();
            if (TryRendererBounds(out var b)) { center = b.center; size = b.size; }
        }

        internal override Shape WorldShape() => BoxShape(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void OnAdded()
        {
            base.OnAdded();
            if (TryRendererBounds(out var b))
            {
                center = b.center;
                radius = Math.Max(b.extents.x, Math.Max(b.extents.y, b.extents.z));
            }
        }

        internal override Shape WorldShape()
        {
            var s = Abs(transform.lossyScale);
            return Shape.Sphere(transform.TransformPoint(center), radius * Math.Max(s.x, Math.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule runs along: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get; set; } = 1;

        internal override void OnAdded()
        {
            base.OnAdded();
            if (!TryRendererBounds(out var b)) return;
            var e = b.extents;
            direction = e.y >= e.x && e.y >= e.z ? 1 : e.x >= e.z ? 0 : 2;
            center = b.center;
            height = e[direction] * 2f;
            radius = Math.Max(e[(direction + 1) % 3], e[(direction + 2) % 3]);
        }

        internal override Shape WorldShape()
        {
            var s = Abs(transform.lossyScale);
            var d = Mathf.Clamp(direction, 0, 2);
            var r = radius * Math.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            var h = height * s[d];
            var unit = Vector3.zero;
            unit[d] = 1f;
            var axis = transform.rotation * unit;
            var c = transform.TransformPoint(center);
            var halfCore = Math.Max(0f, h * 0.5f - r);
            return Shape.Capsule(c - axis * halfCore, c + axis * halfCore, r);
        }
    }

    /// <summary>
    /// A mesh's collider. Only its box is kept: the mesh's bounds (sharedMesh, else the drawn mesh,
    /// else a unit cube), turned and scaled with the object.
    /// </summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        internal override Shape WorldShape()
        {
            var local = sharedMesh != null ? sharedMesh.bounds
                : TryRendererBounds(out var b) ? b : new Bounds(Vector3.zero, Vector3.one);
            return BoxShape(local.center, local.size);
        }
    }

    /// <summary>A terrain's collider; with no terrain data here, the drawn bounds (or a unit cube) stand for it.</summary>
    public class TerrainCollider : Collider
    {
        internal override Shape WorldShape()
        {
            var local = TryRendererBounds(out var b) ? b : new Bounds(Vector3.zero, Vector3.one);
            return BoxShape(local.center, local.size);
        }
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>What a CharacterController's move touched; sent with OnControllerColliderHit.</summary>
    public class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }

        /// <summary>The direction of the part of the move that touched (up, along the ground, or down).</summary>
        public Vector3 moveDirection { get; internal set; }
    }

    /// <summary>
    /// An upright capsule moved only by Move: it stands on the tops of colliders, slides along walls,
    /// steps up what is no higher than stepOffset, and reports what it touched.
    /// </summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;

        /// <summary>True when the last move's downward part was stopped by something underneath.</summary>
        public bool isGrounded { get; private set; }

        /// <summary>How fast the last move carried the body (its displacement over the frame's time).</summary>
        public Vector3 velocity { get; private set; }

        // Contacts closer than this count as touching; bodies are pushed this much clear of surfaces.
        const float ContactMargin = 0.002f;

        enum Phase { Up, Side, Down }

        internal override Shape WorldShape()
        {
            Core(transform.position, out var a, out var b, out var r);
            return Shape.Capsule(a, b, r);
        }

        /// <summary>The capsule's core segment and radius with the object at <paramref name="position"/>.</summary>
        void Core(Vector3 position, out Vector3 a, out Vector3 b, out float r)
        {
            var s = Abs(transform.lossyScale);
            r = radius * Math.Max(s.x, s.z);
            var h = Math.Max(height * s.y, 2f * r);
            var c = position + transform.rotation * Vector3.Scale(center, transform.lossyScale);
            var halfCore = h * 0.5f - r;
            a = c - Vector3.up * halfCore;
            b = c + Vector3.up * halfCore;
        }

        /// <summary>
        /// Moves by motion, in three parts as a walking body does: up (the rise, plus stepOffset when
        /// walking on the ground, to step onto low things), along the ground, then down (the fall,
        /// plus what the step rose). Returns which parts of the capsule touched something.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var start = transform.position;
            Core(start, out var a0, out var b0, out var r);
            Vector3 offA = a0 - start, offB = b0 - start;

            var horizontal = new Vector3(motion.x, 0f, motion.z);
            var lift = isGrounded && stepOffset > 0f && horizontal.sqrMagnitude > 1e-12f ? stepOffset : 0f;
            var up = Math.Max(motion.y, 0f) + lift;

            // Everything the whole move could touch, found once.
            var region = new Bounds();
            region.SetMinMax(Vector3.Min(a0, b0) - Vector3.one * r, Vector3.Max(a0, b0) + Vector3.one * r);
            var moved = region;
            moved.center += motion;
            region.Encapsulate(moved);
            region.Expand(2f * (up + r + 0.1f));
            var obstacles = Physics.Obstacles(region, c => !c.transform.IsChildOf(transform));

            var flags = CollisionFlags.None;
            var hits = new List<ControllerColliderHit>();
            var pos = start;
            if (up > 0f) pos = Sweep(pos, Vector3.up * up, Phase.Up, offA, offB, r, obstacles, ref flags, hits);
            var lifted = Math.Min(lift, Math.Max(0f, pos.y - start.y));
            if (horizontal.sqrMagnitude > 0f) pos = Sweep(pos, horizontal, Phase.Side, offA, offB, r, obstacles, ref flags, hits);
            var down = Math.Max(-motion.y, 0f) + lifted;
            if (down > 0f) pos = Sweep(pos, Vector3.down * down, Phase.Down, offA, offB, r, obstacles, ref flags, hits);

            transform.position = pos;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            isGrounded = (flags & CollisionFlags.Below) != 0;

            if (hits.Count > 0)
            {
                var receivers = gameObject.components.OfType<MonoBehaviour>().Where(m => Messages.Has(m, "OnControllerColliderHit", 1)).ToList();
                foreach (var hit in hits)
                    foreach (var m in receivers)
                        if (!m.destroyed) Messages.Send(m, "OnControllerColliderHit", hit);
            }
            return flags;
        }

        Vector3 Sweep(Vector3 pos, Vector3 delta, Phase phase, Vector3 offA, Vector3 offB, float r,
                      List<(Collider collider, Shape shape)> obstacles, ref CollisionFlags flags, List<ControllerColliderHit> hits)
        {
            var length = delta.magnitude;
            var dir = delta / length;
            // Small steps keep the capsule's core from ever passing through a thin wall or floor.
            var steps = Mathf.Clamp(Mathf.CeilToInt(length / Math.Max(r * 0.25f, 0.01f)), 1, 400);
            var step = delta / steps;
            var walkable = Mathf.Cos(Mathf.Clamp(slopeLimit, 0f, 89f) * Mathf.Deg2Rad);
            for (var i = 0; i < steps; i++)
            {
                pos += step;
                for (var iteration = 0; iteration < 4; iteration++)
                {
                    var pushed = false;
                    foreach (var (collider, shape) in obstacles)
                    {
                        shape.SegmentDistance(pos + offA, pos + offB, out var distance, out var normal, out var segPoint);
                        if (distance >= r) continue;
                        var depth = r + ContactMargin - distance;
                        var push = normal * depth;
                        // Walking into something too steep to stand on: pushed back along the ground, not
                        // lifted up its edge, so only stepOffset (and walkable slopes) raise the body.
                        if (phase == Phase.Side && normal.y >= 0f && normal.y < walkable)
                        {
                            var flat = new Vector3(normal.x, 0f, normal.z);
                            var flatLength = flat.magnitude;
                            if (flatLength > 1e-4f) push = flat / flatLength * (depth / Math.Max(flatLength, 0.3f));
                        }
                        // Going down or up, the body stops where it touches rather than sliding off:
                        // it can stand on the edge of a step, and a ceiling only ends the rise.
                        else if (phase == Phase.Down && normal.y >= 0.2f) push = Vector3.up * (depth / normal.y);
                        else if (phase == Phase.Up && normal.y <= -0.2f) push = Vector3.down * (depth / -normal.y);
                        pos += push;
                        pushed = true;
                        flags |= normal.y > 0.1f ? CollisionFlags.Below : normal.y < -0.1f ? CollisionFlags.Above : CollisionFlags.Sides;
                        if (!hits.Any(h => h.collider == collider))
                            hits.Add(new ControllerColliderHit
                            {
                                controller = this, collider = collider, point = segPoint - normal * r, normal = normal,
                                moveDirection = dir,
                            });
                    }
                    if (!pushed) break;
                }
            }
            return pos;
        }
    }
}
