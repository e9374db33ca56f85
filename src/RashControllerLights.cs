using UnityEngine;

/// <summary>
/// Decision rule that picks the controller light colour from the race state.
/// </summary>
public sealed class RashControllerLights
{
    public enum Cue { Neutral, Stamina, Police, Nitro, Stun, Crash }
    public static readonly Color Neutral = new Color(0.03f, 0.15f, 0.65f);
    public Cue CurrentCue { get; private set; }
    public Color CurrentColor { get; private set; } = Neutral;
    private float phase, crash;
    private int falls;

    public static Color StaminaColor(float stamina) {
        // Stamina of 0–100 maps red→yellow→green. 25 gives (1, 0.5, 0) and 75 gives (0.5, 1, 0).
        float t = Mathf.Clamp01(stamina / 100f);
        return t < 0.5f ? Color.Lerp(Color.red, Color.yellow, t * 2f) : Color.Lerp(Color.yellow, Color.green, (t - 0.5f) * 2f);
    }

    public void Reset(int fallCount = 0) { phase = crash = 0f; falls = fallCount; CurrentCue = Cue.Neutral; CurrentColor = Neutral; }

    /// <summary>Authored priority: crash > stun > nitro > police > stamina.</summary>
    public void Step(float dt, bool racing, float stamina, bool chasing, bool stunned, bool boosting, int fallCount) {
        // A negative dt is treated as zero. The 60 s wrap spans whole blink and pulse cycles (480
        // and 240 toggles, 90 sine periods), so wrapping shows no jump.
        dt = Mathf.Max(0f, dt);
        // Wrapped to keep the blink and pulse arguments small.
        phase = (phase + dt) % 60f;
        crash = Mathf.Max(0f, crash - dt);
        // A count that went DOWN is adopted as the new baseline instead of
        // being painted over as a crash.
        if (fallCount < falls) crash = 0f;
        // Only a rising fall count while racing flashes the crash cue.
        if (racing && fallCount > falls) crash = 0.3f;
        falls = fallCount;
        // Clearing crash here stops a flash leftover from showing when racing resumes.
        if (!racing) { crash = 0f; CurrentCue = Cue.Neutral; CurrentColor = Neutral; return; }
        if (crash > 0f) { CurrentCue = Cue.Crash; CurrentColor = Color.red; return; }
        // Toggles every 0.125 s, giving four blinks a second.
        if (stunned) { CurrentCue = Cue.Stun; CurrentColor = Mathf.FloorToInt(phase * 8f) % 2 == 0 ? new Color(0.1f, 0.8f, 1f) : new Color(0.02f, 0.04f, 0.18f); return; }
        // The sine of phase·3π gives a 2/3 s pulse.
        if (boosting) { CurrentCue = Cue.Nitro; CurrentColor = Color.Lerp(new Color(0.05f, 0.25f, 1f), new Color(0.5f, 0.05f, 1f), 0.5f + 0.5f * Mathf.Sin(phase * Mathf.PI * 3f)); return; }
        if (chasing) { CurrentCue = Cue.Police; CurrentColor = Mathf.FloorToInt(phase * 4f) % 2 == 0 ? Color.red : Color.blue; return; }
        CurrentCue = Cue.Stamina; CurrentColor = StaminaColor(stamina);
    }
}
