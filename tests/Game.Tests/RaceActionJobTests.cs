using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GameHarness;

// Combat, police, road life and sound in a new game's Brazil race, driven with the player's keys.
[Collection("Game")]
public class RaceActionJobTests
{
    /// <summary>
    /// Writes a private RashPrototype field by reflection, so the names passed must match its
    /// fields.
    /// </summary>
    static void Set(string name, object value) => typeof(RashPrototype).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Game, value);
    static string Feedback => Field<string>("lastAttack");
    static string Shown => GameHarness.Screen;

    static RashRaceState Running()
    {
        var race = StartRace();
        // Waits at most 300 frames for the Running phase.
        for (int i = 0; i < 300 && race.State != RashRaceState.Phase.Running; i++) Frames(1);
        return race;
    }

    // Holds a rider beside the player for some frames; a calm one starts no attack, a set windup is its swing in progress.
    static void Beside(RashRaceState race, RashRaceState.Rival r, float ahead, float across, int frames, bool calm = true, float windup = -1)
    {
        for (int i = 0; i < frames; i++)
        {
            // Re-placed every frame at zero speed so the rider keeps the same offset from the
            // player.
            r.Distance = race.PlayerDistance + ahead; r.Lane = race.PlayerLane + across; r.Speed = 0;
            if (calm) r.AttackCooldown = 99;
            if (windup >= 0) r.AttackWindup = windup;
            Frames(1);
        }
    }

    /// <summary>
    /// Keys are held for one frame only. The 60 frames after that let the attack play out.
    /// </summary>
    static void Strike(RashRaceState race, RashRaceState.Rival r, float across, KeyCode[] keys, float windup = -1, bool calm = true)
    {
        foreach (var key in keys) PlayerKeyboard.SetKey(key, true);
        Beside(race, r, 1f, across, 1, calm, windup);
        foreach (var key in keys) PlayerKeyboard.SetKey(key, false);
        Beside(race, r, 1f, across, 60, calm, windup);
    }

    // Teleports the riding player just short of a spot and rides through it.
    static void RideInto(float distance, float lane, int frames = 40)
    {
        // Starting 12 short at speed 30 carries the player across the spot within the frames
        // given.
        Set("travel", distance - 12f); Set("lateral", lane); Set("speed", 30f);
        Frames(frames);
    }

    [Fact]
    public void DPunchesDownDKicksUpDBackhandsWalkersPoliceAndRivalsAWindupPunchTakesTheClubAndTheStruckRivalHitsBack()
    {
        var race = Running();
        var slim = race.Rivals[13];
        Assert.Equal(("SLIM", RashWeapon.Club), (slim.Name, slim.Weapon));
        Strike(race, slim, 1.2f, new[] { KeyCode.D });
        // Balance falls from 100: a punch takes 17, a kick 44 to 39, and a backhand 22 to 17.
        Assert.Equal(("PUNCH HIT!", 83f), (Feedback, slim.Balance));
        Strike(race, slim, 1.2f, new[] { KeyCode.DownArrow, KeyCode.D });
        Assert.Equal(("KICK HIT!", 39f), (Feedback, slim.Balance));
        Strike(race, slim, 1.2f, new[] { KeyCode.UpArrow, KeyCode.D });
        Assert.Equal(("BACKHAND HIT!", 17f), (Feedback, slim.Balance));
        // Punching during a set windup takes the club and knocks the rider down.
        Strike(race, slim, 1.2f, new[] { KeyCode.D }, .1f);
        Assert.Equal((RashWeapon.Club, RashWeapon.None, "STOLE BILLY CLUB FROM SLIM"), (race.PlayerWeapon, slim.Weapon, race.WeaponEvent));
        Assert.True(slim.Down > 0);
        Assert.Equal(1, race.Knockdowns);
        // The held club's swing sweeps round the attacked side and lands on a calm rival riding alongside.
        var calm = race.Rivals[11];
        int landed = race.LifetimeStats.hitsLanded;
        Strike(race, calm, 1.2f, new[] { KeyCode.D });
        Assert.Equal(("BILLY CLUB HIT!", landed + 1), (Feedback, race.LifetimeStats.hitsLanded));
        Assert.Equal(100 - RashCombat.NativeWeaponDamage(1), calm.Balance, 3);
        var luc = race.Rivals[12];
        // A negative lane offset puts the rival on the other side. It is left uncalm so it strikes
        // back.
        Strike(race, luc, -1.2f, new[] { KeyCode.D }, calm: false);
        Assert.Equal("BILLY CLUB HIT!", Feedback);
        Assert.Equal(100 - RashCombat.NativeWeaponDamage(1), luc.Balance, 3);
        for (int i = 0; i < 300 && race.PlayerHealth == 100; i++) Beside(race, luc, 1f, -1.2f, 1, false);
        Assert.Equal(("LUCKY LUC HIT YOU!", 83f), (Feedback, race.PlayerHealth));
        var walker = Field<RashRoadActors>("roadActors").Actors.First(a => a.Type == RashRoadActors.Kind.Pedestrian && a.Enabled && !a.Crosses && a.Distance > 300);
        Set("travel", walker.Distance - 1f); Set("lateral", walker.Lane - 1.2f); Set("speed", 0f); Frames(2);
        PlayerKeyboard.SetKey(KeyCode.RightArrow, true); PlayerKeyboard.SetKey(KeyCode.DownArrow, true); Keys("D");
        PlayerKeyboard.SetKey(KeyCode.RightArrow, false); PlayerKeyboard.SetKey(KeyCode.DownArrow, false); Frames(60);
        Assert.True(walker.Down > 0);
        var police = Field<RashPolice>("police");
        police.BeginPatrolPursuit(race.PlayerDistance + 1f, race.PlayerLane + 1.2f);
        Strike(race, police.Rider, 1.2f, new[] { KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.D });
        // The police rider also loses 44 to a kick, going from 100 to 56.
        Assert.Equal(("KICK", 56f), (Feedback, police.Rider.Balance));
    }

    [Fact]
    public void APatrolBesideTheStoppedRiderBustsHimAndTheResultsChargeTheFine()
    {
        var race = Running();
        var police = Field<RashPolice>("police");
        Assert.NotEmpty(police.PatrolPoints);
        // A patrol 20 behind busts the player. The 200 fine takes cash from 1000 to 800 and is
        // saved.
        police.BeginPatrolPursuit(race.PlayerDistance - 20f, 4f);
        for (int i = 0; i < 1000 && !Shown.Contains("RACE RESULTS"); i++) Frames(1);
        Assert.Equal((RashRaceState.Phase.GameOver, "BUSTED"), (race.State, race.GameOverReason));
        Assert.Contains("FINE   -$200     CASH $800", Shown);
        Assert.Contains("\"cash\":800", PlayerPrefs.GetString("RASH_GARAGE_V1"));
        Assert.Equal(1, race.LifetimeStats.busted);
    }

    [Fact]
    public void SlicksRampsSignsWalkersCrossTrafficAndCarsActOnTheRider()
    {
        var race = Running();
        PlayerKeyboard.SetKey(KeyCode.S, true);
        var obstacles = Field<List<RashRoadObstacle>>("obstacles");
        var hazards = Field<RashHazardMotion>("playerHazards");
        var slick = obstacles.First(o => o.Effect == RashRoadObstacle.EffectKind.Slippery && o.Distance > 300);
        RideInto(slick.Distance, slick.Lane, 0);
        // Ridden with no extra frames, then up to 40 frames for the slip to take hold.
        for (int i = 0; i < 40 && hazards.Remaining == 0; i++) Frames(1);
        Assert.Equal(slick.SlipGrip, hazards.Grip);
        var ramp = obstacles.First(o => o.Effect == RashRoadObstacle.EffectKind.Ramp && o.Distance > 300);
        RideInto(ramp.Distance, ramp.Lane, 20);
        Assert.True(Field<float>("playerJump") > 0);
        // Gives the jump time to land before the next spot.
        Frames(90);
        var sign = obstacles.First(o => o.Breakable && o.Distance > 300);
        RideInto(sign.Distance, sign.Lane);
        Assert.True(sign.Broken);
        var walker = Field<RashRoadActors>("roadActors").Actors.First(a => a.Type == RashRoadActors.Kind.Pedestrian && a.Enabled && !a.Crosses && a.Distance > 300);
        RideInto(walker.Distance, walker.Lane);
        Assert.True(walker.Down > 0);
        var crossing = Field<RashCrossTraffic>("crossTraffic").Cars[0];
        // Stops 60 short, so the crossing car starts without a fall.
        RideInto(crossing.Distance - 60f, 0f, 10);
        Assert.True(crossing.Active);
        Assert.Equal(0, race.PlayerFalls);
        // Takes the nearest car more than 200 ahead.
        var car = Field<RashTraffic>("traffic").Cars.OrderBy(c => c.Distance).First(c => c.Distance > race.PlayerDistance + 200);
        RideInto(car.Distance, car.Lane, 0);
        for (int i = 0; i < 90 && race.PlayerFalls == 0; i++) Frames(1);
        Assert.Equal((1, "HIT A CAR!", RashRaceState.Recovery.Thrown), (race.PlayerFalls, Feedback, race.PlayerRecovery));
        Assert.True(race.BikeHealth < 100);
    }

    [Fact]
    public void MenuAndRaceMusicEnginesEffectsAndTheSirenPlayThroughTheirSources()
    {
        Start(); Frames(10);
        var sound = Field<RashAudio>("sound");
        AudioSource Source(string name) => sound.GetComponentsInChildren<AudioSource>().First(s => s.gameObject.name == name);
        Assert.Equal(("menu", "loop", true), (sound.ActiveMusic, Source("Original music loop").clip.name, Source("Original music loop").isPlaying));
        var race = Field<RashRaceState>("race");
        Keys("Return"); Frames(300);
        PlayerKeyboard.SetKey(KeyCode.S, true); Frames(60);
        Assert.Equal(("brazil", "brazil_intro", "brazil_loop"), (sound.ActiveMusic, Source("Original music intro").clip.name, Source("Original music loop").clip.name));
        var engine = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).First(s => s.gameObject.name == "Motorcycle engine audio");
        Assert.True(engine.isPlaying && engine.volume > 0);
        Assert.Equal(RashCategoryGain.Engines, engine.GetComponent<RashCategoryGain>().Group);
        PlayerKeyboard.SetKey(KeyCode.S, false);
        Strike(race, race.Rivals[13], 1.2f, new[] { KeyCode.D });
        // A hit plays exactly one of sounds 85 to 87, and one of 17 to 24.
        Assert.Equal(1, sound.Count(85) + sound.Count(86) + sound.Count(87));
        Assert.Equal(1, Enumerable.Range(17, 8).Sum(sound.Count));
        Field<RashPolice>("police").BeginPatrolPursuit(race.PlayerDistance - 20f, 4f); Frames(5);
        Assert.True(sound.Sirening);
        Assert.Equal("seq_100", Source("Original police siren").clip.name);
    }
}
