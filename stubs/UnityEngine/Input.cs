// A plain stand-in of the Unity engine's keyboard input (legacy Input and the Input System): one keyboard, set by the player.
using System.Collections.Generic;
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27,
        Space = 32, Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
        Help = 315, Print, SysReq, Break, Menu,
    }
    public static class Input
    {
        public static bool GetKey(KeyCode key) => PlayerKeyboard.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => PlayerKeyboard.held.Contains(key) && !PlayerKeyboard.previous.Contains(key);
    }
    // Contract with the player and the frame loop: the one keyboard's state.
    public static class PlayerKeyboard
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool down)> pending = new List<(KeyCode, bool)>();
        static readonly List<KeyCode> pressed = new List<KeyCode>();
        // The player sets a key down or up; it takes effect at the next frame's start.
        public static void SetKey(KeyCode key, bool down) => pending.Add((key, down));
        internal static void Reset() { held.Clear(); previous.Clear(); pending.Clear(); pressed.Clear(); }
        // Called by the frame loop at the start of each frame: applies the pending changes, computes the
        // pressed/released-this-frame edges and delivers the Input System's events.
        internal static void BeginFrame()
        {
            previous.Clear(); previous.UnionWith(held); pressed.Clear();
            var changes = pending.ToArray(); pending.Clear();
            foreach (var (key, down) in changes)
                if (down ? held.Add(key) : held.Remove(key)) InputSystem.InputSystem.DeliverKeyboardState(new HashSet<KeyCode>(held));
            foreach (var (key, down) in changes)
                if (down && held.Contains(key) && !previous.Contains(key) && !pressed.Contains(key)) pressed.Add(key);
        }
        // Keys that went down this frame, in order.
        internal static IReadOnlyList<KeyCode> PressedThisFrame => pressed;
    }
}
namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;
    using UnityEngine.InputSystem.Layouts;
    using UnityEngine.InputSystem.LowLevel;
    public static class InputSystem
    {
        internal static readonly Keyboard keyboard = new Keyboard { added = true, deviceId = 1 };
        public static IReadOnlyList<InputDevice> devices { get; } = new InputDevice[] { keyboard };
        public static event System.Action<InputEventPtr, InputDevice> onEvent;
        internal static void DeliverKeyboardState(HashSet<KeyCode> keys) => onEvent?.Invoke(new InputEventPtr(typeof(StateEvent), keyboard.deviceId, keys), keyboard);
    }
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string layout { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public bool noisy { get; internal set; }
        public bool synthetic { get; internal set; }
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            string full = this.path + "/" + path;
            foreach (InputControl c in device.allControls) if (string.Equals(c.path, full, System.StringComparison.OrdinalIgnoreCase)) return c as TControl;
            return null;
        }
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        /// <summary>
        /// These reads give default (zero) here, where Unity reads the control's state; only
        /// ButtonControl overrides them, so sticks and d-pads always read zero.
        /// </summary>
        public virtual TValue ReadValue() => default;
        public virtual TValue ReadValueFromPreviousFrame() => default;
        public virtual TValue ReadValueFromEvent(InputEventPtr inputEvent) => default;
    }
    public class InputDevice : InputControl
    {
        readonly List<InputControl> controls = new List<InputControl>();
        public InputDevice() { device = this; name = displayName = layout = GetType().Name; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public int deviceId { get; internal set; }
        public InputDeviceDescription description { get; internal set; }
        public IReadOnlyList<InputControl> allControls => controls;
        internal T Add<T>(T control, string controlName) where T : InputControl
        {
            control.name = control.displayName = controlName; control.device = this; control.parent = this; control.layout = typeof(T).Name.Replace("Control", "");
            controls.Add(control);
            return control;
        }
    }
    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputSystem.keyboard;
        /// <summary>
        /// Key controls are added on first access, so allControls holds only keys already read;
        /// Unity's Keyboard has every key control from creation.
        /// </summary>
        KeyControl Key(string controlName, KeyCode code) => TryGetChildControl<KeyControl>(controlName) ?? Add(new KeyControl { keys = new[] { code } }, controlName);
        public KeyControl aKey => Key("a", KeyCode.A);
        public KeyControl cKey => Key("c", KeyCode.C);
        public KeyControl dKey => Key("d", KeyCode.D);
        public KeyControl pKey => Key("p", KeyCode.P);
        public KeyControl rKey => Key("r", KeyCode.R);
        public KeyControl sKey => Key("s", KeyCode.S);
        public KeyControl enterKey => Key("enter", KeyCode.Return);
        public KeyControl numpadEnterKey => Key("numpadEnter", KeyCode.KeypadEnter);
        public KeyControl escapeKey => Key("escape", KeyCode.Escape);
        public KeyControl leftAltKey => Key("leftAlt", KeyCode.LeftAlt);
        public KeyControl rightAltKey => Key("rightAlt", KeyCode.RightAlt);
        public KeyControl leftArrowKey => Key("leftArrow", KeyCode.LeftArrow);
        public KeyControl rightArrowKey => Key("rightArrow", KeyCode.RightArrow);
        public KeyControl upArrowKey => Key("upArrow", KeyCode.UpArrow);
        public KeyControl downArrowKey => Key("downArrow", KeyCode.DownArrow);
        public KeyControl f1Key => Key("f1", KeyCode.F1);
        public KeyControl f2Key => Key("f2", KeyCode.F2);
        public KeyControl f3Key => Key("f3", KeyCode.F3);
        public KeyControl f4Key => Key("f4", KeyCode.F4);
        public KeyControl f5Key => Key("f5", KeyCode.F5);
        public KeyControl f6Key => Key("f6", KeyCode.F6);
        public KeyControl f9Key => Key("f9", KeyCode.F9);
        public KeyControl f10Key => Key("f10", KeyCode.F10);
        public KeyControl f11Key => Key("f11", KeyCode.F11);
        // Either Shift key.
        public ButtonControl shiftKey => TryGetChildControl<ButtonControl>("shift") ?? Add(new ButtonControl { keys = new[] { KeyCode.LeftShift, KeyCode.RightShift }, synthetic = true }, "shift");
    }
    // No pad is connected here: Gamepad.current is null and Gamepad.all is empty.
    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public static IReadOnlyList<Gamepad> all => System.Array.Empty<Gamepad>();
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl rightStickButton { get; }
        public Gamepad()
        {
            ButtonControl B(string n) => Add(new ButtonControl(), n);
            dpad = Add(new DpadControl(), "dpad"); leftStick = Add(new StickControl(), "leftStick"); rightStick = Add(new StickControl(), "rightStick");
            buttonSouth = B("buttonSouth"); buttonNorth = B("buttonNorth"); buttonEast = B("buttonEast"); buttonWest = B("buttonWest");
            leftShoulder = B("leftShoulder"); rightShoulder = B("rightShoulder"); leftTrigger = B("leftTrigger"); rightTrigger = B("rightTrigger");
            selectButton = B("select"); startButton = B("start"); rightStickButton = B("rightStickPress");
        }
        /// <summary>
        /// Does nothing, where Unity sends the rumble command to the pad.
        /// </summary>
        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
    }
    public class Joystick : InputDevice { }
    public class Pointer : InputDevice { }
    public class Mouse : Pointer { }
    public class Pen : Pointer { }
    public class Touchscreen : Pointer { }
}
namespace UnityEngine.InputSystem.Controls
{
    using UnityEngine.InputSystem.LowLevel;
    public class AxisControl : InputControl<float> { }
    // Reads the keyboard keys it stands for (none for a pad's buttons).
    public class ButtonControl : AxisControl
    {
        internal KeyCode[] keys = System.Array.Empty<KeyCode>();
        static float Any(KeyCode[] keys, HashSet<KeyCode> state) => System.Array.Exists(keys, state.Contains) ? 1f : 0f;
        public override float ReadValue() => Any(keys, PlayerKeyboard.held);
        public override float ReadValueFromPreviousFrame() => Any(keys, PlayerKeyboard.previous);
        public override float ReadValueFromEvent(InputEventPtr inputEvent) => inputEvent.keys != null && inputEvent.deviceId == device.deviceId ? Any(keys, inputEvent.keys) : 0f;
        public bool isPressed => ReadValue() >= .5f;
        public bool wasPressedThisFrame => isPressed && ReadValueFromPreviousFrame() < .5f;
    }
    public class KeyControl : ButtonControl { }
    public class Vector2Control : InputControl<Vector2> { }
    public class StickControl : Vector2Control { }
    public class DpadControl : Vector2Control { }
}
namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string capabilities { get; set; }
    }
}
namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { }
    public class DualSenseGamepadHID : DualShockGamepad
    {
        public bool SetMotorSpeedsAndLightBarColor(float? lowFrequency, float? highFrequency, Color? color) => true;
    }
}
namespace UnityEngine.InputSystem.UI { public class InputSystemUIInputModule : UnityEngine.Behaviour { } }
namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputEventPtr
    {
        readonly System.Type type;
        internal readonly int deviceId;
        // The keyboard's keys that are down after this event.
        internal readonly HashSet<KeyCode> keys;
        internal InputEventPtr(System.Type type, int deviceId, HashSet<KeyCode> keys) { this.type = type; this.deviceId = deviceId; this.keys = keys; }
        public bool IsA<TOtherEvent>() where TOtherEvent : struct => type == typeof(TOtherEvent);
    }
    public struct StateEvent { }
}
