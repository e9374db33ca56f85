using System;
using UnityEngine;

// Persistent career totals, stored with the player's profile.
[Serializable] public sealed class RashLifetimeStats {
    public double milesDriven;
    public int racesCompleted, hitsLanded, hitsReceived, wrecks, busted;
    public void Validate() {
        // Math.Max(0, NaN) returns NaN, so NaN and infinity have to be caught first.
        if (double.IsNaN(milesDriven) || double.IsInfinity(milesDriven)) milesDriven = 0;
        milesDriven = Math.Max(0, milesDriven);
        racesCompleted = Math.Max(0, racesCompleted);
        hitsLanded = Math.Max(0, hitsLanded);
        hitsReceived = Math.Max(0, hitsReceived);
        wrecks = Math.Max(0, wrecks);
        busted = Math.Max(0, busted);
    }
}

[Serializable] public sealed class RashPlayerProfile {
    public const string AutoKey = "RASH_PLAYER_V1";
    public const string NameCharacters = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.!?+";
    public string name = "PLAYER A";
    public int riderColor, bikeColor;
    public bool vibrationDisabled;
    public RashLifetimeStats stats = new();

    /// <summary>
    /// Input is uppercased, and characters outside NameCharacters are dropped without counting
    /// toward the 10-character limit. Trailing spaces are trimmed, and an empty or all-space result
    /// falls back to the default name.
    /// </summary>
    public static string CleanName(string value) {
        string cleaned = "";
        string source = (value ?? "").ToUpperInvariant();
        foreach (char c in source)
            if (NameCharacters.IndexOf(c) >= 0 && cleaned.Length < 10) cleaned += c;
        return string.IsNullOrWhiteSpace(cleaned) ? "PLAYER A" : cleaned.TrimEnd();
    }
    public void Validate() {
        name = CleanName(name);
        // Out-of-range colour indices are clamped into the palette instead of rejected.
        riderColor = Mathf.Clamp(riderColor, 0, RashOptions.Colors.Length - 1);
        bikeColor = Mathf.Clamp(bikeColor, 0, RashOptions.Colors.Length - 1);
        if (stats == null) stats = new(); stats.Validate();
    }
    public static RashPlayerProfile Read(bool persist) {
        RashPlayerProfile value = null;
        // When persist is false, stored data is never read and defaults are returned. Malformed
        // JSON also gives defaults.
        if (persist && PlayerPrefs.HasKey(AutoKey))
            try { value = JsonUtility.FromJson<RashPlayerProfile>(PlayerPrefs.GetString(AutoKey)); }
            catch (ArgumentException) { }
        if (value == null) value = new(); value.Validate(); return value;
    }
    public void Save(bool persist) {
        // Validating before writing means the stored JSON always holds cleaned values.
        Validate();
        if (persist) { PlayerPrefs.SetString(AutoKey, JsonUtility.ToJson(this)); PlayerPrefs.Save(); }
    }
}
