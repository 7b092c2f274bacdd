// Stand-in for the engine's (Unity's) immediate-mode GUI. Nothing is drawn: each OnGUI pass records
// its lines (window or area titles, labels, buttons, toggles with their state) for the host, and a
// control the host clicked (Host.Click) answers clicked once in the next pass.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Layout options and styles change nothing here, since nothing is measured, and a control
    /// answers only to host clicks; Unity calls OnGUI several times a frame for layout and events,
    /// while this host makes one pass.
    /// </summary>
    public class GUIStyle { }

    public class GUISkin
    {
        public readonly GUIStyle window = new GUIStyle();
    }

    public class GUILayoutOption
    {
        internal readonly float width;

        internal GUILayoutOption(float width) { this.width = width; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static readonly GUISkin skin = new GUISkin();

        public static void DragWindow()
        {
            // With no pointer in this host, nothing drags: the window keeps its rectangle.
        }
    }

    public static class GUILayout
    {
        internal static List<string> drawn = new List<string>();
        internal static readonly List<string> clicks = new List<string>();
        private static List<string> lines = new List<string>();
        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        private static string title = "";
        private static int depth;
        private static bool inRow, rowStarted;

        internal static void BeginPass()
        {
            lines = new List<string>();
            seen.Clear();
        }

        internal static void EndPass()
        {
            drawn = lines;
            clicks.Clear();
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            BeginArea(screenRect, text, GUI.skin.window);
            func(id);
            EndArea();
            // The rectangle comes back unchanged, unlike Unity, which resizes a layout window to
            // fit what it holds.
            return screenRect;
        }

        public static void BeginArea(Rect screenRect, string text, GUIStyle style)
        {
            title = text;
            depth = 0;
            lines.Add("[" + text + "]");
        }

        public static void EndArea() { title = ""; }

        public static void BeginVertical(params GUILayoutOption[] options) { depth++; }
        public static void EndVertical() { depth--; }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            depth++;
            inRow = true;
            rowStarted = false;
        }

        public static void EndHorizontal()
        {
            depth--;
            inRow = false;
        }

        public static void Label(string text, params GUILayoutOption[] options) { Line(text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Line("(" + text + ")");
            return Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            bool state = value != Clicked(text);
            Line((state ? "[x] " : "[ ] ") + text);
            return state;
        }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }

        private static bool Clicked(string label)
        {
            string key = title + "|" + label;
            int nth;
            seen[key] = nth = seen.TryGetValue(key, out nth) ? nth + 1 : 1;
            return clicks.Remove(key + "|" + nth);
        }

        private static void Line(string text)
        {
            if (inRow && rowStarted)
                lines[lines.Count - 1] += "  " + text;
            else
                lines.Add(new string(' ', 2 * depth) + text);
            rowStarted = inRow;
        }
    }
}
