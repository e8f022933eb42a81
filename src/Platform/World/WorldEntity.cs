using System;
using System.Collections.Generic;
using UnityEngine;

namespace Platform.World
{
    /// <summary>
    /// Identity and semantics for a placed object in the world.
    ///
    /// Attach to a root GameObject. The component registers the object in a global
    /// registry on enable, which is what lets a non-diagetic agent resolve spoken
    /// references like "the stone table" or "that banner" back to a specific object,
    /// and lets the observe tool report depth and distance to it.
    /// </summary>
    [DisallowMultipleComponent]
    public class WorldEntity : MonoBehaviour
    {
        [Tooltip("Unique, stable id. Left empty, one is generated from the GameObject name.")]
        [SerializeField] string id;
        [SerializeField] string displayName;
        [TextArea, SerializeField] string description;
        [Tooltip("Free-form tags, e.g. landmark, prop, light, agent.")]
        [SerializeField] string[] tags = new string[0];

        static readonly Dictionary<string, WorldEntity> byId = new Dictionary<string, WorldEntity>();

        public string Id => id;
        public string DisplayName => string.IsNullOrEmpty(displayName) ? name : displayName;
        public string Description => description;
        public IReadOnlyList<string> Tags => tags;

        public static IReadOnlyCollection<WorldEntity> All => byId.Values;

        /// <summary>
        /// Static state survives play sessions when domain reload is off; clearing here drops
        /// entities from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => byId.Clear();

        /// <summary>
        /// A null id is looked up as "", and an entry whose object was destroyed without OnDisable
        /// reads as absent.
        /// </summary>
        public static bool TryGet(string entityId, out WorldEntity entity) =>
            byId.TryGetValue(entityId ?? "", out entity) && entity != null;

        public bool HasTag(string tag) => Array.IndexOf(tags, tag) >= 0;

        /// <summary>
        /// Sets identity from code. Used by the sandbox world builder; scene authors
        /// can just use the inspector, or let OnEnable generate an id.
        /// </summary>
        public void Configure(string newId, string newName, string newDescription, params string[] newTags)
        {
            // An entity that is already registered moves to the new id.
            bool registered = isActiveAndEnabled;
            if (registered) OnDisable();
            id = newId;
            displayName = newName;
            description = newDescription;
            tags = newTags;
            if (registered) OnEnable();
        }

        void OnEnable()
        {
            // Generated ids are the lowercased GameObject name with spaces turned to hyphens, so
            // "Stone Table" becomes "stone-table".
            if (string.IsNullOrEmpty(id)) id = name.ToLowerInvariant().Replace(' ', '-');
            var unique = id;
            var n = 2;
            // On a clash the suffix counts up from 2: a second "stone-table" becomes
            // "stone-table-2", a third "stone-table-3". Re-enabling the same object keeps its id.
            while (byId.TryGetValue(id, out var existing) && existing != this)
                id = unique + "-" + (n++);
            // Register only after the loop, so the id written here is always one no other live
            // entity holds.
            byId[id] = this;
        }

        void OnDisable()
        {
            // Remove only our own entry; a same-id entry belonging to another object must survive
            // this one being disabled.
            if (byId.TryGetValue(id, out var e) && e == this) byId.Remove(id);
        }

        /// <summary>
        /// World-space bounds of every renderer under this object, falling back to
        /// colliders, then to a small box at the object's position.
        /// </summary>
        public Bounds GetBounds()
        {
            var any = false;
            // Zero-size box at the position is what callers get when there are neither renderers
            // nor colliders.
            var bounds = new Bounds(transform.position, Vector3.zero);
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            // Renderers win outright; colliders are only consulted when nothing renders.
            if (any) return bounds;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!any) { bounds = c.bounds; any = true; }
                else bounds.Encapsulate(c.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Nearest world-space surface point to <paramref name="from"/>. AABB distance
        /// alone overshoots for concave props. A wall three feet away measured to the
        /// middle of a bounding box reads as three metres, and over-mints the
        /// "touching" relation the physics proposals earn their authority from.
        /// MeshCollider is deliberately not taken through ClosestPoint - that needs a
        /// convex collider or it throws.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 from)
        {
            var best = GetBounds().ClosestPoint(from);
            // Starts at infinity so any collider point replaces the bounds fallback, even one
            // farther away.
            var bestSq = float.PositiveInfinity;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                // Terrain and character controllers are skipped, so they never count toward the
                // nearest point.
                if (c is TerrainCollider || c is CharacterController) continue;
                var exact = c is BoxCollider || c is SphereCollider || c is CapsuleCollider
                            || (c is MeshCollider m && m.convex);
                // Non-exact colliders (concave meshes and any other type) fall back to their own
                // AABB.
                var p = exact ? c.ClosestPoint(from) : c.bounds.ClosestPoint(from);
                var d = (p - from).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = p; }
            }
            return best;
        }
    }
}
