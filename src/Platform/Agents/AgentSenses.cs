using System.Collections.Generic;
using Platform.World;
using UnityEngine;

namespace Platform.Agents
{
    /// <summary>
    /// An agent's perception: entities within sight range that have a clear line of sight,
    /// plus anything within the awareness radius.
    /// </summary>
    public class AgentSenses : MonoBehaviour
    {
        public readonly struct Percept
        {
            public readonly WorldEntity Entity;
            /// <summary>metres from the eye to the closest point of the entity</summary>
            public readonly float Distance;
            /// <summary>degrees left (-) or right (+) of straight ahead</summary>
            public readonly float Bearing;
            /// <summary>entity bounds centre height minus the agent's position height; positive is above</summary>
            public readonly float HeightDelta;
            public readonly bool InView;

            public Percept(WorldEntity entity, float distance, float bearing, float heightDelta, bool inView)
            {
                Entity = entity;
                Distance = distance;
                Bearing = bearing;
                HeightDelta = heightDelta;
                InView = inView;
            }
        }

        [SerializeField] private float viewDistance = 80f;
        [Tooltip("Full horizontal field of view in degrees.")]
        [SerializeField] private float fieldOfView = 120f;
        [Tooltip("Entities closer than this are always perceived, even outside the field of view.")]
        [SerializeField] private float awarenessRadius = 4f;
        [SerializeField] private LayerMask occluders = ~0;

        [SerializeField] private Transform eye;
        private WorldEntity self;

        public Transform Eye => eye;

        private void Awake()
        {
            if (eye == null) eye = transform;
            self = GetComponent<WorldEntity>();
        }

        /// <summary>All currently visible or close entities, nearest first.</summary>
        public List<Percept> Perceive(int maxResults = 25)
        {
            var results = new List<Percept>();
            Vector3 origin = eye.position;
            // Flattened to the horizontal plane so bearing ignores the agent's up or down tilt.
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;

            foreach (WorldEntity candidate in WorldEntity.All)
            {
                if (candidate == null || candidate == self || !candidate.isActiveAndEnabled) continue;

                var bounds = candidate.GetBounds();
                Vector3 closest = candidate.ClosestPoint(origin);
                float distance = Vector3.Distance(origin, closest);
                // Adding the bounds' half-diagonal keeps large entities whose edge lies just past
                // viewDistance in consideration.
                if (distance > viewDistance + bounds.extents.magnitude) continue;

                Vector3 toTarget = Vector3.ProjectOnPlane(bounds.center - origin, Vector3.up);
                // A target directly above or below has no horizontal direction, so it is treated
                // as straight ahead.
                float bearing = toTarget.sqrMagnitude > 0.0001f
                    ? Vector3.SignedAngle(forward, toTarget, Vector3.up)
                    : 0f;
                bool inView = Mathf.Abs(bearing) <= fieldOfView * 0.5f;

                // Within awarenessRadius an entity is kept regardless of view angle or walls;
                // beyond it, it must be in view and have line of sight.
                if (distance > awarenessRadius && !inView) continue;
                if (inView && distance > awarenessRadius && !HasLineOfSight(origin, candidate, bounds)) continue;

                results.Add(new Percept(candidate, distance, bearing, bounds.center.y - transform.position.y, inView));
            }

            results.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // Sorting first means the trim keeps the nearest maxResults entities.
            if (results.Count > maxResults) results.RemoveRange(maxResults, results.Count - maxResults);
            return results;
        }

        /// <summary>
        /// Checks a ray to the centre of the bounds and one to just below their top, so a partly
        /// hidden entity still counts as seen.
        /// </summary>
        private bool HasLineOfSight(Vector3 origin, WorldEntity target, Bounds b)
        {
            return Visible(origin, b.center, target) ||
                   Visible(origin, new Vector3(b.center.x, b.max.y - 0.1f, b.center.z), target);
        }

        private bool Visible(Vector3 origin, Vector3 point, WorldEntity target)
        {
            Vector3 to = point - origin;
            if (!Physics.Raycast(origin, to.normalized, out RaycastHit hit, to.magnitude, occluders,
                    QueryTriggerInteraction.Ignore))
                return true;
            // A ray that hits a collider belonging to the target itself still counts as seen.
            return hit.collider.GetComponentInParent<WorldEntity>() == target;
        }

        public static string DescribeBearing(float bearing)
        {
            float abs = Mathf.Abs(bearing);
            string side = bearing < 0f ? "left" : "right";
            // Both limits are inclusive; for example, a bearing of exactly 15 is "ahead" and 15.1
            // is "ahead-right".
            if (abs <= 15f) return "ahead";
            if (abs <= 65f) return "ahead-" + side;
            if (abs <= 115f) return side;
            if (abs <= 160f) return "behind-" + side;
            return "behind";
        }
    }
}
