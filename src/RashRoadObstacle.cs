using UnityEngine;

public sealed class RashRoadObstacle {
    public enum EffectKind { Solid, Slippery, Ramp }
    public bool Pylon { get {
        return this.NativeModel == 117 || this.NativeModel == 118; } }
    public float SlipDuration { get {
        return this.SlipSeconds >= 0f ? this.SlipSeconds :
            this.NativeType >= 11 && this.NativeType <= 13 ? .25f : .5f; } }
    public EffectKind Effect;
    public int NativeType = -1, NativeModel = -1;
    public bool Active = true;
    public float SlipSeconds = -1f, SlipGrip = .35f, SlipDrift = 2f;
    public float Distance, Lane, Radius;
    public string Name;
    public bool Breakable, Broken;
    public const float FlightEnd = 1.35f;
    public float FallTime;
    public RashRampVisual RampVisual;

    public static EffectKind NativeEffect(int type) {
        if (type >= 0 && type <= 3
            || type >= 11 && type <= 13) return EffectKind.Slippery;
        if (type >= 4 && type <= 8 || type == 10) return EffectKind.Ramp;
        return EffectKind.Solid;
    }

    public bool Intersects(float fromDistance, float fromLane,
        float toDistance, float toLane) {
        if (this.Broken || !this.Active) return false;
        Vector2 start = new Vector2(fromLane, fromDistance);
        Vector2 end = new Vector2(toLane, toDistance);
        Vector2 point = new Vector2(this.Lane, this.Distance);
        Vector2 motion = end - start;
        // Closest point on the segment; a near-zero motion tests only the start point.
        float fraction = motion.sqrMagnitude > 1e-4f
            ? Mathf.Clamp01(Vector2.Dot(point - start, motion) / motion.sqrMagnitude)
            : 0f;
        // The .45 margin stands for the rider's own width.
        return (start + motion * fraction - point).sqrMagnitude
            <= (this.CollisionRadius + .45f) * (this.CollisionRadius + .45f);
    }

    /// <summary>
    /// Breakable objects get an enlarged radius, never below 1.25, or 2.8 for models 145 and 146.
    /// </summary>
    public float CollisionRadius { get { return this.Breakable
            ? Mathf.Max(this.Radius * 1.7f, NativeModel == 145
                || NativeModel == 146 ? 2.8f : 1.25f) : this.Radius; } }
    /// <summary>
    /// A rider below this height still strikes the object while airborne.
    /// </summary>
    public bool AirStrike(float height) {
        return NativeModel == 145 || NativeModel == 146
            ? height < 8f
            : height < .35f;
    }

    public float ImpactSpeed { get; private set; }
    public float ImpactSide { get; private set; }
    public bool LaunchSign { get { return !this.Pylon && NativeModel != 326
                && NativeModel != 327; } }

    public void Break(float speed = 20f, float side = 0f) {
        // Breaks only once; later calls keep the first impact.
        if (!this.Breakable || this.Broken) return;
        this.Broken = true; this.FallTime = 0f;
        ImpactSpeed = Mathf.Abs(speed); ImpactSide = Mathf.Clamp(side, -1f, 1f);
    }

    public void SampleFlight(out float along, out float across,
        out float height, out float pitch) {
        float power = Mathf.InverseLerp(0f, 55f, ImpactSpeed);
        // A speed of 55 or more stretches the rise to .8 s; at rest it is .43 s.
        float riseEnd = Mathf.Lerp(.43f, .8f, power);
        float rise = Mathf.Clamp01(FallTime / riseEnd);
        float rebound = Mathf.Clamp01((FallTime - riseEnd) / .28f);
        float travel = Mathf.Clamp01(FallTime / FlightEnd);
        // Eases out and reaches full length at FlightEnd: 15 units at full power.
        along = Mathf.Lerp(2f, 15f, power) * travel * (2f - travel);
        across = ImpactSide * along * .15f;
        // The main arc peaks halfway through the rise, followed by a small bounce over .28 s.
        height = 4f * rise * (1f - rise) * Mathf.Lerp(.45f, 2.6f, power)
            + 4f * rebound * (1f - rebound) * Mathf.Lerp(.1f, .4f, power);
        pitch = 90f * rise - 48f * rebound * (1f - rebound);
    }
}

/// <summary>
/// Tracks a rider's slip and the short grace periods after touching hazards.
/// </summary>
public sealed class RashHazardMotion {
    public float Remaining { get; private set; }
    public float Grace { get; private set; }
    private float slipGrip = .35f, slipDrift = 2f, side, age, rampGrace;
    public float Grip { get { return Remaining > 0f ? this.slipGrip : 1f; } }

    public void Reset() {
        Grace = Remaining = age = rampGrace = 0f; side = 1f;
    }
    public bool Touch(RashRoadObstacle obstacle, float lane) {
        if (!obstacle.Active || obstacle.Broken) return false;
        if (obstacle.Effect == RashRoadObstacle.EffectKind.Ramp) {
            // Ramps have their own one-second grace, separate from other hazards.
            if (this.rampGrace > 0f) return false;
            this.rampGrace = 1f;
            return true;
        }
        if (this.Grace > 0f) return false;
        this.Grace = obstacle.Effect == RashRoadObstacle.EffectKind.Slippery
            ? obstacle.SlipDuration + .5f : 1f;
        if (obstacle.Effect == RashRoadObstacle.EffectKind.Slippery) {
            this.slipGrip = obstacle.SlipGrip; this.slipDrift = obstacle.SlipDrift;
            Remaining = obstacle.SlipDuration; age = 0f;
            // Drift pushes toward the rider's side of the patch centre.
            side = lane < obstacle.Lane ? -1 : 1;
        }
        return true;
    }

    public float Step(float dt, float speed) {
        Grace = Mathf.Max(0f, Grace - dt); rampGrace = Mathf.Max(0f, rampGrace - dt);
        // Age advances only while the slip lasts, so the drift returns zero once it ends.
        float time = Mathf.Min(dt, Remaining), old = age;
        age += time;
        Remaining = Mathf.Max(0f, Remaining - dt);
        // The exact integral of .6 + .4·sin(7t) over the frame, scaled by speed up to 20.
        return side * Mathf.Clamp01(speed / 20f) * slipDrift
            * ((age - old) * .6f + (Mathf.Cos(old * 7f) - Mathf.Cos(age * 7f)) * .4f / 7f);
    }
}
