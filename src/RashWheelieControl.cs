using UnityEngine;

// Wheelie pitch is integrated in fixed 1/120s slices, subdivided from the frame's time step.
public struct RashWheelieControl
{
    public float Angle { get; private set; }
    public float RearLiftAngle { get; private set; }
    /// <summary>
    /// Load reaches 1 at 45 degrees; steering falls to .42 at 78 degrees of wheelie or a full
    /// stoppie.
    /// </summary>
    public float Load { get { return Mathf.InverseLerp(0, 45, Angle); } }
    public float Steering { get { return Mathf.Lerp(1, .42f, Mathf.Max(Mathf.InverseLerp(0, 78, Angle), RearLiftAngle / MaxStoppie)); } }
    public float JumpBoost(float speed) { return Mathf.InverseLerp(18, 43, Angle) * Mathf.InverseLerp(5, 24, speed); }

    float pitchVelocity;
    float pullLoad;
    const float BalanceAngle = 72;
    bool aboveBalance, pulling;
    // Set for the step in which the angle first rises through the balance point.
    public bool EnteredBalancePoint { get; private set; }

    /// <summary>
    /// Returns true when the front reaches 90 degrees on the ground. dt 1/60 runs 2 slices, .05
    /// runs 6.
    /// </summary>
    public bool Step(float dt, float speed, float pull, bool braking, bool airborne, float launch, float brakeAmount = 1, float lateralStick = 0)
    {
        EnteredBalancePoint = false;
        if (dt <= 0) return false;
        float lateral = Mathf.Abs(lateralStick);
        // Hysteresis keeps stick jitter from toggling the wheelie on and off.
        bool wantsWheelie = !airborne && !braking && (pulling ? pull > .2f && lateral < pull * 1.25f : pull >= .52f && lateral <= pull * .55f);
        pulling = wantsWheelie;
        float power = speed * 2.1f;
        // Speed 10 gives power 21 and a crest of about 37 degrees; crest spans 4 to 94.
        float headroom = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2, 48, power));
        float crest = Mathf.Lerp(4, 94, headroom);
        int slices = Mathf.CeilToInt(dt * 120);
        float slice = dt / slices;
        for (int step = 0; step < slices; ++step)
        {
            float grip = pulling && speed > 1 ? Mathf.InverseLerp(.2f, .98f, pull) : 0;
            // Pull load builds at 4 per second and releases at 10.
            pullLoad = Mathf.MoveTowards(pullLoad, grip, slice * (grip > pullLoad ? 4.5f : 10));
            float arm = 130 * Mathf.Cos(Angle * Mathf.Deg2Rad);
            float command;
            if (!airborne && !braking && (pullLoad > .01f || launch > 0))
            {
                float raise = (Mathf.Max(Mathf.Min(launch * 37.5f, crest), pullLoad * crest) - Angle) * 17 - pitchVelocity * 5.8f;
                float drag = Mathf.InverseLerp(0, 0.13f, pullLoad);
                raise -= arm * .32f * drag;
                // The hold law takes over only above 54 degrees and when crest exceeds 68.
                float hold = (pullLoad - .82f) * 360 + (Angle - BalanceAngle) * 2.6f - pitchVelocity * 4.8f;
                float highPower = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(54, 70, Angle)) * Mathf.InverseLerp(68, 90, crest);
                command = Mathf.Lerp(raise, hold, highPower);
            }
            else
            {
                // Without drive the front falls at no less than 90, plus 160 when braking; in the
                // air upward pitch speed is dropped.
                command = -Mathf.Max(90, arm * 1.5f) - Mathf.Max(0, pitchVelocity) * 1.5f - (braking ? 160 : 0);
                if (airborne) pitchVelocity = Mathf.Min(0, pitchVelocity);
            }
            pitchVelocity = Mathf.Clamp(pitchVelocity + command * slice, -115, 95);
            Angle = Mathf.Clamp(Angle + pitchVelocity * slice, 0, 90);
            if (Angle <= 0 || Angle >= 90) pitchVelocity = 0;
            // Announce the first crossing once; re-arming requires dropping below 68 degrees.
            if (!aboveBalance && Angle >= BalanceAngle) { aboveBalance = true; EnteredBalancePoint = true; }
            if (Angle < 68) aboveBalance = false;
        }
        // A stoppie needs braking, ground contact, the front fully down and forward stick past
        // .18, scaled by brake amount and by speed from 1 to 9. It moves at whole-dt rates, not
        // per slice.
        float stoppie = braking && !airborne && Angle <= 0.01f ? MaxStoppie * Mathf.InverseLerp(.18f, .94f, -pull) * Mathf.Clamp01(brakeAmount) * Mathf.InverseLerp(1, 9, speed) : 0;
        RearLiftAngle = Mathf.MoveTowards(RearLiftAngle, stoppie, dt * (stoppie > RearLiftAngle ? 38 : 58));
        // A raised rear forces the wheelie angle to 0; pitch velocity is kept.
        if (RearLiftAngle > 0) Angle = 0;
        return Angle >= 90 && !airborne;
    }

    public static readonly float MaxStoppie = Mathf.Asin(.3f) * Mathf.Rad2Deg; // 17.458 degrees.
}
