// Stand-in for the Unity engine's immediate-mode GUI (not on these machines). No pixels are
// drawn: the texts drawn in a frame are kept in order as the screen, and taps and typing come
// from the caller of the frame loop.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public class Texture { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public static class GUI
    {
        static readonly List<string> taps = new List<string>();
        static string typed;

        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Scale(Vector3.one);
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        /// <summary>Stand-in: the texts drawn in the last frame, in order.</summary>
        public static List<string> Drawn { get; } = new List<string>();

        /// <summary>Stand-in: a tap on the button with this caption (or its first line) in the next frame.</summary>
        public static void Tap(string caption) => taps.Add(caption);

        /// <summary>Stand-in: text typed into the text field in the next frame, in place of what it held.</summary>
        public static void Type(string text) => typed = text;

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text ?? "");

        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>True when a pending tap names this button and the GUI is enabled; the tap is used up.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(text);
            int i = taps.FindIndex(t => t == text || t == text.Split('\n')[0]);
            if (!enabled || i < 0) return false;
            taps.RemoveAt(i);
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            if (typed != null) { text = typed; typed = null; }
            if (text.Length > maxLength) text = text.Substring(0, maxLength);
            Drawn.Add(text);
            return text;
        }

        internal static void BeginFrame() => Drawn.Clear();

        /// <summary>A tap or typing that nothing took this frame is dropped.</summary>
        internal static void EndFrame()
        {
            taps.Clear();
            typed = null;
        }
    }
}
