// Stand-in for Unity's IMGUI. Nothing is drawn: each control writes a line into the frame's text, and a click that
// the start asked for goes to the Nth control whose text, or option's text, is the one asked for.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum EventType { Layout, Repaint }

    public sealed class Event
    {
        /// <summary>Two OnGUI passes a frame: Layout counts the controls, then Repaint draws them and takes the click.</summary>
        public static Event current { get; } = new Event();
        public EventType type { get; internal set; } = EventType.Repaint;
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyle
    {
        public bool wordWrap;
        public FontStyle fontStyle;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; fontStyle = other.fontStyle; }
    }

    public sealed class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle(), box = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    /// <summary>Stand-in member for the start: the frame's text, and the click to deliver.</summary>
    public static class GuiRecorder
    {
        static readonly StringBuilder frame = new StringBuilder();
        static List<string> row;
        static int depth, seen, wantedIndex, laidOut, placed;
        static bool clicked;
        static string wanted;
        public static string Text { get; private set; } = "";
        /// <summary>True when the last frame had no control for the click asked for.</summary>
        public static bool Missed { get; private set; }

        public static void Click(string text, int n = 1) { wanted = text; wantedIndex = n; seen = 0; }
        internal static void BeginFrame() => frame.Clear();
        internal static void EndFrame() { Text = frame.ToString(); Missed = wanted != null; wanted = null; }
        internal static void BeginPass(EventType type) { Event.current.type = type; depth = placed = 0; clicked = false; if (type == EventType.Layout) laidOut = 0; }

        internal static void Write(string text)
        {
            if (Event.current.type == EventType.Layout) { laidOut++; return; }
            // As in Unity, a Repaint may not place more controls than its Layout pass counted, unless a click changed them.
            if (++placed > laidOut && !clicked)
                throw new System.ArgumentException("Getting control " + (placed - 1) + "'s position in a group with only " + laidOut + " controls when doing Repaint");
            if (depth > 0) row.Add(text); else frame.AppendLine(text);
        }
        internal static void BeginRow() { if (depth++ == 0) row = new List<string>(); }
        internal static void EndRow() { if (--depth == 0 && Event.current.type == EventType.Repaint) frame.AppendLine(string.Join("   ", row)); }

        internal static bool Hit(string text)
        {
            if (Event.current.type == EventType.Layout || wanted == null || text != wanted || ++seen < wantedIndex) return false;
            wanted = null;
            return clicked = true;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }
        public static Color backgroundColor { get; set; }

        public static bool Button(Rect position, string text)
        {
            GuiRecorder.Write("[" + text + "]");
            return GuiRecorder.Hit(text);
        }

        /// <summary>
        /// An empty text draws nothing here, whereas Unity still draws the box.
        /// </summary>
        public static void Box(Rect position, string text) { if (text.Length > 0) GuiRecorder.Write(text); }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => GuiRecorder.Write(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Write(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(new Rect(), text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GuiRecorder.Write((value ? "[x] " : "[ ] ") + text);
            return GuiRecorder.Hit(text) ? !value : value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            GuiRecorder.Write("{ " + string.Join(" | ", texts.Select((t, i) => i == selected ? "*" + t + "*" : t)) + " }");
            for (int i = 0; i < texts.Length; i++) if (GuiRecorder.Hit(texts[i])) return i;
            return selected;
        }

        /// <summary>
        /// xCount is ignored and the options are written as one toolbar row, whereas Unity lays
        /// them out in xCount columns.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => Toolbar(selected, texts);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiRecorder.BeginRow();
        public static void EndHorizontal() => GuiRecorder.EndRow();
        /// <summary>
        /// Grouping and styling are dropped here, whereas Unity lays the enclosed controls out as a
        /// vertical group.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// The position is returned unchanged here, whereas Unity returns the scroll position after
        /// user input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options) => position;
        public static void EndScrollView() { }

        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GuiRecorder.Write("=== " + text + " ===");
            // The window function runs at once inside the current pass, whereas Unity runs it in
            // the window's own events.
            func(id);
            return rect;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect is always at the origin here, whereas Unity returns the rect that layout
        /// assigns.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}
