// Stand-in for UnityEngine's immediate-mode GUI: GUI/GUILayout record what OnGUI draws for the host and take the host's queued clicks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = { textColor = new Color(0.8f, 0.8f, 0.8f) } };
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static List<string> records;
        static List<string> clicks = new List<string>();
        static GUISkin defaultSkin = new GUISkin();
        public static Color color = Color.white;
        public static GUISkin skin { get => defaultSkin; set => defaultSkin = value ?? new GUISkin(); }

        internal static void BeginPass() { records = new List<string>(); clicks = new List<string>(Engine.pendingClicks); Engine.pendingClicks.Clear(); color = Color.white; }
        internal static void EndPass()
        {
            Engine.GuiRecords.Clear(); Engine.GuiRecords.AddRange(records);
            Engine.UnusedClicks.Clear(); Engine.UnusedClicks.AddRange(clicks);
            records = null; clicks.Clear();
        }
        internal static void Reset() { records = null; clicks.Clear(); defaultSkin = new GUISkin(); color = Color.white; }
        internal static void Record(string line)
        {
            if (records == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            records.Add(line);
        }
        // A queued click for exactly this text is taken by the first control that shows it.
        internal static bool TakeClick(string text) => clicks.Remove(text ?? "");

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { Record("Window: " + text); func?.Invoke(id); return clientRect; }
        /// <summary>
        /// Both overloads do nothing, so a window never moves; in Unity they let the user drag the
        /// window.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void Label(Rect position, string text) => Record("Label: " + text);
        /// <summary>
        /// The style is ignored and only the text is recorded, unlike Unity, which draws with that
        /// style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label: " + text);
        public static void Box(Rect position, string text) => Record("Box: " + text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box: " + text);
        public static bool Button(Rect position, string text) { Record("Button: " + text); return TakeClick(text); }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { if (image != null) Record("Texture: " + image.name); }
    }

    public static class GUILayout
    {
        public static void Label(string text) => GUI.Record("Label: " + text);
        public static void Label(string text, GUIStyle style) => GUI.Record("Label: " + text);
        public static bool Button(string text) { GUI.Record("Button: " + text); return GUI.TakeClick(text); }
        public static bool Toggle(bool value, string text)
        {
            GUI.Record("Toggle: " + (value ? "[x] " : "[ ] ") + text);
            return GUI.TakeClick(text) ? !value : value;
        }
        /// <summary>
        /// Layout calls here place nothing and record nothing, unlike Unity's automatic layout, so
        /// only the order of recorded controls shows what was drawn.
        /// </summary>
        public static void Space(float pixels) { }
        /// <summary>
        /// The position always comes back as given, since no user scrolling happens; in Unity it
        /// changes when the view is scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginVertical() { }
        public static void EndVertical() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
    }
}
