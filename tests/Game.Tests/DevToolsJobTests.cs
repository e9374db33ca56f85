using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GameHarness;

// The developer and test tools (jobs 18, 19, 20, 24) driven from the player start, then the rules they rest on.
[Collection("Game")]
public class DevToolsJobTests
{
    const BindingFlags Own = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    static string Shown => GameHarness.Screen;
    static string ScreenName => Field<object>("screen").ToString();
    static void Set(string name, object value)
    {
        FieldInfo field = typeof(RashPrototype).GetField(name, Own);
        // An enum field takes its member name as a string, so Set("screen", "MainMenu") works.
        field.SetValue(Game, value is string s && field.FieldType.IsEnum ? Enum.Parse(field.FieldType, s) : value);
    }
    /// <summary>
    /// The overload is chosen by the arguments' runtime types. A null argument throws in GetType,
    /// and an empty list finds the parameterless overload.
    /// </summary>
    static object Call(string name, params object[] args) => typeof(RashPrototype).GetMethod(name, Own, args.Select(a => a.GetType()).ToArray()).Invoke(Game, args);
    /// <summary>
    /// Gives an empty list when the Benchmarks folder does not exist yet, so Assert.Empty holds
    /// before any run.
    /// </summary>
    static string[] BenchmarkFolders => Directory.Exists(Path.Combine(Application.persistentDataPath, "Benchmarks")) ? Directory.GetDirectories(Path.Combine(Application.persistentDataPath, "Benchmarks")) : new string[0];
    // Pause, DEV TOOLS: the developer page over the paused race.
    static void OpenDevTools() => Keys("Return DownArrow DownArrow DownArrow Return");

    [Fact]
    public void HotkeysCycleTheSimulationToggle3DInspectShowPerformanceAndSwitchTheCamera()
    {
        StartRace();
        Keys("F6");
        Assert.Contains("SIMULATION: 115% / F6 TO TOGGLE", Shown);
        Assert.Equal(1.15f, Time.timeScale, 4);
        Keys("F7 F8 F10");
        Assert.Contains("SIMULATION 115%  3D VEHICLES OFF  3D SCENERY OFF\nF10 TO HIDE", Shown);
        Keys("F9");
        Assert.True(Field<bool>("devFreeCamera"));
        Assert.True(Field<bool>("paused"));
        Transform view = Field<Camera>("roadCamera").transform;
        Vector3 before = view.position;
        // Inspection moves the camera while the race is paused. Thirty frames of S cover about 6
        // units, 0.2 a frame.
        Press(KeyCode.S, 30);
        Assert.Equal(6f, Vector3.Distance(before, view.position), 1);
        Keys("F9");
        Assert.False(Field<bool>("devFreeCamera"));
        Assert.False(Field<bool>("paused"));
        Keys("F11");
        Assert.Contains("CHASE CAMERA: CLASSIC", Shown);
        // A second press of each key turns the 3D layers and the overlay back on.
        Keys("F7 F8 F10");
        Assert.True(RashRoadster3D.Enabled && RashBrazilScenery3D.Enabled);
        Assert.DoesNotContain("F10 TO HIDE", Shown);
    }

    [Fact]
    public void TheDeveloperPageSpawnsAndClearsPoliceSetsTheRiderLevelAndRunsTheBrazilTestUntilReturnToCampaign()
    {
        StartRace();
        OpenDevTools();
        Assert.Equal("Options", ScreenName);
        Keys("DownArrow DownArrow DownArrow Return");
        Assert.Contains("AUTO POLICE: OFF", Shown);
        Assert.False(RashDevTools.AutoPolice);
        Keys("Return RightArrow DownArrow Return Return");
        Assert.Contains("POLICE MOTORCYCLE SPAWNED", Shown);
        Assert.True(Field<RashPolice>("police").Active);
        Keys("DownArrow DownArrow DownArrow Return");
        Assert.Contains("POLICE HELICOPTER SPAWNED", Shown);
        Assert.True(Field<RashPoliceVehicles>("policeVehicles").Helicopter);
        Keys("DownArrow Return");
        Assert.Contains("INSPECTION SPAWN REMOVED", Shown);
        Assert.False(Field<RashPolice>("police").Active || Field<RashPoliceVehicles>("policeVehicles").Active);
        Keys("Escape LeftArrow DownArrow Return RightArrow RightArrow Return");
        Assert.Equal("Racing", ScreenName);
        Assert.Equal(3, Field<RashRaceState>("race").StageLevel);
        OpenDevTools();
        Keys("DownArrow DownArrow Return DownArrow Return");
        Assert.Contains("RAIN: DRY", Shown);
        Keys("Escape DownArrow DownArrow DownArrow DownArrow Return"); Frames(30);
        Assert.True(Field<bool>("brazilTestLevel"));
        Assert.Equal("Racing", ScreenName);
        OpenDevTools();
        Keys("UpArrow UpArrow Return"); Frames(30);
        Assert.False(Field<bool>("brazilTestLevel"));
        Assert.Contains("TEST CLOSED / CAMPAIGN RESTORED", Shown);
    }

    [Fact]
    public void RunRenderBenchmarkWritesResultsSummaryAndReadMeThenRestoresTheRace()
    {
        StartRace();
        // Short warm-up and measure times let the whole run finish within the 150 frames below.
        Set("benchmarkWarmSeconds", 0.05f); Set("benchmarkMeasureSeconds", 0.1f);
        int vsync = QualitySettings.vSyncCount;
        OpenDevTools();
        Keys("RightArrow Return");
        Assert.True(Field<bool>("benchmarkRunning"));
        Frames(150);
        Assert.False(Field<bool>("benchmarkRunning"));
        Assert.Contains("BENCHMARK SAVED", Shown);
        Assert.Equal("Options", ScreenName);
        Assert.Equal(vsync, QualitySettings.vSyncCount);
        Assert.True(RashRoadster3D.Enabled && RashBrazilScenery3D.Enabled);
        string folder = Assert.Single(BenchmarkFolders);
        string[] csv = File.ReadAllLines(Path.Combine(folder, "summary.csv"));
        // One header row and eight scenario rows, matching the eight "scenario" keys in
        // results.json.
        Assert.Equal(9, csv.Length);
        Assert.StartsWith("Scenario,Samples,FPS,Mean ms,P50 ms,P95 ms,P99 ms,Max ms,CPU ms,GPU ms,SetPass Calls Count", csv[0]);
        // Each harness frame is 1/60 s, so every scenario reads 60 FPS and 1000 / 60 = 16.667 ms.
        Assert.Matches("^Camera sweep / No 3D scenery,[0-9]+,60.000,16.667,", csv[8]);
        Assert.Contains("Stationary / No mirrors: 60.0 FPS", File.ReadAllText(Path.Combine(folder, "READ ME.txt")));
        string json = File.ReadAllText(Path.Combine(folder, "results.json"));
        Assert.Contains("\"country\": \"brazil\"", json);
        Assert.Equal(8, json.Split("\"scenario\"").Length - 1);
    }

    [Fact]
    public void ThePileupReplayOpensTheTrackTestSessionWithItsPanelAndF4ChangesTheOutfit()
    {
        Boot();
        var (code, output) = RunPlayer("wait 300\nF4\nF4\nscreen\n", "-kickstand-pileup");
        Assert.Equal(0, code);
        Assert.Contains("Race preview outfit: Olive sand", output);
        Assert.Contains("| ISLE OF MAN  |  DOUGLAS", output);
        Assert.Contains("| Test setup", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void F3AndF4ActOnlyInATrackSessionShiftCArmsTheClubAndThePanelsStartRaceBuysItsBike()
    {
        SaveCampaign(5000, "RIDER");
        StartRace(false);
        Keys("F4");
        // F4 outside a track session leaves the outfit at 0.
        Assert.Equal(0, Field<int>("trackOutfit"));
        Set("trackTestSession", true); // as the pileup replay sets it
        Keys("F4 F3");
        Assert.Contains("Test setup", Shown);
        Assert.Equal(1, Field<int>("trackOutfit"));
        Assert.False(Field<bool>("trackPreviewModel"));
        bool close = Field<bool>("closeChaseCamera");
        PlayerKeyboard.SetKey(KeyCode.LeftShift, true); Keys("C"); PlayerKeyboard.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(RashWeapon.Club, Field<RashInventory>("inventory").HeldWeapon);
        Assert.Equal(close, Field<bool>("closeChaseCamera"));
        Set("trackSetupOpen", true); Frames(1); // the Test setup button, which only a mouse presses
        Assert.Contains("Close test setup\nBrazil\nAlpine Assault\nIsle of Man\nSHURIKEN 400", Shown);
        Assert.Contains("Start race\nShow 3D rider\nWireframe\nOutfit: ", Shown);
        var wires = Field<Camera>("roadCamera").gameObject.AddComponent<RashTrackWireframe>(); // as its Wireframe toggle does
        typeof(RashTrackWireframe).GetField("Owner", Own).SetValue(wires, Game); Frames(1);
        FieldInfo replacement = typeof(Camera).GetField("replacementShader", Own);
        Assert.Equal("Remaster/TrackWireframe", ((Shader)replacement.GetValue(Field<Camera>("roadCamera"))).name);
        // Disabling the component must take the replacement shader off the road camera again.
        wires.enabled = false;
        Assert.Null(replacement.GetValue(Field<Camera>("roadCamera")));
        Set("setupBike", 1); Set("setupCourse", 0);
        Call("StartPreviewSelection");
        Assert.Equal(1, Field<RashGarage>("garage").OwnedBike);
        // Buying bike 1 out of the saved 5000 leaves 3750, a price of 1250.
        Assert.Equal(3750, Field<RashGarage>("garage").Cash);
        Assert.True(Field<bool>("trackPreviewModel"));
        Assert.Equal(RashRaceState.Phase.Countdown, Field<RashRaceState>("race").State);
    }

    [Fact]
    public void TheSimulationClockScalesGameTimeAndThePhysicsStepAndReleaseRestoresThem()
    {
        Boot(); Frames(2);
        // The clock starts at 110%. Each F6 steps 110 → 115 → 125 → 100 → 110.
        foreach (var (label, scale) in new[] { ("110%", 1.1f), ("115%", 1.15f), ("125%", 1.25f), ("100%", 1f) })
        {
            Assert.Equal(label, RashDevTools.SimulationLabel);
            float start = Time.time;
            Frames(60);
            Assert.Equal(scale, Time.timeScale, 4);
            Assert.Equal(0.02f * scale, Time.fixedDeltaTime, 4);
            // Sixty frames are one unscaled second, so game time gains exactly the scale. The
            // physics step scales with it: 0.02 × 1.15 = 0.023.
            Assert.Equal(scale, Time.time - start, 3);
            Keys("F6");
        }
        Call("ReleaseDevSimulationClock");
        Assert.Equal(1f, Time.timeScale); Assert.Equal(0.02f, Time.fixedDeltaTime);
        // Release does not reset the cycle. After four presses it is back at 110%, so two presses
        // land on 125%.
        Keys("F6 F6"); Frames(1);
        Assert.Equal(1.25f, Time.timeScale, 4);
        // Disabling the game also gives back normal time and the 0.02 step.
        Game.enabled = false;
        Assert.Equal(1f, Time.timeScale); Assert.Equal(0.02f, Time.fixedDeltaTime);
    }

    [Fact]
    public void InspectionGivesBackThePauseStateItFoundAndNeedsARace()
    {
        Start();
        // Without a race, F9 does not start inspection, and the tools below refuse with a message.
        Keys("F9");
        Assert.False(Field<bool>("devFreeCamera"));
        Keys("DownArrow RightArrow Return RightArrow DownArrow Return DownArrow DownArrow Return");
        Assert.Contains("START A RACE BEFORE INSPECTING", Shown);
        Keys("DownArrow DownArrow DownArrow DownArrow Return");
        Assert.Contains("START A RACE BEFORE RUNNING BENCHMARK", Shown);
        Assert.Empty(BenchmarkFolders);
        StartRace();
        // Return pauses first, so the pause that inspection found is one it must keep.
        Keys("Return F9");
        Assert.True(Field<bool>("devFreeCamera") && Field<bool>("paused"));
        Keys("H");
        Assert.True(Field<bool>("devCameraHud"));
        // Escape leaves inspection, but the race stays paused as it was found.
        Keys("Escape");
        Assert.False(Field<bool>("devFreeCamera"));
        Assert.True(Field<bool>("paused"));
        Keys("DownArrow DownArrow DownArrow Return DownArrow DownArrow Return");
        Assert.Equal("Racing", ScreenName);
        Assert.True(Field<bool>("devFreeCamera") && Field<bool>("paused"));
        // Leaving the race screen ends inspection.
        Set("screen", "MainMenu"); Frames(1);
        Assert.False(Field<bool>("devFreeCamera"));
    }

    [Fact]
    public void ABenchmarkCancelledWithEscapeWritesNothingAndRestoresTheSettings()
    {
        StartRace();
        OpenDevTools();
        Set("benchmarkWarmSeconds", 0.05f); Set("benchmarkMeasureSeconds", 0.1f);
        Keys("RightArrow Return"); Frames(25);
        Assert.False(RashRoadster3D.Enabled);
        Keys("Escape");
        Assert.False(Field<bool>("benchmarkRunning"));
        Assert.True(RashRoadster3D.Enabled && RashBrazilScenery3D.Enabled && !RashRenderBenchmarkControl.SuppressMirrors);
        Assert.Empty(BenchmarkFolders);
        double[] frames = Enumerable.Range(1, 200).Select(i => (double)i).ToArray();
        // Samples 1 to 200 put the 95th percentile on the 190th value. One sample is its own
        // percentile, and no samples give 0.
        Assert.Equal(190.0, Call("BenchPercentile", frames, 0.95));
        Assert.Equal(7.0, Call("BenchPercentile", new[] { 7.0 }, 0.99));
        Assert.Equal(0.0, Call("BenchPercentile", new double[0], 0.5));
    }

    [Fact]
    public void TheBrazilTestRefusesASaveAndGivesBackTheCampaignsProfileAndAutoPolice()
    {
        Start();
        Keys("DownArrow RightArrow Return RightArrow DownArrow Return RightArrow DownArrow DownArrow DownArrow DownArrow DownArrow Return"); Frames(30);
        Assert.True(Field<bool>("brazilTestLevel"));
        RashPlayerProfile campaign = Field<RashPlayerProfile>("brazilReturnProfile");
        // The Brazil test plays on its own profile. The campaign's profile waits aside and comes
        // back as the same instance.
        Assert.NotSame(campaign, Field<RashPlayerProfile>("playerProfile"));
        OpenDevTools();
        Keys("UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow Return");
        Assert.Contains("AUTO POLICE: OFF", Shown);
        Keys("Escape RightArrow DownArrow DownArrow DownArrow Return");
        Assert.Contains("EXIT TEST BEFORE SAVING", Shown);
        Keys("Escape Return RightArrow Return"); Frames(30);
        Assert.False(Field<bool>("brazilTestLevel"));
        Assert.Same(campaign, Field<RashPlayerProfile>("playerProfile"));
        Assert.True(RashDevTools.AutoPolice);
    }

    [Fact]
    public void TheCurveLabLoadsItsRoadWithoutPoliceAndReturnToCampaignRestoresBrazil()
    {
        Start();
        Keys("DownArrow RightArrow Return RightArrow DownArrow Return RightArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow Return"); Frames(30);
        Assert.True(RashCurveLab.Active && RashCourse.IsSwitchback);
        Assert.Equal(2, RashCourse.CountryIndex);
        Assert.False(RashDevTools.AutoPolice);
        Assert.Contains("CURVE RADIUS LAB | 0.00 / 2.71 km", Shown);
        OpenDevTools();
        Keys("UpArrow UpArrow UpArrow Return"); Frames(30);
        Assert.Equal(0, RashCourse.CountryIndex);
        Assert.False(RashCurveLab.Active || RashSwitchbackCourse.Active);
        Assert.True(RashDevTools.AutoPolice);
    }

    [Fact]
    public void TheDialogueAndCutscenePreviewsPlayAndReturnToTheirPagesLeavingTheCampaignAlone()
    {
        Start();
        // The previews must leave the saved campaign string byte for byte as it was.
        string campaign = PlayerPrefs.GetString("RASH_CAMPAIGN_V1");
        Keys("DownArrow RightArrow Return RightArrow DownArrow Return UpArrow UpArrow UpArrow Return Return");
        Assert.Equal("Results", ScreenName);
        Assert.Contains("DIALOGUE PREVIEW\nADVISER\n", Shown);
        Keys("Return");
        Assert.Contains("POST-RACE DIALOGUE", Shown);
        Keys("Escape DownArrow Return DownArrow Return");
        Assert.Equal("FinishScene", ScreenName);
        Keys("Return Return Return");
        Assert.Equal("Options", ScreenName);
        Assert.Contains("CUTSCENES\nPLAYER A\nLEVEL 1\nSHURIKEN 400\n−\nLose", Shown);
        Assert.Equal(campaign, PlayerPrefs.GetString("RASH_CAMPAIGN_V1"));
    }
}
