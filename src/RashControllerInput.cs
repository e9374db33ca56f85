using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public sealed class RashControllerInput
{
    public bool KeyboardActive { get; private set; } = true;
    [Serializable]
    public class Profile
    {
        public string brake;
        public string gas;
        public string attack;
        public string start;
        public string movement;
        public Vector2 right = Vector2.right;
        public Vector2 up = Vector2.up;
    }
    private InputDevice active;
    private InputDevice setupDevice;
    private Profile setup;
    private int phase;
    private bool released;
    private bool consume;
    private bool previousConnected;
    private Vector2 padMovement;
    private Vector2 previousDirections;
    private bool gas, brake, attack, menuSelect, menuBack;
    private float throttleAmount, brakeAmount;
    private bool kick, upper, upperHeld, nitro, gesture, horn, artToggle;
    private (int, RashStrike) sideAttack;
    private readonly Dictionary<int, Profile> profiles = new Dictionary<int, Profile>();
    private readonly float[] repeatAt = new float[4];
    private readonly HashSet<KeyCode> edges = new HashSet<KeyCode>();
    private static readonly KeyCode[] KeyboardActions = {
        KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.LeftArrow, KeyCode.RightArrow,
        KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.KeypadEnter,
        KeyCode.Escape, KeyCode.P, KeyCode.R, KeyCode.F1, KeyCode.F2,
        KeyCode.F4, KeyCode.F5, KeyCode.F6
    };
    /// <summary>
    /// Holding S always gives full throttle. Pad throttle counts only when the pad is active and
    /// setup is not running.
    /// </summary>
    public float Throttle { get { return KeyboardHeld(KeyCode.S) ? 1f : (KeyboardActive || SetupActive ? 0f : throttleAmount); } }
    public float Brake { get { return KeyboardHeld(KeyCode.A) ? 1f : (KeyboardActive || SetupActive ? 0f : brakeAmount); } }
    // PlayStation's triggers rest with a tiny residual while full travel still
    // crosses this curve at 1, so idle drift is dead and crawl has length.
    public static float TriggerResponse(float raw, bool braking = false) { return Mathf.InverseLerp(0.03f, 0.98f, raw); }
    public bool ModernLayout { get { return !KeyboardActive && active is Gamepad && !SetupActive; } }
    internal (int West, RashStrike Attack) SideAttack { get { return ModernLayout ? sideAttack : default((int, RashStrike)); } }
    internal static (int, RashStrike) ReadSideAttack(bool westPressed, bool eastPressed, float vertical)
    {
        if (!westPressed && !eastPressed) return default((int, RashStrike));
        // Vertical above 0.5 is high and below -0.5 is low. West gives -1, east 1, and west wins
        // if both are pressed.
        RashStrike attack = vertical > 0.5f ? RashStrike.Backhand : (vertical < -0.5f ? RashStrike.Kick : RashStrike.Punch);
        return (westPressed ? -1 : 1, attack);
    }
    public bool KickPressed { get { return ModernLayout && kick; } }
    public bool UpperAttackPressed { get { return ModernLayout && upper; } }
    public bool UpperAttackHeld { get { return ModernLayout && upperHeld; } }
    public bool NitroPressed { get { return ModernLayout && nitro; } }
    public bool GesturePressed { get { return ModernLayout && gesture; } }
    public bool HornPressed { get { return ModernLayout && horn; } }
    public bool ArtTogglePressed { get { return ModernLayout && artToggle; } }
    public bool SelectPressed { get { return KeyboardDown(KeyCode.A) || KeyboardDown(KeyCode.Return) || KeyboardDown(KeyCode.KeypadEnter) || (!KeyboardActive && menuSelect); } }
    public bool BackPressed { get { return KeyboardDown(KeyCode.D) || KeyboardDown(KeyCode.Escape) || (!KeyboardActive && menuBack); } }
    public RashInputFamily PromptFamily {
        get {
            if(KeyboardActive || active == null) return RashInputFamily.Keyboard;
            // "Dual" in the layout or a Sony manufacturer means PlayStation prompts. Other
            // gamepads get Xbox, and non-gamepad devices Genesis.
            if(active is Gamepad)
                return active.layout.IndexOf("Dual", StringComparison.OrdinalIgnoreCase) >= 0 || (active.description.manufacturer ?? "").IndexOf("Sony", StringComparison.OrdinalIgnoreCase) >= 0
                    ? RashInputFamily.PlayStation : RashInputFamily.Xbox;
            return RashInputFamily.Genesis;
        }
    }
    public RashInputPrompts Prompts { get { return new RashInputPrompts(PromptFamily); } }
    public Gamepad ActiveGamepad {
        get {
            Gamepad pad = active as Gamepad;
            // Falls back to Gamepad.current when the active device is not a gamepad or is removed.
            // The result can still be null.
            return pad == null || !pad.added ? Gamepad.current : pad;
        }
    }
    private static KeyControl KeyboardKey(KeyCode key) {
        var keyboard = Keyboard.current;
        if(keyboard == null) return null;
        switch(key) {
            case KeyCode.A: return keyboard.aKey;
            case KeyCode.S: return keyboard.sKey;
            case KeyCode.D: return keyboard.dKey;
            case KeyCode.P: return keyboard.pKey;
            case KeyCode.R: return keyboard.rKey;
            case KeyCode.LeftArrow: return keyboard.leftArrowKey;
            case KeyCode.RightArrow: return keyboard.rightArrowKey;
            case KeyCode.UpArrow: return keyboard.upArrowKey;
            case KeyCode.DownArrow: return keyboard.downArrowKey;
            case KeyCode.Return: return keyboard.enterKey;
            case KeyCode.KeypadEnter: return keyboard.numpadEnterKey;
            case KeyCode.Escape: return keyboard.escapeKey;
            case KeyCode.F1: return keyboard.f1Key;
            case KeyCode.F2: return keyboard.f2Key;
            case KeyCode.F4: return keyboard.f4Key;
            case KeyCode.F5: return keyboard.f5Key;
            case KeyCode.F6: return keyboard.f6Key;
            default: return null;
        }
    }
    private static bool KeyboardHeld(KeyCode key) { return Input.GetKey(key) || (KeyboardKey(key)?.isPressed ?? false); }
    /// <summary>
    /// While RashDisplay.SuppressMenuEnter is set, both Enter keys never report a press.
    /// </summary>
    private static bool KeyboardDown(KeyCode key) { return (!RashDisplay.SuppressMenuEnter || (key != KeyCode.Return && key != KeyCode.KeypadEnter)) && (Input.GetKeyDown(key) || (KeyboardKey(key)?.wasPressedThisFrame ?? false)); }
    public bool SetupActive { get; private set; }
    public bool Disconnected { get; private set; }
    public int SetupPhase { get { return phase; } }
    public string DeviceName { get { return setupDevice?.displayName ?? active?.displayName ?? "USB CONTROLLER"; } }
    /// <summary>
    /// Clamped because phase reaches 6 when setup completes.
    /// </summary>
    public string SetupPrompt { get { return new[] { "PRESS A FOR BRAKE", "PRESS B FOR ACCELERATE", "PRESS C FOR ATTACK", "PRESS START", "HOLD RIGHT", "HOLD UP" }[Mathf.Clamp(phase, 0, 5)]; } }
    public Vector2 StuntStick { get { return !KeyboardActive && ModernLayout && active is Gamepad stuntPad ? stuntPad.leftStick.ReadValue() : Movement; } }
    public Vector2 Movement { get {
        Vector2 keyboard = new Vector2((KeyboardHeld(KeyCode.RightArrow) ? 1 : 0) - (KeyboardHeld(KeyCode.LeftArrow) ? 1 : 0), (KeyboardHeld(KeyCode.UpArrow) ? 1 : 0) - (KeyboardHeld(KeyCode.DownArrow) ? 1 : 0));
        return KeyboardActive ? keyboard : padMovement;
    } }
    public bool Held(KeyCode key) { return KeyboardHeld(key) || (!KeyboardActive && ((key == KeyCode.S && gas) || (key == KeyCode.A && brake) || (key == KeyCode.D && attack))); }
    public bool Down(KeyCode key) { return KeyboardDown(key) || (!KeyboardActive && edges.Contains(key)); }
    private static bool Candidate(InputDevice d) {
        return d.added && d.enabled && !(d is Keyboard) && !(d is Mouse) && !(d is Pen) && !(d is Touchscreen) &&
            (d is Gamepad || d is Joystick || (d.description.interfaceName == "HID" && FindMovement(d) != null));
    }
    private static Vector2Control FindMovement(InputDevice d) {
        if (d is Gamepad g) return g.dpad.ReadValue().sqrMagnitude > 0.1f ? g.dpad : g.leftStick;
        Vector2Control best = null; float bestLength = -1f;
        // This picks the most deflected non-noisy 2D control. At rest the first one found wins,
        // because only a strictly greater length replaces it.
        foreach (InputControl c in d.allControls) if (c is Vector2Control v && !c.noisy) {
            float length = v.ReadValue().sqrMagnitude; if (length > bestLength) { bestLength = length; best = v; }
        }
        return best;
    }
    private static ButtonControl Pressed(InputDevice d) {
        // Synthetic, noisy and d-pad direction buttons are skipped so directions are never
        // recorded as action buttons.
        foreach (InputControl c in d.allControls) if (c is ButtonControl b && !b.synthetic && !b.noisy && !(b.parent is DpadControl) && b.wasPressedThisFrame) return b;
        return null;
    }
    private static bool Neutral(InputDevice d) {
        foreach (InputControl c in d.allControls) if (c is ButtonControl b && !b.synthetic && !b.noisy && b.isPressed) return false;
        Vector2Control m = FindMovement(d);
        return m == null || m.ReadValue().sqrMagnitude < 0.1f;
    }
    /// <summary>
    /// The path is stored relative to the device. For example "/Joystick/trigger" under "/Joystick"
    /// becomes "trigger", which still resolves after reconnecting.
    /// </summary>
    private static string Relative(InputControl c) { return c.path.Substring(c.device.path.Length + 1); }
    /// <summary>
    /// The key hashes the device description, so the same model keeps its mapping across
    /// reconnects. Two identical controllers share one mapping.
    /// </summary>
    private static string ProfileKey(InputDevice d) { string s = d.description.interfaceName + "|" + d.description.manufacturer + "|" + d.description.product + "|" + d.description.capabilities; using (var sha = System.Security.Cryptography.SHA256.Create()) return "RASH_PAD_" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-", ""); }
    /// <summary>
    /// deviceId changes per connection, so it only keys the in-memory cache. A missing mapping is
    /// cached as null, so PlayerPrefs is read once per device.
    /// </summary>
    private Profile Saved(InputDevice d) { if (profiles.TryGetValue(d.deviceId, out Profile p)) return p; string json = PlayerPrefs.GetString(ProfileKey(d), ""); p = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<Profile>(json); profiles[d.deviceId] = p; return p; }
    private static ButtonControl Button(InputDevice d, string path) { return string.IsNullOrEmpty(path) ? null : d.TryGetChildControl<ButtonControl>(path); }
    public void BeginSetup(InputDevice device = null) { SetupActive = true; phase = 0; setup = new Profile(); setupDevice = device; released = false; padMovement = Vector2.zero; throttleAmount = brakeAmount = 0f; gas = brake = attack = false; edges.Clear(); }
    public void CancelSetup() { SetupActive = false; consume = true; }
    private void PollSetup() {
        if (KeyboardDown(KeyCode.Escape)) { CancelSetup(); return; }
        // Unplugging mid-setup restarts from brake.
        if (setupDevice != null && !setupDevice.added) { setupDevice = null; phase = 0; setup = new Profile(); released = false; }
        // The first press on any candidate both selects the device and records brake, jumping
        // straight to phase 1.
        if (setupDevice == null) foreach (InputDevice d in InputSystem.devices) if (Candidate(d) && Pressed(d) != null) { setupDevice = d; setup.brake = Relative(Pressed(d)); phase = 1; released = false; return; }
        if (setupDevice == null) return;
        // Each step waits for every button to be released and the movement control to centre, so
        // one press cannot fill two slots.
        if (!released) { if (Neutral(setupDevice)) released = true; return; }
        if (phase < 4) {
            ButtonControl pressed = Pressed(setupDevice); if (pressed == null) return;
            // A button already bound is ignored, keeping every action on a distinct button.
            string path = Relative(pressed); if (path == setup.brake || path == setup.gas || path == setup.attack || path == setup.start) return;
            if (phase == 0) setup.brake = path; else if (phase == 1) setup.gas = path; else if (phase == 2) setup.attack = path; else setup.start = path;
        } else {
            // A squared length of 0.5 needs about 0.71 deflection.
            Vector2Control m = FindMovement(setupDevice); if (m == null) return; Vector2 v = m.ReadValue(); if (v.sqrMagnitude < 0.5f) return;
            // Up must come from the same control as right and be near perpendicular. |dot| ≤ 0.3
            // allows roughly 72.5° to 107.5° from right.
            if (phase == 4) { setup.movement = Relative(m); setup.right = v.normalized; } else { if (Relative(m) != setup.movement || Mathf.Abs(Vector2.Dot(v.normalized, setup.right)) > 0.3f) return; setup.up = v.normalized; }
        }
        phase++; released = false; if (phase < 6) return;
        PlayerPrefs.SetString(ProfileKey(setupDevice), JsonUtility.ToJson(setup)); PlayerPrefs.Save(); profiles[setupDevice.deviceId] = setup; active = setupDevice; SetupActive = false; consume = true; previousDirections = Vector2.zero;
    }

    public void Poll(bool offerGenericSetup = false, bool menuMode = false) {
        sideAttack = default((int, RashStrike));
        // Every per-frame output is cleared first, so any early return below leaves no stale
        // input.
        edges.Clear(); throttleAmount = brakeAmount = 0f; gas = brake = attack = menuSelect = menuBack = false; kick = upper = upperHeld = nitro = gesture = horn = artToggle = false; padMovement = Vector2.zero; Disconnected = false;
        if (SetupActive) { PollSetup(); return; }
        bool keyboardPressed = false;
        foreach (KeyCode code in KeyboardActions) if (KeyboardDown(code) || KeyboardHeld(code)) { keyboardPressed = true; break; }
        if (keyboardPressed) KeyboardActive = true;
        // Disconnected is raised for one frame only, and only if a device was present last frame
        // and the keyboard is not in use.
        if (active != null && (!active.added || !active.enabled)) { Disconnected = previousConnected && !KeyboardActive; active = null; previousDirections = Vector2.zero; }
        foreach (InputDevice d in InputSystem.devices) if (Candidate(d)) {
            Vector2Control m = FindMovement(d); bool intentional = Pressed(d) != null || (m != null && m.ReadValue().sqrMagnitude > 0.15f) || (d is Gamepad pad && (pad.leftTrigger.ReadValue() > 0.06f || pad.rightTrigger.ReadValue() > 0.06f));
            // The first candidate is adopted when nothing is active. After that, the last device
            // enumerated with deliberate input wins.
            if (active == null || intentional) active = d;
            // Setup is offered only for non-gamepad devices with no saved mapping that press a
            // button, and never on a frame with keyboard input.
            if (offerGenericSetup && !keyboardPressed && !(d is Gamepad) && Saved(d) == null && Pressed(d) != null) { BeginSetup(d); return; }
        }
        previousConnected = active != null;
        if (active == null) return;
        // After setup ends or is cancelled, all pad input is swallowed until the device is
        // neutral, so the finishing press does not also act in game.
        if (consume) { if (Neutral(active)) consume = false; return; }
        ButtonControl gasButton, brakeButton, attackButton, startButton;
        Profile profile = Saved(active);
        // Projecting onto the recorded right and up undoes swapped or inverted axes. With right
        // recorded as (0,-1), a stick reading (0,-1) gives x=1.
        if (profile != null) { gasButton = Button(active, profile.gas); brakeButton = Button(active, profile.brake); attackButton = Button(active, profile.attack); startButton = Button(active, profile.start); Vector2 stick = active.TryGetChildControl<Vector2Control>(profile.movement)?.ReadValue() ?? Vector2.zero; padMovement = new Vector2(Vector2.Dot(stick, profile.right), Vector2.Dot(stick, profile.up)); }
        else {
            Gamepad pad = active as Gamepad; if (pad == null) return;
            gasButton = pad.rightTrigger; brakeButton = pad.leftTrigger; attackButton = pad.buttonEast; startButton = pad.startButton;
            padMovement = pad.dpad.ReadValue().sqrMagnitude > 0.1f ? pad.dpad.ReadValue() : pad.leftStick.ReadValue();
        }
        // Clamped to unit length, then a 0.2 dead zone.
        padMovement = Vector2.ClampMagnitude(padMovement, 1f); if (padMovement.magnitude < 0.2f) padMovement = Vector2.zero;
        // Gamepads always use South/East for menus. Mapped devices reuse brake for select and
        // attack for back.
        ButtonControl selectButton = active is Gamepad selectPad ? selectPad.buttonSouth : brakeButton;
        ButtonControl backButton = active is Gamepad backPad ? backPad.buttonEast : attackButton;
        menuSelect = (selectButton?.wasPressedThisFrame == true) || (startButton?.wasPressedThisFrame == true);
        menuBack = backButton?.wasPressedThisFrame == true;
        bool modernPressed = false;
        if (active is Gamepad modernPad && !menuMode) { modernPressed = modernPad.buttonSouth.wasPressedThisFrame || modernPad.buttonNorth.wasPressedThisFrame || modernPad.buttonWest.wasPressedThisFrame || modernPad.leftShoulder.wasPressedThisFrame || modernPad.rightShoulder.wasPressedThisFrame || modernPad.selectButton.wasPressedThisFrame || modernPad.rightStickButton.wasPressedThisFrame; artToggle = modernPad.selectButton.wasPressedThisFrame; kick = modernPad.buttonSouth.wasPressedThisFrame; upper = modernPad.buttonNorth.wasPressedThisFrame; upperHeld = modernPad.buttonNorth.isPressed; sideAttack = ReadSideAttack(modernPad.buttonWest.wasPressedThisFrame, modernPad.buttonEast.wasPressedThisFrame, padMovement.y); nitro = modernPad.rightStickButton.wasPressedThisFrame; gesture = modernPad.leftShoulder.wasPressedThisFrame; horn = modernPad.rightShoulder.wasPressedThisFrame; }
        throttleAmount = TriggerResponse(gasButton?.ReadValue() ?? 0f);
        brakeAmount = TriggerResponse(brakeButton?.ReadValue() ?? 0f, true);
        // 0.0625 is 0.25 squared, so movement must change by more than 0.25 since last frame. A
        // stick resting off-centre then cannot take control back from the keyboard.
        bool directionEdge = (padMovement - previousDirections).sqrMagnitude > 0.0625f;
        // Any keyboard action this frame wins. The pad takes over only on deliberate pad input.
        if (!keyboardPressed && (throttleAmount > 0.015f || brakeAmount > 0.015f || gasButton?.wasPressedThisFrame == true || brakeButton?.wasPressedThisFrame == true || attackButton?.wasPressedThisFrame == true || startButton?.wasPressedThisFrame == true || menuSelect || menuBack || modernPressed || (padMovement.sqrMagnitude > 0.0625f && directionEdge))) KeyboardActive = false;
        gas = throttleAmount > 0.015f; brake = brakeAmount > 0.015f; attack = attackButton?.isPressed == true;
        if (!menuMode && gasButton?.wasPressedThisFrame == true) edges.Add(KeyCode.S);
        // In menus the A edge follows menu select rather than the brake button.
        if (menuMode ? menuSelect : brakeButton?.wasPressedThisFrame == true) edges.Add(KeyCode.A);
        if (menuMode ? menuBack : attackButton?.wasPressedThisFrame == true) edges.Add(KeyCode.D);
        if (startButton?.wasPressedThisFrame == true) edges.Add(KeyCode.Return);
        float[] values = { -padMovement.x, padMovement.x, padMovement.y, -padMovement.y };
        float[] prior = { -previousDirections.x, previousDirections.x, previousDirections.y, -previousDirections.y };
        KeyCode[] codes = { KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.UpArrow, KeyCode.DownArrow };
        // A direction that crosses 0.55 from at or below fires an edge at once and waits 0.35 s
        // before repeating. Held past that, it repeats every 0.12 s. Pushing right at t=1.0 gives
        // edges at 1.0, 1.35, 1.47, 1.59. Unscaled time keeps menu repeat working while the game
        // is paused.
        for (int i = 0; i < 4; i++) if (values[i] > 0.55f) { bool nudge = prior[i] <= 0.55f; if (nudge || Time.unscaledTime >= repeatAt[i]) { edges.Add(codes[i]); repeatAt[i] = Time.unscaledTime + (nudge ? 0.35f : 0.12f); } }
        previousDirections = padMovement;
    }
}
