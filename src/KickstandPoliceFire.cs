using UnityEngine;

public sealed class KickstandPoliceFire : MonoBehaviour
{
    ParticleSystem flames;
    Material paint;
    bool burning;
    public bool Burning => burning;
    public int ParticleBudget => 48;

    public void SetBurning(bool value)
    {
        // Repeated calls with the same state do nothing. The effect is built lazily on the first
        // true.
        if (value == burning) return;
        burning = value;
        if (value && !flames) Build();
        if (!flames) return;
        if (value) flames.Play();
        else flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    void Build()
    {
        var go = new GameObject("Police hood fire - 48 particle limit");
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0, 1.25f, 3.38f);
        flames = go.AddComponent<ParticleSystem>();
        // A newly added system may start playing with default settings. Stopping it here means it
        // only emits once SetBurning(true) calls Play.
        flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = flames.main;
        // World space lets flames trail behind the moving vehicle instead of riding with the hood.
        main.playOnAwake = false; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.7f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.8f, 1.9f);
        main.startSize = new ParticleSystem.MinMaxCurve(.55f, 1.0f);
        main.startColor = new Color(1f, .55f, .1f, .9f);
        main.maxParticles = ParticleBudget;
        var shape = flames.shape;
        shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(1.25f, .1f, .9f);
        var emission = flames.emission;
        // 34 per second at up to 1.1 s lifetime keeps about 37 alive, under the 48 budget.
        emission.rateOverTime = 34f;
        var velocity = flames.velocityOverLifetime;
        velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = .16f; velocity.y = 2.3f; velocity.z = .1f;
        var color = flames.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(new Color(1, .9f, .27f), 0), new GradientColorKey(new Color(1, .25f, .025f), .55f), new GradientColorKey(new Color(.32f, .035f, .01f), 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.9f, .12f), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        var renderer = flames.GetComponent<ParticleSystemRenderer>();
        // This component owns the material and destroys it in OnDestroy.
        paint = new Material(Resources.Load<Shader>("Remaster/SharedWeather/HoodFire"));
        renderer.sharedMaterial = paint;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }
    /// <summary>
    /// Clearing burning here lets SetBurning(true) after re-enabling play again instead of
    /// returning early.
    /// </summary>
    void OnDisable() { if (flames) flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); burning = false; }
    void OnDestroy() { if (paint) Object.Destroy(paint); }
}
