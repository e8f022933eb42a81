using Platform.Programs;
using UnityEngine;

namespace Platform.Interaction
{
    /// <summary>
    /// The human's on-screen aim mark and the interactor's prompt ("[E] Turn off", "[E] Pick up",
    /// "Too heavy"). Enabled only while a person drives the body, so the observer's screen stays
    /// clean the rest of the time.
    /// </summary>
    public class InteractionHUD : MonoBehaviour
    {
        [Tooltip("The interactor whose prompt is shown. Found on this object when left empty.")]
        [SerializeField] Interactor interactor;

        GUIStyle aimStyle;
        GUIStyle promptStyle;

        void Awake()
        {
            if (interactor == null) interactor = GetComponent<Interactor>();
            if (interactor == null) interactor = GetComponentInChildren<Interactor>();
        }

        void OnGUI()
        {
            // A program the human plays owns the whole screen; the world's prompt would only sit
            // on top of it.
            if (interactor == null || ProgramHost.BlocksWorldUI) return;

            // Styles are built here because GUI.skin may only be used during a GUI call.
            if (aimStyle == null)
            {
                aimStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 20,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(1f, 1f, 1f, 0.8f) }
                };
                promptStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Color.white }
                };
            }

            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            // The mark sits where the interactor's focus cast goes: straight out of the view's
            // centre.
            GUI.Label(new Rect(cx - 12f, cy - 12f, 24f, 24f), "+", aimStyle);

            string prompt = interactor.CurrentPrompt;
            if (!string.IsNullOrEmpty(prompt))
                GUI.Label(new Rect(cx - 200f, cy + 28f, 400f, 26f), prompt, promptStyle);
        }
    }
}
