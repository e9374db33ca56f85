using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Kickstand.Menus;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    enum GameScreen { MainMenu, TrackSelect, BikeShop, Options, Racing, Results, FinishRollout, FinishScene, Opening, LevelClearScene }

    struct RockChip
    {
        public Vector2 position;
        public float size;
        public int variant;
    }

    struct BugMark
    {
        public Vector2 position;
        public float size;
        public float age;
        public int variant;
    }
}

public static class RashAudioSettings
{
    public static volatile float Master = 1f, Music = .5f, Effects = 1f, Engine = 1f;
    static bool loaded;
    /// <summary>
    /// Clears the flag at subsystem registration so Load reads the prefs again each play session,
    /// even if statics persist between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset() => loaded = false;
    public static void Load()
    {
        if (loaded) return; loaded = true;
        // Music prefers the V2 key. Without it, a stored old value of .8 loads as .5 and any other
        // old value is kept (.3 stays .3). All values are clamped to 0..1.
        Master = Mathf.Clamp01(PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MASTER", 1)); float old = PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC", .5f); float music = PlayerPrefs.HasKey("KICKSTAND_AUDIO_MUSIC_V2") ? PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC_V2", .5f) : Mathf.Abs(old - .8f) < .001f ? .5f : old; Music = Mathf.Clamp01(music); Effects = Mathf.Clamp01(PlayerPrefs.GetFloat("KICKSTAND_AUDIO_EFFECTS", 1)); Engine = Mathf.Clamp01(PlayerPrefs.GetFloat("KICKSTAND_AUDIO_ENGINE", 1));
    }
    public static readonly string[] Labels = { "MASTER VOLUME", "MUSIC", "SOUND EFFECTS", "BIKE ENGINE" };
    public static float Value(int i) { Load(); return i == 0 ? Master : i == 1 ? Music : i == 2 ? Effects : Engine; }
    public static void Adjust(int i, float delta)
    {
        Load(); float v = Mathf.Clamp01(Value(i) + delta); if (i == 0) Master = v; else if (i == 1) Music = v; else if (i == 2) Effects = v; else Engine = v;
        // Music is written to both keys, so after one adjustment the V2 key exists and the .8 rule
        // no longer applies. i must be 0..3 or the key array index throws.
        PlayerPrefs.SetFloat(new[] { "KICKSTAND_AUDIO_MASTER", "KICKSTAND_AUDIO_MUSIC", "KICKSTAND_AUDIO_EFFECTS", "KICKSTAND_AUDIO_ENGINE" }[i], v); if (i == 1) PlayerPrefs.SetFloat("KICKSTAND_AUDIO_MUSIC_V2", v); PlayerPrefs.Save();
    }
    public static string Label(int i)
    {
        return Labels[i] + ": " + Mathf.RoundToInt(Value(i) * 100) + "%";
    }
    /// <summary>
    /// Group 0 is music, 2 is engine, anything else is effects, all scaled by Master. For example
    /// Master .5 and Music .5 give .25.
    /// </summary>
    public static float Gain(int group) => Master * (group == 0 ? Music : group == 2 ? Engine : Effects);
}

/// <summary>
/// Runs late in the frame so the LateUpdate camera placement overrides other scripts.
/// </summary>
[DefaultExecutionOrder(2000)]
public sealed class RashAuditRun : MonoBehaviour
{
    const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    RashPrototype game;
    readonly FrameTiming[] timings = new FrameTiming[1];
    Camera camera;
    bool holding;
    float mile;
    bool failed;
    public static bool IsRunning;
    public static bool EditorRequested;
    public static string Output;
    public static Action<int> Complete;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install() { if (RashPerformanceAudit.Automated || EditorRequested) new GameObject("Opt-in performance audit").AddComponent<RashAuditRun>(); }
    /// <summary>
    /// These look up private members of RashPrototype by name, so renaming them there breaks the
    /// audit at runtime.
    /// </summary>
    object Get(string n) => typeof(RashPrototype).GetField(n, Private).GetValue(game);
    void Set(string n, object v) => typeof(RashPrototype).GetField(n, Private).SetValue(game, v);
    void Call(string n, params object[] args) => typeof(RashPrototype).GetMethod(n, Private).Invoke(game, args);
    void Awake() { Application.runInBackground = true; Application.logMessageReceived += Error; }
    /// <summary>
    /// Any logged error or exception makes the run exit with code 1.
    /// </summary>
    void Error(string t, string s, LogType type) { if (type == LogType.Error || type == LogType.Exception) { failed = true; Debug.LogWarning("AUDIT ERROR: " + t); } }
    void OnDestroy() { Application.logMessageReceived -= Error; RashRenderBenchmarkControl.SuppressMirrors = false; }
    void LateUpdate()
    {
        // 1609.344 m per mile, offset 18 m. Mile 7.3 gives 18 + 11748.21 = 11766.21 m. The camera
        // sits 7.6 m behind and 5.4 m up, looking 20 m ahead.
        if (!holding || !camera) return; float distance = RashRaceState.StartDistance + mile * RashRaceState.UnitsPerMile;
        Vector3 h = Quaternion.Euler(0f, RashCourse.Heading(distance), 0f) * Vector3.forward;
        camera.transform.position = RashCourse.Point(distance, 0f) - h * 7.6f + Vector3.up * 5.4f;
        camera.transform.LookAt(RashCourse.Point(distance, 0f) + h * 20 + Vector3.up * 1.6f);
    }
    IEnumerator Start()
    {
        yield return null;
        game = FindAnyObjectByType<RashPrototype>(); float deadline = Time.realtimeSinceStartup + 90f;
        while (game && !(bool)Get("worldReady") && Time.realtimeSinceStartup < deadline) yield return null;
        if (!game) { Finish(1); yield break; }
        var g = (RashOptions)Get("optionsMenu"); g.GermanyDevMap = 2; g.GermanyTestTier = 2; KickstandGermany2Map.UseBundled();
        Call("StartGermanyTest"); yield return null; yield return null; camera = (Camera)Get("roadCamera");
        Call("SetDevFreeCamera", true); Call("SetDevFreeCamera", false); Set("paused", false); ((RashRaceState)Get("race")).AdvanceCountdown(10f);
        IsRunning = true;
        // Uncapped so the timings measure the work and not the display rate.
        holding = true; QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1;
        // Folder order: Output, then the value after -audit-output, then
        // persistentDataPath/PerformanceAudit.
        string folder = Output; if (string.IsNullOrEmpty(folder)) { string[] a = Environment.GetCommandLineArgs(); int k = Array.IndexOf(a, "-audit-output"); folder = k >= 0 && k + 1 < a.Length ? a[k + 1] : Path.Combine(Application.persistentDataPath, "PerformanceAudit"); }
        Directory.CreateDirectory(folder); var rows = new List<string> { "scenario,editor,output_width,output_height,frames,mean_ms,p95_ms,max_ms,gpu_ms,cpu_main_ms,render_thread_ms,present_wait_ms,resident_models" + RashPerformanceAudit.Header };
        for (int sc = 0; sc < 4; sc++)
        {
            // Scenario 3 repeats mile 7.3 with mirrors suppressed. Each scenario settles 2 s, then
            // samples for 5 s.
            mile = sc == 0 ? 0 : sc == 1 ? 7.3f : sc == 2 ? 13 : 7.3f; RashRenderBenchmarkControl.SuppressMirrors = sc == 3; float end = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < end) yield return null;
            if (sc == 0 && !Application.isEditor) ScreenCapture.CaptureScreenshot(Path.Combine(folder, "standalone.png"));
            RashPerformanceAudit.Clear(); RashPerformanceAudit.Enabled = true;
            var frames = new List<double>(); double gpu = 0, main = 0, render = 0, wait = 0; int n = 0; end = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < end)
            {
                FrameTimingManager.CaptureFrameTimings(); yield return null; frames.Add(Time.unscaledDeltaTime * 1000d);
                // Only frames with timing data count toward n. With none, the averages come out as
                // 0.
                if (FrameTimingManager.GetLatestTimings(1, timings) > 0) { var t = timings[0]; gpu += t.gpuFrameTime; main += t.cpuMainThreadFrameTime; render += t.cpuRenderThreadFrameTime; wait += t.cpuMainThreadPresentWaitTime; n++; }
            }
            if (RashBrazilScenery3D.ResidentModelCount == 0) { failed = true; Debug.LogWarning("Audit invalid: player window is not rendering the scene."); }
            // Invariant culture keeps '.' as the decimal point in the CSV.
            double sum = 0; foreach (double f in frames) sum += f; frames.Sort(); int c = frames.Count; Func<double,string> S = x => x.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            // After sorting, index (int)(c*.95) is p95 (c=300 gives 285) and c-1 is the max.
            rows.Add(string.Join(",", "mile " + mile.ToString(System.Globalization.CultureInfo.InvariantCulture) + (sc==3?" no mirrors":""), Application.isEditor?1:0, camera.targetTexture.width, camera.targetTexture.height, c, S(sum / c), S(frames[(int)(c*.95)]), S(frames[c-1]), S(gpu / Math.Max(1,n)), S(main / Math.Max(1,n)), S(render / Math.Max(1,n)), S(wait / Math.Max(1,n)), RashBrazilScenery3D.ResidentModelCount) + RashPerformanceAudit.Drain(c));
        }
        File.WriteAllLines(Path.Combine(folder, "audit.csv"), rows);
        File.WriteAllText(Path.Combine(folder, "environment.txt"), Application.unityVersion + "\n" + SystemInfo.graphicsDeviceName + "\n" + SystemInfo.graphicsDeviceType + "\nFrozen simulation; complete main presentation, mirrors and actors retained. Inclusive timers overlap. Zero GPU timing means unavailable.\n");
        Debug.Log((failed ? "KICKSTAND_AUDIT_FAIL: " : "KICKSTAND_AUDIT_PASS: ") + folder);
        Finish(failed ? 1 : 0);
    }
    void Finish(int code)
    {
        holding = false; IsRunning = false; RashRenderBenchmarkControl.SuppressMirrors = false;
        if (Complete != null) Complete(code); else Application.Quit(code);
    }
}
