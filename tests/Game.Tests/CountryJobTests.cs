/*
 * Drives the game in this process through GameHarness, pressing menu keys, stepping frames and
 * reading or writing RashPrototype's private fields by reflection, to check the Isle and Alpine
 * worlds, course lengths per country and level, the Alpine rail limit, Brazil's house meshes and
 * the Isle place hint. The pileup and audit tests instead start the player as a separate process
 * and check its exit code, output and written files. Every call to Race, Start or Boot resets the
 * engine, so each race begins from fresh saved data.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GameHarness;

// Every country and level (job 12), the pileup replay (21) and the performance audit (22).
[Collection("Game")]
public class CountryJobTests
{
    /// <summary>
    /// Set writes into the live Game object found in the scene, so it only works after a boot has
    /// created one.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    static float Get(string name) => Field<float>(name);
    static void Set(string name, object value) => typeof(RashPrototype).GetField(name, Private).SetValue(Game, value);
    static string Shown => GameHarness.Screen;
    /// <summary>
    /// True when any live object of type T exists in the scene.
    /// </summary>
    static bool Has<T>() where T : Component => UnityEngine.Object.FindFirstObjectByType<T>() != null;

    // A new game, then the cheats' LEVEL SELECT (level 1, 2 with UpArrow, 5 with DownArrow) and START RACE.
    static RashRaceState Race(int country, string level = "")
    {
        // Country is a count of RightArrow presses and level is extra key names: Race(2,
        // "UpArrow") sends "RightArrow RightArrow UpArrow Return" after the fixed prefix.
        Start();
        Keys("DownArrow RightArrow Return DownArrow DownArrow DownArrow DownArrow Return DownArrow DownArrow Return "
            + string.Concat(Enumerable.Repeat("RightArrow ", country)) + level + " Return");
        Frames(10);
        Keys("Escape Escape UpArrow LeftArrow Return"); Frames(30);
        return Field<RashRaceState>("race");
    }

    [Fact]
    public void TheIsleAndTheAlpineRacesBuildTheirOwnWorlds()
    {
        var race = Race(1);
        Assert.Equal(RashRaceState.Phase.Countdown, race.State);
        Assert.True(KickstandIsleOfMan.IsActive);
        Assert.True(Has<KickstandIslePopulation>() && Has<KickstandIsleVillage>() && Has<KickstandIsleArchitecture>() && Has<KickstandIsleFoliage>());
        Assert.True(Has<KickstandIsleDetail>() && Has<KickstandIsleStreetFurniture>() && Has<KickstandIsleWelcome>());
        Assert.NotNull(Field<KickstandIslePedestrians>("islePeople"));
        // A second Race boots again through Engine.Reset, so the Alpine checks see only the Alpine
        // world.
        race = Race(2);
        Assert.Equal(RashRaceState.Phase.Countdown, race.State);
        Assert.True(Has<RashGermanyWorld>() && Has<RashGermanyRoad>() && Has<RashTunnelWorld>());
        Assert.Null(KickstandGermany2Map.LastLoadError);
        Assert.Equal(KickstandGermany2Map.AlpineMapId, KickstandGermany2Map.ActiveDocument.mapId);
        Assert.True(RashBrazilScenery3D.InstanceCount > 0);
        // Ten seconds exceeds the countdown, and the next frame switches the phase to Running.
        race.AdvanceCountdown(10f); Frames(1);
        Assert.Equal(RashRaceState.Phase.Running, race.State);
    }

    [Fact]
    public void SelectBuildsEachCountryAndLevelAtItsLengthAndSkipsAnUnchangedChoice()
    {
        Boot();
        for (int country = 0; country < 7; country++)
            for (int level = 1; level <= 5; level++)
            {
                // Only the loop's first choice, country 0 level 1, is expected to report no
                // change; every later pair differs from the one before it.
                Assert.Equal(country + level > 1, RashCourse.Select(country, level));
                // The Isle takes its level ends from the map data in metres; country 2 runs 7
                // miles per level and the rest 6, so country 3 level 4 gives 24 miles and a finish
                // 18 m past 24 × 1609.344 m.
                float miles = country == 1 ? KickstandIsleOfMan.Data.ends[level - 1] / 1609.344f : (country == 2 ? 7 : 6) * level;
                Assert.Equal(18 + miles * 1609.344f, RashCourse.FinishDistance, 0);
                Assert.True(RashCourse.Distance(RashCourse.Data.turn.Length - 1) > RashCourse.FinishDistance);
                if (country == 2) Assert.Null(KickstandGermany2Map.LastLoadError);
            }
        // After the loop's last (6, 5), level 9 reports no change, while level 0 reports one and
        // leaves Level at 1.
        Assert.False(RashCourse.Select(6, 9));
        Assert.True(RashCourse.Select(6, 0));
        Assert.Equal(1, RashCourse.Level);
    }

    [Fact]
    public void TheAlpineRailHoldsTheRiderAndTheRivalsOnItsSideAtItsLimit()
    {
        var race = Race(2, "UpArrow");
        race.AdvanceCountdown(10f); Frames(1);
        // The first outside hairpin rail that ends before the finish, so the rider can reach it.
        var rail = KickstandGermany2Map.ActiveDocument.barriers.First(b => b.kind == "hairpin-outside-rail" && b.endDistance < RashCourse.FinishDistance);
        Assert.True(rail.lane > 0);
        float at = rail.startDistance + 100, widest = 0;
        // The rider starts 0.6 inside the limit at speed 20 and steers right with S held for 30
        // frames; widest records the furthest lateral reached, which must equal the limit exactly.
        Set("travel", at); Set("lateral", rail.riderLimit - .6f); Set("speed", 20f);
        PlayerKeyboard.SetKey(KeyCode.RightArrow, true); PlayerKeyboard.SetKey(KeyCode.S, true);
        for (int i = 0; i < 30; i++) { Frames(1); widest = Mathf.Max(widest, Get("lateral")); }
        PlayerKeyboard.SetKey(KeyCode.RightArrow, false); PlayerKeyboard.SetKey(KeyCode.S, false);
        Assert.Equal(rail.riderLimit, widest);
        Assert.Equal(rail.riderLimit, Get("lateral"));
        Assert.True(Get("speed") < 15f);
        Assert.Equal(0f, race.PlayerDown);
        RashRaceState.Rival outside = race.Rivals[0], inside = race.Rivals[1];
        // Rivals are placed beyond both sides: the outside one is expected at the limit, while the
        // inside one stays beyond -riderLimit because this rail stands on the positive side only.
        outside.Distance = at + 30; outside.Lane = 12f;
        inside.Distance = at + 40; inside.Lane = -12f;
        Frames(1);
        Assert.Equal(rail.riderLimit, outside.Lane);
        Assert.True(inside.Lane < -rail.riderLimit);
    }

    [Fact]
    public void BrazilsHousesAreBuiltWithTheirFrontDoorsAndWindows()
    {
        // Readable bakes let the test read mesh colours; the finally clears the flag so later
        // tests see the default.
        RashBrazilScenery3D.BakeReadable = true;
        try
        {
            StartRace();
            // Model 41 with a built root; the wall tint scaled by 0.72 and the dark colour must
            // both appear among its vertex colours.
            var house = UnityEngine.Object.FindObjectsByType<RashBrazilScenery3D>(FindObjectsSortMode.None).First(s => s.ModelId == 41 && s.ModelRoot);
            var colors = house.ModelRoot.GetComponentInChildren<MeshFilter>().sharedMesh.colors;
            Color wall = new Color(.72f, .67f, .48f);
            Assert.Contains(wall * .72f, colors);
            Assert.Contains(new Color(.095f, .15f, .15f), colors);
        }
        finally { RashBrazilScenery3D.BakeReadable = false; }
    }

    [Fact]
    public void TheIsleHintNamesTheLastPlacePassedAndTheMilesToGo()
    {
        Race(1).AdvanceCountdown(10f); Frames(1);
        Assert.Contains("ISLE OF MAN  |  DOUGLAS  |  7.00 MI TO GO", Shown);
        var places = KickstandIsleOfMan.Data.landmarks.Where(m => m.kind == "location").ToArray();
        // Twenty metres before the second place the hint still names the first; twenty metres
        // past, it names the second, with miles from FinishDistance minus travel, formatted 0.00.
        Set("travel", 18 + places[1].distance - 20); Frames(1);
        Assert.Contains("|  " + places[0].name + "  |", Shown);
        float travel = 18 + places[1].distance + 20;
        Set("travel", travel); Frames(1);
        Assert.Contains("|  " + places[1].name + "  |  " + ((RashCourse.FinishDistance - Get("travel")) / 1609.344f).ToString("0.00") + " MI TO GO", Shown);
    }

    [Fact]
    public void ThePileupReplayRunsTheIsleOpeningWritesItsResultAndExitsWithZero()
    {
        Boot();
        string folder = Path.Combine(DataHome, "pileup");
        // Frames stop early once the player quits, so "wait 20000" is only an upper bound.
        var (code, output) = RunPlayer("wait 20000\n", "-kickstand-pileup", "-kickstand-720p", "-kickstand-check-pool", "-kickstand-results", folder);
        Assert.Equal(0, code);
        Assert.Contains("KICKSTAND crash rig reuse passed", output);
        string result = File.ReadAllText(Directory.GetFiles(folder, "Result.txt", SearchOption.AllDirectories).Single());
        Assert.Contains("Five rivals crashed at mile 0.35.", result);
        Assert.Contains("Surface 720p", result);
        Assert.Single(Directory.GetFiles(folder, "Race.csv", SearchOption.AllDirectories));
    }

    [Fact]
    public void ThePileupFailsWithOneWhenTheFiveRiderCrashCannotBeStaged()
    {
        Boot();
        // Runs the private pileup coroutine directly, with false as its argument, instead of
        // through the player's arguments.
        Game.StartCoroutine((IEnumerator)typeof(RashPrototype).GetMethod("RunStandalonePileup", Private).Invoke(Game, new object[] { false }));
        Frames(5);
        // Waits at most 600 frames for the course to finish loading.
        for (int i = 0; i < 600 && Field<bool>("courseLoading"); i++) Frames(1);
        Assert.True(KickstandIsleOfMan.IsActive);
        // With every rival's CrashGrace at 100 the test expects the crash at mile 0.35 to fail,
        // and travel is set just past it at mile 0.36.
        foreach (var rival in Field<RashRaceState>("race").Rivals) rival.CrashGrace = 100f;
        Set("travel", 18 + .36f * 1609.344f); Frames(2);
        Assert.True(Engine.QuitRequested);
        Assert.Equal(1, Engine.ExitCode);
        string result = Directory.GetFiles(Path.Combine(DataHome, "Kickstand/Rash/PileupTests"), "Result.txt", SearchOption.AllDirectories).Single();
        Assert.Equal("The five-rider crash could not be staged.\n", File.ReadAllText(result));
    }

    [Fact]
    public void ThePerformanceAuditWritesItsTablesLogsAPassAndExitsWithZero()
    {
        Boot();
        string folder = Path.Combine(DataHome, "audit");
        // On a machine whose locale writes a decimal comma, the audit's cells stay whole.
        Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
        var (code, output) = RunPlayer("wait 20000\n", "-kickstand-perf-audit", "-audit-output", folder);
        Environment.SetEnvironmentVariable("LC_ALL", null);
        Assert.Contains("KICKSTAND_AUDIT_PASS: " + folder, output);
        Assert.DoesNotContain("AUDIT ERROR", output);
        Assert.Equal(0, code);
        string[] rows = File.ReadAllLines(Path.Combine(folder, "audit.csv"));
        // Skips the header row; each row's first cell names one sampled position.
        Assert.Equal(new[] { "mile 0", "mile 7.3", "mile 13", "mile 7.3 no mirrors" }, rows.Skip(1).Select(r => r.Split(',')[0]));
        // Column 12 must be nonzero in every row.
        Assert.All(rows.Skip(1), r => Assert.NotEqual("0", r.Split(',')[12]));
        Assert.True(File.Exists(Path.Combine(folder, "environment.txt")));
    }
}
