using Kickstand.Menus;
using UnityEngine;

public partial class RashPrototype : MonoBehaviour, ITourMenuState {
    void ProcessOptionsInput(int h, int v, bool select, bool back) {
        var action = optionsMenu.Input(playerProfile, inventory, h, v, select, back);
        // Leaving the profile page ends shop colour editing and goes back to the bike shop.
        if (editingShopColor && optionsMenu.Page is not (RashOptions.View.BikeColor or RashOptions.View.RiderColor)) {
            editingShopColor = false;
            screen = GameScreen.BikeShop;
        }
        // Returning here keeps every other action out while the test level is loaded.
        if (brazilTestLevel && action == "save") {
            optionsMenu.Message = "EXIT TEST BEFORE SAVING";
            return;
        }
        // These actions replace the course, so the test level is left first.
        if (brazilTestLevel && (action == "level" || action == "newgame" || action == "load"))
            ExitBrazilSceneryTest(false);
        switch (action) {
            case "devBenchmark": BeginRenderBenchmark(); break;
            case "enterDevLevel": optionsMenu.DevRaceLevel = devRaceLevelOverride > 0 ? devRaceLevelOverride : level; break;
            case "applyDevLevel":
                devRaceLevelOverride = optionsMenu.DevRaceLevel;
                if (devOptionsFromRace) {
                    StartRace();
                    devOptionsFromRace = false;
                } else optionsMenu.Message = "RIDER LEVEL " + devRaceLevelOverride + " ON NEXT RACE";
                break;
            case "graphics": ApplyGraphicsSettings(); break;
            case "previewDialogue": developerDialoguePreview = true; screen = GameScreen.Results; break;
            case "previewCutscene":
                developerFilmPreview = true;
                finishScene.Begin((RashFinishScene.Outcome)optionsMenu.FilmCategory, optionsMenu.FilmVariant, preview:true);
                screen = GameScreen.FinishScene;
                break;
            case "devBrazilTest": QueueCourseLoad(StartBrazilSceneryTest); break;
            case "devCurveLab": QueueCourseLoad(StartCurveLab); break;
            case "devSwitchbackTest": QueueCourseLoad(StartSwitchbackTest); break;
            case "devBrazilReturn": QueueCourseLoad(() => ExitBrazilSceneryTest(true)); break;
            case "devFreeCamera": EnterDevInspection(); break;
            case "devPolice": ToggleDevPolice(); break;
            case "devSpawnBike": SpawnDevPolice(15); break;
            case "devSpawnSUV": SpawnDevPolice(16); break;
            case "devSpawnSedan": SpawnDevPolice(17); break;
            case "devSpawnHelicopter": SpawnDevPolice(18); break;
            case "devClearPolice":
                police.DevDespawn(); policeVehicles.DevDespawn();
                foreach (var unit in supportingPolice) unit.DevDespawn();
                UpdatePoliceVisuals(); UpdatePoliceVehicleVisuals();
                optionsMenu.Message = "INSPECTION SPAWN REMOVED";
                break;
            case "exit":
                // Options opened from a race go back to that race, still paused.
                if (devOptionsFromRace) { screen = GameScreen.Racing; paused = true; devOptionsFromRace = false; }
                else screen = GameScreen.MainMenu;
                break;
            case "controller": controls.BeginSetup(); break;
            case "enterLevel":
                optionsMenu.Country = trackIndex;
                optionsMenu.Level = level;
                break;
            case "save": SaveGame(); break;
            case "load": QueueCourseLoad(() => LoadGame()); break;
            case "newgame": QueueCourseLoad(NewGame); break;
            case "profile":
                ApplyPlayerAppearance();
                if (playerProfile.vibrationDisabled) haptics.Stop();
                PersistPlayer(); break;
            case "money":
                garage.UnlimitedMoney = optionsMenu.UnlimitedMoney;
                cash = garage.Cash;
                break;
            case "level": QueueCourseLoad(() => {
                    trackIndex = optionsMenu.Country;
                    level = optionsMenu.Level;
                    ApplyTrackTheme();
                }); break;
        }
    }
    void HandleResultsKey(KeyCode key) {
        if (screen != GameScreen.Results) return;
        if (developerDialoguePreview) {
            if (RashMenuInput.SelectKey(key) || RashMenuInput.BackKey(key)) {
                developerDialoguePreview = false;
                screen = GameScreen.Options;
                optionsMenu.Page = RashOptions.View.PostRace;
            }
            return;
        }
        if (RashMenuInput.SelectKey(key) || RashMenuInput.BackKey(key)) {
            // A finished race on a completed level plays the clear scene and advances the level.
            // Without a finish, the track only moves on when the level is still incomplete.
            if (race.State == RashRaceState.Phase.Finished) {
                if (campaign.Complete(level)) {
                    campaign.MarkClearScene(level);
                    // Level 5 is the last one; past it the level stays and only the track moves
                    // on.
                    if (level < 5) { level++; trackIndex = campaign.FirstUnqualified(level); }
                    else trackIndex = campaign.NextUnqualified(raceTrackIndex, level);
                } else trackIndex = campaign.NextUnqualified(raceTrackIndex, level);
            } else if (!campaign.Complete(level))
                trackIndex = campaign.NextUnqualified(raceTrackIndex, level);
            PersistPlayer();
            menuIndex = 0;
            screen = GameScreen.MainMenu;
        }
    }

    void BeginLevelClear() {
        PersistPlayer();
        finishScene.Begin(RashFinishScene.Outcome.LevelClear);
        screen = GameScreen.LevelClearScene;
        if (screenFade) screenFade.FromBlack(0.4f);
    }
    void AdvanceLevelClear(float dt) {
        if (screen != GameScreen.LevelClearScene) return;
        finishScene.Step(dt);
        if (!finishScene.Complete) return;
        // The scene is cleared before progress is marked, and the player is saved only after the
        // level and track are updated.
        finishScene.Clear();
        campaign.MarkClearScene(level);
        if (level < 5) { level++; trackIndex = campaign.FirstUnqualified(level); }
        else trackIndex = RashCampaignProgress.Next(raceTrackIndex, level, 1);
        screen = GameScreen.MainMenu;
        menuIndex = 0;
        PersistPlayer();
    }
    void UpdateChaseCamera() {
        if (devFreeCamera) return;
        float heading = RashCourse.Heading(travel);
        // At rest the camera follows 25% of the rider's yaw away from the course heading, and all
        // of it from speed 18 up. At speed 9 the smoothstep gives 0.5, so the blend is 0.625.
        float followBlend = Mathf.Lerp(.25f, 1, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, 18, speed)));
        float travelHeading = heading + Mathf.DeltaAngle(heading, rider.eulerAngles.y) * followBlend;
        // On the first frame the smoothed heading snaps to the target, so the camera does not
        // swing in from a stale heading.
        if (!chaseHeadingReady) { chaseHeading = travelHeading; chaseHeadingReady = true; }
        chaseHeading = Mathf.LerpAngle(chaseHeading, travelHeading,
            1 - Mathf.Exp(-Time.deltaTime * Mathf.Lerp(2, 7, Mathf.InverseLerp(0, 24, speed))));
        Vector3 direction = Quaternion.Euler(0, chaseHeading, 0) * Vector3.forward;
        // Unscaled time lets the close-camera toggle finish its 0.2 s transition even while the
        // time scale is zero.
        closeChaseBlend = Mathf.MoveTowards(closeChaseBlend, closeChaseCamera ? 1 : 0,
            Time.unscaledDeltaTime * 5);
        // The distance grows from 7.2 to 7.6 up to speed 58. The close camera takes 2.5 off,
        // leaving 4.7 to 5.1.
        float distance = Mathf.Lerp(7.2f, 7.6f, Mathf.Clamp01(speed / 58)) - 2.5f * closeChaseBlend;
        float floatHeight = Mathf.Lerp(5.4f, 3.9f, closeChaseBlend);
        Vector3 riderFocus = TrackRecoveryCameraAnchor(rider.position - Vector3.up * PlayerAirHeight);
        if (TerminalBikeWreck && TrackCrashPhysics && trackPickupRig != null) {
            Vector2 bike = race.BikePosition;
            float surface = RashRoadGeometry.RidingSurface(bike.y, bike.x).y;
            float lift = Mathf.Clamp(trackPickupRig.Position.y - surface - 1.4f, 0f, race.PlayerThrowHeight);
            // The camera backs away by 6.5 over the first 0.82 s of the recovery phase.
            distance += 6.5f * Mathf.SmoothStep(0, 1, race.RecoveryPhaseTime / .82f);
            riderFocus.y += lift * .27f;
        }
        // The pull is full at an arrest progress of 2 and capped at 0.6 here. It backs the camera
        // off by up to 6, raises it by 2, and shortens the look-ahead from 20 toward 6.
        float arrestPull = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Max(police.ArrestProgress, CarArrestProgress) / 2)) * .6f;
        if (screen == GameScreen.FinishRollout) {
            arrestPull = Mathf.Max(arrestPull,
                Mathf.SmoothStep(0, 1, Mathf.Clamp01(finishDelay / ResultPullbackSeconds)));
            // Only the true collision result uses the original zero-progress
            // recovery geometry; ordinary finishes retain their buddy shot.
            if (race.State == RashRaceState.Phase.GameOver)
                riderFocus = Vector3.Lerp(riderFocus, RoadPoint(race.BikePosition.y, race.BikePosition.x), arrestPull);
        }
        roadCamera.transform.position = riderFocus - direction * (distance + arrestPull * 6)
            + Vector3.up * (floatHeight + arrestPull * 2);
        roadCamera.transform.LookAt(riderFocus + direction *
            Mathf.Lerp(20, 6, arrestPull) + Vector3.up * 1.6f);
        // This overwrites the position and rotation set above. Pitch is rebuilt from the same look
        // target, then the follower's offset is added.
        if (StabilizedCamera) {
            // At speed 30 the look-ahead is 12; it is clamped to 6 to 24.
            float rollLookAhead = Mathf.Clamp(speed * .4f, 6, 24);
            Vector3 here = RoadPoint(travel, 0);
            Vector3 ahead = RoadPoint(travel + rollLookAhead, 0);
            Vector3 beyond = RoadPoint(travel + rollLookAhead * .25f, 0);
            Vector3 forward = ahead - beyond;
            // Below a length of 0.1 the sampled road direction is unreliable, so the course
            // heading is used instead.
            float rollYaw = forward.sqrMagnitude > .01f
                ? Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg : heading;
            float roadPitch = -Mathf.Atan2(ahead.y - here.y, rollLookAhead) * Mathf.Rad2Deg * .5f;
            stabilizedFollow.Step(heading, rollYaw,
                .55f * Mathf.InverseLerp(2, 15, speed),
                roadPitch, paused ? 0 : Time.deltaTime);
            float yaw = stabilizedFollow.Yaw;
            Vector3 stabilizedDirection = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            roadCamera.transform.position = riderFocus - stabilizedDirection * (distance + arrestPull * 6)
                + Vector3.up * (floatHeight + arrestPull * 2);
            float referencePitch = Quaternion.LookRotation(riderFocus + stabilizedDirection *
                Mathf.Lerp(20, 6, arrestPull) + Vector3.up * 1.6f -
                roadCamera.transform.position).eulerAngles.x;
            roadCamera.transform.rotation = Quaternion.Euler(
                referencePitch + stabilizedFollow.PitchOffset, yaw, 0);
        }
        ApplyBrazilSpeedPresentation();
        if (cockpitUnderlay) cockpitUnderlay.Refresh();
        if (rearCamera) {
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            rearCamera.transform.position = rider.position - direction * 1.5f - side * .7f + Vector3.up * 2.9f;
            rearCamera.transform.rotation = Quaternion.LookRotation(-direction - side * .22f + Vector3.down * .05f);
            rightRearCamera.transform.position = rider.position - direction * 1.5f + side * .7f + Vector3.up * 2.9f;
            rightRearCamera.transform.rotation = Quaternion.LookRotation(-direction + side * .22f + Vector3.down * .05f);
        }
    }

    void HandlePauseKey(KeyCode key) {
        if (key == KeyCode.F2) {
            // F2 toggles the overlay only while something is shown; any other key brings it back.
            if (paused || pauseControls) pauseOverlayHidden = !pauseOverlayHidden;
            return;
        }
        pauseOverlayHidden = false;
        if (key == KeyCode.F1) {
            pauseControls = !pauseControls;
            // F1 during a race also pauses it and resets the pause cursor.
            if (screen == GameScreen.Racing) { paused = true; pauseIndex = 0; haptics.Stop(); }
            if (sound) sound.StopActions();
            return;
        }
        if (screen != GameScreen.Racing) return;
        if (!paused && (key == KeyCode.Return || key == KeyCode.KeypadEnter || key == KeyCode.P || key == KeyCode.Escape)) {
            paused = true;
            pauseControls = false;
            pauseOptionsPage = 0;
            pauseIndex = 0;
            haptics.Stop();
            if (sound) sound.StopActions();
        }
        else if (paused && pauseControls) {
            if (RashMenuInput.SelectKey(key) || RashMenuInput.BackKey(key) || key == KeyCode.P) pauseControls = false;
        } else if (paused && HandlePauseOptionsKey(key)) return;
        else if (paused && key == KeyCode.UpArrow) pauseIndex = (pauseIndex + pauseItems.Length - 1) % pauseItems.Length;
        else if (paused && key == KeyCode.DownArrow) pauseIndex = (pauseIndex + 1) % pauseItems.Length;
        else if (paused && (key == KeyCode.P || RashMenuInput.BackKey(key))) paused = false;
        else if (paused && RashMenuInput.SelectKey(key)) ActivatePauseChoice(pauseIndex);
    }
    void ActivatePauseChoice(int choice) {
        if (!paused || screen != GameScreen.Racing) return;
        if (pauseOptionsPage != 0) { ActivatePauseOption(choice); return; }
        if (choice == 0) { paused = false; pauseControls = false; return; }
        if (choice == 1) { QueueCourseLoad(StartRace); return; }
        if (choice == 2) { pauseOptionsPage = 1; pauseOptionsIndex = 0; return; }
        if (choice == 3) { OpenDevTools(); return; }
        if (choice == 4) {
            if (brazilTestLevel) ExitBrazilSceneryTest(false);
            else { screen = GameScreen.MainMenu; paused = pauseControls = false; if (sound) sound.ResetEffects(race); }
        }
    }
    /// <summary>
    /// The pause menu's DEV TOOLS opens the developer page over the paused race. The flag makes
    /// "exit" and "applyDevLevel" return to that race.
    /// </summary>
    void OpenDevTools() {
        devOptionsFromRace = true;
        optionsMenu.Open();
        optionsMenu.Page = RashOptions.View.Developer;
        screen = GameScreen.Options;
    }
    /// <summary>
    /// With automatic police off, the units retire on their next step unless a manual pursuit holds
    /// them.
    /// </summary>
    void ToggleDevPolice() {
        RashDevTools.AutoPolice = !RashDevTools.AutoPolice;
        optionsMenu.Message = "AUTO POLICE: " + (RashDevTools.AutoPolice ? "ON" : "OFF");
    }
    /// <summary>
    /// Places a parked police unit 24 m ahead in the rider's lane for inspection: type 15 is the
    /// motorcycle officer, 16 the SUV, 17 the sedan and 18 the helicopter. A ground unit refused by
    /// the spawn safety rules is not placed.
    /// </summary>
    void SpawnDevPolice(int nativeType) {
        float distance = travel + 24f;
        bool placed;
        if (nativeType == 15) { police.DevSpawn(distance, lateral); placed = police.Active; UpdatePoliceVisuals(); }
        else { policeVehicles.DevSpawn(nativeType, distance, lateral); placed = policeVehicles.Active; UpdatePoliceVehicleVisuals(); }
        optionsMenu.Message = placed ? RashOptions.PoliceChoices[nativeType - 15] + " SPAWNED" : "NO SAFE SPAWN HERE";
    }
    /// <summary>
    /// Returns 0 at rest, rising smoothly to 1 at speed 2 and above.
    /// </summary>
    public static float SteeringRoll(float speed) { return Mathf.SmoothStep(0, 1, Mathf.Clamp01(speed / 2)); }
    void UpdateLaunchPose(bool gas, bool brake, float dt) {
        bool upright = race.PlayerDown <= 0 && race.PlayerStun <= 0;
        // A downed or stunned rider loses the armed grid wheelie, and the wheelie state resets
        // below.
        if (!upright) gridWheelieArmed = false;
        float power = RashWheelie.GridAmount(speed * 2.1f, race.Elapsed,
            upright && gas && !brake, ref gridWheelieArmed, ref launchWheelie);
        if (!upright) {
            playerWheelie = default;
        } else {
            // The preview pilot ignores the stunt stick; stick up is passed as a negative pitch
            // input.
            Vector2 stuntStick = trackPreviewPilot ? Vector2.zero : controls.StuntStick;
            bool loopedOver = playerWheelie.Step(dt, speed, -stuntStick.y,
                brake, PlayerAirborne, power, trackBrake, stuntStick.x);
            if (loopedOver && race.CrashPlayer(speed, travel, lateral,
                new RashCrashFlight { Offset=new Vector2(0,-Mathf.Clamp(speed*.16f,2,6)),
                    Height=1.4f, BackwardTip=true })) {
                launchWheelie = false;
                lastAttack = "LOOPED IT!"; attackFeedbackTime = 1.5f;
            }
            if (playerWheelie.EnteredBalancePoint)
                haptics.Pulse(0.2f, 0.28f, 0.1f);
        }
        wheelieAmount = playerWheelie.Load;
        originalArt.SetLaunchWheelie(wheelieAmount);
    }
    void ApplyFrameRate() {
        QualitySettings.vSyncCount = RashGraphicsSettings.VSyncEnabled ? 1 : 0;
        // -1 leaves the rate uncapped, so only vsync limits it.
        Application.targetFrameRate = -1;
    }
    void Update() {
        // Disposing the span ends the Gameplay measurement for the whole frame update.
        using (var span = RashPerformanceAudit.Measure(
            RashPerformanceAudit.Area.Gameplay)) UpdateAuditedCore();
        TickRacePerformance();
    }
}
