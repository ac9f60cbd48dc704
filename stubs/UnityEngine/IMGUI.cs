// Stand-in for Unity's immediate-mode GUI, written for the skate game: OnGUI passes (Layout,
// each queued mouse or key event, Repaint), GUI.matrix with the mouse mapped through its
// inverse, GUI.color, Label (recorded for the console's `screen`), Button, DrawTexture,
// TextField with focus and typing, control ids and hotControl, GUIStyle, GUIContent and GUI.skin.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Passive, Keyboard }

    public class Event
    {
        /// <summary>The mouse in screen pixels, origin top left (set by the host).</summary>
        internal static Vector2 ScreenMouse;
        static readonly List<Event> _queue = new List<Event>();

        public EventType type { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        Vector2? _at;

        /// <summary>The mouse in the coordinates of the current GUI.matrix.</summary>
        public Vector2 mousePosition
        {
            get => GUI.matrix.inverse.MultiplyPoint3x4(_at ?? ScreenMouse);
        }

        public static Event current { get; private set; } = new Event { type = EventType.Layout };
        public void Use() { type = EventType.Used; }

        /// <summary>Queues a mouse event at a screen point for the next OnGUI passes (the host's devices).</summary>
        public static void QueueMouse(EventType type, Vector2 screen)
        {
            _queue.Add(new Event { type = type, _at = screen });
            ScreenMouse = screen;
        }

        /// <summary>Queues a key event, a typed character or a key such as Backspace.</summary>
        public static void QueueKey(char character, KeyCode key) => _queue.Add(new Event { type = EventType.KeyDown, character = character, keyCode = key });

        internal static List<Event> TakeQueue()
        {
            var list = _queue.ToList();
            _queue.Clear();
            return list;
        }

        internal static void SetCurrent(Event e) { current = e; }
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>
        /// Each read makes a new instance, whereas Unity's GUIContent.none is one shared object.
        /// </summary>
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        /// <summary>
        /// Starts at 13 here, where Unity's GUIStyle starts at 0, meaning the font's own size;
        /// CalcSize scales by this value.
        /// </summary>
        public int fontSize { get; set; } = 13;
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            clipping = other.clipping; fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public static GUIStyle none => new GUIStyle();

        /// <summary>A plain font's size: characters are about 0.55 of the font size wide, lines 1.25 high.</summary>
        public Vector2 CalcSize(GUIContent content) =>
            new Vector2(Mathf.Ceil((content?.text?.Length ?? 0) * fontSize * 0.55f), Mathf.Ceil(fontSize * 1.25f));
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, wordWrap = true };
        public GUIStyle textField { get; } = new GUIStyle { fontSize = 13 };
    }

    public static class GUI
    {
        /// <summary>A text drawn in a repaint: where on the screen, and what.</summary>
        public struct DrawnText
        {
            public Rect rect;
            public string text;
            public override string ToString() => $"{rect.x:F0} {rect.y:F0} {rect.width:F0} {rect.height:F0}  {text}";
        }

        static List<DrawnText> _texts = new List<DrawnText>();
        static List<DrawnText> _building = new List<DrawnText>();
        static readonly List<Vector2> _anchors = new List<Vector2>();
        static List<Texture> _textures = new List<Texture>();
        static List<Texture> _texturesBuilding = new List<Texture>();
        static readonly Dictionary<int, (string name, Rect screen)> _controls = new Dictionary<int, (string, Rect)>();
        static string _nextName;
        static string _focusName;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The texts of the last repaint, each once (copies drawn within a few pixels, such as outlines, are one).</summary>
        public static IReadOnlyList<DrawnText> Texts => _texts;
        /// <summary>The textures drawn in the last repaint, white boxes aside.</summary>
        public static IReadOnlyList<Texture> Textures => _textures;

        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            Vector3 c = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0)), d = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0));
            float x0 = Mathf.Min(a.x, b.x, c.x, d.x), y0 = Mathf.Min(a.y, b.y, c.y, d.y);
            return new Rect(x0, y0, Mathf.Max(a.x, b.x, c.x, d.x) - x0, Mathf.Max(a.y, b.y, c.y, d.y) - y0);
        }

        public static void Label(Rect r, string text, GUIStyle style)
        {
            // Unlike Unity, nothing is drawn and the style is ignored. A repaint only lists the
            // text and its screen rectangle for Texts. An equal text whose first corner lay within
            // 5 pixels takes over that entry, so an outline made of offset copies is listed once.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var s = ToScreen(r);
            for (int i = 0; i < _building.Count; i++)
            {
                var t = _building[i];
                var first = _anchors[i];
                if (t.text == text && Mathf.Abs(first.x - s.x) < 5f && Mathf.Abs(first.y - s.y) < 5f)
                {
                    // The last copy drawn is the text itself; the earlier ones are its outline.
                    _building[i] = new DrawnText { rect = s, text = text };
                    return;
                }
            }
            _building.Add(new DrawnText { rect = s, text = text });
            _anchors.Add(s.position);
        }

        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) => DrawTexture(r, t, mode, true);
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend) =>
            DrawTexture(r, t, mode, alphaBlend, 0f, color, Vector4.zero, Vector4.zero);
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend, float aspect, Color c, Vector4 borderWidths, Vector4 borderRadiuses)
        {
            // Unlike Unity, nothing is drawn: a repaint only lists the texture for Textures, and
            // every other argument is ignored.
            if (Event.current.type != EventType.Repaint || t == null || t == Texture2D.whiteTexture) return;
            _texturesBuilding.Add(t);
        }

        static int NextControl(Rect r)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            _controls[id] = (_nextName, ToScreen(r));
            _nextName = null;
            return id;
        }

        /// <summary>True on the mouse release that follows a press inside the rectangle.</summary>
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            int id = NextControl(r);
            var e = Event.current;
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return r.Contains(e.mousePosition);
            }
            else if (e.type == EventType.Repaint && content != null) Label(r, content.text, style);
            return false;
        }

        public static void SetNextControlName(string name) { _nextName = name; }
        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && _controls.TryGetValue(GUIUtility.keyboardControl, out var c) ? c.name ?? "" : "";
        public static void FocusControl(string name)
        {
            _focusName = name;
            if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Unlike Unity's field, this one has no cursor or selection. Characters are appended at
        /// the end up to maxLength, and a negative maxLength allows any length. Backspace drops the
        /// last character, and Return or Escape release the keyboard.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            string name = _nextName;
            int id = NextControl(r);
            if (_focusName != null && _focusName == name) { GUIUtility.keyboardControl = id; _focusName = null; }
            text = text ?? "";
            var e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                // A click inside takes the keyboard; a click anywhere else lets it go.
                if (r.Contains(e.mousePosition)) { GUIUtility.keyboardControl = id; e.Use(); }
                else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.Escape) GUIUtility.keyboardControl = 0;
                else if (e.character != '\0' && (maxLength < 0 || text.Length < maxLength)) text += e.character;
                e.Use();
            }
            else if (e.type == EventType.Repaint) Label(r, text, style);
            return text;
        }

        /// <summary>One frame of OnGUI: a Layout pass, one pass for each queued event, then Repaint.</summary>
        internal static void RunFrame(List<MonoBehaviour> behaviours)
        {
            var guis = behaviours.Where(b => Engine.FindMessage(b.GetType(), "OnGUI") != null).ToList();
            var events = new List<Event> { new Event { type = EventType.Layout } };
            events.AddRange(Event.TakeQueue());
            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                if (e.type == EventType.Repaint) { _building = new List<DrawnText>(); _anchors.Clear(); _texturesBuilding = new List<Texture>(); }
                var type = e.type;
                for (int i = 0; i < guis.Count; i++)
                {
                    var mb = guis[i];
                    if (mb._destroyed || !mb.isActiveAndEnabled) continue;
                    matrix = Matrix4x4.identity;
                    color = Color.white;
                    GUIUtility.StartPass(i);
                    Event.SetCurrent(e);
                    Engine.CallMessage(mb, "OnGUI");
                }
                if (type == EventType.Repaint) { _texts = _building; _textures = _texturesBuilding; }
            }
            matrix = Matrix4x4.identity;
            Event.SetCurrent(new Event { type = EventType.Layout });
        }
    }

    public static class GUIUtility
    {
        static int _next;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        internal static void StartPass(int behaviour) { _next = (behaviour + 1) * 100000; }

        /// <summary>
        /// Unlike Unity, the focus type is ignored. Ids count up from the base StartPass sets, so
        /// the second OnGUI behaviour's third control is 200003 in every pass of a frame.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++_next;

        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            var p = new Vector3(pivot.x, pivot.y, 0);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-p) * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            var p = new Vector3(pivot.x, pivot.y, 0);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1)) * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
