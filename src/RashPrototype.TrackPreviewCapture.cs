using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Kickstand.Menus;

public partial class RashPrototype : ITourMenuState
{
	void PresentTrackFoot(RiderRecovery animation, RashRaceState.Recovery phase, float time, Vector2 foot, Vector2 bike, float throwHeight, Color light, TrackCrashMotion motion, Vector2 walkInput = default)
	{
		var pelvis = RoadPoint(foot.y, foot.x);
		// Walking needs the Running phase and an input longer than 0.01. Otherwise the rider faces
		// the bike.
		var moving = phase == RashRaceState.Recovery.Running && walkInput.sqrMagnitude > 1e-4f;
		var heading = Quaternion.Euler(0, RashCourse.Heading(foot.y), 0);
		var direction = moving ? heading * new Vector3(walkInput.x, 0, walkInput.y) : RoadPoint(bike.y, bike.x) - pelvis;
		direction.y = 0;
		// A near-zero direction, such as standing on the bike point, falls back to the course
		// heading because LookRotation needs a non-zero vector.
		var facing = direction.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(direction) : heading;
		// A player caught by the police on land surrenders instead of recovering.
		if (ReferenceEquals(motion, trackPlayerFall) && race.State == RashRaceState.Phase.GameOver && race.GameOverReason == "BUSTED" && race.WaterTime <= 0
			&& phase is RashRaceState.Recovery.Running or RashRaceState.Recovery.Dazed or RashRaceState.Recovery.GettingUp)
		{ animation.SampleSurrender(pelvis, facing, TrackPreviewScale, light, finishDelay); PlaceTrackRiderShadow(motion, pelvis + Vector3.up, foot, false); return; }
		if (phase == RashRaceState.Recovery.Thrown)
		{
			// The arc is sin(π·t), so the rider is on the ground at t = 0 and t = 1 and at full
			// throwHeight at t = 0.5. Clamping keeps time past 1 on the ground.
			pelvis.y += Mathf.Sin(Mathf.PI * Mathf.Clamp01(time)) * throwHeight;
		}
		// Other riders getting up away from the scenery focus wobble; the farther, the faster.
		var wobbleRate = 0f;
		if (phase == RashRaceState.Recovery.GettingUp && !ReferenceEquals(motion, trackPlayerFall))
		{
			var sceneryD = (pelvis - SceneryWindowFocus).sqrMagnitude;
			// Distances are compared squared. Beyond 85 m the rate is 1/18, beyond 18 m it is
			// 1/30, and closer riders do not wobble.
			wobbleRate = sceneryD > 85 * 85 ? 1f / 18 : sceneryD > 18 * 18 ? 1f / 30 : 0;
		}
		animation.SampleTrackFoot(phase, time, motion.FootDistance(phase, foot) / TrackPreviewScale, pelvis, facing, TrackPreviewScale, light, moving, wobbleRate);
		var recovering = phase is RashRaceState.Recovery.Dazed or RashRaceState.Recovery.GettingUp;
		// Keep the shadow on the rider's actual vertical support instead of
		// moving it to a far-off hand.
		var focusValid = animation.TryGetUpFocus(out var focus) && recovering;
		var shadowFocus = focusValid ? focus : pelvis + Vector3.up;
		PlaceTrackRiderShadow(motion, shadowFocus, foot, recovering);
	}
	void TrackPreviewInput(ref float gas, ref float brake, ref float turn)
	{
		// Capture the player-side attack chain: direct Pipe key path, a 20 m
		// approach, a 45 m lateral weapon choreography, then a 30 m next attack.
		if (trackPilotAttack == 0 && travel > 70 && attackTime <= 0)
		{
			EquipTrackPreviewPipe(); BeginAttack(false, false, 0f);
			// Each stage advances the counter, so each block fires once, in travel order.
			trackPilotAttack++;
		}
		if (trackPilotAttack == 1 && travel > 120 && attackTime <= 0)
		{
			weaponPreparing = true; preparingItem = race.PlayerWeapon;
			originalArt.PlayWeaponReady(rider, race.PlayerWeapon, ChooseAttackLeft(0));
			trackPilotAttack++;
		}
		if (trackPilotAttack == 2 && travel > 145)
		{
			trackPilotAttack++;
		}
		if (trackPilotAttack == 3 && travel > 215 && attackTime <= 0)
		{
			inventory.HeldWeapon = RashWeapon.None;
			trackPilotAttack++;
		}

		// Two deliberate crashes: a bystander car is placed just ahead in the
		// rider's lane, first at high speed, then later at low speed.
		if (race.PlayerDown == 0f && trackPilotCrashes < 2)
		{
			var firstCrash = trackPilotCrashes == 0;
			if (travel > (firstCrash ? 330 : 650))
			{
				// A crash waits for a qualifying frame: above 24 for the first, and strictly
				// between 5 and 13 for the second.
				if (firstCrash ? speed > 24f : speed > 5f && speed < 13f)
				{
					var bystander = traffic.Cars[firstCrash ? 1 : 3];
					// Previous and current distance get the same value, 4.18 + .45 + .15 = 4.78 m
					// past the bike.
					bystander.PreviousDistance = bystander.Distance = travel + 4.18f + .45f + .15f;
					bystander.Speed = firstCrash ? -19 : -10;
					bystander.Lane = lateral;
					bystander.Wrecked = bystander.EngineDamaged = false;
					trackPilotCrashes++;
				}
			}
		}

		// A deterministic probe over the same legal lanes chosen by recovery.
		// Each route gets a point cost for distance from its input lane, plus a
		// stronger one for already being in a predicted hazard corridor. Panic is
		// a fallback only while survival strictly needs it.
		var latitude = Mathf.Min(5.9f, RashCourse.HalfWidth(travel) - 1.1f);
		// Starting at negative infinity means the first lane always wins until a better one
		// appears. Ties keep the earlier lane because the comparison is strict.
		var bestLane = 0f; var bestScore = float.NegativeInfinity;
		var requiredSpeed = 49f;
		// Give the backed-up chase pack time to catch up after the first crash.
		if (trackPilotCrashes == 1 && travel > 575) requiredSpeed = 10f;
		var roadCollisionWindow = CollisionWindow(travel);
		foreach (var lane in TrackPreviewLanes)
		{
			var requested = Mathf.Clamp(lane, -latitude, latitude);
			// With lane 3 requested and lateral 1, the score is -0.9 - 0.98 = -1.88 before any
			// hazards.
			var score = -Mathf.Abs(requested) * .3f - Mathf.Abs(requested - lateral) * .49f;
			foreach (var car in HighwayCars)
			{
				var gap = car.Distance - travel;
				// Closing speed is at least 8, so the look-ahead window is at least 50 m. The
				// penalty falls from 38 at gap 0 to 8 at the window's end.
				var closing = Mathf.Max(8, speed - car.Speed);
				if (gap > -8 && gap < Mathf.Max(50, closing * 3) && Mathf.Abs(requested - car.Lane) < 2.9f)
					score -= Mathf.Lerp(38f, 8f, Mathf.Clamp01(gap / (closing * 3)));
			}
			foreach (var obstacle in roadCollisionWindow)
			{
				var gap = obstacle.Distance - travel;
				if (obstacle.Active && !obstacle.Broken && obstacle.Effect == RashRoadObstacle.EffectKind.Solid && gap > -2 && gap < Mathf.Max(40, speed * 2.1f) && Mathf.Abs(requested - obstacle.Lane) < obstacle.CollisionRadius + 1.35f)
					score -= 25;
			}
			if (score > bestScore) { bestScore = score; bestLane = requested; }
		}
		// Crossing traffic is the remaining hazard not covered above: slow down
		// for a car that will be in the chosen lane when the bike gets there.
		foreach (var cross in crossTraffic.Cars)
		{
			var gap = cross.Distance - travel;
			// This predicts the cross car's lane when the bike arrives, using time = gap /
			// max(speed, 10). The speed cap is sqrt(max(2, gap - 8) · 15), so a 68 m gap allows
			// 30.
			if (cross.Active && gap >= 3 && gap <= 150 && Mathf.Abs(cross.Lane + cross.Direction * 12f * gap / Mathf.Max(speed, 10) - bestLane) < 7f)
				requiredSpeed = Mathf.Min(requiredSpeed, Mathf.Sqrt(Mathf.Max(2, gap - 8f) * 15f));
		}
		// Any route scoring below -10 cannot beat this 24 cap.
		if (bestScore < -10) requiredSpeed = Mathf.Min(requiredSpeed, 24);

		var bend = Curvature(travel);
		var lookahead = Mathf.Abs(Curvature(travel + speed * 1.1f));
		// At curvature .01, sqrt(95)·2 ≈ 19.5 is raised to the floor of 20. At .001 the result is
		// ≈ 61.6, which is above 49 and has no effect.
		if (lookahead > .0001f) requiredSpeed = Mathf.Min(requiredSpeed, Mathf.Max(20f, Mathf.Sqrt(.95f / lookahead) * 2f));
		var want = (bestLane - lateral) * 1.9f + bend * speed * speed * .45f * garage.Stats.Slip;
		var authority = (3.4f + speed * .09f) * garage.Stats.Steering * SteeringRoll(speed);
		// The floor of 2 keeps low-speed steering from dividing by a tiny authority.
		turn = Mathf.Clamp(want / Mathf.Max(2, authority), -1, 1);
		gas = Mathf.Clamp01((requiredSpeed - speed) * .26f);
		// Braking starts only 1 above the target, leaving a dead band with neither input. At
		// target 24 and speed 30, brake is 1.
		brake = Mathf.Clamp01((speed - requiredSpeed - 1) * .3f);
	}
	IEnumerator CaptureTrackRace(string folder)
	{
		Directory.CreateDirectory(folder); Application.runInBackground = true;
		var automaticPolice = RashDevTools.AutoPolice;
		// The flag is restored in the finally block, even if the capture stops early.
		RashDevTools.AutoPolice = false;
		RenderTexture screenFrame = null; var target = new RenderTexture(960, 540, 0, RenderTextureFormat.ARGB32); var image = new Texture2D(960, 540, TextureFormat.RGB24, false); var endOfFrame = new WaitForEndOfFrame(); int frame = 0, finishFrames = 0;
		// Game time then advances exactly 1/24 s per captured frame, however slow the encoding is.
		// The 8400-frame cap is 350 s of race.
		Time.captureFramerate = 24;
		try
		{
			// Finite frame cap is only a liveness guard.
			while (frame < 8400)
			{
				// Capture must follow rendering of the frame.
				yield return endOfFrame;
				// Recreate the capture texture after a resolution change.
				if (!screenFrame || screenFrame.width != Screen.width || screenFrame.height != Screen.height)
				{
					if (screenFrame) { screenFrame.Release(); Destroy(screenFrame); }
					screenFrame = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
				}
				ScreenCapture.CaptureScreenshotIntoRenderTexture(screenFrame);
				var previous = RenderTexture.active; var viewport = RashDisplay.Viewport(screenFrame.width, screenFrame.height);
				// Match the player's fixed-width viewport, but at the target's
				// higher pixel density. Only its output pixels are upscaled.
				Vector2 scale = new Vector2(viewport.width / screenFrame.width, -viewport.height / screenFrame.height), offset = new Vector2(viewport.x / screenFrame.width, 1 - viewport.y / screenFrame.height);
				// The negative y scale with an offset of 1 - y reverses the row order, and only
				// the viewport rectangle is sampled.
				Graphics.Blit(screenFrame, target, scale, offset);
				// The previously active target is restored before anything else renders.
				RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, 960, 540), 0, 0, false); RenderTexture.active = previous;
				// Five-digit numbering keeps the files in sorted order.
				File.WriteAllBytes(Path.Combine(folder, $"frame-{frame:00000}.jpg"), image.EncodeToJPG(82));
				// The status is rewritten every 120 frames, which is 5 s at 24 fps. The loop stops
				// 30 frames, or 1.25 s, after Results appears.
				if (++frame % 120 == 0) WriteTrackPreviewStatus(folder, frame);
				if (screen == GameScreen.Results && ++finishFrames >= 30) break;
				yield return null;
			}
			WriteTrackPreviewStatus(folder, frame);
			File.WriteAllText(Path.Combine(folder, "complete.txt"), race.State.ToString());
		}
		finally { Time.captureFramerate = 0; trackPreviewPilot = false; RashDevTools.AutoPolice = automaticPolice; if (screenFrame) { screenFrame.Release(); Destroy(screenFrame); } target.Release(); Destroy(target); Destroy(image); }
	}
	void WriteTrackPreviewStatus(string folder, int frame) => File.WriteAllText(Path.Combine(folder, "race.txt"), FormattableString.Invariant($"Brazil Level 1\n{race.State} / {screen}\n{race.PlayerDistance:F1}/{race.FinishDistance:F1} m\n{race.Elapsed:F2} s\nPlace {race.Place}/{race.Rivals.Length + 1}\n{race.PlayerFalls} falls\n{frame} frames\n{race.GameOverReason}\n"));
	bool TrackCrashPhysics => trackView != null && trackPreviewModel && RashRemaster.Enabled;
	void PlaceFallenBike(TrackCrashMotion motion, RiderView view, Pose pose)
	{
		// Colliders are built once. Later calls only move the kinematic body.
		if (!motion.FallenBike)
		{
			var contact = new GameObject("Fallen motorcycle contact");
			BoxCollider Box(Vector3 center, Vector3 size) { var box = contact.AddComponent<BoxCollider>(); box.center = center; box.size = size; box.sharedMaterial = motion.ContactMaterial; return box; }
			contact.transform.SetParent(transform, false); contact.transform.localScale = Vector3.one * TrackPreviewScale; contact.transform.SetPositionAndRotation(pose.position, pose.rotation);
			motion.FallenBike = contact.AddComponent<Rigidbody>(); motion.FallenBike.isKinematic = true; motion.FallenBike.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
			// Two body boxes between the axles, then two crossed boxes per wheel.
			motion.BikeShapes = new BoxCollider[6];
			var rear = view.AxleLocal(0); var front = view.AxleLocal(1);
			var middle = (rear + front) * .5f; var axleGap = Mathf.Abs(rear.z - front.z);
			motion.BikeShapes[0] = Box(middle + Vector3.up * .15f, new Vector3(.43f, .4f, axleGap * .88f));
			motion.BikeShapes[1] = Box(middle + Vector3.up * .43f, new Vector3(.36f, .24f, axleGap * .7f));
			for (int index = 0; index < 2; index++)
			{
				var wheel = index == 0 ? rear : front;
				// The diameter is twice the axle height, clamped to .48–.76.
				var diameter = Mathf.Clamp(2 * wheel.y, .48f, .76f);
				var thickness = index == 0 ? .115f : .17f;
				// Two boxes crossed at a .62 ratio approximate the round wheel profile.
				motion.BikeShapes[2 + index * 2] = Box(wheel, new Vector3(thickness, diameter, diameter * .62f));
				motion.BikeShapes[3 + index * 2] = Box(wheel, new Vector3(thickness, diameter * .62f, diameter));
			}
		}
		else
		{
			motion.FallenBike.MovePosition(pose.position); motion.FallenBike.MoveRotation(pose.rotation);
		}
		// The footprint frame uses the bike heading projected onto the ground.
		var forward = Vector3.ProjectOnPlane(pose.rotation * Vector3.forward, Vector3.up).normalized; var right = Vector3.Cross(Vector3.up, forward);
		var low = Vector2.positiveInfinity; var high = Vector2.negativeInfinity;
		var inverse = Quaternion.Inverse(pose.rotation);
		// The ground axes are expressed in the body's local frame, so a dot product with a local
		// box center gives heading-frame coordinates.
		var local = inverse * right; var depth = inverse * forward;
		// Each fixed box maps to an oriented rectangle in the ground plane. Its
		// projected extent is exact, so the footprint is the bounding rectangle
		// of those projections in the bike's heading frame.
		foreach (var shape in motion.BikeShapes)
		{
			var half = shape.size * .5f;
			// This is the half-extent of a box projected onto an axis: the sum of |axisᵢ|·halfᵢ.
			float Radius(Vector3 axis) => Mathf.Abs(axis.x) * half.x + Mathf.Abs(axis.y) * half.y + Mathf.Abs(axis.z) * half.z;
			var center = new Vector2(Vector3.Dot(local, shape.center), Vector3.Dot(depth, shape.center));
			var extent = new Vector2(Radius(local), Radius(depth));
			low = Vector2.Min(low, center - extent); high = Vector2.Max(high, center + extent);
		}
		// The bounds are in unscaled local units because the contact object carries a localScale
		// of TrackPreviewScale.
		var target = (low + high) * (.5f * TrackPreviewScale);
		var worldCenter = pose.position + right * target.x + forward * target.y;
		// Each half-size gets .32 of padding. Atan2(x, z) gives a yaw of 0 along +z.
		motion.BikeFootprint = new RashRecoveryNavigation.Box(new Vector2(worldCenter.x, worldCenter.z), (high - low) * (.5f * TrackPreviewScale) + Vector2.one * .32f, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);
	}
	/// <summary>
	/// Opacity is 1 up to progress .72 and reaches 0 at 1. At progress .86 it is .5.
	/// </summary>
	static float RemountShadowOpacity(float progress) => 1 - Mathf.SmoothStep(0f, 1, Mathf.InverseLerp(.72f, 1, progress));
	void EmitSlideSparks(TrackCrashMotion motion, RashCoastingBike coast, Vector2 at, Pose bike, RiderView view, bool airborne)
	{
		if ((paused || pauseControls) || airborne || coast.Speed < 1f || Mathf.Abs(at.x) > RashCourse.HalfWidth(at.y)) return;
		// A spark belongs at a sideways-facing contact patch. An end-on bike
		// has no sliding edge, so it emits nothing.
		var side = bike.rotation * Vector3.right;
		// The right axis must tilt at least about 25° (|y| ≥ .43) before the bike counts as lying
		// on a side.
		if (Mathf.Abs(side.y) < .43f) return;
		// Emit from the low side of the bike, between the axles.
		var rear = view.AxleLocal(0); var front = view.AxleLocal(1); var middle = (rear + front) * .5f;
		var local = middle * TrackPreviewScale;
		// The offset moves down along the side axis toward the side touching the road.
		var contact = bike.position + bike.rotation * local - .22f * TrackPreviewScale * Mathf.Sign(side.y) * side;
		var contactAt = TrackCourseCoordinates(contact, at);
		var road = RoadPoint(contactAt.y, contactAt.x) + Vector3.up * .06f;
		if ((road - roadCamera.transform.position).sqrMagnitude > 65f * 65f) return;
		// This is an accumulator. At speed 10 and 1/24 s it adds 40/24 ≈ 1.67 sparks, and the
		// fraction carries over. The time step is capped at .08 so a hitch cannot burst.
		motion.SparkRemainder += Mathf.Min(.08f, Time.deltaTime) * Mathf.Min(coast.Speed * 4, 78);
		var count = Mathf.FloorToInt(motion.SparkRemainder); motion.SparkRemainder -= count;
		if (count == 0) return;
		if (!slideSparks)
		{
			var instance = new GameObject("Sliding motorcycle sparks"); instance.transform.SetParent(transform, false);
			// Emission and shape are off, so particles come only from Emit calls below.
			slideSparks = instance.AddComponent<ParticleSystem>(); slideSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var start = slideSparks.main; start.playOnAwake = false; start.simulationSpace = ParticleSystemSimulationSpace.World; start.maxParticles = 128; start.gravityModifier = 1.2f; start.startSpeed = 0; var emitter = slideSparks.emission; emitter.enabled = false; var shape = slideSparks.shape; shape.enabled = false;
			var renderer = instance.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.velocityScale = .035f; renderer.lengthScale = 1.4f; sparkMaterial = new Material(Shader.Find("Sprites/Default")); renderer.sharedMaterial = sparkMaterial;
			var color = slideSparks.colorOverLifetime; color.enabled = true; var gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(new Color(1, .91f, .56f), 0), new GradientColorKey(new Color(1, .31f, .04f), 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) }); color.color = gradient; slideSparks.Play();
		}
		var tangent = (RoadPoint(contactAt.y + 1, contactAt.x) - road).normalized; var across = Vector3.Cross(Vector3.up, tangent);
		for (int index = 0; index < count; index++)
		{
			// The offset of 2.4 per index spreads sparks emitted in the same frame.
			var phase = index * 2.4f + Time.time * 83 + contactAt.x;
			var emit = new ParticleSystem.EmitParams
			{
				position = road,
				velocity = -tangent * (1.4f + Mathf.Abs(Mathf.Sin(phase)) * 2.7f) + across * (1.6f * Mathf.Sin(phase)) + Vector3.up * (.5f + Mathf.Abs(Mathf.Cos(phase)) * 1.5f),
				startLifetime = .12f + .09f * Mathf.Abs(Mathf.Sin(phase)),
				startSize = .034f,
				startColor = Color.white
			};
			slideSparks.Emit(emit, 1);
		}
	}
	static Pose FinishBikePose(TrackCrashMotion motion, Pose parked, Vector2 at, RashCrashFlight flight, out bool airborne)
	{
		airborne = false;
		// A bike that is not dynamic, or not in a finish pileup, stays parked and not airborne.
		if (!motion.Dynamic || flight is not { FinishPileup: true }) return parked;
		var speedFactor = Mathf.InverseLerp(5, 50, flight.ClosingSpeed);
		// Closing speeds from 5 to 50 map to 0–1, giving a flight from .18 s to .66 s.
		var duration = Mathf.Lerp(.18f, .66f, speedFactor);
		var progress = Mathf.Clamp01((Time.time - motion.FlightStarted) / duration);
		if (progress >= 1) return parked;
		airborne = true;
		var drift = RoadPoint(at.y, at.x) - motion.BikeRoadAtRelease;
		// The pitch flip scales with speed and dies out by landing. The roll follows a sine arc
		// whose side comes from the offset sign.
		var pose = new Pose(Vector3.Lerp(motion.BikeAtRelease.position + drift, parked.position, progress),
			Quaternion.Slerp(motion.BikeAtRelease.rotation, parked.rotation, progress) * Quaternion.Euler(-Mathf.SmoothStep(0, 360, progress) * speedFactor * (1 - progress), 0, Mathf.Sign(flight.Offset.x) * 34 * speedFactor * Mathf.Sin(Mathf.PI * progress)));
		// 4p(1 - p) peaks at 1 when p = .5, so the peak height is 1.35 m at full speed.
		pose.position += Vector3.up * (4 * progress * (1 - progress) * speedFactor * 1.35f);
		return pose;
	}
	void PlaceTrackRiderShadow(TrackCrashMotion motion, Vector3 pelvis, Vector2 estimate, bool low, bool projected = false, float opacity = 1)
	{
		// A projected estimate is already in course coordinates.
		var independent = projected ? estimate : TrackCourseCoordinates(pelvis, estimate);
		var ground = RoadPoint(independent.y, independent.x);
		if (!motion.Shadow)
		{
			if (!trackRiderShadowMesh)
			{
				trackRiderShadowMesh = new Mesh { name = "Soft rider contact" };
				trackRiderShadowMesh.vertices = new[]
				{
					new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f),
					new Vector3(.5f, 0, -.5f), new Vector3(.5f, 0, .5f)
				};
				trackRiderShadowMesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.right, Vector2.one };
				trackRiderShadowMesh.triangles = new[] { 0, 1, 2, 2, 1, 3 };
				trackRiderShadowMaterial = new Material(Shader.Find("Rash/Bike Blob Shadow"));
				trackRiderShadowProperties = new MaterialPropertyBlock();
			}
			var shadow = new GameObject("Rider ground contact", typeof(MeshFilter), typeof(MeshRenderer));
			shadow.transform.SetParent(transform, false);
			shadow.GetComponent<MeshFilter>().sharedMesh = trackRiderShadowMesh;
			motion.Shadow = shadow.GetComponent<MeshRenderer>();
			motion.Shadow.sharedMaterial = trackRiderShadowMaterial;
			motion.Shadow.shadowCastingMode = ShadowCastingMode.Off;
		}

		// Higher riders cast a longer, fainter shadow.
		var heightAboveGround = Mathf.Max(0, pelvis.y - ground.y);
		// Points 1 m on either side along the course set the shadow's heading.
		var forward = RoadPoint(independent.y + 1f, independent.x) - RoadPoint(independent.y - 1f, independent.x);
		var visual = motion.Shadow.transform;
		visual.SetPositionAndRotation(ground + Vector3.up * .07f, Quaternion.LookRotation(forward, Vector3.up));
		var lengthening = Mathf.Min(1.1f, heightAboveGround * .18f);
		// Recovering riders get the wider 2.05 × 2.65 blob. Lengthening reaches its 1.1 cap at
		// about 6.1 m.
		visual.localScale = new Vector3((low ? 2.05f : 1.25f) + lengthening, 1f, (low ? 2.65f : 1.65f) + lengthening);
		// At height 0 the alpha is .58·opacity. At 2 m it is .58/2.5 ≈ .23.
		trackRiderShadowProperties.SetColor("_Color", new Color(.015f, .018f, .022f, opacity * .58f / (1f + heightAboveGround * .75f)));
		motion.Shadow.SetPropertyBlock(trackRiderShadowProperties);
		motion.Shadow.enabled = true;
	}
	void DisposeTrackRacePreview()
	{
		// The shared shadow mesh and material are created lazily on first placement and destroyed
		// only here.
		DisposeShowroom(); trackShare?.Dispose(); crashPool?.Dispose(); if (trackShade) trackShade.PublishTrackLight(false, Vector3.zero); if (trackRiderShadowMesh) Destroy(trackRiderShadowMesh); if (trackRiderShadowMaterial) Destroy(trackRiderShadowMaterial); trackPlayerFall.Reset(); trackPickupRig?.Destroy(); trackView?.Destroy();
		foreach (var rider in trackPack.Values) rider.Dispose();
	}
}
