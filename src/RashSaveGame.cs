using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

// Manual save snapshot, stored inside a versioned envelope that carries
// a SHA-256 digest of its payload.
public static class RashSaveGame {
    public const string Key = "RASH_MANUAL_SAVE_V1";
    [Serializable] public sealed class Snapshot {
        public int version = 1;
        public int country, level = 1, weapon;
        public bool weaponUsesTracked;
        public int weaponUses;
        public RashGarage.SaveData garage;
        public RashPlayerProfile player;
        public int[] qualifications;
        public int adviserGrudge, completedScenes;
    }

    public static string Encode(Snapshot value) {
        string json = JsonUtility.ToJson(value);
        // The digest covers the exact payload text, and Decode re-hashes that same string.
        var envelope = new Envelope { version = 1, payload = json, sha256 = Digest(json) };
        return JsonUtility.ToJson(envelope);
    }

    public static bool Decode(string json, out Snapshot value) {
        value = null;
        try {
            var envelope = JsonUtility.FromJson<Envelope>(json);
            // A wrong version, empty payload or digest mismatch rejects the whole save.
            if (envelope == null || envelope.version != 1 || string.IsNullOrEmpty(envelope.payload) ||
                envelope.sha256 != Digest(envelope.payload)) return false;
            value = JsonUtility.FromJson<Snapshot>(envelope.payload);
        } catch (ArgumentException) { return false; }
        // Accepted ranges: cash 0–327670, bike 0–14, upgrades 0–15, country 0–6, level 1–5, weapon
        // 0–7.
        if (value == null || value.version != 1 || value.garage == null || value.garage.version != 1 ||
            value.garage.cash < 0 || value.garage.cash > 327670 ||
            value.garage.bike < 0 || value.garage.bike > 14 ||
            value.garage.upgrades < 0 || value.garage.upgrades > 15 ||
            value.player == null || value.country < 0 || value.country > 6 ||
            value.level < 1 || value.level > 5 || value.weapon < 0 || value.weapon >= 8) {
            value = null; return false;
        }
        // Limited weapons need 1–10 uses. Other weapons must store 0 for weapon 0 and -1 for every
        // other weapon.
        if (value.weaponUsesTracked) {
            var weapon = (RashWeapon)value.weapon;
            if (RashCombat.Limited(weapon) ? value.weaponUses < 1 || value.weaponUses > 10
                : value.weaponUses != (value.weapon == 0 ? 0 : -1)) return false;
        }
        // The player profile is normalised only after every check has passed.
        value.player.Validate();
        return true;
    }

    private static string Digest(string value) {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
    [Serializable] private sealed class Envelope {
        public int version;
        public string payload, sha256;
    }
}

// Menu confirm and back inputs from the keyboard and the controller.
public static class RashMenuInput {
    public static bool SelectKey(KeyCode key) =>
        key == KeyCode.A || key == KeyCode.Return || key == KeyCode.KeypadEnter;
    public static bool BackKey(KeyCode key) =>
        key == KeyCode.D || key == KeyCode.Escape;
    public static bool Select(RashControllerInput input) => input.SelectPressed;
    public static bool Back(RashControllerInput input) => input.BackPressed;
}
