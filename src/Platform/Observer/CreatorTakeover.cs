using Platform.Agents;
using Platform.Characters;
using Platform.Interaction;
using Platform.Programs;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Platform.Observer
{
    /// <summary>
    /// Test-build convenience: T toggles the creator's keyboard control of the agent's
    /// body (and hands). Release hands it back to the AI.
    /// </summary>
    public class CreatorTakeover : MonoBehaviour
    {
        /// <summary>
        /// Components on this same object; any one may be missing, so each use is null-checked.
        /// </summary>
        PlayerInputSource human;
        PlayerInteractionInput hands;
        InteractionHUD hud;
        AgentInputSource ai;
        AgentActions actions;
        ObserverCamera observer;
        AgentAutopilot autopilot;

        /// <summary>
        /// Takeover exists only in debug builds; TakeOver checks it again so a direct Toggle call
        /// cannot enable it in a release build.
        /// </summary>
        public static bool Allowed => Debug.isDebugBuild;
        public static bool IsActive => holder != null;

        /// <summary>
        /// The agent whose body is taken, if any, and the frame whose T press was handled: every
        /// agent carries this component, and one press flips control once.
        /// </summary>
        static CreatorTakeover holder;
        static int toggledFrame = -1;

        // With domain reload skipped, IsActive would otherwise survive play-mode exits.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            holder = null;
            toggledFrame = -1;
        }

        void Awake()
        {
            human = GetComponent<PlayerInputSource>();
            hands = GetComponent<PlayerInteractionInput>();
            hud = GetComponent<InteractionHUD>();
            ai = GetComponent<AgentInputSource>();
            actions = GetComponent<AgentActions>();
            // Start every agent under AI control, whatever the component states are in the scene.
            SetHuman(false);
        }

        void Start()
        {
            // Looked up in Start rather than Awake so the objects have finished their own Awake.
            observer = FindAnyObjectByType<ObserverCamera>();
            autopilot = FindAnyObjectByType<AgentAutopilot>();
        }

        void Update()
        {
            // T is ignored while a program runs or a UI field has focus, so typing or play cannot
            // flip control.
            if (!Allowed || ProgramHost.IsBusy || Platform.UI.UIFocus.CapturesInput) return;
            var kb = Keyboard.current;
            if (kb != null && kb.tKey.wasPressedThisFrame && toggledFrame != Time.frameCount)
            {
                toggledFrame = Time.frameCount;
                Toggle();
            }
        }

        /// <summary>Flip keyboard control of the agent's body.</summary>
        public void Toggle()
        {
            if (IsActive) holder.Release();
            else TakeOver();
        }

        void TakeOver()
        {
            if (!Allowed) return;
            holder = this;
            // The AI's current action is stopped before control passes over, so it cannot keep
            // driving the body under the keyboard.
            if (actions != null) actions.Stop("the creator took control");
            if (autopilot != null) autopilot.Pause("creator control");
            SetHuman(true);
            if (observer != null) observer.SetTakeover(true);
        }

        void Release()
        {
            holder = null;
            SetHuman(false);
            if (observer != null) observer.SetTakeover(false);
            if (autopilot != null) autopilot.Resume();
        }

        void SetHuman(bool on)
        {
            // Held AI inputs are released before the AI source is disabled, so no key or button
            // stays stuck down once the human takes over.
            if (ai != null) { ai.ReleaseAll(); ai.enabled = !on; }
            if (human != null) human.enabled = on;
            if (hands != null) hands.enabled = on;
            if (hud != null) hud.enabled = on;
        }

        void OnDisable()
        {
            // Disabling the component while its body is taken hands the body back, so IsActive
            // never stays true with no owner.
            if (holder == this) Release();
        }
    }
}
