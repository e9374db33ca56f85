// A plain stand-in of the Unity engine's immediate-mode GUI: it records the text drawn each frame.
using System.Collections.Generic;
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        static GUISkin current = GUISkin.Default;
        public static GUISkin skin { get => current; set => current = value ?? GUISkin.Default; }
        public static void Label(Rect position, string text, GUIStyle style) => GUIFrame.Record(text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIFrame.Record(content?.text, position);
        public static void Box(Rect position, string text) => GUIFrame.Record(text, position);
        public static void Box(Rect position, string text, GUIStyle style) => GUIFrame.Record(text, position);
        /// <summary>
        /// Always returns false, so a click never reaches the caller; Unity returns true on the
        /// frame the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) { GUIFrame.Record(text, position); return false; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { GUIFrame.Record(content?.text, position); return false; }
        /// <summary>
        /// Draws nothing, where Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }
        /// <summary>
        /// Nothing is clipped or offset here; Unity's group clips its contents and moves their
        /// origin to the group's corner.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        internal static void ResetState() { color = Color.white; enabled = true; depth = 0; matrix = Matrix4x4.identity; current = GUISkin.Default; GUIUtility.nextControlID = 1; }
    }
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        /// <summary>
        /// Always false, unlike Unity, which returns true when the button is clicked.
        /// </summary>
        public static bool Button(string text) { GUIFrame.Record(text, null); return false; }
        /// <summary>
        /// Returns value unchanged, whereas Unity flips it when the toggle is clicked.
        /// </summary>
        public static bool Toggle(bool value, string text, GUIStyle style = null) { GUIFrame.Record(text, null); return value; }
        /// <summary>
        /// Returns selected unchanged, whereas Unity returns the clicked cell's index.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount) { foreach (var t in texts) GUIFrame.Record(t, null); return selected; }
    }
    public static class GUIUtility
    {
        public static int hotControl;
        internal static int nextControlID = 1;
        /// <summary>
        /// Hint, focus and position are ignored: the ID only counts up from 1 after each reset,
        /// unlike Unity, where the ID depends on the hint.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus, Rect position) => nextControlID++;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
    }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }
    public class GUIStyleState { public Color textColor = Color.black; }
    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        // Style by name from the current skin, as in GUILayout.Toggle(on, "text", "Button").
        public static implicit operator GUIStyle(string str) => GUI.skin.Named(str);
        // Measured without a font rasterizer: 0.55 x the font size per character, 1.2 x per line.
        float Size => fontSize > 0 ? fontSize : 13;
        public Vector2 CalcSize(GUIContent content)
        {
            int longest = 0, lines = 0;
            foreach (var line in (content.text ?? "").Split('\n')) { longest = System.Math.Max(longest, line.Length); lines++; }
            return new Vector2(0.55f * Size * longest + padding.horizontal, 1.2f * Size * lines + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = System.Math.Max(1f, (width - padding.horizontal) / (0.55f * Size));
            int lines = 0;
            foreach (var line in (content.text ?? "").Split('\n')) lines += wordWrap ? System.Math.Max(1, (int)System.Math.Ceiling(line.Length / perLine)) : 1;
            return 1.2f * Size * lines + padding.vertical;
        }
    }
    public class GUISkin
    {
        internal static readonly GUISkin Default = new GUISkin();
        public Font font = Font.Builtin;
        public GUIStyle label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2), normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = { textColor = Color.white } };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, padding = new RectOffset(4, 4, 4, 4), normal = { textColor = Color.white } };
        public GUIStyle toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 3), normal = { textColor = Color.white } };
        internal GUIStyle Named(string name) => name?.ToLowerInvariant() switch { "label" => label, "button" => button, "box" => box, "toggle" => toggle, _ => GUIStyle.none };
    }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Keyboard = 1, Passive }
    public class Font : Object
    {
        // The engine's built-in default font (what Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") gives).
        internal static readonly Font Builtin = new Font("LegacyRuntime");
        Material mat;
        public Font() { }
        public Font(string name) { this.name = name; }
        // Nothing is rasterized: the glyph material exists only so that text renderers can copy it.
        public Material material { get => mat ??= new Material(Shader.Find("Sprites/Default")); set => mat = value; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames[0]);
        // Contract with Resources.Load: a .ttf file (only its name is read).
        internal static Font LoadTtf(string file) => new Font(System.IO.Path.GetFileNameWithoutExtension(file));
    }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public class Event
    {
        // Outside the frame's OnGUI passes this is a Repaint event, so that drawing code called there doesn't throw.
        public static Event current { get; set; } = new Event(EventType.Repaint);
        public EventType type { get; set; }
        public EventType rawType { get; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool alt { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        internal Event(EventType type) { this.type = rawType = type; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }
    // Contract with the frame loop and the player: runs one frame's OnGUI passes and keeps their record.
    public static class GUIFrame
    {
        // The text that the last frame's OnGUI drew, in draw order.
        public static IReadOnlyList<string> LastRecord { get; private set; } = System.Array.Empty<string>();
        static List<string> record;
        static string lastText;
        static Rect? lastRect;
        // Called by the controls that show text. Only the Repaint pass records. A line drawn again over
        // itself (shadow and outline copies of one label) is kept once.
        internal static void Record(string text, Rect? position)
        {
            if (record == null || string.IsNullOrEmpty(text)) return;
            if (text == lastText && position is Rect a && lastRect is Rect b && a.x < b.x + b.width && b.x < a.x + a.width && a.y < b.y + b.height && b.y < a.y + a.height) return;
            record.Add(text); lastText = text; lastRect = position;
        }
        // Calls invokeOnGUI once with a Repaint event, then once per key pressed this frame with a KeyDown event.
        internal static void Run(System.Action invokeOnGUI)
        {
            var drawn = new List<string>();
            try
            {
                record = drawn; lastText = null; lastRect = null;
                GUI.ResetState(); Event.current = new Event(EventType.Repaint);
                invokeOnGUI();
                record = null;
                bool alt = Held(KeyCode.LeftAlt) || Held(KeyCode.RightAlt), shift = Held(KeyCode.LeftShift) || Held(KeyCode.RightShift);
                bool control = Held(KeyCode.LeftControl) || Held(KeyCode.RightControl);
                foreach (var key in PlayerKeyboard.PressedThisFrame)
                {
                    GUI.ResetState();
                    Event.current = new Event(EventType.KeyDown) { keyCode = key, character = Character(key, shift), alt = alt, shift = shift, control = control };
                    invokeOnGUI();
                }
            }
            finally { record = null; LastRecord = drawn; GUI.ResetState(); Event.current = new Event(EventType.Repaint); }
        }
        static bool Held(KeyCode key) => Input.GetKey(key);
        static char Character(KeyCode key, bool shift) =>
            key >= KeyCode.A && key <= KeyCode.Z ? (char)((shift ? 'A' : 'a') + (key - KeyCode.A))
            : key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? (char)('0' + (key - KeyCode.Alpha0))
            : key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9 ? (char)('0' + (key - KeyCode.Keypad0))
            : key == KeyCode.Space ? ' ' : key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : '\0';
    }
}
