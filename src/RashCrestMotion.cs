using System;
using UnityEngine;
// Grounded roller motion. The curved spine may be ramp geometry; `Height` is
// only the rendered bike's extra lift above that geometry.
public sealed class RashCrestMotion
{
    public const float Gravity = 24f;
    public bool Airborne { get; private set; }
    public float Height { get; private set; }
    float worldHeight, velocity, lastDistance, cooldown;
    bool initialized;
    public void Reset() { initialized = Airborne = false; Height = velocity = cooldown = 0f; }
    public static RashCrestMotion[] Create(int count)
    {
        var result = new RashCrestMotion[count];
        for (int i = 0; i < count; i++) result[i] = new RashCrestMotion();
        return result;
    }
    // `from` and `to` are sample-clock distances. Traffic passes its existing
    // sub-frame crossing range so touch and animation are one finite sweep.
    public void Step(float dt, float from, float to, float speed, bool enabled, Func<float, float> elevation = null)
    {
        if (!enabled) { Reset(); return; }
        if (dt <= 0f) return;
        Func<float, float> height = elevation ?? RashCourse.Elevation;
        float groundElevation = height(from);
        float groundAhead = height(to);
        // A jump of more than 6 in distance since the last step is a respawn or a track change,
        // not motion, so the state restarts on the ground.
        if (!initialized || Mathf.Abs(lastDistance - from) > 6f)
        {
            Reset(); initialized = true; worldHeight = groundElevation;
        }
        cooldown = Mathf.Max(0f, cooldown - dt);
        lastDistance = to;
        if (!Airborne)
        {
            worldHeight = groundElevation;
            // Slope over the last 6 behind; curvature is the second difference with spacing 8, so
            // it is divided by 8² = 64.
            float rise = (groundElevation - height(from - 6f)) / 6f;
            float curvature = (height(from + 8f) - 2f * groundElevation + height(from - 8f)) / 64f;
            // `velocity` is metres/second along the surface; `speed` is the
            // sample-distance rate that generated it. They must not be mixed.
            velocity = rise * speed;
            // Take-off needs no cooldown, speed of at least 26, an upward slope and a crest sharp
            // enough that curvature * speed² is below -1.05 g. For example -.04 * 26² = -27 passes
            // the limit of -25.2. The first ballistic step must also clear the ground ahead.
            if (cooldown > 0f || speed < 26f || rise < .025f || curvature * speed * speed >= -1.05f * Gravity
                || worldHeight + velocity * dt - .5f * Gravity * dt * dt <= groundAhead + .001f)
            { worldHeight = groundAhead; Height = 0f; return; }
            Airborne = true;
        }
        worldHeight += velocity * dt - .5f * Gravity * dt * dt;
        velocity -= Gravity * dt;
        Height = Mathf.Max(0f, worldHeight - groundAhead);
        if (worldHeight <= groundAhead)
        { Airborne = false; Height = 0f; worldHeight = groundAhead; cooldown = .25f; }
    }
}
