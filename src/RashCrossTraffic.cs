using System.Collections.Generic;
using UnityEngine;
// Cross traffic occasionally crosses a prepared face-on grind-hit lane. The
// player survives; the car finishes its normal crossing. In mm13 its
// wreckage is the vehicle `PlayerBike` vaults, and the car is not propelled
// in the player's direction of travel. No grade lane through a junction makes
// a face-on approach survivable.
public sealed class RashCrossTraffic
{
    public sealed class Car
    {
        public float Distance, Lane, PreviousLane, Direction, TargetLane;
        public bool Active, Passed, Wrecked, EngineDamaged;
        public int NativeType, PaintIndex;
    }
    private readonly RashTrafficCatalog.Pool fleetPool = new RashTrafficCatalog.Pool();
    public readonly List<Car> Cars = new List<Car>();
    public RashCrossTraffic() { Configure(); }
    public void Configure()
    {
        Cars.Clear();
        for (int i = 0; i < RashCourse.Intersections.Length; i++)
        {
            // Only even-numbered intersections get a car.
            if (i % 2 != 0) continue;
            Cars.Add(new Car
            {
                Distance = RashCourse.Intersections[i] + CrossLaneOffset(i % 4 == 0 ? 1f : -1f, RashCountryCatalog.Get(RashCourse.CountryIndex).leftTraffic),
                Direction = i % 4 == 0 ? 1f : -1f,
                TargetLane = i % 3 == 0 ? 0f : i % 3 == 1 ? -4f : 4f
            });
        }
        Reset();
    }
    public static float CrossLaneOffset(float direction, bool leftTraffic)
    {
        // Places the car just to one side of the junction centre along the course. Which side
        // depends on its direction and on left-hand traffic; the distance is half the junction
        // half-width, kept within 2.4..3.5.
        return direction * (leftTraffic ? 1f : -1f) *
            Mathf.Clamp(RashRoadGeometry.HalfJunction * .5f, 2.4f, 3.5f);
    }
    public void Reset()
    {
        foreach (Car car in Cars)
        {
            car.NativeType = fleetPool.Next(RashCourse.CountryIndex, out car.PaintIndex);
            // Each car starts at the exit opposite its travel, at most 42 lanes out.
            float exit = Mathf.Min(42f, KickstandIsleDetail.CrossingLimit(car.Distance, -car.Direction));
            car.Lane = car.PreviousLane = -car.Direction * exit;
            car.EngineDamaged = car.Active = car.Passed = car.Wrecked = false;
            // On the Isle of Man a junction whose exit lies within half road width + 6 of either
            // side is marked passed, so its car never activates.
            if (KickstandIsleOfMan.IsActive && (KickstandIsleDetail.CrossingLimit(car.Distance, -1f) < RashCourse.HalfWidth(car.Distance) + 6f || KickstandIsleDetail.CrossingLimit(car.Distance, 1f) < RashCourse.HalfWidth(car.Distance) + 6f))
                car.Passed = true;
        }
    }
    public void Step(float dt, float distance, float playerSpeed = 58f)
    {
        foreach (Car car in Cars)
        {
            car.PreviousLane = car.Lane;
            float exit = Mathf.Min(42f, KickstandIsleDetail.CrossingLimit(car.Distance, -car.Direction));
            float targetLane = -car.Direction * exit;
            // Seconds the car needs to reach TargetLane at 12 per second, multiplied by player
            // speed (at least 20), clamped to 70..260. Example: 42 lanes away gives 3.5 s, and 3.5
            // * 58 = 203 ahead.
            float warning = Mathf.Clamp(Mathf.Abs((targetLane - car.TargetLane) / 12f) * Mathf.Max(20f, playerSpeed), 70f, 260f);
            // Activation window: from the warning distance before the junction to 30 past it.
            // Passed blocks any reactivation.
            if (!car.Passed && distance > car.Distance - warning && distance < car.Distance + 30f)
                car.Active = true;
            // Wrecked cars stop moving but keep Active, so HitTime still tests them.
            if (!car.Active || car.Wrecked) continue;
            car.Lane += car.Direction * 12f * dt;
            bool exited = KickstandIsleOfMan.IsActive
                ? car.Lane * car.Direction > KickstandIsleDetail.CrossingLimit(car.Distance, car.Direction)
                : Mathf.Abs(car.Lane) > 48f;
            if (exited) { car.Active = false; car.Passed = true; }
        }
    }
    public static bool Hits(Car car, float oldZ, float oldLane, float z, float lane)
    { return HitTime(car, oldZ, oldLane, z, lane, out _); }
    public static bool HitTime(Car car, float oldZ, float oldLane, float z, float lane, out float contact,
        float oldHeight = 0f, float height = 0f)
    {
        contact = 0f;
        // An inactive car never hits and contact stays 0.
        if (!car.Active) return false;
        // mm13 ray-casts the user's swept bike vertical beam against the
        // entity's static box for the whole colliding frame. Only the trigger
        // activates the lane; no through-frame endpoint test belongs here.
        return RashVehicleContacts.BikeHit(car.NativeType, true, car.Direction,
            new Vector2(oldLane - car.PreviousLane, oldZ - car.Distance),
            new Vector2(lane - car.Lane, z - car.Distance), oldHeight, height, out contact);
    }
}
