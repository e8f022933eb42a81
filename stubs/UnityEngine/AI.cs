// Plain stand-in for the Unity engine (physics part): navigation. Written from the project's callers
// (WorldNavigation and what walks its paths), not Unity's code. There is no baked mesh: walkable
// ground is the level tops of solid colliders, and a path is the straight line between two points on it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    /// <summary>Where a navigation query landed.</summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    /// <summary>A planned path: its corners and whether it reaches the goal.</summary>
    public class NavMeshPath
    {
        Vector3[] cornerList = new Vector3[0];

        /// <summary>A copy of the corners, start first.</summary>
        public Vector3[] corners => (Vector3[])cornerList.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            cornerList = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            var n = Math.Min(results.Length, cornerList.Length);
            Array.Copy(cornerList, results, n);
            return n;
        }

        internal void Set(Vector3[] points, NavMeshPathStatus pathStatus)
        {
            cornerList = points;
            status = pathStatus;
        }
    }

    /// <summary>
    /// Walkable ground, found from the colliders: the top face of every solid, unmoving box-like
    /// collider that is roughly level (floors, plinths, roofs), less the parts with something solid
    /// standing on them.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Tops tilted more than this are not walked on.
        const float MaxTilt = 30f;
        // Kept this far in from a top's edges and from whatever stands on it, as a walker's radius.
        const float Margin = 0.3f;
        // Headroom a walker needs above the ground.
        const float Headroom = 1.8f;
        // How far above a point its ground may be and still count as under it (a foot sunk in).
        const float StandTolerance = 0.5f;

        struct Top
        {
            public Collider collider;
            public Vector3 center, u, v;
            public float hu, hv;

            /// <summary>The top's point nearest p, kept Margin in from its edges.</summary>
            public Vector3 Nearest(Vector3 p)
            {
                var d = p - center;
                var a = Mathf.Clamp(Vector3.Dot(d, u), -Math.Max(hu - Margin, 0f), Math.Max(hu - Margin, 0f));
                var b = Mathf.Clamp(Vector3.Dot(d, v), -Math.Max(hv - Margin, 0f), Math.Max(hv - Margin, 0f));
                return center + u * a + v * b;
            }

            public bool Holds(Vector3 p)
            {
                var d = p - center;
                return Math.Abs(Vector3.Dot(d, u)) <= hu && Math.Abs(Vector3.Dot(d, v)) <= hv;
            }
        }

        /// <summary>
        /// Solid and part of the scenery: not a trigger, not a body (loose or carried), not a walker or
        /// part of one, as a mesh baked from the scenery would be.
        /// </summary>
        static bool Walkable(Collider c) =>
            !c.isTrigger && c.attachedRigidbody == null && c.GetComponentInParent<CharacterController>(true) == null;

        static List<Top> Tops(List<Collider> solids)
        {
            var tops = new List<Top>();
            foreach (var c in solids)
            {
                if (!Walkable(c)) continue;
                if (!c.WorldShape().TopFace(MaxTilt, out var center, out var u, out var v, out var hu, out var hv)) continue;
                // Too narrow for a walker to stand on once kept clear of the edges.
                if (hu <= Margin || hv <= Margin) continue;
                tops.Add(new Top { collider = c, center = center, u = u, v = v, hu = hu, hv = hv });
            }
            return tops;
        }

        /// <summary>Scenery in the space a walker standing at p needs (bodies and walkers move, so they do not count).</summary>
        static Collider Blocker(Vector3 p, List<(Collider collider, Shape shape, Bounds box)> solids, Collider under)
        {
            Vector3 a = p + Vector3.up * (Margin + 0.05f), b = p + Vector3.up * Headroom;
            var column = new Bounds();
            column.SetMinMax(a - new Vector3(Margin, Margin, Margin), b + new Vector3(Margin, Margin, Margin));
            foreach (var (c, shape, box) in solids)
            {
                if (c == under || !box.Intersects(column)) continue;
                shape.SegmentDistance(a, b, out var d, out _, out _);
                if (d < Margin) return c;
            }
            return null;
        }

        /// <summary>
        /// The walkable point nearest sourcePosition within maxDistance: the ground under the point when
        /// there is some, else the nearest point of any walkable top.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var live = Physics.LiveColliders().Where(c => !c.isTrigger).ToList();
            var tops = Tops(live);
            if (tops.Count == 0) return false;
            var blockers = live.Where(Walkable).Select(c => { var shape = c.WorldShape(); return (c, shape, shape.Aabb()); }).ToList();

            // The ground under the point first: the highest top beneath it.
            Top? below = null;
            var belowY = float.NegativeInfinity;
            foreach (var t in tops)
            {
                if (!t.Holds(sourcePosition)) continue;
                var y = t.Nearest(sourcePosition).y;
                if (y > sourcePosition.y + StandTolerance || sourcePosition.y - y > maxDistance) continue;
                if (y > belowY) { below = t; belowY = y; }
            }
            if (below != null)
            {
                var p = below.Value.Nearest(sourcePosition);
                if ((p - sourcePosition).magnitude <= maxDistance && Blocker(p, blockers, below.Value.collider) == null)
                {
                    hit = Hit(p, sourcePosition);
                    return true;
                }
            }

            // Else the nearest free point of any top: the point of the top nearest the source, or, when
            // something stands there, the points just beside that thing.
            var found = false;
            var best = float.PositiveInfinity;
            foreach (var t in tops)
            {
                var q = t.Nearest(sourcePosition);
                if ((q - sourcePosition).magnitude > Math.Min(maxDistance, best)) continue;
                var candidates = new List<Vector3> { q };
                var blocker = Blocker(q, blockers, t.collider);
                if (blocker != null)
                {
                    candidates.Clear();
                    var fb = blocker.bounds;
                    var gap = Margin + 0.05f;
                    candidates.Add(t.Nearest(new Vector3(fb.min.x - gap, q.y, q.z)));
                    candidates.Add(t.Nearest(new Vector3(fb.max.x + gap, q.y, q.z)));
                    candidates.Add(t.Nearest(new Vector3(q.x, q.y, fb.min.z - gap)));
                    candidates.Add(t.Nearest(new Vector3(q.x, q.y, fb.max.z + gap)));
                }
                foreach (var c in candidates)
                {
                    var d = (c - sourcePosition).magnitude;
                    if (d > maxDistance || d >= best) continue;
                    if (blocker != null && Blocker(c, blockers, t.collider) != null) continue;
                    best = d;
                    hit = Hit(c, sourcePosition);
                    found = true;
                }
            }
            return found;
        }

        static NavMeshHit Hit(Vector3 p, Vector3 from) => new NavMeshHit
        {
            position = p,
            normal = Vector3.up,
            distance = Vector3.Distance(p, from),
            mask = 1,
            hit = true,
        };

        /// <summary>
        /// A straight path between two points on walkable ground: corners [source, target], complete.
        /// False (and an invalid path) when either end is off the ground.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (!SamplePosition(sourcePosition, out var a, 1f, areaMask) || !SamplePosition(targetPosition, out var b, 1f, areaMask))
            {
                path.Set(new Vector3[0], NavMeshPathStatus.PathInvalid);
                return false;
            }
            path.Set(new[] { a.position, b.position }, NavMeshPathStatus.PathComplete);
            return true;
        }
    }
}
