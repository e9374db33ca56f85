using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public partial class RashPrototype : MonoBehaviour, Kickstand.Menus.ITourMenuState {
    private void ResetBirdPass() {
        splatAge = -1f;
        if (skyBird) skyBird.enabled = false;
        // The first bird appears 138 to 237 units in, because the upper bound of Next is
        // exclusive.
        ScheduleBird(18f + birdRandom.Next(120, 220));
    }

    private void ScheduleBird(float distance) {
        birdDistance = distance;
        birdPassed = false;
        birdPhase = (float)birdRandom.NextDouble() * Mathf.PI * 2f;
        birdDirection = birdRandom.Next(2) == 0 ? -1 : 1;
    }

    private void LoadBird() {
        // Frames are rebuilt only when the track changes. If the sheet is missing, birdCountry is
        // still updated and the frames stay cleared, so the load is not retried every frame.
        if (birdCountry == trackIndex) return;
        birdCountry = trackIndex;
        ReleaseBirdFrames();
        var sheet = Resources.Load<Texture2D>(BirdFolder + RegionalBirdSheets[trackIndex]);
        if (!sheet) return;
        if (!skyBird) {
            var bird = new GameObject("Regional bird");
            bird.transform.SetParent(transform, false);
            skyBird = bird.AddComponent<SpriteRenderer>();
        }
        // The sheet is a horizontal strip of square frames whose side equals the sheet height.
        // Track 4 uses more pixels per unit, which draws its bird smaller.
        int side = sheet.height;
        for (int frame = 0; frame < birdFrames.Length; frame++)
            birdFrames[frame] = Sprite.Create(sheet, new Rect(frame * side, 0f, side, side),
                new Vector2(0.5f, 0.5f), side / (trackIndex == 4 ? 3.4f : 2.4f));
    }

    private void ReleaseBirdFrames() {
        for (int frame = 0; frame < birdFrames.Length; frame++) {
            if (birdFrames[frame]) Destroy(birdFrames[frame]);
            birdFrames[frame] = null;
        }
    }

    private void StepBirdPass(float dt) {
        if (splatAge >= 0f) {
            splatAge += Time.unscaledDeltaTime;
            // The splat lives 4.6 s, which matches the end of the drip fade in DrawBirdSplat. It
            // ages on unscaled time, so it keeps counting while time scale is zero.
            if (splatAge >= 1.4f + 3.2f) splatAge = -1f;
        }
        if (!RashRemaster.Enabled || race.State != RashRaceState.Phase.Running) return;

        float remaining = birdDistance - race.PlayerDistance;
        // Once the bird is 25 units behind the player, the next one is scheduled 330 to 649 units
        // ahead.
        if (remaining < -25f) {
            ScheduleBird(race.PlayerDistance + birdRandom.Next(330, 650));
            remaining = birdDistance - race.PlayerDistance;
        }
        // The bird is drawn only within 125 units ahead, and never at or past the finish.
        if (remaining > 125f || birdDistance >= RashCourse.FinishDistance) {
            if (skyBird) skyBird.enabled = false;
            return;
        }

        LoadBird();
        if (!birdFrames[0]) return;
        birdPhase += dt;
        birdLane = Mathf.Sin(birdPhase * 0.72f) * 6f;
        skyBird.enabled = true;
        // The frame index wraps modulo 4, so birdFrames needs at least four entries. Track 4 flaps
        // at 3 frames per unit of phase instead of 7.
        skyBird.sprite = birdFrames[(int)(birdPhase * (trackIndex == 4 ? 3 : 7)) % 4];
        // Cos is the slope of the Sin used for birdLane, so the sprite faces the way it is
        // drifting. This has to run before birdLane is multiplied by birdDirection on the next
        // line.
        skyBird.flipX = Mathf.Cos(birdPhase * 0.72f) * birdDirection < 0f;
        birdLane *= birdDirection;
        skyBird.transform.SetPositionAndRotation(
            RoadPoint(birdDistance, birdLane) + Vector3.up * (11f + Mathf.Sin(birdPhase) * 0.8f),
            roadCamera.transform.rotation);

        // birdPassed allows one splat roll per pass. A hit needs the player within 5 lanes,
        // upright, nearly uncovered, and then a 35% chance.
        if (!birdPassed && remaining <= 1.5f) {
            birdPassed = true;
            if (Mathf.Abs(race.PlayerLane - birdLane) <= 5f && race.PlayerDown <= 0f &&
                RashTunnelWorld.CoverAt(rider.position) < 0.08f && birdRandom.NextDouble() < 0.35)
                ShowBirdSplat();
        }
    }

    [ContextMenu("Test bird splat during race")]
    private void ShowBirdSplat() {
        if (!Application.isPlaying || screen != GameScreen.Racing || paused || !RashRemaster.Enabled) return;
        if (!splatSheet) splatSheet = Resources.Load<Texture2D>(BirdFolder + "BirdDropping_Variants");
        if (!splatSheet) return;
        splatVariant = birdRandom.Next(3);
        splatAge = 0f;
        // The splat centre falls within 0.18 to 0.82 of the screen width and 0.27 to 0.55 of its
        // height.
        splatPosition = new Vector2(0.18f + 0.64f * (float)birdRandom.NextDouble(), 0.27f + 0.28f * (float)birdRandom.NextDouble());
        if (sound) sound.PlayBirdDropping();
    }

    private void DrawBirdSplat(float width, float height) {
        if (splatAge < 0f || screen != GameScreen.Racing || !RashRemaster.Enabled ||
            controls.SetupActive || devFreeCamera || Event.current.type != EventType.Repaint) return;

        // drip stays 0 until 3 s, then eases to 1 at 4.6 s. Over that span the splat slides up to
        // 0.22 of the screen height and fades to transparent.
        float drip = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SplatHold, SplatHold + SplatSmear, splatAge));
        float side = height * 0.27f;
        var target = new Rect(width * splatPosition.x - side * 0.5f,
            height * (splatPosition.y - drip * 0.22f) - side * 0.5f, side, side);
        var old = GUI.color;
        GUI.color = new Color(old.r, old.g, old.b, old.a * (1f - drip));
        // The sheet holds three variants side by side, one third of the width each.
        GUI.DrawTextureWithTexCoords(target, splatSheet, new Rect(splatVariant / 3f, 0f, 1f / 3f, 1f));
        GUI.color = old;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a rider who is not sliding needs both the curvature and
    /// the steering demand over their thresholds.
    /// </summary>
    public static bool RivalCornerSmokeNeeded(float speed, float curvature, float steeringDemand,
        bool sliding, bool grounded, bool riding) =>
        riding && grounded && speed > 18f &&
        (sliding || Mathf.Abs(curvature) > 0.002f && steeringDemand > 0.85f);

    private void StepRivalCornerSmoke(float dt) {
        bool racing = race != null;
        if (!rivalCornerSmoke && racing) {
            rivalCornerSmoke = gameObject.AddComponent<RashTireSmoke>();
            rivalCornerSmoke.Initialize(64);
        }
        if (!rivalCornerSmoke) return;
        // Stepping runs every frame, even outside a race, so existing puffs keep fading. Emission
        // happens only while Running.
        rivalCornerSmoke.Step(dt, false, null, 0f, 0f);
        if (!racing || race.State != RashRaceState.Phase.Running) return;

        // The loop is bounded by the shortest of the three collections.
        for (int index = 0; index < race.Rivals.Length && index < opponents.Count && index < rivalSmokeCooldown.Length; index++) {
            rivalSmokeCooldown[index] -= dt;
            var rival = race.Rivals[index];
            if (rival.Distance < travel - 65f || rival.Distance > travel + 240f || rival.Finished) continue;
            var bike = RashCurveLab.Active && race.CurveLabBike != null
                ? race.CurveLabBike : RashCornering.StatsForPerformance(rival.NativePerformanceClass);
            float curvature = Curvature(rival.Distance);
            float desired = Mathf.Abs(RashCornering.Drift(rival.Speed, curvature, bike));
            // The floor of 0.01 keeps desired / authority from dividing by zero.
            float authority = Mathf.Max(0.01f, RashCornering.Authority(rival.Speed, bike, rival.Hazards.Grip));
            bool sliding = rival.Hazards.Remaining > 0f || rival.KickSlideTime > 0f || Mathf.Abs(rival.Recoil) > 0.5f;
            if (rivalSmokeCooldown[index] > 0f) continue;
            if (!RivalCornerSmokeNeeded(rival.Speed, curvature, desired / authority, sliding,
                !RivalAirborne(index), rival.Down <= 0f && rival.Stun <= 0f)) continue;
            rivalCornerSmoke.EmitAt(opponents[index], rival.Speed, Mathf.Sign(curvature),
                TrackTireSmokeOrigin(opponents[index], rival.Distance, rival.Lane, RivalAirborne(index)));
            // The cooldown is staggered by index: 0.10, 0.115 or 0.13 s, so rivals don't puff in
            // lockstep.
            rivalSmokeCooldown[index] = 0.10f + (index % 3) * 0.015f;
        }
    }

    private void ResetRivalCornerSmoke() {
        if (rivalCornerSmoke) rivalCornerSmoke.ResetPuffs();
        Array.Clear(rivalSmokeCooldown, 0, rivalSmokeCooldown.Length);
    }

    public static bool InBrazilRiver(float distance, float lane) {
        if (!RashCourse.IsOriginalTest || Mathf.Abs(lane) < 9.634375f || Mathf.Abs(lane) > 640f) return false;
        foreach (var bridge in RashOriginalBrazilCourse.RiverBridges)
            if (!RashOriginalBrazilCourse.IsGrandBridge(bridge) && Mathf.Abs(distance - bridge.distance) < bridge.length * 0.5f - 1f) return true;
        return false;
    }

    private void WaterVisible(Transform root, bool hidden) {
        if (!root) return;
        // Renderers are cached only when a root is first hidden, and the cache is dropped on
        // unhide. Children added after the first hide are not covered.
        if (!waterImages.TryGetValue(root, out var images)) {
            if (!hidden) return;
            images = root.GetComponentsInChildren<Renderer>(true);
            waterImages.Add(root, images);
        }
        foreach (var image in images)
            if (image) image.forceRenderingOff = hidden;
        if (!hidden) waterImages.Remove(root);
    }

    private void StepRiverEncounters() {
        if (!RashCourse.IsOriginalTest) return;
        // A fallen rider is tested at the foot position, with x as lane and y as distance.
        var player = race.PlayerDown > 0f ? race.FootPosition : new Vector2(lateral, travel);
        if (race.WaterTime <= 0f && !PlayerAirborne && InBrazilRiver(player.y, player.x)) {
            race.EnterWater(); WaterSplash(player.y, player.x); speed = 0f; CancelWeaponReady();
            originalArt.StopBikeAnimation(rider);
        }
        WaterVisible(rider, race.WaterTime > 0f);
        for (int index = 0; index < race.Rivals.Length; index++) {
            var rival = race.Rivals[index];
            var point = rival.Down > 0f ? rival.FootPosition : new Vector2(rival.Lane, rival.Distance);
            if (rival.WaterTime <= 0f && !RivalAirborne(index) && InBrazilRiver(point.y, point.x)) {
                race.EnterWater(rival); WaterSplash(point.y, point.x);
            }
            WaterVisible(opponents[index], rival.WaterTime > 0f);
        }
        var copPoint = police.Rider;
        if (police.Active && copPoint.WaterTime <= 0f && !PoliceAirborne && InBrazilRiver(copPoint.Distance, copPoint.Lane)) {
            race.EnterWater(copPoint); WaterSplash(copPoint.Distance, copPoint.Lane);
        }
        WaterVisible(policeBike, copPoint.WaterTime > 0f);
    }
    private void WaterSplash(float z, float lane) {
        // Splashes further than 180 units from the player are not spawned.
        if (Mathf.Abs(z - travel) > 180f) return;
        var splash = new GameObject("Comical river splash");
        splash.transform.SetParent(courseWorld, false);
        splash.transform.position = RashCourse.Point(z, lane) + Vector3.down * 4.1f;
        splash.AddComponent<RashRiverSplash>();
    }

    private void ClearWaterPresentation() {
        foreach (var hidden in waterImages)
            foreach (var image in hidden.Value)
                if (image) image.forceRenderingOff = false;
        waterImages.Clear();
    }

    /// <summary>
    /// Exponentially distributed gap with a mean of 180 units between chips. 1 - NextDouble() lies
    /// in (0, 1], so the log never sees zero. For example, a draw of 0.5 gives 180 * ln 2 ≈ 125
    /// units.
    /// </summary>
    private float NextChipDistance() => (float)(-180.0 * Math.Log(1.0 - rockRandom.NextDouble()));

    private void ResetRockChips() {
        rockChips.Clear();
        distanceToRockChip = NextChipDistance();
    }

    private void StepRockChips(float distanceRidden) {
        // Chips only occur off the tarmac (beyond half-width + 0.1), off pavement, at least 18
        // units from an intersection, and with the player upright and grounded.
        if (distanceRidden <= 0f || !RashRemaster.Enabled || race.State != RashRaceState.Phase.Running ||
            race.PlayerDown > 0f || PlayerAirborne || Mathf.Abs(lateral) <= RashCourse.HalfWidth(travel) + 0.1f ||
            RashOffRoad.Pavement(travel, lateral) || RashCourse.NearIntersection(travel, 18f)) return;
        distanceToRockChip -= distanceRidden;
        if (distanceToRockChip > 0f) return;
        // A new gap is drawn before the sheet check, so a missing sheet costs one interval rather
        // than a retry every frame.
        distanceToRockChip = NextChipDistance();
        if (!rockChipSheet) rockChipSheet = Resources.Load<Texture2D>("Remaster/RockChips/Chips");
        if (!rockChipSheet) return;
        // Chips accumulate until ResetRockChips and are never removed in between.
        rockChips.Add(new RockChip {
            position = new Vector2(0.07f + 0.86f * (float)rockRandom.NextDouble(), 0.10f + 0.58f * (float)rockRandom.NextDouble()),
            size = 0.070f + 0.040f * (float)rockRandom.NextDouble(),
            variant = rockRandom.Next(2)
        });
        if (sound) sound.PlayRockChip();
    }

    private void DrawRockChips(float width, float height) {
        if (rockChips.Count == 0 || !RashRemaster.Enabled || devFreeCamera || controls.SetupActive ||
            ((screen != GameScreen.Racing && screen != GameScreen.FinishRollout) || Event.current.type != EventType.Repaint)) return;
        foreach (var chip in rockChips) {
            float side = height * chip.size;
            // The sheet holds two variants, each taking half the width.
            GUI.DrawTextureWithTexCoords(new Rect(chip.position.x * width - side / 2f, chip.position.y * height - side / 2f, side, side),
                rockChipSheet, new Rect(chip.variant * 0.5f, 0f, 0.5f, 1f));
        }
    }
    private void ApplySharedStagePopulation() {
        var policy = new RashSharedPopulationPolicy(obstacles);
        bool alpineVillage = trackIndex == 2 && KickstandGermany2Map.AlpineRequested;
        int herdingDog = 0;
        for (int i = 0; i < roadActors.Actors.Count; i++) {
            var actor = roadActors.Actors[i];
            // Actors that already have an animal are skipped, so earlier assignments are not
            // overwritten.
            if (actor.Animal != null) continue;
            string animal = null;
            if (trackIndex == 0) {
                switch (actor.NativeModel) {
                case 58: case 61: animal = "Cow"; break;
                case 59: case 62: animal = "Cow2"; break;
                case 72: animal = "Sheep"; break;
                case 73: animal = "Sheep2"; break;
                // Sheep more than 4 units beyond the road edge graze.
                case 74: animal = Mathf.Abs(actor.Lane) > RashCourse.HalfWidth(actor.Distance) + 4f ? "Sheep_Grazing" : "Sheep2"; break;
                }
            } else if (alpineVillage && (actor.NativeModel == 65 || actor.NativeModel == 66)) {
                animal = herdingDog++ % 2 == 0 ? "Dog" : "Dog2";
            }
            if (animal == null) continue;
            var style = RashIsleAnimals.Find(animal);
            actor.Animal = new RashIsleAnimals.State {
                Style = style, Ground = RashSharedPopulationPolicy.Ground, CanMove = policy.MoveAnimal
            };
            actor.NonCollidable = style.decorative;
            // Decorative animals are both non-collidable and silent.
            actor.NativeSounds = style.decorative ? Array.Empty<int>() : RashActorSounds.For(style.soundModel, false);
            actor.NativeSound = actor.NativeSounds.Length == 0 ? -1 : actor.NativeSounds[0];
            actor.Radius = animal.StartsWith("Cow") ? 0.85f : animal.StartsWith("Dog") ? 0.38f : 0.55f;
            if (actorModels[i]) actorModels[i].GetComponent<RashRoadActorVisual>()?.AcquireSharedClips();
        }

        var pedestrians = new[] { "FemaleMobilityScooterTourist", "MaleAmericanTourist" };
        // One walker slot per 6 miles (1609.344 units each) of course, with at least one. For
        // example, a finish of 20000 gives ceil(19982 / 9656.064) = 3 slots.
        int extraSlots = Mathf.Max(1, Mathf.CeilToInt((RashCourse.FinishDistance - RashRaceState.StartDistance) / (6 * RashRaceState.UnitsPerMile)));
        for (int slot = 0; slot < extraSlots; slot++)
            for (int walker = 0; walker < pedestrians.Length; walker++) {
                string walkerName = pedestrians[walker];
                // On the Isle of Man, a walker style that is already present is not added again.
                if (KickstandIsleOfMan.IsActive && roadActors.Actors.Exists(actor => actor.Pedestrian != null &&
                    actor.Pedestrian.Style.id == walkerName)) continue;
                // The target sits 0.45 mile into each 6-mile slot, plus 0.16 mile for the second
                // walker, and is kept 220 units short of the finish.
                float target = Mathf.Min(RashCourse.FinishDistance - 220f,
                    RashRaceState.StartDistance + (slot * 6 + 0.45f + walker * 0.16f) * RashRaceState.UnitsPerMile);
                int bestIndex = -1;
                float bestDistance = float.MaxValue;
                Vector2 bestOrigin = Vector2.zero;
                for (int candidate = 0; candidate < roadActors.Actors.Count; candidate++) {
                    var actor = roadActors.Actors[candidate];
                    if (actor.Type != RashRoadActors.Kind.Pedestrian || actor.NativeModel < 0 || actor.Pedestrian != null ||
                        !OrdinaryTouristSlot(actor.NativeModel)) continue;
                    float distance = Mathf.Abs(actor.Distance - target);
                    if (distance >= bestDistance || !policy.TryOrigin(actor.Distance, actor.Lane, out var origin)) continue;
                    bestIndex = candidate; bestDistance = distance; bestOrigin = origin;
                }
                if (bestIndex < 0) {
                    // Only the first slot may create a new actor. The search steps 12 units at a
                    // time, up to 1428 units past the target, two units outside the left edge for
                    // walker 0 and the right edge for walker 1.
                    if (slot > 0) continue;
                    bool placed = false;
                    for (int step = 0; step < 120; step++) {
                        float distance = target + step * 12f;
                        if (!policy.TryOrigin(distance, (walker == 0 ? -1 : 1) * (RashCourse.HalfWidth(distance) + 2f), out bestOrigin)) continue;
                        placed = true; break;
                    }
                    if (!placed) continue;
                    var actor = roadActors.Add(RashRoadActors.Kind.Pedestrian, bestOrigin.y, bestOrigin.x, false);
                    actor.NativeIdle = "Population/pedestrian_0_idle"; actor.NativeHit = "Population/pedestrian_0_hit";
                    bestIndex = roadActors.Actors.Count - 1;
                    // actorModels is appended in step with roadActors so the indices stay aligned.
                    actorModels.Add(originalArt.RegisterRoadActor(actor, RashSharedPopulationPolicy.Ground(bestOrigin)));
                }
                var existing = roadActors.Actors[bestIndex];
                var style = RashPedestrianClips.Find(walkerName);
                existing.Pedestrian = new RashPedestrianMotion(style, bestOrigin, Guid.NewGuid().GetHashCode()) {
                    QuietRoadside = trackIndex == 0, CanStand = policy.ClearPedestrian, CanMove = policy.MovePedestrian,
                    Ground = point => KickstandIsleOfMan.IsActive ? KickstandIsleSurface.Point(point.y, point.x) : RashSharedPopulationPolicy.Ground(point)
                };
                existing.NativeSounds = style.female ? new[] { 9, 10, 11, 12, 13, 14, 15, 16 } : new[] { 17, 18, 19, 20, 21, 22, 23, 24 };
                existing.NativeSound = existing.NativeSounds[0];
                existing.Radius = style.scooter ? 0.85f : 0.45f;
                existing.Pedestrian.Reset(existing);
                if (actorModels[bestIndex]) actorModels[bestIndex].GetComponent<RashRoadActorVisual>()?.AcquireSharedClips();
            }
        if (trackIndex == 0) ApplyBrazilSpritePopulation(policy);
        ApplyAlpineAndReusableSprites(policy);
        ApplyCampaignSpritePopulation(policy);
        // This runs after the sprite population passes so bulls they added also get configured.
        for (int i = 0; i < roadActors.Actors.Count; i++) {
            var actor = roadActors.Actors[i];
            if (!actor.OptionalBull) continue;
            var style = RashIsleAnimals.Find("SharedBull");
            actor.Animal = new RashIsleAnimals.State {
                Style = style, Ground = RashSharedPopulationPolicy.Ground, CanMove = policy.MoveAnimal
            };
            actor.NonCollidable = false;
            actor.Immovable = true;
            actor.WalkSpan = 0f;
            // ?? turns a null sound list into an empty one.
            actor.NativeSounds = RashActorSounds.For(style.soundModel, false) ?? Array.Empty<int>();
            actor.NativeSound = actor.NativeSounds.Length == 0 ? -1 : actor.NativeSounds[0];
            actor.Radius = 2.2f;
            if (actorModels[i]) actorModels[i].GetComponent<RashRoadActorVisual>()?.AcquireSharedClips();
        }
        AddContextFarmPeople(policy);
        UpdateActorVisuals();
    }
    // On the campaign countries past the Alps (track 3 on), roadside people still without motion
    // walk in the styles of the campaign library tagged with their country's region, in turn.
    // People away from the start and finish may move to a clear roadside spot.
    private void ApplyCampaignSpritePopulation(RashSharedPopulationPolicy policy) {
        if (trackIndex < 3) return;
        var styles = Array.FindAll(RashPedestrianClips.CampaignStyles, style => CampaignRegion(style));
        if (styles.Length == 0) return;
        int next = 0;
        for (int i = 0; i < roadActors.Actors.Count; i++) {
            var actor = roadActors.Actors[i];
            if (actor.Type != RashRoadActors.Kind.Pedestrian || actor.NativeModel < 0 || actor.Pedestrian != null) continue;
            Vector2 origin = new Vector2(actor.Lane, actor.Distance);
            bool keepSpot = actor.Distance < 220f || actor.Distance > RashCourse.FinishDistance - 220f;
            if (!keepSpot && policy.TryOrigin(actor.Distance, actor.Lane, out Vector2 roadside)) origin = roadside;
            AssignBrazilPerson(actor, styles[next++ % styles.Length].id, origin, policy, keepSpot);
            if (actorModels[i]) actorModels[i].GetComponent<RashRoadActorVisual>()?.AcquireSharedClips();
        }
    }

    private bool CampaignRegion(RashPedestrianClips.Style style) =>
        string.Equals(style.region, RashCountryCatalog.Get(trackIndex).key, StringComparison.OrdinalIgnoreCase);

    // Farm hands stand at the roadside by every fourth building of the course, on its side of the
    // road, in the farm styles of the country's own library. The Isle of Man places its own from
    // its farm list.
    private void AddContextFarmPeople(RashSharedPopulationPolicy policy) {
        if (KickstandIsleOfMan.IsActive) return;
        var styles = Array.FindAll(trackIndex == 0 ? RashPedestrianClips.BrazilStyles :
            trackIndex == 2 ? RashPedestrianClips.AlpineStyles : RashPedestrianClips.CampaignStyles,
            style => style.farm && (trackIndex == 0 || trackIndex == 2 || CampaignRegion(style)));
        if (styles.Length == 0) return;
        int building = 0, added = 0;
        foreach (var placement in RashCourse.Data.placements) {
            if (RashCourse.FindModel(placement.model)?.category != "building" || building++ % 4 != 0) continue;
            float distance = RashCourse.Distance(placement.nativeDistance);
            if (distance < 220f || distance > RashCourse.FinishDistance - 220f ||
                !policy.TryOrigin(distance, placement.side * (RashCourse.HalfWidth(distance) + 1.3f), out Vector2 origin)) continue;
            var actor = roadActors.Add(RashRoadActors.Kind.Pedestrian, origin.y, origin.x, false);
            actor.NativeModel = -3;
            actor.NativeIdle = "Population/pedestrian_0_idle"; actor.NativeHit = "Population/pedestrian_0_hit";
            AssignBrazilPerson(actor, styles[added++ % styles.Length].id, origin, policy, false);
            // actorModels is appended in step with roadActors so the indices stay aligned.
            actorModels.Add(originalArt.RegisterRoadActor(actor, actor.Pedestrian.Point(actor)));
        }
    }

    private static bool OrdinaryTouristSlot(int model) =>
        model == 48 || model == 49 || model == 50 || model == 51 || model == 52 ||
        model == 76 || model == 77 || model == 85 || model == 89 || model == 93 || model == 319;

    private bool StudioPaintPreview => screen == GameScreen.Options && optionsMenu.Page == RashOptions.View.BikeColor &&
        garage.OwnedBike >= 0 && garage.OwnedBike < 15;

    private void DrawColorPreview(Rect rect) {
        if (StudioPaintPreview) { DrawShopBike(rect, garage.OwnedBike); return; }
        if (colorPreviewImage) GUI.DrawTexture(rect, colorPreviewImage, ScaleMode.ScaleToFit);
    }

    private int ShopPreviewBike() {
        if (StudioPaintPreview) return garage.OwnedBike;
        if (screen != GameScreen.BikeShop) return -1;
        if (shopMenu.Page == RashShop.View.New) return shopMenu.SelectedBike;
        if (shopMenu.Page == RashShop.View.Used) return -1;
        return garage.OwnedBike;
    }

    private void OrbitShowroom(Vector2 motion) {
        // Manual orbiting stops the auto spin. A zero next-frame time forces an immediate
        // re-render.
        showroomYaw = Mathf.Repeat(showroomYaw + motion.x, 360f);
        showroomPitch = Mathf.Clamp(showroomPitch + motion.y, -8f, 66f);
        showroomManual = true;
        showroomNextFrame = 0f;
    }

    private void DrawShopBike(Rect rect, int index) {
        bool custom = index >= 0 && index < 15;
        if (custom && GUI.enabled) {
            var e = Event.current;
            // hotControl keeps the drag captured after the pointer leaves the rect.
            int orbit = GUIUtility.GetControlID("ShowroomOrbit".GetHashCode(), FocusType.Passive, rect);
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition)) {
                GUIUtility.hotControl = orbit; e.Use();
            } else if (GUIUtility.hotControl == orbit && e.type == EventType.MouseDrag) {
                // Dragging across the full rect width turns the bike 200 degrees.
                OrbitShowroom(new Vector2(-e.delta.x, e.delta.y) * (200f / Mathf.Max(1f, rect.width)));
                e.Use();
            } else if (GUIUtility.hotControl == orbit && e.rawType == EventType.MouseUp) {
                GUIUtility.hotControl = 0; e.Use();
            } else if (e.type == EventType.ScrollWheel && rect.Contains(e.mousePosition)) {
                showroomZoom = Mathf.Clamp(showroomZoom + e.delta.y * 0.035f, 0.72f, 1.50f);
                showroomNextFrame = 0f; e.Use();
            }
        }
        // The static card shows until a render for this bike exists.
        var image = showroomReady && index == showroomIndex && showroomImage && showroomImage.IsCreated()
            ? (Texture)showroomImage
            : ModernTexture(custom ? "PurchasedRider/" + RiderAssets.ModelResource(index) + "-card" : "Remaster/Modern/Shop/bike_" + index.ToString("00"));
        if (image) GUI.DrawTexture(rect, image, ScaleMode.ScaleToFit, true);
    }
    private void UpdateShopPreview() {
        bool master = screen == GameScreen.MainMenu;
        int index = RashRemaster.Enabled ? (master ? garage.OwnedBike : ShopPreviewBike()) : -1;
        // Only bikes 0 to 14 get the 3D preview.
        if (index < 0 || index >= 15) {
            if (showroomDraw != null || showroomFailed >= 0) DisposeShowroom();
            return;
        }
        // A bike that threw is not retried while showroomFailed holds its index.
        if (index == showroomFailed) return;
        try {
            if (showroomDraw == null) {
                showroomView = new MaterialPropertyBlock();
                showroomDraw = new CommandBuffer { name = "KICKSTAND selected shop bike" };
                showroomImage = new RenderTexture(960, 528, 24, RenderTextureFormat.ARGB32) {
                    name = "Bike shop preview", filterMode = FilterMode.Trilinear, useMipMap = true, autoGenerateMips = false
                };
            }
            // A render texture can lose its contents, so it is recreated and a redraw is forced.
            if (!showroomImage.IsCreated()) {
                if (!showroomImage.Create())
                    throw new InvalidOperationException("Could not create showroom render texture");
                showroomReady = false; showroomNextFrame = 0f;
            }
            if (index != showroomIndex || showroomMaster != master) SelectShowroomBike(index, master);
            // The main menu always snaps back to the default angle and zoom.
            if (master && (showroomManual || showroomZoom != 1f || showroomPitch != 13f)) {
                showroomPitch = 13f; showroomZoom = 1f; showroomManual = false; showroomNextFrame = 0f;
            }
            var pad = master ? null : controls.ActiveGamepad;
            Vector2 look = pad == null ? Vector2.zero : pad.rightStick.ReadValue();
            // The stick dead zone is a length of about 0.16, and the stick orbits at 135 degrees
            // per second.
            if (look.sqrMagnitude > 0.025f) OrbitShowroom(look * (135f * Time.unscaledDeltaTime));
            else if (!showroomManual) showroomYaw = Mathf.Repeat(showroomYaw + 14f * Time.unscaledDeltaTime, 360f);
            // Auto spin re-renders at 24 fps. After manual input nothing is rendered again until
            // more input arrives or the bike colour changes.
            if (Time.unscaledTime < showroomNextFrame && showroomCoat == playerProfile.bikeColor) return;
            showroomCoat = playerProfile.bikeColor;
            RenderShopBike(); showroomReady = true;
            showroomNextFrame = showroomManual ? float.PositiveInfinity : Time.unscaledTime + 1f / 24f;
        } catch (Exception exception) {
            DisposeShowroom(); showroomFailed = index;
            Debug.LogError("Shop preview for bike " + index + " failed. " + exception);
        }
    }
}
