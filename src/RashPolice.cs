using System.Collections.Generic;
using UnityEngine;

public sealed class RashPolice
{
    const float StopSpeed = 1;
    public float[] PatrolPoints { get; private set; }
    public float EncounterChance { get; private set; }
    public bool EncounterEnabled { get; private set; }
    public bool NativePursuitEnabled { get; private set; }
    public bool NativePursuitSpawned { get; private set; }
    public bool StragglerPursuitSpawned { get; private set; }
    bool nativeEncounter, courseSchedule, manualPursuit;
    public System.Func<float, float, Vector2?> ConcealedPatrolPlacement;
    public const float StragglerGrace = 45, StragglerGap = 350;
    public static bool StragglerTrigger(RashRaceState race)
    {
        if (race.State != RashRaceState.Phase.Running || race.Elapsed < StragglerGrace ||
            race.Place != 15 || race.PlayerDistance < 118) return false;
        // With no rivals the lead stays infinite, so the trigger passes.
        float lead = float.PositiveInfinity;
        foreach (RashRaceState.Rival rider in race.Rivals)
            lead = Mathf.Min(lead, rider.Distance - race.PlayerDistance);
        return lead >= StragglerGap;
    }
    float encounterOrigin;
    public readonly RashRaceState.Rival Rider = new RashRaceState.Rival { Name = "GALLEGO", Weapon = RashWeapon.Club };
    public int StageLevel { get; private set; } = 1;

    public RashPolice(float[] patrolPoints = null, float encounterChance = 0)
    {
        // Null enables native pursuit with no patrol points; an explicit array disables it.
        ConfigureEncounters(patrolPoints ?? new float[0], encounterChance, patrolPoints == null);
    }
    public void ConfigureEncounters(float[] patrolPoints, float encounterChance, bool nativePursuit = false)
    {
        courseSchedule = false;
        PatrolPoints = (float[])patrolPoints.Clone();
        EncounterChance = Mathf.Clamp01(encounterChance);
        NativePursuitEnabled = nativePursuit;
    }
    /// <summary>Imported courses have authored junctions; this only fills long quiet gaps on every patrol.</summary>
    public void ConfigureCoursePatrol(int country, float finish)
    {
        // Explicitly configured points are kept; only an empty schedule or one built here is
        // replaced.
        if (PatrolPoints.Length != 0 && !courseSchedule) return;
        courseSchedule = true;
        const float spacing = 4828.032f;
        const float start = RashRaceState.StartDistance;
        // One slot always lands between 42% and 70% of the finish.
        var slots = new List<float> { Mathf.Lerp(finish * 0.42f, finish * 0.7f, Random.value) };
        // Each spacing-wide window from 18 to finish gets its midpoint unless a slot already falls
        // in it. Example: finish 10000 leaves a last window of 9674.064..10000, midpoint 9837.032.
        for (float begin = start; begin < finish; begin += spacing)
        {
            float end = Mathf.Min(finish, begin + spacing);
            if (!slots.Exists(z => z >= begin && z < end)) slots.Add((begin + end) * 0.5f);
        }
        slots.Sort();
        float previous = start;
        // Any gap wider than spacing gets its midpoint inserted. previous stays put and i--
        // re-tests the new slot, so a wide gap keeps halving until every gap fits.
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i] - previous > spacing)
            {
                slots.Insert(i, (previous + slots[i]) * 0.5f);
                i--;
            }
            else previous = slots[i];
        }
        PatrolPoints = slots.ToArray();
        EncounterChance = 1;
        NativePursuitEnabled = true;
        patrolSide = RashCountryCatalog.Get(country).leftTraffic ? -1 : 1;
    }
    public void SetStageLevel(int level) { StageLevel = Mathf.Clamp(level, 1, 5); }
    public static readonly int[] NativeBenchmarks = { 6000, 8000, 9000, 10000, 11000 };
    public static bool NativeProgressTrigger(float elapsed, float nativeDistance, int level = 1)
    {
        // Before 60 s the time term would be negative. At exactly 60 it is zero, so only a
        // distance of 16 or less can fire.
        if (elapsed < 60) return false;
        // Cross-multiplied so there is no division. It fires while native progress past 16 is at
        // most benchmark × (elapsed × 60 − 3600) / 65536. Example: level 1 at 70 s gives 6000 ×
        // 600 / 65536 ≈ 54.9, so it fires while nativeDistance ≤ about 70.9.
        return NativeBenchmarks[Mathf.Clamp(level, 1, 5) - 1] * (elapsed * 60 - 3600) >=
            Mathf.Max(0, nativeDistance - 16) * 65536;
    }

    public bool Active { get; private set; }
    public bool Chasing { get; private set; }
    public float ArrestProgress { get; private set; }
    public bool DevPreview { get; private set; }
    float patrolSide = 1;
    float attackSide = 1;
    bool passingRider;
    float remountGrace;
    bool playerWasDown;
    int patrol;
    float chaseTime;

    public void Reset()
    {
        manualPursuit = DevPreview = false;
        remountGrace = 0;
        playerWasDown = false;
        // Short-circuiting means Random.value is drawn only for a fractional chance. A chance of 0
        // or 1 leaves the random sequence untouched.
        EncounterEnabled = PatrolPoints.Length != 0 &&
            (EncounterChance >= 1 || EncounterChance > 0 && Random.value < EncounterChance);
        NativePursuitSpawned = StragglerPursuitSpawned = nativeEncounter = false;
        encounterOrigin = 0;
        Rider.Coast.Reset();
        Rider.LostAccessories = Rider.ContactPeers = 0;
        Rider.SideVelocity = 0;
        Rider.Hazards.Reset();
        patrol = 0;
        Active = Chasing = false;
        ArrestProgress = chaseTime = 0;
        attackSide = 1;
        passingRider = false;
        Rider.Weapon = RashWeapon.Club;
        Rider.Distance = PatrolPoints.Length != 0 ? PatrolPoints[0] : 0;
        // Parked 0.725 outside the road edge on the patrol side.
        Rider.Lane = (RashCourse.HalfWidth(Rider.Distance) + 0.725f) * patrolSide;
        Rider.Speed = Rider.Down = 0;
        Rider.TargetLane = Rider.Lane;
        Rider.Balance = 100;
        Rider.RecoveryState = RashRaceState.Recovery.Riding;
        Rider.FinishTime = -1;
        Rider.Falls = 0;
        Rider.HitCooldown = Rider.CrashGrace = Rider.Reaction = Rider.RecoveryTime = Rider.RecoveryPhaseTime = 0;
        Rider.AttackWindup = Rider.Recoil = Rider.Stun = Rider.ShoveRecovery = Rider.KickSlideTime = 0;
        Rider.AttackCooldown = 2;
        Rider.AttackStarted = false;
        Rider.AttackTarget = -1;
        Rider.AttackLeft = false;
        Rider.FootPosition = Rider.BikePosition = new Vector2(Rider.Lane, Rider.Distance);
        Rider.ThrowOrigin = Rider.FootPosition;
        Rider.RunOverCooldown = 0;
    }

    public void BeginPatrolPursuit(float distance, float lane, bool manual = false)
    {
        DevSpawn(distance, lane);
        manualPursuit = manual;
        // DevSpawn sets DevPreview, which would make Step return early.
        DevPreview = false;
        Chasing = true;
        nativeEncounter = true;
        encounterOrigin = distance;
        Rider.TargetLane = lane;
    }

    public void DevSpawn(float distance, float lane)
    {
        // Placement must not disturb the random sequence.
        Random.State random = Random.state;
        Reset();
        Random.state = random;
        DevPreview = true;
        Active = true;
        Chasing = false;
        Rider.Distance = distance;
        Rider.Lane = Rider.TargetLane = lane;
        Rider.Speed = 0;
        Rider.BikePosition = Rider.FootPosition = new Vector2(lane, distance);
    }

    public void DevDespawn()
    {
        manualPursuit = DevPreview = false;
        Active = Chasing = false;
        ArrestProgress = chaseTime = 0;
        Rider.Speed = 0;
    }

    public void Step(float dt, RashRaceState race, float playerSpeed, List<RashTraffic.Car> traffic = null, RashTraffic.Car special = null)
    {
        Rider.AttackStarted = false;
        if (DevPreview) return;
        // Without automatic police only an active manual pursuit survives; all else despawns each
        // step.
        if (!RashDevTools.AutoPolice && !(manualPursuit && Active)) { DevDespawn(); return; }
        if (race.State != RashRaceState.Phase.Running) return;
        if (!Active)
        {
            manualPursuit = false;
            // Only moves forward: skips points the player passed by more than 160 and points spawn
            // safety rejects.
            while (patrol < PatrolPoints.Length && (race.PlayerDistance > PatrolPoints[patrol] + 160 ||
                !RashPoliceSpawnSafety.Allowed(PatrolPoints[patrol])))
                patrol++;
            float native = RashCourse.UnitsPerNative > 0 ? RashCourse.UnitsPerNative : 4.836826f;
            // Converts course units to native units from an 18-unit start. Example: nativeStart 8,
            // player at 500, 4.836826 per native gives 8 + 482 / 4.836826 ≈ 107.65.
            float nativeDistance = (RashCourse.Data != null ? RashCourse.Data.nativeStart : 8) + (race.PlayerDistance - RashRaceState.StartDistance) / native;
            bool speedTrigger = NativePursuitEnabled && !NativePursuitSpawned &&
                NativeProgressTrigger(race.Elapsed, nativeDistance, StageLevel);
            bool straggler = NativePursuitEnabled && !StragglerPursuitSpawned && StragglerTrigger(race);
            // Spawns 300 behind the player. Past 323 that point is at least 23.
            if ((speedTrigger || straggler) && RashPoliceSpawnSafety.Allowed(Mathf.Max(0, race.PlayerDistance - 300)) && race.PlayerDistance > 323)
            {
                // Each trigger fires once per Reset; the speed trigger wins when both hold.
                if (speedTrigger) NativePursuitSpawned = true; else StragglerPursuitSpawned = true;
                nativeEncounter = true;
                Active = Chasing = true;
                attackSide = 1;
                Rider.Distance = Mathf.Max(0, race.PlayerDistance - 300);
                Rider.Lane = Mathf.Clamp(race.PlayerLane + 1.65f, -RashCourse.HalfWidth(Rider.Distance) + 1.2f,
                    RashCourse.HalfWidth(Rider.Distance) - 1.2f);
                // Straggler pursuit runs 8 faster than the player, within 20..72.
                Rider.Speed = speedTrigger ? 7.3242188f * native : Mathf.Clamp(playerSpeed + 8, 20, 72);
            }
            else if (EncounterEnabled && patrol < PatrolPoints.Length &&
                race.PlayerDistance >= PatrolPoints[patrol] - 180)
            {
                Vector2 place = new Vector2((RashCourse.HalfWidth(PatrolPoints[patrol]) + 0.725f) * patrolSide,
                    PatrolPoints[patrol]);
                if (courseSchedule && ConcealedPatrolPlacement != null)
                {
                    Vector2? concealed = ConcealedPatrolPlacement(PatrolPoints[patrol], patrolSide);
                    // Without cover the patrol index is kept, so placement is retried next step.
                    if (!concealed.HasValue) return;
                    place = concealed.Value;
                }
                // An unsafe placement gives up this patrol point for good.
                if (!RashPoliceSpawnSafety.Allowed(place.y)) { patrol++; return; }
                nativeEncounter = false;
                Active = true;
                Rider.Distance = place.y;
                Rider.Lane = place.x;
                Rider.Speed = 0;
            }
            else return;
            encounterOrigin = Rider.Distance;
            Rider.Down = Rider.Stun = Rider.HitCooldown = Rider.Reaction = Rider.Recoil = Rider.ShoveRecovery = Rider.KickSlideTime = 0;
            Rider.StunWeapon = RashWeapon.None;
            Rider.Balance = 100;
            Rider.RecoveryState = RashRaceState.Recovery.Riding;
            Rider.AttackWindup = 0;
            Rider.AttackCooldown = 2;
            Rider.Coast.Reset();
            Rider.Hazards.Reset();
            Rider.FootPosition = Rider.BikePosition = new Vector2(Rider.Lane, Rider.Distance);
        }
        Rider.CrashGrace = Mathf.Max(0, Rider.CrashGrace - dt);
        Rider.HitCooldown = Mathf.Max(0, Rider.HitCooldown - dt);
        Rider.RunOverCooldown = Mathf.Max(0, Rider.RunOverCooldown - dt);
        Rider.AttackCooldown = Mathf.Max(0, Rider.AttackCooldown - dt);
        Rider.Stun = Mathf.Max(0, Rider.Stun - dt);
        Rider.Reaction = Mathf.Max(0, Rider.Reaction - dt);
        // After the player remounts there are 2.5 s with no attack and no arrest progress.
        if (playerWasDown && race.PlayerDown == 0) remountGrace = 2.5f;
        playerWasDown = race.PlayerDown > 0;
        remountGrace = Mathf.Max(0, remountGrace - dt);
        if (Rider.Down > 0)
        {
            // Held at 2.5 while the pursuer is down, so the grace only counts down once it rides
            // again.
            remountGrace = 2.5f;
            race.StepAuxiliaryRecovery(Rider, dt);
            ArrestProgress = 0;
            if (Rider.Down == 0) attackSide = Rider.Lane < race.PlayerLane ? -1 : 1;
            if (race.PlayerDistance - Rider.Distance > 180)
            {
                // Triggered pursuits never consume a patrol point.
                if (!nativeEncounter) patrol++;
                Active = Chasing = false;
                chaseTime = 0;
            }
            return;
        }
        // A parked patrol starts chasing once the player is within 32 of it or past it.
        if (!Chasing && race.PlayerDistance > Rider.Distance - 32)
        {
            Chasing = true;
            attackSide = Rider.Lane >= race.PlayerLane ? 1 : -1;
        }
        if (!Chasing) return;
        chaseTime += dt;
        float bikeGap = race.PlayerDistance - Rider.Distance;
        // Example: player at 40 with rearGap 5 gives target 50; with rearGap −3 it gives 34.
        float rearGap = race.PlayerDistance - 0.5f - (Rider.Distance + playerSpeed * dt);
        // A faster player can open distance; one already level with the proposed bumper does not ram them backward.
        float target = Mathf.Clamp(playerSpeed + Mathf.Clamp(rearGap * 2, -18, 14), 0, 76.7619f);
        if (race.PlayerDown > 0 || playerSpeed < StopSpeed)
            target = Mathf.Clamp(bikeGap * 3, 0, 50);
        // Brakes at 55 per second but accelerates at only 30.
        Rider.Speed = Mathf.MoveTowards(Rider.Speed, target, dt * (target < Rider.Speed ? 55 : 30));
        float before = Rider.Distance;
        Rider.Distance += Rider.Speed * dt;
        if (race.PlayerDown > 0 || playerSpeed < StopSpeed)
        {
            if (Mathf.Abs(before - race.PlayerDistance) < 4 &&
                Mathf.Abs(Rider.Lane - race.PlayerLane) < 2)
            { Rider.Distance = before; Rider.Speed = 0; }
            // Without a bumper overlap the guard stays one bumper back, braking to that stop point.
            else if (before <= race.PlayerDistance - 1.5f && Rider.Distance >= race.PlayerDistance - 1.5f)
            { Rider.Distance = race.PlayerDistance - 1.5f; Rider.Speed = 0; }
        }
        // Near a road edge the attack side is forced toward the centre.
        if (race.PlayerLane > 4.5f) attackSide = -1;
        else if (race.PlayerLane < -4.5f) attackSide = 1;
        float lane = race.PlayerLane + attackSide * 1.55f;
        float other = race.PlayerLane - attackSide * 1.55f;
        // An occupied preferred lane does not pin the rider behind the player; use the free side.
        if (OccupiedByRider(lane, race) && !OccupiedByRider(other, race)) { attackSide = -attackSide; lane = other; passingRider = true; }
        // Impassable traffic cannot be muscled aside: swing to the far clear lane, or step back and wait.
        if (traffic != null && race.PlayerDown == 0 && playerSpeed >= StopSpeed && !ClearLane(lane, traffic, special))
        {
            float opposite = race.PlayerLane - attackSide * 1.55f;
            if (ClearLane(opposite, traffic, special)) { attackSide = -attackSide; lane = opposite; }
            else if (ClearLane(0, traffic, special)) lane = 0;
            else Rider.Speed = Mathf.MoveTowards(Rider.Speed, Mathf.Max(0, playerSpeed - 12), dt * 55);
        }
        if (KickstandIsleOfMan.IsActive)
            lane = Mathf.Clamp(lane, -RashCourse.HalfWidth(Rider.Distance) + 0.8f, RashCourse.HalfWidth(Rider.Distance) - 0.8f);
        Rider.TargetLane = lane;
        Rider.Lane = Mathf.Clamp(Rider.Lane + Rider.Hazards.Step(dt, Rider.Speed), -RashRaceState.ShoulderLimit, RashRaceState.ShoulderLimit);
        // Read before StepShove, so a shove that ends this step still blocks steering until the
        // next one.
        bool shoving = Mathf.Abs(Rider.Recoil) > 0.001f || Rider.ShoveRecovery > 0;
        RashRaceState.StepShove(Rider, dt);
        if (!shoving && Rider.Stun == 0)
            Rider.Lane = Mathf.MoveTowards(Rider.Lane, lane, dt * Mathf.Min(4, Rider.Speed * 0.7f) * Rider.Hazards.Grip);
        if (passingRider && Mathf.Abs(Rider.Lane - lane) < 0.2f) passingRider = false;
        float alignedGap = Mathf.Abs(Rider.Distance - race.PlayerDistance);
        float laneGap = Mathf.Abs(Rider.Lane - race.PlayerLane);
        // The arrest zone is wider than the attack reach.
        bool sideBy = alignedGap < 4 && laneGap < 2;
        bool inReach = alignedGap < 3.2f && laneGap < 2.3f;
        if (Rider.Stun > 0)
            Rider.AttackWindup = 0;
        else if (Rider.AttackWindup > 0)
        {
            Rider.AttackWindup = Mathf.Max(0, Rider.AttackWindup - dt);
            // A rival target is struck without a reach check. The player is struck only if still
            // in reach when the windup ends.
            if (Rider.AttackWindup == 0)
            {
                if (Rider.AttackTarget >= 0) race.StrikeOtherRider(Rider, race.Rivals[Rider.AttackTarget]);
                else if (inReach) race.StrikePlayerFromPolice(Rider);
            }
        }
        else if (inReach && remountGrace <= 0 && Rider.AttackCooldown == 0 && race.PlayerDown == 0)
        {
            Rider.AttackStarted = true;
            Rider.AttackWindup = 0.27777776f;
            Rider.AttackCooldown = 6;
            Rider.AttackTarget = -1;
            Rider.AttackLeft = race.PlayerLane < Rider.Lane;
        }
        // Runs after the player check; a windup started above already blocks a rival attack this
        // step. The 0.1 floor caps the cooldown at 60 s.
        if (Rider.Stun == 0 && Rider.AttackWindup == 0 && Rider.AttackCooldown == 0 &&
            race.OtherRiderInReach(Rider) is int riderTarget && riderTarget >= 0)
        {
            Rider.AttackTarget = riderTarget;
            Rider.AttackLeft = race.Rivals[riderTarget].Lane < Rider.Lane;
            Rider.AttackStarted = true;
            Rider.AttackWindup = 0.27777776f;
            Rider.AttackCooldown = 6 / Mathf.Max(0.1f, RashRaceState.AiCombatIntensity);
        }
        // Builds only while alongside a downed or stopped player with no remount grace. Otherwise
        // it drains at twice the rate; 2 s busts.
        ArrestProgress = remountGrace <= 0 && sideBy && (race.PlayerDown > 0 || playerSpeed < StopSpeed) ?
            ArrestProgress + dt : Mathf.Max(0, ArrestProgress - dt * 2);
        if (ArrestProgress >= 2) race.BustPlayer();
        // Gives up when 180 behind after 20 s of chasing, or when the player is 1200 past the
        // encounter start and 70 ahead.
        if ((bikeGap > 180 && chaseTime > 20) ||
            (race.PlayerDistance > encounterOrigin + 1200 && bikeGap > 70))
        { if (!nativeEncounter) patrol++; Active = Chasing = false; ArrestProgress = chaseTime = 0; }
    }

    bool OccupiedByRider(float lane, RashRaceState race)
    {
        foreach (RashRaceState.Rival rival in race.Rivals)
            if (rival.Down == 0 && !rival.Finished && Mathf.Abs(rival.Distance - Rider.Distance) < 4 &&
                Mathf.Abs(rival.Lane - lane) < 1.5f) return true;
        return false;
    }

    bool ClearLane(float lane, List<RashTraffic.Car> traffic, RashTraffic.Car special)
    {
        foreach (RashTraffic.Car car in traffic) if (!ClearCar(lane, car)) return false;
        return special == null || ClearCar(lane, special);
    }

    bool ClearCar(float lane, RashTraffic.Car car)
    {
        float ahead = car.Distance - Rider.Distance;
        // Needed clearance grows with closing speed. Example: rider 50, car 30 gives 80. Cars 6 or
        // more behind, or 2.79 lanes away, never block.
        float required = Mathf.Clamp((Rider.Speed - car.Speed) * 3 + 20, 30, 120);
        return ahead <= -6 || ahead >= required ||
            Mathf.Abs(car.Lane - lane) >= 2.79f;
    }

    public void Hit(RashRaceState race, RashStrike strike, RashWeapon weapon)
    {
        // Ignored while inactive, down, or within the 0.65 s hit cooldown.
        if (!Active || Rider.Down > 0 || Rider.HitCooldown > 0) return;
        if (race.LifetimeStats != null) race.LifetimeStats.hitsLanded++;
        Rider.Balance = Mathf.Max(0, Rider.Balance - race.StrikeStaminaDamage(strike, weapon));
        Rider.HitCooldown = 0.65f;
        Chasing = true;
        ArrestProgress = 0;
        Rider.AttackWindup = 0; // a struck pursuer cannot complete its kick or swing
        Rider.AttackCooldown = Mathf.Max(Rider.AttackCooldown, 1.2f);
        Rider.Reaction = 0.55f;
        Rider.HitSide = Rider.Lane < race.PlayerLane ? -1 : 1;
        Rider.HitImpulse = RashRaceState.TrackStrikeImpulse(strike);
        if (strike == RashStrike.Kick) race.ApplyKickShove(Rider, Rider.HitSide);
        if (RashCombat.Stuns(weapon)) { Rider.Stun = RashCombat.StunDuration; Rider.StunWeapon = weapon; }
        if (Rider.Balance == 0) race.CrashAuxiliaryRider(Rider, null, true);
    }

}
