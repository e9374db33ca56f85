using System.Collections.Generic;
using UnityEngine;

public sealed class RashTraffic
{
    public const float VehicleScale = 0.95f, VehicleWidth = 4.18f, VehicleLength = 8.36f,
        PlayerRadius = 0.45f;
    // Crossing cars sweep across the road at this fixed speed (RashCrossTraffic), and their wheels turn at it.
    public const float CruiseSpeed = 12f;
    public sealed class Car
    {
        public float Distance, PreviousDistance, Lane, Speed, PreCrashSpeed;
        public float? PreviousLane;
        /// <summary>
        /// Before the first Step, the sweep starts from the current lane.
        /// </summary>
        public float StartLane => PreviousLane ?? Lane;
        /// <summary>
        /// A wrecked car keeps the facing it had before the crash.
        /// </summary>
        public float FacingSpeed => Wrecked ? PreCrashSpeed : Speed;
        public float BodyYaw;
        public bool Respawned, Wrecked, EngineDamaged;
        public int NativeType, PaintIndex;
    }

    bool leftTraffic;
    int country;
    readonly RashTrafficCatalog.Pool fleetPool = new RashTrafficCatalog.Pool();
    public readonly List<Car> Cars = new List<Car>();
    readonly List<Vector2> avoidanceSizes = new List<Vector2>(32);

    public RashTraffic() { for (int i = 0; i < 6; i++) Cars.Add(new Car()); Reset(); }
    /// <summary>
    /// Resets so the fleet and driving side match the new country.
    /// </summary>
    public void SetCountry(int index) { country = index; leftTraffic = RashCountryCatalog.Get(index).leftTraffic; Reset(); }

    void FollowRoadWidth(Car car, int index)
    {
        if (!KickstandIsleOfMan.IsActive) return;
        float width = RashCourse.HalfWidth(car.Distance);
        // On roads with four or more lanes, every third car takes the outer quarter. Otherwise
        // cars sit mid-half. Forward movers go on the negative side, which overrides the
        // leftTraffic mirroring.
        float fraction = KickstandIsleOfMan.Lanes(car.Distance) >= 4
            ? (index % 3 == 0 ? .75f : .25f) : .5f;
        car.Lane = (car.FacingSpeed >= 0 ? -1 : 1) * width * fraction;
    }

    /// <summary>Course-lap reset: fill the six native roadworthy residents ahead.</summary>
    public void Reset()
    {
        for (int i = 0; i < Cars.Count; i++)
        {
            Car car = Cars[i]; car.PreviousLane = null;
            car.NativeType = fleetPool.Next(country, out car.PaintIndex);
            // Cars start 900, 1200 … 2400 ahead.
            car.Distance = car.PreviousDistance = 900 + i * 300;
            car.Lane = i % 2 == 0 ? 3.515625f : -3.515625f;
            // Even cars travel forward at 16, 20 and 18. Odd cars come toward the player at -23,
            // -21 and -25.
            car.Speed = i % 2 == 0 ? 16 + i % 3 * 2 : -21 - i % 3 * 2;
            car.Lane *= leftTraffic ? -1 : 1;
            car.EngineDamaged = car.Respawned = car.Wrecked = false;
            FollowRoadWidth(car, i);
        }
    }

    public void Step(float dt, float playerDistance)
    {
        foreach (Car car in Cars)
        {
            // Previous values are stored before moving, for the swept hit test.
            car.PreviousLane = car.Lane;
            car.PreviousDistance = car.Distance;
            car.Distance += car.Wrecked ? 0 : car.Speed * dt;
            car.Respawned = false;
            // Cars more than 190 behind the player reappear 1000 + index × 150 ahead.
            if (car.Distance < playerDistance - 190)
            {
                float distance = playerDistance + 1000 + Cars.IndexOf(car) * 150;
                // Pushes the spot ahead until it is 280 from every other car. It stops after
                // Cars.Count passes, even if a conflict remains.
                for (int pass = 0; pass < Cars.Count; pass++)
                {
                    bool placed = true;
                    foreach (Car other in Cars)
                        if (other != car && Mathf.Abs(distance - other.Distance) < 280)
                        { distance = other.Distance + 280; placed = false; break; }
                    if (placed) break;
                }
                car.Distance = distance;
                car.NativeType = fleetPool.Next(country, out car.PaintIndex);
                // Collapsing the sweep and flagging Respawned keep the jump from counting as a hit
                // this step.
                car.PreviousDistance = car.Distance;
                car.Respawned = true;
                car.EngineDamaged = car.Wrecked = false;
                car.Speed = Cars.IndexOf(car) % 2 == 0 ? 16 + Cars.IndexOf(car) % 3 * 2 : -21 - Cars.IndexOf(car) % 3 * 2;
            }
            // Wrecked cars keep their lane.
            if (!car.Wrecked) FollowRoadWidth(car, Cars.IndexOf(car));
        }
    }

    public static bool Hits(Car car, float oldDistance, float oldLane, float distance, float lane)
    {
        float ignored; return HitTime(car, oldDistance, oldLane, distance, lane, out ignored);
    }

    public static bool HitTime(Car car, float oldDistance, float oldLane, float distance, float lane,
        out float contact, float oldHeight = 0f, float height = 0f)
    {
        contact = 0;
        // Positions are taken relative to the car's own previous and current poses.
        if (car.Respawned) return false;
        return RashVehicleContacts.BikeHit(car.NativeType, false, car.FacingSpeed,
            new Vector2(oldLane - car.StartLane, oldDistance - car.PreviousDistance),
            new Vector2(lane - car.Lane, distance - car.Distance), oldHeight, height, out contact, false);
    }

    public void PlanAvoidance(RashRaceState race)
    {
        PlanAvoidance(race, Cars);
    }

    public void PlanAvoidance(RashRaceState race, List<Car> vehicles)
    {
        // Half-sizes are cached in the same order as vehicles.
        avoidanceSizes.Clear();
        foreach (Car vehicle in vehicles)
            avoidanceSizes.Add(RashVehicleContacts.VehicleHalf(vehicle.NativeType, false));
        foreach (RashRaceState.Rival rival in race.Rivals)
        {
            bool wasYielding = rival.TrafficAvoiding;
            rival.TrafficAvoiding = false;
            // 1000 means no limit unless a threat below imposes one.
            rival.TrafficSpeedLimit = 1000;
            // Downed, stunned, finished or recovering rivals do not avoid.
            if (rival.Down > 0 || rival.Stun > 0 || rival.Finished || rival.ShoveRecovery > 0) continue;
            Car threat = null;
            Vector2 threatBody = new Vector2(), threatRider = new Vector2();
            // Only cars reached within 4 seconds count as a threat.
            float arrival = 4;
            for (int index = 0; index < vehicles.Count; index++)
            {
                Car car = vehicles[index];
                float gap = car.Distance - rival.Distance;
                if (car.Respawned || gap < -12 || gap > 210) continue;
                Vector2 vehicle = avoidanceSizes[index];
                Vector2 rider = RashVehicleContacts.BikeHalf;
                float envelope = vehicle.x + rider.x + .4f;
                // Once clear rubber is committed, keep settling onto and
                // beyond the visible hump instead of releasing midway through
                // the vehicle's shoulder.
                bool yielding = wasYielding && gap >= -vehicle.y - 2 && gap <= vehicle.y + 9
                    && Mathf.Abs(rival.Lane - car.Lane) < envelope + 1.5f;
                // Lateral sweep between the current and target lanes, widened by the envelope.
                float start = Mathf.Min(rival.Lane, rival.TargetLane) - envelope;
                float finish = Mathf.Max(rival.Lane, rival.TargetLane) + envelope;
                if (!yielding && (car.Lane < start || car.Lane > finish)) continue;
                float closing = rival.Speed - car.Speed;
                // Skips cars the rival has already passed, and cars it is not closing on, unless
                // the car is nearly stopped within 28.
                if (!yielding && (gap < -vehicle.y
                    || !(closing > 0 || (car.Speed < 2 && gap < 28)))) continue;
                // The closing speed is floored at 4. With a gap of 60, a half-length of 4 and a
                // closing speed of 20: 52 / 20 = 2.6 s.
                float time = Mathf.Max(0, gap - vehicle.y - 4) / Mathf.Max(4, closing);
                if (time < arrival) { arrival = time; threat = car; threatBody = vehicle; threatRider = rider; }
            }
            if (threat == null) continue;

            // Nine candidates span ±outerLane. With outerLane 8: -8, -6 … 8.
            float outerLane = Mathf.Clamp(RashCourse.HalfWidth(rival.Distance) - .8f, 2, 14);
            float bestScore = float.NegativeInfinity, chosen = rival.Lane;
            for (int step = -4; step <= 4; step++)
            {
                float candidate = outerLane * step / 4;
                // Favours the smallest sideways move. While already yielding, it also favours
                // staying near the earlier choice.
                float score = -Mathf.Abs(candidate - rival.Lane);
                if (wasYielding) score -= .65f * Mathf.Abs(candidate - rival.TrafficLane);
                bool clear = true;
                foreach (Car car in vehicles)
                {
                    float gap = car.Distance - rival.Distance;
                    if (car.Respawned || gap < -15 || gap > 200) continue;
                    Vector2 size = avoidanceSizes[vehicles.IndexOf(car)];
                    float coreWidth = size.x + RashVehicleContacts.BikeHalf.x
                        + PlayerRadius;
                    // Evaluate target overlap at the projected closing gap,
                    // but keep the current body-depth envelope so a laggard
                    // still cannot clear early by keeping the nose on its current X.
                    float projectedGap = gap + (car.Speed - rival.Speed) * Mathf.Clamp(arrival, .2f, 2.5f);
                    if (car != threat && Mathf.Abs(projectedGap) > size.y + 13
                        && Mathf.Abs(gap) > size.y + 6) continue;
                    // Any candidate overlapping a car's body core is rejected outright.
                    if (Mathf.Abs(candidate - car.Lane) < coreWidth) { clear = false; break; }
                    // Soften only the lateral exit ramp after the nose has
                    // reached the bumper.  The body core above stays nonnegotiable.
                    if (car != threat && Mathf.Abs(gap) < size.y + 6
                        && (rival.Lane - car.Lane) * (candidate - car.Lane) < 0) { clear = false; break; }
                }
                // Crossing past the threat's far side must fit 3.5 lane units per second before
                // arrival. An arrival of 1.2 allows 3.5.
                if (clear && (rival.Lane - threat.Lane) * (candidate - threat.Lane) < 0
                    && Mathf.Abs(candidate - rival.Lane) > Mathf.Max(0, arrival - .2f) * 3.5f)
                    continue;
                if (!clear) continue;
                // Clear the moving blocker, but reject a crossing curve whose
                // open lane is still occupied when it reaches that lane.
                foreach (RashRaceState.Rival other in race.Rivals)
                {
                    // Rivals within 13 now or after the projection, or passing each other, cost 4
                    // points near their lane.
                    if (other == rival || other.Down > 0) continue;
                    float distance = other.Distance - rival.Distance;
                    float relative = distance + (other.Speed - rival.Speed) * Mathf.Min(arrival, 1.25f);
                    bool collides = Mathf.Min(Mathf.Abs(distance), Mathf.Abs(relative)) <= 13
                        || distance * relative <= 0;
                    if (collides && (Mathf.Abs(candidate - other.Lane) < 1.5f
                        || other.TrafficAvoiding && Mathf.Abs(candidate - other.TrafficLane) < 1.5f))
                        score -= 4;
                }
                // Strict comparison keeps the first of tied candidates, starting from -4. If no
                // candidate is clear, the current lane is kept.
                if (score > bestScore) { bestScore = score; chosen = candidate; }
            }
            rival.TrafficAvoiding = true;
            rival.TrafficLane = rival.TargetLane = chosen;
            rival.DecisionTime = .2f;
            // While still overlapping the threat, speed is capped at threat speed + √(28·gap),
            // matching braking at 14 per second squared. A gap of 7 allows 14 above the threat.
            if (Mathf.Abs(rival.Lane - threat.Lane) < threatBody.x + threatRider.x + .25f)
            {
                float rearGap = threat.Distance - rival.Distance - threatBody.y - threatRider.y - RashVehicleContacts.BikeCenter - 2;
                rival.TrafficSpeedLimit = Mathf.Max(0, threat.Speed) + Mathf.Sqrt(28 * Mathf.Max(0, rearGap));
            }
        }
    }
}
