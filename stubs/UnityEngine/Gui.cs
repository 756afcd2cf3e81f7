// Stand-in for Unity's immediate-mode GUI (the engine can't be had here). It renders nothing:
// each call made during a Repaint pass is recorded (kind, text) for EngineLoop.LastScreen, and
// during the input pass a button whose label matches the scripted click returns true, the first
// text field returns the scripted text and the Nth slider returns its scripted value.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public bool control, command, shift;
        public static Event current { get; internal set; }
        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public float fixedHeight, fixedWidth;
        public Vector2 contentOffset;

        public GUIStyle() { }
        public static GUIStyle none { get { return new GUIStyle(); } }
        /// <summary>
        /// The padding, margin, border and overflow objects are shared with other rather than
        /// copied, so changing one on the copy also changes the source. A copy made in Unity has
        /// its own.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth;
            padding = other.padding; margin = other.margin; border = other.border; overflow = other.overflow; contentOffset = other.contentOffset;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }
        private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get { return new GUIContent(string.Empty); } }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        /// <summary>
        /// This is an in-memory string, not the system clipboard that Unity reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    /// <summary>One thing GUI drew during the last Repaint pass.</summary>
    public sealed class GuiDraw
    {
        public string Kind;
        public string Text;
        public override string ToString() { return Kind + ": " + Text; }
    }

    public static class GUI
    {
        private static string _nextControlName;
        private static string _focusedControl;
        private static int _sliderIndex;
        private static readonly Dictionary<string, int> ButtonCounts = new Dictionary<string, int>();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        private static bool Repaint { get { return Event.current != null && Event.current.type == EventType.Repaint; } }
        private static bool InputPass { get { return Event.current != null && Event.current.type == EventType.MouseUp; } }

        internal static void BeginPass()
        {
            _sliderIndex = 0;
            ButtonCounts.Clear();
            enabled = true;
            color = Color.white;
        }

        private static void Record(string kind, string text)
        {
            if (Repaint && (kind != "box" || !string.IsNullOrEmpty(text))) EngineLoop.Drawn.Add(new GuiDraw { Kind = kind, Text = text ?? string.Empty });
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("box", content?.text); }
        public static void Box(Rect position, string text, GUIStyle style) { Record("box", text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text); }
        public static void Label(Rect position, string text) { Record("label", text); }
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// A button counts as clicked when its normalized label matches the scripted click, not by
        /// where the mouse is as in Unity, and the rect is ignored.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(enabled ? "button" : "button (disabled)", text);
            if (!InputPass || EngineLoop.PendingClick == null || !enabled) return false;
            string label = EngineLoop.Normalize(text);
            if (label != EngineLoop.PendingClick) return false;
            ButtonCounts.TryGetValue(label, out int seen);
            ButtonCounts[label] = ++seen;
            if (seen != EngineLoop.PendingClickIndex) return false;
            EngineLoop.PendingClick = null;
            return true;
        }

        /// <summary>
        /// The first enabled text field reached in the input pass takes the scripted text,
        /// whichever control has focus. In Unity, only the focused field receives typing.
        /// </summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            string name = _nextControlName;
            _nextControlName = null;
            if (InputPass && EngineLoop.PendingText != null && enabled)
            {
                text = EngineLoop.PendingText;
                EngineLoop.PendingText = null;
                _focusedControl = name;
            }
            Record("field", text);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            _sliderIndex++;
            if (InputPass && enabled && EngineLoop.PendingSliders.TryGetValue(_sliderIndex, out float v))
            {
                EngineLoop.PendingSliders.Remove(_sliderIndex);
                value = Mathf.Clamp(v, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            }
            Record("slider " + _sliderIndex, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>
        /// Scrolling never moves: the position comes back unchanged and nothing is clipped, unlike
        /// in Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) { _nextControlName = name; }
        /// <summary>
        /// keyboardControl becomes 1 for any named focus and 0 for none, not the control id that
        /// Unity would use.
        /// </summary>
        public static void FocusControl(string name) { _focusedControl = name; GUIUtility.keyboardControl = name == null ? 0 : 1; }
        public static string GetNameOfFocusedControl() { return _focusedControl ?? string.Empty; }
    }
}
