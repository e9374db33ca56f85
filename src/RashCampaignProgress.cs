using System;

public sealed class RashCampaignProgress {
    /// <summary>
    /// Best placing per level (5) and country (7), where 0 means none.
    /// </summary>
    readonly int[,] best = new int[5, 7];
    public int Version { get; private set; }
    public int AdviserGrudge { get; private set; }
    public int CompletedScenes { get; private set; }
    public bool ClearSceneShown(int level) {
        // Shift binds looser than minus, so this is bit level−1, covering 5 bits (mask 0x1f).
        return (CompletedScenes & (1 << Math.Clamp(level, 1, 5) - 1)) != 0;
    }
    public void MarkClearScene(int level) {
        CompletedScenes |= 1 << Math.Clamp(level, 1, 5) - 1; Version++;
    }
    public void RecordAdviserContact(int provoked) {
        // Decays by one per contact, then ORs in the new value. For example, 3 with provoked 0
        // becomes 2, and 2 with provoked 1 becomes 3.
        AdviserGrudge = Math.Max(AdviserGrudge - 1, 0) | provoked;
    }
    /// <summary>
    /// Qualified means a best place of 1–3. The country is not clamped and must be 0–6.
    /// </summary>
    public bool Qualified(int level, int country) { return best[Math.Clamp(level - 1, 0, 4), country] is > 0 and <= 3; }
    public void Record(int level, int country, int place) {
        if (place < 1 || place > 16) return;
        int r = Math.Clamp(level - 1, 0, 4);
        // Keeps the lowest place. Version changes only on improvement.
        if (best[r, country] == 0 || place < best[r, country]) { best[r, country] = place; Version++; }
    }
    public int[] Export() {
        // Row-major layout, level×7 + country. Restore reads the same layout.
        int[] result = new int[35];
        for (int r = 0; r < 5; r++) for (int c = 0; c < 7; c++) result[r * 7 + c] = best[r, c];
        return result;
    }
    public void Restore(int[] values, int grudge = 0, int completedScenes = 0) {
        for (int r = 0; r < 5; r++) for (int c = 0; c < 7; c++) {
            // A null or wrongly sized array clears everything, and values outside 1–16 are
            // dropped.
            int value = values != null && values.Length == 35 ? values[r * 7 + c] : 0;
            best[r, c] = value >= 1 && value <= 16 ? value : 0;
        }
        AdviserGrudge = Math.Clamp(grudge, 0, 3);
        CompletedScenes = completedScenes & 0x1f; Version++;
    }
    public bool Complete(int level) {
        foreach (int c in RashCampaignRules.Get(level).countries) if (!Qualified(level, c)) return false;
        return true;
    }
    public bool WorldTourComplete { get { return Complete(5); } }
    public static bool Available(int country, int level) {
        return Array.IndexOf(RashCampaignRules.Get(level).countries, country) >= 0;
    }
    public int FirstUnqualified(int level) {
        foreach (int country in RashCampaignRules.Get(level).countries)
            if (!Qualified(level, country)) return country;
        // When every country is qualified, the first one is returned.
        return RashCampaignRules.Get(level).countries[0];
    }
    public int NextUnqualified(int country, int level) {
        int[] rotation = RashCampaignRules.Get(level).countries;
        int index = Array.IndexOf(rotation, country);
        for (int step = 1; step <= rotation.Length; step++) {
            // An unknown country starts the scan at rotation[0]. Otherwise the current country is
            // checked last.
            int candidate = rotation[(Math.Max(index, -1) + step) % rotation.Length];
            if (!Qualified(level, candidate)) return candidate;
        }
        return Next(country, level);
    }
    public static int Next(int country, int level, int direction = 1) {
        int[] rotation = RashCampaignRules.Get(level).countries;
        int index = Array.IndexOf(rotation, country);
        if (index < 0) return rotation[0];
        // Wraps both ways, so from index 0 a direction of −1 gives the last country.
        return rotation[(index + direction + rotation.Length) % rotation.Length];
    }
    /// <summary>
    /// An unknown country gives IndexOf −1, so the result is 0.
    /// </summary>
    static readonly int[] TestOrder = { 0, 1, 2, 3, 4, 6, 5 };
    public static int Next(int country) { return TestOrder[(Array.IndexOf(TestOrder, country) + 1) % TestOrder.Length]; }
}
