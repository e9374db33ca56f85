using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Kickstand.Menus;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    void UpdateAuditedCore()
    {
        UpdateDevSimulationClock();
        // A load in progress or a fullscreen toggle takes the whole frame, so nothing below runs,
        // including the fade and the input poll.
        if (courseLoading ||
            RashDisplay.FullscreenShortcut()) {
            return;
        }
        simulationSpeedNotice = Mathf.Max(0, simulationSpeedNotice - Time.unscaledDeltaTime);
        if (screenFade) {
            screenFade.Step(Time.unscaledDeltaTime);
        }
        // Read before Poll so that a frame where setup closes during polling can be caught below
        // and skipped.
        bool settingUp = controls.SetupActive;
        // The first flag marks the menu screens that poll as menus. The second is true whenever
        // racing input isn't live: off the race screen, paused, or with the pause controls shown.
        controls.Poll(
            screen == GameScreen.Options ||
                screen == GameScreen.Opening,
            screen != GameScreen.Racing || paused || pauseControls);
        TickDevTools();
        // An audit run drives the game itself, so only the clock, loading, fade, poll and dev
        // tools advance here.
        if (RashAuditRun.IsRunning) {
            return;
        }
        // While the benchmark runs, Escape or Back is the only input handled.
        if (benchmarkRunning) {
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
                    controls.BackPressed) {
                CancelRenderBenchmark();
            }
            return;
        }
        if (Keyboard.current?.f11Key.wasPressedThisFrame == true &&
                screen == GameScreen.Racing) {
            ToggleChaseCamera();
        }
        if (Keyboard.current?.f10Key.wasPressedThisFrame == true) {
            RashDevTools.PerformanceInfo = !RashDevTools.PerformanceInfo;
        }
        if (Keyboard.current?.f9Key.wasPressedThisFrame == true &&
                screen == GameScreen.Racing && !devFreeCamera) {
            EnterDevInspection();
            return;
        }
        // While the free camera is active it owns the frame.
        if (UpdateDevFreeCamera()) {
            return;
        }
        Keyboard keyboard = Keyboard.current;
        if (screen == GameScreen.Racing && !paused && !pauseControls && !controls.SetupActive &&
                keyboard != null && keyboard.cKey.wasPressedThisFrame && !keyboard.shiftKey.isPressed) {
            closeChaseCamera = !closeChaseCamera;
            showChaseDistance = true;
            cameraModeNotice = 2.5f;
        }

        if (controls.Down(KeyCode.F8)) {
            RashBrazilScenery3D.Enabled = !RashBrazilScenery3D.Enabled;
        }
        if (controls.Down(KeyCode.F7)) {
            RashRoadster3D.Enabled = !RashRoadster3D.Enabled;
        }
        if (controls.Down(KeyCode.F6)) {
            ToggleSimulationSpeed();
        }
        if (titleIntro) {
            titleIntro.SetPaused(pauseControls || controls.SetupActive);
            if (screen == GameScreen.Opening) {
                titleIntro.Step(Time.unscaledDeltaTime);
            }
        }
        // Lights and rumble keep stepping on every screen; this flag limits the race effects to
        // live racing and the finish rollout.
        bool controllerRacePresentation = !paused && !pauseControls && !controls.SetupActive &&
            (screen == GameScreen.Racing || screen == GameScreen.FinishRollout);
        controllerLights.Step(
            Time.unscaledDeltaTime,
            controllerRacePresentation,
            race.PlayerHealth,
            (police.Active && police.Chasing) || policeVehicles.Pursuing,
            race.PlayerStun > 0f && race.PlayerStunWeapon != RashWeapon.Mace,
            nitro.Remaining > 0f,
            race.PlayerFalls);
        // Passing null when the controller is unfocused or suspended keeps rumble off that pad.
        haptics.Step(
            controllerFocused && !controllerSuspended ? controls.ActiveGamepad : null,
            Time.unscaledDeltaTime,
            controllerRacePresentation && !playerProfile.vibrationDisabled,
            controllerLights.CurrentColor);
        // This is the frame setup just closed. Returning stops the button that closed it from also
        // acting in a menu or the race.
        if (settingUp && !controls.SetupActive) {
            return;
        }
        if (controls.Down(KeyCode.F5)) {
            if (screen == GameScreen.Racing) {
                paused = true;
                pauseControls = false;
                pauseOverlayHidden = false;
            }
            controls.BeginSetup(null);
        }
        // Losing the controller mid-race pauses the game as if P were pressed.
        if (controls.Disconnected && screen == GameScreen.Racing && !paused) {
            HandlePauseKey(KeyCode.P);
        }
        // While setup is open, rumble, action sounds and any cut scene are held, and nothing else
        // runs.
        if (controls.SetupActive) {
            haptics.Stop();
            if (sound) {
                sound.StopActions();
            }
            if (finishScene) {
                finishScene.SetPaused(true);
            }
            return;
        }
        if (finishScene) {
            finishScene.SetPaused(pauseControls);
        }
        if (sound) {
            sound.PlayMusic(
                screen == GameScreen.Racing || screen == GameScreen.Results ||
                screen == GameScreen.FinishRollout ||
                screen == GameScreen.FinishScene || screen == GameScreen.LevelClearScene,
                false);
            if (paused || screen != GameScreen.Racing) {
                sound.StopActions();
            }
        }
        if (controls.Down(KeyCode.F2)) {
            HandlePauseKey(KeyCode.F2);
        }
        // F1 can change pauseControls, so the cut scene's pause state is synced again before the
        // frame ends.
        if (controls.Down(KeyCode.F1)) {
            HandlePauseKey(KeyCode.F1);
            if (finishScene) {
                finishScene.SetPaused(pauseControls);
            }
            return;
        }
        // Off the race screen, the controls overlay takes all input until Select or Back dismisses
        // it.
        if (screen != GameScreen.Racing &&
                pauseControls) {
            if (RashMenuInput.Select(controls) ||
                    RashMenuInput.Back(controls)) {
                pauseControls = false;
            }
            return;
        }
        if (screen == GameScreen.LevelClearScene) {
            // Select or Back skips ahead by stepping 30 seconds at once; otherwise the scene runs
            // in real time.
            AdvanceLevelClear(RashMenuInput.Select(controls) ||
                RashMenuInput.Back(controls) ? 30f : Time.unscaledDeltaTime);
            return;
        }
        if (screen == GameScreen.FinishScene) {
            // A skip steps this scene 20 seconds at once.
            AdvanceFinishScene(RashMenuInput.Select(controls) ||
                RashMenuInput.Back(controls) ? 20f : Time.unscaledDeltaTime);
            return;
        }
        if (screen == GameScreen.FinishRollout) {
            // The rollout follows the dev simulation multiplier; the cut scenes above don't.
            AdvanceFinishRollout(Time.unscaledDeltaTime * RashDevTools.SimulationMultiplier);
            return;
        }
        if (screen != GameScreen.Racing) {
            UpdateMenu();
            return;
        }
        if (fatalBridgeFall) {
            StepFatalBridgeFall();
            return;
        }
        // Paused, the menu navigation keys are accepted as well. Either way only the first key
        // found is handled, and the frame ends there.
        if (paused) {
            foreach (KeyCode key in new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.A,
                                            KeyCode.D, KeyCode.P, KeyCode.Escape,
                                            KeyCode.UpArrow, KeyCode.DownArrow,
                                            KeyCode.LeftArrow, KeyCode.RightArrow }) {
                if (controls.Down(key)) {
                    HandlePauseKey(key);
                    return;
                }
            }
        }
        else {
            foreach (KeyCode key in new[] { KeyCode.Return, KeyCode.KeypadEnter,
                                            KeyCode.P, KeyCode.Escape }) {
                if (controls.Down(key)) {
                    HandlePauseKey(key);
                    return;
                }
            }
        }
        if (paused) {
            if (sound) {
                sound.StopActions();
            }
            return;
        }
        // Race physics use scaled time capped at 0.06 s. A 0.2 s hitch therefore moves the race
        // only 0.06 s, so nothing tunnels through a collision.
        float dt = Mathf.Min(Time.deltaTime, 0.06f);
        playerHornCooldown = Mathf.Max(0, playerHornCooldown - dt);
        // The horn is blocked while the player is down and for 0.65 s after each use.
        if (controls.HornPressed && playerHornCooldown <= 0f && race.PlayerDown <= 0f) {
            if (sound) {
                sound.PlayerHorn();
            }
            playerHornCooldown = 0.65f;
        }
        // During the countdown traffic, flags, sky and camera still move, but the player doesn't.
        // trackBrake still follows the brake input.
        if (race.State == RashRaceState.Phase.Countdown) {
            CaptureTrafficRiders();
            StepTraffic(dt, travel, lateral);
            trackBrake = controls.Brake;
            originalArt.AdvanceFlags(dt, true, false);
            originalArt.AdvanceSky(dt, 0f);
            race.AdvanceCountdown(dt);
            // On the frame the countdown turns to Running, the "go" banner is armed for 0.8 s;
            // RaceStartSprite shows it.
            if (race.State == RashRaceState.Phase.Running) {
                goBanner = 0.8f;
            }
            UpdateOpponentVisuals();
            UpdateChaseCamera();
            return;
        }
        StepBirdPass(dt);
        goBanner = Mathf.Max(0, goBanner - dt);
        // Captured before any movement, so later steps can compare this frame's positions and air
        // heights with the last frame's.
        previousPlayerFoot = race.FootPosition;
        previousPlayerAir = PlayerAirHeight;
        previousCopAir = CopAirHeight;
        for (int j = 0; j < race.Rivals.Length; j++) {
            previousRivalAir[j] = RivalAirHeight(j);
        }
        playerJump = Mathf.Max(0, playerJump - dt);
        policeJump = Mathf.Max(0, policeJump - dt);
        for (int j = 0; j < rivalJump.Length; j++) {
            rivalJump[j] = Mathf.Max(0, rivalJump[j] - dt);
        }
        originalArt.AdvanceRiderAnimation(dt);
        originalArt.AdvanceFlags(dt, false, race.MilesRemaining < 0.08f);
        float throttle = controls.Throttle;
        float brake = controls.Brake;
        float steer = controls.Movement.x;
        if (trackPreviewPilot) {
            TrackPreviewInput(ref throttle, ref brake, ref steer);
        }
        trackBrake = brake;
        // The grid brake hold ends once there is throttle or the bike is already moving.
        if (throttle > 0.015f || speed > 0.1f) {
            trackHoldingGridBrake = false;
        }
        bool supplying = throttle > 0.015f;
        bool braking = brake > 0.015f;
        UpdateLaunchPose(supplying && race.PlayerDown == 0f, braking, dt);

        race.WalkInput = controls.Movement;
        var gestureStrike = controls.SideAttack;
        // A non-zero Item1 marks a gesture strike. It is also the side passed to BeginAttack.
        bool useGesture = gestureStrike.Item1 != 0;
        bool attack = useGesture || controls.Down(KeyCode.D) ||
            controls.KickPressed || controls.UpperAttackPressed;
        // Without a gesture, holding the stick down past -0.5 kicks unless an upper attack is
        // pressed or held. Overhead is only possible when this isn't a kick.
        bool kick = useGesture
            ? gestureStrike.Item2 == RashStrike.Kick
            : controls.KickPressed ||
              (!controls.UpperAttackPressed && !controls.UpperAttackHeld && controls.Movement.y < -0.5f);
        bool overheadHit = useGesture
            ? gestureStrike.Item2 == RashStrike.Backhand
            : !kick && (controls.UpperAttackPressed ||
                        controls.UpperAttackHeld || controls.Movement.y > 0.5f);
        bool stunned = race.PlayerStun > 0f;
        if (race.PlayerDown > 0 || stunned) {
            steer = 0f;
        }
        // A stun removes all control input, including attacks, for this frame.
        if (stunned) {
            attack = false;
            supplying = false;
            braking = false;
            throttle = brake = 0f;
        }
        bool trackBackhand = race.PlayerWeapon == RashWeapon.None && TrackCrashPhysics;
        // A held attack winds up only when bare-handed with track backhand, or with a weapon other
        // than the cattle prod or oil can.
        bool physicalAttack = !kick && (controls.UpperAttackHeld ||
                                        (controls.Held(KeyCode.D) &&
                                         (overheadHit || (weaponPreparing && trackBackhand)))) &&
            (trackBackhand || (race.PlayerWeapon != RashWeapon.None &&
                               race.PlayerWeapon != RashWeapon.CattleProd &&
                               race.PlayerWeapon != RashWeapon.OilCan));
        bool preparedWeaponAttack = physicalAttack ||
            (trackPreviewPilot && trackPilotAttack == 2);
        // Any of these ends the wind-up without a swing: a gesture, a kick, going down, a stun, a
        // weapon change, a hit reaction, or bare hands without track backhand.
        if (weaponPreparing &&
                (useGesture || controls.KickPressed || race.PlayerDown > 0f || stunned ||
                 race.PlayerWeapon != preparingItem || race.PlayerReaction > 0f ||
                 (preparingItem == RashWeapon.None && !trackBackhand))) {
            CancelWeaponReady();
        }
        // Letting go of the held attack releases it. The held clock and progress are read before
        // the wind-up is cancelled and applied after BeginAttack. A backhand swings to the side
        // the wind-up faced (-1 left, +1 right) instead of following the steering.
        if (weaponPreparing && !preparedWeaponAttack) {
            bool backhand = trackBackhand ||
                            race.PlayerWeapon == RashWeapon.Chain ||
                            UsesTrackAlternate(race.PlayerWeapon);
            RashRiderAnimation animations = rider.GetComponentInChildren<RashRiderAnimation>();
            float heldTime = animations.WeaponVisualClock;
            // The floor of 0.001 guards against a zero-length clip.
            float heldProgress = heldTime / Mathf.Max(0.001f, animations.CurrentClipDuration);
            bool heldLeft = animations.AttackLeft;
            CancelWeaponReady();
            BeginAttack(false, backhand, backhand ? (heldLeft ? -1f : 1f) : steer);
            if (trackBackhand) {
                animations.BackhandReleaseTime = heldTime;
            } else if (animations.WeaponBackhand) {
                animations.SetWeaponBackhand(true, heldProgress);
            }
            attack = false;
        }
        else if (!useGesture && preparedWeaponAttack && attack && attackTime <= 0f &&
            race.PlayerDown == 0f && !stunned) {
            weaponPreparing = true;
            preparingItem = race.PlayerWeapon;
            originalArt.PlayWeaponReady(rider, preparingItem, ChooseAttackLeft(steer));
            attack = false;
        }
        // Parking control only applies when the bike is upright, grounded, nearly level (both
        // wheel angles under 1 degree) and not attacking.
        bool parkingInput = race.PlayerDown <= 0 && !stunned && !PlayerAirborne &&
            playerWheelie.Angle < 1f && playerWheelie.RearLiftAngle < 1f &&
            !trackPreviewPilot && !attack && !weaponPreparing && attackTime <= 0f &&
            !controls.GesturePressed;
        parking.Input(brake, throttle, speed, parkingInput, dt);
        steer *= playerWheelie.Steering;
        UpdateLean(steer, dt);
        originalArt.AdvanceSky(dt, steer * SteeringRoll(speed));
        nitro.Step(dt, controls.Down(KeyCode.S), supplying, braking,
                   race.PlayerDown <= 0 && !stunned, controls.NitroPressed, !controls.ModernLayout);
        if (nitro.Started && sound) {
            sound.Play(SfxId.Nitro, 0.55f);
        }
        if (controls.GesturePressed && !stunned && race.PlayerDown <= 0 &&
            !PlayerAirborne && attackTime <= 0f && !weaponPreparing && !attack) {
            originalArt.PlayAttack("gesture", steer < 0f);
        }
        // Nitro raises top speed by 12.5% and doubles acceleration.
        float nitroBonus = nitro.Remaining > 0f ? 1.125f : 1f;
        if (race.PlayerDown > 0f) {
            speed = 0f;
            handling.Reset(RashCourse.Heading(travel));
        }
        else if (!stunned) {
            speed = RashDriveControl.Step(
                speed, garage.Stats.MaxSpeed * nitroBonus,
                garage.Stats.Acceleration(speed) * (nitro.Remaining > 0f ? 2f : 1f),
                throttle, brake, dt);
        }
        float previousTravel = travel;
        float previousLateral = lateral;
        lateral += playerHazards.Step(dt, speed);
        float arcadeSteering = TrackCrashPhysics && !ModernHandling ? laneSteer : steer;
        // Arcade side step = steer × (3.4 + 0.09 × speed) × grip × steering stat × dt × roll
        // factor. At speed 20 the first bracket is 5.2.
        Vector2 movement = ModernHandling
            ? handling.Step(dt, speed, steer, RashCourse.Heading(travel), garage.Stats,
                            playerHazards.Grip)
            : new Vector2(arcadeSteering * (3.4f + speed * 0.09f) * playerHazards.Grip *
                          garage.Stats.Steering * dt * SteeringRoll(speed),
                          speed * dt);
        movement = parking.Step(movement, speed, steer, parkingInput, dt);
        lateral += movement.x;
        // Curves push the bike outward in proportion to speed squared, so twice the speed drifts
        // four times as far. Modern handling uses a fifth of the arcade factor.
        lateral -= Curvature(travel) * speed * speed * (ModernHandling ? 0.09f : 0.45f) *
                   garage.Stats.Slip * dt;
        // The limit is ±36 or the previous offset if that was already wider, so a bike beyond 36
        // is never pulled back in one step. For example, a previous offset of -40 allows ±40.
        float limit = Mathf.Max(RashRaceState.ShoulderLimit, Mathf.Abs(previousLateral));
        lateral = Mathf.Clamp(lateral, -limit, limit);
        ResolveGermanyRailContact(dt, previousLateral);
        if (RashTunnelWorld.Blocked(travel, lateral)) {
            // In a blocked tunnel section the bike is held within ±8.95. Only an impact above
            // speed 7 counts as a crash.
            lateral = Mathf.Clamp(lateral,
                -8.950001f, 8.950001f);
            if (speed > 7f && race.CrashPlayer(speed, travel, lateral)) {
                speed = 0f;
                originalArt.StopBikeAnimation(rider);
            }
        }
        // Off-road slowdown starts 0.8 inside the road edge.
        if (Mathf.Abs(lateral) > RashCourse.HalfWidth(travel) - 0.8f) {
            speed = RashOffRoad.Step(speed, dt, travel, lateral);
        }
        // Distance moves only after the side checks, so tunnel and off-road tests use the previous
        // distance.
        travel += movement.y;
        AdvanceAttack(dt);
        // Saved before race.Step moves the rivals; used for side velocity and contact sweeps.
        for (int i = 0; i < race.Rivals.Length; i++) {
            previousRivalDistances[i] = race.Rivals[i].Distance;
            previousRivalLanes[i] = race.Rivals[i].Lane;
            previousRivalFeet[i] = race.Rivals[i].ContactPosition;
        }
        PreparePoliceDrivingTraffic();
        traffic.PlanAvoidance(race, policeDrivingTraffic);
        // The recovery callbacks are set each frame before Step, which uses them.
        race.RecoveryBikePlacement = ClearRecoveryBike;
        race.RecoveryContact = ResolveRecoveryMovement;
        race.RivalRecoveryContact = ResolveRivalRecoveryMovement;
        race.Step(dt, travel, lateral, speed, Curvature);
        ClampGermanyRivals();
        previousPoliceDistance = police.Rider.Distance;
        previousPoliceLane = police.Rider.Lane;
        previousPoliceFeet = police.Rider.ContactPosition;
        // If the pursuit starts during this step, the previous values are reset to the spawn
        // point. Otherwise the jump from the parked position would look like movement.
        bool policeWasInactive = !police.Active;
        police.Step(dt, race, speed, traffic.Cars,
                    policeVehicles.GroundVehicleActive ? policeVehicles.Car : null);
        if (policeWasInactive && police.Active) {
            previousPoliceDistance = police.Rider.Distance;
            previousPoliceLane = police.Rider.Lane;
            previousPoliceFeet = police.Rider.ContactPosition;
        }
        // race.Step has the final say on the player's position.
        travel = race.PlayerDistance;
        lateral = race.PlayerLane;
        StepCrestJumps(dt, previousTravel);
        // Contact uses the jump timers, with any rival in the air from a crest counted as fully
        // airborne (1).
        Array.Copy(rivalJump, contactJumps, rivalJump.Length);
        for (int j = 0; j < contactJumps.Length; j++) {
            if (rivalCrests[j].Airborne) {
                contactJumps[j] = 1f;
            }
        }
        for (int j = 0; j < race.Rivals.Length; j++) {
            // Side speed is lane change divided by dt, with dt floored at 0.001 so it can't divide
            // by zero.
            race.Rivals[j].SideVelocity =
                (race.Rivals[j].Lane - previousRivalLanes[j]) / Mathf.Max(0.001f, dt);
        }
        police.Rider.SideVelocity =
            (police.Rider.Lane - previousPoliceLane) / Mathf.Max(0.001f, dt);
        RashRiderContacts.Resolve(race, police,
            PlayerAirborne, contactJumps, PoliceAirborne,
            (lateral - previousLateral) / Mathf.Max(0.001f, dt), speed);
        // Rider contacts may push the player sideways, so the lane is read again.
        lateral = race.PlayerLane;
        ResolveMountedBuildings(previousLateral, previousTravel, dt);
        StepOilCans(dt);
        StepRoadActors(dt, previousTravel, previousLateral);
        StepFallenRiderContacts(previousTravel, previousLateral);
        StepTraffic(dt, previousTravel, previousLateral);
        StepPedestrianVehicleHits();
        CheckFinishedRiderCollisions(previousTravel, previousLateral, speed);
        StepRoadSigns(dt);
        // A bridge fall takes over the frame; the remaining collision and presentation steps are
        // skipped.
        if (CheckGrandBridgeFall(previousTravel, previousLateral)) {
            StepFatalBridgeFall();
            return;
        }
        StepCoastingContacts();
        CheckObstacleCollisions(previousTravel, previousLateral);
        StepJumpAudio(dt);
        // One pulse for each rise in the counter. The counters are updated after the checks, so
        // each event rumbles only once.
        if (race.PlayerFalls > hapticFalls) {
            haptics.Pulse(0.95f, 0.85f, 0.32f);
        }
        if (race.BumpEventVersion > hapticBumps) {
            haptics.Pulse(0.2f, 0.3f, 0.1f);
        }
        hapticFalls = race.PlayerFalls;
        hapticBumps = race.BumpEventVersion;
        if (race.PlayerDown > 0f) {
            playerCrest.Reset();
            playerHazards.Reset();
            speed = 0f;
            playerJump = 0f;
            pendingAttack = null;
            race.PlayerAttackWindup = 0f;
        }
        travel = race.PlayerDistance;
        // Going down discards any parking state.
        if (race.PlayerDown > 0f) {
            parking = new RashParkingControl();
        }
        else {
            parking.Resolve(travel - previousTravel, dt);
        }
        elapsed = race.Elapsed;
        for (int j = 0; j < opponents.Count; j++) {
            if (race.Rivals[j].AttackStarted) {
                originalArt.PlayRivalAttack(opponents[j], race.Rivals[j].AttackLeft,
                                            race.Rivals[j].Weapon);
            }
        }
        if (police.Rider.AttackStarted) {
            originalArt.PlayRivalAttack(policeBike, police.Rider.AttackLeft,
                                        police.Rider.Weapon);
        }
        // A hit is reported when the version changes. Version 0 plays no sound.
        if (heardAiHitVersion != race.AiHitVersion) {
            heardAiHitVersion = race.AiHitVersion;
            if (sound && race.AiHitVersion > 0) {
                sound.CombatHit(race.AiHitWeapon, 0f, false,
                    new Vector2(race.AiHitLane, race.AiHitDistance));
            }
        }
        // -1 means the player wasn't hit this frame.
        if (race.PlayerAttacker != -1) {
            if (sound) {
                sound.CombatHit(race.PlayerHitWeapon);
            }
            haptics.Pulse(0.45f, 0.7f, 0.16f);
            Debug.Log(string.Format(
                "RASH_PLAYER_HIT: {0}, {1}, health {2:F2} -> {3:F2}, damage {4:F2}, time {5:F2}",
                race.PlayerAttackerName, race.PlayerHitWeapon, race.PlayerHealthBeforeHit,
                race.PlayerHealth, race.PlayerLastDamage, race.Elapsed));
            if (race.PlayerDown > 0) {
                speed = 0f;
            }
            lastAttack = race.PlayerDown > 0f ? "KNOCKED DOWN!" :
                         race.PlayerAttackerName + " HIT YOU!";
            attackFeedbackTime = 0.8f;
            originalArt.StopBikeAnimation(rider);
            pendingAttack = null;
            race.PlayerAttackWindup = 0f;
        }
        rider.position = RoadPoint(travel, lateral) + Vector3.up * PlayerAirHeight;
        // Roll is zero while down or stunned. A hit reaction either uses the track hit roll or a
        // fast sine wobble. Otherwise the roll follows lean, at 43 or 28 degrees for full lean.
        float roll = race.PlayerDown > 0f || race.PlayerStun > 0f ? 0f :
            race.PlayerReaction > 0f
                ? (TrackCrashPhysics
                    ? TrackHitRoll(race.PlayerReaction, 0.5f, race.PlayerHitSide,
                        race.PlayerHitImpulse)
                    : Mathf.Sin(elapsed * 25f) * 15f)
                : -leanInput * (TrackCrashPhysics ? 43f : 28f);
        if (TrackCrashPhysics && !ModernHandling &&
                trackView.Fleet && race.PlayerDown == 0f && race.PlayerStun <= 0f &&
                race.PlayerReaction <= 0f) {
            roll = PlayerCornerRoll();
        }
        float softTail = 0f;
        if (race.PlayerDown == 0f && TrackCrashPhysics && !ModernHandling) {
            // Tail yaw is the angle between side and forward speed in degrees, clamped to ±10. It
            // fades in between speeds 4 and 12; at speed 8 it is half.
            softTail = Mathf.Clamp(
                Mathf.Atan2(
                    laneSteer * (3.4f + speed * 0.09f) * garage.Stats.Steering *
                    playerHazards.Grip,
                    Mathf.Max(1f, speed)) * Mathf.Rad2Deg,
                -10f, 10f) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4f, 12f, speed));
        }
        rider.rotation = Quaternion.Euler(
            playerWheelie.RearLiftAngle - playerWheelie.Angle,
            RashCourse.Heading(travel) +
            (race.PlayerDown == 0f ? parking.Heading : 0f) +
            (ModernHandling && race.PlayerDown == 0f ? handling.Offset(RashCourse.Heading(travel)) : softTail),
            roll);
        originalArt.SetBikeHitFlash(rider, race.PlayerReaction > 0.25f && race.PlayerStun <= 0f ? 0.8f : 0f);
        originalArt.SetBikeDown(rider, race.PlayerDown > 0f, race.PlayerDown);
        originalArt.SetBikeLean(rider, race.PlayerDown > 0 ? 0 : leanInput);
        // The floor of 0.01 keeps an airborne bike in its flight pose after the jump timer has run
        // out.
        originalArt.SetBikeRampFlight(rider, PlayerAirborne ?
            Mathf.Max(playerJump, 0.01f) : 0f);
        originalArt.SetBikeStun(rider, race.PlayerStun, race.PlayerStunWeapon != RashWeapon.Mace);
        UpdatePlayerWeaponVisual();
        recoveryVisual.Present(race);
        UpdateWeaponEvent();
        UpdateChaseCamera();
        UpdateOpponentVisuals();
        UpdatePoliceVisuals();
        StepRiverEncounters();
        StepBikeMotion(dt);
        vehicleImpactSmoke.Step(dt);
        tireSmoke.Step(
            dt, ShouldSmoke(), rider, speed, leanInput,
            TrackTireSmokeOrigin(rider, travel, lateral, PlayerAirborne)
        );
        StepRivalCornerSmoke(dt);
        StepBugSwarm(dt, previousTravel, previousLateral);
        StepRockChips(Mathf.Abs(travel - previousTravel));
        offroadSpray.Step(dt);
        // Spray slots: 0 is the player, 1 and up are rivals (i + 1), 19 is the police.
        offroadSpray.EmitBike(dt, 0, travel, lateral, speed,
                              race.PlayerDown == 0f && !PlayerAirborne, travel);
        for (int i = 0; i < race.Rivals.Length; i++) {
            RashRaceState.Rival rival = race.Rivals[i];
            offroadSpray.EmitBike(dt, i + 1, rival.Distance, rival.Lane, rival.Speed,
                                  rival.Down == 0f && !RivalAirborne(i), travel);
        }
        offroadSpray.EmitBike(dt, 19, police.Rider.Distance, police.Rider.Lane,
                              police.Rider.Speed,
                              police.Active && police.Rider.Down == 0f && !PoliceAirborne,
                              travel);
        StepCopVoices(dt);
        if (sound) {
            sound.Race(race, ShouldSmoke(), paused);
            sound.Police(police, race, paused);
            RashPoliceVehicles aircraft = AudiblePoliceVehicle;
            // A position is given only when the audible vehicle is this race's own police
            // helicopter.
            sound.SpecialPolice(aircraft, race,
                false,
                aircraft == policeVehicles && aircraft.Helicopter && policeVehicleRoot
                    ? policeVehicleRoot.position : (Vector3?)null);
            // The second argument is the time to the nearer end of the flyby: at 2 s into a 10 s
            // flight it is 2, at 9 s it is 1.
            sound.BackgroundHelicopter(flybyAircraft,
                Mathf.Min(flightTime, BackgroundFlightDuration - flightTime),
                race.State == RashRaceState.Phase.Running);
            trafficHorns.Step(race, traffic, crossTraffic, sound.PlayTrafficHorn);
            sound.UpdateTrafficHorns(dt, race.PlayerDistance, race.PlayerLane);
        }
        if (race.State == RashRaceState.Phase.Finished || race.State == RashRaceState.Phase.GameOver) {
            // On the test level a finish or wreck restarts the race at once. Being busted or a
            // terminal wreck still goes to the results.
            if (brazilTestLevel && race.GameOverReason != "BUSTED" &&
                    !TerminalBikeWreck) {
                StartRace();
                return;
            }
            Debug.Log(string.Format(
                "RASH_RESULTS: {0}, {1}, health {2:F0}, bike {3:F0}, time {4:F2}, distance {5:F1}",
                race.State, race.GameOverReason, race.PlayerHealth, race.BikeHealth,
                race.Elapsed, race.PlayerDistance));
            // finishRecorded keeps campaign progress, payout and saving to once per race.
            if (!finishRecorded && !brazilTestLevel) {
                campaign.RecordAdviserContact(race.AdviserProvoked);
                if (race.State == RashRaceState.Phase.Finished) {
                    campaign.Record(level, raceTrackIndex, race.Place);
                    nextRaceIndex = campaign.NextUnqualified(raceTrackIndex, level);
                }
                nextRaceIndex = campaign.NextUnqualified(raceTrackIndex, level);
                garage.Settle(raceId, race.Place, level, race.State == RashRaceState.Phase.Finished,
                              race.GameOverReason);
                cash = garage.Cash;
                PersistPlayer();
                finishRecorded = true;
            }
            if (weaponPreparing) {
                CancelWeaponReady();
            }
            screen = GameScreen.FinishRollout;
            wheelieAmount = 0f;
            playerWheelie = new RashWheelieControl();
            if (race.State == RashRaceState.Phase.GameOver) {
                playerJump = 0f;
            }
            if (sound) {
                sound.StopActions();
            }
            finishDelay = 0f;
            if (race.State == RashRaceState.Phase.Finished && race.Place <= 3 && sound) {
                sound.Play(SfxId.Fanfare, 1f);
            }
            // A finish in the top three wins and any other place loses. A game over is an arrest
            // when busted and a crash otherwise. A level clear scene replaces the outcome once per
            // level.
            finishOutcome = race.State == RashRaceState.Phase.Finished ? (race.Place <= 3 ? RashFinishScene.Outcome.Win : RashFinishScene.Outcome.Lose) : (race.GameOverReason == "BUSTED" ? RashFinishScene.Outcome.Arrest : RashFinishScene.Outcome.Wreck);
            if (race.State == RashRaceState.Phase.Finished && campaign.Complete(level) &&
                    !campaign.ClearSceneShown(level)) {
                finishOutcome = RashFinishScene.Outcome.LevelClear;
            }
            if (race.State == RashRaceState.Phase.Finished && race.PlayerDown == 0f) {
                rider.rotation = Quaternion.Euler(0, RashCourse.Heading(travel), 0);
            }
            originalArt.SetLaunchWheelie(0f);
            if (race.State == RashRaceState.Phase.Finished) {
                originalArt.ResetRiderAnimation();
            }
            return;
        }
        // New attacks begin last, after the finish check, so none starts on the finishing frame.
        if (attack && !weaponPreparing && race.PlayerDown == 0f && race.PlayerStun == 0f &&
            attackTime <= 0f) {
            // Overhead becomes a backhand only for gestures, bare hands, chain, nunchuks or track
            // alternate weapons.
            BeginAttack(
                kick,
                overheadHit && (useGesture || race.PlayerWeapon == RashWeapon.None ||
                                race.PlayerWeapon == RashWeapon.Chain ||
                                race.PlayerWeapon == RashWeapon.Nunchuks ||
                                UsesTrackAlternate(race.PlayerWeapon)),
                useGesture ? gestureStrike.Item1 : steer);
        }
    }

    /// <summary>
    /// A status banner appears only during the rollout after a game over.
    /// </summary>
    UnityEngine.Texture2D FinishStatusBanner() {
        if (screen != GameScreen.FinishRollout ||
                race.State != RashRaceState.Phase.GameOver) {
            return null;
        }
        return Resources.Load<Texture2D>("RoadRash3/Scenes/Status/" +
            (finishOutcome == RashFinishScene.Outcome.Arrest ? "busted" : "wrecked"));
    }

    UnityEngine.Texture2D RaceStartSprite() {
        if (screen != GameScreen.Racing || RashCourse.IsOriginalTest) {
            return null;
        }
        // The countdown shows the whole second rounded up, kept between 1 and 3: 2.3 shows 3 and
        // 0.4 shows 1.
        string id = race.State == RashRaceState.Phase.Countdown
            ? Mathf.Clamp(Mathf.CeilToInt(race.Countdown), 1, 3).ToString()
            : goBanner > 0f ? "go" : null;
        return id == null
            ? null : Resources.Load<Texture2D>("RoadRash3/Hud/Countdown/" + id);
    }
    void AdvanceFinishScene(float dt) {
        if (screen != GameScreen.FinishScene) {
            return;
        }
        finishScene.Step(dt);
        // A preview started from the options goes back to the cut scenes page and doesn't touch
        // the campaign.
        if (developerFilmPreview) {
            if (finishScene.Complete) {
                finishScene.Clear();
                developerFilmPreview = false;
                optionsMenu.Page = RashOptions.View.CutScenes;
                screen = GameScreen.Options;
            }
            return;
        }
        if (finishScene.Complete) {
            // The level clear scene is marked as shown and saved before the results screen, so it
            // plays only once.
            if (finishScene.Category == RashFinishScene.Outcome.LevelClear) {
                campaign.MarkClearScene(level);
                PersistPlayer();
            }
            screen = GameScreen.Results;
            finishScene.Clear();
        }
    }
}
