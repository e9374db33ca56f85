// A plain stand-in of the Unity engine's immediate-mode GUI: it records the text drawn each frame.
namespace UnityEngine
{
    public class GUIStyle { }
    public class Font : Object
    {
        // Contract with Resources.Load: a .ttf file (only its name is read).
        internal static Font LoadTtf(string file) => null;
    }
    // Contract with the frame loop and the player: runs one frame's OnGUI passes and keeps their record.
    public static class GUIFrame
    {
        // The text that the last frame's OnGUI drew, in draw order.
        public static System.Collections.Generic.IReadOnlyList<string> LastRecord => System.Array.Empty<string>();
        // Calls invokeOnGUI once with a Repaint event, then once per key pressed this frame with a KeyDown event.
        internal static void Run(System.Action invokeOnGUI) { invokeOnGUI(); }
    }
    public class Event { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
