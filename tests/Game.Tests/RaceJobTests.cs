using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GameHarness;

// The race jobs driven from the player start: a race to its results, crash and recovery, pause, camera.
[Collection("Game")]
public class RaceJobTests
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Writes a private field of the running game through reflection.
    /// </summary>
    static void Set(string name, object value) => typeof(RashPrototype).GetField(name, Private).SetValue(Game, value);
    static string ScreenName => Field<object>("screen").ToString();
    static float Speed => Field<float>("speed");
    static string Shown => GameHarness.Screen;

    // Runs frames until the condition holds, at most the given count; returns whether it held.
    internal static bool Until(Func<bool> done, int frames)
    {
        for (int i = 0; i < frames && !done(); i++) Frames(1);
        // Checks once more after the loop, so a condition that becomes true on the last frame
        // still counts.
        return done();
    }

    // A solid post on the road ahead of the rider, in the rider's lane.
    internal static void AddPost(float ahead) => Field<System.Collections.Generic.List<RashRoadObstacle>>("obstacles").Add(new RashRoadObstacle
        { Distance = Field<float>("travel") + ahead, Lane = Field<float>("lateral"), Radius = 1f, Name = "TEST POST", Effect = RashRoadObstacle.EffectKind.Solid });

    /// <summary>
    /// Release, then press, one frame each. With S already held, this is one gas tap.
    /// </summary>
    static void Tap(KeyCode key) { PlayerKeyboard.SetKey(key, false); Frames(1); PlayerKeyboard.SetKey(key, true); Frames(1); }

    [Fact]
    public void ARaceRidesWithNitroAndWheelieFinishesFirstPlaysTheLevelClearFilmPaysAndSavesTheNextLevel()
    {
        int[] qualified = new int[35];
        // Countries 1 to 6 of level 1 are already qualified. Winning country 0 here completes the
        // level.
        for (int country = 1; country < 7; country++) qualified[country] = 2;
        Boot();
        PlayerPrefs.SetString("RASH_CAMPAIGN_V1", RashSaveGame.Encode(new RashSaveGame.Snapshot { garage = new RashGarage.SaveData { cash = 1000, bike = 10 },
            player = new RashPlayerProfile { name = "RIDER" }, qualifications = qualified, weaponUsesTracked = true }));
        PlayerPrefs.Save();
        var race = StartRace(false);
        Assert.Equal(RashRaceState.Phase.Countdown, race.State);
        PlayerKeyboard.SetKey(KeyCode.S, true);
        Assert.True(Until(() => race.State == RashRaceState.Phase.Running, 200));
        Frames(120);
        Assert.True(Speed > 30f);
        var nitro = Field<RashNitro>("nitro");
        // Two taps within a third of a second burn one nitro charge of 5 s.
        Tap(KeyCode.S); Tap(KeyCode.S);
        Assert.True(nitro.Remaining > 4f);
        Assert.Equal(2, nitro.Charges);
        PlayerKeyboard.SetKey(KeyCode.DownArrow, true); Frames(30); PlayerKeyboard.SetKey(KeyCode.DownArrow, false);
        Assert.True(Field<RashWheelieControl>("playerWheelie").Angle > 10f);
        PlayerKeyboard.SetKey(KeyCode.LeftArrow, true); Frames(30); PlayerKeyboard.SetKey(KeyCode.LeftArrow, false);
        Assert.True(race.PlayerLane < -1f);
        float fast = Speed;
        PlayerKeyboard.SetKey(KeyCode.A, true); Frames(20); PlayerKeyboard.SetKey(KeyCode.A, false);
        // Braking drops speed by more than 10 and cancels the nitro that is still burning.
        Assert.True(Speed < fast - 10f);
        Assert.Equal(0f, nitro.Remaining);
        // Jumps to 30 units before the finish so the race ends within the frame limit.
        Set("travel", race.FinishDistance - 30f);
        Assert.True(Until(() => race.State == RashRaceState.Phase.Finished, 300));
        PlayerKeyboard.SetKey(KeyCode.S, false);
        Assert.Equal(1, race.Place);
        Assert.Equal("FinishRollout", ScreenName);
        Assert.True(Until(() => ScreenName == "FinishScene", 600));
        Assert.Equal(RashFinishScene.Outcome.LevelClear, Field<RashFinishScene>("finishScene").Category);
        Keys("Return");
        Assert.Equal("Results", ScreenName);
        Assert.Contains("PLACE 1 / 16", Shown);
        // The level 1 win pays 1500 on top of the 1000 saved.
        Assert.Contains("PRIZE   +$1500     CASH $2500", Shown);
        Keys("Return");
        Assert.Contains("LEVEL 2", Shown);
        Assert.True(RashSaveGame.Decode(PlayerPrefs.GetString("RASH_CAMPAIGN_V1"), out var saved));
        // The save now holds level 2, first place for country 0, one clear film shown, and the new
        // cash.
        Assert.Equal((2, 1, 1, 2500), (saved.level, saved.qualifications[0], saved.completedScenes, saved.garage.cash));
        // Each race writes one performance CSV, named by country, with a header and at least one
        // row.
        string[] logs = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "RacePerformance"), "brazil-*.csv");
        Assert.Single(logs);
        Assert.StartsWith("utc,real_seconds,mile,", File.ReadAllText(logs[0]));
        Assert.True(File.ReadAllLines(logs[0]).Length > 1);
    }

    [Fact]
    public void HittingAnObstacleThrowsTheRiderWhoRemountsAndADestroyedBikeExplodesAndEndsTheRace()
    {
        var race = StartRace();
        PlayerKeyboard.SetKey(KeyCode.S, true);
        Assert.True(Until(() => race.State == RashRaceState.Phase.Running, 200));
        Frames(60);
        AddPost(25f);
        Assert.True(Until(() => race.PlayerDown > 0f, 120));
        PlayerKeyboard.SetKey(KeyCode.S, false);
        Assert.Equal("CRASH! TEST POST", Field<string>("lastAttack"));
        Assert.Equal(RashRaceState.Recovery.Thrown, race.PlayerRecovery);
        Assert.True(race.BikeHealth < 100f);
        Assert.True(Until(() => race.PlayerRecovery == RashRaceState.Recovery.Running, 600));
        // Recovery runs Thrown, then Running, then Riding.
        Assert.True(Until(() => race.PlayerRecovery == RashRaceState.Recovery.Riding, 600));
        Assert.Equal(1, race.PlayerFalls);
        // BikeHealth has no public setter, so the test sets it through reflection. At 1, the next
        // crash destroys the bike.
        typeof(RashRaceState).GetProperty("BikeHealth").SetValue(race, 1f);
        PlayerKeyboard.SetKey(KeyCode.S, true);
        AddPost(45f);
        Assert.True(Until(() => race.PlayerDown > 0f, 300));
        PlayerKeyboard.SetKey(KeyCode.S, false);
        Assert.True(Until(() => race.PlayerRecovery == RashRaceState.Recovery.Exploding, 900));
        Assert.True(Until(() => race.State == RashRaceState.Phase.GameOver, 300));
        Assert.Equal("BIKE DESTROYED", race.GameOverReason);
        Assert.True(Until(() => ScreenName == "FinishScene", 600));
        Assert.Equal(RashFinishScene.Outcome.Wreck, Field<RashFinishScene>("finishScene").Category);
        Keys("Return");
        Assert.Contains("REPAIRS   -$50     CASH $950", Shown);
    }

    [Fact]
    public void PauseFreezesTheRaceShowsItsMenuControlsAndOptionsAndRestartsOrExits()
    {
        var race = StartRace();
        PlayerKeyboard.SetKey(KeyCode.S, true);
        Assert.True(Until(() => race.State == RashRaceState.Phase.Running, 200));
        Frames(30);
        PlayerKeyboard.SetKey(KeyCode.S, false);
        Keys("P");
        float elapsed = race.Elapsed;
        Frames(30);
        // While paused, elapsed race time does not move.
        Assert.Equal(elapsed, race.Elapsed);
        Assert.Contains("PAUSED\nBRAZIL\nRESUME\nRESTART RACE\nOPTIONS\nDEV TOOLS\nEXIT TO MENU", Shown);
        Keys("F1");
        Assert.Contains("KEYBOARD CONTROLS", Shown);
        // F2 hides the pause screen, and pressing it again brings it back.
        Keys("F1 F2");
        Assert.DoesNotContain("PAUSED", Shown);
        Keys("F2");
        Assert.Contains("PAUSED", Shown);
        Keys("Return"); Frames(10);
        Assert.True(race.Elapsed > elapsed);
        Keys("Escape DownArrow DownArrow Return DownArrow Return");
        Assert.Contains("MUSIC: 50%", Shown);
        Keys("DownArrow RightArrow");
        Assert.Contains("MUSIC: 55%", Shown);
        // Each arrow step moves music by 5% and saves it at once.
        Assert.Equal(0.55f, PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC"), 3);
        Keys("Escape Escape DownArrow Return");
        Assert.Contains("DEVELOPER", Shown);
        Keys("Escape Escape");
        Assert.Contains("PAUSED", Shown);
        Keys("UpArrow UpArrow Return");
        Assert.True(Until(() => !Field<bool>("courseLoading"), 600));
        race = Field<RashRaceState>("race");
        Assert.Equal(RashRaceState.Phase.Countdown, race.State);
        // A restart goes back to the countdown with time at 0 and travel at the start value of 18.
        Assert.Equal((0f, 18f), (race.Elapsed, Field<float>("travel")));
        Keys("Return UpArrow Return");
        Assert.Equal("MainMenu", ScreenName);
        Assert.Contains("START RACE", Shown);
    }

    [Fact]
    public void CTogglesTheChaseDistanceF11TheFollowModeAndTheMirrorsLookBack()
    {
        var race = StartRace();
        PlayerKeyboard.SetKey(KeyCode.S, true);
        Assert.True(Until(() => race.State == RashRaceState.Phase.Running, 200));
        Frames(60);
        var camera = Field<Camera>("roadCamera").transform;
        var rider = Field<Transform>("rider");
        float close = Vector3.Distance(camera.position, rider.position);
        Keys("C"); Frames(60);
        Assert.Contains("CHASE CAMERA: FAR (", Shown);
        Assert.True(Vector3.Distance(camera.position, rider.position) > close + 1f);
        Keys("C");
        Assert.Contains("CHASE CAMERA: CLOSE (", Shown);
        Keys("F11");
        Assert.Contains("CHASE CAMERA: CLASSIC", Shown);
        Keys("F11");
        Assert.Contains("CHASE CAMERA: STABILIZED", Shown);
        Frames(160);
        // The camera notice is gone after 160 frames.
        Assert.DoesNotContain("CHASE CAMERA", Shown);
        var mirrors = Game.GetComponent<RashMirrorCadence>();
        int renders = mirrors.RenderCount;
        Frames(30);
        // 14 to 16 renders in 30 frames means the mirrors draw about every other frame.
        Assert.InRange(mirrors.RenderCount - renders, 14, 16);
        Assert.True(Vector3.Dot(Field<Camera>("rearCamera").transform.forward, rider.forward) < -0.5f);
        Assert.True(Vector3.Dot(Field<Camera>("rightRearCamera").transform.forward, rider.forward) < -0.5f);
        // C pressed while paused shows no camera notice.
        Keys("P C");
        Assert.DoesNotContain("CHASE CAMERA", Shown);
    }
}
