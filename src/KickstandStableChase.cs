using UnityEngine;

public sealed class KickstandStableChase
{
    public const float MaxYawRate = 70;
    public float Yaw { get; private set; }
    public float PitchOffset { get; private set; }
    float yawVelocity;
    bool ready;

    /// <summary>
    /// Without a yaw, the next Step snaps Yaw to its roadYaw.
    /// </summary>
    public void Reset() { ready = false; PitchOffset = yawVelocity = 0; }
    public void Reset(float yaw) { Yaw = yaw; PitchOffset = yawVelocity = 0; ready = true; }

    // Yaw and pitch rates are clamped.
    public void Step(float roadYaw, float previewYaw, float anticipation, float gradePitch, float dt)
    {
        if (!ready) Reset(roadYaw);
        if (dt <= 0) return;
        // The preview pull is limited to ±18°, scaled by anticipation clamped to 0..1.
        float target = roadYaw + Mathf.Clamp(Mathf.DeltaAngle(roadYaw, previewYaw), -18, 18) *
            Mathf.Clamp01(anticipation);
        float need = Mathf.DeltaAngle(Yaw, target);
        // Rate is ten times the error: 3° off gives 30°/s, capped at 70. It changes by at most
        // 220°/s².
        float desired = Mathf.Clamp(need * 10, -MaxYawRate, MaxYawRate);
        yawVelocity = Mathf.MoveTowards(yawVelocity, desired, 220 * dt);
        float step = yawVelocity * dt;
        // Never overshoot a nearby heading on one frame.
        if (Mathf.Sign(step) == Mathf.Sign(need) && Mathf.Abs(step) > Mathf.Abs(need))
        { step = need; yawVelocity = 0; }
        Yaw += step;
        float want = Mathf.Clamp(gradePitch, -5, 5);
        // Each frame closes 1 - e^(-8 dt) of the gap, about 12% at 60 fps, capped at 25°/s. The
        // target is clamped to ±5.
        float pitchStep = (want - PitchOffset) * (1 - Mathf.Exp(-8 * dt));
        PitchOffset += Mathf.Clamp(pitchStep, -25 * dt, 25 * dt);
    }
}
