// Plain stand-in for the Unity engine's immediate-mode GUI, written from the project's callers; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GUIFrame
    {
        /// <summary>Each frame's OnGUI passes: layout, repaint, then one for each input event.</summary>
        public static void Run(List<MonoBehaviour> scripts)
        {
            foreach (var b in scripts)
                if (b.isActiveAndEnabled) Messages.Send(b, "OnGUI");
        }
    }
}
