using UnityEngine;

public sealed class RashCoastingBike
{
    public const float Duration = 1.3f;

    private Vector2 origin;
    private float speed, age, sideTravel;
    private bool sliding;

    internal Vector2 Origin { get { return origin; } }
    /// <summary>
    /// Equals the slope of Travel: linear decay when sliding, otherwise full speed to 0.35 s, then
    /// down to 0 at 1 s.
    /// </summary>
    public float Speed => Active ? sliding ? speed * (1 - age / Duration) : age <= 0.35f ? speed : Mathf.Max(0, speed * (1 - (age - 0.35f) / 0.65f)) : 0;
    public bool Active { get { return speed > 0 && age < Duration; } }
    public bool Started { get { return speed > 0; } }
    /// <summary>
    /// Stays 0 until age 1, then rises to 1 at Duration.
    /// </summary>
    public float Fall { get { return Mathf.InverseLerp(1, Duration, age); } }
    /// <summary>
    /// A wobble whose amplitude grows from 3 to 22 blends into a fixed 75 as Fall reaches 1.
    /// </summary>
    public float Roll { get { return Started ? Mathf.Lerp(Mathf.Sin(age * 18) * Mathf.Lerp(3, 22, age / Duration), 75, Fall) : 0; } }

    public void Stop()
    {
        // Ends motion but keeps Started true, so Roll stays at its fallen value.
        age = Duration;
    }

    public void Reset()
    {
        speed = age = 0;
        sliding = false;
    }

    public void Begin(Vector2 position, float ridingSpeed)
    {
        origin = position;
        // Speeds at or below 1 give 0, so the bike never becomes Active. For example, 50 gives 50
        // * 1.35 + 16 = 83.5, capped at 120.
        speed = ridingSpeed > 1 ? Mathf.Min(120, ridingSpeed * 1.35f + 16) : 0;
        age = 0;
        sliding = false;
    }

    public void BeginSlide(Vector2 position, float ridingSpeed, float side = 0)
    {
        origin = position;
        sideTravel = side;
        // For example, 20 gives 14.4; the result is always kept within 5..22.
        speed = Mathf.Clamp(ridingSpeed * 0.72f, 5, 22);
        age = 0;
        sliding = true;
    }

    private float Travel(float time)
    {
        if (sliding) return speed * time * (1 - 0.5f * time / Duration);
        float action = Mathf.Min(1, time);
        if (action <= 0.35f) return speed * action;
        float tail = action - 0.35f;
        // Travel stops growing after 1 s, at speed * 0.675 in total.
        return speed * (0.35f + tail - tail * tail / Duration);
    }

    public Vector2 Step(float dt)
    {
        // Negative dt is ignored and age never passes Duration.
        age = Mathf.Min(Duration, age + Mathf.Max(0, dt));
        float progress = age / Duration;
        // p(2-p) eases out, reaching the full sideTravel at Duration.
        float side = sliding ? sideTravel * progress * (2 - progress) : Mathf.Sin(age * 9) * 0.24f * Mathf.Sin(progress * Mathf.PI);
        return origin + new Vector2(side, Travel(age));
    }
}
