// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, styles), written for the
// plug-in's panel. Nothing is drawn: each text is recorded for the host, and a button or toggle
// whose text the host clicked reports the click in the next OnGUI pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static readonly List<string> drawn = new List<string>();
        internal static readonly List<string> clicks = new List<string>();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        internal static void BeginPass() => drawn.Clear();
        internal static void EndPass() => clicks.Clear();
        internal static void ResetState()
        {
            drawn.Clear(); clicks.Clear();
            skin = new GUISkin();
            color = backgroundColor = contentColor = Color.white;
            depth = 0; enabled = true; changed = false;
        }

        internal static void Text(string text) { if (!string.IsNullOrEmpty(text)) drawn.Add(text); }
        internal static bool Clicked(string text)
        {
            Text(text);
            // A click counts only for the first button or toggle in the pass whose text matches
            // exactly, and only while GUI.enabled is true. EndPass then drops any click left
            // unused, so none carries into a later pass. Unity instead finds the clicked control
            // by the mouse position inside its rectangle.
            bool hit = text != null && enabled && clicks.Remove(text);
            if (hit) changed = true;
            return hit;
        }

        public static void Label(Rect position, string text) => Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Text(text);
        public static void Label(Rect position, GUIContent content) => Text(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Text(content?.text);
        public static void Box(Rect position, string text) => Text(text);
        public static void Box(Rect position, string text, GUIStyle style) => Text(text);
        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);
        public static bool Toggle(Rect position, bool value, string text) => Clicked(text) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Clicked(text) ? !value : value;
        /// <summary>
        /// The text always comes back unchanged, so no typing ever reaches the caller, and
        /// GUI.changed is never set here, unlike Unity's editable field.
        /// </summary>
        public static string TextField(Rect position, string text) { Text(text); return text; }
        /// <summary>
        /// The value always comes back untouched, since nothing here can drag the slider as a user
        /// can in Unity.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Text(text);
            // The window function runs at once inside this call, while Unity runs it later in the
            // same GUI pass. The rectangle is returned as given because DragWindow does nothing.
            func?.Invoke(id);
            return clientRect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        static readonly Rect none = new Rect(0, 0, 0, 0);

        /// <summary>
        /// Every layout option is an empty object and its size argument is ignored.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float width) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption();
        public static GUILayoutOption MaxHeight(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, string text) => GUI.Text(text);
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => GUI.Text(text);
        public static void EndArea() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(text);
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(text);
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Text(content?.text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Text(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Text(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(none, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(none, text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(none, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(none, value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(none, text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            GUI.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Window(id, screenRect, func, text);
    }
}
