using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns every road actor, advances their knock-down flight, slide, scripted walk and crossing each
/// frame, and resolves rider and vehicle contacts against them.
/// </summary>
public sealed class RashRoadActors {
    public enum Kind { Pedestrian, SmallAnimal, LargeAnimal, FlagGirl }
    public const float JumpDuration = 0.9f;
    // NativeModel of the roadside cameo (Donny), which has its own visual and voice.
    public const int DonnyModel = -2;
    public const float MinimumImpactDistance = 6.096f, MaximumImpactDistance = 30.48f;
    public const float RampDuration = 1.6f, RampHeight = 4.8f;

    /// <summary>
    /// Add indexes this by actor count modulo its length, so it must never be empty.
    /// </summary>
    public static readonly int[] BrazilPedestrianVariants = new int[1];

    public sealed class Actor {
        public Kind Type;
        public RashPedestrianMotion Pedestrian;
        public RashIsleAnimals.State Animal;
        public bool NonCollidable;
        public float ImpactDeceleration, ImpactAge, ImpactFlight, ImpactHeight;
        public bool Enabled = true;
        public int NativeRoadType = -1;
        public int NativeModel = -1;
        public float Distance, PreviousDistance, StartDistance, Lane, PreviousLane, StartLane, Down, Radius, SlideSpeed;
        public bool Crosses, StartedCrossing, Immovable, OptionalBull;
        public float VehicleHitCooldown;
        public Vector2 ImpactVelocity;
        public int Variant;
        public Vector2 WalkDirection;
        public float WalkSpan, WalkProgress, WalkAge;
        public string NativeIdle, NativeHit;
        public float NativeHeight, WorldHeight;
        public int NativeSound;
        public int[] NativeSounds;
        public bool NativeFlip, StartFlip;
    }

    public readonly List<RashRoadActors.Actor> Actors = new List<RashRoadActors.Actor>();
    private readonly System.Random encounterRandom = new System.Random();

    public RashRoadActors.Actor Add(
        Kind kind, float distance, float lane, bool crosses = false) {
        RashRoadActors.Actor actor = new RashRoadActors.Actor {
            Type = kind,
            Distance = distance,
            PreviousDistance = distance,
            StartDistance = distance,
            Lane = lane,
            PreviousLane = lane,
            StartLane = lane,
            Radius = kind == Kind.LargeAnimal ? .7f : .45f,
            Crosses = crosses,
            Variant = kind == Kind.Pedestrian
                ? RashRoadActors.BrazilPedestrianVariants[
                    this.Actors.Count % RashRoadActors.BrazilPedestrianVariants.Length]
                : 0
        };
        this.Actors.Add(actor);
        return actor;
    }
    public void Reset() {
        foreach (RashRoadActors.Actor actor in this.Actors) {
            actor.Distance = actor.PreviousDistance = actor.StartDistance;
            actor.Lane = actor.PreviousLane = actor.StartLane;
            // Optional bulls appear on about 35% of resets; every other actor is always
            // re-enabled.
            actor.Enabled = !actor.OptionalBull || this.encounterRandom.NextDouble() < .35d;
            actor.VehicleHitCooldown = 0f;
            actor.ImpactVelocity = Vector2.zero;
            actor.ImpactDeceleration = actor.ImpactAge = actor.ImpactFlight = actor.ImpactHeight = 0f;
            actor.Down = actor.SlideSpeed = 0f;
            actor.StartedCrossing = false;
            actor.WalkAge = actor.WalkProgress = 0f;
            actor.NativeFlip = actor.StartFlip;
            if (actor.Pedestrian != null)
                actor.Pedestrian.Reset(actor);
        }
    }
    public void Step(float dt, float playerDistance) {
        foreach (RashRoadActors.Actor actor in Actors) {
            if (!actor.Enabled) continue;
            actor.VehicleHitCooldown = Mathf.Max(0f, actor.VehicleHitCooldown - dt);
            // Previous position is captured before any movement so Touches can sweep from where
            // the actor stood last frame.
            actor.PreviousLane = actor.Lane;
            actor.PreviousDistance = actor.Distance;
            if (actor.Down > 0f) {
                actor.ImpactAge += Mathf.Max(0f, dt);
                if (actor.ImpactVelocity.sqrMagnitude > 0f) {
                    float speed = actor.ImpactVelocity.magnitude;
                    // The .01 floor keeps the division below finite when no deceleration was set.
                    float deceleration = Mathf.Max(.01f, actor.ImpactDeceleration);
                    // Capping at the time to stop keeps the constant-deceleration formula from
                    // running past the rest point: speed 20 with deceleration 40 stops after .5 s.
                    float travelTime = Mathf.Min(Mathf.Max(0f, dt), speed / deceleration);
                    Vector2 direction = actor.ImpactVelocity / speed;
                    Vector2 start = new Vector2(actor.Lane, actor.Distance);
                    Vector2 delta = direction * (
                        speed * travelTime - .5f * deceleration * travelTime * travelTime);
                    // Splits the path into steps of at most .35 units so CanMove cannot skip a
                    // thin barrier; a 1-unit move gives 3 samples.
                    int samples = Mathf.Max(
                        1, Mathf.CeilToInt(delta.magnitude / .35f));
                    bool moved = true;
                    Vector2 previous = start;
                    for (int sample = 1; sample <= samples; sample++) {
                        Vector2 target = start + delta * ((float)sample / samples);
                        // The pedestrian callback wins over the animal one; with neither, movement
                        // is always allowed.
                        bool allowed = actor.Pedestrian != null
                            && actor.Pedestrian.CanMove != null
                            ? actor.Pedestrian.CanMove(previous, target)
                            : actor.Animal != null && actor.Animal.CanMove != null
                                ? actor.Animal.CanMove(previous, target) : true;
                        if (!allowed) {
                            moved = false; break;
                        }
                        actor.Lane = target.x; actor.Distance = target.y;
                        previous = target;
                    }
                    // A blocked sample leaves the actor at the last allowed point and drops all
                    // remaining impact velocity.
                    actor.ImpactVelocity = moved
                        ? direction * Mathf.Max(0f, speed - deceleration * travelTime)
                        : Vector2.zero;
                }
                // The slide decelerates at 15 units/s²; averaging old and new speed over the time
                // to stop integrates it exactly, so 7.5 stops after .5 s having covered 1.875
                // units.
                float nextSlideSpeed = Mathf.MoveTowards(
                    actor.SlideSpeed, 0f, dt * 15f);
                float slideTime = Mathf.Min(
                    dt, Mathf.Abs(actor.SlideSpeed) / 15f);
                actor.Distance += (actor.SlideSpeed + nextSlideSpeed) * .5f * slideTime;
                actor.SlideSpeed = nextSlideSpeed;
                // Pedestrians handle their own recovery; for everything else Down is a plain
                // countdown in seconds.
                if (actor.Pedestrian != null)
                    actor.Pedestrian.Step(actor, dt, playerDistance);
                else
                    actor.Down = Mathf.Max(0f, actor.Down - dt);
            }
            else if (actor.Pedestrian != null)
                actor.Pedestrian.Step(actor, dt, playerDistance);
            else {
                // Scripted walks run only within 100 units of the player, at .65 units/s, and
                // never past WalkSpan.
                if (actor.WalkSpan > 0f
                    && Mathf.Abs(actor.Distance - playerDistance) < 100f
                    && actor.WalkProgress < actor.WalkSpan) {
                    float step = Mathf.Min(
                        actor.WalkSpan - actor.WalkProgress,
                        Mathf.Max(0f, dt) * .65f);
                    actor.WalkProgress += step;
                    actor.WalkAge += dt;
                    actor.Lane += actor.WalkDirection.x * step;
                    actor.Distance += actor.WalkDirection.y * step;
                    // Facing changes only when the walk has a real sideways part, so a mostly
                    // straight walk keeps its flip.
                    if (Mathf.Abs(actor.WalkDirection.x) > .1f)
                        actor.NativeFlip = actor.WalkDirection.x < 0f;
                }
                if (actor.Type == Kind.Pedestrian) {
                    // Crossing starts once the pedestrian is under 100 units ahead and no more
                    // than 20 behind, stays on until Reset, and heads for the mirrored lane.
                    if (actor.Crosses && actor.Distance - playerDistance < 100f
                        && actor.Distance > playerDistance - 20f)
                        actor.StartedCrossing = true;
                    if (actor.StartedCrossing)
                        actor.Lane = Mathf.MoveTowards(actor.Lane, -actor.StartLane,
                            dt * (actor.Type == Kind.Pedestrian ? 2.4f : 3.6f));
                }
            }
        }
    }
    public bool Hit(
        RashRoadActors.Actor actor,
        float fromDistance,
        float fromLane,
        float distance,
        float lane,
        float impactSpeed = 0f) {
        if (!Touches(actor, fromDistance, fromLane, distance, lane)) return false;
        // Immovable actors still report contact but are never knocked down.
        if (actor.Immovable) return true;
        KnockDown(actor);
        BeginImpact(
            actor, new Vector2(lane - fromLane, distance - fromDistance), impactSpeed);
        if (actor.Type == Kind.SmallAnimal || actor.Type == Kind.LargeAnimal) {
            // A low-speed hit gets no launch, so animals get a fixed 7.5 slide in the direction
            // the hitter was moving instead.
            if (impactSpeed <= 1f)
                actor.SlideSpeed = distance < fromDistance ? -7.5f : 7.5f;
        }
        return true;
    }
    public bool VehicleHit(
        RashRoadActors.Actor actor,
        float oldDistance,
        float oldLane,
        float distance,
        float lane,
        float radius,
        float impactSpeed = 0f) {
        if (!actor.Enabled || actor.Immovable
            || (actor.Type != Kind.Pedestrian
                && actor.Type != Kind.SmallAnimal
                && actor.Type != Kind.LargeAnimal)) return false;
        if (actor.NonCollidable || actor.VehicleHitCooldown > 0f) return false;
        // A vehicle that has effectively not moved this frame never hits.
        if (Mathf.Abs(distance - oldDistance) + Mathf.Abs(lane - oldLane) < .001f)
            return false;
        // The vehicle radius is added only for this test and restored before returning.
        float original = actor.Radius;
        actor.Radius += radius;
        bool contact = Touches(actor, oldDistance, oldLane, distance, lane);
        actor.Radius = original;
        if (!contact) return false;
        KnockDown(actor);
        BeginImpact(actor, new Vector2(lane - oldLane, distance - oldDistance), impactSpeed);
        // Blocks both further vehicle hits and new launches for one second.
        actor.VehicleHitCooldown = 1f;
        return true;
    }
    public static float SlideDistance(Actor actor, float speed) {
        // Zero below speed 2 and full above 10, so a slow hit barely moves the actor.
        float speedFraction = Mathf.SmoothStep(
            0f, 1f, Mathf.InverseLerp(2f, 10f, Mathf.Abs(speed)));
        float massFactor = actor.Animal != null ? actor.Animal.Style.slideMass : 1f;
        // Speed 30 gives 12.6 times the mass factor; speed 5 gives 2.1, raised to 6.096, times a
        // SmoothStep factor of about .32, so about 1.93.
        return Mathf.Clamp(
            Mathf.Abs(speed) * .42f,
            MinimumImpactDistance, MaximumImpactDistance)
            * speedFraction * massFactor;
    }
    public static float ImpactLift(Actor actor) {
        // A half-sine arc over ImpactFlight; zero once the flight time has passed.
        return actor.ImpactFlight > 0f && actor.ImpactAge < actor.ImpactFlight
            ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(actor.ImpactAge / actor.ImpactFlight))
                * actor.ImpactHeight : 0f;
    }
    private static void BeginImpact(
        Actor actor, Vector2 direction, float speed) {
        if (actor.NonCollidable || actor.Type == Kind.FlagGirl
            || actor.VehicleHitCooldown > 0f || direction.sqrMagnitude < 1e-6f
            || Mathf.Abs(speed) <= 1f) return;
        float distance = SlideDistance(actor, speed);
        if (distance <= 1e-4f) return;
        // Speed 30 launches at 39.6; the result always lies in 16 to 98.
        float launchSpeed = Mathf.Clamp(Mathf.Abs(speed) * 1.12f + 6f, 16f, 98f);
        actor.ImpactVelocity = direction.normalized * launchSpeed;
        // Chosen so v²/(2a) equals the slide distance and the actor stops exactly there: 39.6 over
        // 12.6 gives about 62.2.
        actor.ImpactDeceleration = launchSpeed * launchSpeed / (2f * distance);
        actor.ImpactAge = 0f;
        // .72 of the stopping time, kept within .25 to .55 s: 2 × 12.6 / 39.6 × .72 ≈ .46.
        actor.ImpactFlight = Mathf.Clamp(
            2f * distance / launchSpeed * .72f, .25f, .55f);
        actor.ImpactHeight = Mathf.Lerp(
            .25f, .9f,
            Mathf.InverseLerp(5f, 70f, Mathf.Abs(speed)))
            * (actor.Animal != null && actor.Animal.Style.id.StartsWith("Cow")
                ? .45f : 1f);
        actor.VehicleHitCooldown = 1f;
    }
    public bool Punch(RashRoadActors.Actor actor) {
        if (!actor.Enabled || actor.Type != Kind.Pedestrian || actor.Down > 0f) return false;
        KnockDown(actor);
        return true;
    }
    private static void KnockDown(RashRoadActors.Actor actor) {
        if (actor.Pedestrian != null) {
            // FallAge restarts only on the first fall, so a hit while already down does not replay
            // the fall.
            if (actor.Down <= 0f) actor.Pedestrian.FallAge = 0f;
            actor.Pedestrian.Moving = false;
        }
        actor.Down = 5f;
        actor.SlideSpeed = 0f;
    }
    public bool Touches(
        RashRoadActors.Actor actor, float fromDistance, float fromLane, float distance, float lane) {
        if (!actor.Enabled || actor.NonCollidable) return false;
        float bodyRadius = actor.Type == Kind.Pedestrian ? .55f : actor.Type == Kind.LargeAnimal ? .65f
            : actor.Type == Kind.SmallAnimal ? .4f : 0f;
        float radius = actor.Radius + bodyRadius + .45f;
        // Cheap reject when the actor's distance span this frame and the mover's span do not
        // overlap.
        if (Mathf.Max(actor.PreviousDistance, actor.Distance) < Mathf.Min(fromDistance, distance) - radius
            || Mathf.Min(actor.PreviousDistance, actor.Distance) > Mathf.Max(fromDistance, distance) + radius)
            return false;
        RashRoadObstacle probe = new RashRoadObstacle {
            Distance = actor.Distance, Lane = 0f, Radius = actor.Radius + bodyRadius
        };
        // The probe sits at the actor in lane 0 and the mover's path is shifted by the actor's own
        // motion, so the sweep tests relative movement.
        if (!probe.Intersects(fromDistance - actor.PreviousDistance + actor.Distance,
            fromLane - actor.PreviousLane, distance, lane - actor.Lane)) return false;
        return true;
    }
    public static float JumpHangTime(float duration, float wheelieBoost) {
        // A boost of 1 stretches the 0.9 s jump to 1.152 s.
        return duration * (1f + .28f * wheelieBoost);
    }
    public static float JumpHeight(float remaining, bool ramp = false) {
        return JumpHeight(remaining, ramp, 0f);
    }
    public static float JumpHeight(
        float remaining, bool ramp, float wheelieBoost) {
        if (remaining <= 0f) return 0f;
        float duration = JumpHangTime(
            ramp ? RampDuration : JumpDuration, wheelieBoost);
        float height = (ramp ? RampHeight : 2.2f)
            * (1f + .85f * wheelieBoost);
        // Remaining counts down, so the arc peaks halfway: a plain ramp with 0.8 of 1.6 s left is
        // at the full 4.8.
        return Mathf.Sin(Mathf.PI * Mathf.Clamp01(1f - remaining / duration)) * height;
    }
}
