using UnityEngine;
public sealed class RashOffroadSpray : MonoBehaviour {
    private sealed class Particle {
        public SpriteRenderer image;
        public Vector3 velocity;
        public float life, total, size;
        public Color color;
        public bool dust;
    }
    private readonly Particle[] pool = new Particle[160];
    private readonly float[] clocks = new float[20];
    private readonly Sprite[] smoke = new Sprite[16];
    private Material material, fragmentMaterial;
    private Texture2D fleckTexture;
    private Sprite fleck;
    private int cursor, country = -1;
    private uint random = 0x23D5u;
    public int Emitted { get; private set; }
    public int ActiveCount { get; private set; }
    /// <summary>
    /// Xorshift generator; the seed must be non-zero or it stays at zero forever. The low 16 bits
    /// over 65535 give 0 to 1, with both ends included.
    /// </summary>
    private float Random01() {
        random ^= random << 13;
        random ^= random >> 17;
        random ^= random << 5;
        return ((random & 0xFFFF) / 65535f);
    }
    public void Initialize() {
        material = new Material(Shader.Find("Rash/HD Smoke"));
        fragmentMaterial = new Material(Resources.Load<Shader>("Remaster/LayeredMenus/OffroadFragment"));
        var sheet = Resources.Load<Texture2D>("Remaster/Brazil/smoke");
        // The sheet is a 4x4 grid of square frames. Rect y counts up from the bottom, so frame 0
        // is the top-left cell. Frame 5, for example, is column 1 at y = 2 * cell. Using cell as
        // pixels-per-unit makes each frame one world unit wide.
        float cell = sheet.width / 4f;
        for (int frame = 0; frame < 16; frame++) smoke[frame] = Sprite.Create(
            sheet, new Rect(frame % 4 * cell, (3 - frame / 4) * cell, cell, cell),
            new Vector2(.5f, .5f), cell);
        fleckTexture = new Texture2D(8, 8, TextureFormat.RGBA32, false) {
            filterMode = FilterMode.Bilinear
        };
        Color[] fleckPixels = new Color[64];
        for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) {
            // This is a soft ellipse: alpha is 1 where magnitude is at most 2/3 and fades to 0 at
            // magnitude 1. The x axis is divided by 4 and y by 3, so the blob is wider than it is
            // tall.
            Vector2 position = new((x - 3.5f) / 4f, (y - 3.5f) / 3f);
            float alpha = Mathf.Clamp01((1f - position.magnitude) * 3f);
            fleckPixels[y * 8 + x] = new Color(1f, 1f, 1f, alpha);
        }
        fleckTexture.SetPixels(fleckPixels);
        fleckTexture.Apply();
        fleck = Sprite.Create(fleckTexture, new Rect(0, 0, 8, 8), new Vector2(.5f, .5f), 8);
        // Every renderer is created here, once. Emitting only reuses them.
        for (int i = 0; i < pool.Length; i++) {
            var image = new GameObject("Off-road wheel spray").AddComponent<SpriteRenderer>();
            image.transform.SetParent(transform, false);
            image.sharedMaterial = material;
            image.enabled = false;
            image.sortingOrder = 1;
            pool[i] = new Particle { image = image };
        }
    }
    public void ResetSpray() {
        // The null check lets this run from OnDisable before Initialize has filled the pool.
        foreach (var particle in pool) if (particle != null) {
            particle.life = 0;
            particle.image.enabled = false;
        }
        System.Array.Clear(clocks, 0, clocks.Length);
        Emitted = 0;
        ActiveCount = 0;
    }
    public void Step(float dt) {
        if (country != RashCourse.CountryIndex) {
            // Never let one country's visual substance paint a rival route.
            ResetSpray();
            country = RashCourse.CountryIndex;
        }
        ActiveCount = 0;
        // There is one cooldown per bike index, so EmitBike needs index < 20.
        for (int i = 0; i < clocks.Length; i++) clocks[i] = Mathf.Max(0, clocks[i] - dt);
        foreach (var particle in pool) {
            if (particle == null || particle.life <= 0) continue;
            particle.life = Mathf.Max(0, particle.life - dt);
            // Particles keep ageing while the remaster is off; they are only hidden.
            particle.image.enabled = particle.life > 0 && RashRemaster.Enabled;
            if (particle.life <= 0) continue;
            ActiveCount++;
            float progress = 1f - particle.life / particle.total;
            particle.image.transform.position += particle.velocity * dt;
            // Dust has a negative "down", so it drifts upward. Fragments fall at 4.5 units/s².
            particle.velocity += Vector3.down * (particle.dust ? -.35f : 4.5f) * dt;
            particle.velocity *= Mathf.Exp(-dt * (particle.dust ? .35f : .15f));
            if (particle.dust)
                particle.image.sprite = smoke[Mathf.Min(15, (int)(progress * 16))];
            particle.image.transform.localScale = Vector3.one * particle.size *
                (particle.dust ? 1f + progress * 2.4f : 1f);
            Color color = particle.color;
            // Full opacity until 45% of the life has passed, then a smooth fade to zero.
            color.a *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.45f, 1f, progress));
            particle.image.color = color;
        }
    }
    public void EmitBike(float dt, int index, float distance, float lane, float speed,
        bool grounded, float playerDistance) {
        // Spray only comes from a grounded bike, off the paved width (within .8 of the edge or
        // beyond), within 150 of the player, and away from intersections.
        if (!RashRemaster.Enabled || !grounded || speed < 1.5f ||
            Mathf.Abs(lane) < RashCourse.HalfWidth(distance) - .8f ||
            Mathf.Abs(distance - playerDistance) > 150f ||
            RashCourse.NearIntersection(distance, 18f) || clocks[index] > 0)
            return;
        // Index 0 emits about every 32 ms; every other index emits every 85 ms.
        clocks[index] = index == 0 ? .032f : .085f;
        float heading = RashCourse.Heading(distance);
        var rotation = Quaternion.Euler(0, heading, 0);
        Vector3 forward = rotation * Vector3.forward, side = rotation * Vector3.right;
        bool snow = country == 2;
        bool mud = country == 4 || country == 6;
        Color soil = snow ? new(.89f, .92f, .96f, .8f) : mud ? new(.64f, .48f, .27f, .65f) :
            new(.57f, .47f, .28f, .9f);
        // One emitter behind and one ahead of the bike's distance; each gives one cloud and two
        // fragments.
        foreach (float wheelDistance in new[] { -.75f, .9f }) {
            Vector3 wheel = RashCourse.Point(distance + wheelDistance, lane) + Vector3.up * .25f;
            for (int layer = 0; layer < 3; layer++) {
                bool cloud = layer == 0;
                // Ring buffer: once 160 particles are in use, the oldest live ones are
                // overwritten.
                var particle = pool[cursor++ % pool.Length];
                particle.life = particle.total = cloud ? 1.25f : .8f + Random01() * .3f;
                particle.dust = cloud;
                particle.size = cloud ? 1.45f : .32f + Random01() * .26f;
                particle.color = soil;
                if (!cloud && !snow && !mud)
                    particle.color = Color.Lerp(soil, new Color(.38f, .51f, .13f, 1), Random01());
                particle.image.sharedMaterial = cloud ? material : fragmentMaterial;
                particle.image.sprite = cloud ? smoke[0] : fleck;
                particle.image.enabled = true;
                particle.image.color = particle.color;
                particle.image.transform.position = wheel +
                    side * (Random01() - .5f) * .2f;
                particle.image.transform.localScale = Vector3.one * particle.size;
                // Spray trails the bike. At speed 20 the forward part is 20 * .78 - 2 = 13.6.
                particle.velocity = forward * (speed * .78f) - forward * 2f +
                    side * (Random01() - .5f) * 5.5f + Vector3.up *
                    (cloud ? 1.15f : 4.2f + Random01() * 2.6f);
                Emitted++;
            }
        }
    }
    /// <summary>
    /// Before each camera culls, the sprites are turned to face it on yaw only, so they stay
    /// upright.
    /// </summary>
    private void OnEnable() { Camera.onPreCull += Prepare; }
    private void OnDisable() { Camera.onPreCull -= Prepare; ResetSpray(); }
    private void Prepare(Camera camera) {
        foreach (var particle in pool)
            if (particle != null && particle.life > 0)
                particle.image.transform.rotation = Quaternion.Euler(0,
                    camera.transform.eulerAngles.y, 0);
    }
    private void OnDestroy() {
        // Only the assets created at runtime are destroyed; the loaded sheet is left alone.
        foreach (var frame in smoke) if (frame) Destroy(frame);
        if (fleck) Destroy(fleck);
        if (fleckTexture) Destroy(fleckTexture);
        if (material) Destroy(material);
        if (fragmentMaterial) Destroy(fragmentMaterial);
    }
}
