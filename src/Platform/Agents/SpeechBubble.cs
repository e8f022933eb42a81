using Platform.World;
using UnityEngine;

namespace Platform.Agents
{
    /// <summary>
    /// Gives an agent (or anything else) a voice. Say(text) shows the words as an IMGUI box above the
    /// entity's head for a length scaled to the sentence; the text is also recorded to WorldEvents.
    /// </summary>
    public class SpeechBubble : MonoBehaviour
    {
        [SerializeField] private float heightAboveHead = 2.2f;
        [SerializeField] private float maxVisibleDistance = 30f;

        private string text;
        private float hideAt;
        private GUIStyle style;

        /// <summary>Shows the words for 1.5 s plus 0.06 s per character, kept between 2.5 and 10 seconds.</summary>
        public void Say(string line)
        {
            text = line;
            // For example, a 50-character line shows for 1.5 + 3 = 4.5 s; lines up to 16
            // characters get the 2.5 s minimum.
            hideAt = Time.time + Mathf.Clamp(1.5f + line.Length * 0.06f, 2.5f, 10f);

            var entity = GetComponent<WorldEntity>();
            WorldEvents.Record(entity != null ? entity.DisplayName : name, "said: \"" + line + "\"", transform.position);
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(text) || Time.time > hideAt) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            Vector3 world = transform.position + Vector3.up * heightAboveHead;
            Vector3 screen = cam.WorldToScreenPoint(world);
            // A negative z means the point is behind the camera; z is also used as the distance
            // cap.
            if (screen.z <= 0 || screen.z > maxVisibleDistance) return;

            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 16,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            var content = new GUIContent(text);
            // Wraps at 320 pixels; the 16 extra pixels give room for the box padding.
            float width = Mathf.Min(320f, style.CalcSize(content).x + 16f);
            float height = style.CalcHeight(content, width);
            // GUI coordinates grow downwards, so the screen y is flipped and the box sits with its
            // bottom on the head point.
            var rect = new Rect(screen.x - width * 0.5f, Screen.height - screen.y - height, width, height);
            GUI.Box(rect, content, style);
        }
    }
}
