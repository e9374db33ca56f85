using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GameHarness;

// The rules under the race jobs: qualification and its save, the results' money, the finish, crashes, the collision window, the bridge fall.
[Collection("Game")]
public class RaceRuleTests
{
    [Fact]
    public void TopThreeQualifiesTheBestPlaceIsKeptAndACompleteLevelShowsItsClearSceneOnce()
    {
        var campaign = new RashCampaignProgress();
        campaign.Record(1, 0, 4);
        // Fourth place does not qualify. Only the top three do.
        Assert.False(campaign.Qualified(1, 0));
        // With every country open, the search from 6 returns 0, not 6, so it starts after the
        // given country and wraps.
        Assert.Equal(0, campaign.NextUnqualified(6, 1));
        campaign.Record(1, 0, 3);
        Assert.True(campaign.Qualified(1, 0));
        campaign.Record(1, 0, 9); campaign.Record(1, 1, 17); campaign.Record(1, 1, 0);
        // The best place is kept: 9 does not replace 3. Places 17 and 0 are outside 1 to 16 and
        // are ignored.
        Assert.Equal((3, 0), (campaign.Export()[0], campaign.Export()[1]));
        Assert.Equal(1, campaign.NextUnqualified(0, 1));
        for (int country = 1; country < 6; country++) campaign.Record(1, country, 1);
        Assert.False(campaign.Complete(1));
        Assert.Equal(6, campaign.NextUnqualified(0, 1));
        campaign.Record(1, 6, 2);
        Assert.True(campaign.Complete(1));
        Assert.False(campaign.Complete(2));
        campaign.Record(2, 3, 1);
        // The export has 7 countries per level, so level 2 country 3 is index 7 + 3.
        Assert.Equal(1, campaign.Export()[7 + 3]);
        Assert.False(campaign.ClearSceneShown(1));
        campaign.MarkClearScene(1);
        Assert.True(campaign.ClearSceneShown(1));
        Assert.False(campaign.ClearSceneShown(2));
        var restored = new RashCampaignProgress();
        restored.Restore(campaign.Export(), 2, campaign.CompletedScenes);
        Assert.Equal(campaign.Export(), restored.Export());
        Assert.True(restored.ClearSceneShown(1) && restored.Complete(1));
        int[] bad = new int[35]; bad[0] = 17; bad[1] = -1; bad[2] = 16;
        restored.Restore(bad);
        // On restore, 17 and -1 become 0 and 16 is kept.
        Assert.Equal(new[] { 0, 0, 16 }, restored.Export()[..3]);
        restored.Restore(new int[3]);
        // An array that is too short restores as nothing qualified.
        Assert.False(restored.Qualified(1, 0));
    }

    [Fact]
    public void AContinuedCampaignWithItsLevelCompletePlaysTheClearFilmOnceThenGoesOnAtTheNextLevel()
    {
        int[] qualified = new int[35];
        for (int country = 0; country < 7; country++) qualified[country] = 3;
        Boot();
        // Every country of level 1 is in the top three, so starting goes straight to the level
        // clear film.
        PlayerPrefs.SetString("RASH_CAMPAIGN_V1", RashSaveGame.Encode(new RashSaveGame.Snapshot { garage = new RashGarage.SaveData(),
            player = new RashPlayerProfile { name = "RIDER" }, qualifications = qualified, weaponUsesTracked = true }));
        PlayerPrefs.Save();
        Start(false);
        Assert.Equal("LevelClearScene", Field<object>("screen").ToString());
        Assert.Equal(RashFinishScene.Outcome.LevelClear, Field<RashFinishScene>("finishScene").Category);
        Keys("Return");
        Assert.Contains("LEVEL 2", GameHarness.Screen);
        Assert.True(RashSaveGame.Decode(PlayerPrefs.GetString("RASH_CAMPAIGN_V1"), out var saved));
        Assert.Equal((2, 1), (saved.level, saved.completedScenes));
        Start(false);
        // The film already shown is not played again on the next start.
        Assert.Equal("MainMenu", Field<object>("screen").ToString());
        Assert.Contains("LEVEL 2", GameHarness.Screen);
    }

    [Fact]
    public void TheResultsPayThePrizeOrChargeTheFineOrRepairsOnceARaceWithinTheCashLimits()
    {
        var garage = new RashGarage(false, new RashGarage.SaveData { cash = 1000 });
        var prize = garage.Settle("a", 1, 1, true, null);
        Assert.Equal(("PRIZE", 1500, 2500), (prize.Label, prize.Delta, prize.Cash));
        // The same race id settles once, so a later bust cannot replace the prize.
        Assert.Same(prize, garage.Settle("a", 16, 1, false, "BUSTED"));
        Assert.Equal(2500, garage.Cash);
        Assert.Equal(2000, garage.Settle("b", 2, 2, true, null).Delta);
        Assert.Equal(0, garage.Settle("c", 16, 1, true, null).Delta);
        var fine = garage.Settle("d", 15, 3, false, "BUSTED");
        // Cash is 2500 + 2000 + 0 = 4500. The level 3 fine of 600 leaves 3900.
        Assert.Equal(("FINE", -600, 3900), (fine.Label, fine.Delta, fine.Cash));
        var repairs = new RashGarage(false, new RashGarage.SaveData { cash = 1000, bike = 1 }).Settle("e", 15, 1, false, "BIKE DESTROYED");
        Assert.Equal(("REPAIRS", -150, 850), (repairs.Label, repairs.Delta, repairs.Cash));
        var broke = new RashGarage(false, new RashGarage.SaveData { cash = 100 }).Settle("f", 4, 5, false, "BUSTED");
        // The fine cannot push cash below 0, so only the 100 held is taken.
        Assert.Equal((-100, 0), (broke.Delta, broke.Cash));
        var rich = new RashGarage(false, new RashGarage.SaveData { cash = RashGarage.MaxCash - 100 });
        // The prize is cut to the 100 left below MaxCash.
        Assert.Equal(100, rich.Settle("g", 1, 5, true, null).Delta);
        var unlimited = new RashGarage(false, new RashGarage.SaveData { cash = 50 }) { UnlimitedMoney = true };
        // With unlimited money, cash is held at MaxCash and the prize shows 0.
        Assert.Equal((0, RashGarage.MaxCash), (unlimited.Settle("h", 1, 1, true, null).Delta, unlimited.Cash));
    }

    [Fact]
    public void TheFinishTimeIsInterpolatedAndAfterTheFinishOnlyRivalsWhoFinishedEarlierPlaceAhead()
    {
        Boot();
        var race = new RashRaceState(RashRaceState.StartDistance + 100f);
        race.Step(0.5f, 60f, 0f, 40f, d => 0f);
        // Steps during the countdown do not run the clock.
        Assert.Equal((RashRaceState.Phase.Countdown, 0f), (race.State, race.Elapsed));
        race.AdvanceCountdown(3f);
        race.Step(0.5f, RashRaceState.StartDistance + 90f, 0f, 20f, d => 0f);
        Assert.Equal((RashRaceState.Phase.Running, 1), (race.State, race.Place));
        race.Rivals[0].Distance = RashRaceState.StartDistance + 95f;
        Assert.Equal(2, race.Place);
        race.Rivals[0].Distance = 0f;
        race.Step(0.5f, RashRaceState.StartDistance + 110f, 0f, 20f, d => 0f);
        Assert.Equal(RashRaceState.Phase.Finished, race.State);
        // The player crosses Start+100 halfway through a 0.5 s step from +90 to +110, so the time
        // is 0.5 + 0.25 = 0.75. The clock stops there.
        Assert.Equal((0.75f, 0.75f), (race.PlayerFinishTime, race.Elapsed));
        Assert.Equal(race.FinishDistance, race.PlayerDistance);
        race.Rivals[3].FinishTime = 0.75f;
        // A rival who finished at the same 0.75 does not place ahead.
        Assert.Equal(1, race.Place);
        race.Rivals[3].FinishTime = 0.7f;
        race.Rivals[4].Distance = race.FinishDistance;
        // Only the earlier finisher at 0.7 places ahead. Rival 4 at the line without a finish time
        // does not.
        Assert.Equal(2, race.Place);
        // After the finish, a crash is refused.
        Assert.False(race.CrashPlayer(40f));
    }

    [Fact]
    public void ACrashCostsTheBikeBetweenSixAndEighteenAndABustOrBridgeFallEndsTheRace()
    {
        Boot();
        RashRaceState Running() { var race = new RashRaceState(RashRaceState.DefaultFinishDistance); race.AdvanceCountdown(3f); return race; }
        var slow = Running();
        // Speed 0.5 is too slow to crash.
        Assert.False(slow.CrashPlayer(0.5f));
        Assert.True(slow.CrashPlayer(10f, 200f, 3f));
        // Damage is speed × 0.28 kept between 6 and 18: 10 × 0.28 = 2.8 is raised to 6, leaving
        // 94. At speed 80, 22.4 is cut to 18, leaving 82.
        Assert.Equal((94f, 1, 200f, 3f), (slow.BikeHealth, slow.PlayerFalls, slow.PlayerDistance, slow.PlayerLane));
        Assert.False(slow.CrashPlayer(40f));
        var fast = Running();
        fast.CrashPlayer(80f);
        Assert.Equal(82f, fast.BikeHealth);
        RashRaceState.BikeInvincible = true;
        try { var tough = Running(); tough.CrashPlayer(80f); Assert.Equal(100f, tough.BikeHealth); }
        finally { RashRaceState.BikeInvincible = false; }
        var busted = Running();
        busted.BustPlayer();
        Assert.Equal((RashRaceState.Phase.GameOver, "BUSTED"), (busted.State, busted.GameOverReason));
        busted.FatalBridgeFall(1f);
        // A race that is already over keeps its first reason.
        Assert.Equal("BUSTED", busted.GameOverReason);
        var fell = Running();
        fell.FatalBridgeFall(-1f);
        Assert.Equal((RashRaceState.Phase.GameOver, "FELL OFF BRIDGE", RashRaceState.Recovery.Thrown), (fell.State, fell.GameOverReason, fell.PlayerRecovery));
        // A fall toward -1 throws the rider to the negative x side.
        Assert.True(fell.PlayerThrowOffset.x < 0f);
    }

    [Fact]
    public void TwoGasTapsWithinAThirdOfASecondBurnANitroChargeThatBrakingCancels()
    {
        var nitro = new RashNitro();
        nitro.Reset(2);
        nitro.Step(0.1f, true, true, false, true);
        // The second tap comes 0.4 s after the first, which is too late to count.
        nitro.Step(0.4f, true, true, false, true);
        Assert.Equal((2, 0f), (nitro.Charges, nitro.Remaining));
        // 0.2 s is within a third of a second, so one charge burns for 5 s.
        nitro.Step(0.2f, true, true, false, true);
        Assert.True(nitro.Started);
        Assert.Equal((1, 5f), (nitro.Charges, nitro.Remaining));
        // Taps during a burn spend no charge.
        nitro.Step(0.1f, true, true, false, true); nitro.Step(0.1f, true, true, false, true);
        Assert.Equal(1, nitro.Charges);
        // Braking ends the burn at once.
        nitro.Step(0.1f, false, true, true, true);
        Assert.Equal(0f, nitro.Remaining);
        // A step whose last flag is false is not a tap, so only the next two taps pair up and
        // spend the last charge.
        nitro.Step(0.1f, true, true, false, false); nitro.Step(0.1f, true, true, false, true);
        Assert.Equal(1, nitro.Charges);
        nitro.Step(0.1f, true, true, false, true);
        Assert.Equal(0, nitro.Charges);
        // With no charges left, taps start nothing.
        nitro.Step(6f, true, true, false, true); nitro.Step(0.1f, true, true, false, true);
        Assert.Equal((0, 0f), (nitro.Charges, nitro.Remaining));
    }

    [Fact]
    public void TheCollisionWindowHoldsObstaclesNearTheRiderOnceAndReachesFartherAheadAtSpeed()
    {
        Boot();
        var obstacles = Field<List<RashRoadObstacle>>("obstacles");
        float travel = Field<float>("travel");
        RashRoadObstacle Add(float ahead, float lane, float radius = 1f)
        { var o = new RashRoadObstacle { Distance = travel + ahead, Lane = lane, Radius = radius }; obstacles.Add(o); return o; }
        // This obstacle has radius 3 and is placed from travel modulo 32.
        var beside = Add(2f, 4f); var behind = Add(-30f, 0f); var across = Add(64f - travel % 32f, 0f, 3f);
        var ahead = Add(100f, 0f); var far = Add(700f, 0f);
        var window = typeof(RashPrototype).GetMethod("CollisionWindow", BindingFlags.Instance | BindingFlags.NonPublic);
        List<RashRoadObstacle> Near(float distance) => new List<RashRoadObstacle>((List<RashRoadObstacle>)window.Invoke(Game, new object[] { distance }));
        var near = Near(travel);
        Assert.Contains(beside, near); Assert.Contains(behind, near);
        Assert.DoesNotContain(ahead, near); Assert.DoesNotContain(far, near);
        typeof(RashPrototype).GetField("speed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Game, 60f);
        near = Near(travel);
        Assert.Contains(ahead, near);
        // An obstacle spanning more than one part of the window still appears once.
        Assert.Single(near, o => o == across);
        Assert.DoesNotContain(far, near);
        typeof(RashPrototype).GetField("travel", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Game, travel + 700f);
        near = Near(travel + 700f);
        // The window moves with travel: far comes in and beside drops out.
        Assert.Contains(far, near);
        Assert.DoesNotContain(beside, near);
    }

    [Fact]
    public void FallingBesideTheGrandBridgeDeckEndsTheRaceAndRidingOnItDoesNot()
    {
        var race = StartRace();
        Assert.True(RashCourse.IsOriginalTest);
        var bridge = RashOriginalBrazilCourse.GrandBridge;
        PlayerKeyboard.SetKey(KeyCode.S, true);
        Assert.True(RaceJobTests.Until(() => race.State == RashRaceState.Phase.Running, 200));
        var travel = typeof(RashPrototype).GetField("travel", BindingFlags.Instance | BindingFlags.NonPublic);
        travel.SetValue(Game, bridge.distance - 100f);
        Frames(60);
        Assert.Equal(RashRaceState.Phase.Running, race.State);
        // A lateral of 12 is off the bridge deck. One frame there ends the race.
        typeof(RashPrototype).GetField("lateral", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Game, 12f);
        Frames(1);
        PlayerKeyboard.SetKey(KeyCode.S, false);
        Assert.Equal((RashRaceState.Phase.GameOver, "FELL OFF BRIDGE"), (race.State, race.GameOverReason));
        Frames(120);
        Assert.Contains("FELL OFF BRIDGE", GameHarness.Screen);
        Assert.True(RaceJobTests.Until(() => Field<object>("screen").ToString() == "FinishScene", 900));
        Keys("Return");
        Assert.Contains("REPAIRS   -$50", GameHarness.Screen);
    }
}
