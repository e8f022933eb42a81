using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Platform.World
{
    /// <summary>
    /// Walking-distance primitives shared by the observe tool and the agent walk
    /// coroutine. Kept here so the two can never disagree about what a corner is or
    /// how far a path is.
    /// </summary>
    public static class WorldNavigation
    {
        // How far a point may lie from navigable ground and still count as on it.
        public const float SnapDistance = 4f;
        /// <summary>
        /// How far a walk goal may be from any mesh and still snap to one.
        /// Wider than SnapDistance so a goal overhung by furniture still finds the
        /// nearest navigable point; past this radius no path is planned.
        /// </summary>
        public const float GoalSnapDistance = 40f;

        /// <summary>
        /// One shared path buffer reused by every call; calls must not overlap, and the corner list
        /// is copied out before returning.
        /// </summary>
        static readonly NavMeshPath path = new NavMeshPath();

        /// <summary>True when there is navigable ground within SnapDistance of
        /// the point.</summary>
        public static bool HasMesh(Vector3 near) =>
            NavMesh.SamplePosition(near, out _, SnapDistance, NavMesh.AllAreas);

        /// <summary>
        /// Fills <paramref name="corners"/> with the NavMesh path corners between the
        /// two points, each end first snapped to the mesh. Returns false when either
        /// end has no mesh nearby or no valid path exists; <paramref name="complete"/>
        /// is false for a partial path.
        /// </summary>
        public static bool TryPath(Vector3 from, Vector3 to, List<Vector3> corners, out bool complete)
        {
            corners.Clear();
            complete = false;
            // The start snaps within 4 m but the goal within 40 m, so a goal far off the mesh can
            // still plan while a stranded start fails.
            if (!NavMesh.SamplePosition(from, out var a, SnapDistance, NavMesh.AllAreas)) return false;
            if (!NavMesh.SamplePosition(to, out var b, GoalSnapDistance, NavMesh.AllAreas)) return false;
            if (!NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path)) return false;
            // CalculatePath can succeed yet yield an invalid or empty path; both are treated as no
            // path.
            if (path.status == NavMeshPathStatus.PathInvalid || path.corners.Length == 0) return false;
            corners.AddRange(path.corners);
            // A partial path still returns true with corners toward the nearest reachable point;
            // callers must check complete.
            complete = path.status == NavMeshPathStatus.PathComplete;
            return true;
        }

        /// <summary>
        /// Walking length of a polyline: the sum of its segment lengths.
        /// </summary>
        public static float Length(List<Vector3> corners)
        {
            var total = 0f;
            // Fewer than two corners give zero. Example: (0,0,0),(3,0,0),(3,4,0) measures 3 + 4 =
            // 7.
            for (var i = 1; i < corners.Count; i++)
                total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }
    }
}
