// Stand-in for Unity's immediate mode GUI: styles, the layout of a window,
// and the passes that OnGUI runs in, with the input queued by Player.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum EventType { MouseDown, MouseDrag, Repaint, Layout }

    public class Event
    {
        public static readonly Event current = new Event();
        public EventType type;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        // A copy gets states of its own.
        public GUIStyle(GUIStyle other)
        {
            foreach (var f in typeof(GUIStyle).GetFields())
            {
                object v = f.GetValue(other);
                f.SetValue(this, v is GUIStyleState s ? new GUIStyleState { background = s.background, textColor = s.textColor } : v);
            }
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle { padding = new RectOffset(6, 6, 20, 6) }, label = new GUIStyle(),
            button = new GUIStyle(), verticalSlider = new GUIStyle { fixedWidth = 12 }, verticalSliderThumb = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();

        internal class Input { public char kind; public string text; public int n; public float value; public Vector2 from, by; }
        internal static readonly List<Input> queue = new List<Input>();
        internal static readonly List<string> drawn = new List<string>();
        internal static Input input; // the input of the pass being run
        internal static int seen; // controls that fit that input, seen in this pass
        internal static Rect window; // the window being drawn

        // A Layout pass, one pass for each queued input, then a Repaint pass.
        internal static IEnumerable<EventType> Passes()
        {
            var inputs = queue.ToArray();
            queue.Clear();
            yield return Event.current.type = EventType.Layout;
            foreach (var i in inputs)
            {
                input = i;
                yield return Event.current.type = i.kind == 'd' ? EventType.MouseDrag : EventType.MouseDown;
            }
            input = null;
            drawn.Clear();
            yield return Event.current.type = EventType.Repaint;
        }

        internal static bool Hit(char kind, string text) =>
            input != null && input.kind == kind && input.text == text && seen++ == input.n;

        internal static void Draw(string text)
        {
            if (Event.current.type == EventType.Repaint) drawn.Add(text);
        }

        // Moves the window when a drag starts in the given area (window coordinates).
        public static void DragWindow(Rect area)
        {
            if (input == null || input.kind != 'd' || !window.Contains(input.from)
                || !area.Contains(new Vector2(input.from.x - window.x, input.from.y - window.y))) return;
            window.x += input.by.x;
            window.y += input.by.y;
        }
    }

    public sealed class GUILayoutOption
    {
        internal float width = -1, height = -1;
    }

    public static class GUILayout
    {
        private class Group { public bool horizontal; public float width, height; public GUILayoutOption[] options; }
        private static readonly Stack<Group> groups = new Stack<Group>();

        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { height = height };

        private static float Pick(GUILayoutOption[] options, bool width, float size)
        {
            foreach (var o in options)
            {
                float v = width ? o.width : o.height;
                if (v >= 0) return v;
            }
            return size;
        }

        // Places a control or a closed group in the enclosing group.
        private static void Place(GUILayoutOption[] options, float width, float height)
        {
            width = Pick(options, true, width);
            height = Pick(options, false, height);
            var g = groups.Peek();
            if (g.horizontal) { g.width += width; g.height = Math.Max(g.height, height); }
            else { g.height += height; g.width = Math.Max(g.width, width); }
        }

        /// <summary>
        /// A control is sized as 8 units per character by 20 high unless its style fixes a size.
        /// Unity measures the text with the style's font and padding.
        /// </summary>
        private static void Control(GUIStyle s, GUILayoutOption[] options, string text) =>
            Place(options, s.fixedWidth > 0 ? s.fixedWidth : 8 * text.Length, s.fixedHeight > 0 ? s.fixedHeight : 20);

        private static void Begin(bool horizontal, GUILayoutOption[] options) =>
            groups.Push(new Group { horizontal = horizontal, options = options });

        private static void End()
        {
            var g = groups.Pop();
            Place(g.options, g.width, g.height);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End();
        /// <summary>
        /// FlexibleSpace takes no room here. In Unity it spreads the spare space of its group.
        /// </summary>
        public static void FlexibleSpace() { }

        /// <summary>
        /// The scroll position comes back unchanged and nothing is clipped, so this scroll view
        /// never scrolls, unlike Unity's.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options)
        {
            Begin(false, options);
            return scroll;
        }

        public static void EndScrollView() => End();

        public static void Label(string text, GUIStyle s, params GUILayoutOption[] options)
        {
            Control(s, options, text);
            GUI.Draw(text);
        }

        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] options)
        {
            Control(s, options, text);
            GUI.Draw("[" + text + "]");
            return GUI.Hit('b', text);
        }

        public static float VerticalSlider(float value, float top, float bottom, GUIStyle slider, GUIStyle thumb,
            params GUILayoutOption[] options)
        {
            Control(slider, options, "");
            // A slider jumps to the exact value queued for it, clamped to its range. Unity moves
            // the thumb with the mouse position instead.
            if (GUI.Hit('s', null)) value = Mathf.Clamp(GUI.input.value, Math.Min(top, bottom), Math.Max(top, bottom));
            GUI.Draw("{" + value.ToString("0.0##", CultureInfo.InvariantCulture) + "}");
            return value;
        }

        // Calls the window function and sizes the window to what it drew.
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle s,
            params GUILayoutOption[] options)
        {
            GUI.window = rect;
            groups.Push(new Group());
            func(id);
            var g = groups.Pop();
            Rect r = GUI.window;
            r.width = Pick(options, true, Math.Max(r.width, g.width + s.padding.left + s.padding.right));
            r.height = Math.Max(r.height, g.height + s.padding.top + s.padding.bottom);
            return GUI.window = r;
        }
    }
}
