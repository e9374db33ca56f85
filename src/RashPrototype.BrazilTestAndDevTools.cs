using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Kickstand.Menus;
using System.Collections;
public partial class RashPrototype : MonoBehaviour, Kickstand.Menus.ITourMenuState
{
    void BeginRenderBenchmark()
    {
        if (benchmarkRunning)
        {
            return;
        }
        if (!worldReady || (screen != GameScreen.Racing && !devOptionsFromRace))
        {
            optionsMenu.Message = "START A RACE BEFORE RUNNING BENCHMARK";
            return;
        }
        // Everything the benchmark overrides is snapshotted first, and RestoreRenderBenchmark
        // writes each value back.
        benchScreen = screen;
        benchPaused = paused;
        benchOverlay = pauseOverlayHidden;
        benchVehicles = RashRoadster3D.Enabled;
        benchScenery = RashBrazilScenery3D.Enabled;
        benchVsync = QualitySettings.vSyncCount;
        benchCap = Application.targetFrameRate;
        // The free camera is switched off before the pose is captured, so the restored pose is the
        // chase camera's.
        if (devFreeCamera)
        {
            SetDevFreeCamera(false);
        }
        benchCameraPosition = roadCamera.transform.position;
        benchCameraRotation = roadCamera.transform.rotation;
        benchmarkRunning = true;
        screen = GameScreen.Racing;
        paused = true;
        pauseOverlayHidden = true;
        haptics.Stop();
        if (sound)
        {
            sound.StopActions();
        }
        // Uncapping the frame rate makes frame times reflect render cost instead of the display
        // refresh.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        benchmarkResults.Clear();
        foreach (string counter in benchCounters)
        {
            try
            {
                // Counter names containing "Memory" or starting with "GC " are read under the
                // Memory category, and all others under Render.
                benchmarkRecorders.Add(Unity.Profiling.ProfilerRecorder.StartNew(
                    counter.Contains("Memory") || counter.StartsWith("GC ") ? Unity.Profiling.ProfilerCategory.Memory : Unity.Profiling.ProfilerCategory.Render,
                    counter, 1, Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame | Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached));
            }
            catch
            {
                // A default recorder keeps indices aligned with benchCounters. It is never Valid,
                // so its counter is reported as -1.
                benchmarkRecorders.Add(default(Unity.Profiling.ProfilerRecorder));
            }
        }
        benchmarkRoutine = StartCoroutine(RunRenderBenchmark());
    }

    /// <summary>
    /// Nearest-rank percentile at index ceil(n * p) - 1, clamped to the array. With 200 frames, p95
    /// is sorted[189]. With one frame, every percentile is that frame. An empty array gives 0.
    /// </summary>
    static double BenchPercentile(double[] sorted, double p)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }
        return sorted[Mathf.Clamp((int)Math.Ceiling(sorted.Length * p) - 1, 0, sorted.Length - 1)];
    }

    System.Collections.IEnumerator RunRenderBenchmark()
    {
        bool completed = false;
        try
        {
            string[] variants = { "All enabled", "No mirrors", "No 3D vehicles", "No 3D scenery" };
            for (int test = 0; test < 8; test++)
            {
                int variant = test % 4;
                bool moving = test >= 4;
                benchmarkLabel = (moving ? "Camera sweep / " : "Stationary / ") + variants[variant];
                benchmarkProgress = (test + 1) + " / 8";
                RashRoadster3D.Enabled = variant != 2;
                RashBrazilScenery3D.Enabled = variant != 3;
                RashRenderBenchmarkControl.SuppressMirrors = variant == 1;
                // Each test starts from the saved pose, so a sweep never carries into the next
                // test.
                roadCamera.transform.SetPositionAndRotation(benchCameraPosition, benchCameraRotation);
                double start = Time.realtimeSinceStartupAsDouble;
                while (Time.realtimeSinceStartupAsDouble - start < benchmarkWarmSeconds)
                {
                    yield return null;
                }
                List<double> frames = new List<double>(16384);
                double[] totals = new double[benchCounters.Length];
                int[] counts = new int[benchCounters.Length];
                double cpu = 0, gpu = 0;
                int cpuN = 0, gpuN = 0;
                FrameTiming[] timings = new FrameTiming[1];
                start = Time.realtimeSinceStartupAsDouble;
                while (Time.realtimeSinceStartupAsDouble - start < benchmarkMeasureSeconds)
                {
                    // The sweep moves at 40 m/s from the current travel and stops 30 m before the
                    // finish. Measuring for 8 s covers 320 m. The camera sits 10 m back and 5.4 m
                    // up, looking 25 m ahead.
                    float elapsed = (float)(Time.realtimeSinceStartupAsDouble - start);
                    if (moving)
                    {
                        float travel3D = Mathf.Min(RashCourse.FinishDistance - 30f, this.travel + elapsed * 40f);
                        Vector3 track = Quaternion.Euler(0f, RashCourse.Heading(travel3D), 0f) * Vector3.forward;
                        roadCamera.transform.position =
                            RoadPoint(travel3D, lateral) - track * 10f + Vector3.up * 5.4f;
                        roadCamera.transform.LookAt(RoadPoint(travel3D + 25f, lateral) +
                                                    Vector3.up * 1.6f);
                    }
                    // Timings are captured before the yield and read after the frame completes.
                    FrameTimingManager.CaptureFrameTimings();
                    yield return null;
                    // Unscaled real time is unaffected by Time.timeScale. Zero or NaN frames are
                    // skipped along with their counter and timing samples, so every sample comes
                    // from an accepted frame.
                    double ms = Time.unscaledDeltaTime * 1000f;
                    if (ms > 0 && !double.IsNaN(ms))
                    {
                        frames.Add(ms);
                        for (int counter = 0; counter < benchmarkRecorders.Count; counter++)
                        {
                            Unity.Profiling.ProfilerRecorder recorder = benchmarkRecorders[counter];
                            if (recorder.Valid && recorder.Count > 0)
                            {
                                totals[counter] += recorder.LastValue;
                                counts[counter]++;
                            }
                        }
                        if (FrameTimingManager.GetLatestTimings(1, timings) > 0)
                        {
                            // A zero time means that platform did not report it. An average of -1
                            // means no frame reported it.
                            if (timings[0].cpuFrameTime > 0) { cpu += timings[0].cpuFrameTime; cpuN++; }
                            if (timings[0].gpuFrameTime > 0) { gpu += timings[0].gpuFrameTime; gpuN++; }
                        }
                    }
                }
                // The sorted copy feeds the percentiles, while framesMs keeps capture order.
                double[] sorted = frames.ToArray();
                Array.Sort(sorted);
                double sum = 0;
                foreach (double value in sorted)
                {
                    sum += value;
                }
                // FPS is total frames over total time, not the mean of per-frame FPS. Frames of
                // 10, 10 and 40 ms give sum 60, 50 FPS and a mean of 20 ms.
                BenchResult result = new BenchResult
                {
                    scenario = benchmarkLabel,
                    samples = sorted.Length,
                    meanMs = sorted.Length == 0 ? 0 : sum / sorted.Length,
                    p50Ms = BenchPercentile(sorted, .5),
                    p95Ms = BenchPercentile(sorted, .95),
                    p99Ms = BenchPercentile(sorted, .99),
                    maxMs = sorted.Length == 0 ? 0 : sorted[sorted.Length - 1],
                    fps = sum > 0 ? sorted.Length * 1000.0 / sum : 0,
                    cpuMs = cpuN > 0 ? cpu / cpuN : -1,
                    gpuMs = gpuN > 0 ? gpu / gpuN : -1,
                    counters = new long[benchCounters.Length],
                    countersAvailable = new bool[benchCounters.Length],
                    framesMs = frames.ToArray()
                };
                for (int c = 0; c < counts.Length; c++)
                {
                    result.countersAvailable[c] = counts[c] > 0;
                    // The per-frame average is truncated to a whole number.
                    result.counters[c] = counts[c] > 0 ? (long)(totals[c] / counts[c]) : -1;
                }
                benchmarkResults.Add(result);
            }
            ExportRenderBenchmark();
            completed = true;
        }
        finally
        {
            // This runs on normal completion and when an exception, including one from the export,
            // ends the run. RestoreRenderBenchmark returns early if already restored, so a second
            // call is harmless.
            RestoreRenderBenchmark();
            if (!completed)
            {
                optionsMenu.Message = "BENCHMARK STOPPED / SETTINGS RESTORED";
            }
        }
    }

    void ExportRenderBenchmark()
    {
        string folder = System.IO.Path.Combine(Application.persistentDataPath, "Benchmarks",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        System.IO.Directory.CreateDirectory(folder);
        BenchReport report = new BenchReport
        {
            utc = DateTime.UtcNow.ToString("o"),
            unity = Application.unityVersion,
            device = SystemInfo.graphicsDeviceName,
            graphics = SystemInfo.graphicsDeviceType.ToString(),
            country = RashCountryCatalog.Get(trackIndex).key,
            mode = "Frozen simulation / fixed scene, then 320m camera sweep; NOT a gameplay/streaming endurance benchmark",
            width = roadCamera.targetTexture ? roadCamera.targetTexture.width : Screen.width,
            height = roadCamera.targetTexture ? roadCamera.targetTexture.height : Screen.height,
            mapLevel = level,
            riderLevel = devRaceLevelOverride > 0 ? devRaceLevelOverride : level,
            mile = (travel - RashRaceState.StartDistance) / RashRaceState.UnitsPerMile,
            simulationMultiplier = RashDevTools.SimulationMultiplier,
            editor = Application.isEditor,
            originalVsync = benchVsync,
            originalCap = benchCap,
            results = benchmarkResults
        };
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "results.json"), JsonUtility.ToJson(report, true));
        // The header order must match the values appended below: FPS comes before Mean, and the
        // counters follow benchCounters order. Invariant-culture formatting keeps decimal commas
        // out of the CSV.
        System.Text.StringBuilder csv = new System.Text.StringBuilder(
            "Scenario,Samples,FPS,Mean ms,P50 ms,P95 ms,P99 ms,Max ms,CPU ms,GPU ms," + string.Join(",", benchCounters) + "\n");
        System.Text.StringBuilder read = new System.Text.StringBuilder(
            "KICKSTAND RENDER BENCHMARK\n" + report.mode +
            "\nOriginal VSync/cap restored after test. Counters are whole-frame totals (all game cameras); Unity Editor may add overhead. -1 means unavailable. Compare same route, location, bike, resolution and settings. Frozen actors remain stationary during camera sweep. No claim about sustained full-race CPU performance.\n\n");
        foreach (BenchResult result in benchmarkResults)
        {
            csv.Append(result.scenario + "," + result.samples);
            foreach (double value in new double[] { result.fps, result.meanMs, result.p50Ms, result.p95Ms, result.p99Ms, result.maxMs, result.cpuMs, result.gpuMs })
            {
                csv.Append("," + value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            }
            foreach (long value in result.counters)
            {
                csv.Append("," + value);
            }
            csv.AppendLine();
            // This assumes benchCounters has at least four entries, with triangles at index 1 and
            // draw calls at index 3.
            read.AppendLine(result.scenario + ": " + result.fps.ToString("F1") + " FPS, p95 " + result.p95Ms.ToString("F2") + " ms, draw calls " + result.counters[3] + ", triangles " + result.counters[1]);
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "summary.csv"), csv.ToString());
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "READ ME.txt"), read.ToString());
        Debug.Log("KICKSTAND benchmark saved: " + folder);
        optionsMenu.Message = "BENCHMARK SAVED — SEE CONSOLE FOR FOLDER";
    }

    /// <summary>
    /// The benchmarkRunning guard makes this method idempotent.
    /// </summary>
    void RestoreRenderBenchmark()
    {
        if (!benchmarkRunning)
        {
            return;
        }
        foreach (Unity.Profiling.ProfilerRecorder recorder in benchmarkRecorders)
        {
            recorder.Dispose();
        }
        benchmarkRecorders.Clear();
        RashRoadster3D.Enabled = benchVehicles;
        RashBrazilScenery3D.Enabled = benchScenery;
        RashRenderBenchmarkControl.SuppressMirrors = false;
        QualitySettings.vSyncCount = benchVsync;
        Application.targetFrameRate = benchCap;
        screen = benchScreen;
        paused = benchPaused;
        pauseOverlayHidden = benchOverlay;
        // The camera may already be destroyed.
        if (roadCamera)
        {
            roadCamera.transform.SetPositionAndRotation(benchCameraPosition, benchCameraRotation);
        }
        benchmarkRunning = false;
        benchmarkRoutine = null;
    }

    /// <summary>
    /// Settings are restored explicitly here instead of relying on the coroutine's finally block
    /// after StopCoroutine.
    /// </summary>
    void CancelRenderBenchmark()
    {
        if (!benchmarkRunning)
        {
            return;
        }
        if (benchmarkRoutine != null)
        {
            StopCoroutine(benchmarkRoutine);
        }
        RestoreRenderBenchmark();
    }

    // The race HUD and mirrors show everywhere except in the free camera, where H brings them
    // back.
    bool ShowRaceHud => !devFreeCamera || devCameraHud;

    // Inspection holds the race still (paused, with its HUD hidden) while the road camera flies
    // free. Leaving gives back the pause state and the chase camera.
    void SetDevFreeCamera(bool on)
    {
        if (devFreeCamera == on)
        {
            return;
        }
        devFreeCamera = on;
        if (on)
        {
            devReturnPaused = paused;
            paused = true;
            Vector3 angles = roadCamera.transform.eulerAngles;
            devCameraAngles = new Vector2(Mathf.DeltaAngle(0f, angles.x), angles.y);
            devCameraHud = false;
            haptics.Stop();
            if (sound)
            {
                sound.StopActions();
            }
            return;
        }
        paused = devReturnPaused;
        chaseHeadingReady = false;
        UpdateChaseCamera();
    }

    // From the options this returns to the race that opened them, as their exit does.
    void EnterDevInspection()
    {
        if (!worldReady || (screen != GameScreen.Racing && !devOptionsFromRace))
        {
            optionsMenu.Message = "START A RACE BEFORE INSPECTING";
            return;
        }
        if (screen != GameScreen.Racing)
        {
            screen = GameScreen.Racing;
            paused = true;
            devOptionsFromRace = false;
        }
        SetDevFreeCamera(true);
    }

    // Returns true while the free camera owns the frame. F9, Escape or Back leave it; H toggles
    // the HUD. The arrows or stick turn the view at 90 degrees a second, accelerate and brake fly
    // forward and back along it, E and Q rise and sink, and Shift makes the flight four times
    // faster.
    bool UpdateDevFreeCamera()
    {
        if (!devFreeCamera)
        {
            return false;
        }
        if (controls.Down(KeyCode.F9) || controls.Down(KeyCode.Escape) || controls.BackPressed)
        {
            SetDevFreeCamera(false);
            return true;
        }
        if (controls.Down(KeyCode.H))
        {
            devCameraHud = !devCameraHud;
        }
        float dt = Time.unscaledDeltaTime;
        Vector2 look = controls.Movement;
        // Pitch stops short of straight up or down.
        devCameraAngles.x = Mathf.Clamp(devCameraAngles.x - look.y * 90f * dt, -85f, 85f);
        devCameraAngles.y += look.x * 90f * dt;
        Quaternion view = Quaternion.Euler(devCameraAngles.x, devCameraAngles.y, 0f);
        float pace = (controls.Held(KeyCode.LeftShift) || controls.Held(KeyCode.RightShift) ? 48f : 12f) * dt;
        Vector3 flight = view * Vector3.forward * (controls.Throttle - controls.Brake) +
            Vector3.up * ((controls.Held(KeyCode.E) ? 1f : 0f) - (controls.Held(KeyCode.Q) ? 1f : 0f));
        roadCamera.transform.SetPositionAndRotation(roadCamera.transform.position + flight * pace, view);
        return true;
    }

    // F11 switches between the stabilised chase camera and the plain follow camera. The notice
    // names the mode (showChaseDistance false), where C's notice names the distance.
    void ToggleChaseCamera()
    {
        StabilizedCamera = !StabilizedCamera;
        stabilizedFollow.Reset();
        chaseHeadingReady = false;
        showChaseDistance = false;
        cameraModeNotice = 2.5f;
        UpdateChaseCamera();
    }

    // Scales game time and the physics step by the dev simulation multiplier, from the engine
    // settings captured the first time. ReleaseDevSimulationClock undoes it by writing
    // devClockOriginalScale and devClockFixedStep back and clearing devClockCaptured.
    void UpdateDevSimulationClock()
    {
        if (!devClockCaptured)
        {
            devClockOriginalScale = Time.timeScale;
            devClockFixedStep = Time.fixedDeltaTime;
            devClockCaptured = true;
        }
        Time.timeScale = devClockOriginalScale * RashDevTools.SimulationMultiplier;
        Time.fixedDeltaTime = devClockFixedStep * RashDevTools.SimulationMultiplier;
    }

    // F6 steps through the simulation speeds; the notice shows the new one for 2.5 s.
    void ToggleSimulationSpeed()
    {
        RashDevTools.CycleSimulationSpeed();
        simulationSpeedNotice = 2.5f;
    }

    // Inspection lasts only while its race is on screen: leaving the race screen ends it and
    // gives back the pause state.
    void TickDevTools()
    {
        if (devFreeCamera && screen != GameScreen.Racing)
        {
            SetDevFreeCamera(false);
        }
    }

    void CreateBrazilFunRamps()
    {
        if (!RashCourse.IsOriginalTest)
        {
            return;
        }
        for (int marker = 0; marker < RashCourse.Intersections.Length; marker += 2)
        {
            // Every other intersection gets a ramp 28 m before it. Markers 0, 4, 8 use side -1 and
            // markers 2, 6 use side +1.
            AddBrazilFunRamp(RashCourse.Intersections[marker] - 28f, marker % 4 == 0 ? -1 : 1);
        }
        for (float distance = 1350f; distance < RashCourse.FinishDistance; distance += 2400f)
        {
            if (RashCourse.NearIntersection(distance, 130f) || RashOriginalBrazilCourse.NearBridge(distance, 150f))
            {
                continue;
            }
            // Extra ramps sit at 1350 m, 3750 m and so on. 1350 / 2400 = 0 puts the first on side
            // -1, and 3750 gives side +1.
            AddBrazilFunRamp(distance, (int)distance / 2400 % 2 == 0 ? -1 : 1);
        }
    }

    void AddBrazilFunRamp(float z, int side)
    {
        float lane = side * 8.634375f;
        GameObject ramp = new GameObject("Roadside launch ramp");
        ramp.transform.SetParent(courseWorld, false);
        ramp.transform.position = RashCourse.Point(z, lane);
        ramp.transform.rotation = Quaternion.Euler(0, RashCourse.Heading(z), 0);
        ramp.layer = 26;
        // Variants run 152 to 156 from the rounded distance modulo 5. Abs keeps the index
        // non-negative.
        RashWorldRampDetail.Attach(ramp.transform, 152 + Mathf.Abs(Mathf.RoundToInt(z)) % 5);
        obstacles.Add(new RashRoadObstacle
        {
            Name = "ROADSIDE FUN RAMP",
            Distance = z,
            Lane = lane,
            Radius = 1.5f,
            NativeType = 10,
            Effect = RashRoadObstacle.EffectKind.Ramp
        });
    }

    void ApplyBrazilSpeedPresentation()
    {
        // Speed sense rises from 0 at speed 7 to 1 at speed 58. Speed edges rise from speed 32 to
        // 65. Both are zero when not racing, when paused, or while the player is down.
        float sense = screen == GameScreen.Racing && !paused && race.PlayerDown <= 0
            ? Mathf.SmoothStep(0, 1, Mathf.InverseLerp(7f, 58f, speed)) : 0;
        UpdateEnginePresentation();
        if (!speedEdges)
        {
            speedEdges = roadCamera.gameObject.AddComponent<RashSpeedEdges>();
        }
        if (speedEdges)
        {
            speedEdges.Strength = screen == GameScreen.Racing && !paused && race.PlayerDown <= 0
                ? Mathf.SmoothStep(0, 1, Mathf.InverseLerp(32f, 65f, speed)) : 0;
        }
        // The 1 - exp(-4 dt) blend is frame-rate independent: at 60 FPS it is about 0.064 per
        // frame. The minimum dt keeps it moving when deltaTime is zero.
        roadCamera.fieldOfView = Mathf.Lerp(roadCamera.fieldOfView, 65,
            1 - Mathf.Exp(-Mathf.Max(.001f, Time.deltaTime) * 4));
        if (sense > 0)
        {
            Vector3 position = roadCamera.transform.position;
            position.y -= sense * .32f;
            roadCamera.transform.position = position;
        }
        if (!brazilWind)
        {
            brazilWind = gameObject.AddComponent<RashBrazilWind>();
        }
        if (brazilWind)
        {
            brazilWind.SetSpeed(!paused && screen == GameScreen.Racing ? speed : 0);
        }
    }

    void AddBrazilBridgeRailObstacles()
    {
        if (!RashCourse.IsOriginalTest)
        {
            return;
        }
        foreach (RashOriginalBrazilCourse.Bridge bridge in RashOriginalBrazilCourse.RiverBridges)
        {
            if (bridge.distance >= RashCourse.FinishDistance)
            {
                continue;
            }
            // Rails are spaced 2.5 m apart, including both bridge ends, on each side. A 20 m
            // bridge gets 9 positions, which makes 18 obstacles.
            for (float along = -bridge.length * .5f; along <= bridge.length * .5f; along += 2.5f)
            {
                foreach (int side in new[] { -1, 1 })
                {
                    obstacles.Add(new RashRoadObstacle
                    {
                        Distance = bridge.distance + along,
                        Lane = side * 8.834375f,
                        Radius = .9f,
                        Name = RashOriginalBrazilCourse.IsGrandBridge(bridge) ? "SUSPENSION GUARDRAIL" : "BRIDGE GUARDRAIL",
                        Effect = RashRoadObstacle.EffectKind.Solid
                    });
                }
            }
        }
    }

    // The grand bridge crosses a canyon whose rim lies 3 m inside each end of the bridge (the cut
    // RashBrazilTestWorld makes), and its deck is 18.86875 m wide. A grounded rider who reaches
    // the canyon beside the deck, having missed the bridge's end, falls, and the race ends there.
    // The camera is held where it was, and the last point on solid ground is where the fall
    // starts.
    bool CheckGrandBridgeFall(float prevTravel, float prevLateral)
    {
        RashOriginalBrazilCourse.Bridge grand = RashOriginalBrazilCourse.GrandBridge;
        if (!RashCourse.IsOriginalTest || fatalBridgeFall || race.State != RashRaceState.Phase.Running ||
            race.PlayerDown > 0f || PlayerAirborne || grand.distance >= RashCourse.FinishDistance ||
            Mathf.Abs(travel - grand.distance) >= grand.length * .5f - 3f ||
            Mathf.Abs(lateral) <= 18.86875f * .5f)
        {
            return false;
        }
        fatalBridgeFall = true;
        fatalBridgeAge = 0f;
        fatalBridgeSide = Mathf.Sign(lateral);
        fatalBridgeZ = prevTravel;
        fatalBridgeLane = prevLateral;
        fatalBridgeCamera = roadCamera.transform.position;
        race.FatalBridgeFall(fatalBridgeSide);
        speed = 0f;
        playerJump = 0f;
        pendingAttack = null;
        if (weaponPreparing)
        {
            CancelWeaponReady();
        }
        originalArt.StopBikeAnimation(rider);
        haptics.Pulse(0.95f, 0.85f, 0.32f);
        if (sound)
        {
            sound.StopActions();
        }
        Debug.Log(string.Format("RASH_BRIDGE_FALL: distance {0:F1}, lane {1:F1}", travel, lateral));
        return true;
    }

    // The rider and the wreck drop into the canyon together (2.6 m/s up at first, then 14 m/s²
    // down, as RashPlayerRecovery drops the bike) under the camera held at the rim. After 4.5 s the
    // flag drops and the race, already over, goes through the ordinary game-over path to its
    // results.
    void StepFatalBridgeFall()
    {
        float dt = Mathf.Min(Time.deltaTime, 0.06f);
        fatalBridgeAge += dt;
        race.StepTerminalFall(dt);
        float fall = Mathf.Min(fatalBridgeAge, 3.7f);
        recoveryVisual.SetBridgeFall(fatalBridgeAge, fatalBridgeSide);
        rider.position = RoadPoint(fatalBridgeZ + Mathf.Min(fall, 1.5f) * 5f,
            fatalBridgeLane + fatalBridgeSide * fall * 3.8f) + Vector3.up * (2.6f * fall - 7f * fall * fall);
        originalArt.SetBikeDown(rider, true, race.PlayerDown);
        recoveryVisual.Present(race);
        StepTraffic(dt, travel, lateral);
        UpdateOpponentVisuals();
        roadCamera.transform.position = fatalBridgeCamera;
        roadCamera.transform.LookAt(rider.position);
        if (fatalBridgeAge >= 4.5f)
        {
            fatalBridgeFall = false;
        }
    }

    void ApplyBrazilSpritePopulation(RashSharedPopulationPolicy policy)
    {
        int spectatorIndex = 0;
        int bridgeIndex = 0;
        for (int i = 0; i < roadActors.Actors.Count; i++)
        {
            RashRoadActors.Actor actor = roadActors.Actors[i];
            // Actors that already have pedestrian motion are left unchanged.
            if (actor.Type == RashRoadActors.Kind.FlagGirl || actor.NativeModel == -2 || actor.Pedestrian != null)
            {
                continue;
            }
            string styleId = null;
            switch (actor.NativeModel)
            {
                case 60: styleId = "Cow2"; break;
                case 68: styleId = "BrazilHorseAndRider1"; break;
                case 69: styleId = "BrazilHorseAndRider2"; break;
                case 86: styleId = "BrazilHorseAndRider3"; break;
                case 70: styleId = "BrazilHorse1"; break;
                case 71: styleId = "BrazilHorse2"; break;
                case 240: styleId = "BrazilFlamingoa"; break;
                case 241: styleId = "BrazilFlamingob"; break;
                case 246: styleId = "BrazilJaguar"; break;
                case 247: styleId = "Sheep"; break;
                case 248: styleId = "Sheep2"; break;
            }
            if (styleId != null)
            {
                RashIsleAnimals.Style style = RashIsleAnimals.Find(styleId);
                actor.Animal = new RashIsleAnimals.State
                {
                    Style = style,
                    Ground = RashSharedPopulationPolicy.Ground,
                    CanMove = policy.MoveAnimal
                };
                // A null sound list becomes empty, and -1 then marks the actor as having no sound.
                actor.NativeSounds = RashActorSounds.For(style.soundModel, false) ?? Array.Empty<int>();
                actor.NativeSound = actor.NativeSounds.Length > 0 ? actor.NativeSounds[0] : -1;
                actor.NonCollidable = style.decorative;
                actor.Radius = styleId.Contains("Horse") ? 1.05f : styleId.Contains("Jaguar") ? .7f :
                    styleId.StartsWith("Cow") ? .85f : .5f;
                actor.WalkSpan = 0;
                if (styleId.Contains("Flamingo"))
                {
                    // Flamingos gather beside the nearest ordinary river bridge.
                    RashOriginalBrazilCourse.Bridge[] bridges = RashOriginalBrazilCourse.RiverBridges;
                    // If no ordinary bridge qualifies, the flamingos fall back to the first
                    // bridge, so RiverBridges must not be empty.
                    RashOriginalBrazilCourse.Bridge nearest = bridges[0];
                    float distanceDelta = float.MaxValue;
                    foreach (RashOriginalBrazilCourse.Bridge bridge in bridges)
                    {
                        if (RashOriginalBrazilCourse.IsGrandBridge(bridge) ||
                            bridge.distance >= RashCourse.FinishDistance - 150 ||
                            Mathf.Abs(bridge.distance - actor.Distance) >= distanceDelta)
                        {
                            continue;
                        }
                        nearest = bridge;
                        distanceDelta = Mathf.Abs(bridge.distance - actor.Distance);
                    }
                    // Flamingos stand 10 m past the bridge's far end, staggered 0, 3 or 6 m.
                    actor.Distance = actor.StartDistance = actor.PreviousDistance =
                        nearest.distance + nearest.length * .5f + 10 + bridgeIndex % 3 * 3;
                    // The side uses bridgeIndex before the increment and the width uses it after.
                    // For example, index 0 gives side -1 and width 35 + 1 * 3 = 38, so the lane is
                    // -38. The distance line above still sees the old index.
                    actor.Lane = actor.StartLane = actor.PreviousLane =
                        (bridgeIndex++ % 2 == 0 ? -1 : 1) * (35 + bridgeIndex % 4 * 3);
                }
            }
            else if (actor.Type == RashRoadActors.Kind.Pedestrian)
            {
                string brazilStyleId;
                switch (actor.NativeModel)
                {
                    case 47:
                    case 88: brazilStyleId = "BrazilCowboyHunter"; break;
                    case 48: brazilStyleId = "BrazilLeatherJacketDrink"; break;
                    case 50: brazilStyleId = "BrazilOrangeJacket"; break;
                    case 51: brazilStyleId = "BrazilSundressWoman"; break;
                    case 52: brazilStyleId = "BrazilWhiteBlazerFloral"; break;
                    case 87: brazilStyleId = "BrazilSoldier"; break;
                    case 89: brazilStyleId = "BrazilBucketHatGentleman"; break;
                    case 94: brazilStyleId = "BrazilWoman"; break;
                    case 93: brazilStyleId = "BrazilMuscularTanktopMale"; break;
                    // Unmapped pedestrians cycle through the Brazil styles in order.
                    default: brazilStyleId = RashPedestrianClips.BrazilStyles[spectatorIndex++ % RashPedestrianClips.BrazilStyles.Length].id; break;
                }
                Vector2 origin = new Vector2(actor.Lane, actor.Distance);
                // Near the start and finish, people keep their authored spot and are flagged as
                // grid spectators.
                bool quietStart = actor.Distance < 145 || actor.Distance > RashCourse.FinishDistance - 120;
                if (!quietStart && policy.TryOrigin(actor.Distance, actor.Lane, out Vector2 roadside))
                {
                    origin = roadside;
                }
                AssignBrazilPerson(actor, brazilStyleId, origin, policy, quietStart);
            }
            // actorModels is indexed in step with roadActors.Actors.
            if (actorModels[i]) actorModels[i].GetComponent<RashRoadActorVisual>()?.AcquireSharedClips();
        }

        GameObject facilities = new GameObject("Brazil race start and finish facilities");
        facilities.transform.SetParent(courseWorld, false);
        KickstandBrazilRaceEvents events = facilities.AddComponent<KickstandBrazilRaceEvents>();
        events.Build(obstacles, policy, (distance, lane, index) =>
        {
            RashRoadActors.Actor pedestrian = roadActors.Add(RashRoadActors.Kind.Pedestrian, distance, lane, false);
            pedestrian.NativeModel = -3;
            pedestrian.NativeIdle = "Population/pedestrian_0_idle";
            pedestrian.NativeHit = "Population/pedestrian_0_hit";
            // Index 0 and every 13th index get the scooter tourist. Every 11th index that is not
            // also a 13th gets the American tourist.
            string styleId = index % 13 == 0 ? "FemaleMobilityScooterTourist" :
                index % 11 == 0 ? "MaleAmericanTourist" :
                RashPedestrianClips.BrazilStyles[index % RashPedestrianClips.BrazilStyles.Length].id;
            AssignBrazilPerson(pedestrian, styleId, new Vector2(lane, distance), policy, true);
            // The new model is appended so actorModels stays aligned with the actor list.
            actorModels.Add(originalArt.RegisterRoadActor(pedestrian, pedestrian.Pedestrian.Point(pedestrian)));
        });
    }

    void AssignBrazilPerson(RashRoadActors.Actor actor, string styleId, Vector2 origin,
                                   RashSharedPopulationPolicy policy, bool spectator)
    {
        RashPedestrianClips.Style style = RashPedestrianClips.Find(styleId);
        // The seed comes from a new Guid, so each person's motion differs between runs.
        actor.Pedestrian = new RashPedestrianMotion(style, origin, Guid.NewGuid().GetHashCode())
        {
            GridSpectator = spectator,
            QuietRoadside = trackIndex == 0,
            CanStand = policy.ClearPedestrian,
            CanMove = policy.MovePedestrian,
            Ground = RashSharedPopulationPolicy.Ground
        };
        actor.NativeSounds = style.female
            ? new[] { 9, 10, 11, 12, 13, 14, 15, 16 }
            : new[] { 17, 18, 19, 20, 21, 22, 23, 24 };
        actor.NativeSound = actor.NativeSounds[0];
        actor.Radius = style.scooter ? .85f : .45f;
        actor.Pedestrian.Reset(actor);
    }

    public bool BrazilSceneryTestActive => brazilTestLevel;

    void StartBrazilSceneryTest()
    {
        KickstandIsleOfMan.Active = false;
        CaptureTestReturn();
        if (devFreeCamera) SetDevFreeCamera(false);
        // Leaving the switchback course restores its saved AutoPolice before that course is
        // switched off.
        if (RashSwitchbackCourse.Active) RashDevTools.AutoPolice = testReturnAutoPolice;
        RashSwitchbackCourse.Active = false;
        RashCurveLab.Active = false;
        RashGermanyCourse.Active = false;
        brazilTestLevel = RashBrazilTestWorld.Active = true;
        RashRemaster.Enabled = RashBrazilScenery3D.Enabled = true;
        trackIndex = 0;
        level = optionsMenu.BrazilTestTier;
        // The course must be selected before pads are prepared and the world is rebuilt.
        RashCourse.Select(0, level);
        RashBrazilTestWorld.PreparePads();
        RebuildCourseWorld();
        ApplyTrackTheme();
        StartRace();
        devOptionsFromRace = false;
        UpdateChaseCamera();
    }

    void ExitBrazilSceneryTest(bool developer = true)
    {
        if (!brazilTestLevel)
        {
            return;
        }
        if (devFreeCamera) SetDevFreeCamera(false);
        KickstandIsleOfMan.Active = false;
        ClearWaterPresentation();
        KickstandGermany2Map.SelectAlpine(false);
        RashSwitchbackCourse.Active = false;
        RashCurveLab.Active = false;
        RashGermanyCourse.Active = false;
        RashDevTools.AutoPolice = testReturnAutoPolice;
        brazilTestLevel = RashBrazilTestWorld.Active = false;
        playerProfile = brazilReturnProfile;
        inventory.Restore(brazilReturnWeapon, brazilReturnUses, true);
        trackIndex = brazilReturnCountry;
        level = brazilReturnLevel;
        RashRemaster.Enabled = brazilReturnRemaster;
        RashBrazilScenery3D.Enabled = brazilReturnScenery;
        RashCourse.Select(trackIndex, level);
        RebuildCourseWorld();
        ApplyTrackTheme();
        ApplyPlayerAppearance();
        ResetRace();
        devOptionsFromRace = false;
        // The developer flag decides whether the player returns to the options screen or the
        // main menu.
        screen = developer ? GameScreen.Options : GameScreen.MainMenu;
        optionsMenu.Page = RashOptions.View.Developer;
        optionsMenu.Message = "TEST CLOSED / CAMPAIGN RESTORED";
    }

    void CreateBrazilTestLandscape()
    {
        if (RashCourse.IsGermanyTest)
        {
            CreateGermanyLandscape();
            return;
        }
        if (RashCourse.IsSwitchback)
        {
            CreateSwitchbackLandscape();
            return;
        }
        if (!RashCourse.IsOriginalTest)
        {
            return;
        }
        GameObject landscape = new GameObject("Brazil test sculpted landscape");
        landscape.transform.SetParent(courseWorld, false);
        landscape.AddComponent<RashBrazilTestWorld>().Initialize();

        // Keep the authored props and register them so new dressing avoids them.
        List<BrazilProperty> occupied = new List<BrazilProperty>();
        // Authored props are registered first so that new dressing avoids them.
        foreach (RashCourseProp authored in courseWorld.GetComponentsInChildren<RashCourseProp>())
        {
            AddBrazilProperty(occupied, authored.Model, authored.Distance, authored.Lane);
        }
        List<Vector3> dressing = new List<Vector3>();
        int dropped = 0;
        int grove = 0;
        // Sections are the course length past 18 m split into 60, but never shorter than 150 m. A
        // 12018 m finish gives 200 m sections, and 6018 m gives 150 m.
        float section = Mathf.Max(150, (RashCourse.FinishDistance - 18f) / 60);
        for (float z = 123; z < RashCourse.FinishDistance - 150; z += section)
        {
            int side = grove % 2 == 0 ? -1 : 1;
            // Groves alternate sides, with canopy lanes at 54, 66 and 78 m.
            float canopyLane = side * (54 + grove % 3 * 12);
            for (int tree = 0; tree < 5; tree++)
            {
                int treeIndex = new[] { 96, 98, 103, 108, 102 }[(grove + tree) % 5];
                // Trees are offset -12, 0 and +12 m along the road. Trees 3 and 4 sit 15 m farther
                // out.
                AddBrazilDressing(treeIndex, z + (tree % 3 - 1) * 12,
                    canopyLane + side * (tree / 3) * 15,
                    11 + (tree % 3) * 2, 0, "Test grove / canopy", occupied, dressing, ref dropped);
            }
            AddBrazilDressing(96, z - 32, side * (25 + grove % 3),
                16 + grove % 4, 0, "Near verge canopy", occupied, dressing, ref dropped);
            for (int brush = 0; brush < 3; brush++)
            {
                AddBrazilDressing(brush % 2 == 0 ? 112 : 31, z + brush * 9 - 12,
                    canopyLane - side * 12, 1.8f, 0, "Test grove / understory", occupied, dressing, ref dropped);
            }
            grove++;
        }
        CreateBrazilFunRamps();
        AddBrazilBridgeRailObstacles();
        CreateRouteWarnings();

        foreach (RashBrazilScenery3D hill in courseWorld.GetComponentsInChildren<RashBrazilScenery3D>())
        {
            hill.gameObject.layer = 26;
        }
        RashSceneShade sceneShade = GetComponent<RashSceneShade>();
        sceneShade?.Refresh();
    }

    bool BugRegion => trackIndex == 0 || trackIndex == 3 || trackIndex == 4 ||
                      trackIndex == 6;
    float SwarmWidth => trackIndex == 4 ? 3.5f : 2.7f;

    /// <summary>
    /// The centre sways ±0.55 m around the lane, repeating about every 9.7 s.
    /// </summary>
    float SwarmCenter =>
        swarmLane + .55f * Mathf.Sin(swarmTime * .65f);

    void ResetBugSwarms()
    {
        markCount = 0;
        if (swarmRoot) swarmRoot.SetActive(false);
        if (BugRegion) ScheduleSwarm(18, true);
    }

    void ScheduleSwarm(float after, bool first)
    {
        // The random draw always happens, even on the original test route where the bridge rule
        // then overrides it, so swarmRandom advances the same way either way. Next(780, 1680)
        // never returns 1680.
        swarmDistance = after + (first ? trackIndex == 3 ? 1207.008f : 240f :
            swarmRandom.Next(780, 1680));
        // On the original test route the swarm waits just before the next river bridge.
        if (trackIndex == 0 && RashCourse.IsOriginalTest)
        {
            // If no bridge approach lies more than 30 m past `after`, this stays infinite and the
            // check below schedules no swarm.
            swarmDistance = float.PositiveInfinity;
            foreach (RashOriginalBrazilCourse.Bridge bridge in RashOriginalBrazilCourse.RiverBridges)
            {
                float arrive = bridge.distance - bridge.length * .5f - 35;
                if (arrive > after + 30)
                {
                    swarmDistance = Mathf.Min(swarmDistance, arrive);
                }
            }
        }
        // Returning here leaves the lane and swarm time from the previous swarm untouched.
        if (swarmDistance >= RashCourse.FinishDistance) return;
        nextBugSlice = 0;
        swarmTime = 0;
        // The first swarm on track 3 always appears on side +1. On track 6 the swarm hugs the road
        // edge, 0.6 m inside.
        int side = first && trackIndex == 3 ? 1 : (swarmRandom.Next(2) == 0 ? -1 : 1);
        swarmLane = side *
            (trackIndex == 6 ? RashCourse.HalfWidth(swarmDistance) - .6f : 2.4f);
        if (trackIndex == 3) ScheduleBird(swarmDistance - 15f);
    }

    void LoadGnats()
    {
        // If either texture is missing, no root is created, so the next call tries loading again.
        if (swarmRoot) return;
        Texture2D wings = Resources.Load<Texture2D>("Remaster/BugSwarms/Gnat_Wingbeat");
        bugMarksSheet = Resources.Load<Texture2D>("Remaster/BugSwarms/Splats");
        if (!wings || !bugMarksSheet) return;
        swarmRoot = new GameObject("Gnat swarm");
        swarmRoot.transform.SetParent(transform, false);
        for (int i = 0; i < 2; i++)
        {
            // The sheet holds two 32-pixel frames side by side, at 105 pixels per unit.
            gnatFrames[i] = Sprite.Create(wings, new Rect(i * 32, 0, 32, 32),
                Vector2.one * .5f, 105);
        }
        for (int i = 0; i < gnats.Length; i++)
        {
            GameObject gnat = new GameObject("Gnat");
            gnat.transform.SetParent(swarmRoot.transform, false);
            gnats[i] = gnat.AddComponent<SpriteRenderer>();
            // The x and z values fall inside a unit circle, then z is stretched by 8. That gives a
            // swarm 2 m wide, 16 m long and 0.75 to 2.45 m high.
            float z = (float)swarmRandom.NextDouble() * 2 - 1;
            gnatOffsets[i] = new Vector3(
                ((float)swarmRandom.NextDouble() * 2 - 1) * Mathf.Sqrt(1 - z * z),
                .75f + (float)swarmRandom.NextDouble() * 1.7f,
                z * 8);
        }
    }

    // A swarm shows from 150 m ahead until the rider is 30 m past it, when the next is scheduled.
    // Its gnats hang around SwarmCenter across SwarmWidth, flapping 24 times a second. The swarm's
    // 16 m are four 4 m slices: where the rider's path crosses the start of a slice inside the
    // swarm, that slice splats the screen, up to MaxBugHits marks a race. Marks age until the race
    // is reset.
    void StepBugSwarm(float dt, float prevTravel, float prevLateral)
    {
        for (int i = 0; i < markCount; i++)
        {
            bugMarks[i].age += dt;
        }
        float ahead = swarmDistance - travel;
        if (!BugRegion || !RashRemaster.Enabled || race.State != RashRaceState.Phase.Running ||
            swarmDistance >= RashCourse.FinishDistance || ahead > 150f || ahead < -30f)
        {
            if (swarmRoot) swarmRoot.SetActive(false);
            if (BugRegion && ahead < -30f) ScheduleSwarm(travel, false);
            return;
        }
        LoadGnats();
        if (!swarmRoot) return;
        swarmRoot.SetActive(true);
        swarmTime += dt;
        float center = SwarmCenter;
        Sprite wings = gnatFrames[(int)(swarmTime * 24f) % 2];
        for (int i = 0; i < gnats.Length; i++)
        {
            // Each gnat circles its own spot, on a phase set by its index.
            Vector3 offset = gnatOffsets[i];
            float phase = swarmTime * 2.3f + i;
            gnats[i].sprite = wings;
            gnats[i].transform.SetPositionAndRotation(
                RoadPoint(swarmDistance + offset.z + Mathf.Sin(phase * .7f) * .6f,
                    center + offset.x * SwarmWidth * .5f + Mathf.Sin(phase) * .25f) +
                Vector3.up * (offset.y + Mathf.Sin(phase * 1.3f) * .15f),
                roadCamera.transform.rotation);
        }
        while (nextBugSlice < 4 && travel >= swarmDistance - 8f + nextBugSlice * 4f)
        {
            float slice = swarmDistance - 8f + nextBugSlice++ * 4f;
            float laneAt = Mathf.Lerp(prevLateral, lateral, Mathf.InverseLerp(prevTravel, travel, slice));
            if (markCount >= MaxBugHits || race.PlayerDown > 0f ||
                Mathf.Abs(laneAt - center) > SwarmWidth * .5f)
            {
                continue;
            }
            // Marks land in the upper two thirds of the screen, each with one of up to four
            // splats from the sheet.
            bugMarks[markCount++] = new BugMark
            {
                position = new Vector2(.1f + .8f * (float)swarmRandom.NextDouble(), .12f + .5f * (float)swarmRandom.NextDouble()),
                size = .05f + .04f * (float)swarmRandom.NextDouble(),
                variant = swarmRandom.Next(4)
            };
            if (sound) sound.PlayBugSplat();
        }
    }
}
