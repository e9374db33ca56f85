/// <summary>
/// None comes first, so the default value is no weapon.
/// </summary>
public enum RashWeapon {
	None, Club, Chain, Crowbar, CattleProd, OilCan, Nunchuks, Mace
}

public enum RashInputFamily { Keyboard, Xbox, PlayStation, Genesis }

public enum RashStrike { Punch, Kick, Backhand, Weapon }

public static class RashRenderBenchmarkControl {
	/// <summary>
	/// Process-wide flag, false until set.
	/// </summary>
	public static bool SuppressMirrors;
}
