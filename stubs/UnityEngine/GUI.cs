// Stand-in for Unity's immediate-mode GUI (UnityEngine.dll): what GUI.Box draws in a frame is kept
// in GUI.drawn, the screen here. Sizes are worked out from the text, about as Unity's do.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment = TextAnchor.MiddleCenter;
        public int fontSize = 12;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.6f + padding.left + padding.right,
                               lines.Length * fontSize * 1.3f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static readonly List<string> drawn = new List<string>();   // emptied by the one running the frames

        public static void Box(Rect position, string text, GUIStyle style)
        {
            drawn.Add("box at (" + position.x + ", " + position.y + "), " + (int)position.width + " x " + (int)position.height + ":\n" + text);
        }
    }
}
