// A plain stand-in of the Unity engine's keyboard input (legacy Input and the Input System): one keyboard, set by the player.
namespace UnityEngine
{
    public enum KeyCode { None = 0 }
    // Contract with the player and the frame loop: the one keyboard's state.
    public static class PlayerKeyboard
    {
        // The player sets a key down or up; it takes effect at the next frame's start.
        public static void SetKey(KeyCode key, bool down) { }
        // Called by the frame loop at the start of each frame: applies the pending changes, computes the
        // pressed/released-this-frame edges and delivers the Input System's events.
        internal static void BeginFrame() { }
        // Keys that went down this frame, in order.
        internal static System.Collections.Generic.IReadOnlyList<KeyCode> PressedThisFrame => System.Array.Empty<KeyCode>();
    }
}
namespace UnityEngine.InputSystem
{
    public class InputControl { }
    public class InputDevice : InputControl { }
    public class Keyboard : InputDevice { }
    public class Gamepad : InputDevice { }
}
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : UnityEngine.InputSystem.InputControl { }
    public class KeyControl : ButtonControl { }
    public class Vector2Control : UnityEngine.InputSystem.InputControl { }
}
namespace UnityEngine.InputSystem.DualShock { public class DualShockGamepad : UnityEngine.InputSystem.Gamepad { } }
namespace UnityEngine.InputSystem.UI { public class InputSystemUIInputModule : UnityEngine.Behaviour { } }
namespace UnityEngine.InputSystem.LowLevel { public struct InputEventPtr { } public struct StateEvent { } }
