// Plain stand-in for the Unity engine (physics part): navigation. Written from the project's callers
// (WorldNavigation and AgentActions, which walks its paths), not Unity's code. There is no baked mesh:
// walkable ground is the level tops of the scenery's solid colliders, and a path is the straight line
// between two points on it, or, when scenery stands in the way, a line around the corners of what blocks it.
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
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    /// <summary>A planned path: its corners and whether it reaches the goal.</summary>
    public class NavMeshPath
    {
        Vector3[] cornerList = new Vector3[0];

        /// <summary>A copy of the corners, start first.</summary>
        public Vector3[] corners => (Vector3[])cornerList.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3[] points, NavMeshPathStatus pathStatus)
        {
            cornerList = points;
            status = pathStatus;
        }
    }

    /// <summary>
    /// Walkable ground, found from the colliders at each query: the top face of every roughly level,
    /// box-like collider of the scenery (floors, plinths, roofs), less the places where other scenery
    /// leaves a walker no room.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// The walkable point nearest sourcePosition within maxDistance: the ground under the point when
        /// a walker fits there, else the nearest free point of any walkable top.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Scenery.Now().Sample(sourcePosition, maxDistance, out var p)) return false;
            hit = new NavMeshHit { position = p, distance = Vector3.Distance(p, sourcePosition), hit = true };
            return true;
        }

        /// <summary>
        /// A path between two points on walkable ground: [source, target] when nothing stands between
        /// them, else around the corners of the scenery in the way; complete. False, and an invalid
        /// path, when either end is off the ground.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            var scenery = Scenery.Now();
            if (!scenery.Sample(sourcePosition, 1f, out var a) || !scenery.Sample(targetPosition, 1f, out var b))
            {
                path.Set(new Vector3[0], NavMeshPathStatus.PathInvalid);
                return false;
            }
            path.Set(scenery.Route(a, b).ToArray(), NavMeshPathStatus.PathComplete);
            return true;
        }
    }

    /// <summary>The scenery's walkable tops and solid parts, read once for a query.</summary>
    internal sealed class Scenery
    {
        // Tops tilted more than this are not walked on.
        const float MaxTilt = 30f;
        // Kept this far in from a top's edges and from scenery, as a walker's radius.
        const float Margin = 0.3f;
        // Headroom a walker needs above the ground.
        const float Headroom = 1.8f;
        // How far above a point its ground may be and still count as under it (a foot sunk in).
        const float StandTolerance = 0.5f;
        // What a walker steps or hops over rather than walks around.
        const float LowHeight = 0.4f;

        struct Top
        {
            public Collider collider;
            public Vector3 center, u, v;
            public float hu, hv;

            /// <summary>The top's point nearest p, kept Margin in from its edges.</summary>
            public Vector3 Nearest(Vector3 p)
            {
                var d = p - center;
                var a = Mathf.Clamp(Vector3.Dot(d, u), -(hu - Margin), hu - Margin);
                var b = Mathf.Clamp(Vector3.Dot(d, v), -(hv - Margin), hv - Margin);
                return center + u * a + v * b;
            }

            public bool Holds(Vector3 p)
            {
                var d = p - center;
                return Math.Abs(Vector3.Dot(d, u)) <= hu && Math.Abs(Vector3.Dot(d, v)) <= hv;
            }
        }

        readonly List<Top> tops = new List<Top>();
        readonly List<(Collider collider, Shape shape, Bounds box)> solids = new List<(Collider, Shape, Bounds)>();

        /// <summary>
        /// Scenery is what a mesh would be baked from: solid colliders that are not bodies (loose or
        /// carried) and not walkers or parts of one.
        /// </summary>
        public static Scenery Now()
        {
            var s = new Scenery();
            foreach (var c in Physics.LiveColliders())
            {
                if (c.isTrigger || c.attachedRigidbody != null || c.GetComponentInParent<CharacterController>(true) != null) continue;
                var shape = c.WorldShape();
                s.solids.Add((c, shape, shape.Aabb()));
                // A top too narrow for a walker once kept clear of its edges is no ground.
                if (shape.TopFace(MaxTilt, out var center, out var u, out var v, out var hu, out var hv) && hu > Margin && hv > Margin)
                    s.tops.Add(new Top { collider = c, center = center, u = u, v = v, hu = hu, hv = hv });
            }
            return s;
        }

        /// <summary>Scenery in the space a walker standing at p needs, other than the top it stands on.</summary>
        Collider Blocker(Vector3 p, Collider under)
        {
            Vector3 a = p + Vector3.up * (Margin + 0.05f), b = p + Vector3.up * Headroom;
            var column = new Bounds();
            column.SetMinMax(a - Vector3.one * Margin, b + Vector3.one * Margin);
            foreach (var (c, shape, box) in solids)
            {
                if (c == under || !box.Intersects(column)) continue;
                shape.SegmentDistance(a, b, out var d, out _, out _);
                if (d < Margin) return c;
            }
            return null;
        }

        /// <summary>The highest top under p (no higher than a foot above it), and the point on it.</summary>
        bool Under(Vector3 p, float maxDrop, out Top top, out Vector3 point)
        {
            top = default;
            point = default;
            var found = false;
            foreach (var t in tops)
            {
                if (!t.Holds(p)) continue;
                var q = t.Nearest(p);
                if (q.y > p.y + StandTolerance || p.y - q.y > maxDrop) continue;
                if (found && q.y <= point.y) continue;
                top = t;
                point = q;
                found = true;
            }
            return found;
        }

        public bool Sample(Vector3 source, float maxDistance, out Vector3 result)
        {
            result = default;
            if (Under(source, maxDistance, out var below, out var p) && (p - source).magnitude <= maxDistance
                && Blocker(p, below.collider) == null)
            {
                result = p;
                return true;
            }

            // Else the nearest free point of any top: the point of the top nearest the source, or, when
            // scenery stands there, the points just beside that scenery.
            var found = false;
            var best = float.PositiveInfinity;
            foreach (var t in tops)
            {
                var q = t.Nearest(source);
                if ((q - source).magnitude > Math.Min(maxDistance, best)) continue;
                var candidates = new List<Vector3> { q };
                var blocker = Blocker(q, t.collider);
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
                    var d = (c - source).magnitude;
                    if (d > maxDistance || d >= best) continue;
                    if (blocker != null && Blocker(c, t.collider) != null) continue;
                    best = d;
                    result = c;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Corners from a to b: straight when no scenery higher than a step stands between them, else
        /// the shortest way around the corners of the footprints in the way (a visibility graph). When
        /// no way around is found, the straight line is kept, and the walker finds out.
        /// </summary>
        public List<Vector3> Route(Vector3 a, Vector3 b)
        {
            var straight = new List<Vector3> { a, b };
            var low = Math.Min(a.y, b.y) + LowHeight;
            var high = Math.Max(a.y, b.y) + Headroom;
            var reach = new Bounds(a, Vector3.zero);
            reach.Encapsulate(b);
            reach.Expand(new Vector3(60f, float.PositiveInfinity, 60f));

            // Footprints of what stands in the walking band, grown by a walker's radius (a little less,
            // so that a point sampled just clear of scenery is not inside its footprint).
            const float grow = Margin - 0.05f;
            var rects = new List<(float x0, float z0, float x1, float z1)>();
            foreach (var (_, _, box) in solids)
            {
                if (box.max.y <= low || box.min.y >= high) continue;
                if (box.max.x < reach.min.x || box.min.x > reach.max.x || box.max.z < reach.min.z || box.min.z > reach.max.z) continue;
                rects.Add((box.min.x - grow, box.min.z - grow, box.max.x + grow, box.max.z + grow));
            }
            if (rects.Count == 0 || Clear(a, b, rects)) return straight;

            var nodes = new List<Vector3> { a, b };
            const float corner = Margin + 0.2f;
            foreach (var r in rects)
                foreach (var (x, z) in new[] { (r.x0 - corner + grow, r.z0 - corner + grow), (r.x1 + corner - grow, r.z0 - corner + grow),
                                               (r.x0 - corner + grow, r.z1 + corner - grow), (r.x1 + corner - grow, r.z1 + corner - grow) })
                {
                    if (rects.Any(o => Inside(new Vector3(x, 0f, z), o))) continue;
                    if (!Under(new Vector3(x, Math.Max(a.y, b.y) + StandTolerance, z), 3f, out _, out var ground)) continue;
                    nodes.Add(new Vector3(x, ground.y, z));
                }

            // Dijkstra over the corners that see each other.
            var n = nodes.Count;
            var dist = Enumerable.Repeat(float.PositiveInfinity, n).ToArray();
            var from = Enumerable.Repeat(-1, n).ToArray();
            var done = new bool[n];
            dist[0] = 0f;
            for (var round = 0; round < n; round++)
            {
                var u = -1;
                for (var i = 0; i < n; i++)
                    if (!done[i] && (u < 0 || dist[i] < dist[u])) u = i;
                if (u < 0 || float.IsPositiveInfinity(dist[u])) break;
                if (u == 1) break;
                done[u] = true;
                for (var v = 0; v < n; v++)
                {
                    if (done[v]) continue;
                    var d = dist[u] + Vector3.Distance(nodes[u], nodes[v]);
                    if (d >= dist[v] || !Clear(nodes[u], nodes[v], rects)) continue;
                    dist[v] = d;
                    from[v] = u;
                }
            }
            if (from[1] < 0) return straight;
            var route = new List<Vector3>();
            for (var i = 1; i >= 0; i = from[i]) route.Add(nodes[i]);
            route.Reverse();
            return route;
        }

        /// <summary>
        /// Whether the flat segment p-q misses every footprint. A footprint holding either end is passed
        /// over, so a walker pressed against scenery can still leave it.
        /// </summary>
        static bool Clear(Vector3 p, Vector3 q, List<(float x0, float z0, float x1, float z1)> rects)
        {
            foreach (var r in rects)
            {
                if (Inside(p, r) || Inside(q, r)) continue;
                // Liang-Barsky clipping of the segment against the rectangle.
                float t0 = 0f, t1 = 1f, dx = q.x - p.x, dz = q.z - p.z;
                if (Clip(-dx, p.x - r.x0, ref t0, ref t1) && Clip(dx, r.x1 - p.x, ref t0, ref t1)
                    && Clip(-dz, p.z - r.z0, ref t0, ref t1) && Clip(dz, r.z1 - p.z, ref t0, ref t1))
                    return false;
            }
            return true;
        }

        static bool Inside(Vector3 p, (float x0, float z0, float x1, float z1) r) =>
            p.x > r.x0 && p.x < r.x1 && p.z > r.z0 && p.z < r.z1;

        static bool Clip(float denom, float numer, ref float t0, ref float t1)
        {
            if (Math.Abs(denom) < 1e-9f) return numer >= 0f;
            var t = numer / denom;
            if (denom < 0f)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }
    }
}
