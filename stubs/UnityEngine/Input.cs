// Plain stand-in for the Unity engine's input, written from the project's callers; not Unity's code.
namespace UnityEngine
{
    internal static class InputState
    {
        public static void Reset() { }
        public static void BeginFrame() { }
        public static void EndFrame() { }
    }
}
