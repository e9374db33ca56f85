using System;
using System.Collections.Generic;
using Kickstand;
using Kickstand.Menus;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
    void ShowLoadingScreen()
    {
        if (!loadingCanvas)
        {
            GameObject canvas = new GameObject("KICKSTAND loading screen", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            canvas.transform.SetParent(transform, false);
            loadingCanvas = canvas.GetComponent<Canvas>();
            loadingCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The order sits just under the 16-bit sorting limit of 32767, so this canvas draws
            // over the other canvases.
            loadingCanvas.sortingOrder = 32760;
            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            GameObject backdrop = new GameObject("Asphalt", typeof(RectTransform), typeof(Image));
            backdrop.transform.SetParent(canvas.transform, false);
            RectTransform backdropRect = backdrop.GetComponent<RectTransform>();
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = backdropRect.offsetMax = Vector2.zero;
            backdrop.GetComponent<Image>().color = new Color(0.035f, 0.037f, 0.043f, 1f);

            LoadingLabel(canvas.transform, "KICKSTAND", 82, new Color(1f, 0.83f, 0.28f), 55f);
            LoadingLabel(canvas.transform, "LOADING THE ROAD", 25, new Color(0.83f, 0.82f, 0.76f), -45f);
            loadingStage = LoadingLabel(canvas.transform, "PREPARING THE LOAD", 17, new Color(0.65f, 0.64f, 0.6f), -145f);
            GameObject track = new GameObject("Loading progress track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(canvas.transform, false);
            RectTransform trackRect = track.GetComponent<RectTransform>();
            trackRect.sizeDelta = new Vector2(760f, 18f);
            trackRect.anchoredPosition = new Vector2(0f, -103f);
            track.GetComponent<Image>().color = new Color(0.16f, 0.16f, 0.15f);
            GameObject fill = new GameObject("Loading progress fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            loadingFill = fill.GetComponent<RectTransform>();
            loadingFill.anchorMin = Vector2.zero;
            loadingFill.anchorMax = new Vector2(0f, 1f);
            loadingFill.offsetMin = loadingFill.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = new Color(0.83f, 0.66f, 0.22f);
        }
        SetLoadingStage(0f, "PREPARING THE LOAD");
        loadingCanvas.gameObject.SetActive(true);
        // The canvas is rebuilt now, so the screen shows before the end of the frame.
        Canvas.ForceUpdateCanvases();
    }
    // courseLoading is set at once, so a caller can wait on it from the same frame. The loading
    // screen covers the load, which LoadCourseWithProgress runs in stages and ends by clearing
    // courseLoading.
    void QueueCourseLoad(Action load)
    {
        courseLoading = true;
        ShowLoadingScreen();
        StartCoroutine(LoadCourseWithProgress(load));
    }
    void SetLoadingStage(float progress, string stage)
    {
        loadingProgress = Mathf.Clamp01(progress);
        // The fill is stretched by its right anchor. For example, 0.5 fills 380 of the 760-wide
        // track.
        if (loadingFill) loadingFill.anchorMax = new Vector2(loadingProgress, 1f);
        if (loadingStage) loadingStage.text = stage;
        Canvas.ForceUpdateCanvases();
    }
    static Text LoadingLabel(Transform parent, string value, int size, Color color, float y)
    {
        GameObject label = new GameObject(value, typeof(RectTransform), typeof(Text));
        label.transform.SetParent(parent, false);
        RectTransform rect = label.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(1600f, 130f);
        rect.anchoredPosition = new Vector2(0f, y);
        Text text = label.GetComponent<Text>();
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = size;
        text.fontStyle = FontStyle.Bold;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = color;
        text.text = value;
        // Labels are excluded from raycasts so they never block input.
        text.raycastTarget = false;
        return text;
    }
    void DrawNowPlaying(float width, float height)
    {
        if (RashRemaster.Enabled || !sound || screen != GameScreen.Racing || string.IsNullOrEmpty(sound.CurrentMusicTitle)) return;
        if (musicTitleStyle == null)
            musicTitleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = 16,
                fontStyle = FontStyle.Normal,
                padding = new RectOffset(8, 8, 3, 3),
                normal = { textColor = new Color(0.97f, 0.91f, 0.77f) }
            };
        // Font size scales with screen height. For example, 1080 / 62 rounds to 17, and the result
        // is clamped to 12..21.
        musicTitleStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(height / 62f), 12, 21);
        string title = sound.CurrentMusicTitle;
        // The box is capped at 40% of the screen width.
        float labelWidth = Mathf.Min(width * 0.40f, musicTitleStyle.CalcSize(new GUIContent(title)).x + 18f);
        Rect box = new Rect(width - labelWidth - 12f, height - 34f, labelWidth, 26f);
        GUI.color = new Color(0f, 0f, 0f, 0.72f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        // The colour is reset so the title text is not drawn with the dark backdrop tint.
        GUI.color = Color.white;
        GUI.Label(box, title, musicTitleStyle);
    }
    bool HandlePauseOptionsKey(KeyCode key)
    {
        // Page 0 means the options menu is closed. Returning false leaves the key for the caller.
        if (pauseOptionsPage == 0) return false;
        // Back or P closes the menu from the main page, and from any sub-page returns to the main
        // page.
        if (RashMenuInput.BackKey(key) || key == KeyCode.P) { pauseOptionsPage = pauseOptionsPage == 1 ? 0 : 1; pauseOptionsIndex = 0; return true; }
        // Item counts per page: audio has 5 (4 sliders and Back), graphics 7 (6 settings and
        // Back), the main page 4, and controls 3.
        int limit = pauseOptionsPage == 2 ? 5 : pauseOptionsPage == 4 ? 7 : pauseOptionsPage == 1 ? 4 : 3;
        // Adding limit - 1 wraps upward without a negative modulo. For example, index 0 with limit
        // 5 gives 4.
        if (key == KeyCode.UpArrow) pauseOptionsIndex = (pauseOptionsIndex + limit - 1) % limit;
        else if (key == KeyCode.DownArrow) pauseOptionsIndex = (pauseOptionsIndex + 1) % limit;
        else if (pauseOptionsPage == 2 && pauseOptionsIndex < 4 && (key == KeyCode.LeftArrow || key == KeyCode.RightArrow)) RashAudioSettings.Adjust(pauseOptionsIndex, key == KeyCode.LeftArrow ? -0.05f : 0.05f);
        else if (pauseOptionsPage == 4 && pauseOptionsIndex < 6 && (key == KeyCode.LeftArrow || key == KeyCode.RightArrow)) { RashGraphicsSettings.Change(pauseOptionsIndex, key == KeyCode.LeftArrow ? -1 : 1); ApplyGraphicsSettings(); }
        else if (RashMenuInput.SelectKey(key)) ActivatePauseOption(pauseOptionsIndex);
        return true;
    }

    void ActivatePauseOption(int choice)
    {
        // Main-page choices are 0 for controls (page 3), 1 for audio (page 2), 2 for graphics
        // (page 4), and anything else closes the menu.
        if (pauseOptionsPage == 1) { pauseOptionsPage = choice == 0 ? 3 : choice == 1 ? 2 : choice == 2 ? 4 : 0; pauseOptionsIndex = 0; return; }
        if (pauseOptionsPage == 2)
        {
            // Back returns to the main page with the cursor on the entry that opened this page.
            if (choice == 4) { pauseOptionsPage = 1; pauseOptionsIndex = 1; }
            else pauseOptionsIndex = choice;
            return;
        }
        if (pauseOptionsPage == 4)
        {
            // Selecting a graphics setting always steps it forward by one.
            if (choice < 6) { RashGraphicsSettings.Change(choice, 1); ApplyGraphicsSettings(); }
            else { pauseOptionsPage = 1; pauseOptionsIndex = 2; }
            return;
        }
        if (pauseOptionsPage == 3)
        {
            if (choice == 0) pauseControls = true;
            else if (choice == 1) controls.BeginSetup();
            else { pauseOptionsPage = 1; pauseOptionsIndex = 0; }
        }
    }

    void ConsiderPoliceAim(RashPoliceVehicles unit, ref float best, ref bool left)
    {
        if (unit == null || !unit.GroundVehicleActive || unit.Car.Wrecked) return;
        // Gaps within the car's reach count as zero. The lateral gap is weighted double in the
        // score.
        float lane = Mathf.Max(0f, Mathf.Abs(unit.Car.Lane - lateral) - 2.299f);
        float along = Mathf.Max(0f, Mathf.Abs(unit.Car.Distance - travel) - 4.18f);
        float score = along + lane * 2f;
        if (lane < 2.6f && along < 5.5f && score < best)
        {
            best = score;
            // True when the car sits at a lower lane than the rider.
            left = unit.Car.Lane < lateral;
        }
    }

    RashRaceState.Rival PoliceVehicleHudTarget(RashRaceState.Rival nearest)
    {
        // A police car wins the HUD only when it is closer than the nearest rival. With no rival,
        // the limit is 40.
        float best = nearest == null ? 40f : new Vector2(nearest.Lane - lateral, nearest.Distance - travel).magnitude;
        RashPoliceVehicles target = null;
        PickVehicleHud(policeVehicles, ref best, ref target);
        foreach (RashPoliceVehicles unit in supportingPolice) PickVehicleHud(unit, ref best, ref target);
        // The locked car is held only while it is active and within 45 along the course.
        if (target == null && Time.unscaledTime < vehicleHudUntil && vehicleHudLocked != null && vehicleHudLocked.Active && Mathf.Abs(vehicleHudLocked.Car.Distance - travel) < 45f) target = vehicleHudLocked;
        if (target == null) return nearest;
        vehicleHud.Name = target.DriverName;
        vehicleHud.Balance = 100f * target.Health / target.MaxHealth;
        vehicleHud.Distance = target.Car.Distance;
        vehicleHud.Lane = target.Car.Lane;
        // The same vehicleHud instance is refilled and returned every time.
        return vehicleHud;
    }

    void PickVehicleHud(RashPoliceVehicles unit, ref float best, ref RashPoliceVehicles target)
    {
        if (unit == null || !unit.GroundVehicleActive) return;
        float lane = Mathf.Max(0f, Mathf.Abs(unit.Car.Lane - lateral) - 2.09f);
        float along = Mathf.Max(0f, Mathf.Abs(unit.Car.Distance - travel) - 4.18f);
        float score = Mathf.Sqrt(lane * lane + along * along);
        if (score < best) { best = score; target = unit; }
    }

    void ConsiderPoliceStrike(RashPoliceVehicles unit, bool left, ref float best, ref RashPoliceVehicles target)
    {
        if (unit == null || !unit.GroundVehicleActive || unit.Car.Wrecked) return;
        RashTraffic.Car car = unit.Car;
        float lane = Mathf.Abs(car.Lane - lateral), along = Mathf.Abs(car.Distance - travel);
        // A strike only reaches cars on the struck side. Up to 0.5 lane of overlap onto the other
        // side is allowed.
        bool correctReach = left ? car.Lane - lateral <= 0.5f : car.Lane - lateral >= -0.5f;
        if (!correctReach) return;
        float lateralGap = Mathf.Max(0f, lane - 2.299f);
        if (along > 6.098f || lateralGap > 2.6f) return;
        float score = along + lateralGap * 2f;
        if (score >= best) return;
        // The struck car keeps the vehicle HUD for 2.5 seconds of unscaled time, even after it
        // leaves the pick range.
        best = score; target = unit; vehicleHudLocked = unit; vehicleHudUntil = Time.unscaledTime + 2.5f;
    }

    static RashPoliceVehicles[] PatrolCars()
    {
        RashPoliceVehicles[] result = new RashPoliceVehicles[18];
        for (int i = 0; i < result.Length; i++) result[i] = new RashPoliceVehicles();
        return result;
    }

    RashPoliceVehicles AudiblePoliceVehicle
    {
        get
        {
            // The main unit wins when active. Otherwise the first pursuing support car wins. The
            // main unit is the fallback even when idle.
            if (policeVehicles.Active) return policeVehicles;
            foreach (RashPoliceVehicles unit in supportingPolice) if (unit.Pursuing) return unit;
            return policeVehicles;
        }
    }

    void ResetSupportingPolice()
    {
        RashPoliceDriverNames.BeginRace();
        vehicleTouches.Clear();
        priorVehicleTouches.Clear();
        for (int i = 0; i < supportingPolice.Length; i++)
        {
            // Every supporting unit is reset with a constant factor of 1 before any waiting
            // patrols are built.
            supportingPolice[i].Reset(trackIndex, level, RashCourse.UnitsPerNative, RashCourse.Data.nativeStart, () => 1f);
            if (supportRoots[i]) supportRoots[i].gameObject.SetActive(false);
        }
        policeVehicles.PreplacedGroundPatrols = true;
        BuildWaitingPatrols();
        GetComponent<RashBrazilSky>()?.RandomizeWeather();
    }

    void PreparePoliceDrivingTraffic()
    {
        policeDrivingTraffic.Clear();
        foreach (RashTraffic.Car car in HighwayCars) policeDrivingTraffic.Add(car);
    }

    void StepSupportingPolice(float dt)
    {
        if (!RashDevTools.AutoPolice)
        {
            // With auto police off, every unit is despawned on every step.
            foreach (RashPoliceVehicles unit in supportingPolice) unit.DevDespawn();
            return;
        }
        StepWaitingPatrols(dt);
        foreach (RashPoliceVehicles unit in supportingPolice)
        {
            unit.PlanDriving(policeDrivingTraffic, crossTraffic, race.PlayerLane);
            unit.Step(dt, race, speed, garage.Stats.MaxSpeed);
        }
    }

    void UpdateSupportingPoliceVisuals()
    {
        UpdateWaitingBikes();
        for (int i = 0; i < supportingPolice.Length; i++)
        {
            RashPoliceVehicles unit = supportingPolice[i];
            // Scene objects are created lazily, only once a unit first becomes active.
            if (!supportRoots[i] && !unit.Active) continue;
            if (!supportRoots[i])
            {
                Transform root = new GameObject("Supporting police car " + i).transform;
                root.SetParent(transform, false);
                supportRoots[i] = root;
                GameObject art = new GameObject("Supporting police vehicle art", typeof(SpriteRenderer));
                art.transform.SetParent(root, false);
                art.GetComponent<SpriteRenderer>().sortingOrder = 1;
                art.AddComponent<RashRegisteredSprite>();
                supportVisuals[i] = art.AddComponent<RashPoliceVehicleVisual>();
                supportVisuals[i].Initialize(root);
            }
            supportRoots[i].gameObject.SetActive(unit.Active);
            if (!unit.Active) continue;
            RashTraffic.Car car = unit.Car;
            RashPoliceVehicleVisual visual = supportVisuals[i];
            visual.SetType(unit.Type, trackIndex);
            supportRoots[i].position = RoadPoint(car.Distance, car.Lane);
            supportRoots[i].rotation = Quaternion.Euler(0f, RashCourse.Heading(car.Distance) + unit.DriveYaw, 0f);
            visual.GroundDistance = car.Distance;
            visual.SetMotion(car.Wrecked ? 0f : car.Speed, car.Wrecked, unit.Pursuing);
            visual.SetDamage(unit.Damage01, unit.DamageFlash);
            visual.Step(Time.deltaTime, originalArt.HasHud);
        }
    }

    float CarArrestProgress
    {
        get
        {
            float progress = policeVehicles.ArrestProgress;
            foreach (RashPoliceVehicles unit in supportingPolice) progress = Mathf.Max(progress, unit.ArrestProgress);
            return progress;
        }
    }

    void BuildingBounds(Vector2 min, Vector2 max, List<RashRecoveryNavigation.Box> result)
    {
        result.Clear();
        RashBrazilScenery3D.AppendBuildingBounds(result, min, max);
        if (KickstandIsleOfMan.IsActive) islePeople?.AppendBuildingBounds(result, min, max);
    }

    bool SweepBuildings(Vector2 from, Vector2 to, float lift, out Vector2 safe, out float impact, float dt)
    {
        safe = to; impact = 0f;
        // Padding covers the bike's half-diagonal plus its centre offset, so walls touching the
        // bike's outline at either end are fetched.
        Vector2 start = RashRecoveryNavigation.World(from), end = RashRecoveryNavigation.World(to), padding = Vector2.one * (RashVehicleContacts.BikeHalf.magnitude + Mathf.Abs(RashVehicleContacts.BikeCenter) + 0.1f);
        Vector2 queryMin = Vector2.Min(start, end) - padding, queryMax = Vector2.Max(start, end) + padding;
        // The wall list is reused within one frame while the query box fits inside the cached box.
        // The cache is widened by 16 on every side so later riders in the same frame rarely force
        // a refetch.
        if (wallFrame != Time.frameCount || queryMin.x < wallMin.x || queryMin.y < wallMin.y || queryMax.x > wallMax.x || queryMax.y > wallMax.y)
        {
            wallFrame = Time.frameCount;
            wallMin = queryMin - Vector2.one * 16f;
            wallMax = queryMax + Vector2.one * 16f;
            BuildingBounds(wallMin, wallMax, nearbyWalls);
        }
        if (nearbyWalls.Count == 0) return false;
        float headingRadians = RashCourse.Heading(to.y) * Mathf.Deg2Rad;
        Vector2 forward = new Vector2(Mathf.Sin(headingRadians), Mathf.Cos(headingRadians));
        Vector2 remaining = end - start; bool touched = false;
        // At most three slides per step. A corner may stop the movement short of its full length.
        for (int iteration = 0; iteration < 3; iteration++)
        {
            // A hitAmount of 2 means no hit. Any real hit fraction lies within 0..1, so after the
            // scan a value above 1 means the path was free.
            float hitAmount = 2f; float hitDepth = 0f; Vector2 hitNormal = default;
            foreach (RashRecoveryNavigation.Box wall in nearbyWalls)
                if (wall.SweepBike(start, remaining, forward, out float amount, out Vector2 normal, out float depth) && amount < hitAmount)
                {
                    Vector2 sample = Vector2.Lerp(from, to, amount);
                    float foot = RashRoadGeometry.RidingSurface(sample.y, sample.x).y + lift;
                    // Walls the rider passes over, or that start more than 1.5 above the rider's
                    // feet, are ignored, so airborne bikes clear low buildings.
                    if (foot > wall.topY || foot + 1.5f < wall.baseY) continue;
                    hitAmount = amount; hitNormal = normal; hitDepth = depth;
                }
            if (hitAmount > 1f) { start += remaining; break; }
            // Impact is the speed into the wall. For example, 0.2 units into the normal over a dt
            // of 0.02 gives 10, which is above the crash threshold of 4.
            touched = true; impact = Mathf.Max(impact, -Vector2.Dot(remaining, hitNormal) / Mathf.Max(0.001f, dt));
            // Push out by the reported depth plus 0.025 so the next sweep starts just clear of the
            // wall instead of touching it again.
            start += remaining * hitAmount + hitNormal * (hitDepth + 0.025f);
            remaining *= 1f - hitAmount;
            // Only the part of the leftover motion pointing into the wall is removed, so the bike
            // slides along it. Motion already leaving the wall, with a positive dot, is kept.
            remaining -= hitNormal * Mathf.Min(0f, Vector2.Dot(remaining, hitNormal));
        }
        // The result is converted back to lane and distance, using from as the reference.
        if (touched) safe = RashRecoveryNavigation.Course(start, from);
        return touched;
    }

    void ResolveMountedBuildings(float oldLane, float oldDistance, float dt)
    {
        void RiderWall(RashRaceState.Rival rival, int index, float lane, float distance, float lift)
        {
            if (rival.Down > 0f || rival.Finished || !SweepBuildings(new Vector2(lane, distance), new Vector2(rival.Lane, rival.Distance), lift, out Vector2 point, out float hit, dt)) return;
            rival.Lane = point.x; rival.Distance = point.y;
            // A crash needs both an impact above 4 and a speed above 7. Lighter hits only take off
            // speed equal to the impact.
            if (hit > 4f && rival.Speed > 7f)
            {
                // A negative index marks the police rider, which crashes through the auxiliary
                // path.
                if (index < 0) race.CrashAuxiliaryRider(rival, null, false);
                else race.CrashRival(index);
                rival.Coast.Stop();
            }
            rival.Speed = Mathf.Max(0f, rival.Speed - hit);
        }

        if (race.PlayerDown == 0f && SweepBuildings(new Vector2(oldLane, oldDistance), new Vector2(lateral, travel), PlayerAirHeight, out Vector2 safe, out float impact, dt))
        {
            race.ResolvePlayerContact(safe.y, safe.x);
            // Travel and lateral are re-read after the race state resolves the contact, so the two
            // stay in step.
            travel = race.PlayerDistance; lateral = race.PlayerLane;
            if (impact > 4f && speed > 7f && race.CrashPlayer(speed, travel, lateral))
            {
                race.PlayerCoast.Stop(); speed = 0f; originalArt.StopBikeAnimation(rider);
            }
            else speed = Mathf.Max(0f, speed - impact);
        }
        for (int i = 0; i < race.Rivals.Length; i++)
            RiderWall(race.Rivals[i], i, previousRivalLanes[i], previousRivalDistances[i], RivalAirHeight(i));
        if (police.Active) RiderWall(police.Rider, -1, previousPoliceLane, previousPoliceDistance, CopAirHeight);
    }

    // A riderless bike coasting after a crash stops at the first wall in its path, as a ridden
    // one does. Each coasting bike is swept from where it was last frame; coastingLast forgets it
    // once it stops.
    void StepCoastingContacts()
    {
        float dt = Mathf.Min(Time.deltaTime, 0.06f);
        void Coast(RashCoastingBike coast, Vector2 at, Action<Vector2> place)
        {
            if (!coast.Active)
            {
                coastingLast.Remove(coast);
                return;
            }
            if (coastingLast.TryGetValue(coast, out Vector2 last) &&
                SweepBuildings(last, at, 0f, out Vector2 safe, out float impact, dt))
            {
                coast.Stop();
                place(safe);
                at = safe;
            }
            coastingLast[coast] = at;
        }
        Coast(race.PlayerCoast, race.BikePosition, race.ResolveCoastingBike);
        foreach (RashRaceState.Rival rival in race.Rivals)
            Coast(rival.Coast, rival.BikePosition, point => rival.BikePosition = point);
        if (police.Active) Coast(police.Rider.Coast, police.Rider.BikePosition, point => police.Rider.BikePosition = point);
    }

    void RecoveryBounds(Vector2 min, Vector2 max, float distance)
    {
        recoveryBoxes.Clear();
        RashBrazilScenery3D.AppendBuildingBounds(recoveryBoxes, min, max, 0.45f);
        if (KickstandIsleOfMan.IsActive) islePeople?.AppendBuildingBounds(recoveryBoxes, min, max, 0.45f);
        // Fixed half-size for ordinary cars. Native types 16 and 17 use their own contact size
        // plus 0.55.
        Vector2 carHalf = new Vector2(2.79f, 4.8799996f);
        foreach (RashTraffic.Car car in HighwayCars)
            if (Mathf.Abs(car.Distance - distance) <= 75f)
            {
                Vector2 half = car.NativeType == 16 || car.NativeType == 17 ? RashVehicleContacts.VehicleHalf(car.NativeType, false) + Vector2.one * 0.55f : carHalf;
                AddBox(car.Lane, car.Distance, half, car.BodyYaw);
            }
        foreach (RashCrossTraffic.Car car in crossTraffic.Cars)
            if (car.Active) AddBox(car.Lane, car.Distance, new Vector2(carHalf.y, carHalf.x), 0f);

        void AddBox(float lane, float at, Vector2 half, float yaw)
        {
            half += Vector2.one * RashVehicleContacts.RepairClearance;
            AddRecoveryBox(lane, at, half, distance, min, max, yaw);
        }
    }

    Vector2 ClearRecoveryBike(Vector2 point)
    {
        if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.x) || float.IsInfinity(point.y))
            point = new Vector2(0f, Mathf.Clamp(race.PlayerDistance, 18f, RashCourse.FinishDistance));
        if (KickstandIsleOfMan.IsActive)
        {
            point.y = Mathf.Clamp(point.y, 18f, RashCourse.FinishDistance);
            // On the Isle course the bike is kept 0.8 inside the road edge.
            point.x = Mathf.Clamp(point.x, -RashCourse.HalfWidth(point.y) + 0.8f, RashCourse.HalfWidth(point.y) - 0.8f);
        }
        Vector2 world = RashRecoveryNavigation.World(point);
        RecoveryBounds(world - Vector2.one * 35f, world + Vector2.one * 35f, point.y);
        Vector2 repaired = RashRecoveryNavigation.Clear(world, recoveryBoxes);
        // An unchanged world point means the spot was already free.
        if (repaired.Equals(world)) return point;
        Vector2 result = RashRecoveryNavigation.Course(repaired, point);
        // If clearing pushed the bike within 0.7 of the road edge, the code searches along the
        // road in steps of 3, up to 33, trying behind before ahead at each step. The first free
        // spot wins.
        if (KickstandIsleOfMan.IsActive && Mathf.Abs(result.x) > RashCourse.HalfWidth(result.y) - 0.7f)
            for (float distance = 3f; distance <= 33f; distance += 3f)
                foreach (float direction in new[] { -1f, 1f })
                {
                    Vector2 sidewalk = new Vector2(point.x, Mathf.Clamp(point.y + direction * distance, 18f, RashCourse.FinishDistance));
                    if (RashRecoveryNavigation.Free(RashRecoveryNavigation.World(sidewalk), recoveryBoxes)) return sidewalk;
                }
        return result;
    }

    Vector2 ResolveRecoveryMovement(Vector2 from, Vector2 to) => ResolveFootRoute(from, to, race.PlayerRecoveryGoal, race.WalkInput.sqrMagnitude > 0.0001f, trackPlayerFall);

    Vector2 ResolveRivalRecoveryMovement(RashRaceState.Rival rival, Vector2 from, Vector2 to)
    {
        int index = Array.IndexOf(race.Rivals, rival);
        Transform bike = rival == police.Rider ? policeBike : index >= 0 && index < opponents.Count ? opponents[index] : null;
        // Without a fallen bike on the animated fall, the rival walks unrestricted.
        if (!bike || !trackPack.TryGetValue(bike, out TrackPackRider animated) || !animated.Fall.FallenBike) return to;
        return ResolveFootRoute(from, to, rival.BikePosition + race.RecoveryApproach, false, animated.Fall);
    }

    Vector2 ResolveFootRoute(Vector2 from, Vector2 to, Vector2 destination, bool manual, TrackCrashMotion motion)
    {
        Vector2 a = RashRecoveryNavigation.World(from), b = RashRecoveryNavigation.World(to), target = manual ? b : RashRecoveryNavigation.World(destination);
        Vector2 margin = Vector2.one * 3f;
        RecoveryBounds(Vector2.Min(a, Vector2.Min(target, b)) - margin, Vector2.Max(a, Vector2.Max(target, b)) + margin, from.y);
        // The fallen bike itself is an obstacle to walk around.
        if (motion.FallenBike) recoveryBoxes.Add(motion.BikeFootprint);
        if (recoveryBoxes.Count == 0) return to;
        // On an automatic walk, if the straight lines to the goal and to the next step are both
        // clear, the step is taken as is.
        if (!manual && RashRecoveryNavigation.Free(a, recoveryBoxes) && RashRecoveryNavigation.SegmentClear(a, target, recoveryBoxes) && RashRecoveryNavigation.SegmentClear(a, b, recoveryBoxes)) return to;
        Vector2 result = RashRecoveryNavigation.Move(a, b, target, recoveryBoxes, manual);
        // A result equal to the start means the walker is blocked, so it stays put.
        if (result.Equals(a)) return from;
        // Exact endpoints return the caller's own coordinates, avoiding a round-trip conversion.
        return result.Equals(b) ? to : RashRecoveryNavigation.Course(result, from);
    }

    void UpdateHelicopterShadow()
    {
        if (!helicopterShadow)
        {
            GameObject shadowObject = new GameObject("Helicopter ground shadow");
            shadowObject.transform.SetParent(policeVehicleRoot, false);
            helicopterShadow = shadowObject.AddComponent<RashHelicopterShadow>();
        }
        helicopterShadow.Present(policeVehicles.Active && policeVehicles.Helicopter, policeVehicles.Car.Distance, policeVehicles.Car.Lane, policeVehicles.Height, policeVehicles.Opacity);
    }

    /// <summary>The road camera's position, or the course point at the current travel.</summary>
    public Vector3 SceneryWindowFocus => roadCamera ? roadCamera.transform.position : RashCourse.Point(travel, 0f);

    void TickRacePerformance()
    {
        // Audit runs are not measured.
        if (RashAuditRun.IsRunning) return;
        bool germanyDebug = RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2;
        // Performance is logged only while racing or rolling out, and only on the Germany variant
        // 2 test or with track crash physics.
        bool inRace = (germanyDebug || TrackCrashPhysics) && (screen == GameScreen.Racing || screen == GameScreen.FinishRollout);
        if (!racePerformance && inRace) racePerformance = gameObject.AddComponent<RashRacePerformanceLog>();
        if (racePerformance)
        {
            racePerformance.Race = race;
            // -2 stands for no track view.
            racePerformance.PlayerBikeModel = trackView?.BikeModel ?? -2;
            racePerformance.WorldWidth = roadCamera && roadCamera.targetTexture ? roadCamera.targetTexture.width : Screen.width;
            racePerformance.WorldHeight = roadCamera && roadCamera.targetTexture ? roadCamera.targetTexture.height : Screen.height;
            string countryKey = germanyDebug ? "Germany2" : RashCountryCatalog.Get(trackIndex).key;
            string trackKey = germanyDebug ? KickstandGermany2Map.ActiveDocument?.mapId ?? "unknown" : countryKey;
            racePerformance.Step(inRace, !paused && !devFreeCamera && !benchmarkRunning,
                (travel - RashRaceState.StartDistance) / RashRaceState.UnitsPerMile, level, countryKey, trackKey);
        }
    }


    public bool WeatherRunning => !paused && !pauseControls && (screen == GameScreen.Racing || screen == GameScreen.FinishRollout);
    /// <summary>
    /// Weather sees zero speed while the player is down or airborne.
    /// </summary>
    public float WeatherSpeed => !WeatherRunning || race.PlayerDown != 0f || PlayerAirborne ? 0f : speed;
    public Vector3 WeatherForward => rider ? rider.forward : Vector3.forward;
    public Vector3 WeatherSprayPosition => rider ? rider.position - rider.forward * 0.8f + Vector3.up * 0.2f : Vector3.zero;

    void CreateIslePuddles()
    {
        GameObject root = new GameObject("Isle rain puddles");
        root.transform.SetParent(courseWorld, false);
        KickstandPuddleField field = root.AddComponent<KickstandPuddleField>();
        field.Initialize(this, obstacles);
    }
}
