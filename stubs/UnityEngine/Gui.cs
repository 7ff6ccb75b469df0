// Stand-in for Unity's immediate-mode GUI (UnityEngine): GUI, styles, events, Rect, Matrix4x4 and Screen.
// Nothing is drawn: controls answer input as Unity's do and labels record their text for the host and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// EventType and TextAnchor hold only some of Unity's members, numbered differently from
    /// Unity's (where Repaint is 7 and MiddleLeft 3), so an integer cast to them does not mean the
    /// same value.
    /// </summary>
    public enum EventType { MouseDown, MouseUp, Repaint, Layout, Used, ScrollWheel }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public partial struct Rect
    {
        float xv, yv, w, h;
        public Rect(float x, float y, float width, float height) { xv = x; yv = y; w = width; h = height; }
        public float x { get => xv; set => xv = value; }
        public float y { get => yv; set => yv = value; }
        public float width { get => w; set => w = value; }
        public float height { get => h; set => h = value; }
        public float xMin => xv;
        public float yMin => yv;
        public float xMax => xv + w;
        public float yMax => yv + h;
        public Vector2 position => new Vector2(xv, yv);
        public Vector2 size => new Vector2(w, h);
        public Vector2 min => new Vector2(xMin, yMin);
        /// <summary>Half-open: the left and top edges are inside, the right and bottom edges are not.</summary>
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public override string ToString() => $"(x:{xv:F2}, y:{yv:F2}, width:{w:F2}, height:{h:F2})";
    }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    /// <summary>Row-major fields (m&lt;row&gt;&lt;column&gt;); points are column vectors, so a * b applies b first.</summary>
    public partial struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = (1 - 2 * (y * y + z * z)) * s.x, m01 = 2 * (x * y - z * w) * s.y, m02 = 2 * (x * z + y * w) * s.z, m03 = pos.x,
                m10 = 2 * (x * y + z * w) * s.x, m11 = (1 - 2 * (x * x + z * z)) * s.y, m12 = 2 * (y * z - x * w) * s.z, m13 = pos.y,
                m20 = 2 * (x * z - y * w) * s.x, m21 = 2 * (y * z + x * w) * s.y, m22 = (1 - 2 * (x * x + y * y)) * s.z, m23 = pos.z,
                m33 = 1,
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[,] x = a.ToArray(), y = b.ToArray(), r = new float[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i, j] += x[i, k] * y[k, j];
            return FromArray(r);
        }

        /// <summary>The inverse, or the zero matrix when this one is singular.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                float[,] src = ToArray();
                var m = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) m[i, j] = src[i, j]; m[i, 4 + i] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                    if (Math.Abs(m[p, c]) < 1e-12) return default;
                    for (int j = 0; j < 8; j++) (m[c, j], m[p, j]) = (m[p, j], m[c, j]);
                    double d = m[c, c];
                    for (int j = 0; j < 8; j++) m[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c || m[r, c] == 0) continue;
                        double f = m[r, c];
                        for (int j = 0; j < 8; j++) m[r, j] -= f * m[c, j];
                    }
                }
                var res = new float[4, 4];
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) res[i, j] = (float)m[i, 4 + j];
                return FromArray(res);
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        float[,] ToArray() => new float[,] { { m00, m01, m02, m03 }, { m10, m11, m12, m13 }, { m20, m21, m22, m23 }, { m30, m31, m32, m33 } };
        static Matrix4x4 FromArray(float[,] a) => new Matrix4x4
        {
            m00 = a[0, 0], m01 = a[0, 1], m02 = a[0, 2], m03 = a[0, 3],
            m10 = a[1, 0], m11 = a[1, 1], m12 = a[1, 2], m13 = a[1, 3],
            m20 = a[2, 0], m21 = a[2, 1], m22 = a[2, 2], m23 = a[2, 3],
            m30 = a[3, 0], m31 = a[3, 1], m32 = a[3, 2], m33 = a[3, 3],
        };
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here; Unity reports the size of the actual window or display.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public partial class Font : Object
    {
        /// <summary>
        /// No font is loaded: only the first name is kept, and text size comes from GUIStyle's own
        /// estimate.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames != null && fontNames.Length > 0 ? fontNames[0] : "Font" };
    }

    public partial class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
        public static GUIContent none { get; } = new GUIContent();
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; richText = other.richText; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public static GUIStyle none { get; } = new GUIStyle();

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // Text is measured without a font: a wide (CJK) glyph is one em, any other glyph half an em, a line 1.2 em.
        float Em => fontSize > 0 ? fontSize : 13;
        float Glyph(char c) => c >= '\u2E80' ? Em : Em * 0.5f;
        float LineHeight => (float)Math.Ceiling(Em * 1.2f);

        public Vector2 CalcSize(GUIContent content)
        {
            float wide = 0; int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
            {
                float w = 0; foreach (char c in line) w += Glyph(c);
                wide = Math.Max(wide, w); lines++;
            }
            return new Vector2(wide + padding.horizontal, lines * LineHeight + padding.vertical);
        }

        /// <summary>
        /// Wrapping here breaks before any glyph that would overflow, even in the middle of a word,
        /// whereas Unity wraps at word boundaries, so heights can differ from Unity's.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float room = width - padding.horizontal; int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float w = 0;
                foreach (char c in line) { float g = Glyph(c); if (w > 0 && w + g > room) { lines++; w = 0; } w += g; }
            }
            return lines * LineHeight + padding.vertical;
        }
    }

    public partial class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public sealed partial class Event
    {
        Vector2 screenMouse;
        /// <summary>
        /// Starts as a Layout event and is never set back to null, while Unity's Event.current is
        /// null outside OnGUI calls.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        /// <summary>The wheel's movement (ScrollWheel), in lines; positive y scrolls down.</summary>
        public Vector2 delta { get; set; }
        /// <summary>The mouse in the current GUI space: the screen point through GUI.matrix's inverse, less every open scroll view's offset.</summary>
        public Vector2 mousePosition => GUI.ToGuiSpace(screenMouse, out _);
        public void Use() => type = EventType.Used;

        /// <summary>Host side: starts one OnGUI pass with this event (screen point, origin top-left, y down):
        /// GUI.matrix back to identity, no scroll view open, the recorded labels cleared.</summary>
        public static void Begin(EventType type, Vector2 screenMousePosition, Vector2 delta = default)
        {
            current = new Event { type = type, screenMouse = screenMousePosition, delta = delta };
            GUI.BeginPass();
        }
        internal Vector2 ScreenMouse => screenMouse;
    }

    public partial class GUI
    {
        static readonly List<(Rect view, Vector2 offset)> scrolls = new List<(Rect, Vector2)>();
        static readonly List<string> labels = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Host side: the text of every label drawn since the pass began, in order.</summary>
        public static IReadOnlyList<string> Labels => labels;

        internal static void BeginPass() { matrix = Matrix4x4.identity; scrolls.Clear(); labels.Clear(); }

        /// <summary>A screen point in the current GUI space; visible is false when it lies outside an open scroll view.</summary>
        internal static Vector2 ToGuiSpace(Vector2 screen, out bool visible)
        {
            Vector2 p = matrix.inverse.MultiplyPoint3x4(screen);
            visible = true;
            foreach (var s in scrolls) { visible &= s.view.Contains(p); p -= s.offset; }
            return p;
        }

        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text ?? "");
        public static void Label(Rect position, GUIContent content, GUIStyle style) => labels.Add(content?.text ?? "");
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        /// <summary>True on the mouse-up inside the rect while GUI.enabled (the event is then used).</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            // A mouse-up inside the rect is enough here; Unity's Button returns true only when the
            // mouse-down also began on that control.
            if (!enabled || e == null || e.type != EventType.MouseUp) return false;
            Vector2 p = ToGuiSpace(e.ScreenMouse, out bool visible);
            if (!visible || !position.Contains(p)) return false;
            e.Use();
            return true;
        }

        /// <summary>A wheel event over the view moves the scroll position 20 units a line, within the content (the event is then used).</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Event e = Event.current;
            // There are no scrollbars to drag here; only the wheel moves the view.
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(ToGuiSpace(e.ScreenMouse, out bool visible)) && visible)
            {
                scrollPosition.x = Math.Max(0f, Math.Min(scrollPosition.x + e.delta.x * 20f, viewRect.width - position.width));
                scrollPosition.y = Math.Max(0f, Math.Min(scrollPosition.y + e.delta.y * 20f, viewRect.height - position.height));
                e.Use();
            }
            scrolls.Add((position, position.position - scrollPosition));
            return scrollPosition;
        }
        public static void EndScrollView() { if (scrolls.Count > 0) scrolls.RemoveAt(scrolls.Count - 1); }
    }
}
