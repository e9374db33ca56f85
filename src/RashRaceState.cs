using System;
using UnityEngine;

public sealed class RashRaceState
{
    public const int RivalCount = 14;
    public const float StartDistance = 18f;
    public const float UnitsPerMile = 1609.344f;
    public const float TestRaceMiles = 5.5f;
    /// <summary>
    /// 18 + 5.5 * 1609.344 = 8869.392.
    /// </summary>
    public const float DefaultFinishDistance = StartDistance + TestRaceMiles * UnitsPerMile;
    const float AggressionRate = 1f;
    const float OpponentPace = 0.972f;
    public const float RoadScale = 1.125f;
    /// <summary>
    /// 13.75 * 1.125 = 15.46875.
    /// </summary>
    public const float RoadWidth = 13.75f * RoadScale;
    public const float ShoulderLimit = 36f;
    public const float ThrowDuration = 1f;
    public const float KnockoutDazeDuration = 1f;
    public const float ProneDuration = 0.5f;
    public const float GetUpDuration = 0.3f;
    public const float PlayerFallBeforeRunning = 2.8f;
    public const float PickupDuration = 0.9f;
    public const float FootSpeed = 5f;
    public const float PlayerReturnSpeed = 13.5f;
    public const float BikeLeash = 30.48f;
    internal float ActivePlayerGetUpSeconds;
    internal Func<bool> PreviewReadyToStand;
    internal Func<Rival, bool> PreviewRivalReadyToStand;
    internal Vector2 RecoveryApproach;

    /// <summary>
    /// Only moves the wreck once a coast has started.
    /// </summary>
    public void ResolveCoastingBike(Vector2 p)
    {
        if (PlayerCoast.Started) BikePosition = p;
    }

    public void FatalBridgeFall(float side)
    {
        if (State != Phase.Running) return;
        BeginPlayerFall();
        // Mathf.Sign gives 1 for a side of 0, so the throw then goes right.
        PlayerThrowOffset = new Vector2(Mathf.Sign(side) * 6f, 7f);
        PlayerThrowHeight = 3f;
        PlayerCoast.Reset();
        PlayerAttackWindup = 0f;
        // The race ends directly, so StepRecovery no longer runs; StepTerminalFall plays the fall.
        State = Phase.GameOver;
        GameOverReason = "FELL OFF BRIDGE";
    }
    public float WaterTime { get; private set; }

    public void EnterWater()
    {
        // Ignored while a water timer runs; the rider is out for 2 s.
        if (WaterTime > 0f) return;
        WaterTime = 2f;
        PlayerDown = KnockoutDazeDuration;
        PlayerRecovery = Recovery.Dazed;
        PlayerCoast.Reset();
        PlayerStun = PlayerReaction = 0f;
        PlayerAttackWindup = 0f;
    }

    public void EnterWater(Rival r)
    {
        if (r.WaterTime > 0f) return;
        r.WaterTime = 2f;
        r.Down = KnockoutDazeDuration;
        r.RecoveryState = Recovery.Dazed;
        r.Coast.Reset();
        r.Speed = 0f;
        r.Stun = r.AttackWindup = 0f;
    }

    bool StepPlayerWater(float dt)
    {
        if (WaterTime <= 0f) return false;
        WaterTime = Mathf.Max(0f, WaterTime - dt);
        // Returns the player to lane 0 at the current distance with full stamina limit and 2 s
        // obstacle grace; still returns true, so recovery resumes next step.
        if (WaterTime <= 0f)
        {
            PlayerLane = 0f;
            Vector2 point = new Vector2(0f, PlayerDistance);
            BikePosition = FootPosition = point;
            PlayerRecovery = Recovery.Riding;
            PlayerDown = 0f;
            RecoveryTime = RecoveryPhaseTime = 0f;
            PlayerBalance = PlayerStaminaLimit;
            obstacleGrace = 2f;
            PlayerCoast.Reset();
        }
        return true;
    }

    bool StepRivalWater(Rival r, float dt)
    {
        if (r.WaterTime <= 0f) return false;
        r.WaterTime = Mathf.Max(0f, r.WaterTime - dt);
        if (r.WaterTime <= 0f)
        {
            // Rivals come back within lanes ±2.8 of where they went in.
            r.Lane = r.TargetLane = Mathf.Clamp(r.Lane, -2.8f, 2.8f);
            r.FootPosition = r.BikePosition = new Vector2(r.Lane, r.Distance);
            r.RecoveryState = Recovery.Riding;
            r.Down = 0f;
            r.RecoveryTime = r.RecoveryPhaseTime = 0f;
            r.CrashGrace = 2f;
            r.Balance = 100f;
            r.Hazards.Reset();
        }
        return true;
    }

    public RashBikeCatalog.Stats CurveLabBike { get; set; }

    /// <summary>
    /// Level is clamped to 1..5 and the race restarts.
    /// </summary>
    public void SetStageLevel(int level)
    {
        StageLevel = Mathf.Clamp(level, 1, 5);
        Reset();
    }

    internal float ObstacleGrace { get { return obstacleGrace; } }
    public Recovery PlayerRecovery { get; private set; }
    public float RecoveryTime { get; private set; }
    public float RivalRecoverySpeed { get; set; }
    internal bool TrackWeightedHits { get; set; }

    /// <summary>
    /// Weighted mode fixes punches at 17 and backhands at 22; other strikes use RashCombat.
    /// </summary>
    internal float StrikeStaminaDamage(RashStrike strike, RashWeapon weapon)
    {
        return TrackWeightedHits && (strike == RashStrike.Punch || strike == RashStrike.Backhand)
            ? strike == RashStrike.Backhand ? 22f : 17f
            : RashCombat.StrikeDamage(strike, weapon);
    }
    internal float PlayerHitSide { get; private set; }
    internal float PlayerHitImpulse { get; private set; }
    internal static float TrackStrikeImpulse(RashStrike strike)
    {
        switch (strike)
        {
            case RashStrike.Kick:
                return 36f;
            case RashStrike.Weapon:
                return 31f;
            case RashStrike.Backhand:
                return 25f;
            default:
                return 21f;
        }
    }
    public bool HasBeenKnockedOut { get; private set; }
    /// <summary>
    /// After any stamina knockout the limit drops to 75 for the rest of the race.
    /// </summary>
    public float PlayerStaminaLimit { get { return HasBeenKnockedOut ? 75f : 100f; } }
    public Vector2 PlayerThrowOffset { get; private set; }
    Vector2 playerThrowOrigin;
    internal RashCrashFlight PlayerCrashFlight;
    internal Vector2 PlayerRecoveryGoal { get { return BikePosition + RecoveryApproach; } }
    internal void SetPreviewRecoveryFoot(Vector2 point) { FootPosition = point; }
    public Vector2 WalkInput;
    public Vector2 FootPosition { get; private set; }
    public Vector2 BikePosition { get; private set; }
    public float RecoveryPhaseTime { get; private set; }
    readonly RashInventory inventory;
    public RashStrike PlayerAttackKind;
    public float PlayerAttackWindup;
    float lastRidingSpeed;
    public float PlayerLane { get; private set; }
    public string GameOverReason { get; private set; }
    float recoveryBest = float.PositiveInfinity;
    public float FinishDistance { get; private set; }
    public void SetCourseLength(float distance)
    {
        // At least StartDistance + 1, so Progress never divides by zero; the race restarts.
        FinishDistance = Mathf.Max(StartDistance + 1f, distance);
        Reset();
    }
    public RashWeapon PlayerWeapon => inventory.HeldWeapon;
    public string WeaponEvent { get; private set; }
    public int WeaponEventVersion { get; private set; }
    public float PlayerReaction { get; private set; }
    public float PlayerHealth { get { return PlayerBalance; } }
    public float BikeHealth { get; private set; }
    public static bool BikeInvincible { get; set; }

    /// <summary>
    /// Runs before each play session so the flag does not carry over when statics survive.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetBikeCheat()
    {
        BikeInvincible = false;
    }
    public RashLifetimeStats LifetimeStats { get; set; }
    float playerHitCooldown;
    float playerThrowHeight = 0.9f;
    public float PlayerThrowHeight { get { return playerThrowHeight; } private set { playerThrowHeight = value; } }
    public float MilesRemaining { get { return (FinishDistance - PlayerDistance) / UnitsPerMile; } }
    float obstacleGrace;
    bool knockoutFall;
    public float PlayerPickupSeconds { get; set; } = PickupDuration;
    internal float WreckDisplaySeconds = 1.2f;
    public float PlayerGetUpSeconds { get; set; } = GetUpDuration;
    public float PlayerRecoverySpeed { get; set; } = PlayerReturnSpeed;
    public float RivalPickupSeconds { get; set; } = PickupDuration;
    internal float PlayerDazeSeconds { get; set; } = KnockoutDazeDuration;
    public readonly RashCoastingBike PlayerCoast = new RashCoastingBike();
    public Phase State { get; private set; }
    public float Countdown { get; private set; }
    public float Elapsed { get; private set; }
    public float PlayerDistance { get; private set; }
    public float PlayerBalance { get; private set; }
    public float PlayerStun { get; private set; }
    public RashWeapon PlayerStunWeapon { get; private set; }
    public float PlayerDown { get; private set; }
    public float PlayerFinishTime { get; private set; }
    public int PlayerFalls { get; private set; }

    public void ResolvePlayerContact(float distance, float lane)
    {
        if (State != Phase.Running || PlayerDown > 0f) return;
        // Ignored while down; bike and foot snap to the resolved point.
        PlayerDistance = Mathf.Clamp(distance, StartDistance, FinishDistance);
        PlayerLane = Mathf.Clamp(lane, -ShoulderLimit, ShoulderLimit);
        Vector2 point = new Vector2(PlayerLane, PlayerDistance);
        BikePosition = FootPosition = point;
    }

    public void DisplacePlayer(float amount)
    {
        if (State != Phase.Running || PlayerDown > 0f) return;
        PlayerLane = Mathf.Clamp(PlayerLane + amount, -ShoulderLimit, ShoulderLimit);
        Vector2 point = new Vector2(PlayerLane, PlayerDistance);
        BikePosition = FootPosition = point;
    }
    public int PlayerAttacker { get; private set; }
    public RashWeapon PlayerHitWeapon { get; private set; }
    float playerHealthBeforeHit;
    public string PlayerAttackerName { get; private set; }
    public float PlayerHealthBeforeHit { get { return playerHealthBeforeHit; } }
    public float PlayerLastDamage { get; private set; }
    public int Knockdowns { get; private set; }
    public int AdviserProvoked { get; private set; }
    float nextRivalAttackTime;
    public float Progress { get { return Mathf.InverseLerp(StartDistance, FinishDistance, PlayerDistance); } }

    /// <summary>
    /// During the race a rival counts ahead if finished or farther along; once the player has
    /// finished, only rivals with an earlier finish time count, so a tie favours the player.
    /// </summary>
    public int Place
    {
        get
        {
            int place = 1;
            foreach (Rival rival in Rivals)
                if (State == Phase.Finished ? rival.Finished && rival.FinishTime < PlayerFinishTime
                    : rival.Finished || rival.Distance > PlayerDistance) place++;
            return place;
        }
    }
    public int StageLevel { get; private set; } = 1;
    public readonly Rival[] Rivals = new Rival[RivalCount];
    public static float AiCombatIntensity = 1f;
    public float BikeCrashDamageScale { get; set; } = 1f;
    static readonly Vector2 ThrowOffset = new Vector2(3.8f, 1.5f);
    float bumpCooldown;
    public int BumpEventVersion { get; private set; }
    public float BumpPan { get; private set; }

    /// <summary>
    /// Bumps are rate limited to one per .55 s; listeners detect new ones by the version change.
    /// </summary>
    public void RegisterBump(float pan)
    {
        if (bumpCooldown > 0f || PlayerDown > 0f || State != Phase.Running) return;
        BumpEventVersion++;
        BumpPan = Mathf.Clamp(pan, -.7f, .7f);
        bumpCooldown = .55f;
    }

    /// <summary>
    /// This distance is not clamped as in SetCourseLength; a shared inventory keeps the held weapon
    /// across races.
    /// </summary>
    public RashRaceState(float finishDistance, RashInventory sharedInventory = null)
    {
        FinishDistance = finishDistance;
        inventory = sharedInventory ?? new RashInventory();
        for (int i = 0; i < RivalCount; i++) Rivals[i] = new Rival();
        Reset();
    }

    internal int PlayerLostAccessories;
    /// <summary>
    /// The held weapon, LifetimeStats and CurveLabBike are left as they are.
    /// </summary>
    public void Reset()
    {
        PlayerLostAccessories = 0;
        PlayerCoast.Reset();
        lastRidingSpeed = 0f;
        AiHitVersion = 0;
        AiHitDistance = 0f;
        State = Phase.Countdown;
        Countdown = 3f;
        Elapsed = 0f;
        AdviserProvoked = 0;
        PlayerDistance = StartDistance;
        PlayerBalance = 100f;
        PlayerDown = PlayerStun = 0f;
        PlayerStunWeapon = RashWeapon.None;
        HasBeenKnockedOut = knockoutFall = false;
        PlayerThrowOffset = ThrowOffset;
        playerThrowHeight = 0.9f;
        PlayerCrashFlight = null;
        bumpCooldown = 0f;
        BumpEventVersion = 0;
        BumpPan = 0f;
        BikeHealth = 100f;
        WaterTime = 0f;
        PlayerRecovery = Recovery.Riding;
        RecoveryPhaseTime = RecoveryTime = 0f;
        WalkInput = Vector2.zero;
        GameOverReason = null;
        PlayerLane = 0f;
        BikePosition = FootPosition = new Vector2(0f, StartDistance);
        obstacleGrace = 0f;
        PlayerFinishTime = -1f;
        PlayerFalls = Knockdowns = 0;
        playerHitCooldown = 0f;
        PlayerAttacker = -1;
        PlayerHitWeapon = RashWeapon.None;
        PlayerAttackerName = null;
        PlayerLastDamage = playerHealthBeforeHit = 0f;
        nextRivalAttackTime = 0f;
        PlayerReaction = 0f;
        PlayerAttackWindup = 0f;
        WeaponEvent = null;
        WeaponEventVersion = 0;
        for (int i = 0; i < RivalCount; i++)
        {
            Rival r = Rivals[i];
            r.LostAccessories = r.ContactPeers = 0;
            r.Coast.Reset();
            // Grid rows of three, rival 0 in front: rival 0 starts at 66 in lane -3.15, rival 1 in
            // the middle lane 2 back at 64, and the last row (12, 13) at 26 with no pull-back.
            int gridRow = 4 - i / 3;
            int lateralLane = i % 3 - 1;
            float grouping = gridRow > 0 && lateralLane == 0 ? 2f : 0f;
            r.Distance = StartDistance + 8f + gridRow * 10f - grouping;
            r.Lane = lateralLane * 2.8f * RoadScale;
            r.TargetLane = r.Lane;
            r.HitSide = 1f;
            r.Recoil = r.Down = r.Stun = r.Speed = r.HitCooldown = 0f;
            r.StunWeapon = RashWeapon.None;
            r.BodyShoveCooldown = r.KickSlideTime = r.ShoveRecovery = 0f;
            r.Contender = false;
            r.OilReleased = true;
            r.Balance = 100f;
            r.Falls = 0;
            r.FinishTime = -1f;
            RashCampaignRules.Rider entry = RashCampaignRules.ForSlot(StageLevel, i);
            r.Name = entry.name;
            r.Weapon = RashCampaignRules.Weapon(entry.weapon);
            r.NativePerformanceClass = entry.performance;
            r.Reaction = 0f;
            // Rival 0 waits 8 s before its first attack, rival 13 waits 12.55 s.
            r.AttackCooldown = (8f + i * .35f) / AggressionRate;
            r.DecisionTime = i * .03f;
            r.AttackWindup = 0f;
            r.AttackStarted = false;
            r.AttackTarget = -1;
            r.TrafficAvoiding = false;
            r.TrafficSpeedLimit = 1000f;
            r.ProvokedFor = 0f;
            // Opportunists are picked by name only.
            r.Opportunist = r.Name == "SCAB BOY" || r.Name == "AXLE";
            r.RubberBand = 0f;
            r.CatchupDelay = 4f;
            r.WaterTime = 0f;
            r.RecoveryState = Recovery.Riding;
            r.CrashGrace = r.RecoveryPhaseTime = r.RecoveryTime = 0f;
            r.FootPosition = r.BikePosition = new Vector2(r.Lane, r.Distance);
            r.ThrowOrigin = r.FootPosition;
            r.ThrowDisplacement = ThrowOffset;
            r.ThrowHeight = 0.9f;
            r.CollisionDaze = false;
            r.RunOverCooldown = 0f;
            r.CrashFlight = null;
            r.GridWheelieArmed = true;
            r.LaunchWheelie = false;
            r.WheelieAmount = 0f;
            r.Hazards.Reset();
        }
    }

    public void AdvanceCountdown(float dt)
    {
        if (State != Phase.Countdown) return;
        // Negative dt is treated as zero.
        Countdown = Mathf.Max(0f, Countdown - Mathf.Max(0f, dt));
        if (Countdown <= 0f) State = Phase.Running;
    }

    public bool HitRival(int index, bool kick, float side)
    {
        return StrikeRival(index, kick ? RashStrike.Kick : RashStrike.Punch, side);
    }

    public bool CrashPlayer(float impactSpeed, float? impactDistance = null, float? impactLane = null,
        RashCrashFlight flight = null)
    {
        // Obstacle grace is ignored only for a backward tip; impacts below speed 1 never count.
        if (State != Phase.Running || PlayerDown > 0f ||
            (obstacleGrace > 0f && !(flight != null && flight.BackwardTip)) || impactSpeed < 1f) return false;
        if (impactDistance.HasValue)
            PlayerDistance = Mathf.Clamp(impactDistance.Value, StartDistance, FinishDistance);
        if (impactLane.HasValue) PlayerLane = impactLane.Value;
        // Damage is impactSpeed * .28 clamped to 6..18: speed 10 costs 6, 40 costs 11.2, 80 costs
        // 18, each times BikeCrashDamageScale.
        if (!BikeInvincible)
            BikeHealth = Mathf.Max(0f, BikeHealth - Mathf.Clamp(impactSpeed * .28f, 6f, 18f) * BikeCrashDamageScale);
        // BeginPlayerFall rebuilds bike and foot from PlayerLane and PlayerDistance and resets the
        // throw to defaults, so the impact point must be stored before it and the flight applied
        // after it.
        BeginPlayerFall(false, true);
        ApplyPlayerFlight(flight);
        // The bike slides only on a backward tip, or in weighted mode on a flightless impact at
        // speed 8 or more.
        if (flight != null && flight.BackwardTip ||
            TrackWeightedHits && flight == null && impactSpeed >= 8f)
            PlayerCoast.BeginSlide(BikePosition, impactSpeed);
        // No further obstacle crash counts for 4.3 s except a backward tip.
        obstacleGrace = 4.3f;
        return true;
    }

    /// <summary>
    /// A rival already down is thrown again from the hit point without restarting recovery, so Down
    /// and the coast stay as they are and only Falls grows.
    /// </summary>
    internal void VehicleImpact(Rival rival, Vector2 hit, float impactSpeed,
        RashCrashFlight flight)
    {
        if (rival != null)
        {
            if (rival.Down <= 0f)
            {
                rival.Lane = hit.x;
                rival.Distance = hit.y;
                BeginRivalRecovery(rival);
            }
            else
            {
                ++rival.Falls;
                rival.RecoveryState = Recovery.Thrown;
                rival.RecoveryTime = rival.RecoveryPhaseTime = 0f;
                rival.FootPosition = rival.ThrowOrigin = hit;
                rival.ThrowDisplacement = ThrowOffset;
                rival.ThrowHeight = 0.9f;
                rival.CollisionDaze = false;
                rival.CrashFlight = null;
            }
            ApplyRivalFlight(rival, flight);
            return;
        }
        if (PlayerDown <= 0f)
        {
            if (State != Phase.Finished) PlayerDistance = hit.y;
            PlayerLane = hit.x;
            if (!BikeInvincible)
                BikeHealth = Mathf.Max(0f, BikeHealth - Mathf.Clamp(impactSpeed * .28f, 6f, 18f) * BikeCrashDamageScale);
            BeginPlayerFall(false, true);
            // With the race finished PlayerDistance was left alone, so BeginPlayerFall placed the
            // wreck at the old distance; the hit point overrides both positions here.
            playerThrowOrigin = FootPosition = BikePosition = hit;
            ApplyPlayerFlight(flight);
            obstacleGrace = 4.3f;
            return;
        }
        ++PlayerFalls;
        playerThrowOrigin = FootPosition = hit;
        RecoveryTime = RecoveryPhaseTime = 0f;
        // A hit during the explosion keeps the Exploding phase so the race still ends.
        if (PlayerRecovery != Recovery.Exploding) PlayerRecovery = Recovery.Thrown;
        PlayerCrashFlight = flight;
        PlayerThrowOffset = flight != null ? flight.Offset : ThrowOffset;
        playerThrowHeight = flight != null ? flight.Height : 0.9f;
    }

    /// <summary>
    /// Only a riding player can crash after the finish; PlayerDistance is not changed, only the
    /// wreck placement.
    /// </summary>
    public bool CrashAfterFinish(float impactSpeed, float distance, float lane,
        RashCrashFlight flight = null)
    {
        if (State != Phase.Finished || PlayerRecovery != Recovery.Riding || impactSpeed < 1f) return false;
        if (!BikeInvincible)
            BikeHealth = Mathf.Max(0f, BikeHealth - Mathf.Clamp(impactSpeed * .28f, 6f, 18f) * BikeCrashDamageScale);
        PlayerLane = lane;
        BeginPlayerFall();
        BikePosition = playerThrowOrigin = new Vector2(lane, distance);
        FootPosition = BikePosition;
        ApplyPlayerFlight(flight);
        if (flight != null && flight.FinishPileup)
            PlayerCoast.BeginSlide(BikePosition, flight.ClosingSpeed, -flight.Offset.x * .55f);
        return true;
    }

    /// <summary>
    /// Puts the player into Thrown at the current lane and distance with default throw, clearing
    /// stall tracking; countWreck false keeps lifetime wrecks unchanged.
    /// </summary>
    void BeginPlayerFall(bool staminaKnockout = false, bool countWreck = true)
    {
        if (countWreck && LifetimeStats != null) ++LifetimeStats.wrecks;
        knockoutFall = staminaKnockout;
        PlayerThrowOffset = ThrowOffset;
        PlayerThrowHeight = 0.9f;
        PlayerCrashFlight = null;
        if (staminaKnockout) HasBeenKnockedOut = true;
        PlayerRecovery = Recovery.Thrown;
        RecoveryTime = RecoveryPhaseTime = 0f;
        recoveryStalled = 0f;
        recoveryBest = float.PositiveInfinity;
        recoveryBikeTarget = null;
        BikePosition = playerThrowOrigin = new Vector2(PlayerLane, PlayerDistance);
        FootPosition = BikePosition;
        PlayerCoast.Reset();
        if (staminaKnockout) PlayerCoast.Begin(BikePosition, lastRidingSpeed);
        // PlayerDown is only a flag here; StepRecovery holds it at KnockoutDazeDuration until
        // remount.
        PlayerDown = 1f;
        PlayerStun = 0f;
        PlayerReaction = 0f;
        ++PlayerFalls;
        PlayerAttackWindup = 0f;
        // Rivals cannot hit the player for 3.5 s after a fall.
        playerHitCooldown = 3.5f;
    }

    /// <summary>
    /// The terminal fall runs after the race has ended; phase time is capped at .75, so the foot
    /// stops at 75% of the throw offset. With phase at .7 and dt .1 only .05 is added.
    /// </summary>
    public void StepTerminalFall(float dt)
    {
        if ((State != Phase.GameOver && State != Phase.Finished) || PlayerRecovery != Recovery.Thrown || dt <= 0f) return;
        if (PlayerCoast.Active) BikePosition = PlayerCoast.Step(dt);
        float seated = Mathf.Min(dt, Mathf.Max(0f, .75f - RecoveryPhaseTime));
        RecoveryTime += seated;
        RecoveryPhaseTime += seated;
        FootPosition = playerThrowOrigin + PlayerThrowOffset *
            Mathf.Clamp01(RecoveryPhaseTime / ThrowDuration);
    }

    public void CrashRival(int index, float? impactDistance = null, float? impactLane = null,
        RashCrashFlight flight = null)
    {
        Rival rival = Rivals[index];
        if (rival.Down > 0f || rival.Finished || rival.CrashGrace > 0f) return;
        if (impactDistance.HasValue) rival.Distance = impactDistance.Value;
        if (impactLane.HasValue) rival.Lane = impactLane.Value;
        // Speed is read before BeginRivalRecovery zeroes it.
        float impactSpeed = rival.Speed;
        BeginRivalRecovery(rival);
        ApplyRivalFlight(rival, flight);
        if (TrackWeightedHits && flight == null && impactSpeed >= 8f)
            rival.Coast.BeginSlide(rival.BikePosition, impactSpeed);
    }

    /// <summary>
    /// coast true keeps the bike rolling from the speed the rider had before it was zeroed.
    /// </summary>
    void BeginRivalRecovery(Rival rival, bool coast = false)
    {
        float impactSpeed = rival.Speed;
        rival.Coast.Reset();
        rival.Down = 1f;
        rival.Speed = rival.Stun = 0f;
        ++rival.Falls;
        rival.AttackWindup = 0f;
        rival.RubberBand = 0f;
        rival.CatchupDelay = 5f;
        rival.Recoil = rival.ShoveRecovery = rival.KickSlideTime = rival.BodyShoveCooldown = 0f;
        rival.Contender = false;
        rival.OilReleased = true;
        rival.RecoveryState = Recovery.Thrown;
        rival.RecoveryTime = rival.RecoveryPhaseTime = 0f;
        rival.FootPosition = rival.BikePosition = new Vector2(rival.Lane, rival.Distance);
        rival.ThrowOrigin = rival.FootPosition;
        rival.ThrowDisplacement = ThrowOffset;
        rival.ThrowHeight = 0.9f;
        rival.CollisionDaze = false;
        rival.CrashFlight = null;
        if (coast) rival.Coast.Begin(rival.BikePosition, impactSpeed);
        rival.GridWheelieArmed = rival.LaunchWheelie = false;
        rival.WheelieAmount = 0f;
        rival.Hazards.Reset();
    }

    public void CrashAuxiliaryRider(Rival rider, RashCrashFlight flight = null, bool coast = false)
    {
        // Skips riders that are down or still in crash grace.
        if (rider.Down != 0f || rider.CrashGrace != 0f) return;
        BeginRivalRecovery(rider, coast);
        ApplyRivalFlight(rider, flight);
    }

    void ApplyPlayerFlight(RashCrashFlight flight)
    {
        if (flight == null) return;
        PlayerThrowOffset = flight.Offset;
        playerThrowHeight = flight.Height;
        PlayerCrashFlight = flight;
        // The bike is held back from the car's front face by RecoveryApproach.y plus .85, never
        // before StartDistance, and only ever moved back: car at 500 with half length 2.5 and
        // approach 1 stops the bike at or before 495.65.
        if (flight.RearStop)
        {
            Vector2 stop = RashVehicleContacts.VehicleHalf(flight.ImpactCar.NativeType, false);
            float frontFace = flight.ImpactCar.Distance - stop.y;
            float clear = Mathf.Max(0f, RecoveryApproach.y);
            float authoredStop = Mathf.Max(StartDistance, frontFace - clear - .85f);
            BikePosition = new Vector2(BikePosition.x, Mathf.Min(BikePosition.y, authoredStop));
        }
    }

    static void ApplyRivalFlight(Rival rider, RashCrashFlight flight)
    {
        if (flight == null) return;
        rider.ThrowDisplacement = flight.Offset;
        rider.ThrowHeight = flight.Height;
        rider.CollisionDaze = flight.Dazed;
        rider.CrashFlight = flight;
    }

    public void StepAuxiliaryRecovery(Rival rider, float dt)
    {
        StepRivalRecovery(rider, dt);
    }

    /// <summary>
    /// Re-throws a downed rider from where its foot is without changing Down; the 1.4 s cooldown
    /// stops repeated run-overs.
    /// </summary>
    public bool RunOverRider(Rival rider)
    {
        if (State != Phase.Running || rider.Down <= 0f || rider.RunOverCooldown > 0f) return false;
        rider.Hazards.Reset();
        rider.ThrowOrigin = rider.FootPosition;
        rider.ThrowDisplacement = ThrowOffset;
        rider.ThrowHeight = 0.9f;
        rider.CollisionDaze = false;
        rider.CrashFlight = null;
        rider.RecoveryState = Recovery.Thrown;
        rider.RecoveryTime = rider.RecoveryPhaseTime = 0f;
        rider.RunOverCooldown = 1.4f;
        ++rider.Falls;
        return true;
    }

    public void BustPlayer()
    {
        if (State != Phase.Running) return;
        // The fall starts only if still riding and is not counted as a wreck.
        if (PlayerRecovery == Recovery.Riding) BeginPlayerFall(false, false);
        if (LifetimeStats != null) ++LifetimeStats.busted;
        State = Phase.GameOver;
        GameOverReason = "BUSTED";
        PlayerAttackWindup = 0f;
    }

    public bool StrikeRival(int index, RashStrike strike, float side)
    {
        Rival r = Rivals[index];
        if (State != Phase.Running || r.Finished || r.Down > 0f || r.HitCooldown > 0f) return false;
        if (LifetimeStats != null) ++LifetimeStats.hitsLanded;
        // Captured before any steal, so a punch that steals a weapon still does bare-hand damage.
        RashWeapon active =
            strike == RashStrike.Weapon ? PlayerWeapon : RashWeapon.None;

        // A bare-handed punch or backhand landing in the last .12 s of an armed rival's windup
        // takes its weapon.
        if ((strike == RashStrike.Punch || strike == RashStrike.Backhand) && PlayerWeapon == RashWeapon.None &&
            r.Weapon != RashWeapon.None && r.AttackWindup > 0f && r.AttackWindup <= 0.12f)
        {
            inventory.HeldWeapon = r.Weapon;
            r.Weapon = RashWeapon.None;
            WeaponEvent = "STOLE " + RashCombat.WeaponName(PlayerWeapon) + " FROM " + r.Name;
            ++WeaponEventVersion;
        }

        if (r.Name == "NATASHA") AdviserProvoked = 3;
        r.ProvokedFor = 20f;
        // Clamps the cooldown into 1.2..2 s: 0.5 becomes 1.2 and 8 becomes 2, so a struck rival
        // answers within 2 s.
        r.AttackCooldown = Mathf.Max(1.2f, Mathf.Min(r.AttackCooldown, 2f));
        r.HitSide = side < 0f ? -1f : 1f;
        r.Balance = Mathf.Max(0f, r.Balance - StrikeStaminaDamage(strike, active));
        r.Reaction = .55f;
        r.HitImpulse = TrackStrikeImpulse(strike);
        if (strike == RashStrike.Kick) ApplyKickShove(r, side);
        if (RashCombat.Stuns(active)) { r.Stun = 3f; r.StunWeapon = active; }
        r.HitCooldown = .65f;
        r.AttackWindup = 0f;
        if (r.Balance <= 0f)
        {
            BeginRivalRecovery(r, true);
            // In weighted mode a knockdown throws the rider 3.1 sideways, away from the hit, and
            // 2.2 along.
            if (TrackWeightedHits) r.ThrowDisplacement = new Vector2(r.HitSide * 3.1f, 2.2f);
            ++Knockdowns;
        }
        return true;
    }

    public int AiHitVersion { get; private set; }
    public float AiHitLane { get; private set; }
    public float AiHitDistance { get; private set; }
    public RashWeapon AiHitWeapon { get; private set; }

    public int OtherRiderInReach(Rival attacker)
    {
        if (AiCombatIntensity <= 0f) return -1;
        int found = -1; float best = 99f;
        for (int i = 0; i < Rivals.Length; i++)
        {
            Rival r = Rivals[i];
            if (r == attacker || r.Down > 0f || r.Finished || r.HitCooldown > 0f || r.CrashGrace > 0f) continue;
            float d = Mathf.Abs(r.Distance - attacker.Distance), l = Mathf.Abs(r.Lane - attacker.Lane);
            // Reach is a box 3.45 long and 2.5 across; the closest by distance plus lane gap wins.
            if (d < 3.45f && l < 2.5f && d + l < best) { best = d + l; found = i; }
        }
        return found;
    }

    public bool StrikeOtherRider(Rival attacker, Rival target)
    {
        // Reach is checked again at strike time because both riders moved during the windup.
        if (State != Phase.Running || attacker.Down > 0f || attacker.Stun > 0f || target.Down > 0f ||
            target.Finished || target.HitCooldown > 0f || target.CrashGrace > 0f ||
            Mathf.Abs(target.Distance - attacker.Distance) >= 3.45f ||
            Mathf.Abs(target.Lane - attacker.Lane) >= 2.5f) return false;
        // Rivals get .85 s hit cooldown from other rivals against .65 s from the player.
        target.HitSide = target.Lane < attacker.Lane ? -1f : 1f;
        target.Balance = Mathf.Max(0f, target.Balance - StrikeStaminaDamage(attacker.Weapon == RashWeapon.None ? RashStrike.Punch : RashStrike.Weapon, attacker.Weapon));
        target.Reaction = .55f; target.HitCooldown = .85f; target.AttackWindup = 0f;
        target.HitImpulse = TrackStrikeImpulse(attacker.Weapon == RashWeapon.None
            ? RashStrike.Punch : RashStrike.Weapon);
        if (RashCombat.Stuns(attacker.Weapon)) { target.Stun = 3f; target.StunWeapon = attacker.Weapon; }
        if (target.Balance <= 0f)
        {
            BeginRivalRecovery(target, true);
            if (TrackWeightedHits)
                target.ThrowDisplacement = new Vector2(target.HitSide * 3.1f, 2.2f);
        }
        AiHitVersion++; AiHitDistance = target.Distance; AiHitLane = target.Lane; AiHitWeapon = attacker.Weapon;
        return true;
    }

    /// <summary>
    /// Uses squared distance; riders that are down still count, finished ones do not, so -1 means
    /// all have finished.
    /// </summary>
    public int ClosestRival(float playerLane)
    {
        int best = -1; float score = float.MaxValue;
        for (int i = 0; i < RivalCount; i++)
        {
            Rival r = Rivals[i];
            if (r.Finished) continue;
            float ds = r.Distance - PlayerDistance, dl = r.Lane - playerLane, s = ds * ds + dl * dl;
            if (s < score) { score = s; best = i; }
        }
        return best;
    }

    void StrikePlayer(int index)
    {
        ReceiveStrike(Rivals[index], index);
    }

    public bool StrikePlayerFromPolice(Rival officer)
    {
        if (State != Phase.Running || PlayerDown > 0f || playerHitCooldown > 0f) return false;
        ReceiveStrike(officer, -2);
        return true;
    }

    void ReceiveStrike(Rival rival, int index)
    {
        RashWeapon active = rival.Weapon;
        if (LifetimeStats != null) ++LifetimeStats.hitsReceived;
        // Recorded before the steal below, so it shows the rival's weapon before the hit.
        PlayerHitWeapon = active;
        // An unarmed rival striking in the last .12 s of the player's weapon windup takes the
        // weapon; damage still uses the bare hand.
        if (active == RashWeapon.None && PlayerWeapon != RashWeapon.None &&
            PlayerAttackKind == RashStrike.Weapon && PlayerAttackWindup > 0f &&
            PlayerAttackWindup <= .12f)
        {
            rival.Weapon = PlayerWeapon;
            inventory.HeldWeapon = RashWeapon.None;
            WeaponEvent = rival.Name + " STOLE YOUR " + RashCombat.WeaponName(rival.Weapon);
            ++WeaponEventVersion;
        }
        PlayerAttacker = index;
        PlayerAttackerName = rival.Name;
        playerHealthBeforeHit = PlayerBalance;
        PlayerLastDamage = StrikeStaminaDamage(active == RashWeapon.None
            ? RashStrike.Punch : RashStrike.Weapon, active);
        PlayerBalance = Mathf.Max(0f, PlayerBalance - PlayerLastDamage);
        PlayerHitSide = PlayerLane < rival.Lane ? -1f : 1f;
        PlayerHitImpulse = TrackStrikeImpulse(active == RashWeapon.None
            ? RashStrike.Punch : RashStrike.Weapon);
        PlayerReaction = .5f;
        playerHitCooldown = 1.2f;
        if (RashCombat.Stuns(active)) { PlayerStun = 3f; PlayerStunWeapon = active; }
        // Max(0, ...) above makes an exact zero test reliable.
        if (PlayerBalance == 0f)
        {
            BeginPlayerFall(true);
            if (TrackWeightedHits)
                PlayerThrowOffset = new Vector2(PlayerHitSide * 3.1f, 2.2f);
            PlayerStun = 0f;
            PlayerAttackWindup = 0f;
        }
    }

    internal void ApplyKickShove(Rival rival, float side)
    {
        if (!TrackWeightedHits) { ShoveRider(rival, side); return; }
        rival.HitSide = side < 0f ? -1f : 1f;
        // Weighted kicks give recoil 5.5 with no lane jump; at 16 per second decay that slides
        // about 5.5² / 32 = .95.
        rival.Recoil = rival.HitSide * 5.5f;
        rival.KickSlideTime = .45f;
    }

    public static void ShoveRider(Rival rival, float side)
    {
        rival.HitSide = side < 0f ? -1f : 1f;
        rival.Lane = Mathf.Clamp(rival.Lane + rival.HitSide * 1f, -ShoulderLimit, ShoulderLimit);
        // Recoil 16 decays in 1 s and slides 16² / 32 = 8 more units on top of the 1-unit jump.
        rival.Recoil = rival.HitSide * 16f;
        rival.KickSlideTime = 1f;
        rival.TargetLane = rival.Lane;
        rival.ShoveRecovery = 1.5f;
        rival.DecisionTime = Mathf.Max(rival.DecisionTime, 1.5f);
    }

    /// <summary>
    /// Roll follows the last second of KickSlideTime: t runs 0..1, peaking near 36 at t = .5 and
    /// back to 0 at t = 1; longer slides roll 0 until one second is left.
    /// </summary>
    public static float KickSlideRoll(Rival rival)
    {
        if (rival.Down > 0f || rival.KickSlideTime <= 0f) return 0f;
        float t = 1f - Mathf.Clamp01(rival.KickSlideTime);
        return rival.HitSide * (36f * Mathf.Sin(Mathf.PI * t) -
            8f * Mathf.Sin(2f * Mathf.PI * t));
    }

    public static void StepShove(Rival rival, float dt)
    {
        // Recoil falls linearly at 16 per second; the trapezoid over the time until zero gives the
        // exact slide, e.g. recoil 16 and dt .1 moves 1.52.
        float next = Mathf.MoveTowards(rival.Recoil, 0f, dt * 16f);
        float traveled = Mathf.Min(dt, Mathf.Abs(rival.Recoil) / 16f);
        rival.Lane = Mathf.Clamp(rival.Lane + (rival.Recoil + next) * .5f * traveled, -ShoulderLimit, ShoulderLimit);
        // TargetLane follows the pushed lane so steering does not pull the rider back mid-shove.
        if (Mathf.Abs(rival.Recoil) > .001f) rival.TargetLane = rival.Lane;
        rival.Recoil = next;
        rival.ShoveRecovery = Mathf.Max(0f, rival.ShoveRecovery - dt);
        rival.KickSlideTime = Mathf.Max(0f, rival.KickSlideTime - dt);
        rival.BodyShoveCooldown = Mathf.Max(0f, rival.BodyShoveCooldown - dt);
    }

    Vector2 RecoveryMove(Vector2 from, Vector2 to)
    {
        return RecoveryContact == null ? to : RecoveryContact(from, to);
    }

    public Func<Vector2, Vector2, Vector2> RecoveryContact;
    internal Func<Rival, Vector2, Vector2, Vector2> RivalRecoveryContact;

    public Func<Vector2, Vector2> RecoveryBikePlacement;
    float recoveryStalled;
    Vector2? recoveryBikeTarget;

    void StepRecovery(float dt)
    {
        if (StepPlayerWater(dt)) return;
        if (PlayerRecovery == Recovery.Riding) return;
        if (PlayerCoast.Active) BikePosition = PlayerCoast.Step(dt);
        // A NaN or infinite wreck or foot is replaced by the foot if usable, else lane 0 at the
        // clamped distance, mapped through RecoveryBikePlacement only when that returns finite
        // values.
        bool wreckFinite = !float.IsNaN(BikePosition.x) && !float.IsNaN(BikePosition.y) &&
            !float.IsInfinity(BikePosition.x) && !float.IsInfinity(BikePosition.y);
        bool footFinite = !float.IsNaN(FootPosition.x) && !float.IsNaN(FootPosition.y) &&
            !float.IsInfinity(FootPosition.x) && !float.IsInfinity(FootPosition.y);
        if (!wreckFinite || !footFinite)
        {
            Vector2 fallback = new Vector2(0f, Mathf.Clamp(PlayerDistance, StartDistance, FinishDistance));
            if (footFinite) fallback = FootPosition;
            if (RecoveryBikePlacement != null)
            {
                Vector2 mapped = RecoveryBikePlacement(fallback);
                if (!float.IsNaN(mapped.x) && !float.IsNaN(mapped.y) &&
                    !float.IsInfinity(mapped.x) && !float.IsInfinity(mapped.y)) fallback = mapped;
            }
            BikePosition = fallback;
            if (!footFinite) FootPosition = fallback;
            PlayerCoast.Reset();
        }
        // With no approach offset and the bike not rolling, RecoveryBikePlacement re-places the
        // wreck every step while the rider runs to it.
        if (PlayerRecovery == Recovery.Running && !PlayerCoast.Active && RecoveryBikePlacement != null &&
            RecoveryApproach == Vector2.zero)
            BikePosition = RecoveryBikePlacement(BikePosition);
        if (PlayerRecovery == Recovery.Running)
        {
            bool moving = WalkInput.sqrMagnitude > 0.0001f;
            float offset = Vector2.Distance(FootPosition, PlayerRecoveryGoal);
            if (moving)
            {
                // Any walk input cancels a pending bike pull and restarts stall tracking from the
                // current offset.
                recoveryStalled = 0f;
                recoveryBest = offset;
                recoveryBikeTarget = null;
            }
            else
            {
                if (offset < recoveryBest - .2f) { recoveryBest = offset; recoveryStalled = 0f; }
                else recoveryStalled += dt;
                bool finished = float.IsNaN(offset) || float.IsInfinity(offset) ||
                    BikePosition.y < StartDistance || BikePosition.y > FinishDistance ||
                    Mathf.Abs(BikePosition.x) > 100f;
                // When idle and the foot has not come .2 closer to the goal within 4 s, or the
                // wreck lies off the course or more than 100 across, the bike is pulled so its
                // pickup point lands on the foot.
                if (!recoveryBikeTarget.HasValue && (finished || recoveryStalled > 4f))
                {
                    Vector2 fallback = FootPosition - RecoveryApproach;
                    fallback.y = Mathf.Clamp(fallback.y, StartDistance, FinishDistance);
                    if (RecoveryBikePlacement != null) fallback = RecoveryBikePlacement(fallback);
                    if (float.IsFinite(fallback.x) && float.IsFinite(fallback.y))
                        recoveryBikeTarget = fallback;
                    recoveryStalled = 0f;
                    recoveryBest = offset;
                }
                if (recoveryBikeTarget.HasValue)
                {
                    Vector2 target = recoveryBikeTarget.Value;
                    PlayerCoast.Stop();
                    BikePosition = Vector2.MoveTowards(BikePosition, target,
                        PlayerRecoverySpeed * dt);
                    if (BikePosition == target) recoveryBikeTarget = null;
                }
            }
        }
        float remaining = dt;
        // Time is spent across phase changes, so one long step can pass from Thrown through
        // several phases; every branch either uses time, changes phase or breaks.
        while (remaining > 0f && PlayerRecovery != Recovery.Riding)
        {
            bool immediatePickup = WalkInput.sqrMagnitude > 1e-4f;
            // Outside weighted mode, walk input during the pickup drops back to Running so the
            // player can move off.
            if (PlayerRecovery == Recovery.Pickup && immediatePickup &&
                !TrackWeightedHits)
            {
                PlayerRecovery = Recovery.Running;
                RecoveryPhaseTime = 0f;
            }
            if (PlayerRecovery == Recovery.Running)
            {
                if (immediatePickup)
                {
                    // Input is clamped to length 1, so on foot the player covers at most FootSpeed
                    // (5) per second, and the foot stays within 100 across and inside the course
                    // length.
                    FootPosition = RecoveryMove(FootPosition,
                        FootPosition + Vector2.ClampMagnitude(WalkInput, 1f) * FootSpeed * remaining);
                    FootPosition = new Vector2(Mathf.Clamp(FootPosition.x, -100f, 100f),
                        Mathf.Clamp(FootPosition.y, StartDistance, FinishDistance));
                    Vector2 delta = BikePosition - FootPosition;
                    // Walking more than BikeLeash (30.48) away drags the bike behind at exactly
                    // that distance and stops its coast.
                    if (delta.sqrMagnitude > BikeLeash * BikeLeash)
                    {
                        PlayerCoast.Stop();
                        BikePosition = FootPosition + delta.normalized * BikeLeash;
                    }
                    RecoveryTime += remaining;
                    RecoveryPhaseTime += remaining;
                    remaining = 0f;
                    break;
                }
                // Without input the rider walks to the pickup point alone at PlayerRecoverySpeed.
                Vector2 pickupPoint = PlayerRecoveryGoal;
                float travelTime = Vector2.Distance(FootPosition, pickupPoint) / PlayerRecoverySpeed;
                float pickupTime = Mathf.Min(remaining, travelTime);
                Vector2 requestedFoot = Vector2.MoveTowards(FootPosition, pickupPoint,
                    PlayerRecoverySpeed * pickupTime);
                FootPosition = RecoveryMove(FootPosition, requestedFoot);
                // The travel time fit in this step yet the foot stopped more than .05 short, so
                // RecoveryContact held it back; the rest of the step is spent standing so the loop
                // does not retry the same blocked move.
                if (Vector2.Distance(FootPosition, pickupPoint) > .05f && pickupTime >= travelTime)
                {
                    RecoveryTime += pickupTime;
                    RecoveryPhaseTime += pickupTime;
                    remaining = 0f;
                    break;
                }
                RecoveryTime += pickupTime;
                RecoveryPhaseTime += pickupTime;
                remaining -= pickupTime;
                if (pickupTime < travelTime) break;
                FootPosition = pickupPoint;
                // A bike with no health turns the pickup into the explosion, which plays in place
                // for WreckDisplaySeconds and then ends the race.
                PlayerRecovery = BikeHealth <= 0f ? Recovery.Exploding : Recovery.Pickup;
                if (PlayerRecovery == Recovery.Exploding)
                {
                    playerThrowOrigin = FootPosition;
                    PlayerThrowOffset = Vector2.zero; playerThrowHeight = 5.856732f;
                }
                RecoveryPhaseTime = 0f;
                continue;
            }
            // Exploding falls through to WreckDisplaySeconds; after a stamina knockout the daze
            // lasts ThrowDuration instead of PlayerDazeSeconds.
            float phaseDuration = PlayerRecovery == Recovery.Thrown ? ThrowDuration
                : PlayerRecovery == Recovery.Prone ? ProneDuration
                : PlayerRecovery == Recovery.GettingUp ? (ActivePlayerGetUpSeconds > 0f ? ActivePlayerGetUpSeconds : PlayerGetUpSeconds)
                : PlayerRecovery == Recovery.Pickup ? PlayerPickupSeconds
                : PlayerRecovery == Recovery.Dazed ? (knockoutFall ? ThrowDuration : PlayerDazeSeconds)
                : WreckDisplaySeconds;
            float advance = Mathf.Min(remaining, Mathf.Max(0f, phaseDuration - RecoveryPhaseTime));
            RecoveryTime += advance;
            RecoveryPhaseTime += advance;
            remaining -= advance;
            if (PlayerRecovery == Recovery.Thrown || PlayerRecovery == Recovery.Exploding)
                FootPosition = playerThrowOrigin + PlayerThrowOffset *
                    Mathf.Clamp01(RecoveryPhaseTime / ThrowDuration);
            // The 1e-6 margin keeps float rounding from leaving a phase one step short.
            if (RecoveryPhaseTime + 1e-6f < phaseDuration) break;
            if (PlayerRecovery == Recovery.Thrown)
            {
                PlayerRecovery = Recovery.Prone;
                RecoveryPhaseTime = 0f;
            }
            else if (PlayerRecovery == Recovery.Prone)
            {
                // Prone lasts until the preview hook allows standing; time waited counts toward
                // RecoveryTime but not RecoveryPhaseTime, so the phase ends as soon as the hook
                // agrees.
                if (PreviewReadyToStand != null && !PreviewReadyToStand())
                {
                    RecoveryTime += remaining;
                    break;
                }
                ActivePlayerGetUpSeconds = 0f;
                PlayerRecovery = Recovery.GettingUp;
                RecoveryPhaseTime = 0f;
            }
            else if (PlayerRecovery == Recovery.GettingUp)
            {
                PlayerRecovery = Recovery.Dazed;
                RecoveryPhaseTime = 0f;
            }
            else if (PlayerRecovery == Recovery.Dazed)
            {
                PlayerRecovery = Recovery.Running;
                RecoveryPhaseTime = 0f;
            }
            else if (PlayerRecovery == Recovery.Exploding)
            {
                State = Phase.GameOver;
                GameOverReason = "BIKE DESTROYED";
                break;
            }
            else
            {
                PlayerRecovery = Recovery.Riding;
                FootPosition = BikePosition;
                PlayerCoast.Reset();
                PlayerDown = 0f;
                // Riders knocked out by stamina come back with a quarter of their balance.
                PlayerBalance = knockoutFall ? 25f : PlayerStaminaLimit;
                knockoutFall = false;
                // Grace runs from the moment of remounting: remounting with .3 s of the step left
                // gives 1.2 s.
                obstacleGrace = Mathf.Max(0f, 1.5f - remaining);
            }
        }
        // PlayerDown stays at KnockoutDazeDuration through the whole recovery and is zeroed only
        // on remount, so every PlayerDown > 0 check covers all phases off the bike.
        if (PlayerRecovery != Recovery.Riding) PlayerDown = KnockoutDazeDuration;
        // Hits on the player stay blocked for at least .5 s while down and 1.5 s after remounting.
        playerHitCooldown = Mathf.Max(playerHitCooldown, PlayerDown > 0f ? .5f : 1.5f);
    }

    /// <summary>
    /// Only riders behind the player by up to 320 qualify; the five closest, ties broken by index,
    /// are contenders.
    /// </summary>
    public bool IsCloseContender(int index, float playerDistance)
    {
        Rival r = Rivals[index];
        float ownGap = playerDistance - r.Distance;
        if (r.Down > 0f || r.Finished || ownGap < 0f || ownGap > 320f) return false;
        int rank = 0;
        for (int i = 0; i < Rivals.Length; i++)
        {
            Rival other = Rivals[i];
            float gap = playerDistance - other.Distance;
            if (i != index && other.Down == 0f && !other.Finished && gap >= 0f &&
                (gap < ownGap || (gap == ownGap && i < index))) rank++;
        }
        return rank < 5;
    }

    /// <summary>
    /// Provoked riders challenge at once, opportunists from 8 s, contenders from 14 s, never while
    /// the player is down.
    /// </summary>
    bool WillChallengePlayer(Rival rider)
    {
        return PlayerDown == 0f && !rider.Finished && (rider.ProvokedFor > 0f ||
            rider.Opportunist && Elapsed >= 8f ||
            rider.Contender && Elapsed >= 14f);
    }

    /// <summary>
    /// Open road ahead in a lane, capped at 70, looking .85 s ahead: a rider 20 ahead going 10
    /// slower leaves 11.5. A rider more than 3 behind closes the lane only if it would come within
    /// 3 in that time.
    /// </summary>
    float LaneClearance(Rival rider, float lane)
    {
        float clearance = 70f;
        foreach (Rival other in Rivals)
        {
            if (other == rider || other.Finished || Mathf.Abs(other.Lane - lane) >= 1.7f) continue;
            float gap = other.Distance - rider.Distance;
            float closingGap = gap + (other.Speed - rider.Speed) * .85f;
            if (gap >= -3f) clearance = Mathf.Min(clearance, Mathf.Max(0f, Mathf.Min(gap, closingGap)));
            else if (closingGap > -3f) clearance = 0f;
        }
        return clearance;
    }

    void ChooseLane(int index, float playerLane, float playerDistance)
    {
        Rival rider = Rivals[index];
        float gap = playerDistance - rider.Distance;
        // Lane seeking at the player begins once the cooldown is under 2 s, within 24 (provoked),
        // 20 (opportunist) or 14 ahead, and up to 5 behind.
        bool challenge = WillChallengePlayer(rider) && rider.AttackCooldown < 2f &&
            gap >= -5f && gap < (rider.ProvokedFor > 0f ? 24f : rider.Opportunist ? 20f : 14f);
        float bestLane = rider.TargetLane;
        // A sampled lane replaces the current choice only when it scores strictly higher.
        float best = float.NegativeInfinity;
        // A challenge adds two lanes 1.9 either side of the player.
        int laneCount = LaneChoices.Length; for (int i = 0; i < laneCount + (challenge ? 2 : 0); i++)
        {
            float lane = i < laneCount ? LaneChoices[i] :
                playerLane + (i == laneCount ? -1.9f : 1.9f);
            // Flank lanes too close to the road edge are skipped; the five fixed lanes are always
            // scored.
            if (i >= laneCount && Mathf.Abs(lane) > RashCourse.HalfWidth(rider.Distance) - .8f) continue;
            float clearance = LaneClearance(rider, lane);
            // A riding player ahead shortens the lane's clearance to the gap; a player up to 3
            // behind closes it.
            if (PlayerDown == 0f && Mathf.Abs(playerLane - lane) < 1.7f && gap > -3f)
                clearance = Mathf.Min(clearance, Mathf.Max(0f, gap));
            // Each unit of lane change costs 2 points; open flank lanes get 12 extra so a
            // challenger prefers them.
            float choiceScore = clearance - Mathf.Abs(lane - rider.Lane) * 2f;
            if (i >= laneCount && clearance > 12f)
                choiceScore += 12f;
            if (choiceScore > best) { best = choiceScore; bestLane = lane; }
        }
        rider.TargetLane = bestLane;
    }

    void StepRivalRecovery(Rival rival, float dt)
    {
        if (StepRivalWater(rival, dt)) return;
        if (rival.Coast.Active) rival.BikePosition = rival.Coast.Step(dt);
        float remaining = dt;
        while (remaining > 0f && rival.RecoveryState != Recovery.Riding)
        {
            if (rival.RecoveryState == Recovery.Running)
            {
                // RivalRecoverySpeed overrides; otherwise riders run at 13.5 to a bike that
                // coasted and walk at 5 otherwise.
                float recoverySpeed = RivalRecoverySpeed > 0f ? RivalRecoverySpeed :
                    rival.Coast.Started ? PlayerReturnSpeed : FootSpeed;
                Vector2 target = rival.BikePosition + RecoveryApproach;
                float travelTime = Vector2.Distance(rival.FootPosition, target) / recoverySpeed;
                float moveTime = Mathf.Min(remaining, travelTime);
                Vector2 desired = Vector2.MoveTowards(rival.FootPosition, target,
                    recoverySpeed * moveTime);
                rival.FootPosition = RivalRecoveryContact == null ? desired :
                    RivalRecoveryContact(rival, rival.FootPosition, desired);
                rival.RecoveryTime += moveTime; rival.RecoveryPhaseTime += moveTime; remaining -= moveTime;
                // Stops when blocked by RivalRecoveryContact or short of the target; the bike is
                // picked up only from the exact approach point.
                if (moveTime < travelTime || Vector2.Distance(rival.FootPosition, target) > .05f) break;
                rival.FootPosition = target;
                rival.RecoveryState = Recovery.Pickup;
                rival.RecoveryPhaseTime = 0f;
                continue;
            }
            float phaseDuration = rival.RecoveryState == Recovery.Thrown ? ThrowDuration
                : rival.RecoveryState == Recovery.Prone ? ProneDuration
                : rival.RecoveryState == Recovery.GettingUp ? rival.GetUpSeconds > 0f
                    ? rival.GetUpSeconds : PlayerGetUpSeconds
                : rival.RecoveryState == Recovery.Dazed ? KnockoutDazeDuration
                : RivalPickupSeconds;
            float advance = Mathf.Min(remaining, Mathf.Max(0f, phaseDuration - rival.RecoveryPhaseTime));
            rival.RecoveryTime += advance; rival.RecoveryPhaseTime += advance; remaining -= advance;
            if (rival.RecoveryState == Recovery.Thrown)
                rival.FootPosition = rival.ThrowOrigin + rival.ThrowDisplacement *
                    Mathf.Clamp01(rival.RecoveryPhaseTime / ThrowDuration);
            if (rival.RecoveryPhaseTime < phaseDuration) break;
            if (rival.RecoveryState == Recovery.Thrown)
            {
                // Rivals skip Prone unless the preview hook is set, going straight to daze or
                // running.
                rival.RecoveryState = PreviewRivalReadyToStand != null ? Recovery.Prone
                    : rival.CollisionDaze ? Recovery.Dazed : Recovery.Running;
                rival.RecoveryPhaseTime = 0f;
            }
            else if (rival.RecoveryState == Recovery.Prone)
            {
                if (PreviewRivalReadyToStand != null && !PreviewRivalReadyToStand(rival))
                {
                    rival.RecoveryTime += remaining; break;
                }
                rival.GetUpSeconds = 0f;
                rival.RecoveryState = Recovery.GettingUp;
                rival.RecoveryPhaseTime = 0f;
            }
            else if (rival.RecoveryState == Recovery.GettingUp)
            {
                rival.RecoveryState = rival.CollisionDaze ? Recovery.Dazed : Recovery.Running;
                rival.RecoveryPhaseTime = 0f;
            }
            else if (rival.RecoveryState == Recovery.Dazed)
            {
                rival.RecoveryState = Recovery.Running; rival.CollisionDaze = false;
                rival.RecoveryPhaseTime = 0f;
            }
            else
            {
                rival.Distance = rival.BikePosition.y;
                rival.TargetLane = rival.Lane = rival.BikePosition.x;
                rival.RecoveryState = Recovery.Riding; rival.Coast.Reset(); rival.Down = 0f;
                rival.Balance = 100f; rival.Reaction = .6f;
                // Crash grace runs from the remount moment, as for the player.
                rival.CrashGrace = Mathf.Max(0f, 1.5f - remaining);
            }
        }
    }

    public void CrashFinishedRival(int index, RashCrashFlight flight = null)
    {
        Rival rival = Rivals[index];
        if (!rival.Finished || rival.Down > 0f) return;
        BeginRivalRecovery(rival);
        ApplyRivalFlight(rival, flight);
        if (flight != null && flight.FinishPileup)
            rival.Coast.BeginSlide(rival.BikePosition, flight.ClosingSpeed, -flight.Offset.x * .55f);
    }

    /// <summary>
    /// After the race, finished riders roll to a stop and downed ones keep recovering.
    /// </summary>
    public void StepFinishedRiders(float dt)
    {
        for (int index = 0; index < Rivals.Length; index++)
        {
            Rival rider = Rivals[index];
            if (rider.Finished)
            {
                StepFinishedRider(rider, index, dt);
                continue;
            }
            if (rider.Down > 0f) StepRivalRecovery(rider, dt);
        }
    }

    void StepFinishedRider(Rival rival, int index, float dt)
    {
        if (rival.Down > 0f)
        {
            StepRivalRecovery(rival, dt);
            return;
        }
        rival.WheelieAmount = 0f; rival.LaunchWheelie = false;
        float oldSpeed = rival.Speed;
        rival.Speed = Mathf.MoveTowards(oldSpeed, 0f, dt * 60f);
        // Each grid row stops at its own mark: rows 0..4 stop 10, 15, 20, 25 and 30 past the
        // finish.
        float stopDistance = FinishDistance + 10f + index / 3 * 5;
        // Trapezoid over the time until stopped: speed 30 and dt .1 gives 24 and moves 2.7.
        rival.Distance = Mathf.Min(stopDistance, rival.Distance +
            (oldSpeed + rival.Speed) / 2f * Mathf.Min(dt, oldSpeed / 60f));
        if (rival.Distance >= stopDistance) rival.Speed = 0f;
        // Drifts back to its grid column at 2 per second.
        rival.Lane = Mathf.MoveTowards(rival.Lane, (index % 3 - 1) * 2.8f * RoadScale,
            dt * 2f);
    }

    public void Step(float dt, float playerDistance, float playerLane, float playerSpeed, Func<float, float> curvature)
    {
        if (State != Phase.Running || dt <= 0f) return;
        RashBikeCatalog.Stats labBike = RashCurveLab.Active ? CurveLabBike : null;
        // lastRidingSpeed freezes once the player is down, so a stamina knockout starts the bike
        // coasting at the speed it had before the fall.
        if (PlayerDown <= 0f) lastRidingSpeed = playerSpeed;
        if (PlayerDown <= 0f && LifetimeStats != null)
            LifetimeStats.milesDriven += Math.Max(0f, playerSpeed) * dt / UnitsPerMile;
        float previousElapsed = Elapsed;
        Elapsed += dt;
        bumpCooldown = Mathf.Max(0f, bumpCooldown - dt);
        // PlayerAttacker names the hitter only for the step the hit landed; -2 marks police.
        PlayerAttacker = -1;
        obstacleGrace = Mathf.Max(0f, obstacleGrace - dt);
        playerHitCooldown = Mathf.Max(0f, playerHitCooldown - dt);
        PlayerStun = Mathf.Max(0f, PlayerStun - dt);
        PlayerReaction = Mathf.Max(0f, PlayerReaction - dt);
        bool recovering = PlayerRecovery != Recovery.Riding;
        // Regeneration of 2.34375 per second refills 0 to 100 in about 42.7 s, capped at 75 after
        // a knockout, and only while riding with stamina left.
        if (!recovering && PlayerBalance > 0f)
            PlayerBalance = Mathf.Min(PlayerStaminaLimit, PlayerBalance + 2.34375f * dt);
        StepRecovery(dt);
        // StepRecovery can end the race when the bike is destroyed; nothing else runs that step.
        if (State != Phase.Running) return;
        // While off the bike, rivals aim at and measure against the rider's foot, not the wreck.
        if (recovering)
        {
            playerDistance = FootPosition.y;
            playerLane = FootPosition.x;
        }
        // All contender flags are set before any rival moves, so every rival sees the same
        // snapshot.
        for (int i = 0; i < RivalCount; i++) Rivals[i].Contender = IsCloseContender(i, playerDistance);
        for (int i = 0; i < RivalCount; i++)
        {
            Rival r = Rivals[i];
            RashBikeCatalog.Stats stats = labBike ?? RashCornering.StatsForPerformance(r.NativePerformanceClass);
            r.AttackStarted = false;
            if (r.Finished)
            {
                StepFinishedRider(r, i, dt);
                continue;
            }
            r.HitCooldown = Mathf.Max(0f, r.HitCooldown - dt);
            r.RunOverCooldown = Mathf.Max(0f, r.RunOverCooldown - dt);
            r.Stun = Mathf.Max(0f, r.Stun - dt);
            r.Reaction = Mathf.Max(0f, r.Reaction - dt);
            r.AttackCooldown = Mathf.Max(0f, r.AttackCooldown - dt);
            r.ProvokedFor = Mathf.Max(0f, r.ProvokedFor - dt);
            r.CatchupDelay = Mathf.Max(0f, r.CatchupDelay - dt);
            r.CrashGrace = Mathf.Max(0f, r.CrashGrace - dt);
            if (r.Down > 0f)
            {
                r.Speed = 0f;
                if (r.RecoveryState != Recovery.Riding) StepRivalRecovery(r, dt);
                else
                {
                    r.Down = Mathf.Max(0f, r.Down - dt);
                    if (r.Down == 0f) { r.Balance = 100f; r.Reaction = .6f; }
                }
                continue;
            }
            r.Lane = Mathf.Clamp(r.Lane + r.Hazards.Step(dt, r.Speed), -ShoulderLimit, ShoulderLimit);
            // Sampled before StepShove so a shove that ends this step still blocks lane decisions
            // this step.
            bool shoved = Mathf.Abs(r.Recoil) > .001f || r.ShoveRecovery > 0f;
            StepShove(r, dt);
            r.DecisionTime -= dt;
            // The decision timer keeps falling while stunned or shoved, so the first free step
            // decides at once.
            if (r.DecisionTime <= 0f && r.Stun == 0f && !shoved)
            {
                if (r.TrafficAvoiding) r.TargetLane = r.TrafficLane;
                else ChooseLane(i, playerLane, playerDistance);
                // Decisions come every .25 s, or .17 s when opportunist or provoked, plus .045 s
                // per i % 3; rival 5 unprovoked waits .34 s.
                r.DecisionTime = (r.Opportunist || r.ProvokedFor > 0f ? .17f : .25f) + i % 3 * .045f;
            }
            if (r.TrafficAvoiding && !shoved) r.TargetLane = r.TrafficLane;
            // A traffic-avoiding rival below speed 2 slides straight toward TrafficLane.
            if (r.TrafficAvoiding && !shoved && r.Stun == 0f && r.Speed < 2f)
                r.Lane = Mathf.MoveTowards(r.Lane, r.TrafficLane, dt * 1.8f * r.Hazards.Grip);
            else if (RashCourse.GeographicRoute && !shoved)
            {
                float steer = r.Stun > 0f ? 0f : RashCornering.AutoSteer(r.Lane, r.TargetLane, r.Speed,
                    curvature(r.Distance), stats, r.Hazards.Grip);
                r.Lane += RashCornering.LateralStep(dt, r.Speed, steer, curvature(r.Distance), stats, r.Hazards.Grip);
            }
            else if (r.Stun == 0f && !shoved)
                r.Lane = Mathf.MoveTowards(r.Lane, r.TargetLane, dt * 2.4f * r.Hazards.Grip);
            // Top speed is 1.02, 1.0225 or 1.025 times MaxSpeed by i % 3.
            float topSpeed = stats.MaxSpeed * (1.02f + i % 3 * .0025f);
            float gap = playerDistance - r.Distance;
            // Boost is the campaign top speed above the catalog one, capped at 6% of MaxSpeed.
            // When the player is in the top five and the rival trails by over 30, it may rise to
            // match 1.025 times player speed, capped at 14%: MaxSpeed 50, topSpeed 51, player 60
            // gives min(7, 10.5) = 7.
            float boost = labBike != null ? 0f : Mathf.Min(stats.MaxSpeed * .06f,
                Mathf.Max(0f, RashCampaignRules.Top(r.NativePerformanceClass, true) - stats.MaxSpeed));
            // Place reads PlayerDistance, which this method only updates after the rival loop, so
            // this check uses the player's position from the previous step and is recounted for
            // every rival.
            if (labBike == null && Place <= 5 && gap > 30f && playerSpeed > 20f)
                boost = Mathf.Max(boost, Mathf.Min(stats.MaxSpeed * .14f, Mathf.Max(0f, playerSpeed * 1.025f - topSpeed)));
            // Rubber band starts 30 behind and is full at 240; it is zero during CatchupDelay (4 s
            // at start, 5 s after a fall), while stunned, while the player is down or when the
            // player is slower than 20.
            float rubberTarget = labBike == null && r.CatchupDelay == 0f && r.Stun == 0f && PlayerDown == 0f && playerSpeed > 20f
                ? boost * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, 240f, gap)) : 0f;
            // The band moves toward its target at 1.5 per second, so boosts ease in and out.
            r.RubberBand = Mathf.MoveTowards(r.RubberBand, rubberTarget, dt * 1.5f);
            float pace = Mathf.Min(topSpeed + r.RubberBand, r.TrafficSpeedLimit);
            r.CornerLimit = RashCourse.GeographicRoute
                ? RashCornering.ApproachSpeed(r.Distance, r.Speed, curvature, stats, r.Hazards.Grip, true, r.Lane)
                : 94.7619f;
            // Pace never exceeds MaxSpeed plus boost or the corner limit, whatever the rubber
            // band.
            pace = Mathf.Min(pace, Mathf.Min(stats.MaxSpeed + boost, r.CornerLimit));
            if (Mathf.Abs(r.Lane) > RashCourse.HalfWidth(r.Distance) - .8f)
                pace = Mathf.Min(pace, RashOffRoad.Floor(r.Distance, r.Lane));
            foreach (Rival other in Rivals)
            {
                if (other == r || other.Finished || other.Down > 0f || other.Distance <= r.Distance ||
                    other.Distance - r.Distance >= 9f || Mathf.Abs(other.Lane - r.Lane) >= 1.25f) continue;
                // A rider up to 9 ahead in the same lane caps pace at its speed plus (gap - 3) /
                // 1.3: leader at 40 with gap 5 allows 41.54, gap 3 matches it, closer forces
                // slower.
                pace = Mathf.Min(pace, Mathf.Max(0f, other.Speed + (other.Distance - r.Distance - 3f) / 1.3f));
            }
            // The player ahead in the lane caps pace by the same rule while riding.
            if (PlayerDown <= 0f && playerDistance > r.Distance && playerDistance - r.Distance < 9f &&
                Mathf.Abs(playerLane - r.Lane) < 1.25f)
                pace = Mathf.Min(pace, Mathf.Max(0f, playerSpeed + (playerDistance - r.Distance - 3f) / 1.3f));
            r.PaceTarget = pace;
            // Acceleration eases from 22 + i % 4 to 14 + i % 4 as Elapsed goes from 3 to 7 s;
            // rival 0 at the start gets 22 * .972 * .628 = 13.43 times the campaign ratio.
            float acceleration = Mathf.Lerp(22f + i % 4, 14f + i % 4, Mathf.InverseLerp(3f, 7f, Elapsed)) *
                OpponentPace * .628f * RashCampaignRules.AccelerationRatio(StageLevel, i, r.Speed);
            if (labBike != null || RashCourse.GeographicRoute) acceleration = stats.Acceleration(r.Speed) * 1.04f;
            if (labBike == null && (r.Opportunist || r.ProvokedFor > 0f || r.Contender) &&
                !r.TrafficAvoiding && pace > r.Speed)
                acceleration *= r.Opportunist ? 1.09f : 1.05f;
            // Off-road drag replaces braking only while pace is at least 34.761906.
            float braking = Mathf.Abs(r.Lane) > RashCourse.HalfWidth(r.Distance) - .8f && pace >= 34.761906f
                ? RashOffRoad.Drag(r.Distance, r.Lane)
                : labBike != null || RashCourse.GeographicRoute ? 45f : 30f;
            r.Speed = Mathf.MoveTowards(r.Speed, Mathf.Max(0f, pace), dt * (pace < r.Speed ? braking : acceleration));
            float wheelie = RashWheelie.GridAmount(r.Speed * 2.1f, Elapsed, pace > r.Speed - .01f && r.Stun == 0f,
                ref r.GridWheelieArmed, ref r.LaunchWheelie);
            r.WheelieAmount = Mathf.MoveTowards(r.WheelieAmount, wheelie, dt * 5f);
            float previousDistance = r.Distance;
            // Distance is clamped at FinishDistance, so the finish test below can use >=.
            r.Distance = Mathf.Min(FinishDistance, r.Distance + r.Speed * dt);
            if (r.Distance >= FinishDistance)
            {
                r.WheelieAmount = 0f; r.LaunchWheelie = false;
                // Example: previousDistance 8860, Speed 50, dt .5 covers 25 units; fraction 9.392
                // / 25 = .376, so FinishTime is previousElapsed + .188. Setting FinishTime to zero
                // or more is what makes Finished true.
                r.FinishTime = previousElapsed + dt * Mathf.Clamp01((FinishDistance - previousDistance) /
                    Mathf.Max(.001f, r.Speed * dt));
            }
            else if (r.AttackWindup > 0f)
            {
                r.AttackWindup = Mathf.Max(0f, r.AttackWindup - dt);
                if (r.AttackWindup == 0f && r.AttackTarget >= 0 && r.Stun == 0f)
                    StrikeOtherRider(r, Rivals[r.AttackTarget]);
                // Reach is checked again when the windup ends because both riders moved; oil-can
                // riders skip the strike.
                if (r.AttackWindup == 0f && r.AttackTarget < 0 && PlayerDown == 0f && playerHitCooldown == 0f &&
                    r.Stun == 0f && Mathf.Abs(r.Distance - playerDistance) < 3.45f && Mathf.Abs(r.Lane - playerLane) < 2.5f)
                {
                    if (r.Weapon != RashWeapon.OilCan) StrikePlayer(i);
                    if (State == Phase.GameOver) return;
                }
            }
            else if (PlayerDown == 0f && r.Stun == 0f && r.AttackCooldown == 0f && Elapsed >= nextRivalAttackTime &&
                (WillChallengePlayer(r) || r.Weapon == RashWeapon.OilCan && Elapsed >= 16f) &&
                !r.TrafficAvoiding && r.CrashGrace <= 0f &&
                Mathf.Abs(r.Distance - playerDistance) < (r.Weapon == RashWeapon.OilCan ? 32f : 3.45f) &&
                Mathf.Abs(r.Lane - playerLane) < (r.Weapon == RashWeapon.OilCan ? 5f : 2.5f))
            {
                // nextRivalAttackTime is shared, so all rivals together start at most one attack
                // on the player per 2.5 s. Oil cans reach 32 by 5 and attack unprovoked from 16 s.
                // Cooldown for rival 4: provoked 6.5 s, else 13.75 s, or 10.75 s as opportunist.
                r.AttackCooldown = (r.ProvokedFor > 0f ? 5.5f + i % 3 : (r.Opportunist ? 9f : 12f) + i % 3 * 1.75f) / AggressionRate;
                nextRivalAttackTime = Elapsed + 2.5f;
                r.AttackWindup = r.Weapon == RashWeapon.None ? .24f : .27777776f;
                r.AttackStarted = true;
                r.OilReleased = false;
                r.AttackTarget = -1;
                r.AttackLeft = playerLane < r.Lane;
            }
        }
        // Rival-against-rival attacks start at 12 s; a rival that began winding up at the player
        // this step is skipped because its windup is already set.
        for (int i = 0; i < Rivals.Length; i++)
        {
            Rival r = Rivals[i];
            if (Elapsed < 12f || r.Down > 0f || r.Finished || r.Stun > 0f || r.AttackWindup > 0f ||
                r.AttackCooldown > 0f || r.Weapon == RashWeapon.OilCan) continue;
            int target = OtherRiderInReach(r);
            if (target < 0) continue;
            r.AttackTarget = target;
            r.AttackLeft = Rivals[target].Lane < r.Lane;
            r.AttackStarted = true;
            r.AttackWindup = r.Weapon == RashWeapon.None ? .24f : .27777776f;
            // Cooldown for rival 3 at intensity 1 is (14 + 6) / 1 = 20 s, 40 s at .5; intensity at
            // or below 0 already made OtherRiderInReach return -1.
            r.AttackCooldown = (14 + i % 4 * 2) / Mathf.Max(.1f, AiCombatIntensity);
            r.OilReleased = true;
        }
        // Kept for interpolating the finish time.
        float previousPlayerDistance = PlayerDistance;
        PlayerDistance = Mathf.Clamp(playerDistance, StartDistance, FinishDistance);
        PlayerLane = playerLane;
        // While recovering, StepRecovery owns the bike and foot positions, so they are not
        // overwritten here.
        if (PlayerRecovery == Recovery.Riding)
            BikePosition = FootPosition = new Vector2(PlayerLane, PlayerDistance);
        // While recovering, playerDistance was replaced by the foot position, so a rider on foot
        // who reaches FinishDistance also finishes; an exploding bike never does.
        if (PlayerDistance >= FinishDistance && PlayerRecovery != Recovery.Exploding)
        {
            // Interpolates inside the step using the unclamped distance. Example: previous 8860,
            // FinishDistance 8869.392, reported 8880, dt .5: fraction 9.392 / 20 = .47, so finish
            // time is previousElapsed + .235.
            PlayerFinishTime = previousElapsed + dt * Mathf.Clamp01((FinishDistance - previousPlayerDistance) /
                Mathf.Max(.001f, playerDistance - previousPlayerDistance));
            // Elapsed is rewound to the interpolated finish time so the clock matches it.
            Elapsed = PlayerFinishTime;
            State = Phase.Finished;
            if (LifetimeStats != null) ++LifetimeStats.racesCompleted;
        }
    }

    /// <summary>
    /// Fixed lanes are ±5.1, ±3.15 and the centre.
    /// </summary>
    static readonly float[] LaneChoices = { -5.1f, -2.8f * RoadScale, 0f, 2.8f * RoadScale, 5.1f };

    public enum Phase { Countdown, Running, Finished, GameOver }
    /// <summary>
    /// Player order: Thrown, Prone, GettingUp, Dazed, Running, Pickup, then Riding; Exploding ends
    /// the race.
    /// </summary>
    public enum Recovery { Riding, Thrown, Running, Pickup, Exploding, Dazed, Prone, GettingUp }

    public sealed class Rival
    {
        public float Distance, Lane, Speed, Balance, Stun, Recoil, Down, HitCooldown, BodyShoveCooldown, KickSlideTime, ShoveRecovery;
        internal float HitImpulse;
        internal int LostAccessories;
        internal int ContactPeers;
        internal float SideVelocity;
        public bool Contender;
        public float AttackCooldown, DecisionTime, Reaction;
        public bool OilReleased = true;
        public string Name;
        public float FinishTime = -1f;
        public int AttackTarget = -1;
        public readonly RashCoastingBike Coast = new RashCoastingBike();
        /// <summary>
        /// FinishTime -1 means still racing.
        /// </summary>
        public bool Finished { get { return FinishTime >= 0f; } }
        public float TrafficSpeedLimit = 1000f;
        public float HitSide = 1f;
        public int Falls;
        public Recovery RecoveryState;
        public float RecoveryTime, RecoveryPhaseTime, CrashGrace, WaterTime;
        RashWeapon weapon;
        public RashWeapon Weapon
        {
            get { return weapon; }
            // Every assigned weapon is filtered through RashCombat.AvailableWeapon.
            set { weapon = RashCombat.AvailableWeapon(value); }
        }
        public float Health { get { return Balance; } }
        /// <summary>
        /// Contacts use the foot while down and the riding position otherwise.
        /// </summary>
        internal Vector2 ContactPosition { get { return Down > 0f ? FootPosition : new Vector2(Lane, Distance); } }
        public float AttackWindup, TargetLane;
        public bool AttackStarted;
        public bool AttackLeft;
        public bool TrafficAvoiding;
        public float TrafficLane;
        public float ProvokedFor;
        public bool Opportunist;
        public float RubberBand;
        public float CatchupDelay;
        public float PaceTarget;
        public float CornerLimit;
        public int NativePerformanceClass;
        internal float GetUpSeconds;
        public RashWeapon StunWeapon;
        public Vector2 FootPosition;
        public Vector2 BikePosition;
        public Vector2 ThrowOrigin;
        public Vector2 ThrowDisplacement;
        internal RashCrashFlight CrashFlight;
        public float ThrowHeight = 0.9f;
        public bool CollisionDaze = false;
        public float RunOverCooldown;
        public bool LaunchWheelie;
        public readonly RashHazardMotion Hazards = new RashHazardMotion();
        internal bool GridWheelieArmed;
        public float WheelieAmount;
    }
}
