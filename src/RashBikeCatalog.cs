using System;
using UnityEngine;

/// <summary>
/// Catalog data and the stat maths derived from it. Engine[0] is a gear count, Engine[1..] hold
/// per-gear values, and Engine[7 + gear] holds gear thresholds in table units.
/// </summary>
public static class RashBikeCatalog
{
    public const float AccelerationPacing = 628f / 1000f;
    public const float TopSpeedBonus = 4.761905f;

    [Serializable] public sealed class Bike
    {
        public int index, category, price, horsepower, pounds, nitro, sourceEngine, kg, mph, peakRpm, wheelbaseMm;
        public string name, description, engineDescription;
        public int[] engine, handling;
    }
    [Serializable] public sealed class Library
    {
        public Bike[] bikes;
        public int[] upgradeCoefficients, payouts, levelMultipliers;
    }
    public sealed class Stats
    {
        public int[] Engine, Handling;
        /// <summary>
        /// Uses the last threshold, Engine[7 + gear count]. Table units convert to speed by
        /// 58/12100, the inverse of the conversion in Acceleration.
        /// </summary>
        public float MaxSpeed { get { return Engine[7 + Engine[0]] * 58f / 12100f + TopSpeedBonus; } }
        public float Steering { get { return Mathf.Clamp(Handling[4] / 2048f * Handling[3] / 32f * 350f / Handling[0], .55f, 1.8f); } }
        public float Response { get { return Handling[3] / 32f * 350f / Handling[0]; } }
        public float Centering { get { return Handling[2] / 24f; } }
        public float Slip { get { return Handling[1] / 224f * .9f; } }
        public int Nitro { get { return Handling[7]; } }
        public float Acceleration(float speed)
        {
            float tabular = speed * 12100f / 58f;
            int gear = 0;
            while (gear < Engine[0] && tabular >= Engine[7 + gear]) ++gear;
            return Engine[1 + gear] * 19f / 34f * AccelerationPacing;
        }
    }

    static Library data;
    public static Library Data { get { return data ?? (data = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Shop/catalog").text)); } }
    /// <summary>
    /// An out-of-range index gives the first or last of the 15 bikes instead of throwing.
    /// </summary>
    public static Bike Get(int index) { return Data.bikes[Mathf.Clamp(index, 0, 14)]; }
    public static Stats Build(int index, int upgrades)
    {
        var b = Get(index);
        Stats s = new Stats { Engine = (int[])b.engine.Clone(), Handling = (int[])b.handling.Clone() };
        // Adds about 5% (3276/65536) to every entry except the gear count, so thresholds and top
        // speed rise as well. The shift floors: 1000 becomes 1049.
        if ((upgrades & 1) != 0) for (int i = 1; i < s.Engine.Length; ++i) s.Engine[i] += s.Engine[i] * 3276 >> 16;
        // Runs before bit 2, so bit 2's 10% cut applies to the value after this quarter cut.
        if ((upgrades & 4) != 0) s.Handling[1] -= s.Handling[1] * 16384 >> 16;
        if ((upgrades & 2) != 0)
        {
            s.Handling[0] -= s.Handling[0] * 6553 >> 16;
            s.Handling[2] -= s.Handling[2] * 6553 >> 16;
            s.Handling[3] += s.Handling[3] * 6553 >> 16;
            s.Handling[1] -= s.Handling[1] * 6553 >> 16;
        }
        return s;
    }
    public static int UpgradePrice(int bike, int upgrade)
    {
        // Upgrade 3 costs the same on every bike.
        if (upgrade == 3) return Data.upgradeCoefficients[3] * 10;
        // Price/10 times a 16.16 fraction, then times 10, so the result is a multiple of 10. With
        // price 20000 and coefficient 6553: 2000*6553>>16 = 199, giving 1990.
        return (Get(bike).price / 10 * Data.upgradeCoefficients[upgrade] >> 16) * 10;
    }
    public static int Prize(int place, int level)
    {
        if (place < 1 || place > 15) return 0;
        // Payouts are indexed by place directly, and levels 1..5 map to multipliers 0..4.
        return Data.payouts[place] * Data.levelMultipliers[Mathf.Clamp(level - 1, 0, 4)];
    }
}
