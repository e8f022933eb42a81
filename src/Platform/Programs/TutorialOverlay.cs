using UnityEngine;

namespace Platform.Programs
{
    /// <summary>
    /// The overlay that teaches the agent its first game (see GameTutorial). A checklist of the
    /// four steps plus the instruction for the current one, top-right, and hidden while the
    /// program host blocks the world's UI.
    /// </summary>
    public class TutorialOverlay : MonoBehaviour
    {
        private static TutorialOverlay instance;

        private GUIStyle title;
        private GUIStyle body;
        private GUIStyle dim;
        private Texture2D bg;

        /// <summary>
        /// Created once at runtime as its own root object, after the first scene has loaded, and
        /// kept across later scene loads, since nothing creates it again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Ensure()
        {
            if (instance == null)
            {
                instance = new GameObject("Tutorial Overlay").AddComponent<TutorialOverlay>();
                DontDestroyOnLoad(instance.gameObject);
            }
        }

        private void OnGUI()
        {
            // Styles are built lazily inside OnGUI, because GUI.skin may only be used during a GUI
            // call.
            if (!GameTutorial.IsActive || ProgramHost.BlocksWorldUI) return;
            if (title == null)
            {
                bg = new Texture2D(1, 1);
                bg.SetPixel(0, 0, new Color(0.03f, 0.05f, 0.07f, 0.8f));
                bg.Apply();
                title = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13, fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(1f, 0.85f, 0.4f) }
                };
                body = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12, wordWrap = true,
                    normal = { textColor = new Color(0.9f, 0.92f, 0.95f) }
                };
                dim = new GUIStyle(body) { normal = { textColor = new Color(0.55f, 0.6f, 0.65f) } };
            }
            float w = 360f;
            // The height is a 32 px header, 20 px for each checklist row, 8 px of spacing and 70
            // px for the instruction: 32+4*20+8+70 = 190 px.
            float h = 32f + GameTutorial.StepTitles.Length * 20f + 8f + 70f;
            Rect card = new Rect(Screen.width - w - 12f, 96f, w, h);
            GUI.DrawTexture(card, bg);
            float y = card.y + 6f;
            GUI.Label(new Rect(card.x + 10f, y, w - 20f, 20f),
                GameTutorial.CardEmphasised ? "TUTORIAL · the agent was turned back at the door" : "TUTORIAL · first game", title);
            y += 24f;
            // A value of -1 (NotStarted) or 4 (Complete) marks every row done or none; the card is
            // hidden in both cases.
            int current = (int)GameTutorial.Current - 1; // ReadManifest..Learn map onto the checklist
            for (int i = 0; i < GameTutorial.StepTitles.Length; i++)
            {
                string state = i < current ? "✔" : (i == current ? "▶" : "○");
                GUI.Label(new Rect(card.x + 10f, y, w - 20f, 20f), state + "  " + (i + 1) + ". " + GameTutorial.StepTitles[i],
                    i == current ? body : dim);
                y += 20f;
            }
            y += 6f;
            GUI.Label(new Rect(card.x + 10f, y, w - 20f, 66f), Shorten(GameTutorial.Instruction), body);
        }

        private static string Shorten(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The prefix is dropped only when the first ": " falls within the first 30 characters,
            // so a colon later in the text is left alone.
            int colon = s.IndexOf(": ", System.StringComparison.Ordinal);
            if (colon > 0 && colon < 30) s = s.Substring(colon + 2); // drop the "TUTORIAL step n of 4:" prefix
            // Longer text is cut to 217 characters plus an ellipsis, so the 66 px label stays at
            // about 220.
            return s.Length <= 220 ? s : s.Substring(0, 217) + "…";
        }
    }
}
