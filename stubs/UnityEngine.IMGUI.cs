// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout): a plain stand-in with no renderer. It
// draws nothing; it keeps the text of the window title and of every label, button and toggle of the
// latest OnGUI pass (GUI.Shown), and lets the host click a button or toggle by its text (GUI.Click).
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = new Color(1f, 1f, 1f);
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f);
        public static bool enabled { get; set; } = true;

        /// <summary>The texts the latest OnGUI pass showed, in order.</summary>
        public static readonly List<string> Shown = new List<string>();
        private static string _pendingClick;
        private static string _click;

        /// <summary>The host clicks the button or toggle with this text during the next OnGUI pass.</summary>
        public static void Click(string text) => _pendingClick = text.Trim();

        internal static void BeginPass()
        {
            Shown.Clear();
            _click = _pendingClick;
            _pendingClick = null;
        }

        internal static void EndPass() => _click = null;

        /// <summary>Shows a control's text and tells whether the host clicked it; a disabled control ignores the click.</summary>
        internal static bool Show(string text, bool clickable = false)
        {
            Shown.Add(text);
            if (!clickable || _click != text.Trim()) return false;
            _click = null;
            return enabled;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Show(text);
            func(id);
            return clientRect;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Show(text, true) ? !value : value;
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Show(text, true);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
