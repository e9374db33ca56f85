using UnityEngine;

public sealed class RashJumpAudio
{
    float compression;
    bool airborne;

    public float Travel { get; private set; }

    public void Bump(float amount) { compression = Mathf.Max(compression, amount); }

    public void Reset() { airborne = false; Travel = compression = 0f; }

    void StepSuspension(float dt, bool now, bool riding)
    {
        if (!riding) { Travel = compression = 0f; return; }
        // An air/ground change kicks the suspension: 0.008 on takeoff, 0.019 on landing.
        if (now != airborne) Bump(now ? .008f : .019f);
        // Travel chases compression quickly (rate 38) while compression decays more slowly (rate
        // 12). Tiny residues snap to zero.
        Travel = Mathf.Lerp(Travel, compression, 1f - Mathf.Exp(-dt * 38f));
        compression *= Mathf.Exp(-dt * 12f);
        if (compression < .00005f && Travel < .0001f) Travel = compression = 0f;
    }

    public void Step(bool now, bool riding, System.Action<bool> play, float dt = 0f)
    {
        // Suspension moves only when a positive dt is passed; with the default it updates sounds
        // alone.
        if (dt > 0f) StepSuspension(dt, now, riding);
        if (!riding) { airborne = false; return; }
        if (now != airborne) play(!now);   // landing, not leaving the ground, is the impact
        airborne = now;
    }
}
