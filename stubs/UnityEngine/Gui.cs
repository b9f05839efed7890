// Stand-in for the Unity engine: the immediate-mode GUI. Its controls answer the queued input events as Unity's do,
// and what the Repaint pass drew is kept for the host to list.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used, ContextClick }
    public enum KeyCode { None, Backspace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { MiddleLeft }
    public enum CursorMode { Auto }

    /// <summary>
    /// Mouse positions are GUI pixels from the top-left of the screen.
    /// </summary>
    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() => type = EventType.Used;
    }

    /// <summary>
    /// One control that the last Repaint pass drew: its kind, its rect and its text or value.
    /// </summary>
    public readonly record struct GUIDrawing(string kind, Rect rect, string text)
    {
        public override string ToString() => kind + " " + rect + (string.IsNullOrEmpty(text) ? string.Empty : " " + text);
    }

    public static class GUI
    {
        static readonly List<GUIDrawing> drawn = new List<GUIDrawing>();
        static Rect? hotControl, keyboardControl;

        public static bool changed { get; set; }
        public static GUISkin skin { get; } = new GUISkin();
        public static IReadOnlyList<GUIDrawing> drawnControls => drawn;

        /// <summary>
        /// A mouse-down takes the keyboard from the text field that had it; a text field under it takes it back.
        /// </summary>
        internal static void Begin(Event inputEvent)
        {
            Event.current = inputEvent;
            if (inputEvent.type == EventType.Repaint) drawn.Clear();
            if (inputEvent.type == EventType.MouseDown) keyboardControl = null;
        }

        internal static void Reset()
        {
            drawn.Clear();
            hotControl = keyboardControl = null;
            Cursor.current = null;
        }

        /// <summary>
        /// The style argument is ignored here, as it is in Label, DrawTexture and both Button
        /// overloads; Unity uses the style to draw and lay out the control.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw("Box", position, content.text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw("Label", position, text);
        public static void DrawTexture(Rect position, Texture2D image) => Draw("Texture", position, null);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Draw("Button", position, content.text);
            return Clicked(position);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            if (Clicked(position)) value = !value;
            Draw("Toggle", position, (value ? "[x] " : "[ ] ") + text);
            return value;
        }

        /// <summary>
        /// Typing always appends at the end and Backspace drops the last character; Unity's
        /// TextField edits at a caret, with selection, arrow keys and other editing keys.
        /// </summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            var inputEvent = Event.current;
            text ??= string.Empty;
            if (inputEvent.type == EventType.MouseDown && inputEvent.button == 0 && position.Contains(inputEvent.mousePosition))
            {
                keyboardControl = position;
                inputEvent.Use();
            }
            else if (inputEvent.type == EventType.KeyDown && keyboardControl == position)
            {
                if (inputEvent.keyCode != KeyCode.Backspace) text += inputEvent.character;
                else if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                changed = true;
                inputEvent.Use();
            }
            Draw("TextField", position, text);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var inputEvent = Event.current;
            // The value follows the pointer only while it stays inside the rect; Unity's slider
            // keeps the drag going after the pointer leaves it.
            if ((inputEvent.type == EventType.MouseDown || inputEvent.type == EventType.MouseDrag) && inputEvent.button == 0 && position.Contains(inputEvent.mousePosition))
            {
                value = Mathf.Lerp(leftValue, rightValue, Mathf.InverseLerp(position.xMin, position.xMax, inputEvent.mousePosition.x));
                changed = true;
                inputEvent.Use();
            }
            Draw("Slider", position, value.ToString("0.00", CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>
        /// True on a left mouse-up inside the rect when the mouse-down was inside it too; both events are used.
        /// </summary>
        static bool Clicked(Rect position)
        {
            var inputEvent = Event.current;
            if (inputEvent.button != 0) return false;
            if (inputEvent.type == EventType.MouseDown && position.Contains(inputEvent.mousePosition))
            {
                hotControl = position;
                inputEvent.Use();
            }
            else if (inputEvent.type == EventType.MouseUp && hotControl == position)
            {
                hotControl = null;
                inputEvent.Use();
                if (position.Contains(inputEvent.mousePosition)) return changed = true;
            }
            return false;
        }

        static void Draw(string kind, Rect position, string text)
        {
            if (Event.current.type == EventType.Repaint) drawn.Add(new GUIDrawing(kind, position, text));
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// Copies other's states too, so that changing the copy leaves the original alone.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            padding = other.padding;
            border = other.border;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset border { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle textArea { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent(string.Empty);
        public string text { get; }
        public string tooltip { get; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// The clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class Cursor
    {
        /// <summary>
        /// What SetCursor last set; null is the system cursor.
        /// </summary>
        public static Texture2D current { get; internal set; }

        /// <summary>
        /// Only records the texture; the hotspot and mode are ignored and the on-screen pointer
        /// does not change, unlike Unity.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => current = texture;
    }
}
