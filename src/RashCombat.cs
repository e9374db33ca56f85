using System;

public static class RashCombat
{
    public const float StunDuration = 3.0f;
    public const float StealWindow = 0.12f;
    public const float WeaponAnimationSpeed = 1.5f;
    public const float WeaponImpactTime = 0.41666666f;
    /// <summary>
    /// 0.41666666 / 1.5 ≈ 0.278 s after the swing starts.
    /// </summary>
    public const float WeaponHitDelay = WeaponImpactTime / WeaponAnimationSpeed;
    public const int WeaponCount = 8;
    public const int NativeMaxStamina = 2560;
    /// <summary>
    /// Q8 fixed point, with 0x0800 = 2048 meaning 8.0.
    /// </summary>
    public const int DefaultStrengthQ8 = 0x0800;
    /// <summary>
    /// 2.34375% of NativeMaxStamina is 60 of its 2560 units.
    /// </summary>
    public const float StaminaRecoveryPerSecond = 2.34375f;

    public static readonly string[] Names =
    {
        "NATASHA", "BELLADONNA", "IKIRA", "SERGIO", "SCAB BOY", "BIFF",
        "PEARL", "SVEN", "JORG", "RHONDA", "AXLE", "ODIE", "LUCKY LUC", "SLIM",
    };

    /// <summary>
    /// Holds 14 entries, as many as Names.
    /// </summary>
    public static readonly RashWeapon[] Loadouts =
    {
        RashWeapon.None, RashWeapon.Club, RashWeapon.None, RashWeapon.Club,
        RashWeapon.Club, RashWeapon.None, RashWeapon.Chain, RashWeapon.Crowbar,
        RashWeapon.Chain, RashWeapon.None, RashWeapon.Chain, RashWeapon.Crowbar,
        RashWeapon.OilCan, RashWeapon.Club,
    };

    public static bool FemaleVoice(string name)
    {
        // Exact, case-sensitive match against the uppercase names.
        return name == "NATASHA" || name == "BELLADONNA" || name == "PEARL" || name == "RHONDA";
    }

    public static bool UsesBeltHolder(RashWeapon weapon) { return weapon == RashWeapon.Club || weapon == RashWeapon.Crowbar; }
    private static readonly RashWeapon[] available = { RashWeapon.None, RashWeapon.Club, RashWeapon.Crowbar };
    public static RashWeapon AvailableWeapon(RashWeapon weapon) { return UsesBeltHolder(weapon) ? weapon : RashWeapon.None; }
    public static RashWeapon CycleWeapon(RashWeapon current, int direction)
    {
        int index = Array.IndexOf(available, AvailableWeapon(current));
        // Math.Sign makes any direction a single step, wrapping both ways. The index is never -1
        // because AvailableWeapon only returns members of available.
        return available[(index + Math.Sign(direction) + available.Length) % available.Length];
    }
    public static bool Limited(RashWeapon weapon) { return weapon == RashWeapon.Mace || weapon == RashWeapon.CattleProd || weapon == RashWeapon.OilCan; }
    public static bool Stuns(RashWeapon weapon) { return weapon == RashWeapon.Mace || weapon == RashWeapon.CattleProd; }
    public static float WeaponClipDuration(RashWeapon weapon)
    {
        switch (weapon)
        {
            case RashWeapon.OilCan: return 45.0f / 60;
            case RashWeapon.Nunchuks:
            case RashWeapon.Mace:
                return 50.0f / 60;
            case RashWeapon.Chain: return 46.0f / 60;
            // Frame counts at 60 fps, e.g. 67/60 ≈ 1.117 s, or 0.744 s after WeaponAnimationSpeed.
            default: return 67.0f / 60;
        }
    }
    public static float WeaponSwingDuration(RashWeapon weapon) { return WeaponClipDuration(weapon) / WeaponAnimationSpeed; }

    public static float NativeWeaponDamage(int weaponId, int strengthQ8 = DefaultStrengthQ8)
    {
        int baseDamage, factor;
        switch (weaponId)
        {
            case 1: baseDamage = 40; factor = 0xD0; break;
            case 2: baseDamage = 48; factor = 0xB0; break;
            case 3: baseDamage = 40; factor = 0x0100; break;
            case 4: baseDamage = 40; factor = 0x00; break;
            case 5: baseDamage = 48; factor = 0x0100; break;
            case 6: baseDamage = 0; factor = 0x00; break;
            case 7: baseDamage = 48; factor = 0x80; break;
            default: baseDamage = 25; factor = 0x0100; break;
        }
        // * binds tighter than >>, and shifting a negative value rounds toward negative infinity,
        // so the negated result rounds up. Id 1 at 2048: -81920>>8 = -320, *208 >>8 = -260, giving
        // 260*400/2560 = 40.625%.
        return -((-baseDamage * strengthQ8 >> 8) * factor >> 8) * 4 * 100.0f / NativeMaxStamina;
    }

    public static string WeaponName(RashWeapon weapon)
    {
        switch (weapon)
        {
            case RashWeapon.Club: return "BILLY CLUB";
            case RashWeapon.Chain: return "CHAIN";
            case RashWeapon.Crowbar: return "METAL PIPE";
            case RashWeapon.CattleProd: return "CATTLE PROD";
            case RashWeapon.OilCan: return "OIL CAN";
            case RashWeapon.Nunchuks: return "NUNCHUCKS";
            case RashWeapon.Mace: return "MACE";
            default: return "NO WEAPON";
        }
    }

    public static float StrikeDamage(RashStrike strike, RashWeapon weapon)
    {
        // A kick is a fixed 44, not taken from the native table.
        if (strike == RashStrike.Kick) return 44;
        // A backhand always scores as a club, whatever is held.
        return Damage(strike == RashStrike.Backhand ? RashWeapon.Club : weapon);
    }

    public static float Damage(RashWeapon weapon)
    {
        switch (weapon)
        {
            case RashWeapon.Club:
            case RashWeapon.Crowbar:
                // Club and Crowbar share native id 1.
                return NativeWeaponDamage(1);
            case RashWeapon.Chain: return NativeWeaponDamage(2);
            case RashWeapon.CattleProd: return NativeWeaponDamage(7);
            case RashWeapon.OilCan: return 0;
            case RashWeapon.Mace: return NativeWeaponDamage(4);
            case RashWeapon.Nunchuks: return NativeWeaponDamage(5);
            // Id 0 falls to the native default, 25 base, giving 31.25.
            default: return NativeWeaponDamage(0);
        }
    }
}
