using UnityEngine;
// Owns one prepared lethal contact until the real mm13 strike.
public sealed class RashCrashFlight
{
    internal Vector2? BodyHitAt;
    public Vector2 Offset;
    public float Height;
    public bool Dazed;
    internal RashTraffic.Car ImpactCar;
    internal RashCrossTraffic.Car ImpactCrossCar;
    internal bool HeadOnVault, RearStop, BackwardTip;
    internal float ClosingSpeed;
    internal bool FinishPileup, WreckBlast;

    internal bool HasVehicle => ImpactCar != null || ImpactCrossCar != null;

    // mm13's pair of broken vehicles catches an oncoming Superbike. `struck`
    // selects the sideways wreckage; `side` is the player's fixed side.
    internal static RashCrashFlight FinishContact(float closing, float side, bool struck)
    {
        // Closing speed maps to 0..1 between 4 and 48, eased at both ends; at 4 or below there is
        // no pileup and the result is null. Example: closing 26 gives amount .5, so Offset is
        // (side * 2.55, 9 struck or 7 otherwise) and Height is 1.975 struck.
        float amount = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4f, 48f, closing));
        if (amount <= 0f) return null;
        return new RashCrashFlight
        {
            FinishPileup = true, ClosingSpeed = closing,
            Offset = new Vector2(side * Mathf.Lerp(.8f, 4.3f, amount), Mathf.Lerp(2f, struck ? 16f : 12f, amount)),
            Height = Mathf.Lerp(.55f, struck ? 3.4f : 2.7f, amount),
        };
    }
    /// <summary>
    /// Offset.y is negative, so the flight goes back against travel: speed * .32 clamped to 12..24,
    /// so speed 50 gives -16 and anything up to 37.5 gives -12.
    /// </summary>
    public static RashCrashFlight HeadOn(float speed) => new RashCrashFlight { Offset = new Vector2(1.5f, -Mathf.Clamp(speed * .32f, 12f, 24f)), Height = 2.2f, Dazed = true };
    public static RashCrashFlight OverRoof(float speed) => new RashCrashFlight { Offset = new Vector2(1.5f, Mathf.Clamp(speed * .28f, 12f, 22f)), Height = 4.6f, Dazed = false };
    // mm13 leaves opposing traffic whole: the bike's tyre bulges the surface
    // upward and carries it clear instead of displaying a wrecked car.
    internal static RashCrashFlight Crossing(RashCrossTraffic.Car car, float speed, bool trackRagdoll, float relativeLane = 0f)
    { return trackRagdoll
        ? new RashCrashFlight { ImpactCrossCar = car, HeadOnVault = relativeLane * car.Direction >= RashVehicleContacts.VehicleHalf(car.NativeType, true).x - .15f, ClosingSpeed = Mathf.Sqrt(speed * speed + 144f), Offset = new Vector2(car.Direction * 2f, Mathf.Clamp(speed * .23f, 3f, 12f)), Height = 2.5f }
        : OverRoof(speed); }
    // A standing or slower car is overtaken by mm13's propelled bike-and-rider
    // pair; relative speed still chooses the grounded or airborne path.
    public static RashCrashFlight Highway(RashTraffic.Car car, float speed,
        float beforeZ, float beforeLane, float hitZ, float hitLane, float contact,
        bool trackRagdoll = false)
    {
        // Car position is interpolated to the contact fraction of the frame, so dZ is the
        // bike-to-car gap at the moment of touch.
        float dZ = hitZ - Mathf.Lerp(car.PreviousDistance, car.Distance, contact);
        Vector2 half = RashVehicleContacts.VehicleHalf(car.NativeType, false);
        // The bike started outside the car's half width from its starting lane yet overlaps it
        // lengthwise, so it came in from the side rather than along the lane.
        bool arrivedElsewhere = Mathf.Abs(beforeLane - car.StartLane) > half.x
            && Mathf.Abs(dZ + RashVehicleContacts.BikeCenter) < half.y + RashVehicleContacts.BikeHalf.y - .02f;
        // Without ragdoll tracking, only a side arrival or an oncoming car (negative Speed) makes
        // a flight; a same-direction hit returns null.
        if (!trackRagdoll)
            return arrivedElsewhere ? OverRoof(speed)
                : car.Speed < 0f ? HeadOn(speed - car.Speed) : null;
        float closing = speed - car.Speed;
        // Vault when the bike centre lies on the side of the car that it is facing.
        bool vault = !arrivedElsewhere && (dZ + RashVehicleContacts.BikeCenter) * (car.FacingSpeed < 0f ? -1f : 1f) > 0f;
        bool rearStop = !arrivedElsewhere && !vault && dZ < 0f;
        // Flight goes toward whichever side of the car's lane the bike hit; equal lanes go right.
        float direction = hitLane >= car.Lane ? 1f : -1f;
        // mm13's Superbike enters from the left and a tailgate stop is
        // face-first in the rider heap; oncoming cars are thrown over.
        return new RashCrashFlight
        { ImpactCar = car, ClosingSpeed = closing, HeadOnVault = vault, RearStop = rearStop,
            Offset = new Vector2(direction * (rearStop ? 1.7f : arrivedElsewhere ? 3.5f : .65f), rearStop ? .35f : vault ? Mathf.Clamp(closing * .24f, 5f, 11f) : Mathf.Clamp(closing * .22f, 3.5f, 12f)),
            Height = rearStop ? .4f : vault ? 2.2f : Mathf.Lerp(1.3f, 2.3f, Mathf.InverseLerp(12f, 54f, closing))
        };
    }
}
