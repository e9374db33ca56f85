using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.Rendering;
using UnityEngine.UI;

public static class RashGraphicsSettings
{
    /// <summary>
    /// This is only set in player builds started with this argument. SurfaceTest also needs it.
    /// </summary>
    internal readonly static bool PileupTest =
        !Application.isEditor &&
        Array.IndexOf(Environment.GetCommandLineArgs(), "-kickstand-pileup")
        >= 0;
    internal readonly static bool SurfaceTest =
        PileupTest
        && Array.IndexOf(Environment.GetCommandLineArgs(), "-kickstand-720p")
        >= 0;

    public const string VSyncKey = "KICKSTAND_GRAPHICS_VSYNC";
    public const string ResolutionKey = "KICKSTAND_WORLD_RESOLUTION";
    public const string AntialiasingKey = "KICKSTAND_WORLD_AA";
    public const int ItemCount = 7;

    const string SuitKey = "KICKSTAND_PLAYER_REMOUNT_SUIT";
    const string AttackSuitKey = "KICKSTAND_PLAYER_ATTACK_SUIT";
    static bool? playerAttackSuit;
    static bool? playerRemountSuit;
    public static bool PlayerAttackSuit
    {
        get
        {
            // The value is read once and then cached. When no value is saved, it defaults to on.
            if (!playerAttackSuit.HasValue)
            {
                playerAttackSuit = PlayerPrefs.GetInt(AttackSuitKey, 1) != 0;
            }
            return playerAttackSuit.Value;
        }
        set
        {
            playerAttackSuit = value;
            PlayerPrefs.SetInt(AttackSuitKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
    public static bool PlayerRemountSuit
    {
        get
        {
            if (!playerRemountSuit.HasValue)
            {
                playerRemountSuit = PlayerPrefs.GetInt(SuitKey, 1) != 0;
            }
            return playerRemountSuit.Value;
        }
        set
        {
            playerRemountSuit = value;
            PlayerPrefs.SetInt(SuitKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Stored index 0 to 3 maps to 1080p, 900p, 720p and 1440p. Test runs force 1440p, or 720p with
    /// SurfaceTest.
    /// </summary>
    static int Resolution
    {
        get
        {
            if (!PileupTest)
            {
                return Mathf.Clamp(
                    PlayerPrefs.GetInt(ResolutionKey, 0), 0, 3);
            }
            if (!SurfaceTest)
            {
                return 3;
            }
            return 2;
        }
    }
    /// <summary>
    /// Index 0 to 2 maps to 4x, 2x and off. Test runs force 4x, or off with SurfaceTest.
    /// </summary>
    static int Antialiasing
    {
        get
        {
            if (!PileupTest)
            {
                return Mathf.Clamp(
                    PlayerPrefs.GetInt(AntialiasingKey, 0), 0, 2);
            }
            if (!SurfaceTest)
            {
                return 0;
            }
            return 2;
        }
    }

    public static int WorldWidth
    { get { return Resolution == 3 ? 2560
                     : Resolution == 0 ? 1920
                     : Resolution == 1 ? 1600 : 1280; } }
    public static int WorldHeight
    { get { return Resolution == 3 ? 1440
                     : Resolution == 0 ? 1080
                     : Resolution == 1 ? 900 : 720; } }
    public static int WorldSamples
    { get { return Antialiasing == 0 ? 4
                     : Antialiasing == 1 ? 2 : 1; } }

    public static bool VSyncEnabled
    { get { return PlayerPrefs.GetInt(VSyncKey, 0) != 0; } }
    public static string Label
    { get { return "VSYNC: " + (VSyncEnabled ? "ON" : "OFF"); } }
    public static string ResolutionLabel
    { get { return "WORLD RESOLUTION: " + WorldHeight + "P"; } }
    public static string AntialiasingLabel
    { get { return "ANTIALIASING: " + (WorldSamples == 1
                     ? "OFF" : WorldSamples + "X"); } }
    /// <summary>
    /// The order must match the row numbers in Change, and the length must equal ItemCount.
    /// </summary>
    public static string[] Items
    { get { return new[] { Label, RashSpeedEdges.Label,
                           RashDisplayOptions.ModeLabel,
                           RashDisplayOptions.ResolutionLabel,
                           ResolutionLabel, AntialiasingLabel,
                           "BACK" }; } }

    public static void Toggle()
    {
        bool enabled = !VSyncEnabled;
        PlayerPrefs.SetInt(VSyncKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
        QualitySettings.vSyncCount = enabled ? 1 : 0;
        // Clears any frame cap so that only the vsync setting decides pacing.
        Application.targetFrameRate = -1;
    }

    public static void Change(int row, int direction = 1)
    {
        if (row == 0) { Toggle(); return; }
        if (row == 1)
        {
            RashSpeedEdges.Cycle();
            if (direction < 0) { RashSpeedEdges.Cycle(); }
            return;
        }
        if (row == 2) { RashDisplayOptions.Toggle(); return; }
        if (row == 3) { RashDisplayOptions.Cycle(direction); return; }
        string key = row == 4 ? ResolutionKey
                   : row == 5 ? AntialiasingKey : null;
        if (key == null) { return; }
        // While PileupTest is set, this reads the forced value, so the saved choice has no visible
        // effect until the flag is off.
        int value = row == 4 ? Resolution : Antialiasing;
        int count = row == 4 ? 4 : 3;
        int step = direction < 0 ? count - 1 : 1;
        // A backward step adds count - 1, which is a step back modulo count: value 0 with count 4
        // gives (0 + 3) % 4 = 3.
        PlayerPrefs.SetInt(key, (value + step) % count);
        PlayerPrefs.Save();
    }
}

public sealed class RashHaptics
{
    Gamepad device;
    float remaining;
    float low;
    float high;
    readonly Func<Gamepad, float, float, Color?, bool> output;
    bool sent;
    float sentLow;
    float sentHigh;
    Color? sentColor;
    public bool Active { get { return remaining > 0f && device != null; } }
    public float Low { get; private set; }
    public float High { get; private set; }
    public Color? LightColor { get; private set; }
    public RashHaptics(
        Func<Gamepad, float, float, Color?, bool> writer = null)
    {
        output = writer ?? HardwareOutput;
    }
    public void Pulse(float lowMotor, float highMotor, float duration)
    {
        // Overlapping pulses merge: the strongest level and the longest time win. Pulse(0.3, 0, 1)
        // then Pulse(0.8, 0, 0.1) leaves low 0.8 and remaining 0.35.
        low = Mathf.Max(low, Mathf.Clamp01(lowMotor));
        high = Mathf.Max(high, Mathf.Clamp01(highMotor));
        remaining = Mathf.Max(
            remaining, Mathf.Clamp(duration, 0.02f, 0.35f));
    }
    public void Step(Gamepad pad, float dt, bool allowed,
        Color? lightColor = null)
    {
        // Switching pads silences the old one first and forgets what was sent, so the new pad
        // always gets a fresh write.
        if (!ReferenceEquals(device, pad))
        {
            ClearDevice();
            device = pad;
        }
        if (pad == null || !pad.added)
        {
            Release();
            return;
        }
        if (!allowed)
        {
            low = high = remaining = 0f;
        }
        remaining = Mathf.Max(0f, remaining - Mathf.Max(0f, dt));
        Low = remaining > 0f ? low : 0f;
        High = remaining > 0f ? high : 0f;
        // Only a DualSense gets a colour. Passing it through Color32 rounds it to 8-bit channels,
        // so Send's equality check sees repeated colours as unchanged.
        LightColor = pad is DualSenseGamepadHID && lightColor.HasValue
            ? (Color?)(Color32)lightColor.Value : null;
        Send(Low, High, LightColor);
        // Once the pulse runs out, the pending levels are cleared so that a later, weaker Pulse is
        // not lifted by the old maximum.
        if (remaining == 0f) { low = high = 0f; }
    }
    public void Stop()
    {
        // Keeps the current lightbar colour and only silences the motors.
        High = low = high = remaining = Low = 0f;
        Send(0f, 0f, LightColor);
    }
    public void Release()
    {
        ClearDevice();
        High = low = high = remaining = Low = 0f;
    }
    void ClearDevice()
    {
        if (device != null && device.added)
        {
            try
            {
                // Black turns off a lightbar this class had lit. Errors are ignored because the
                // pad may already be going away.
                output(device, 0f, 0f,
                    LightColor.HasValue ? Color.black : (Color?)null);
            }
            catch (InvalidOperationException) { }
        }
        device = null;
        LightColor = null;
        // The next Send always writes, even if the values match the last ones sent to a previous
        // device.
        sent = false;
    }
    void Send(float lowMotor, float highMotor, Color? color)
    {
        if (device == null || !device.added)
        {
            return;
        }
        // Re-send only when the rumble or lightbar output changes.
        if (sent && Mathf.Approximately(sentLow, lowMotor)
            && Mathf.Approximately(sentHigh, highMotor)
            && Nullable.Equals(sentColor, color))
        {
            return;
        }
        bool accepted = false;
        try { accepted = output(device, lowMotor, highMotor, color); }
        catch (InvalidOperationException) { }
        if (accepted)
        {
            sent = true; sentLow = lowMotor;
            sentHigh = highMotor; sentColor = color;
            return;
        }
        // A rejected or failed write is not remembered, so the next Step tries again.
        sent = false;
    }
    static bool HardwareOutput(
        Gamepad pad, float lowMotor, float highMotor, Color? color)
    {
        var sense = pad as DualSenseGamepadHID;
        if (sense != null && color.HasValue)
        {
            return sense.SetMotorSpeedsAndLightBarColor(
                new float?(lowMotor), new float?(highMotor), color);
        }
        // Pads other than a DualSense, or calls without a colour, only set the motors and always
        // report success.
        pad.SetMotorSpeeds(lowMotor, highMotor);
        return true;
    }
}

// A fixed final colour pass over the camera image.
[RequireComponent(typeof(Camera))]
public sealed class RashHdGrade : MonoBehaviour
{
    Material material;
    Camera view;
    DepthTextureMode originalDepth;

    public static bool NightStage
    { get { return RashCourse.CountryIndex >= 0
                   && RashCountryCatalog.Get(RashCourse.CountryIndex).key
                      == "japan"; } }
    void Awake()
    {
        view = GetComponent<Camera>();
        originalDepth = view.depthTextureMode;
    }
    void OnPreCull()
    {
        // Restore the camera's original depth mode before each render.
        view.depthTextureMode = originalDepth;
    }
    void OnDisable()
    {
        if (view)
        {
            view.depthTextureMode = originalDepth;
        }
    }
    public static void Install(Camera camera)
    {
        // Adds the component at most once per camera.
        if (camera && !camera.GetComponent<RashHdGrade>())
        {
            camera.gameObject.AddComponent<RashHdGrade>();
        }
    }
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (RashTrackWireframe.IsInspecting(gameObject)
            || !RashRemaster.Enabled)
        {
            // Plain copy without grading.
            Graphics.Blit(source, destination);
            return;
        }
        if (!material)
        {
            material = new Material(
                Shader.Find("Rash/HD Grit Grade"));
        }
        bool japan = NightStage;
        material.SetFloat("_Night", japan ? 1f : 0f);
        // Fog is always off in this pass.
        material.SetFloat("_FogStrength", 0f);
        Graphics.Blit(source, destination, material);
    }
    void OnDestroy()
    {
        if (material) { Destroy(material); }
    }
}
