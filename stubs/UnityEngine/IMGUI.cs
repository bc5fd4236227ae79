// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUIContent, GUIUtility,
// GUISkin, Event, EventType, Font, FontStyle, TextAnchor, TextClipping, ScaleMode,
// RectOffset). Controls answer the queued mouse and keyboard events as the game expects: a button is
// true on a click (down, then up) inside its rect through GUI.matrix, a text field takes typed text,
// a toggle flips. Text is measured with a plain fixed-width metric from fontSize. During Repaint
// every drawn box, texture and text is recorded for the stand-in renderer and for
// EngineHost.ScreenText; no glyphs are drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        MouseUp,
        KeyDown,
        ScrollWheel,
        Repaint,
        Layout,
        Used
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum ScaleMode
    {
        StretchToFill
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        internal char character;
        internal int button;
        internal Vector2 delta;
        // Where the mouse is on screen (origin top left); mousePosition is it in the current GUI
        // space, through GUI.matrix and any scroll view.
        internal Vector2 screenPosition;

        public Vector2 mousePosition => GUI.ToLocal(screenPosition);
        public bool isKey => type == EventType.KeyDown;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class Font : Object
    {
        Material _material;

        public bool dynamic { get; internal set; }

        public Material material => _material ??= new Material((Shader)null) { name = name + " Material" };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font", dynamic = true };
        }

        // Glyphs are never rasterised here.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
        }
    }

    public class GUIContent
    {
        /// <summary>
        /// A new empty content is built on every read in this stub, whereas Unity hands back one
        /// shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }

        public GUIContent()
            : this("", null, "")
        {
        }

        public GUIContent(string text)
            : this(text, null, "")
        {
        }

        public GUIContent(string text, string tooltip)
            : this(text, null, tooltip)
        {
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text ?? "";
            this.image = image;
            this.tooltip = tooltip ?? "";
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// A fresh style is built on every read in this stub, whereas Unity creates one shared
        /// instance and returns it each time.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            alignment = other.alignment;
            clipping = other.clipping;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        // The fixed-width metric: a size of 0 means the skin's 13, a Latin character is half the
        // size wide, a Hangul or CJK character the full size, a line 1.2 sizes high.
        int Size => fontSize > 0 ? fontSize : 13;

        public float lineHeight => Mathf.Round(Size * 1.2f);

        float CharWidth(char c) => c >= '\u1100' && (c <= '\u11ff' || c >= '\u2e80') ? Size : Size * 0.5f;

        float LineWidth(string line)
        {
            float width = 0f;
            foreach (char c in line)
            {
                width += CharWidth(c);
            }
            return width;
        }

        // Lines the text takes at a width; with wordWrap off only its own line breaks count.
        int LineCount(string text, float width)
        {
            int lines = 0;
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                lines++;
                if (!wordWrap || width <= 0f) continue;
                float x = 0f;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = LineWidth(word);
                    float needed = x > 0f ? x + CharWidth(' ') + w : w;
                    if (x > 0f && needed > width)
                    {
                        lines++;
                        x = w;
                    }
                    else x = needed;
                    // A word wider than the line breaks inside itself.
                    while (x > width && width > 0f)
                    {
                        lines++;
                        x -= width;
                    }
                }
            }
            return lines;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            float width = 0f;
            var lines = (content?.text ?? "").Split('\n');
            foreach (var line in lines)
            {
                width = Mathf.Max(width, LineWidth(line));
            }
            return new Vector2(width + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            return LineCount(content?.text, width - padding.horizontal) * lineHeight + padding.vertical;
        }

        /// <summary>
        /// The hover, active, on and keyboard-focus flags are ignored and only the normal state is
        /// drawn. Outside Repaint this stub silently does nothing, where Unity logs an error.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) GUI.DrawStyle(position, content, this, false);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        /// <summary>
        /// These are internal in this stub, while Unity's GUISkin exposes button and toggle
        /// publicly.
        /// </summary>
        internal GUIStyle button { get; set; }
        internal GUIStyle toggle { get; set; }
    }

    public class GUIUtility
    {
        // The control the mouse went down on; a click is its mouse up.
        internal static int hotControl;

        public static int keyboardControl { get; set; }

        // Rotation about a point given in the current GUI space.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }
    }

    public class GUI
    {
        // What the Repaint pass drew: a filled rect (colour alpha above 0) and/or a text, both in
        // screen pixels with the origin at the top left.
        internal struct Drawn
        {
            public Rect rect;
            public Color fill;
            public string text;
        }

        struct Clip
        {
            public Vector2 offset;
            public Rect rect;
        }

        static GUISkin s_skin;
        static readonly List<Clip> s_clips = new List<Clip>();
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        static string s_nextName;
        static int s_idBase;
        static int s_idCounter;
        internal static readonly List<Drawn> s_drawn = new List<Drawn>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static string tooltip { get; set; } = "";

        // Each OnGUI's depth orders the behaviours: lower depth draws on top and gets input first.
        public static int depth
        {
            get => EngineLoop.GuiDepth(EngineLoop.s_guiBehaviour);
            set => EngineLoop.SetGuiDepth(EngineLoop.s_guiBehaviour, value);
        }

        public static GUISkin skin => s_skin ??= DefaultSkin();

        static GUISkin DefaultSkin()
        {
            // Plain grey panels for the styles that have a background.
            var panel = Texture2D.Solid(new Color(0.16f, 0.16f, 0.16f, 0.85f));
            var field = Texture2D.Solid(new Color(0.1f, 0.1f, 0.1f, 1f));
            var button = Texture2D.Solid(new Color(0.3f, 0.3f, 0.3f, 1f));
            GUIStyle Make(Texture2D background, TextAnchor anchor, bool wrap) => new GUIStyle
            {
                normal = { background = background, textColor = new Color(0.9f, 0.9f, 0.9f) },
                padding = new RectOffset(3, 3, 3, 3),
                alignment = anchor,
                wordWrap = wrap
            };
            return new GUISkin
            {
                name = "Stand-in skin",
                box = Make(panel, TextAnchor.UpperLeft, true),
                label = Make(null, TextAnchor.UpperLeft, true),
                textField = Make(field, TextAnchor.UpperLeft, false),
                textArea = Make(field, TextAnchor.UpperLeft, true),
                button = Make(button, TextAnchor.MiddleCenter, false),
                toggle = Make(null, TextAnchor.MiddleLeft, false)
            };
        }

        // The loop calls this before each behaviour's OnGUI: GUI state starts fresh.
        internal static void BeginBehaviour(int idBase)
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            backgroundColor = Color.white;
            enabled = true;
            tooltip = "";
            s_clips.Clear();
            s_nextName = null;
            s_idBase = idBase;
            s_idCounter = 0;
        }

        static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;

        static int NextControlId()
        {
            int id = s_idBase + ++s_idCounter;
            if (s_nextName != null)
            {
                s_names[id] = s_nextName;
                s_nextName = null;
            }
            return id;
        }

        static Vector2 Offset => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].offset : Vector2.zero;

        // Screen point to GUI space before the scroll offset.
        static Vector2 Unmatrix(Vector2 screen)
        {
            var m = matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (Mathf.Abs(det) < 1e-9f) return screen;
            float x = screen.x - m.m03, y = screen.y - m.m13;
            return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det);
        }

        internal static Vector2 ToLocal(Vector2 screen) => Unmatrix(screen) - Offset;

        // The mouse is over the rect, and inside the scroll view that holds it.
        static bool Hit(Rect local)
        {
            var e = Event.current;
            if (e == null) return false;
            var p = Unmatrix(e.screenPosition);
            if (s_clips.Count > 0 && !s_clips[s_clips.Count - 1].rect.Contains(p)) return false;
            return local.Contains(p - Offset);
        }

        // The rect on screen: clipped to the scroll view, then through the matrix (its bounding
        // box when rotated). Empty when clipped away.
        static Rect ToScreen(Rect local)
        {
            var o = Offset;
            var r = new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
            if (s_clips.Count > 0)
            {
                var c = s_clips[s_clips.Count - 1].rect;
                float x0 = Mathf.Max(r.xMin, c.xMin), y0 = Mathf.Max(r.yMin, c.yMin);
                float x1 = Mathf.Min(r.xMax, c.xMax), y1 = Mathf.Min(r.yMax, c.yMax);
                if (x1 <= x0 || y1 <= y0) return Rect.zero;
                r = Rect.MinMaxRect(x0, y0, x1, y1);
            }
            var m = matrix;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = m.MultiplyPoint(new Vector3(i % 2 == 0 ? r.xMin : r.xMax, i < 2 ? r.yMin : r.yMax, 0f));
                minX = Mathf.Min(minX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxX = Mathf.Max(maxX, p.x);
                maxY = Mathf.Max(maxY, p.y);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        static void Record(Rect local, Color fill, string text)
        {
            var screen = ToScreen(local);
            if (screen.width <= 0f || screen.height <= 0f) return;
            s_drawn.Add(new Drawn { rect = screen, fill = fill, text = string.IsNullOrEmpty(text) ? null : text });
        }

        static Color Sample(Texture texture, Rect uv)
        {
            return texture is Texture2D t2 ? t2.SampleColor(uv.x + uv.width * 0.5f, uv.y + uv.height * 0.5f) : Color.white;
        }

        // A style draws its background (tinted by GUI.color and backgroundColor) and its text.
        internal static void DrawStyle(Rect position, GUIContent content, GUIStyle style, bool tooltipTarget)
        {
            if (tooltipTarget && !string.IsNullOrEmpty(content?.tooltip) && Hit(position)) tooltip = content.tooltip;
            if (!IsRepaint) return;
            // Only the normal state's background is used, so there is no hover or pressed look as
            // Unity gives. The background becomes one sampled colour for the whole rect rather
            // than an image stretched around its border.
            var background = style?.normal.background;
            var fill = background != null ? Sample(background, new Rect(0f, 0f, 1f, 1f)) * color * backgroundColor : Color.clear;
            if (fill.a > 0f || !string.IsNullOrEmpty(content?.text)) Record(position, fill, content?.text);
        }

        static GUIContent Content(string text) => new GUIContent(text);

        public static void Label(Rect position, string text) => Label(position, Content(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, Content(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => DrawStyle(position, content, style, true);

        public static void Box(Rect position, string text) => Box(position, Content(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, Content(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => DrawStyle(position, content, style, true);

        public static bool Button(Rect position, string text) => Button(position, Content(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, Content(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextControlId();
            DrawStyle(position, content, style, true);
            return Clicked(id, position);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            int id = NextControlId();
            DrawStyle(position, Content(text), style, true);
            return Clicked(id, position) ? !value : value;
        }

        // True on the mouse up that ends a press which began on this control, inside its rect.
        static bool Clicked(int id, Rect position)
        {
            var e = Event.current;
            if (e == null || !enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(position))
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return Hit(position);
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, style, false);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, style, true);

        // A click focuses the field; typed characters then reach it as KeyDown events. Return is
        // a new line in a text area and is left to the caller in a one-line field.
        static string Edit(Rect position, string text, int maxLength, GUIStyle style, bool multiline)
        {
            // Text is only appended at the end or trimmed from the end. There is no cursor,
            // selection, arrow-key movement, delete, or copy and paste, all of which Unity's text
            // editing provides.
            int id = NextControlId();
            text ??= "";
            var e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && Hit(position))
                {
                    GUIUtility.keyboardControl = id;
                    e.Use();
                }
                else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
                {
                    bool newline = e.character == '\n' || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter;
                    if (e.character == '\b')
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (newline)
                    {
                        if (multiline)
                        {
                            if (text.Length < maxLength) text += "\n";
                            e.Use();
                        }
                    }
                    else if (e.character != '\0')
                    {
                        if (text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                }
            }
            DrawStyle(position, Content(text), style, false);
            return text;
        }

        public static void SetNextControlName(string name)
        {
            s_nextName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            return s_names.TryGetValue(GUIUtility.keyboardControl, out var name) ? name : "";
        }

        public static void FocusControl(string name)
        {
            GUIUtility.keyboardControl = 0;
            if (string.IsNullOrEmpty(name)) return;
            foreach (var pair in s_names)
            {
                if (pair.Value == name) GUIUtility.keyboardControl = pair.Key;
            }
        }

        /// <summary>
        /// No scrollbars are drawn or can be dragged in this stub; only the wheel moves the view.
        /// Unity shows scrollbars whenever viewRect is larger than position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            NextControlId();
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Hit(position))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            var o = Offset;
            var clip = new Rect(position.x + o.x, position.y + o.y, position.width, position.height);
            if (s_clips.Count > 0)
            {
                var outer = s_clips[s_clips.Count - 1].rect;
                clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, outer.xMin), Mathf.Max(clip.yMin, outer.yMin),
                    Mathf.Max(Mathf.Max(clip.xMin, outer.xMin), Mathf.Min(clip.xMax, outer.xMax)),
                    Mathf.Max(Mathf.Max(clip.yMin, outer.yMin), Mathf.Min(clip.yMax, outer.yMax)));
            }
            s_clips.Add(new Clip { offset = new Vector2(position.x + o.x, position.y + o.y) - viewRect.position - scrollPosition, rect = clip });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_clips.Count > 0) s_clips.RemoveAt(s_clips.Count - 1);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f));

        /// <summary>
        /// scaleMode and alphaBlend are ignored and the image covers the whole rect, while Unity
        /// fits the image by scaleMode, for example keeping its aspect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);

        // A texture is drawn flat in its colour at the centre of the used area, tinted by GUI.color.
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (!IsRepaint || image == null) return;
            var fill = Sample(image, texCoords) * color;
            if (fill.a > 0f) Record(position, fill, null);
        }
    }
}
