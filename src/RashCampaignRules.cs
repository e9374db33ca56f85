using System;
using UnityEngine;

/// <summary>Levels, opponent entries, police and performance-equivalent motorcycle values.</summary>
public static class RashCampaignRules {
    [Serializable] class Library { public Stage[] levels; public Engine[] engines; }
    [Serializable] public sealed class Engine {
        public int id; public int[] front, behind;
    }
    [Serializable] public sealed class Stage {
        public int level; public int[] countries; public Rider police; public Rider[] riders;
    }
    [Serializable] public sealed class Rider {
        public string name; public int performance, weapon, tier, behavior, voice, benchmark, address;
    }
    static RashCampaignRules.Library data;
    static RashCampaignRules.Library Data { get {
        // Loaded from Resources on first use, then cached.
        return data ?? (data = JsonUtility.FromJson<RashCampaignRules.Library>(Resources.Load<TextAsset>("RoadRash3/Campaign/rules").text));
    } }
    /// <summary>
    /// Levels are clamped to 1–5, so out-of-range values map to the first or last level.
    /// </summary>
    public static Stage Get(int level) { return Data.levels[Mathf.Clamp(level - 1, 0, 4)]; }
    /// <summary>
    /// Engine ids are clamped to 1–19.
    /// </summary>
    public static Engine Performance(int id) { return Data.engines[Mathf.Clamp(id - 1, 0, 18)]; }
    public static float Top(int id, bool behind = false) {
        var engine = Performance(id);
        int[] chart = behind ? engine.behind : engine.front;
        // chart[0] is read as a gear count, and the entry after the thresholds is scaled. For
        // example, 1210 gives 5.8 + 4.761905 ≈ 10.56.
        return chart[7 + chart[0]] * 58f / 12100f + 4.761905f;
    }
    public static RashWeapon Weapon(int id) {
        switch (id) { case 1: return RashWeapon.Club;
                      case 3: return RashWeapon.Crowbar;
                      default: return RashWeapon.None; }
    }
    public static Rider ForSlot(int level, int slot) {
        var riders = Get(level).riders;
        if (level == 1) {
            if (levelOneGrid == null) {
                // Built once and cached, ordered by RashCombat.Names. A slot with no name match
                // falls back to riders[slot].
                levelOneGrid = new Rider[14];
                for (int i = 0; i < levelOneGrid.Length; i++)
                    foreach (var rider in riders)
                        if (rider.name == RashCombat.Names[i]) {
                            levelOneGrid[i] = rider; break;
                        }
            }
            return levelOneGrid[slot] ?? riders[slot];
        }
        return riders[slot];
    }
    static Rider[] levelOneGrid;
    /// <summary>
    /// The ratio compares this slot's top value with the same slot's at level 1. Level 1 and below
    /// give 1.
    /// </summary>
    public static float PaceRatio(int level, int slot) {
        if (level <= 1) return 1;
        int baseline = ForSlot(1, slot).performance;
        return Top(ForSlot(level, slot).performance) / Top(baseline);
    }
    public static float AccelerationRatio(int level, int slot, float speed) {
        if (level <= 1) return 1;
        return GearAcceleration(ForSlot(level, slot).performance, speed) /
            GearAcceleration(ForSlot(1, slot).performance, speed);
    }
    static float GearAcceleration(int performance, float speed) {
        int[] chart = Performance(performance).front;
        float kmh = speed * 12100f / 58f; int gear = 0;
        while (gear < chart[0] && kmh >= chart[7 + gear]) gear++;
        // Max(1) keeps the ratio's divisor nonzero.
        return Mathf.Max(1, chart[1 + gear]);
    }
}
