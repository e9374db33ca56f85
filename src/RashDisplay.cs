using UnityEngine;
using UnityEngine.InputSystem;
// Startup-scene display routing: the game stays inside a centred, undistorted
// 16:9 rectangle, so its 4:3 raster is only pixel-upscaled.
public sealed class RashDisplay : MonoBehaviour
{
    // Route the global Alt+Enter shortcut without moving the GUI one-shot event
    // into late-frame code. Also receive the matching low level keyboard event
    // and consume exactly one press per held chord.
    static bool queued;
    static bool enterHeld;
    static UnityEngine.InputSystem.Keyboard eventKeyboard;
    static float suppressEnterUntil;
    /// <summary>
    /// Menu Enter is also ignored while either Alt is held, not only during the .6 s window.
    /// </summary>
    public static bool SuppressMenuEnter => Time.realtimeSinceStartup < suppressEnterUntil || AltHeld;
    static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
        || (Keyboard.current != null && (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed));
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void InitializeShortcut()
    {
        queued = enterHeld = false; suppressEnterUntil = 0f; eventKeyboard = null;
        // Remove before adding so repeated initialisation never registers the handler twice.
        InputSystem.onEvent -= KeyboardEvent; InputSystem.onEvent += KeyboardEvent;
    }
    static void KeyboardEvent(UnityEngine.InputSystem.LowLevel.InputEventPtr evt, InputDevice device)
    {
        if (!(device is Keyboard keyboard) || !evt.IsA<UnityEngine.InputSystem.LowLevel.StateEvent>()) return;
        // A newly seen keyboard starts with its Enter state released.
        if (eventKeyboard != keyboard) { eventKeyboard = keyboard; enterHeld = false; }
        bool alt = keyboard.leftAltKey.ReadValueFromEvent(evt) > .5f || keyboard.rightAltKey.ReadValueFromEvent(evt) > .5f;
        bool enter = keyboard.enterKey.ReadValueFromEvent(evt) > .5f || keyboard.numpadEnterKey.ReadValueFromEvent(evt) > .5f;
        // Fires only on Enter's transition to down while Alt is down. enterHeld follows Enter
        // regardless of Alt, so holding Enter and then pressing Alt does not fire.
        if (alt && enter && !enterHeld) queued = true;
        enterHeld = enter;
    }
    public static bool ConsumeFullscreenChord()
    {
        // Any of the three sources counts. queued is always cleared, so one chord toggles once
        // even if several sources saw it.
        bool pressed = queued || ShortcutPressed(Keyboard.current)
            || AltHeld && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter));
        queued = false;
        // The .6 s window keeps the same Enter from also activating a menu item.
        if (pressed) suppressEnterUntil = Time.realtimeSinceStartup + .6f;
        return pressed;
    }
    public static void ConsumeGuiShortcut(Event evt)
    {
        if (evt == null || (evt.type != EventType.KeyDown && evt.type != EventType.KeyUp) || (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter))
            return;
        if (evt.alt)
        {
            suppressEnterUntil = Time.realtimeSinceStartup + .6f;
            evt.Use();
        }
        // mm13 Buttons also respond to GUI KeyCode.Return. Swallow the whole
        // matching GUI pair while either Alt is held; otherwise about.rad can
        // leave and the fullscreen press selects Completed Missions at once.
        else if (SuppressMenuEnter) evt.Use();
    }
    public static Rect Viewport(float width, float height)
    {
        // Largest 16:9 rectangle that fits, centred. Example: 1920x1200 gives 1920x1080 offset 60
        // down; 1280x1024 gives 1280x720 offset 152.
        float fittedWidth = Mathf.Min(width, height * 16f / 9f), fittedHeight = fittedWidth * 9f / 16f;
        return new Rect((width - fittedWidth) * .5f, (height - fittedHeight) * .5f, fittedWidth, fittedHeight);
    }
    public void LayoutNow()
    {
        var canvasTransform = (RectTransform)transform;
        Rect area = Viewport(Screen.width, Screen.height);
        // Anchors are fractions of the screen; zeroed offsets make the canvas match them exactly.
        canvasTransform.anchorMin = new Vector2(area.x / Screen.width, area.y / Screen.height);
        canvasTransform.anchorMax = new Vector2(area.xMax / Screen.width, area.yMax / Screen.height);
        canvasTransform.offsetMin = canvasTransform.offsetMax = Vector2.zero;
    }
    /// <summary>
    /// Runs every frame so resolution or window changes are followed at once.
    /// </summary>
    void LateUpdate() => LayoutNow();
    public static bool ShortcutPressed(Keyboard k)
    { return k != null && (k.leftAltKey.isPressed || k.rightAltKey.isPressed ||
        k.leftAltKey.wasPressedThisFrame || k.rightAltKey.wasPressedThisFrame) &&
        (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame); }
    public static bool FullscreenShortcut()
    {
        if (!ConsumeFullscreenChord()) return false;
        ToggleFullscreen();
        return true;
    }
    public static void ToggleFullscreen() => RashDisplayOptions.Toggle();
}
public static class RashDisplayOptions
{
    public const string ResolutionKey = "KICKSTAND_DISPLAY_SIZE", ModeKey = "KICKSTAND_DISPLAY_FULLSCREEN";
    // The second entry is Steam Deck's native 16:10 panel. The remaining 16:9
    // rasters fill fullscreen; the bars are intentional rather than stretched.
    public static readonly Vector2Int[] Sizes = { new Vector2Int(1280, 720), new Vector2Int(1280, 800), new Vector2Int(1366, 768),
        new Vector2Int(1600, 900), new Vector2Int(1920, 1080), new Vector2Int(2560, 1440), new Vector2Int(3840, 2160) };
    /// <summary>
    /// Default index 4 is 1920x1080; an out-of-range stored value is clamped.
    /// </summary>
    public static int Selection => Mathf.Clamp(PlayerPrefs.GetInt(ResolutionKey, 4), 0, Sizes.Length - 1);
    public static Vector2Int Size => Sizes[Selection];
    /// <summary>
    /// Fullscreen unless a 0 has been saved.
    /// </summary>
    public static bool Fullscreen => PlayerPrefs.GetInt(ModeKey, 1) != 0;
    public static string ResolutionLabel => "DISPLAY: " + Size.x + " X " + Size.y + (Selection == 1 ? " (DECK)" : "");
    public static string ModeLabel => "SCREEN: " + (Fullscreen ? "FULLSCREEN" : "WINDOWED");
    /// <summary>
    /// A negative direction adds Length - 1, which steps back one with wrap-around; zero and
    /// positive step forward.
    /// </summary>
    public static void Cycle(int direction) { PlayerPrefs.SetInt(ResolutionKey, (Selection + (direction < 0 ? Sizes.Length - 1 : 1)) % Sizes.Length); PlayerPrefs.Save(); Apply(); }
    /// <summary>
    /// Outside the Editor the live screen state decides, so a mode changed elsewhere is still
    /// flipped correctly.
    /// </summary>
    public static void Toggle() { bool fullscreen = Application.isEditor ? Fullscreen : Screen.fullScreen; PlayerPrefs.SetInt(ModeKey, !fullscreen ? 1 : 0); PlayerPrefs.Save(); Apply(); }
    public static void Apply()
    {
        // The Editor owns its window; changing its raster or mode from a
        // Startup preference would fight it.
        if (Application.isEditor) return;
        var size = Size;
        Screen.SetResolution(size.x, size.y, Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Restore() { if (PlayerPrefs.HasKey(ResolutionKey) || PlayerPrefs.HasKey(ModeKey)) Apply(); }
}
