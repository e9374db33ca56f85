using System;
using System.IO;
using UnityEngine;
using Kickstand.Menus;

public partial class RashPrototype : MonoBehaviour, ITourMenuState
{
	void CheckObstacleCollisions(float oldTravel, float oldLane)
	{
		foreach (var obstacle in CollisionWindow(oldTravel))
		{
			if (obstacle.Effect != RashRoadObstacle.EffectKind.Solid)
			{
				// Short-circuit order matters: Touch runs only once the sweep already intersects.
				// Player is index -1, rivals 0..n-1, police n.
				if (race.PlayerDown == 0 && !PlayerAirborne && speed > 1 &&
				    obstacle.Intersects(oldTravel, oldLane, travel, lateral) &&
				    playerHazards.Touch(obstacle, lateral) &&
				    obstacle.Effect == RashRoadObstacle.EffectKind.Ramp)
					LaunchRamp(obstacle, -1);
				for (int i = 0; i < race.Rivals.Length; i++)
				{
					var rival = race.Rivals[i];
					if (rival.Down == 0 && !RivalAirborne(i) && rival.Speed > 1 &&
					    obstacle.Intersects(previousRivalDistances[i], previousRivalLanes[i], rival.Distance, rival.Lane) &&
					    rival.Hazards.Touch(obstacle, rival.Lane) &&
					    obstacle.Effect == RashRoadObstacle.EffectKind.Ramp) LaunchRamp(obstacle, i);
				}
				var cop = police.Rider;
				if (police.Active && cop.Down == 0 && !PoliceAirborne && cop.Speed > 1 &&
				    obstacle.Intersects(previousPoliceDistance, previousPoliceLane, cop.Distance, cop.Lane) &&
				    cop.Hazards.Touch(obstacle, cop.Lane) &&
				    obstacle.Effect == RashRoadObstacle.EffectKind.Ramp)
					LaunchRamp(obstacle, race.Rivals.Length);
				// Any obstacle with an effect skips the backing, breaking and crash checks, even
				// when that effect is not a ramp.
				continue;
			}
			if (parking.Backing && race.PlayerDown == 0 && !PlayerAirborne &&
			    obstacle.Intersects(oldTravel, oldLane, travel, lateral))
			{
				// The travel axis is the true course tangent; it stays meaningful
				// through tight bends and cannot misfire when two pickets are in
				// the same crossing straight section.
				var before = new Vector2(oldLane - obstacle.Lane, oldTravel - obstacle.Distance);
				// Vectors are (lane, distance). A negative dot means the step moves towards the
				// obstacle centre, so only that step is undone; backing away stays free.
				var motion = new Vector2(lateral - oldLane, travel - oldTravel);
				if (Vector2.Dot(before, motion) < 0)
				{
					travel = oldTravel;
					lateral = oldLane;
					race.ResolvePlayerContact(travel, lateral);
				}
			}
			if (obstacle.Breakable)
			{
				// Set by any rider, not only the player. The first hit wins (player, then police,
				// then rivals), and impactSpeed and impactLane follow whoever hit.
				bool struck = race.PlayerDown == 0 && (!PlayerAirborne || obstacle.AirStrike(PlayerAirHeight)) && speed > 1 &&
					obstacle.Intersects(oldTravel, oldLane, travel, lateral);
				float impactSpeed = speed, impactLane = lateral;
				// The bump plays only for the player's own hit, before pylon, police or rival hits
				// can set the flag.
				if (struck) playerJumpAudio.Bump(0.012f);
				if (obstacle.Pylon)
				{
					// Pylons also break under a slow rider (above 0.1) or one recovering on foot.
					bool crashingBarrier = race.PlayerDown == 0 && !PlayerAirborne && speed > 0.1f;
					bool recoveringBarrier = race.PlayerRecovery == RashRaceState.Recovery.Running;
					if ((crashingBarrier || recoveringBarrier) &&
						obstacle.Intersects(oldTravel, oldLane, travel, lateral)) struck = true;
					// Foot positions are (lane, distance). These hits keep the player's speed and
					// lane as the impact values.
					for (int i = 0; i < race.Rivals.Length && !struck; i++)
					{
						var rival = race.Rivals[i];
						var before = previousRivalFeet[i];
						var current = rival.FootPosition;
						if (rival.RecoveryState == RashRaceState.Recovery.Running &&
							obstacle.Intersects(before.y, before.x, current.y, current.x))
						{
							struck = true;
						}
					}
				}
				if (!struck && police.Active && police.Rider.Down == 0f && !PoliceAirborne &&
					police.Rider.Speed > 1f && !PoliceLeavingCover(obstacle) &&
					obstacle.Intersects(previousPoliceDistance, previousPoliceLane, police.Rider.Distance, police.Rider.Lane))
				{
					struck = true; impactSpeed = police.Rider.Speed; impactLane = police.Rider.Lane;
				}
				for (int i = 0; i < race.Rivals.Length && !struck; i++)
				{
					var rival = race.Rivals[i];
					if (rival.Down == 0 && !RivalAirborne(i) && rival.Speed > 1 &&
						obstacle.Intersects(previousRivalDistances[i], previousRivalLanes[i], rival.Distance, rival.Lane))
					{
						struck = true; impactSpeed = rival.Speed; impactLane = rival.Lane;
					}
				}
				if (struck)
				{
					// A positive side means the obstacle lies at a higher lane than the hitter, so
					// it is pushed away from it.
					obstacle.Break(impactSpeed, obstacle.Lane - impactLane);
					if (sound && Mathf.Abs(obstacle.Distance - travel) < 100)
						sound.SignImpact(0, 1, new Vector2(obstacle.Lane, obstacle.Distance));
				}
			}
			else
			{
				if (police.Active && police.Rider.Down == 0 && !PoliceAirborne && police.Rider.Speed > 1 && !PoliceLeavingCover(obstacle) &&
				    obstacle.Intersects(previousPoliceDistance, previousPoliceLane, police.Rider.Distance, police.Rider.Lane))
					race.CrashAuxiliaryRider(police.Rider, null);
				// Suspension deliberately deflects rather than fracturing the
				// structure, so the intact guardrail acts as a temporary berm.
				if (obstacle.Name != "SUSPENSION GUARDRAIL" && race.PlayerDown == 0 && !PlayerAirborne && speed > 1 &&
				    obstacle.Intersects(oldTravel, oldLane, travel, lateral))
				{
					// The speed and feedback are reset only when the crash is accepted.
					if (race.CrashPlayer(speed, null, null))
					{
						speed = 0;
						lastAttack = "CRASH! " + obstacle.Name; attackFeedbackTime = 1.5f;
						originalArt.StopBikeAnimation(rider);
					}
				}
				for (int i = 0; i < race.Rivals.Length; i++)
				{
					var rival = race.Rivals[i];
					if (rival.Down == 0 && !RivalAirborne(i) && rival.Speed > 1 &&
					    obstacle.Intersects(previousRivalDistances[i], previousRivalLanes[i], rival.Distance, rival.Lane))
						race.CrashRival(i, null, null);
				}
			}
		}
	}

	void LaunchPlayerHop(bool tall, float duration)
	{
		// Clearing the vault stops a hop from carrying on an earlier car vault.
		playerVault = default;
		playerRamp = tall;
		playerJumpBoost = playerWheelie.JumpBoost(speed);
		playerJump = RashRoadActors.JumpHangTime(duration, playerJumpBoost);
	}

	void LaunchRamp(RashRoadObstacle obstacle, int index)
	{
		bool tall = obstacle.NativeType == 10;
		// A tall ramp hangs for 47/30 ≈ 1.57 s, a normal one for 0.9 s.
		float duration = tall ? 47f / 30f : 0.9f;
		if (index < 0)
			LaunchPlayerHop(tall, duration);
		else if (index < race.Rivals.Length)
			{ rivalRamp[index] = tall; rivalJump[index] = duration; }
		else
			{ policeRamp = tall; policeJump = duration; }
		if (obstacle.RampVisual) obstacle.RampVisual.Launch();
	}

	void StepJumpAudio(float dt)
	{
		playerJumpAudio.Step(PlayerAirborne, race.PlayerDown == 0,
			landing => { if (sound) sound.Suspension(landing); if (landing) haptics.Pulse(0.25f, 0.35f, 0.12f); }, dt);
		for (int i = 0; i < race.Rivals.Length; i++)
		{
			var rival = race.Rivals[i];
			rivalJumpAudio[i].Step(RivalAirborne(i), rival.Down == 0,
				landing => { if (landing && sound) sound.Suspension(true, 1, 0, new Vector2(rival.Lane, rival.Distance)); }, dt);
		}
		var cop = police.Rider;
		policeJumpAudio.Step(PoliceAirborne, police.Active && cop.Down == 0,
			landing => { if (landing && sound) sound.Suspension(true, 1, 0, new Vector2(cop.Lane, cop.Distance)); }, dt);
	}

	void StepCrestJumps(float dt, float oldTravel)
	{
		// Crest jumps start only for upright riders not already jumping.
		playerCrest.Step(dt, oldTravel, travel, speed, race.PlayerDown == 0 && playerJump == 0);
		for (int i = 0; i < race.Rivals.Length; i++)
		{
			var rival = race.Rivals[i];
			rivalCrests[i].Step(dt, previousRivalDistances[i], rival.Distance, rival.Speed,
				rival.Down == 0 && !rival.Finished && rivalJump[i] == 0);
		}
		policeCrest.Step(dt, previousPoliceDistance, police.Rider.Distance, police.Rider.Speed,
			police.Active && police.Rider.Down == 0 && policeJump == 0);
	}

	void StepRoadSigns(float dt)
	{
		foreach (var obstacle in obstacles)
		{
			// Fall time stops at 1.35 s.
			if (obstacle.Broken) obstacle.FallTime = Mathf.Min(1.35f, obstacle.FallTime + dt);
			if (obstacle.RampVisual) obstacle.RampVisual.Step(dt);
		}
	}

	void StepRoadActors(float dt, float oldTravel, float oldLane)
	{
		// Populated approaches belong to the original presentation path.
		if (!originalArt.HasHud || race.State != RashRaceState.Phase.Running) return;
		roadActors.Step(dt, travel);
		foreach (var actor in roadActors.Actors)
		{
			if (race.PlayerDown == 0 && !PlayerAirborne && speed > 1 && roadActors.Touches(actor, oldTravel, oldLane, travel, lateral))
			{
				if (actor.Immovable)
				{
					if (race.CrashPlayer(speed, null, null))
					{
						speed = 0; originalArt.StopBikeAnimation(rider);
						if (sound) sound.Person(actor);
					}
				}
				else
				{
					roadActors.Hit(actor, oldTravel, oldLane, travel, lateral, speed);
					LaunchPlayerHop(false, 0.9f);
					if (sound) sound.Person(actor);
				}
			}
			for (int i = 0; i < race.Rivals.Length; i++)
			{
				var rival = race.Rivals[i];
				if (rival.Down == 0 && !rival.Finished && !RivalAirborne(i) && rival.Speed > 1 &&
					roadActors.Touches(actor, previousRivalDistances[i], previousRivalLanes[i], rival.Distance, rival.Lane))
				{
					if (actor.Immovable) race.CrashRival(i, null, null);
					else
					{
						roadActors.Hit(actor, previousRivalDistances[i], previousRivalLanes[i], rival.Distance, rival.Lane, rival.Speed);
						// Hops are set directly here, so no ramp visual launches.
						rivalRamp[i] = false; rivalJump[i] = 0.9f;
					}
					// Sounds for rivals and police play only within 100 units of the player.
					if (sound && Mathf.Abs(rival.Distance - travel) < 100) sound.Person(actor);
				}
			}
			var cop = police.Rider;
			if (police.Active && cop.Down == 0 && !PoliceAirborne && cop.Speed > 1 &&
				roadActors.Touches(actor, previousPoliceDistance, previousPoliceLane, cop.Distance, cop.Lane))
			{
				if (actor.Immovable) race.CrashAuxiliaryRider(cop, null);
				else
				{
					roadActors.Hit(actor, previousPoliceDistance, previousPoliceLane, cop.Distance, cop.Lane, cop.Speed);
					policeRamp = false; policeJump = 0.9f;
				}
				if (sound && Mathf.Abs(cop.Distance - travel) < 100) sound.Person(actor);
			}
		}
		UpdateActorVisuals();
	}

	void StepPedestrianVehicleHits()
	{
		foreach (var actor in roadActors.Actors)
		{
			// Only pedestrians and animals can be struck by vehicles.
			if (actor.Type != RashRoadActors.Kind.Pedestrian && actor.Type != RashRoadActors.Kind.SmallAnimal && actor.Type != RashRoadActors.Kind.LargeAnimal)
				continue;
			foreach (var car in HighwayCars)
			{
				// Highway cars sweep along the distance in a fixed lane; speed is taken as
				// absolute because it may be negative.
				if (!car.Respawned && roadActors.VehicleHit(actor, car.PreviousDistance, car.Lane, car.Distance, car.Lane, 2.09f, Mathf.Abs(car.Speed)) && sound && Mathf.Abs(actor.Distance - travel) < 80) sound.Person(actor);
			}
			foreach (var car in crossTraffic.Cars)
			{
				// Cross cars sweep across lanes at a fixed distance, at 12 unless wrecked.
				if (car.Active && roadActors.VehicleHit(actor, car.Distance, car.PreviousLane, car.Distance, car.Lane, 2.09f, car.Wrecked ? 0 : RashTraffic.CruiseSpeed) && sound && Mathf.Abs(actor.Distance - travel) < 80) sound.Person(actor);
			}
		}
		UpdateActorVisuals();
	}

	void CheckFinishedRiderCollisions(float oldTravel, float oldLane, float impactSpeed)
	{
		if (race.State != RashRaceState.Phase.Finished || race.PlayerDown > 0 || PlayerAirborne || impactSpeed < 1) return;
		for (int i = 0; i < race.Rivals.Length; i++) {
			var rival=race.Rivals[i];
			if (!rival.Finished || rival.Down > 0) continue;
			var contour=new RashRoadObstacle{Distance=rival.Distance,Lane=rival.Lane,Radius=0.85f};
			// The sweep starts from the player's old position shifted by the rival's own step, so
			// it tests motion relative to a rival held at its current spot. Example: the rival
			// advanced 3 units and the player went from 100 to 104, so the sweep runs from 103 to
			// 104.
			if (!contour.Intersects(oldTravel-previousRivalDistances[i]+rival.Distance,oldLane-previousRivalLanes[i]+rival.Lane,travel,lateral)) continue;
			float closing=Mathf.Max(0,impactSpeed-rival.Speed);
			// When the lanes are exactly equal, the side alternates by rival index (even gives 1,
			// odd gives -1); otherwise it points from the rival towards the player. The rival is
			// thrown to the opposite side.
			float side=lateral==rival.Lane ? i%2==0?1:-1 : Mathf.Sign(lateral-rival.Lane);
			// The rival is crashed only if the player's finish crash is accepted, and at most one
			// finished rival is hit per step.
			if (CrashFinish(impactSpeed,travel,RashCrashFlight.FinishContact(closing,side,false)))
			{
				race.CrashFinishedRival(i,RashCrashFlight.FinishContact(closing,-side,true));
				return;
			}
		}
	}

	void UpdateActorVisuals()
	{
		// Models are indexed in step with roadActors.Actors.
		for (int i = 0; i < actorModels.Count; i++) if (actorModels[i]) {
			var actor = roadActors.Actors[i]; actorModels[i] .SetActive(actor.Enabled);
			actorModels[i] .transform.position = (
					actor.Pedestrian != null ? actor.Pedestrian.Point(actor) :
					actor.Animal != null ? actor.Animal.Point(actor) :
					KickstandIsleOfMan.IsActive ? KickstandIslePopulation.ActorPosition(actor.Distance, actor.Lane) : RoadPoint(actor.Distance, actor.Lane))
				+ Vector3.up * RashRoadActors.ImpactLift(actor);
		}
	}

	void StepOilCans(float dt)
	{
		for (int i = 0; i < race.Rivals.Length; i++)
		{
			var rival = race.Rivals[i];
			// A rider that is down or reacting forfeits its pending throw, so each windup throws
			// at most once, near its end (1/12 s or less left).
			if (rival.Down > 0 || rival.Reaction > 0) rival.OilReleased = true;
			else if (rival.Weapon == RashWeapon.OilCan && !rival.OilReleased && rival.AttackWindup <= 1f / 12f)
			{
				rival.OilReleased = true;
				oilCans.Throw(i, rival.Distance, rival.Lane, rival.Speed, lateral < rival.Lane);
				if (sound && Mathf.Abs(rival.Distance - travel) < 100) sound.Oil(false, 0.65f, new Vector2(rival.Lane, rival.Distance));
			}
		}
		int landedCans=oilCans.Step(dt,race,playerHazards,PlayerAirborne,contactJumps);
		// Any landed can within 1.5 in both lane and distance touches the police rider on every
		// step of overlap.
		if (police.Active && police.Rider.Down == 0 && !PoliceAirborne)
			foreach(var can in oilCans.Cans) if(can.Landed && Mathf.Abs(police.Rider.Distance-can.Distance)<1.5f && Mathf.Abs(police.Rider.Lane-can.Lane)<1.5f) police.Rider.Hazards.Touch(can.Slick,police.Rider.Lane);
		// Sounds play only for cans that landed this step.
		if (landedCans>0 && sound) foreach(var can in oilCans.Cans) if (can.JustLanded) sound.Oil(true, 0.65f, new Vector2(can.Lane, can.Distance));
		UpdateOilVisuals();
	}
	void UpdateOilVisuals()
	{
		if (oilCans.Cans.Count > 0 && !oilCanSprite)
		{
			var canTexture = Resources.Load<Texture2D>("RoadRash3/Expansion/oil_can");
			var slickTexture = Resources.Load<Texture2D>("RoadRash3/Expansion/oil_slick");
			// The can is 0.8 units tall and stands on its bottom edge; the slick is 2.5 units wide
			// and centred.
			oilCanSprite = Sprite.Create(canTexture, new Rect(0, 0, canTexture.width, canTexture.height),
				new Vector2(.5f, 0), canTexture.height / 0.8f);
			oilSlickSprite = Sprite.Create(slickTexture, new Rect(0, 0, slickTexture.width, slickTexture.height),
				new Vector2(.5f, .5f), slickTexture.width / 2.5f);
		}
		// The pool only grows; spare images are deactivated below.
		while (oilImages.Count < oilCans.Cans.Count)
		{
			var image = new GameObject("Thrown oil can / slick");
			image.transform.SetParent(transform, false);
			image.AddComponent<SpriteRenderer>();
			oilImages.Add(image);
		}
		for (int i = 0; i < oilImages.Count; i++) {
			var image = oilImages[i];
			bool active=i < oilCans.Cans.Count && originalArt && originalArt.HasHud;
			image.SetActive(active);
			if (!active) continue;
			var can = oilCans.Cans[i];
			image.GetComponent<SpriteRenderer>().sprite = can.Landed ? oilSlickSprite : oilCanSprite;
			image.transform.position = RoadPoint(can.Distance, can.Lane) + Vector3.up * (can.Landed ? .05f : can.Height);
			// The course direction is sampled one unit either side of the can, on the centre line.
			var direction=(RoadPoint(can.Distance+1,0)-RoadPoint(can.Distance-1,0)).normalized;
			// This removes from Vector3.up its part along the course direction. On a level road it
			// equals Vector3.up; on a slope it tilts with the grade. A landed slick faces down
			// into it with its up axis along the course. A can in flight yaws with the camera and
			// rolls ±30° with a period of about 0.35 s (2π/18).
			var roadUp=Vector3.Cross(direction,Vector3.Cross(Vector3.up,direction)).normalized;
			// Spin on its cylinder axis in flight; on landing lie it flat on
			// the road surface.
			image.transform.rotation = can.Landed
				? Quaternion.LookRotation(-roadUp,direction)
				: Quaternion.Euler(0, roadCamera.transform.eulerAngles.y, Mathf.Sin(can.Age * 18) * 30);
			// The slick is stretched 3.2 times along the course.
			image.transform.localScale = can.Landed ? new Vector3(1,3.2f,1) : Vector3.one;
		}
	}

	void StepFallenRiderContacts(float oldTravel, float oldLane)
	{
		if (race.State != RashRaceState.Phase.Running || race.PlayerDown > 0 || PlayerAirborne || speed < 1) return;
		// The last index stands for the police rider, when active.
		for (int i = 0; i < race.Rivals.Length + 1; i++)
		{
			var rider = i < race.Rivals.Length ? race.Rivals[i] : (police.Active ? police.Rider : null);
			if (rider == null || rider.Down <= 0) continue;
			var feetBefore = i < race.Rivals.Length ? previousRivalFeet[i] : previousPoliceFeet;
			// A thrown body cannot be touched during the first 0.5 s of the Thrown phase.
			bool bodyActive = rider.RecoveryState != RashRaceState.Recovery.Thrown || rider.RecoveryPhaseTime >= 0.5f;
			var body = new RashRoadObstacle { Radius = 0.55f };
			// The body is swept relative to the moving feet; the bike is tested at its current
			// position only.
			bool bodyHit = bodyActive && body.Intersects(oldTravel - feetBefore.y, oldLane - feetBefore.x,
				travel - rider.FootPosition.y, lateral - rider.FootPosition.x);
			var machine = new RashRoadObstacle { Distance = rider.BikePosition.y, Lane = rider.BikePosition.x, Radius = 0.8f };
			bool machineHit = machine.Intersects(oldTravel, oldLane, travel, lateral);
			if (bodyHit || machineHit)
			{
				LaunchPlayerHop(false,0.9f);
				if (bodyHit) race.RunOverRider(rider);
				// At most one fallen rider or bike is handled per step. A bike alone causes a hop
				// without a run-over.
				break;
			}
		}
	}

	void ResolveVehicleContacts()
	{
		int vaults = RashVehicleContacts.Resolve(HighwayCars, crossTraffic, travel, null);
		if (vaults > 0 && sound)
		{
			var contact = RashVehicleContacts.NearestContact;
			sound.PlayAt(70, contact.y, contact.x);
		}
		foreach (var car in traffic.Cars) vehicleImpactSmoke.Observe(car, car.EngineDamaged, car.Distance, car.Lane, car.FacingSpeed < 0 ? 180 : 0, travel, false, 0);
		foreach (var car in crossTraffic.Cars) vehicleImpactSmoke.Observe(car, car.Active && car.EngineDamaged, car.Distance, car.Lane, car.Direction * 90, travel, false, 0);
		foreach (var vehicle in supportingPolice) vehicleImpactSmoke.Observe(vehicle.Car, vehicle.GroundVehicleActive && vehicle.Car.EngineDamaged, vehicle.Car.Distance, vehicle.Car.Lane, vehicle.Car.FacingSpeed < 0 ? 180 : 0, travel, vehicle.BlackSmoke, vehicle.Car.Speed);
		vehicleImpactSmoke.Observe(policeVehicles.Car, policeVehicles.GroundVehicleActive && policeVehicles.Car.EngineDamaged, policeVehicles.Car.Distance, policeVehicles.Car.Lane, policeVehicles.Car.FacingSpeed < 0 ? 180 : 0, travel, policeVehicles.BlackSmoke, policeVehicles.Car.Speed);
	}

	bool PlayerVaultClearsCar(RashTraffic.Car car, float oldTravel, float oldLane, float dt, float contact)
	{
		// A vault already under way over this same car still clears it while the rider stays over
		// the hood at the end of this step.
		if (playerVault.Car == car && playerJump > 0 && playerVault.OnHood(playerJump + dt)) return true;
		if (PlayerAirborne) return false;
		// These are the player's offsets from the car, lerped to the moment of contact within the
		// step.
		float obstacleDistance = Mathf.Lerp(oldTravel - car.PreviousDistance, travel - car.Distance, contact);
		float obstacleLane = Mathf.Lerp(oldLane - car.StartLane, lateral - car.Lane, contact);
		if (!playerVault.TryLaunch(car, obstacleDistance, obstacleLane, speed, playerWheelie.Angle)) return false;
		// The contact fraction of this step has already passed. Example: with contact 0.25 and dt
		// 0.02, 0.015 s is taken off the vault duration.
		playerJump = playerVault.Duration - (1 - contact) * dt;
		playerJumpAudio.Bump(0.014f);
		return true;
	}

	void StepTraffic(float dt, float oldTravel, float oldLane)
	{
		// Vehicles and their contacts move first; rider hits and visuals then use the new
		// positions.
		AdvanceRoadVehicles(dt);
		if (race.State == RashRaceState.Phase.Running) StepHelicopterContact(oldTravel, oldLane);
		VehicleRiderHits(dt, oldTravel, oldLane, speed);
		UpdateTrafficVisuals();
		UpdateCrossTrafficVisuals();
	}

	void AdvanceRoadVehicles(float dt)
	{
		traffic.Step(dt, travel);
		StepBackgroundHelicopter(dt);
		crossTraffic.Step(dt, travel, speed);
		PreparePoliceDrivingTraffic();
		policeVehicles.PlanDriving(policeDrivingTraffic, crossTraffic, race.PlayerLane);
		policeVehicles.Step(dt, race, speed, garage.Stats.MaxSpeed);
		StepSupportingPolice(dt);
		ResolveVehicleContacts();
	}

	void UpdateCrossTrafficVisuals()
	{
		for (int i = 0; i < crossTrafficModels.Count; i++)
		{
			var car = crossTraffic.Cars[i];
			var t = crossTrafficModels[i];
			t.GetComponentInChildren<RashTrafficVisual>(true).SetNativeType(car.NativeType, trackIndex, car.PaintIndex);
			t.gameObject.SetActive(car.Active);
			t.position = KickstandIsleOfMan.IsActive
				? KickstandIsleDetail.CrossingPosition(car.Distance, car.Lane) : RoadPoint(car.Distance, car.Lane);
			t.GetComponentInChildren<RashTrafficVisual>(true).GroundDistance = car.Distance;
			t.rotation = KickstandIsleOfMan.IsActive ? KickstandIsleDetail.CrossingRotation(car.Distance, car.Lane, car.Direction) :
				Quaternion.Euler(0, RashCourse.Heading(car.Distance) + car.Direction * 90, 0);
			// Animation runs at the fixed cruise speed, not the car's own speed.
			t.GetComponentInChildren<RashTrafficVisual>(true).SetMotion(car.Active && !car.Wrecked ? RashTraffic.CruiseSpeed : 0, car.Wrecked);
		}
	}

	void StepHelicopterContact(float oldTravel, float oldLane)
	{
		if (!policeVehicles.Striking) return;
		var helicopter = policeVehicles.Car;
		bool bladeStruck=false;
		// The crash speed is at least 35 and is placed at the interpolated hit point.
		if (race.PlayerDown == 0 && !PlayerAirborne && RashTraffic.HitTime(helicopter,oldTravel,oldLane,travel,lateral,out float hitTime) &&
			race.CrashPlayer(Mathf.Max(35,speed),Mathf.Lerp(oldTravel,travel,hitTime),
				Mathf.Lerp(oldLane,lateral,hitTime),RashCrashFlight.OverRoof(speed)))
		{
			// The crash places the player, so position is read back from the race state.
			travel = race.PlayerDistance; lateral = race.PlayerLane; speed = 0; originalArt.StopBikeAnimation(rider); bladeStruck=true;
		}
		for (int i = 0; i < race.Rivals.Length; i++) {
			var rival=race.Rivals[i];
			if (rival.Down != 0 || rival.Finished || RivalAirborne(i) ||
				!RashTraffic.HitTime(helicopter,previousRivalDistances[i],previousRivalLanes[i],rival.Distance,rival.Lane,out float time)) continue;
			race.CrashRival(i,Mathf.Lerp(previousRivalDistances[i],rival.Distance,time),
				Mathf.Lerp(previousRivalLanes[i],rival.Lane,time),RashCrashFlight.OverRoof(rival.Speed)); bladeStruck=true;
		}
		if (police.Active && police.Rider.Down == 0 && !PoliceAirborne &&
			RashTraffic.HitTime(helicopter,previousPoliceDistance,previousPoliceLane,police.Rider.Distance,police.Rider.Lane,out _)) {
			race.CrashAuxiliaryRider(police.Rider,RashCrashFlight.OverRoof(police.Rider.Speed)); bladeStruck=true;
		}
		// One rebound per step, however many riders were struck.
		if (bladeStruck) policeVehicles.Rebound();
	}

	void UpdatePoliceVehicleVisuals()
	{
		UpdateSupportingPoliceVisuals();
		if (!policeVehicleRoot)
		{
			policeVehicleRoot = new GameObject("Original police car / helicopter").transform;
			policeVehicleRoot.SetParent(transform, false);
			var art=new GameObject("Original police vehicle art");
			art.transform.SetParent(policeVehicleRoot,false);
			var renderer=art.AddComponent<SpriteRenderer>(); renderer.sortingOrder=1;
			policeVehicleVisual=art.AddComponent<RashPoliceVehicleVisual>(); policeVehicleVisual.Initialize(policeVehicleRoot);

			policeVehicleFallback = new GameObject("Police vehicle fallback").transform;
			policeVehicleFallback.SetParent(policeVehicleRoot, false);
			Part(policeVehicleFallback, "Police body", PrimitiveType.Cube, new Vector3(0, 1, 0), new Vector3(RashTraffic.VehicleWidth,2,RashTraffic.VehicleLength), Material(Color.white));
			Part(policeVehicleFallback, "Police light bar", PrimitiveType.Cube, new Vector3(0, 2.2f, 0), new Vector3(2,0.4f,0.7f), Material(Color.blue));
		}
		policeVehicleRoot.gameObject.SetActive(policeVehicles.Active);
		if (!policeVehicles.Active) return;
		var car = policeVehicles.Car;
		policeVehicleVisual.SetType(policeVehicles.Type, trackIndex);
		policeVehicleRoot.position = RoadPoint(car.Distance, car.Lane) + Vector3.up * policeVehicles.Height;
		policeVehicleRoot.rotation = Quaternion.Euler(0, RashCourse.Heading(car.Distance) + (policeVehicles.Helicopter ? policeVehicles.FlightYaw : policeVehicles.DriveYaw), 0);
		policeVehicleVisual.Fleet.SetOpacity(policeVehicles.Opacity);
		UpdateHelicopterShadow();
		// The primitive fallback shows only without the original art HUD.
		policeVehicleFallback.gameObject.SetActive(!originalArt.HasHud);
		policeVehicleVisual.GroundDistance = car.Distance;
		policeVehicleVisual.SetMotion(car.Wrecked ? 0 : Mathf.Abs(car.Speed), car.Wrecked,
			policeVehicles.Pursuing || (policeVehicles.DevPreview && !car.Wrecked));
		policeVehicleVisual.SetDamage(policeVehicles.Damage01, policeVehicles.DamageFlash);
		policeVehicleVisual.Step(Time.deltaTime,originalArt.HasHud);
	}

	void UpdateTrafficVisuals()
	{
		UpdatePoliceVehicleVisuals();
		for (int i = 0; i < trafficModels.Count; i++)
		{
			var car = traffic.Cars[i];
			var t = trafficModels[i];
			t.GetComponentInChildren<RashTrafficVisual>(true).SetNativeType(car.NativeType, trackIndex, car.PaintIndex);
			// Interpolate within the course instead of snapping exactly to
			// the generated chain.  Cars already weave laterally; quantising
			// them to the exact integer chain makes every vehicle step.
			t.position = RoadPoint(car.Distance, car.Lane);
			t.GetComponentInChildren<RashTrafficVisual>(true).GroundDistance = car.Distance;
			float heading = RashCourse.Heading(car.Distance);
			t.rotation = Quaternion.Euler(0, heading + (car.FacingSpeed < 0 ? 180 : 0), 0);
			t.GetComponentInChildren<RashTrafficVisual>(true).SetMotion(car.Wrecked ? 0 : Mathf.Abs(car.Speed), car.Wrecked);
		}
	}
}
