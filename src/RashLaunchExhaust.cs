using UnityEngine;

/// <summary>
/// Plays one exhaust puff pair per launch. It re-arms only after speed drops below 0.2 and fires
/// above 0.8, so hovering around one threshold cannot retrigger.
/// </summary>
public sealed class RashLaunchExhaust : MonoBehaviour
{
    Transform bike;
    SpriteRenderer body;
    readonly SpriteRenderer[] puffs = new SpriteRenderer[2];
    readonly Sprite[] frames = new Sprite[16];
    Material material;
    float life;
    int outletCount = 2;
    bool armed = true;
    Vector3 drift;
    readonly Vector3[] origins = new Vector3[2];

    public int Emitted { get; private set; }
    public float Life => life;
    public bool Visible => puffs[0] && puffs[0].enabled;

    public void Initialize(Transform root)
    {
        bike = root;
        body = GetComponent<SpriteRenderer>();
        Texture2D sheet = Resources.Load<Texture2D>("Remaster/Brazil/smoke");
        float size = sheet.width / 4f;
        for (int i = 0; i < 16; i++)
            frames[i] = Sprite.Create(sheet, new Rect(i % 4 * size, (3 - i / 4) * size, size, size), new Vector2(.5f, .5f), size);
        material = new Material(Shader.Find("Rash/HD Smoke"));
        for (int i = 0; i < 2; i++)
        {
            GameObject child = new GameObject("Launch exhaust puff");
            child.transform.SetParent(root, false);
            puffs[i] = child.AddComponent<SpriteRenderer>();
            puffs[i].sharedMaterial = material;
            puffs[i].sortingOrder = body.sortingOrder + 1;
            puffs[i].enabled = false;
        }
    }
    /// <summary>
    /// Puffs are placed per camera just before culling, so each camera sees them turned to its own
    /// yaw.
    /// </summary>
    void OnEnable() { Camera.onPreCull += Prepare; }
    void OnDisable()
    {
        Camera.onPreCull -= Prepare;
        foreach (SpriteRenderer puff in puffs) if (puff) puff.enabled = false;
    }
    Vector3 Outlet(int i, Pose? model, float scale, Vector3[] outlets)
    {
        float side = i == 0 ? -1 : 1;
        // With a model pose, outlets are in model space and scaled. Without outlets, a mirrored
        // default offset is used per side.
        if (model.HasValue) return model.Value.position + model.Value.rotation * ((outlets?[i] ?? new Vector3(side * .220f, .563f, -.672f)) * scale);
        return bike.position - bike.forward * .7f + bike.right * (side * .52f) + Vector3.up * 1.45f;
    }
    ParticleSystem damageSmoke;
    Material smokeMaterial;
    float smokeDebt;

    void StepDamage(float dt, float speed, bool active, Pose? model, float scale, Vector3[] outlets)
    {
        if (!active && !damageSmoke) return;
        // The smoke system is built the first time damage is active and is kept afterwards.
        if (!damageSmoke)
        {
            GameObject child = new GameObject("Damaged exhaust smoke");
            child.transform.SetParent(bike, false);
            child.layer = gameObject.layer;
            damageSmoke = child.AddComponent<ParticleSystem>();
            damageSmoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = damageSmoke.main;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            main.startLifetime = 1.35f;
            main.startSize = .4f;
            var emission = damageSmoke.emission;
            // Emission and shape are off: every particle comes from Emit, and the system advances
            // only through Simulate in this method.
            emission.enabled = false;
            var shape = damageSmoke.shape;
            shape.enabled = false;
            var animation = damageSmoke.textureSheetAnimation;
            animation.enabled = true;
            animation.numTilesX = animation.numTilesY = 4;
            animation.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1));
            var growth = damageSmoke.sizeOverLifetime;
            growth.enabled = true;
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, .4f, 1, 2.8f));
            var fade = damageSmoke.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(.95f, 0), new GradientAlphaKey(.85f, .45f), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            smokeMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = Resources.Load<Texture2D>("Remaster/Brazil/smoke") };
            child.GetComponent<ParticleSystemRenderer>().sharedMaterial = smokeMaterial;
        }
        if (!active) smokeDebt = 0;
        // A zero step still clears leftover smoke once damage ends.
        if (dt <= 0f) { if (!active) damageSmoke.Clear(); return; }
        damageSmoke.Simulate(dt, false, false, false);
        if (!active) return;
        // 24 emissions per second per outlet, with the fraction carried over. At most 5 are
        // emitted per step and the rest are dropped: dt 0.1 gives 2 and keeps 0.4, while dt 0.5
        // gives 5 and keeps nothing.
        smokeDebt += dt * 24f;
        int count = Mathf.Min(5, Mathf.FloorToInt(smokeDebt));
        smokeDebt -= Mathf.Floor(smokeDebt);
        for (int loop = 0; loop < count; loop++)
            for (int outlet = 0; outlet < Mathf.Min(2, outlets?.Length ?? 2); outlet++)
            {
                float wobble = Mathf.PerlinNoise((Time.time + loop) * 11f, outlet * 7f);
                var particle = new ParticleSystem.EmitParams
                {
                    position = Outlet(outlet, model, scale, outlets),
                    velocity = Vector3.up * (1.30f + wobble) - bike.forward * 2.3f + bike.right * (wobble - .5f),
                    startColor = new Color(.055f, .050f, .045f, .95f),
                    startSize = .75f + wobble * .35f,
                    rotation = wobble * 320,
                };
                damageSmoke.Emit(particle, 1);

                // An extra lighter puff from a model-relative point on the first outlet. Lifetime
                // and size scale from speed 5 to 35.
                if (outlet == 0 && model.HasValue)
                {
                    float speedBlend = Mathf.InverseLerp(5, 35, speed);
                    float direction = wobble > .5f ? 1 : -1;
                    particle.position = model.Value.position + model.Value.rotation * (new Vector3(direction * .17f, .53f, .11f) * scale);
                    particle.velocity = model.Value.rotation * new Vector3(direction * .34f, 1.8f + wobble, speed * .85f);
                    particle.startLifetime = Mathf.Lerp(.72f, 1.15f, speedBlend);
                    particle.startSize = (.25f + .22f * speedBlend) * scale;
                    particle.startColor = new Color(.105f, .100f, .095f, .7f);
                    damageSmoke.Emit(particle, 1);
                }
            }
    }
    public void Step(float dt, float speed, bool riding, Pose? model = null, float scale = 1f, Vector3[] outlets = null, bool damaged = false)
    {
        if (!bike) return;
        StepDamage(dt, speed, damaged && riding, model, scale, outlets);
        if (dt <= 0f) return;
        outletCount = Mathf.Min(2, outlets?.Length ?? 2);
        life = Mathf.Max(0, life - dt);
        for (int i = 0; i < 2; i++) origins[i] += drift * dt;
        drift = Vector3.Lerp(drift, bike.forward * speed * .83f, 1 - Mathf.Exp(-dt * 9));
        // Puffs follow the outlets for the first 0.7 s of the 2.2 s life, then drift free.
        if (life > 1.5f) for (int i = 0; i < outletCount; i++)
            origins[i] = Vector3.Lerp(origins[i], Outlet(i, model, scale, outlets), 1 - Mathf.Exp(-dt * 12));
        // Leaving the bike disarms and ends the puff. The bike must then come nearly to rest
        // before it can launch again.
        if (!riding) { armed = false; life = 0; }
        else if (speed < .2f) armed = true;
        if (riding && armed && speed > .8f)
        {
            armed = false;
            life = 2.2f;
            drift = bike.forward * speed;
            Emitted++;
            for (int i = 0; i < outletCount; i++) origins[i] = Outlet(i, model, scale, outlets);
        }
    }
    void Prepare(Camera camera)
    {
        for (int i = 0; i < 2; i++)
        {
            SpriteRenderer puff = puffs[i];
            if (!puff) continue;
            // Hidden when the bike body is hidden or the remaster is off.
            puff.enabled = i < outletCount && life > 0 && RashRemaster.Enabled && body && body.enabled;
            if (!puff.enabled) continue;
            // Age runs 0 to 1 over 2.2 s. Life 1.1 gives age 0.5 and frame 8, and the frame is
            // capped at 15.
            float age = 1 - life / 2.2f;
            puff.gameObject.layer = gameObject.layer;       // follow the bike through overlay room splits
            puff.sprite = frames[Mathf.Min(15, Mathf.FloorToInt(age * 16))];
            puff.transform.position = origins[i] - bike.forward * (age * 3.5f) + Vector3.up * (age * .34f);
            puff.transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
            puff.transform.localScale = Vector3.one * (.78f + age * 1.25f);
            // Fully opaque until age 0.25, then fades smoothly to zero.
            puff.color = new Color(.88f, .90f, .91f, (1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, 1f, age))) * .90f);
        }
    }
    void OnDestroy()
    {
        if (damageSmoke) Destroy(damageSmoke.gameObject);
        if (smokeMaterial) Destroy(smokeMaterial);
        foreach (Sprite sprite in frames) if (sprite) Destroy(sprite);
        if (material) Destroy(material);
    }
}
