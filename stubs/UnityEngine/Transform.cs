// Plain stand-in for the Unity engine's Transform, written from the project's callers; not Unity's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    /// <summary>Position, rotation and scale of an object, and its place in the hierarchy.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public bool IsChildOf(Transform other) => this == other || (parentTransform != null && parentTransform.IsChildOf(other));

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                // This stub multiplies each axis by the parent's lossy scale and ignores rotation.
                // Unity derives lossyScale from the whole world matrix, so under a rotated parent
                // with unequal axis scales the two give different values.
                if (parentTransform != null) s = Vector3.Scale(parentTransform.lossyScale, s);
                return s;
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>A local point to world space, through every parent.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            var wasActive = gameObject.activeInHierarchy;
            var p = position;
            var r = rotation;
            var s = lossyScale;
            SetParentInternal(newParent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            var nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) HierarchyActivationChanged(nowActive);
        }

        internal void SetParentInternal(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable down the hierarchy when its active state changes.</summary>
        internal void HierarchyActivationChanged(bool nowActive)
        {
            foreach (var c in gameObject.components.ToList())
            {
                if (c.destroyed) continue;
                if (nowActive) { if (gameObject.activeInHierarchy) c.Activate(); }
                else c.Deactivate();
            }
            foreach (var child in children.ToList())
                if (child.gameObject.activeSelf) child.HierarchyActivationChanged(nowActive);
        }

        IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return gameObject;
            foreach (var c in children.ToList())
                foreach (var g in c.SelfAndDescendants(includeInactive))
                    yield return g;
        }

        internal T FindInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive))
            {
                var c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal T[] FindAllInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        internal T FindInParent<T>(bool includeInactive)
        {
            for (var t = this; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }
}
