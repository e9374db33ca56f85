using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Kickstand.Menus;
public partial class RashPrototype : MonoBehaviour, ITourMenuState {
	public void ToggleTrackPreviewClub() {
		// No toggling while down, preparing a weapon or mid-attack.
		if (trackView == null || race.PlayerDown > 0 || weaponPreparing || attackTime > 0) {
			return;
		}
		inventory.HeldWeapon = race.PlayerWeapon == RashWeapon.Club ? RashWeapon.None : RashWeapon.Club;
	}
	public void EquipTrackPreviewPipe() {
		if (trackView != null) {
			inventory.HeldWeapon = RashWeapon.Crowbar;
		}
	}
	private bool UsesTrackAlternate(RashWeapon weapon) {
		return trackView != null && trackPreviewModel && RashRemaster.Enabled && weapon is RashWeapon.Club or RashWeapon.Crowbar;
	}
	private System.Collections.IEnumerator PrepareTrackRacePreview(bool autoDrive, string captureFolder,
		int bike, bool legacyBike, bool openShop, bool alpine) {
		while (!worldReady || race == null)
			yield return null;
		RashRemaster.Enabled = true;
		trackIndex = 0;
		trackLegacyBike = legacyBike;
		level = 1; garage = new(false, new() { bike = bike });
		garage.UnlimitedMoney = true;
		cash = garage.Cash;
		ApplyPlayerAppearance();
		ApplyTrackTheme();
		trackPreviewPilot = autoDrive; trackPilotAttack = 0; trackPilotCrashes = 0;
		EnsureRaceModels();
		if (alpine) { optionsMenu.GermanyDevMap = 3; optionsMenu.GermanyTestTier = 1; StartGermanyTest(); }
		else StartRace();
		if (alpine) ConfigureMountedRace();
		if (openShop) { shopMenu.Open(); shopMenu.Page = 1; screen = GameScreen.BikeShop; }
		if (autoDrive && captureFolder != null) StartCoroutine(CaptureTrackRace(captureFolder));
	}
	private void EnsureRaceModels() {
		if (trackView != null) {
			int equipped = TrackShopVisual(garage.OwnedBike);
			if (trackView.BikeModel != equipped) CreateTrackPlayerView(equipped);
			return;
		}
		trackSprite = rider.GetComponentInChildren<RashRiderAnimation>(true).GetComponent<SpriteRenderer>();
		trackRiderAssets ??= new();
		trackRiderAssets.BeltClip(false); trackRiderAssets.BeltClip(true);
		trackShade = GetComponent<RashSceneShade>();
		if (trackShade) trackShade.SetSunDirection(new Vector2(0.73f, 0.42f));
		RenderSettings.sun = courseSun;
		courseSun.intensity = 0.88f; courseSun.shadowBias = 0.045f; courseSun.shadowNormalBias = 0.2f;
		courseSun.color = new Color(1, 0.94f, 0.84f);
		courseSun.transform.rotation = Quaternion.LookRotation(new Vector3(0.73f, -0.68f, 0.42f));
		RenderSettings.ambientMode = AmbientMode.Trilight;
		RenderSettings.ambientSkyColor = new Color(.55f, .57f, .6f);
		RenderSettings.ambientEquatorColor = new Color(.43f, .45f, .47f);
		RenderSettings.ambientGroundColor = new Color(.2f, .2f, .16f);
		RenderSettings.reflectionIntensity = .38f;
		trackShare ??= new();
		CreateTrackPlayerView(TrackShopVisual(garage.OwnedBike));
	}
	private void ConfigureMountedRace() {
		race.PlayerPickupSeconds = TrackPreviewPickupSeconds;
		race.PlayerGetUpSeconds = 1.15f;
		race.PlayerDazeSeconds = 0.16f;
		race.TrackWeightedHits = true;
		race.PreviewReadyToStand = TrackReadyToStand;
		race.PreviewRivalReadyToStand = TrackRivalReadyToStand;
		race.PlayerRecoverySpeed = TrackPreviewJogSpeed;
		race.RivalRecoverySpeed = TrackPreviewJogSpeed;
		race.RivalPickupSeconds = TrackPreviewPickupSeconds;
		// Requires trackView; the approach offset is measured from axle 1 and scaled to the
		// preview size.
		race.RecoveryApproach = new Vector2(1.1f, 0.31f - trackView.AxleLocal(1).z) * TrackPreviewScale;
	}
	private void CreateTrackPlayerView(int bikeModel) {
		// Fall state and pickup rig belong to the old view and are dropped with it.
		trackPlayerFall.Reset(); trackPickupRig?.Destroy(); trackPickupRig = null; trackPickup = null;
		trackView?.Destroy();
		trackView = new(trackRiderAssets, "3D race rider and bike", mounted: true, preview: true, bikeModel, true, true);
		trackView.Fleet?.SetView(roadCamera);
		// Loads the group of five holding the model plus model 15; model 7 loads 5 to 9.
		if (bikeModel is >= 0 and < 15) {
			int first = bikeModel / 5 * 5;
			for (int model = first; model < first + 5; model++) trackRiderAssets.LoadFleet(model);
			trackRiderAssets.LoadFleet(15);
		}
		DressPlayerModel();
		trackView.Root.localScale = Vector3.one * TrackPreviewScale;
		trackCameraReady = false;
	}
	void LateUpdate() {
		if (swarmRoot && swarmRoot.activeSelf && (screen != GameScreen.Racing || courseLoading || !RashRemaster.Enabled)) swarmRoot.SetActive(false);
		if (skyBird && (screen != GameScreen.Racing || courseLoading || !RashRemaster.Enabled)) skyBird.enabled = false;
		UpdateShopPreview();
		UpdateColorPreview();
		if (trackView == null) return;
		int equipped = TrackShopVisual(garage.OwnedBike);
		// Rebuilt only while the rider is up, so a changed bike never replaces the view mid-crash.
		if (race.PlayerDown <= 0 && trackView.BikeModel != equipped) CreateTrackPlayerView(equipped);
		bool racing = screen == GameScreen.Racing || screen == GameScreen.FinishRollout;
		bool shareRequested = trackTestSession && trackShare.Pressed();
		Gamepad gamepad = controls.ActiveGamepad;
		if (racing && trackTestSession && (shareRequested || controls.Down(KeyCode.F3) ||
			Keyboard.current?.f3Key.wasPressedThisFrame == true || gamepad?.selectButton.wasPressedThisFrame == true))
			ToggleTrackPreviewModel();
		if (racing && trackTestSession && Keyboard.current?.f4Key.wasPressedThisFrame == true) CycleTrackPreviewOutfit();
		if (racing && !paused && !pauseControls && !devFreeCamera && !controls.SetupActive && Keyboard.current is { cKey: { wasPressedThisFrame: true } } keyboard && keyboard.shiftKey.isPressed)
			ToggleTrackPreviewClub();
		bool model = racing && RashRemaster.Enabled && trackPreviewModel;
		if (trackShade) trackShade.PublishTrackLight(racing && trackIndex == 0 && RashRemaster.Enabled, rider.position);
		UpdateTrackPack(model);
		if (racing && !paused && !devFreeCamera) {
			Vector2 look = gamepad?.rightStick.ReadValue() ?? Vector2.zero;
			// A squared magnitude of 0.035 is about 0.19 of stick travel; if the active pad is
			// inside it, the first other pad past it drives the orbit.
			if (look.sqrMagnitude <= .035f) {
				foreach (Gamepad candidate in Gamepad.all) {
					Vector2 value = candidate.rightStick.ReadValue();
					if (value.sqrMagnitude > .035f) { look = value; break; }
				}
			}
			UpdateTrackOrbit(look);
		}
		bool pickup = model && race.PlayerRecovery == RashRaceState.Recovery.Pickup;
		bool exploding = race.PlayerRecovery == RashRaceState.Recovery.Exploding;
		bool meshWreck = model && exploding && trackView.Fleet;
		race.WreckDisplaySeconds = model && trackView.Fleet ? 3.1f : 1.2f;
		recoveryVisual.MeshWreck = meshWreck;
		// Clearing the burst lets the next mesh wreck start a fresh one.
		if (!meshWreck) wreckBurst = null;
		// The 3D model shows the crash while down, except during pickup and explosions without a
		// mesh wreck.
		bool fallback = model && race.PlayerDown > 0 && !pickup && (!exploding || meshWreck);
		RashRiderAnimation animation = trackSprite.GetComponent<RashRiderAnimation>();
		bool showMount = model && race.PlayerDown <= 0;
		trackView.Root.gameObject.SetActive(showMount || pickup || fallback);
		bool water = race.WaterTime > 0;
		// The sprite is hidden whenever a 3D pose stands in for it, and while in water.
		trackSprite.forceRenderingOff = showMount || pickup || fallback || water;
		SpriteRenderer fallenBike = rider.Find("Separated fallen bike")?.GetComponent<SpriteRenderer>();
		if (fallenBike) fallenBike.forceRenderingOff = pickup || fallback || water;
		if (trackPickupRig != null) trackPickupRig.ShowTrackPose(pickup || fallback);
		Color raceLight = TrackRaceLight(rider.position);
		if (showMount || pickup || fallback) trackView.Light(raceLight);
		bool running = showMount && race.State == RashRaceState.Phase.Running;
		float barAngle = running && trackView.Fleet ? PlayerBarAngle() : parking.Bars;
		bool celebrating = showMount && race.State == RashRaceState.Phase.Finished && race.Place <= 3;
		trackView.SetVictory(celebrating ? Mathf.SmoothStep(0, 1, finishDelay / 0.55f) : 0);
		trackView.SetParkingPose(running ? barAngle : 0, running ? parking.Stand : 0, parking.Phase);
		if (model && trackView.Fleet) {
			trackView.Fleet.ContactDamage(race.PlayerLostAccessories, new(lateral, travel), speed, paused || pauseControls ? 0 : Time.deltaTime);
			float fallSign = -trackView.Root.right.y;
			RashCrashFlight wrecked = race.PlayerCrashFlight;
			if (wrecked is { HasVehicle: true } && Mathf.Abs(wrecked.Offset.x) > 1) fallSign = -Mathf.Sign(wrecked.Offset.x);
			trackView.Fleet.Damage.Condition(race.BikeHealth, meshWreck, race.PlayerDown > 0 ? race.BikePosition : new Vector2(lateral, travel), speed, fallSign);
		}
		if (meshWreck) {
			// Created once per wreck, so the blast keeps the foot position and height of its first
			// frame.
			wreckBurst ??= new() {
				WreckBlast = true, BodyHitAt = race.FootPosition,
				Height = race.PlayerThrowHeight
			};
			StepTrackFall(trackPlayerFall, trackView, RashRaceState.Recovery.Thrown,
				race.RecoveryPhaseTime, race.BikePosition, wreckBurst.Offset, wreckBurst.Height, wreckBurst,
				raceLight, ref trackPickupRig, ref trackPickup, out _);
			trackPickupRig?.ShowTrackPose(true);
			trackView.ShowRider(false);
		} else if (fallback || pickup) {
			trackView.Carry(race.PlayerWeapon);
			if (StepTrackFall(trackPlayerFall, trackView, race.PlayerRecovery,
				race.RecoveryPhaseTime, race.BikePosition, race.PlayerThrowOffset,
				race.PlayerThrowHeight, race.PlayerCrashFlight, raceLight,
				ref trackPickupRig, ref trackPickup, out Vector2 cursor)) {
				// When the fall step reports true, the race takes its foot position and stand time
				// from the 3D pickup.
				race.SetPreviewRecoveryFoot(cursor);
				race.ActivePlayerGetUpSeconds = trackPickup.TrackStandSeconds;
			}
			if (trackPickup == null) {
				trackPickupRig ??= new(trackRiderAssets, trackView, Vector3.zero, Vector3.zero,
					Vector3.zero, null, TrackPreviewScale, false,
					null, null);
				trackPickup = new(trackPickupRig, trackRiderAssets, trackView, !trackPlayerFall.Dynamic);
			}
			Vector2 recoveryPosition = race.BikePosition;
			Pose trackFallen = TrackRecoveryBike(recoveryPosition, trackView);
			// Remount progress from 0 to 1 over the pickup time; zero while still fallen.
			float remount = pickup ? race.RecoveryPhaseTime / race.PlayerPickupSeconds : 0;
			Pose trackPose = SampleTrackRecovery(trackPickup, trackView, recoveryPosition,
				trackFallen, remount, pickup);
			if (pickup) PlaceTrackRiderShadow(trackPlayerFall, trackPickupRig.PosedPelvis,
				recoveryPosition, false, false, RemountShadowOpacity(remount));
			if (fallback && !trackPlayerFall.Dynamic)
				PresentTrackFoot(trackPickup, race.PlayerRecovery, race.RecoveryPhaseTime,
					race.FootPosition, race.PlayerRecoveryGoal, race.PlayerThrowHeight,
					raceLight, trackPlayerFall, race.WalkInput);
			else trackPickup.LightTrackPose(raceLight);
			trackView.ShowRider(false);
			if (fallback && trackPlayerFall.Dynamic && race.PlayerCrashFlight is { BackwardTip: true })
				trackPose = LoopingBikePose(trackPlayerFall.BikeAtRelease, trackPose,
					RoadPoint(recoveryPosition.y, recoveryPosition.x) - trackPlayerFall.BikeRoadAtRelease,
					Time.time - trackPlayerFall.FlightStarted);
			trackPose = FinishBikePose(trackPlayerFall, trackPose, recoveryPosition, race.PlayerCrashFlight, out bool coastingHold);
			bool backwardStand = race.PlayerCrashFlight is
				{ BackwardTip: true } && Time.time - trackPlayerFall.FlightStarted < 1.1f;
			EmitSlideSparks(trackPlayerFall, race.PlayerCoast, recoveryPosition,
				trackPose, trackView, coastingHold || backwardStand);
			trackView.Root.SetPositionAndRotation(trackPose.position, trackPose.rotation);
			PlaceFallenBike(trackPlayerFall, trackView, trackPose);
		} else if (showMount) {
			trackPlayerFall.Reset();
			trackView.ShowRider(true);
			PlaceGroundedTrackBike(trackView, rider, new Vector2(lateral, travel), speed,
				wheelie: wheelieAmount, airborne: PlayerAirborne,
				impactTravel: playerJumpAudio.Travel, null, race.State == RashRaceState.Phase.Finished);
			trackView.Spin(running && parking.Backing ? -parking.ActualReverseSpeed : speed, Time.deltaTime,
				!PlayerAirborne && wheelieAmount < .055f, !PlayerAirborne && playerWheelie.RearLiftAngle < 1,
				trackBrake, true);
			trackView.Recoil(TrackTorsoRecoil(race.PlayerReaction, .5f, race.PlayerHitSide, race.PlayerHitImpulse), false);
			if (celebrating || running && parking.Backing) {
				trackView.Carry(race.PlayerWeapon);
				trackView.Sample(trackRiderAssets.MountedRestClip, 0, false);
			} else PresentTrackWeapon(trackView, animation, race.PlayerWeapon);
			if (TrackClubSwing && !paused && !pauseControls) CheckTrackClubSwing(animation);
		} else StopHiddenTrackFall(trackPlayerFall, ref trackPickupRig, ref trackPickup);
		// Holding the grid brake lights the brake lamps fully.
		trackView.Lamps(showMount, trackHoldingGridBrake ? 1 : trackBrake, true);
	}
	private static bool HasTrackWeaponPose(RashRiderAnimation animation) => !animation.IsPlaying ||
		animation.AnimatedWeapon is RashWeapon.Club or RashWeapon.Crowbar ||
		animation.AttackKind is "punch" or "backhand" or "kick" or "gesture";
	private bool TrackClubSwing => pendingAttack == "weapon" && RashCombat.UsesBeltHolder(race.PlayerWeapon) &&
		trackView != null && trackPreviewModel && RashRemaster.Enabled;
	private bool HasPosedTarget(Transform actor) => trackPack.TryGetValue(actor, out var entry) &&
		entry.View.Root.gameObject.activeSelf;
	private void CheckTrackClubSwing(RashRiderAnimation animation) {
		// With no belt clip, or while the weapon is still being prepared, there is no shaft to
		// sweep, so the hit falls back to timed resolution.
		if (trackView.LastClip?.belt == null || animation.PreparingWeapon) {
			if (impactDelay <= 0) ResolveAttack();
			return;
		}
		// Contact is possible only from the start of frame 1 to the start of frame 3 of the
		// attack.
		float clock = animation.AttackElapsed, start = animation.FrameStart(1),
			end = animation.FrameStart(3);
		trackView.ClubShaft(out Vector3 handle, out Vector3 tip);
		float earliest = float.PositiveInfinity;
		int victim = -1;
		void Check(Transform actor, RashRaceState.Rival state, int index) {
			// Rivals down, finished, cooling down, more than 7 along the road or 5 across, or
			// without a visible 3D view cannot be struck.
			if (state.Down > 0 || state.Finished || state.HitCooldown > 0 || Mathf.Abs(state.Distance - travel) > 7
				|| Mathf.Abs(state.Lane - lateral) > 5 || !HasPosedTarget(actor)) return;
			TrackPackRider entry = trackPack[actor];
			Vector3 bodyHandle = handle, bodyTip = tip;
			entry.View.ChestSpace(ref bodyHandle, ref bodyTip);
			// Per-rival samples bridge a rare render gap and never sweep another attacker's weapon.
			bool joined = entry.SwingNumber == trackSwingNumber && entry.LastSampleFrame == Time.frameCount - 1;
			// Without a sample from the previous frame of this swing, from equals clock and the
			// sweep below collapses to the current pose alone.
			float from = joined ? entry.PreviousClock : clock;
			if (clock >= start && from <= end) {
				// d0 and d1 mark where the contact window's start and end fall inside [from,
				// clock]; with no elapsed time the whole current pose is tested.
				float d0 = clock > from ? Mathf.InverseLerp(from, clock, start) : 0,
					d1 = clock > from ? Mathf.InverseLerp(from, clock, end) : 1;
				Vector3
					ha = joined ? entry.PreviousHandle : bodyHandle, ta = joined ? entry.PreviousTip : bodyTip,
					p0 = Vector3.Lerp(ha, bodyHandle, d0), t0 = Vector3.Lerp(ta, bodyTip, d0),
					p1 = Vector3.Lerp(ha, bodyHandle, d1), t1 = Vector3.Lerp(ta, bodyTip, d1);
				float f = ClubContact(p0, t0, p1, t1);
				// Maps the hit fraction back to an attack clock so hits on different rivals
				// compare fairly; the earliest wins.
				float time = from + (clock - from) * (d0 + (d1 - d0) * f);
				if (f <= 1 && time < earliest) { earliest = time; victim = index; }
			}
			// Stored even outside the contact window, so the first in-window frame sweeps from the
			// pose before it. A rival rejected by the range checks keeps no new sample, and its
			// next sweep starts unjoined.
			entry.PreviousHandle = bodyHandle; entry.PreviousTip = bodyTip; entry.PreviousClock = clock;
			entry.SwingNumber = trackSwingNumber; entry.LastSampleFrame = Time.frameCount;
		}
		for (int index = 0; index < opponents.Count; index++) Check(opponents[index], race.Rivals[index], index);
		// Police use index -2; -1 means no victim.
		if (police.Active) Check(policeBike, police.Rider, -2);
		if (victim != -1) {
			ResolveAttack(victim);
			RashRaceState.Rival target = victim == -2 ? police.Rider : race.Rivals[victim];
			// Recoil and weapon pose are applied at once so the struck rival reacts this frame
			// rather than the next.
			if (target.Down == 0 && target.Reaction > 0) {
				TrackPackRider link = trackPack[victim == -2 ? policeBike : opponents[victim]];
				link.View.Recoil(TrackTorsoRecoil(target.Reaction, .55f, target.HitSide, target.HitImpulse), false);
				PresentTrackWeapon(link.View, link.Sprite.GetComponent<RashRiderAnimation>(), target.Weapon);
			}
		} else if (clock >= end) ResolveAttack(-1);
	}
	/// <summary>
	/// Sweeps the club shaft from pose (a, b) to (nextA, nextB) and returns the fraction 0..1 of
	/// the first sample touching either target ellipsoid, or 2 when none does, so callers test f
	/// &lt;= 1.
	/// </summary>
	internal static float ClubContact(Vector3 a, Vector3 b, Vector3 nextA, Vector3 nextB) {
		static bool Intersects(Vector3 first, Vector3 last, Vector3 center, Vector3 radius) {
			// Scaling by the inverse radii turns the ellipsoid into a unit sphere, so the test
			// becomes the segment's closest point to the origin. Radii must be nonzero.
			Vector3 inv = new(1 / radius.x, 1 / radius.y, 1 / radius.z);
			Vector3 p = Vector3.Scale(first - center, inv), d = Vector3.Scale(last - first, inv);
			float lengthSquared = d.sqrMagnitude;
			// A segment shorter than 1e-4 is treated as its first point, avoiding a divide by near
			// zero.
			float t = lengthSquared > 1e-8f ? Mathf.Clamp01(-Vector3.Dot(p, d) / lengthSquared) : 0;
			return (p + d * t).sqrMagnitude <= 1;
		}
		const float Radius = .035f;
		// One sample per 0.035 of the farther endpoint's travel, clamped to 1..64; a tip moving
		// 0.5 gives ceil(14.3) = 15 steps, so 16 poses counting both ends.
		int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max((nextA - a).magnitude, (nextB - b).magnitude) / Radius), 1, 64);
		for (int index = 0; index <= steps; index++) {
			float f = index / (float)steps;
			Vector3 p = Vector3.Lerp(a, nextA, f), t = Vector3.Lerp(b, nextB, f);
			if (Intersects(p, t, Vector3.zero, new(.27f, .35f, .205f)) ||
				Intersects(p, t, new(0, .38f, 0), new(.18f, .2f, .185f)))
				return f;
		}
		return 2;
	}
	/// <summary>
	/// Age counts up from the hit: the first 0.065 s rises from 28% to full, then eases to zero by
	/// the end of the window. Peak is 22 degrees, returned in radians, reached at impulse 31 or
	/// more; impulse 15.5 peaks near 11 degrees (0.19 rad).
	/// </summary>
	internal static float TrackTorsoRecoil(float remaining, float window, float side, float impulse) {
		if (remaining <= 0 || impulse <= 0) return 0;
		float age = Mathf.Max(0, window - remaining), recoil = age < .065f
			? Mathf.SmoothStep(.28f, 1, age / .065f) : 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.065f, window, age));
		return side * Mathf.Deg2Rad * 22 * Mathf.Clamp01(impulse / 31f) * recoil;
	}
	private static float TrackHitRoll(float remaining, float window, float side, float impulse) {
		const float Strength = .77f;
		if (remaining <= 0 || impulse <= 0) return 0;
		// A damped sine of 1.2 cycles over the window, pulled to zero at its end by the (1 - age)
		// factor; the result is in degrees with the side sign flipped.
		float age = Mathf.Clamp01(1 - remaining / window),
			radians = Mathf.Sin(age * Mathf.PI * 2.4f) * Mathf.Exp(-3 * age) * (1 - age);
		float sample = impulse / RiderRagdoll.RiderMassKg;
		return -side * radians * Mathf.Rad2Deg * sample / Strength;
	}
	private void PresentTrackWeapon(RiderView view, RashRiderAnimation animation, RashWeapon carried) {
		RashWeapon swung = animation.AnimatedWeapon;
		// A club or crowbar in the swing animation wins over the carried weapon.
		view.Carry(swung is RashWeapon.Club or RashWeapon.Crowbar ? swung : carried);
		if (swung == RashWeapon.None) {
			if (animation.AttackKind == "gesture") {
				var gesture = trackRiderAssets.Clips["gesture"];
				float progress = Mathf.Clamp01(animation.AttackElapsed / animation.CurrentClipDuration);
				view.Sample(gesture, progress * gesture.Duration, false);
				return;
			}
			string handKind = animation.AttackKind == "kick" ? animation.AttackLeft ? "kick-left" : "kick-right" : animation.AttackKind;
			// An attack kind with no clip shows the neutral pose.
			if (!trackRiderAssets.Clips.TryGetValue(handKind, out var clip)) {
				view.Sample(trackRiderAssets.Clips["normal"], 0, false);
				return;
			}
			// Seconds into the attack at which the hand lands: punch .24, backhand .2, kicks .5.
			float contact = handKind == "punch" ? .24f : handKind == "backhand" ? .2f : .5f,
				punchTime = animation.AttackElapsed;
			if (animation.AttackKind == "backhand") {
				float releasePreparation = Mathf.Min(clip.hold, animation.BackhandReleaseTime);
				if (animation.PreparingWeapon) punchTime = Mathf.Min(animation.WeaponVisualClock, clip.hold);
				else if (punchTime < contact) {
					// The shorter the path left from the release pose to hold, the shorter this
					// blend; release at half the hold gives 0.05 s, and at full hold it is zero
					// and the strike leg starts at once.
					float adoptionWindow = .1f * (1 - releasePreparation / clip.hold);
					punchTime = punchTime < adoptionWindow
					? Mathf.Lerp(releasePreparation, clip.hold, punchTime / adoptionWindow)
					: Mathf.Lerp(clip.hold, clip.strike, Mathf.InverseLerp(adoptionWindow, contact, punchTime));
				} else punchTime = Mathf.Lerp(clip.strike, clip.Duration, Mathf.InverseLerp(contact, animation.CurrentClipDuration, punchTime));
			} else if (animation.AttackKind == "kick") {
				// The first 66% of the lead-in covers only half the clip's path to strike, so the
				// kick speeds up into contact.
				float impactLead = contact * .66f;
				punchTime = punchTime < impactLead ? Mathf.Lerp(0, clip.strike * .5f, Mathf.InverseLerp(0, impactLead, punchTime))
					: punchTime < contact ? Mathf.Lerp(clip.strike * .5f, clip.strike, Mathf.InverseLerp(impactLead, contact, punchTime))
					: Mathf.Lerp(clip.strike, clip.Duration, Mathf.InverseLerp(contact, animation.CurrentClipDuration, punchTime));
			} else {
				punchTime = TrackPunchTime(clip, punchTime, contact, animation.CurrentClipDuration);
			}
			// Mirrored when the clip was authored for the other side.
			view.Sample(clip, punchTime, clip.left != animation.AttackLeft);
			return;
		}
		var belt = trackRiderAssets.BeltClip(animation.AttackLeft);
		float clipTime;
		if (animation.PreparingWeapon) {
			clipTime = Mathf.Lerp(0, belt.hold, Mathf.Clamp01(animation.WeaponVisualClock / animation.CurrentClipDuration));
		} else {
			// Release to hold until frame 1, hold to strike until 25/60 s, strike to guard (36%
			// from strike to clip end) until frame 3, then guard to the end. If frame 1 starts
			// after 25/60 s the second leg is skipped.
			float actionTime = animation.AttackElapsed, guardContact = animation.FrameStart(1),
				followStart = 25f / 60f, swingEnd = animation.FrameStart(3),
				hold = animation.WeaponBackhand ? Mathf.Lerp(belt.hold, belt.strike, .2f) : belt.strike * .55f,
				release = animation.WeaponBackhand ? belt.hold * animation.ReleasePreparation : 0,
				guard = Mathf.Lerp(belt.strike, belt.Duration, .36f);
			if (actionTime < guardContact) clipTime = Mathf.Lerp(release, hold, Mathf.InverseLerp(0, guardContact, actionTime));
			else if (actionTime < followStart) clipTime = Mathf.Lerp(hold, belt.strike, Mathf.InverseLerp(guardContact, followStart, actionTime));
			else if (actionTime < swingEnd) clipTime = Mathf.Lerp(belt.strike, guard, Mathf.InverseLerp(followStart, swingEnd, actionTime));
			else clipTime = Mathf.Lerp(guard, belt.Duration, Mathf.InverseLerp(swingEnd, animation.CurrentClipDuration, actionTime));
		}
		// Mirrored only for a left attack whose clip has no belt data.
		view.Sample(belt, clipTime, belt.belt == null && animation.AttackLeft);
	}
	/// <summary>
	/// Five legs: wind-up to 0.15 s before the clip's strike, approach to strike at contact, 0.065
	/// s of follow-through, a hold to 58% of the time after contact, then release to the clip end.
	/// Contact .24 with duration .6 holds until about .449.
	/// </summary>
	private static float TrackPunchTime(RiderAssets.Clip clip, float clock, float contact, float duration) {
		float windUp = contact - .1f, preImpactHold = clip.strike - .15f;
		float strike = contact + .065f, hold = contact + (duration - contact) * .58f;
		float holdTime = clip.strike + .075f, release = clip.Duration - .13f;
		if (clock < windUp) return Mathf.Lerp(0, preImpactHold, Mathf.InverseLerp(0, windUp, clock));
		if (clock < contact) return Mathf.Lerp(preImpactHold, clip.strike, Mathf.InverseLerp(windUp, contact, clock));
		if (clock < strike) return Mathf.Lerp(clip.strike, holdTime, Mathf.InverseLerp(contact, strike, clock));
		if (clock < hold) return Mathf.Lerp(holdTime, release, Mathf.InverseLerp(strike, hold, clock));
		return Mathf.Lerp(release, clip.Duration, Mathf.InverseLerp(hold, duration, clock));
	}
	private static float MovingTurnBlend(float roadSpeed) => Mathf.SmoothStep(0, 1,
		Mathf.InverseLerp(10, 24, roadSpeed * 2.1f));
	private float PlayerCornerRoll() {
		// At low speed roll is limited to the current bar angle; at full blend it may reach 43
		// degrees.
		float maximum = Mathf.Lerp(Mathf.Abs(PlayerBarAngle()), 43, MovingTurnBlend(speed));
		return Mathf.Clamp(-43 * leanInput, -maximum, maximum);
	}
	private float PlayerBarAngle() {
		// 2.1 * 0.44704 turns speed into metres per second, floored at 2 so the turn term stays
		// finite at rest.
		float yawSpeed = Mathf.Max(2, speed * 2.1f * .44704f),
			turn = Mathf.Atan(trackView.WheelbaseMetres * 9.81f * Mathf.Tan(43 * leanInput * Mathf.Deg2Rad) / (yawSpeed * yawSpeed)) * Mathf.Rad2Deg,
			blend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3, 9, speed));
		float lean = ModernHandling ? 0 : Mathf.Clamp(bankRate * 1.2f, -3, 3) * MovingTurnBlend(speed);
		// Parking bars scale by SteeringLock / 24, wheelie load takes steer away, and the total
		// never exceeds the lock either way.
		return Mathf.Clamp(parking.Bars * (trackView.SteeringLock / 24) + blend * (turn - lean) * (1 - playerWheelie.Load),
			-trackView.SteeringLock, trackView.SteeringLock);
	}
}
