using UnityEngine;

namespace Platform.UI
{
    /// <summary>
    /// Whether something is being typed into a text field right now, so that the keys
    /// do not also drive the world's controls.
    /// </summary>
    public static class UIFocus
    {
        public static bool CapturesInput { get; set; }

        /// <summary>
        /// Runs before scenes load so a play session with domain reload disabled does not start
        /// with the previous session's focus flag still set.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            CapturesInput = false;
        }
    }
}
