// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUISkin, GUIStyle, Event). Nothing is drawn:
// each frame's controls are recorded in order (a label as its text, a button as [text], a toggle as
// [x] text or [ ] text, a slider as its value), and a click that the host queues makes the N-th button
// or toggle with that text return true in that frame only, never while GUI.enabled is false.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; private set; }
        public EventType type { get; private set; }
        /// <summary>GUI coordinates: pixels, origin top-left.</summary>
        public Vector2 mousePosition { get; private set; }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag; } }
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// Only MouseDown (left button pressed this frame) or Repaint is produced here; Unity also
        /// sends a Layout event before the others, so code that acts only on Layout never runs in
        /// this stub.
        /// </summary>
        internal static void Begin()
        { var mouse = Input.mousePosition; current = new Event { type = Input.GetMouseButtonDown(0) ? EventType.MouseDown : EventType.Repaint, mousePosition = new Vector2(mouse.x, Screen.height - mouse.y) }; }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left, right, top, bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() { return (GUIStyleState)MemberwiseClone(); }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// border and padding are taken over as the same RectOffset objects, so changing their
        /// fields on the copy changes the original too, whereas a Unity copy has its own offsets.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; fixedHeight = other.fixedHeight; border = other.border; padding = other.padding;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy(); onNormal = other.onNormal.Copy();
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; private set; } = new GUIStyle();
        public GUIStyle button { get; private set; } = new GUIStyle();
        public GUIStyle toggle { get; private set; } = new GUIStyle();
        public GUIStyle box { get; private set; } = new GUIStyle();
        protected override void CopyOwnedData() { label = new GUIStyle(label); button = new GUIStyle(button); toggle = new GUIStyle(toggle); box = new GUIStyle(box); }
    }

    public static class GUI
    {
        static GUISkin skin0;
        static List<string> drawing = new List<string>();
        static string clickText; static int clickIndex, clickSeen;
        public static GUISkin skin { get { return skin0 ?? (skin0 = new GUISkin { name = "Default" }); } set { skin0 = value; } }
        public static bool enabled { get; set; } = true;
        /// <summary>The controls recorded in the last frame, in order.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = new string[0];
        /// <summary>The rect of the last BeginArea of the last frame, if any.</summary>
        public static Rect? DrawnArea { get; private set; }
        /// <summary>What became of the last queued click: "clicked", "disabled" or "missing".</summary>
        public static string ClickResult { get; private set; }
        /// <summary>Makes the index-th (from 1) button or toggle with this text answer a click in the next frame.</summary>
        public static void QueueClick(string text, int index) { clickText = text; clickIndex = index; clickSeen = 0; ClickResult = "missing"; }
        internal static void BeginFrame() { drawing = new List<string>(); DrawnArea = null; enabled = true; Event.Begin(); }
        internal static void EndFrame() { Drawn = drawing; clickText = null; }
        internal static void Reset() { skin0 = null; Drawn = new string[0]; DrawnArea = null; clickText = null; ClickResult = null; }
        internal static void Area(Rect rect) { DrawnArea = rect; }
        internal static void Record(string text) { drawing.Add(text); }
        internal static bool Clicked(string text)
        {
            if (clickText == null || text != clickText || ++clickSeen != clickIndex) return false;
            ClickResult = enabled ? "clicked" : "disabled";
            return enabled;
        }
    }

    public class GUILayoutOption { internal GUILayoutOption(float width) { this.width = width; } internal readonly float width; }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }
        public static void BeginArea(Rect screenRect, GUIStyle style) { GUI.Area(screenRect); }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The position comes back unchanged, so nothing ever scrolls; Unity returns the position
        /// the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record("[" + text + "]"); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(text, options); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        { GUI.Record((value ? "[x] " : "[ ] ") + text); return GUI.Clicked(text) ? !value : value; }
        /// <summary>
        /// The value is recorded and returned unchanged, so the slider never moves; Unity returns
        /// the value the user drags it to.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        { GUI.Record(value.ToString(CultureInfo.InvariantCulture)); return value; }
    }
}
