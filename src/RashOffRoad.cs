using UnityEngine;

/// Off-road speed floor and the decay toward it. Footpaths on the island
/// course use their own floor and a gentler drag.
public static class RashOffRoad
{
    /// <summary>
    /// Speeds above the floor decay toward it. Speeds at or below it are never raised.
    /// </summary>
    public const float SpeedFloor = 34.761906f;
    public const float Deceleration = 9.375f;
    public static bool Pavement(float distance, float lane)
    {
        // Footpaths count only while the island course is active.
        return KickstandIsleOfMan.IsActive
            && KickstandIsleVillage.WalkHeight(distance, lane, float.NegativeInfinity)
                > float.NegativeInfinity;
    }

    public static float Floor(float distance, float lane)
    {
        return Pavement(distance, lane) ? 55f : SpeedFloor;
    }

    public static float Drag(float distance, float lane)
    {
        // 120 * 320 / 16384 = 2.34375 per second, a quarter of the road-edge 9.375.
        return Pavement(distance, lane) ? 120f * 320f / 16384f : Deceleration;
    }

    public static float Step(float speed, float dt, float distance, float lane)
    {
        float floor = Floor(distance, lane);
        // A negative dt is treated as zero, since MoveTowards would otherwise push speed away from
        // the floor. Example: 60 off-road with dt 0.1 gives 59.0625.
        return speed <= floor ? speed : Mathf.MoveTowards(speed, floor, Mathf.Max(0f, dt) * Drag(distance, lane));
    }

    /// <summary>
    /// Same decay without the footpath check.
    /// </summary>
    public static float Step(float speed, float dt)
    {
        return speed <= SpeedFloor ? speed : Mathf.MoveTowards(speed, SpeedFloor, Mathf.Max(0f, dt) * Deceleration);
    }
}
