using UnityEngine;
using UnityEngine.Events;

namespace Platform.Interaction
{
    /// <summary>
    /// "Real" lights: a light switch is a point you walk up to and flip, not a
    /// probe the player carries. Toggles a Light (deliberately a handful of
    /// these per room rather than thousands, per the lighting notes) plus an
    /// optional glow material, and fires events for anything wired to react.
    /// </summary>
    public class ToggleLight : MonoBehaviour, IInteractable
    {
        [SerializeField] Light targetLight;
        [SerializeField] Renderer glowRenderer;
        [SerializeField] Color glowColor = new Color(1f, 0.75f, 0.4f);
        [SerializeField] bool startOn = true;

        /// <summary>
        /// Invoked on every Set, including the startup state from Awake, so listeners are told the
        /// initial state.
        /// </summary>
        [SerializeField] UnityEvent<bool> onToggled;

        bool isOn;
        /// <summary>
        /// A property block changes the glow per renderer without creating a material instance, so
        /// lamps that share a material stay independent.
        /// </summary>
        MaterialPropertyBlock block;
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        public string Prompt => isOn ? "Turn off" : "Turn on";

        void Awake()
        {
            if (targetLight == null)
            {
                targetLight = GetComponentInChildren<Light>();
            }
            block = new MaterialPropertyBlock();
            // Applied in Awake so the light, the glow and isOn agree before the first frame.
            Set(startOn);
        }

        public bool CanInteract(Interactor interactor) => true;

        public void Interact(Interactor interactor) => Set(!isOn);

        void Set(bool on)
        {
            isOn = on;

            if (targetLight != null)
            {
                targetLight.enabled = on;
            }

            if (glowRenderer != null)
            {
                // Reads the block first so any other properties already set on the renderer are
                // kept.
                glowRenderer.GetPropertyBlock(block);
                // Multiplied by 4 so the emission is bright enough to read as lit.
                block.SetColor(EmissionColor, on ? glowColor * 4f : Color.black);
                glowRenderer.SetPropertyBlock(block);
            }

            onToggled?.Invoke(on);
        }
    }
}
