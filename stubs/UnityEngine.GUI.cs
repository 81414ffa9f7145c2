/*
 * Stand-in for Unity's immediate mode GUI (IMGUI): windows, groups, a plain vertical and
 * horizontal layout, buttons, toggles and textures painted into the screen image. Text needs a
 * font, so labels, buttons, toggles and window titles are listed with their screen rects instead
 * of drawn; FlightScene hands that list, and the windows shown, to the game's side.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Layout, Ignore, Used }
    public enum FocusType { Keyboard, Passive }
    public enum FontStyle { Normal, Bold }

    public class Event {
        public static Event current { get; internal set; }
        public EventType type;
        public int button;
        public Vector2 mousePosition;

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent {
        public static readonly GUIContent none = new GUIContent("");
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle {
        public static readonly GUIStyle none = new GUIStyle();
        public FontStyle fontStyle;

        public GUIStyle() {
        }

        public GUIStyle(GUIStyle other) { fontStyle = other.fontStyle; }
    }

    public class GUISkin {
        public GUIStyle label = new GUIStyle();
    }

    public class GUILayoutOption {
        internal float width = -1f;
        internal float height = -1f;
    }

    public static class GUI {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;
        public static Matrix4x4 matrix;
        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// Texts and windows of the current Repaint, and the windows of the last one, which decide
        /// where the next press lands.
        /// </summary>
        internal static readonly List<(string text, Rect rect)> texts = new List<(string, Rect)>();
        internal static List<(int id, string title, Rect rect)> shown = new List<(int, string, Rect)>();
        private static List<(int id, string title, Rect rect)> windows = new List<(int, string, Rect)>();
        private static HashSet<int> front = new HashSet<int>();
        private static HashSet<int> shownFront = new HashSet<int>();

        /// <summary>
        /// The screen position of local (0, 0) and the screen rect drawing is clipped to, for the
        /// current window, group or scroll view.
        /// </summary>
        private static Vector2 origin;
        private static Rect clip;
        private static readonly Stack<(Vector2, Rect)> areas = new Stack<(Vector2, Rect)>();

        private static int windowId;
        private static Rect window;
        private static int controls;
        private static int target;
        private static int dragged;
        private static Vector2 dragFrom;
        private static Vector2 dragStart;

        /// <summary>
        /// Sets up one event for OnGUI. A press goes only to the frontmost window under it, as
        /// windows drawn later, or brought to the front, lie over the ones before.
        /// </summary>
        internal static void BeginEvent(EventType type) {
            Event.current = new Event { type = type, mousePosition = Input.point };
            origin = Vector2.zero;
            clip = new Rect(0f, 0f, Screen.width, Screen.height);
            color = Color.white;
            windows = new List<(int, string, Rect)>();
            target = 0;
            bool onFront = false;
            if (type == EventType.MouseDown)
                foreach (var shownWindow in shown)
                    if (shownWindow.rect.Contains(Input.point) && (!onFront || shownFront.Contains(shownWindow.id))) {
                        target = shownWindow.id;
                        onFront = shownFront.Contains(target);
                    }
            if (type == EventType.Repaint) {
                Array.Clear(Screen.image, 0, Screen.image.Length);
                texts.Clear();
                front = new HashSet<int>();
            }
        }

        internal static void EndEvent() {
            if (Event.current.type != EventType.Repaint)
                return;
            shown = windows;
            shownFront = front;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) {
            return DoWindow(id, clientRect, func, title.text, style != GUIStyle.none, null);
        }

        /// <summary>
        /// Calls the window function at once, in window coordinates. A layout window takes its
        /// width from the options and grows to fit its content; a styled one gets a plain panel.
        /// </summary>
        internal static Rect DoWindow(int id, Rect rect, WindowFunction func, string title, bool panel,
                                      GUILayoutOption[] options) {
            if (options != null)
                foreach (GUILayoutOption option in options)
                    if (option.width >= 0f)
                        rect.width = option.width;
            if (Event.current.type != EventType.MouseDown || target == id) {
                windowId = id;
                window = rect;
                controls = 0;
                Push(new Vector2(rect.x, rect.y), new Rect(rect.x, rect.y, rect.width, rect.height));
                if (panel) {
                    Color saved = color;
                    color = new Color(0.12f, 0.13f, 0.15f, 0.95f);
                    DrawTexture(new Rect(0f, 0f, rect.width, rect.height), Texture2D.whiteTexture);
                    color = saved;
                }
                Record(title, new Rect(0f, 0f, rect.width, GUILayoutUtility.TitleHeight));
                if (options != null)
                    GUILayoutUtility.Begin(GUILayoutUtility.Pad, GUILayoutUtility.TitleHeight,
                        rect.width - 2f * GUILayoutUtility.Pad, false);
                func(id);
                if (options != null)
                    rect.height = Mathf.Max(rect.height, GUILayoutUtility.End().yMax + GUILayoutUtility.Pad);
                rect.x = window.x;
                rect.y = window.y;
                Pop();
                windowId = 0;
            }
            windows.Add((id, title, rect));
            return rect;
        }

        public static void BringWindowToFront(int windowID) { front.Add(windowID); }

        /// <summary>
        /// A press on the window that no control took starts a drag; the window then follows the
        /// cursor until the release.
        /// </summary>
        public static void DragWindow() {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 &&
                new Rect(0f, 0f, window.width, window.height).Contains(e.mousePosition)) {
                dragged = windowId;
                dragFrom = Input.point;
                dragStart = new Vector2(window.x, window.y);
                e.Use();
            } else if (dragged == windowId && e.type == EventType.MouseDrag) {
                Vector2 moved = dragStart + Input.point - dragFrom;
                window.x = moved.x;
                window.y = moved.y;
                e.Use();
            } else if (dragged == windowId && e.type == EventType.MouseUp) {
                dragged = 0;
                e.Use();
            }
        }

        public static void BeginGroup(Rect position) { Push(new Vector2(position.x, position.y), position); }

        public static void EndGroup() { Pop(); }

        /// <summary>
        /// Moves local (0, 0) by offset and narrows the clip to area, both in local coordinates;
        /// the event's mouse position follows.
        /// </summary>
        internal static void Push(Vector2 offset, Rect area) {
            areas.Push((origin, clip));
            Rect screen = ToScreen(area);
            float left = Mathf.Max(clip.x, screen.x);
            float top = Mathf.Max(clip.y, screen.y);
            clip = new Rect(left, top, Mathf.Max(0f, Mathf.Min(clip.xMax, screen.xMax) - left),
                Mathf.Max(0f, Mathf.Min(clip.yMax, screen.yMax) - top));
            origin = origin + offset;
            Event.current.mousePosition = Input.point - origin;
        }

        internal static void Pop() {
            (origin, clip) = areas.Pop();
            Event.current.mousePosition = Input.point - origin;
        }

        private static Rect ToScreen(Rect local) {
            return new Rect(local.x + origin.x, local.y + origin.y, local.width, local.height);
        }

        internal static int NextControlId() { return windowId * 1000 + ++controls; }

        /// <summary>
        /// Lists a text that would be drawn, on Repaint, where it is not clipped away.
        /// </summary>
        internal static void Record(string text, Rect position) {
            Rect screen = ToScreen(position);
            if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text) &&
                screen.x < clip.xMax && clip.x < screen.xMax && screen.y < clip.yMax && clip.y < screen.yMax)
                texts.Add((text, screen));
        }

        /// <summary>
        /// True for a left press inside the rect and its clip that no control has taken; the press
        /// is used up.
        /// </summary>
        internal static bool Pressed(Rect position) {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition) ||
                !clip.Contains(Input.point))
                return false;
            e.Use();
            return true;
        }

        public static bool Button(Rect position, string text) {
            Record(text, position);
            return Pressed(position);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) {
            return Button(position, content.text);
        }

        public static void DrawTexture(Rect position, Texture image) {
            DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f));
        }

        /// <summary>
        /// Paints on Repaint every screen pixel whose centre lies in the rect and the clip: the
        /// nearest texture pixel, v counting up from the rect's bottom, tinted by color and
        /// blended by its alpha.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) {
            if (Event.current.type != EventType.Repaint)
                return;
            Texture2D texture = (Texture2D)image;
            Rect r = ToScreen(position);
            int left = Math.Max(0, (int)Math.Ceiling(Math.Max(r.x, clip.x) - 0.5f));
            int right = Math.Min(Screen.width, (int)Math.Ceiling(Math.Min(r.xMax, clip.xMax) - 0.5f));
            int top = Math.Max(0, (int)Math.Ceiling(Math.Max(r.y, clip.y) - 0.5f));
            int bottom = Math.Min(Screen.height, (int)Math.Ceiling(Math.Min(r.yMax, clip.yMax) - 0.5f));
            for (int py = top; py < bottom; py++)
                for (int px = left; px < right; px++) {
                    float u = texCoords.x + (px + 0.5f - r.x) / r.width * texCoords.width;
                    float v = texCoords.y + (1f - (py + 0.5f - r.y) / r.height) * texCoords.height;
                    Color c = texture.GetPixel((int)Math.Floor(u * texture.width), (int)Math.Floor(v * texture.height));
                    float a = c.a * color.a;
                    int i = py * Screen.width + px;
                    Color under = Screen.image[i];
                    Screen.image[i] = new Color(c.r * color.r * a + under.r * (1f - a),
                        c.g * color.g * a + under.g * (1f - a), c.b * color.b * a + under.b * (1f - a),
                        a + under.a * (1f - a));
                }
        }
    }

    public static class GUILayout {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption { width = width }; }

        public static GUILayoutOption Height(float height) { return new GUILayoutOption { height = height }; }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text,
                                  params GUILayoutOption[] options) {
            return GUI.DoWindow(id, screenRect, func, text, true, options);
        }

        public static bool Button(string text, params GUILayoutOption[] options) {
            return GUI.Button(GUILayoutUtility.Next(GUILayoutUtility.RowHeight, options), text);
        }

        public static void Label(string text, params GUILayoutOption[] options) {
            float lines = text.Split('\n').Length;
            GUI.Record(text, GUILayoutUtility.Next(lines * GUILayoutUtility.RowHeight, options));
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) {
            Label(text, options);
        }

        // Listed with its state, as a checkbox would show it.
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) {
            Rect position = GUILayoutUtility.Next(GUILayoutUtility.RowHeight, options);
            GUI.Record((value ? "[x] " : "[ ] ") + text, position);
            return GUI.Pressed(position) ? !value : value;
        }

        public static void Space(float pixels) { GUILayoutUtility.Space(pixels); }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUILayoutUtility.BeginRow(); }

        public static void EndHorizontal() { GUILayoutUtility.EndRow(); }

        /// <summary>
        /// A view of the given height whose content is shifted by the scroll position and clipped
        /// to the view. There is no scroll bar here, so the position comes back unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) {
            Rect view = GUILayoutUtility.Next(GUILayoutUtility.RowHeight, options);
            GUI.Push(new Vector2(view.x - scrollPosition.x, view.y - scrollPosition.y), view);
            GUILayoutUtility.Begin(0f, 0f, view.width, false);
            GUILayoutUtility.views.Push(view);
            return scrollPosition;
        }

        public static void EndScrollView() {
            GUILayoutUtility.End();
            GUI.Pop();
            GUILayoutUtility.last = GUILayoutUtility.views.Pop();
        }
    }

    /// <summary>
    /// Lays controls out one row under the other, or side by side in a horizontal row, each as
    /// wide as its Width option or the room left.
    /// </summary>
    public static class GUILayoutUtility {
        internal const float RowHeight = 20f;
        internal const float TitleHeight = 20f;
        internal const float Pad = 6f;
        private const float Spacing = 4f;

        private class Cursor {
            public float left;
            public float top;
            public float x;
            public float y;
            public float width;
            public float height;
            public bool horizontal;
        }

        private static readonly Stack<Cursor> cursors = new Stack<Cursor>();
        internal static readonly Stack<Rect> views = new Stack<Rect>();
        internal static Rect last;

        public static Rect GetLastRect() { return last; }

        internal static void Begin(float x, float y, float width, bool horizontal) {
            cursors.Push(new Cursor { left = x, top = y, x = x, y = y, width = width, horizontal = horizontal });
        }

        /// <summary>
        /// Ends the innermost layout and returns the area it took.
        /// </summary>
        internal static Rect End() {
            Cursor cursor = cursors.Pop();
            return new Rect(cursor.left, cursor.top, cursor.width,
                cursor.horizontal ? cursor.height : cursor.y - cursor.top);
        }

        internal static void BeginRow() {
            Cursor parent = cursors.Peek();
            Begin(parent.x, parent.y, parent.horizontal ? parent.left + parent.width - parent.x : parent.width, true);
        }

        internal static void EndRow() {
            Rect row = End();
            Next(row.height, new[] { GUILayout.Width(row.width) });
        }

        internal static void Space(float pixels) {
            Cursor cursor = cursors.Peek();
            if (cursor.horizontal)
                cursor.x += pixels;
            else
                cursor.y += pixels;
        }

        internal static Rect Next(float height, GUILayoutOption[] options) {
            Cursor cursor = cursors.Peek();
            float width = cursor.horizontal ? cursor.left + cursor.width - cursor.x : cursor.width;
            foreach (GUILayoutOption option in options) {
                if (option.width >= 0f)
                    width = option.width;
                if (option.height >= 0f)
                    height = option.height;
            }
            last = new Rect(cursor.x, cursor.y, width, height);
            if (cursor.horizontal) {
                cursor.x += width + Spacing;
                cursor.height = Mathf.Max(cursor.height, height);
            } else {
                cursor.y += height + Spacing;
            }
            return last;
        }
    }

    public static class GUIUtility {
        public static int hotControl;

        public static int GetControlID(FocusType focus) { return GUI.NextControlId(); }

        // Rotation is not drawn by this stand-in; GUI.matrix stays as it is.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) {
        }
    }
}
