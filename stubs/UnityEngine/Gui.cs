// Stand-in for Unity's immediate-mode GUI in UnityEngine (the engine, not rebuilt here): GUI, GUIStyle, GUISkin,
// Event. Nothing is drawn: each label with text is recorded in GUI.Drawn, and one with no text over a
// background texture in GUI.Pictures, which the host clears with GUI.BeginFrame() and reads to print the screen or
// click a label by its rect.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType type { get; } = EventType.Repaint;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal.background = other.normal.background;
            normal.textColor = other.normal.textColor;
            border = other.border; padding = other.padding; margin = other.margin;
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; richText = other.richText;
        }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        /// <summary>The text drawn this frame, in drawing order (labels with text).</summary>
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect rect, string text)>();

        /// <summary>The pictures drawn this frame (no text, a background texture) and the GUI colour of each.</summary>
        public static readonly List<(Rect rect, Texture2D texture, Color color)> Pictures = new List<(Rect rect, Texture2D texture, Color color)>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Host side: clears what the last frame drew, before the mod's OnGUI runs.</summary>
        public static void BeginFrame() { Drawn.Clear(); Pictures.Clear(); }

        private static void Record(Rect r, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) Drawn.Add((r, text));
            else if (style?.normal.background != null) Pictures.Add((r, style.normal.background, color));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, style);
    }
}
