// Plain stand-in for the Unity engine (physics part): the shape maths behind colliders, casts, the
// character controller and rigidbodies. Written from the project's callers, not Unity's code.
using System;

namespace UnityEngine
{
    internal enum ShapeKind { Box, Sphere, Capsule }

    /// <summary>
    /// A collider's shape in world space: an oriented box, a sphere, or a capsule (a segment a-b
    /// with a radius; a sphere is a capsule whose ends meet).
    /// </summary>
    internal struct Shape
    {
        public ShapeKind kind;
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 half;
        public Vector3 a;
        public Vector3 b;
        public float radius;

        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
            new Shape { kind = ShapeKind.Box, center = center, rotation = rotation, half = half, a = center, b = center };

        public static Shape Sphere(Vector3 center, float radius) =>
            new Shape { kind = ShapeKind.Sphere, center = center, rotation = Quaternion.identity, a = center, b = center, radius = radius };

        public static Shape Capsule(Vector3 a, Vector3 b, float radius) =>
            new Shape { kind = ShapeKind.Capsule, center = (a + b) * 0.5f, rotation = Quaternion.identity, a = a, b = b, radius = radius };

        Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(rotation) * (p - center);
        Vector3 ToWorld(Vector3 p) => rotation * p + center;

        /// <summary>Half the size of the axis-aligned box around a box of these half extents turned by q.</summary>
        static Vector3 Extents(Quaternion q, Vector3 half)
        {
            Vector3 ax = q * Vector3.right, ay = q * Vector3.up, az = q * Vector3.forward;
            return new Vector3(
                Math.Abs(ax.x) * half.x + Math.Abs(ay.x) * half.y + Math.Abs(az.x) * half.z,
                Math.Abs(ax.y) * half.x + Math.Abs(ay.y) * half.y + Math.Abs(az.y) * half.z,
                Math.Abs(ax.z) * half.x + Math.Abs(ay.z) * half.y + Math.Abs(az.z) * half.z);
        }

        /// <summary>The world axis-aligned box holding the shape.</summary>
        public Bounds Aabb()
        {
            if (kind == ShapeKind.Box) return new Bounds(center, Extents(rotation, half) * 2f);
            var r = new Vector3(radius, radius, radius);
            var box = new Bounds();
            box.SetMinMax(Vector3.Min(a, b) - r, Vector3.Max(a, b) + r);
            return box;
        }

        /// <summary>The nearest point of the shape; a point inside is returned unchanged.</summary>
        public Vector3 Closest(Vector3 p)
        {
            if (kind == ShapeKind.Box)
            {
                var l = ToLocal(p);
                return ToWorld(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y),
                                           Mathf.Clamp(l.z, -half.z, half.z)));
            }
            var q = Geometry.ClosestOnSegment(a, b, p);
            var v = p - q;
            var d = v.magnitude;
            return d <= radius ? p : q + v * (radius / d);
        }

        /// <summary>Distance from the point to the shape; 0 inside.</summary>
        public float Distance(Vector3 p) => (Closest(p) - p).magnitude;

        /// <summary>
        /// How a segment (a capsule's core) lies against the shape: the signed distance from the segment
        /// to the shape's surface (negative when the segment goes into the shape: then minus the depth to
        /// push it out), the normal pointing from the shape toward the segment, and the segment's point
        /// nearest the shape.
        /// </summary>
        public void SegmentDistance(Vector3 sa, Vector3 sb, out float distance, out Vector3 normal, out Vector3 segPoint)
        {
            if (kind != ShapeKind.Box)
            {
                Geometry.ClosestSegmentSegment(a, b, sa, sb, out var onShape, out var onSeg);
                var v = onSeg - onShape;
                var len = v.magnitude;
                segPoint = onSeg;
                if (len > 1e-6f) normal = v / len;
                else
                {
                    // Core on core: push up, away from the ground, which is what it usually is.
                    normal = Vector3.up;
                }
                distance = len - radius;
                return;
            }

            Vector3 la = ToLocal(sa), lb = ToLocal(sb);
            // Alternating projection between the segment and the box converges to their closest pair.
            var q = Geometry.ClosestOnSegment(la, lb, Vector3.zero);
            var p = q;
            for (var i = 0; i < 10; i++)
            {
                p = new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));
                var nq = Geometry.ClosestOnSegment(la, lb, p);
                if ((nq - q).sqrMagnitude < 1e-12f) { q = nq; break; }
                q = nq;
            }
            p = new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));
            var gap = q - p;
            var g = gap.magnitude;
            if (g > 1e-5f)
            {
                distance = g;
                normal = rotation * (gap / g);
                segPoint = ToWorld(q);
                return;
            }

            // The segment reaches into the box: the smallest move that takes it out through a face.
            var best = float.PositiveInfinity;
            var bestNormal = Vector3.up;
            for (var axis = 0; axis < 3; axis++)
            {
                float lo = Math.Min(la[axis], lb[axis]), hi = Math.Max(la[axis], lb[axis]);
                var outPlus = half[axis] - lo;
                var outMinus = hi + half[axis];
                var unit = Vector3.zero;
                unit[axis] = 1f;
                // Leaving through the top is preferred on ties, so a body sunk into a floor comes up.
                if (outPlus < best - 1e-6f || (axis == 1 && outPlus <= best + 1e-6f)) { best = outPlus; bestNormal = unit; }
                if (outMinus < best - 1e-6f) { best = outMinus; bestNormal = -unit; }
            }
            distance = -best;
            normal = rotation * bestNormal;
            segPoint = ToWorld(q);
        }

        /// <summary>
        /// A ray from outside the shape: the distance along the (unit) direction to the surface and the
        /// normal there. A ray starting inside hits nothing, as the engine's queries do.
        /// </summary>
        public bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (kind == ShapeKind.Box)
            {
                if (!BoxEntry(ToLocal(origin), Quaternion.Inverse(rotation) * dir, half, out t, out var ln, out _)) return false;
                if (t > maxDistance) return false;
                normal = rotation * ln;
                return true;
            }
            if (!Geometry.RayCapsule(origin, dir, a, b, radius, out t)) return false;
            if (t > maxDistance) return false;
            var hitPoint = origin + dir * t;
            normal = (hitPoint - Geometry.ClosestOnSegment(a, b, hitPoint)).normalized;
            return true;
        }

        /// <summary>
        /// A sphere of radius r moved from origin along dir: the distance travelled until it touches,
        /// the touching point on the shape and the normal there. A sphere that starts touching is not
        /// reported, as the engine's SphereCast does.
        /// </summary>
        public bool SphereCast(Vector3 origin, Vector3 dir, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            if (Distance(origin) <= r) return false;
            if (kind != ShapeKind.Box)
            {
                if (!Geometry.RayCapsule(origin, dir, a, b, radius + r, out t) || t > maxDistance) return false;
                var c = origin + dir * t;
                var core = Geometry.ClosestOnSegment(a, b, c);
                normal = (c - core).normalized;
                point = core + normal * radius;
                return true;
            }

            // The box grown by r holds every place the sphere touches it; from its entry the sphere
            // is advanced by its true distance to the box until it touches (edges and corners are round).
            var ld = Quaternion.Inverse(rotation) * dir;
            if (!BoxEntry(ToLocal(origin), ld, half + new Vector3(r, r, r), out t, out var entryNormal, out var tExit)) return false;
            for (var i = 0; i < 64; i++)
            {
                if (t > maxDistance) return false;
                var c = origin + dir * t;
                var p = Closest(c);
                var gap = (c - p).magnitude - r;
                if (gap < 1e-4f)
                {
                    point = p;
                    normal = (c - p).sqrMagnitude > 1e-10f ? (c - p).normalized : rotation * entryNormal;
                    return true;
                }
                t += gap;
                if (t > tExit) return false;
            }
            return false;
        }

        /// <summary>
        /// Slab test of a local ray against a box centred at the origin. False when the ray starts
        /// inside or misses; otherwise the entry distance, the entry face's normal and the exit distance.
        /// </summary>
        static bool BoxEntry(Vector3 o, Vector3 d, Vector3 h, out float tEnter, out Vector3 n, out float tExit)
        {
            tEnter = float.NegativeInfinity;
            tExit = float.PositiveInfinity;
            n = Vector3.zero;
            var inside = true;
            for (var i = 0; i < 3; i++)
            {
                if (o[i] < -h[i] || o[i] > h[i]) inside = false;
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                var t1 = (-h[i] - o[i]) / d[i];
                var t2 = (h[i] - o[i]) / d[i];
                var sign = -1f;
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; sign = 1f; }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    n = Vector3.zero;
                    n[i] = sign;
                }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            if (inside || tEnter < 0f) return false;
            return true;
        }

        /// <summary>
        /// How deep an axis-aligned box (a body's bounds) goes into the shape, and the normal that
        /// pushes the box out. False when they do not overlap.
        /// </summary>
        public bool BoxPenetration(Vector3 boxCenter, Vector3 boxHalf, out Vector3 normal, out float depth)
        {
            normal = Vector3.up;
            depth = 0f;
            if (kind == ShapeKind.Box)
            {
                // Separating axes of this box only: exact for boxes square to each other, a little
                // generous for turned ones.
                var inv = Quaternion.Inverse(rotation);
                var c = inv * (boxCenter - center);
                var e = Extents(inv, boxHalf);
                var best = float.PositiveInfinity;
                var bestN = Vector3.up;
                for (var i = 0; i < 3; i++)
                {
                    var overlap = e[i] + half[i] - Math.Abs(c[i]);
                    if (overlap <= 0f) return false;
                    // Ties go to the vertical axis, so a box resting on a floor is pushed up, not sideways.
                    if (overlap < best - 1e-5f || (i == 1 && overlap <= best + 1e-5f))
                    {
                        best = overlap;
                        bestN = Vector3.zero;
                        bestN[i] = c[i] >= 0f ? 1f : -1f;
                    }
                }
                normal = rotation * bestN;
                depth = best;
                return true;
            }
            var asBox = Box(boxCenter, Quaternion.identity, boxHalf);
            asBox.SegmentDistance(a, b, out var dist, out var n, out _);
            if (dist >= radius) return false;
            // n points from the body's box toward the core, so the box goes the other way.
            normal = -n;
            depth = radius - dist;
            return true;
        }

        /// <summary>The face on top when the box is roughly level: its centre, its two flat axes and their half lengths.</summary>
        public bool TopFace(float maxTiltDegrees, out Vector3 faceCenter, out Vector3 u, out Vector3 v, out float hu, out float hv)
        {
            faceCenter = u = v = Vector3.zero;
            hu = hv = 0f;
            if (kind != ShapeKind.Box) return false;
            var axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            var k = 0;
            for (var i = 1; i < 3; i++)
                if (Math.Abs(axes[i].y) > Math.Abs(axes[k].y)) k = i;
            if (Math.Abs(axes[k].y) < Mathf.Cos(maxTiltDegrees * Mathf.Deg2Rad)) return false;
            var up = axes[k].y > 0f ? axes[k] : -axes[k];
            faceCenter = center + up * half[k];
            int i1 = (k + 1) % 3, i2 = (k + 2) % 3;
            u = axes[i1];
            v = axes[i2];
            hu = half[i1];
            hv = half[i2];
            return true;
        }
    }

    /// <summary>Small geometry helpers shared by the physics part.</summary>
    internal static class Geometry
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            var t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        /// <summary>The closest pair of points of segments p1-q1 and p2-q2.</summary>
        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                var c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    var b = Vector3.Dot(d1, d2);
                    var denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>A ray (unit direction) from outside against a capsule a-b of radius r; a sphere when a = b.</summary>
        public static bool RayCapsule(Vector3 ro, Vector3 rd, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            if ((ro - ClosestOnSegment(a, b, ro)).sqrMagnitude <= r * r) return false;
            var best = float.PositiveInfinity;
            Vector3 ba = b - a, oa = ro - a;
            var baba = ba.sqrMagnitude;
            if (baba > 1e-10f)
            {
                float bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(rd, oa), oaoa = oa.sqrMagnitude;
                var A = baba - bard * bard;
                if (A > 1e-10f)
                {
                    var B = baba * rdoa - baoa * bard;
                    var C = baba * oaoa - baoa * baoa - r * r * baba;
                    var h = B * B - A * C;
                    if (h >= 0f)
                    {
                        var tc = (-B - (float)Math.Sqrt(h)) / A;
                        var y = baoa + tc * bard;
                        if (tc >= 0f && y > 0f && y < baba) best = tc;
                    }
                }
            }
            foreach (var end in new[] { a, b })
            {
                var oc = ro - end;
                var B2 = Vector3.Dot(rd, oc);
                var C2 = oc.sqrMagnitude - r * r;
                var h2 = B2 * B2 - C2;
                if (h2 < 0f) continue;
                var ts = -B2 - (float)Math.Sqrt(h2);
                if (ts >= 0f && ts < best) best = ts;
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            return true;
        }
    }
}
