using UnityEngine;

namespace StickHead
{
    /// <summary>
    /// "XX 给你输送了 N 点血" — big bold text above the middle of the screen, drawn as a ring of
    /// green copies. No background box: the lettering is the whole widget. It fades in, holds for
    /// three seconds, fades out, and is replaced wholesale whenever the next message arrives.
    /// </summary>
    internal static class DonateMsg
    {
        /// <summary>
        /// One message lives 0.5 + 3 + 0.9 = 4.4 seconds in all.
        /// </summary>
        private const float IN = 0.5f, HOLD = 3f, OUT = 0.9f;

        private static string _text = "";
        private static float _until;
        private static GUIStyle _st;

        public static void Show(string name, int amount)
        {
            // A zero or negative amount is dropped and leaves any message already showing
            // untouched.
            if (amount <= 0) return;
            string n = string.IsNullOrEmpty(name) ? "?" : name;
            _text = Lang.R(n + " 给你输送了 " + amount + " 点血", n + " transferred " + amount + " HP to you");
            // Only the end time is stored; Draw derives the phase from the time left, so a new
            // message restarts the full cycle.
            _until = Time.time + IN + HOLD + OUT;
        }

        public static void Draw()
        {
            if (string.IsNullOrEmpty(_text)) return;
            float left = _until - Time.time;
            if (left <= 0f) { _text = ""; return; }

            // Fade-in runs while left is between 4.4 and 3.9: at 4.15, (0.9 + 3 + 0.5 - 4.15) /
            // 0.5 = 0.5. Fade-out: left 0.45 gives 0.45 / 0.9 = 0.5.
            float a = left > HOLD + OUT ? (OUT + HOLD + IN - left) / IN
                    : left > OUT ? 1f : left / OUT;
            a = Mathf.Clamp01(a);

            // GUI.skin is only usable during OnGUI, so the style is built on the first draw.
            if (_st == null)
            {
                _st = new GUIStyle(GUI.skin.label);
                _st.alignment = TextAnchor.MiddleCenter;
                _st.fontStyle = FontStyle.Bold;
                _st.richText = false;
                _st.wordWrap = false;
            }
            // Scales with the window so it stays the same relative size at any resolution.
            int px = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 30f), 15, 84);
            // At 1080 pixels high this is 36; very small or very tall windows clamp to 15 or 84.
            _st.fontSize = px;
            Vector2 size = _st.CalcSize(new GUIContent(_text));
            float x = (Screen.width - size.x) * 0.5f;
            // Centred horizontally, raised above the middle of the screen.
            float y = (Screen.height - size.y) * 0.5f - Screen.height * 0.12f;

            // Eight copies in a ring, in bright green so the number reads "healing", not "damage taken".
            Color fill = _st.normal.textColor;
            _st.normal.textColor = new Color(0.62f, 1f, 0.70f, a);
            // The ring radius scales with the text size.
            float r = Mathf.Max(1f, px / 18f);
            for (int k = 0; k < 8; k++)
            {
                float an = k * Mathf.PI * 0.25f;
                GUI.Label(new Rect(x + Mathf.Cos(an) * r, y + Mathf.Sin(an) * r, size.x, size.y), _text, _st);
            }
            // Restores the colour so the alpha written above does not linger in the style.
            _st.normal.textColor = fill;
        }
    }
}
