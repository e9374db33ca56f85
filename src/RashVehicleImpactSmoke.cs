using UnityEngine;
using System.Collections.Generic;

/// <summary>Source smoke3 animation on car-crash billboards.</summary>
public sealed class RashVehicleImpactSmoke : MonoBehaviour
{
    /// <summary>
    /// Each burst takes 4 puffs, so 32 bursts fit before the ring reuses the oldest puffs.
    /// </summary>
    readonly Puff[] pool = new Puff[128];
    int cursor;
    float clock;
    readonly Sprite[] frames = new Sprite[16];
    Material material;
    public int Bursts { get; private set; }
    public int BlackBursts { get; private set; }

    public void Initialize()
    {
        Texture2D sheet = Resources.Load<Texture2D>("Remaster/Brazil/smoke");
        // Without the sheet no material is made, and Observe and Emit do nothing.
        if (!sheet) return;
        float width = sheet.width / 4f;
        for (int i = 0; i < 16; i++)
            frames[i] = Sprite.Create(sheet, new Rect((i % 4) * width, (3 - i / 4) * width, width, width),
                new Vector2(.5f, .5f), width);
        material = new Material(Shader.Find("Rash/HD Smoke"));
        for (int i = 0; i < pool.Length; i++) {
            GameObject wisp = new GameObject("Vehicle impact smoke");
            wisp.transform.SetParent(transform, false);
            SpriteRenderer image = wisp.AddComponent<SpriteRenderer>();
            image.sharedMaterial = material; image.enabled = false;
            pool[i] = new Puff { image = image };
        }
    }

    public void Observe(object vehicle, bool wrecked, float distance, float lane, float yaw, float playerDistance, bool black = false, float emitterSpeed = 0)
    {
        // Clearing the throttle entry lets the next wreck of this vehicle emit at once.
        if (!wrecked) { wrecks.Remove(vehicle); return; }
        if (Mathf.Abs(distance - playerDistance) > 500 || !material) return;
        float next;
        // Bursts per vehicle are throttled to one every 0.24 s for black smoke or 0.38 s for grey,
        // on a clock that only Step advances.
        if (wrecks.TryGetValue(vehicle, out next) && clock < next) return;
        wrecks[vehicle] = clock + (black ? .24f : .38f);
        Quaternion rotation = Quaternion.Euler(0, RashCourse.Heading(distance) + yaw, 0);
        Emit(RashCourse.Point(distance, lane) + rotation * Vector3.forward * 3.7299998f + Vector3.up * (black ? 2.2f : 1.15f), rotation, black, emitterSpeed);
    }

    public void Emit(Vector3 origin, Quaternion rotation, bool black = false, float emitterSpeed = 0)
    {
        if (!material) return;
        Bursts++; if (black) BlackBursts++;
        for (int group = 0; group < 4; group++) {
            Puff puff = pool[cursor++ % pool.Length];
            // A negative age staggers the four puffs by 0.055 s, and Prepare hides them until it
            // reaches zero.
            puff.active = true; puff.black = black; puff.age = -group * .055f;
            // Puffs are spread across at -0.36, -0.12, 0.12 and 0.36.
            puff.origin = origin + rotation * Vector3.right * ((group - 1.5f) * .24f);
            // Black smoke drifts forward at 0.6 of the emitter speed, capped at 40.
            puff.drift = rotation * Vector3.forward * ((black ? Mathf.Clamp(emitterSpeed * .6f, 0, 40) : .22f) + group * .05f)
                + Vector3.up * ((black ? 2.5f : .42f) + group * .06f);
        }
    }

    public void Step(float dt)
    {
        if (dt <= 0) return;
        clock += dt;
        foreach (Puff puff in pool) {
            if (puff == null || !puff.active) continue;
            puff.age += dt;
            if (puff.age >= (puff.black ? 2.8f : 1.9f)) { puff.active = false; puff.image.enabled = false; }
        }
    }

    /// <summary>
    /// Prepare runs before each camera culls, so puffs face whichever camera renders them.
    /// </summary>
    void OnEnable() { Camera.onPreCull += Prepare; }
    void OnDisable()
    {
        Camera.onPreCull -= Prepare;
        foreach (Puff puff in pool) if (puff != null) puff.image.enabled = false;
    }
    void Prepare(Camera camera)
    {
        foreach (Puff puff in pool) {
            if (puff == null) continue;
            puff.image.enabled = puff.active && puff.age >= 0 && RashRemaster.Enabled;
            if (!puff.image.enabled) continue;
            float amount = puff.age / (puff.black ? 2.8f : 1.9f);
            puff.image.gameObject.layer = gameObject.layer;
            // Life fraction picks the frame, with 0.5 giving frame 8. The cap holds frame 15 at
            // the end of life.
            puff.image.sprite = frames[Mathf.Min(15, (int)(amount * 16))];
            puff.image.transform.position = puff.origin + puff.drift * puff.age;
            puff.image.transform.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);
            puff.image.transform.localScale = Vector3.one * (puff.black ? 1.1f + amount * 2f : .65f + amount * 1.3f);
            // Alpha fades out smoothly between 12 percent of life and its end.
            puff.image.color = puff.black
                ? new Color(.065f, .06f, .055f, .95f * (1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, 1f, amount))))
                : new Color(.71f, .73f, .75f, .64f * (1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, 1f, amount))));
        }
    }

    public void ResetPuffs()
    {
        wrecks.Clear();
        clock = 0; Bursts = cursor = 0; BlackBursts = 0;
        foreach (Puff puff in pool) if (puff != null) { puff.active = false; puff.image.enabled = false; }
    }

    void OnDestroy()
    {
        // Only the sprites and material made in Initialize are destroyed here. The sheet belongs
        // to Resources.
        foreach (Sprite frame in frames) if (frame) Destroy(frame);
        if (material) Destroy(material);
    }

    /// <summary>
    /// Keyed by vehicle reference. Entries leave only when Observe reports the vehicle not wrecked,
    /// or on ResetPuffs.
    /// </summary>
    readonly Dictionary<object, float> wrecks = new Dictionary<object, float>();

    sealed class Puff
    {
        public SpriteRenderer image;
        public Vector3 origin, drift;
        public float age;
        public bool active, black;
    }
}
