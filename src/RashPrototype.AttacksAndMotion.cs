using Kickstand.Menus;
using UnityEngine;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    void AdvanceFinishRollout(float dt)
    {
        if (screen != GameScreen.FinishRollout) return;
        playerCrest.Reset();
        if (vehicleImpactSmoke) vehicleImpactSmoke.Step(dt);
        if (tireSmoke) tireSmoke.Step(dt, false, rider, 0, 0);
        finishDelay += Mathf.Max(0f, dt);
        // The fade gets time relative to introDuration, so it receives negative values for the
        // first part of the rollout. Results open once finishDelay reaches ResultPullbackSeconds +
        // 1. For example, a value of 5 gives an intro of 2 and results at 6 s.
        float introDuration = ResultPullbackSeconds - 3f;
        if (screenFade) screenFade.Rollout(finishDelay - introDuration);

        if (race.State == RashRaceState.Phase.Finished)
        {
            float remaining = Mathf.Max(0f, dt);
            while (remaining > 0f)
            {
                // Frame time is cut into substeps of at most 1/30 s, so a long frame can't skip
                // walls, obstacles or riders. For example, dt 0.1 runs three steps of 1/30.
                float dtStep = Mathf.Min(remaining, 1f / 30f);
                remaining -= dtStep;
                // Start-of-step distance and speed are kept so that the wall sweep, hit tests and
                // crash speeds all use the segment travelled in this step.
                float startingDistance = travel;
                float startingSpeed = speed;
                CaptureTrafficRiders();
                race.StepFinishedRiders(dtStep);
                if (race.PlayerDown == 0f)
                {
                    speed = Mathf.MoveTowards(speed, 0f, dtStep * 45f);
                    // The step time is capped at the moment the bike would reach zero, so the
                    // trapezoid average doesn't count distance past the stop. For example, at 1
                    // unit/s the bike stops after 1/45 s and moves 0.5 × 1 × 0.0222 ≈ 0.011. At 30
                    // units/s with a 1/30 s step it ends at 28.5 and moves 29.25/30 = 0.975.
                    float movingTime = Mathf.Min(dtStep, startingSpeed / 45f);
                    travel += (startingSpeed + speed) * 0.5f * movingTime;
                }
                else
                {
                    speed = 0f;
                    race.StepTerminalFall(dtStep);
                }
                AdvanceRoadVehicles(dtStep);
                if (race.PlayerDown == 0f && SweepBuildings(new Vector2(lateral, startingDistance),
                    new Vector2(lateral, travel), PlayerAirHeight, out Vector2 safePosition, out float wallImpact, dtStep))
                {
                    travel = safePosition.y;
                    lateral = safePosition.x;
                    // The crash counts only if the wall impact exceeds 4 and the step began faster
                    // than 7. Smaller hits just bleed speed by the impact amount.
                    if (wallImpact > 4f && startingSpeed > 7f) CrashFinish(startingSpeed, travel);
                    speed = Mathf.Max(0f, speed - wallImpact);
                }
                StepCopVoices(dtStep);
                VehicleRiderHits(dtStep, startingDistance, lateral, startingSpeed);
                playerJump = Mathf.Max(0f, playerJump - dtStep);
                roadActors.Step(dtStep, travel);
                StepJumpAudio(dtStep);
                StepPedestrianVehicleHits();
                CheckFinishedRiderCollisions(startingDistance, lateral, startingSpeed);
                // Obstacles are tested only while upright and grounded. Breakable ones break
                // whatever their effect is.
                if (race.PlayerDown == 0f && !PlayerAirborne)
                    foreach (RashRoadObstacle obstacle in obstacles)
                    {
                        if (startingSpeed > 1f && obstacle.Intersects(startingDistance, lateral, travel, lateral))
                        {
                            if (obstacle.Breakable) obstacle.Break(startingSpeed, obstacle.Lane - lateral);
                            else if (obstacle.Effect == RashRoadObstacle.EffectKind.Solid) CrashFinish(startingSpeed, travel);
                        }
                    }
                // Road actors are ignored during a hop, so a hop launched by one actor can't chain
                // into others.
                if (race.PlayerDown == 0f)
                    foreach (RashRoadActors.Actor actor in roadActors.Actors)
                        if (startingSpeed > 1f && playerJump == 0f && roadActors.Hit(actor, startingDistance, lateral, travel, lateral, startingSpeed))
                        {
                            if (actor.Immovable) CrashFinish(startingSpeed, travel);
                            else LaunchPlayerHop(false, RashRoadActors.JumpDuration);
                            if (sound) sound.Person(actor);
                        }
                StepRoadSigns(dtStep);
                originalArt.AdvanceFlags(dtStep, false, true);
                // Celebration plays only while upright and placed third or better.
                originalArt.SetBikeCelebration(rider, race.PlayerDown == 0f && race.Place <= 3, finishDelay);
                originalArt.AdvanceRiderAnimation(dtStep);
            }

            // Visuals are posed once per frame after all substeps, not inside the loop.
            UpdateActorVisuals();
            UpdateTrafficVisuals();
            UpdateCrossTrafficVisuals();
            UpdateOpponentVisuals();
            if (race.PlayerDown > 0f)
            {
                // FootPosition stores lane in x and distance in y, which is why the components are
                // swapped here.
                rider.position = RoadPoint(race.FootPosition.y, race.FootPosition.x);
                originalArt.SetBikeDown(rider, true, race.PlayerDown);
                recoveryVisual.Present(race);
            }
            else
            {
                rider.position = RoadPoint(travel, lateral) + Vector3.up * PlayerAirHeight;
                rider.rotation = Quaternion.Euler(0, RashCourse.Heading(travel), 0);
            }
            StepBikeMotion(dt);
            UpdateChaseCamera();
        }
        else if (race.State == RashRaceState.Phase.GameOver)
        {
            CaptureTrafficRiders();
            speed = 0f;
            race.StepTerminalFall(Mathf.Max(0f, dt));
            StepTraffic(Mathf.Max(0f, dt), travel, lateral);
            UpdateOpponentVisuals();
            rider.position = RoadPoint(race.FootPosition.y, race.FootPosition.x);
            originalArt.SetBikeDown(rider, race.PlayerDown > 0f, race.PlayerDown);
            recoveryVisual.Present(race);
            UpdateChaseCamera();
        }

        if (finishDelay >= 4f + introDuration)
        {
            // On this level a wreck restarts the race instead of showing results. The return skips
            // the switch to Results.
            if (brazilTestLevel && TerminalBikeWreck)
            {
                StartRace();
                return;
            }

            speed = 0f;
            originalArt.SetBikeCelebration(rider, false, 0f);
            // The outcome film chosen when the race ended plays first; AdvanceFinishScene opens
            // the results when it completes.
            finishScene.Begin(finishOutcome);
            screen = GameScreen.FinishScene;
            if (screenFade) screenFade.FromBlack(0.4f);
        }
    }

    bool CrashFinish(float impactSpeed, float distance, RashCrashFlight flight = null)
    {
        // When the race rejects the crash, nothing here changes and the caller carries on as if
        // nothing happened.
        if (!race.CrashAfterFinish(impactSpeed, distance, lateral, flight)) return false;
        travel = distance; speed = 0f; playerJump = 0f; weaponPreparing = false;
        haptics.Pulse(0.95f, 0.85f, 0.32f);
        originalArt.SetBikeCelebration(rider, false, 0f);
        originalArt.StopBikeAnimation(rider);
        if (sound) sound.Race(race, false, false);
        PersistPlayer();
        return true;
    }

    void UpdateLean(float turn, float dt)
    {
        // turnHold counts seconds of steering held past 0.1 in one direction. It resets on release
        // or reversal.
        turnHold = Mathf.Abs(turn) > .1f && Mathf.Sign(turn) == Mathf.Sign(lastSteer) ? turnHold + dt : 0;
        lastSteer = turn;

        if (TrackCrashPhysics && !ModernHandling)
        {
            if (race.PlayerDown > 0f || speed < .2f) { laneSteer = laneSteerRate = bankRate = leanInput = 0; return; }
            float force = Mathf.Clamp(garage.Stats.Response, .75f, 1.6f);
            // Damp times shrink as Response rises, clamped to 0.75–1.6. At 1 they are 0.19 s while
            // steering and 0.24 s when centring.
            float half = (Mathf.Abs(turn) > .02f ? .19f : .24f) / force;
            laneSteer = Mathf.SmoothDamp(laneSteer, turn, ref laneSteerRate, half, float.PositiveInfinity, dt);
            // Bank fades in between speed 2 and 16. For example, at speed 9 the factor is 0.5.
            float speedControl = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2, 16, speed));
            // The target bank sits 45% of the way from the damped steer to the raw input, so bank
            // responds faster than lane steering.
            float targetBank = Mathf.Lerp(laneSteer, turn, .45f) * speedControl;
            leanInput = Mathf.SmoothDamp(leanInput, targetBank, ref bankRate, .14f / force, float.PositiveInfinity, dt);
            return;
        }

        // Lean starts at 35% of input and reaches full after holding past 0.1 s, ramping over 0.65
        // s (modern) or 1.6 s. Holding 0.9 s in classic handling gives a factor of 0.5 and a
        // target of turn × 0.675.
        float holdAmount = Mathf.SmoothStep(0, 1, Mathf.Clamp01((turnHold - .1f) / (ModernHandling ? .65f : 1.6f)));
        float target = turn * (.35f + .65f * holdAmount);
        float available = speed > 5 ? target : 0;
        // Lean changes at 1.6 × Response per second while steering and 3 × Centering per second on
        // release. Without a garage both scale by 1.
        leanInput = Mathf.MoveTowards(leanInput, available, dt * (
            Mathf.Abs(turn) > .1f ? 1.6f * (garage?.Stats.Response ?? 1) : 3 * (garage?.Stats.Centering ?? 1)));
    }

    /// <summary>
    /// Smoke needs speed above 18, upright and grounded, plus either active hazards or hard
    /// steering.
    /// </summary>
    bool ShouldSmoke() => speed > 18 && race.PlayerDown==0 && !PlayerAirborne &&
        (playerHazards.Remaining>0 || Mathf.Abs(lastSteer) > .25f && (Mathf.Abs(leanInput) > .65f || turnHold > .9f));

    void AdvanceAttack(float dt)
    {
        if (pendingAttack != null)
        {
            impactDelay -= dt;
            // With TrackClubSwing set, the timer never resolves the hit here. Windup then stays
            // reported as 0 until the attack is resolved.
            if (impactDelay <= 0f && !TrackClubSwing) ResolveAttack();
        }
        attackTime = Mathf.Max(0f, attackTime - dt);
        attackFeedbackTime = Mathf.Max(0f, attackFeedbackTime - dt);
        race.PlayerAttackWindup = pendingAttack == null ? 0f : Mathf.Max(0f, impactDelay);
    }

    void CancelWeaponReady() { weaponPreparing = false; originalArt.StopBikeAnimation(rider); }

    bool ChooseAttackLeft(float turn)
    {
        bool left = turn < 0f;
        // A clear steer decides the side. Otherwise the nearest target within 3.4 lanes and under
        // 10 distance decides, and with nothing found, zero steer means right.
        if (Mathf.Abs(turn) > 0.25f) return left;
        float score = 10f;
        foreach (RashRaceState.Rival opponent in race.Rivals)
        {
            if (opponent.Finished || opponent.Down != 0f || Mathf.Abs(opponent.Lane - lateral) >= 3.4f) continue;
            float distance = Mathf.Abs(opponent.Distance - travel);
            if (distance >= score) continue;
            score = distance; left = opponent.Lane < lateral;
        }
        if (police.Active && police.Rider.Down == 0 && Mathf.Abs(police.Rider.Lane - lateral) < 3.4f && Mathf.Abs(police.Rider.Distance - travel) < score)
        {
            score = Mathf.Abs(police.Rider.Distance - travel); left = police.Rider.Lane < lateral;
        }
        // Pedestrians are only targets when the HUD exists, which matches ResolveAttack.
        if (originalArt.HasHud)
            foreach (RashRoadActors.Actor actor in roadActors.Actors)
                if (actor.Type == RashRoadActors.Kind.Pedestrian && actor.Down == 0 && Mathf.Abs(actor.Lane - lateral) < 3.4f && Mathf.Abs(actor.Distance - travel) < score)
                { score = Mathf.Abs(actor.Distance - travel); left = actor.Lane < lateral; }
        ConsiderPoliceAim(policeVehicles, ref score, ref left);
        foreach (RashPoliceVehicles police in supportingPolice) ConsiderPoliceAim(police, ref score, ref left);
        return left;
    }

    void BeginAttack(bool kick, bool backhand, float turn)
    {
        if (race.State != RashRaceState.Phase.Running || race.PlayerDown > 0) return;
        if (race.PlayerStun > 0)
        {
            return;
        }
        if (attackTime > 0) return;
        // A backhand uses the held weapon only for chain, nunchuks or a track alternate. Otherwise
        // it stays a bare backhand.
        bool weapon = !kick && race.PlayerWeapon!=RashWeapon.None && (!backhand || race.PlayerWeapon == RashWeapon.Chain || race.PlayerWeapon == RashWeapon.Nunchuks || UsesTrackAlternate(race.PlayerWeapon));
        pendingAttack = kick ? "kick" : weapon ? "weapon" : backhand ? "backhand" : "punch";
        // The hit lands after impactDelay. attackTime is the longer lockout before another attack
        // may start.
        impactDelay = kick ? .5f : weapon ? race.PlayerWeapon == RashWeapon.OilCan ? .22222222f : .27777776f : backhand ? .2f : .24f;
        race.PlayerAttackKind = kick ? RashStrike.Kick : weapon ? RashStrike.Weapon : backhand ? RashStrike.Backhand : RashStrike.Punch;
        race.PlayerAttackWindup = impactDelay;
        attackTime = kick ? 1.1f : weapon ? RashCombat.WeaponSwingDuration(race.PlayerWeapon) : backhand ? 1.0f : .7334f;
        trackSwingNumber++;
        attackLeft = ChooseAttackLeft(turn);
        if (weapon)
        {
            originalArt.PlayArmedAttack(rider, race.PlayerWeapon, attackLeft);
            rider.GetComponentInChildren<RashRiderAnimation>().SetWeaponBackhand(backhand);
        }
        else originalArt.PlayAttack(pendingAttack, attackLeft);
    }

    /// <summary>
    /// Targets are coded as rival index ≥ 0, -1 miss, -2 police rider, -3 pedestrian and -4 police
    /// vehicle. Lower scores win, where a score is distance plus twice the lane gap.
    /// </summary>
    void ResolveAttack(int? posedVictim = null)
    {
        RashStrike resolvedAttack = race.PlayerAttackKind;
        lastAttack = pendingAttack == "weapon"
            ? RashCombat.WeaponName(race.PlayerWeapon)
            : pendingAttack.ToUpperInvariant();
        // The pending attack is cleared before the downed check, so an attack whose impact lands
        // while the player is down is dropped, not retried.
        pendingAttack = null;
        if (race.PlayerDown > 0f) return;
        // The weapon is captured before resolving, so the inventory charges the weapon actually
        // swung.
        RashWeapon swungWeapon = resolvedAttack == RashStrike.Weapon ? race.PlayerWeapon : RashWeapon.None;
        // The weapon use is charged in finally, so the oil-can early return and misses still
        // consume it. A player who is down at impact returns before this point and keeps the
        // weapon.
        try
        {
        if (resolvedAttack == RashStrike.Weapon && race.PlayerWeapon == RashWeapon.OilCan)
        {
            oilCans.Throw(-1, travel, lateral, speed, attackLeft);
            if (sound) sound.Oil(false, 1f);
            UpdateOilVisuals();
            return;
        }

        int target = posedVictim ?? -1;
        // With a posed victim, best starts at negative infinity. Rivals, the police rider and
        // pedestrians only win with a lower score, so none of them can replace that victim.
        float best = target == -1 ? float.MaxValue : float.NegativeInfinity;
        for (int i = 0; i < opponents.Count; i++)
        {
            RashRaceState.Rival opponent = race.Rivals[i];
            float opponentDistance = Mathf.Abs(travel - opponent.Distance);
            float opponentLane = Mathf.Abs(lateral - opponent.Lane);
            bool aimed = attackLeft ? opponent.Lane - lateral <= .5f : opponent.Lane - lateral >= -.5f;
            if (!posedVictim.HasValue || !HasPosedTarget(opponents[i]))
            if (aimed && opponentDistance < 5.8f && opponentLane < 3.65f &&
                opponent.HitCooldown <= 0f && opponent.Down == 0f && !opponent.Finished)
            {
                float score = opponentDistance + opponentLane * 2f;
                if (score < best) { best = score; target = i; }
            }
        }
        var rival = police.Rider;
        bool directedAtPolice = attackLeft ? rival.Lane - lateral <= .5f : rival.Lane - lateral >= -.5f;
        if ((!posedVictim.HasValue || !HasPosedTarget(policeBike)) && police.Active && rival.Down == 0f && rival.HitCooldown == 0f && directedAtPolice &&
            Mathf.Abs(rival.Distance - travel) < 5.8f && Mathf.Abs(rival.Lane - lateral) < 3.65f &&
            Mathf.Abs(rival.Distance - travel) + Mathf.Abs(rival.Lane - lateral) * 2f < best)
            target = -2;
        // The police rider's score becomes the bar that pedestrians and police vehicles must beat.
        // A posed victim keeps best untouched.
        if (target == -2 && !posedVictim.HasValue) best = Mathf.Abs(rival.Distance - travel) + Mathf.Abs(rival.Lane - lateral) * 2f;
        RashRoadActors.Actor roadTarget = null;
        if (originalArt.HasHud)
            foreach (RashRoadActors.Actor actor in roadActors.Actors)
            {
                if (actor.Type != RashRoadActors.Kind.Pedestrian || actor.Down > 0f) continue;
                float actorDistance = Mathf.Abs(actor.Distance - travel), actorLane = Mathf.Abs(actor.Lane - lateral);
                bool actorAimed = attackLeft ? actor.Lane - lateral <= .5f : actor.Lane - lateral >= -.5f;
                float actorScore = actorDistance + actorLane * 2f;
                if (actorAimed && actorDistance < 5.5f && actorLane < 3.4f && actorScore < best) { best = actorScore; roadTarget = actor; target = -3; }
            }
         RashPoliceVehicles policeTarget = null;
         ConsiderPoliceStrike(policeVehicles, attackLeft, ref best, ref policeTarget);
         foreach (RashPoliceVehicles police in supportingPolice) ConsiderPoliceStrike(police, attackLeft, ref best, ref policeTarget);
         // A chosen police vehicle overrides whatever target was picked before.
         if (policeTarget != null) target = -4;
        if (target == -4)
        {
            if (policeTarget.HitWeapon(resolvedAttack, swungWeapon))
            {
                hits++; playerProfile.stats.hitsLanded++;
                haptics.Pulse(.15f, .28f, .08f);
                if (sound) sound.Hit(swungWeapon, 0.8f, (policeTarget.Car.Lane - lateral) / 8f);
                lastAttack += policeTarget.Health <= 0 ? " VEHICLE DISABLED!" : " VEHICLE HIT!";
            }
            else { misses++; lastAttack += " NO DAMAGE"; }
        }
        else if (target == -3)
        {
            if (roadActors.Punch(roadTarget))
            {
                playerProfile.stats.hitsLanded++;
                haptics.Pulse(.2f, .35f, .1f);
                if (sound) { sound.Hit(resolvedAttack == RashStrike.Weapon ? race.PlayerWeapon : RashWeapon.None); sound.Person(roadTarget); }
            }
            UpdateActorVisuals();
        }
        else if (target == -2)
        {
            var struckWeapon = resolvedAttack == RashStrike.Weapon ? race.PlayerWeapon : RashWeapon.None;
            police.Hit(race, resolvedAttack, struckWeapon);
            haptics.Pulse(.2f, .35f, .1f);
            originalArt.StopBikeAnimation(policeBike);
            if (sound) sound.CombatHit(struckWeapon, 0f, false, new Vector2(police.Rider.Lane, police.Rider.Distance));
            UpdatePoliceVisuals();
        }
        else if (target >= 0)
        {
                hits++;
                RashRaceState.Rival opponent = race.Rivals[target];
                var struckWeaponForVictim = resolvedAttack == RashStrike.Weapon ? race.PlayerWeapon : RashWeapon.None;
                int side = opponent.Lane >= lateral ? 1 : -1;
                bool stunned = race.StrikeRival(target, resolvedAttack, side);
                if (stunned) haptics.Pulse(.2f, .35f, .1f);
                if (stunned && sound)
                    sound.CombatHit(struckWeaponForVictim, 0f, RashCombat.FemaleVoice(opponent.Name), new Vector2(opponent.Lane, opponent.Distance));
                originalArt.StopBikeAnimation(opponents[target]);
                lastAttack += opponent.Down > 0f ? " - RIVAL DOWN!" : " HIT!";
                UpdateOpponentVisuals();
        }
        else { misses++; lastAttack += " (MISS)"; }
        attackFeedbackTime = .65f;
        UpdateWeaponEvent();
        }
        finally
        {
            if (resolvedAttack == RashStrike.Weapon)
                inventory.Use(swungWeapon);
        }
    }

    void UpdateWeaponEvent()
    {
        // The version stamp makes each weapon event handled once. It also clears attack feedback,
        // overriding the 0.65 s set after a hit.
        if (weaponEventSeen == race.WeaponEventVersion) return;
        weaponEventSeen = race.WeaponEventVersion;
        if (sound && race.PlayerWeapon != RashWeapon.None) sound.Play(SfxId.Pickup);
        lastAttack = "";
        attackFeedbackTime = 0f;
        UpdatePlayerWeaponVisual();
    }

    void UpdatePlayerWeaponVisual()
    {
        bool visible = race.State == RashRaceState.Phase.Running && race.PlayerDown == 0f && race.PlayerAttackKind == RashStrike.Weapon &&
            originalArt.WeaponSwinging(rider);
        originalArt.SetBikeWeapon(rider, visible ? race.PlayerWeapon : RashWeapon.None);
    }

    void UpdateOpponentVisuals()
    {
        if (race == null) return;
        for (int i = 0; i < opponents.Count; i++)
        {
            var rival = race.Rivals[i];
            float d = rival.Distance;
            float hit = rival.HitSide;
            // Lean follows atan(curvature·v²/g), normalised by 0.95 rad and clamped. For example,
            // curvature·v² = 9.81 gives atan(1) = 0.785, which becomes 0.83.
            float curveLean = RashCourse.IsSwitchback
                ? Mathf.Clamp(Mathf.Atan(Curvature(d) * rival.Speed * rival.Speed / 9.81f) / 0.95f, -0.95f, 0.95f) : 0;
            // Roll is in degrees: lane error × -4 minus the curve angle, clamped to ±42. Without
            // crash physics a hit wobbles it and lane roll is clamped to ±10.
            float roll = rival.Down > 0 || rival.Stun > 0 ? 0 : rival.Reaction > 0 ? TrackHitRoll(rival.Reaction, .55f, hit, rival.HitImpulse) :
                Mathf.Clamp((rival.TargetLane - rival.Lane) * -4f - Mathf.Atan(Curvature(d) * rival.Speed * rival.Speed / 12f) * Mathf.Rad2Deg, -42f, 42f);
            if (!TrackCrashPhysics) roll = rival.Down > 0 || rival.Stun > 0 ? 0 : rival.Reaction > 0 ? Mathf.Sin(elapsed * 28 + i) * 20 + hit * 12 :
                Mathf.Clamp((rival.TargetLane - rival.Lane) * -4f, -10f, 10f);
            if (rival.KickSlideTime > 0 && rival.Down==0 && !TrackCrashPhysics) roll = RashRaceState.KickSlideRoll(rival);
            bool rivalFalling = rival.Down > 0 && rival.RecoveryState!=RashRaceState.Recovery.Riding;
            // Height takes the higher of ramp jump and crest, so the two never add.
            opponents[i].position = (rivalFalling ? RoadPoint(rival.FootPosition.y, rival.FootPosition.x) : RoadPoint(d, rival.Lane)) +
                Vector3.up * Mathf.Max(RashRoadActors.JumpHeight(rivalJump[i], rivalRamp[i]), rivalCrests[i].Height);
            opponents[i].rotation = Quaternion.Euler(0, RashCourse.Heading(d), roll);
            originalArt.SetBikeHitFlash(opponents[i], 0);
            opponents[i].GetComponentInChildren<RashRiderAnimation>(true).SetHitReaction(
                rival.Down > 0 ? 0f : rival.Reaction, rival.HitSide);
            originalArt.SetBikeDown(opponents[i], rival.Down > 0, rival.Down);
            originalArt.SetBikeStun(opponents[i], rival.Stun, rival.StunWeapon != RashWeapon.Mace);
            originalArt.SetBikeRampFlight(opponents[i], RivalAirborne(i) ? Mathf.Max(rivalJump[i], .01f) : 0);
            originalArt.SetBikeLean(opponents[i], rival.Down > 0 || rival.Reaction > 0 ? 0 :
                RashCourse.IsSwitchback ? Mathf.Clamp(curveLean + (rival.TargetLane - rival.Lane) * .18f, -.95f, .95f) :
                Mathf.Clamp((rival.TargetLane - rival.Lane) * .18f, -.65f, .65f));
            originalArt.SetBikeWheelie(opponents[i], rival.Down > 0 || race.State == RashRaceState.Phase.Countdown ? 0f : rival.WheelieAmount);
            bool rivalStrike = rival.Down == 0 && (rival.AttackWindup > 0 || originalArt.WeaponSwinging(opponents[i]));
            originalArt.SetBikeWeapon(opponents[i], rivalStrike ? rival.Weapon : RashWeapon.None);
            rivalRecoveryVisuals[i].PresentRival(rival);
        }
    }

    void StepBikeMotion(float dt)
    {
        // The last flag is true only for health in (0, 25] while running.
        originalArt.StepBikeMotion(rider, dt, speed, race.PlayerDown == 0f, TrackSmokePose(rider, travel, lateral, PlayerAirborne),
            TrackPreviewScale, TrackMountedLighting(rider)?.ExhaustOutlets,
            race.BikeHealth > 0f && race.BikeHealth <= 25f && race.State == RashRaceState.Phase.Running);
        for (int i = 0; i < race.Rivals.Length; i++)
        {
            var rival = race.Rivals[i];
            originalArt.StepBikeMotion(opponents[i], dt, rival.Speed, rival.Down == 0,
                TrackSmokePose(opponents[i], rival.Distance, rival.Lane, RivalAirborne(i)), TrackPreviewScale,
                TrackMountedLighting(opponents[i])?.ExhaustOutlets);
        }
        originalArt.StepBikeMotion(policeBike, dt, police.Rider.Speed, police.Active && police.Rider.Down == 0,
            TrackSmokePose(policeBike, police.Rider.Distance, police.Rider.Lane, PoliceAirborne), TrackPreviewScale,
            TrackMountedLighting(policeBike)?.ExhaustOutlets);
        originalArt.SetBikeSignals(rider, controls.Held(KeyCode.A) && race.PlayerDown == 0, false, elapsed);
        for (int i = 0; i < race.Rivals.Length; i++)
            originalArt.SetBikeSignals(opponents[i], false, false, elapsed, true);
        originalArt.SetBikeSignals(policeBike, false, police.Active && police.Chasing, elapsed, true);
    }

    void UpdatePoliceVisuals()
    {
        if (!policeBike) return;
        // The police bike is hidden while the chase is inactive, and posing is skipped.
        policeBike.gameObject.SetActive(police.Active);
        if (!police.Active) return;
        var rival = police.Rider;
        bool fallen = rival.Down > 0;
        policeBike.position = (fallen ? PoliceGroundPoint(rival.FootPosition.y, rival.FootPosition.x) :
            PoliceGroundPoint(rival.Distance, rival.Lane)) + Vector3.up * (fallen ? 0 :
            Mathf.Max(RashRoadActors.JumpHeight(policeJump, policeRamp), policeCrest.Height));
        // Curve is the heading change over the next 45 distance units. A 7° change already
        // saturates lean at 1, which rolls the bike 24°.
        float curve = Mathf.DeltaAngle(RashCourse.Heading(rival.Distance), RashCourse.Heading(rival.Distance + 45));
        float curveLean = fallen || PoliceAirborne || rival.Speed < 2f ? 0 : Mathf.Clamp(curve / 7f + (rival.TargetLane - rival.Lane) * .3f, -1, 1);
        float roll = fallen || rival.Stun > 0 ? 0 : rival.Reaction > 0 ? TrackHitRoll(rival.Reaction, .55f, rival.HitSide, rival.HitImpulse) :
            -curveLean * 24;
        if (!TrackCrashPhysics) roll = fallen || rival.Stun > 0 ? 0 : rival.Reaction > 0 ? Mathf.Sin(elapsed * 28) * 20 + rival.HitSide * 12 :
            -curveLean * 24;
        if (rival.KickSlideTime > 0 && !fallen && !TrackCrashPhysics) roll = RashRaceState.KickSlideRoll(rival);
        policeBike.rotation = Quaternion.Euler(0, RashCourse.Heading(rival.Distance), roll);
        originalArt.SetBikeLean(policeBike, rival.Stun > 0 ? 0f : curveLean);
        var policeRider = policeBike.GetComponentInChildren<RashRiderAnimation>(true);
        policeRider.SetPoliceReaction(fallen ? 0 : rival.Reaction);
        policeRider.SetHitReaction(fallen ? 0 : rival.Reaction, rival.HitSide);
        originalArt.SetBikeDown(policeBike, fallen, rival.Down);
        policeRecovery.PresentRival(rival);
        originalArt.SetBikeStun(policeBike, rival.Stun, rival.StunWeapon != RashWeapon.Mace);
        originalArt.SetBikeRampFlight(policeBike, PoliceAirborne ? Mathf.Max(policeJump, .01f) : 0);
        originalArt.SetBikeWeapon(policeBike, !fallen && rival.Stun == 0 && originalArt.WeaponSwinging(policeBike) ? rival.Weapon : RashWeapon.None);
        // Crash sounds cycle through three consecutive effects starting at PoliceCrash1.
        if (rival.Falls > policeFallsSeen && sound)
        {
            sound.PlayAt(SfxId.PoliceCrash1 + rival.Falls % 3, rival.Distance, rival.Lane);
            sound.RiderVoice(false,origin:new Vector2(rival.Lane, rival.Distance));
        }
        // The count is synced even without sound, so later falls never replay missed crashes.
        policeFallsSeen = rival.Falls;
    }

    bool PoliceLeavingCover(RashRoadObstacle obstacle)
    {
        var hidden = policeBike.GetComponent<RashPoliceCover>();
        // This is false when the police bike has no cover component.
        return hidden && hidden.LeavingCover(obstacle, police.Rider.Distance);
    }
}
