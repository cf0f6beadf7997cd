// Stand-in for the Unity engine's runtime services (UnityEngine): the frame clock, key input,
// the screen, cameras, rigidbodies, collider boxes with ray casts, and GUI labels that are
// recorded instead of drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        /// <summary>Keys that went down in this frame.</summary>
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first live, enabled camera whose object is tagged as the main one.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras) if (c.gameObject.name == "Main Camera") return c;
                return null;
            }
        }

        public static Camera[] allCameras => Array.FindAll(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.isActiveAndEnabled);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>No physics step runs here, so the body's position is its transform's.</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>An axis-aligned box around the object's position plus center.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Nearest hit of the ray on an enabled collider of an active object within maxDistance;
        /// triggers count only when asked for, and a box that holds the origin is not hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            bool any = false;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (c.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                Bounds b = c.bounds;
                if (Inside(origin, b) || !Enter(origin, d, b, out float t) || t > maxDistance) continue;
                if (any && t >= hitInfo.distance) continue;
                any = true;
                hitInfo = new RaycastHit { collider = c, point = origin + d * t, distance = t };
            }
            return any;
        }

        private static bool Inside(Vector3 p, Bounds b)
        {
            Vector3 lo = b.min, hi = b.max;
            return p.x > lo.x && p.x < hi.x && p.y > lo.y && p.y < hi.y && p.z > lo.z && p.z < hi.z;
        }

        /// <summary>Slab test: the distance at which the ray enters the box.</summary>
        private static bool Enter(Vector3 o, Vector3 d, Bounds b, out float t)
        {
            float near = 0f, far = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z };
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < lo[i] || os[i] > hi[i]) { t = 0f; return false; }
                    continue;
                }
                float a = (lo[i] - os[i]) / ds[i], z = (hi[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(a, z));
                far = Math.Min(far, Math.Max(a, z));
            }
            t = near;
            return near <= far;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText = true, wordWrap;
        public int fontSize = 13;
        public GUIStyleState normal = new GUIStyleState { textColor = Color.white };

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle; alignment = other.alignment; richText = other.richText;
            wordWrap = other.wordWrap; fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>No fonts here: each character is taken as 0.6 of the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize * 0.6f, fontSize * 1.4f);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public struct Drawn
        {
            public Rect rect;
            public string text;
            public Color color;
            public int fontSize;
        }

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>What was drawn since the driver last cleared it (each OnGUI pass).</summary>
        public static readonly List<Drawn> Labels = new List<Drawn>();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Labels.Add(new Drawn { rect = position, text = text, color = style.normal.textColor, fontSize = style.fontSize });
    }
}
