using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GameHarness;

// The rules under combat, police, road life and sound, through the game's own classes.
[Collection("Game")]
public class RaceActionRuleTests
{
    /// <summary>
    /// Starts a race over the full course and runs out the 3 s countdown, because a race still in
    /// its countdown refuses strikes.
    /// </summary>
    static RashRaceState Race(RashInventory inventory = null)
    {
        var race = new RashRaceState(RashCourse.FinishDistance, inventory);
        race.AdvanceCountdown(3f);
        return race;
    }

    /// <summary>
    /// Steps at a fixed 60 Hz with the player holding distance and lane at speed 0, and calls each
    /// after every step.
    /// </summary>
    static void Step(RashRaceState race, float seconds, System.Action each)
    {
        for (float t = 0; t < seconds; t += 1 / 60f) { race.Step(1 / 60f, race.PlayerDistance, race.PlayerLane, 0f, _ => 0f); each(); }
    }

    [Fact]
    public void AStrikeTakesTheDamageOfItsKindAndKnocksDownAtZeroWhileACooldownOrADownedRiderTakesNone()
    {
        Boot();
        var countdown = new RashRaceState(5000f);
        // A race still in its countdown refuses every strike.
        Assert.False(countdown.StrikeRival(0, RashStrike.Punch, 1));
        var club = new RashInventory { HeldWeapon = RashWeapon.Club };
        var race = Race(club);
        var r = race.Rivals[0];
        Assert.True(race.StrikeRival(0, RashStrike.Weapon, 1));
        // The weapon hit takes NativeWeaponDamage(1) from a full 100 balance. The next assert uses
        // this as 40.625.
        Assert.Equal(100 - RashCombat.NativeWeaponDamage(1), r.Balance, 3);
        // This kick falls inside the hit cooldown, so it is refused.
        Assert.False(race.StrikeRival(0, RashStrike.Kick, 1));
        r.HitCooldown = 0; float lane = r.Lane;
        Assert.True(race.StrikeRival(0, RashStrike.Kick, -1));
        // Balance is 100 - 40.625 - 44 = 15.375. A kick from side -1 moves the rival one lane
        // toward -1 and sets a recoil of -16.
        Assert.Equal((100 - 40.625f - 44, lane - 1, -16f), (r.Balance, r.Lane, r.Recoil));
        r.HitCooldown = 0;
        Assert.True(race.StrikeRival(0, RashStrike.Punch, 1));
        Assert.True(r.Down > 0);
        // The 31.25 punch is more than the 15.375 left, so balance stops at 0 rather than going
        // negative, and the knockdown counts once.
        Assert.Equal((0f, 1), (r.Balance, race.Knockdowns));
        r.HitCooldown = 0;
        // A downed rider refuses strikes even with the cooldown cleared.
        Assert.False(race.StrikeRival(0, RashStrike.Punch, 1));
        Assert.Equal(RashCombat.Damage(RashWeapon.Club), RashCombat.StrikeDamage(RashStrike.Backhand, RashWeapon.None));
        Assert.Equal(31.25f, RashCombat.StrikeDamage(RashStrike.Punch, RashWeapon.None));
    }

    [Fact]
    public void APunchOrBackhandLandingLateInAnArmedWindupTakesTheWeaponAndAnUnarmedRivalTakesThePlayersTheSameWay()
    {
        Boot();
        var race = Race();
        var r = race.Rivals[1];
        Assert.Equal(RashWeapon.Club, r.Weapon);
        r.AttackWindup = .13f;
        race.StrikeRival(1, RashStrike.Punch, 1);
        // A windup of .13 is too early, so the punch lands without taking the club.
        Assert.Equal((RashWeapon.None, RashWeapon.Club), (race.PlayerWeapon, r.Weapon));
        r.HitCooldown = 0; r.AttackWindup = .12f;
        // A kick never takes a weapon, even at a windup of .12.
        race.StrikeRival(1, RashStrike.Kick, 1);
        Assert.Equal(RashWeapon.Club, r.Weapon);
        r.HitCooldown = 0; r.AttackWindup = .12f;
        race.StrikeRival(1, RashStrike.Backhand, 1);
        Assert.Equal((RashWeapon.Club, RashWeapon.None, "STOLE BILLY CLUB FROM BELLADONNA", 1), (race.PlayerWeapon, r.Weapon, race.WeaponEvent, race.WeaponEventVersion));
        var armed = race.Rivals[3];
        // With the player now holding the club, this punch leaves rival 3 its club.
        armed.AttackWindup = .1f;
        race.StrikeRival(3, RashStrike.Punch, 1);
        Assert.Equal(RashWeapon.Club, armed.Weapon);
        var natasha = race.Rivals[0];
        // Natasha is one unit ahead and her windup ends within this step, during the player's own
        // weapon windup. She takes the player's club and lands a 31.25 punch.
        natasha.Distance = race.PlayerDistance + 1; natasha.Lane = .5f; natasha.AttackWindup = .01f;
        race.PlayerAttackKind = RashStrike.Weapon; race.PlayerAttackWindup = .1f;
        race.Step(1 / 60f, race.PlayerDistance, 0f, 0f, _ => 0f);
        Assert.Equal(("NATASHA", RashWeapon.Club, RashWeapon.None), (race.PlayerAttackerName, natasha.Weapon, race.PlayerWeapon));
        Assert.Equal(("NATASHA STOLE YOUR BILLY CLUB", 31.25f), (race.WeaponEvent, race.PlayerLastDamage));
        // An oil can cannot be held as a weapon. The setter leaves HeldWeapon at None.
        Assert.Equal(RashWeapon.None, new RashInventory { HeldWeapon = RashWeapon.OilCan }.HeldWeapon);
    }

    [Fact]
    public void PoliceBesideAStoppedRiderBustHimInTwoSecondsButNotAMovingOneAndTheFineComesOffTheCash()
    {
        Boot();
        var race = Race();
        var officer = new RashPolice(new float[0]);
        officer.BeginPatrolPursuit(race.PlayerDistance - 2f, 1.5f);
        // Over 240 frames (4 s) the rider moves 1/3 unit each frame, so the arrest never starts.
        for (int i = 0; i < 240; i++) { race.Step(1 / 60f, race.PlayerDistance + 1 / 3f, 0f, 20f, _ => 0f); officer.Step(1 / 60f, race, 20f); }
        Assert.Equal((0f, RashRaceState.Phase.Running), (officer.ArrestProgress, race.State));
        float busted = -1;
        // Reads the arrest progress on the frame the race ends. The 2 to 2.05 range allows two
        // seconds plus a few 1/60 s steps.
        Step(race, 4f, () => { officer.Step(1 / 60f, race, 0f); if (busted < 0 && race.State == RashRaceState.Phase.GameOver) busted = officer.ArrestProgress; });
        Assert.Equal("BUSTED", race.GameOverReason);
        Assert.InRange(busted, 2f, 2.05f);
        Assert.True(System.Math.Abs(officer.Rider.Distance - race.PlayerDistance) < 4);
        var patrolCar = new RashPoliceVehicles();
        var carRace = Race();
        patrolCar.Reset(0, 1, RashCourse.UnitsPerNative, RashCourse.Data.nativeStart);
        carRace.Step(1 / 60f, 1000f, 0f, 0f, _ => 0f);
        // The patrol car starts 30 units behind a rider parked at 1000.
        patrolCar.BeginGroundPursuit(970f, 0f, 20f, 16);
        Step(carRace, 6f, () => patrolCar.Step(1 / 60f, carRace, 0f, 50f));
        Assert.Equal("BUSTED", carRace.GameOverReason);
        var helicopter = new RashPoliceVehicles { PreplacedGroundPatrols = true };
        var airRace = Race();
        helicopter.Reset(0, 1, RashCourse.UnitsPerNative, RashCourse.Data.nativeStart, () => 0f);
        var flight = helicopter.Configuration.events.Single(e => e.helicopter);
        airRace.Step(1 / 60f, helicopter.WorldDistance(flight), 0f, 0f, _ => 0f);
        bool struck = false;
        // 600 frames is 10 s. The strike only counts when it comes below a height of 3.2.
        for (int i = 0; i < 600; i++) { helicopter.Step(1 / 60f, airRace, 20f, 50f); struck |= helicopter.Striking && helicopter.Height < 3.2f; }
        Assert.True(helicopter.Helicopter && struck);
        var garage = new RashGarage(false, new RashGarage.SaveData { cash = 500 });
        var fine = garage.Settle("a", 15, 3, false, "BUSTED");
        // The fine at level 3 is 600, but it can take no more than the 500 held, so cash ends at
        // 0.
        Assert.Equal(("FINE", -500, 0), (fine.Label, fine.Delta, garage.Cash));
        // Settling the same race id again returns the first result and does not charge twice.
        Assert.Same(fine, garage.Settle("a", 15, 3, false, "BUSTED"));
        // At level 1 the fine is 200, and a new garage holds enough to pay all of it.
        Assert.Equal(("FINE", -200), (garage.Settle("b", 15, 1, false, "BUSTED").Label, new RashGarage().Settle("c", 15, 1, false, "BUSTED").Delta));
    }

    [Fact]
    public void AThrownOilCanLandsAsASlickThatLoosensGripOnceAndPushesTheRiderAsideWhileRampsKeepTheirOwnGrace()
    {
        Boot();
        var race = Race();
        var cans = new RashOilCans();
        var can = cans.Throw(3, 100f, 0f, 20f, true);
        var rival = race.Rivals[5];
        int landed = 0;
        // The rival is pinned under the landing spot for all 45 frames (0.75 s), so the slick
        // catches it as it lands.
        for (int i = 0; i < 45; i++) { rival.Distance = 111f; rival.Lane = -1f; landed += cans.Step(1 / 60f, race, new RashHazardMotion()); }
        Assert.Equal((1, true, -1f, "THROWN OIL"), (landed, can.Landed, can.Lane, can.Slick.Name));
        // The can flies 16 units per second of FlightTime past its throw point.
        Assert.Equal(100f + 16f * RashOilCans.FlightTime, can.Distance, 3);
        Assert.True(rival.Hazards.Remaining > 0);
        var rider = new RashHazardMotion();
        Assert.True(rider.Touch(can.Slick, -.5f));
        // Touching at lane -.5 leaves 0.5 s of effect and cuts grip to 0.35.
        Assert.Equal((.5f, .35f), (rider.Remaining, rider.Grip));
        // A second touch of the same slick is refused while the first is still active.
        Assert.False(rider.Touch(can.Slick, -.5f));
        Assert.True(rider.Step(.1f, 20f) > 0);
        var ramp = new RashRoadObstacle { Effect = RashRoadObstacle.EffectKind.Ramp };
        // A ramp is still accepted while the slick's effect runs. Only a repeat of the ramp itself
        // is refused.
        Assert.True(rider.Touch(ramp, 0));
        Assert.False(rider.Touch(ramp, 0));
        rider.Step(.6f, 20f);
        // 0.6 s outlasts the 0.5 s slick, so grip returns to 1.
        Assert.Equal(1f, rider.Grip);
        // A broken obstacle no longer affects the rider.
        Assert.False(rider.Touch(new RashRoadObstacle { Effect = RashRoadObstacle.EffectKind.Slippery, Broken = true }, 0));
    }

    [Fact]
    public void ACarHitsOnlyARiderWhoseSweepEntersItAndACrashThrowsTheRiderOncePerGrace()
    {
        Boot();
        var car = new RashTraffic().Cars[0];
        car.Distance = car.PreviousDistance = 100f; car.Lane = 0f; car.PreviousLane = null; car.Speed = 0f; car.Respawned = false;
        // The rider's sweep from 80 to 100 ends inside the car, so it hits. The same sweep six
        // lanes over misses.
        Assert.True(RashTraffic.Hits(car, 80f, 0f, 100f, 0f));
        Assert.False(RashTraffic.Hits(car, 80f, 6f, 100f, 6f));
        car.Respawned = true;
        // A car marked Respawned never hits.
        Assert.False(RashTraffic.Hits(car, 80f, 0f, 100f, 0f));
        Assert.False(RashCrossTraffic.Hits(new RashCrossTraffic.Car { Distance = 100f }, 80f, 0f, 100f, 0f));
        var race = Race();
        Assert.True(race.CrashPlayer(30f, 200f, 1f));
        // Bike damage is 0.28 per unit of speed: 30 × 0.28 = 8.4, leaving 91.6. The rider is
        // placed at the given distance 200.
        Assert.Equal((RashRaceState.Recovery.Thrown, 1, 200f, 100 - 30 * .28f), (race.PlayerRecovery, race.PlayerFalls, race.PlayerDistance, race.BikeHealth));
        Assert.True(race.PlayerDown > 0);
        // A rider who is already down cannot crash again.
        Assert.False(race.CrashPlayer(30f));
    }

    [Fact]
    public void TheVolumeOptionsScaleEachSourcesSamplesByItsGroupAndAChangeGlidesIn()
    {
        Boot();
        PlayerPrefs.SetFloat("KICKSTAND_AUDIO_MUSIC_V2", 0f); PlayerPrefs.SetFloat("KICKSTAND_AUDIO_EFFECTS", .5f); PlayerPrefs.Save();
        // Boots again so the audio reads the prefs that were just saved.
        Boot(false);
        var sound = Field<RashAudio>("sound");
        float[] Filter(string source)
        {
            var gain = sound.GetComponentsInChildren<RashCategoryGain>().First(g => g.gameObject.name == source);
            var samples = Enumerable.Repeat(1f, 6000).ToArray();
            // 6000 interleaved samples over 2 channels, all set to 1, so each output sample shows
            // the gain directly.
            typeof(RashCategoryGain).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gain, new object[] { samples, 2 });
            return samples;
        }
        // Music at volume 0 is fully silent by the end of the buffer.
        Assert.Equal(0f, Filter("Original music loop")[5999]);
        Assert.All(Filter("Original effect voice 0"), v => Assert.Equal(.5f, v));
        RashAudioSettings.Adjust(1, .05f);
        Assert.Equal(.05f, PlayerPrefs.GetFloat("KICKSTAND_AUDIO_MUSIC_V2"));
        var music = Filter("Original music loop");
        // After the change, music glides in from near zero at the first sample up to the new 0.05
        // at the last, rather than jumping.
        Assert.Equal(.00035f, music[0], 6);
        Assert.Equal(.05f, music[5999], 6);
    }
}
