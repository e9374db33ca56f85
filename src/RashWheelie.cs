using UnityEngine;

public static class RashWheelie
{
    /// <summary>
    /// The armed latch resolves once, after 3 s or above 1 mph; dropping drive, stopping, reaching
    /// 60 mph or passing 5 s then ends it.
    /// </summary>
    public static float GridAmount(float mph, float raceTime, bool drive, ref bool armed, ref bool active)
    {
        if (armed && (raceTime > 3 || mph > 1)) { active = drive && raceTime <= 3; armed = false; }
        if (!drive || mph <= 1 || mph >= 60 || raceTime > 5) active = false;
        return active ? Amount(mph) : 0;
    }

    /// <summary>
    /// At 4 mph this gives 0.5.
    /// </summary>
    public static float Amount(float mph)
    {
        return mph <= 0 || mph >= 60 ? 0 :
            Mathf.SmoothStep(0, 1, mph / 8) * Mathf.SmoothStep(0, 1, (60 - mph) / 12);
    }
}
