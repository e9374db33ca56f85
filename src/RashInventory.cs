public sealed class RashInventory
{
    private RashWeapon held;
    private int remaining;

    public RashWeapon HeldWeapon
    {
        get { return held; }
        set
        {
            held = RashCombat.AvailableWeapon(value);
            // Limited weapons get 10 uses, None gets 0, and every other weapon gets -1 (not
            // counted).
            remaining = RashCombat.Limited(held) ? 10 : held == RashWeapon.None ? 0 : -1;
        }
    }

    public int RemainingUses { get { return remaining; } }

    public void Restore(RashWeapon weapon, int uses, bool tracked)
    {
        HeldWeapon = weapon;
        // A restored count is clamped to 1..10 and applies only to tracked, limited weapons.
        if (tracked && RashCombat.Limited(held)) remaining = UnityEngine.Mathf.Clamp(uses, 1, 10);
    }

    public bool Use(RashWeapon weapon)
    {
        if (held != weapon || !RashCombat.Limited(weapon)) return false;
        // Returns true only when the last use drops the weapon. Unlimited weapons never decrement.
        if (--remaining <= 0)
        {
            HeldWeapon = RashWeapon.None;
            return true;
        }
        return false;
    }
}
