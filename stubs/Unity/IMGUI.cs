// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle): every control records the
// text it draws for the current frame, and returns what the host queued for it (a click, typed
// text, a toggle, a slider value). Buttons are found by their text; toggles, sliders and text
// fields by their text or by the last label drawn before them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// This copy constructor takes over only fontSize and alignment, while Unity's GUIStyle
        /// copy constructor copies every setting of the other style, including colours, padding and
        /// word wrap.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<(string Kind, string Key, object Value)> Queued = new List<(string, string, object)>();
        private static List<string> _drawing = new List<string>();
        private static string _lastLabel = string.Empty;

        /// <summary>The texts drawn in the last complete frame, in drawing order.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();

        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Host side: actions for the controls of the next frame; unmatched ones are dropped after it.</summary>
        public static void Click(string text) => Queued.Add(("button", text, null));
        public static void Type(string key, string text) => Queued.Add(("text", key, text));
        public static void SetToggle(string key, bool value) => Queued.Add(("toggle", key, value));
        public static void Slide(string key, float value) => Queued.Add(("slider", key, value));
        public static bool Shows(string part) => Drawn.Any(text => text.Contains(part));

        public static Rect Window(int id, Rect rect, WindowFunction func, string title, GUIStyle style = null)
        {
            Record(title);
            func(id);
            return rect;
        }

        public static bool Button(Rect rect, string text) => ButtonControl(text);
        public static void Label(Rect rect, string text, GUIStyle style = null) => Label(text);
        public static void Box(Rect rect, string text, GUIStyle style = null) => Label(text);
        public static void DrawTexture(Rect rect, Texture texture) => Record("[" + texture?.name + "]");
        /// <summary>
        /// DragWindow, SetNextControlName and FocusControl have empty bodies here, so no window
        /// moves and no control is named or gains keyboard focus, unlike in Unity.
        /// </summary>
        public static void DragWindow(Rect rect) { }
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }

        internal static void Label(string text) { Record(text); _lastLabel = text ?? string.Empty; }

        internal static bool ButtonControl(string text)
        {
            Record("[" + text + "]");
            return Take("button", text, key => key == text, out _);
        }

        internal static T Control<T>(string kind, string text, T value)
        {
            Record($"<{kind}:{text}:{value}>");
            string context = _lastLabel;
            return Take(kind, text, key => key == text || context.Contains(key), out object queued) ? (T)queued : value;
        }

        private static bool Take(string kind, string text, System.Func<string, bool> matches, out object value)
        {
            value = null;
            int index = enabled ? Queued.FindIndex(q => q.Kind == kind && matches(q.Key)) : -1;
            if (index < 0) return false;
            value = Queued[index].Value;
            Queued.RemoveAt(index);
            return true;
        }

        private static void Record(string text) => _drawing.Add(text ?? string.Empty);

        internal static void BeginFrame() { _drawing = new List<string>(); _lastLabel = string.Empty; }
        internal static void EndFrame() { Drawn = _drawing; Queued.Clear(); enabled = true; }
        internal static void Reset() { Queued.Clear(); Drawn = new List<string>(); _drawing = new List<string>(); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(text);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.DrawTexture(default, image);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.ButtonControl(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonControl(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Control("toggle", text, value);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string typed = GUI.Control("text", string.Empty, text);
            return typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Mathf.Clamp(GUI.Control("slider", string.Empty, value), leftValue, rightValue);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// Layout groups and areas do nothing in this stub, so an unmatched Begin or End call
        /// passes unnoticed, while Unity reports such mismatches as GUI layout errors.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect rect) { }
        public static void BeginArea(Rect rect, GUIStyle style) { }
        public static void EndArea() { }
        /// <summary>
        /// Returns the given position unchanged, whereas Unity's scroll view returns the position
        /// as moved by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options) => position;
        public static void EndScrollView() { }
    }
}
