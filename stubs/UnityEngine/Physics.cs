// Plain stand-in for the Unity engine's physics, written from the project's callers; not Unity's code.
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public static partial class Physics
    {
        /// <summary>One physics step: bodies, character controllers and triggers.</summary>
        internal static void Step(float dt) { }
    }

    internal static class Primitives
    {
        public static GameObject Create(PrimitiveType type) => new GameObject(type.ToString());
    }
}
