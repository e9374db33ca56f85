using UnityEngine;

/// <summary>
/// Grounded pixel-cloud response to a locked tire: tiny high-contrast squares
/// expand off the rear contact and blow behind the steady skewed bike.
/// </summary>
public sealed class RashTireSmoke : MonoBehaviour
{
    sealed class Puff { public Transform Root; public SpriteRenderer Image; public float Life; public Vector3 Velocity; }
    Puff[] pool = new Puff[28];
    Texture2D texture;
    Sprite sprite;
    Sprite[] hdSmoke;
    Material hdMaterial, nativeMaterial;
    int cursor;
    float emitTime;
    public int Emitted { get; private set; }

    public void Initialize(int capacity = 28)
    {
        // The pool holds at least 28 and at most 96 puffs, whatever is requested.
        pool = new Puff[Mathf.Clamp(capacity, 28, 96)];
        texture = new Texture2D(12, 12, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        Color32[] pixels = new Color32[144];
        for (int y = 0; y < 12; y++) for (int x = 0; x < 12; x++)
        {
            float distance = new Vector2(x - 5.5f, y - 5.5f).magnitude;
            // A solid disc inside 3.5 pixels, dithered in a checkerboard out to 4.8. The other
            // pixels keep the default transparent black.
            if (distance < 4.8f && (distance < 3.5f || (x + y) % 2 == 0)) pixels[y * 12 + x] = new Color32(205, 215, 220, 210);
        }
        texture.SetPixels32(pixels); texture.Apply();
        // At 12 pixels per unit the sprite is one world unit wide.
        sprite = Sprite.Create(texture, new Rect(0, 0, 12, 12), new Vector2(.5f, .5f), 12);
        Texture2D sheet = Resources.Load<Texture2D>("Remaster/Brazil/smoke");
        if (sheet)
        {
            hdMaterial = new Material(Shader.Find("Rash/HD Smoke"));
            hdSmoke = new Sprite[16];
            float cell = sheet.width / 4f;
            // Rows are flipped because texture rects start at the bottom left, so frame 0 is the
            // sheet's top-left cell.
            for (int i = 0; i < 16; i++) hdSmoke[i] = Sprite.Create(sheet, new Rect(i % 4 * cell, (3 - i / 4) * cell, cell, cell), new Vector2(.5f, .5f), cell);
        }
        for (int i = 0; i < pool.Length; i++)
        {
            GameObject root = new GameObject("Pixel tire smoke");
            root.transform.SetParent(transform, false);
            SpriteRenderer image = root.AddComponent<SpriteRenderer>();
            image.sprite = sprite;
            image.sortingOrder = 2;
            image.enabled = false;
            // Keeps the renderer's default material so a puff can switch back when the remaster is
            // off.
            if (!nativeMaterial) nativeMaterial = image.sharedMaterial;
            pool[i] = new Puff { Root = root.transform, Image = image };
        }
    }

    public void Step(float dt, bool emit, Transform bike, float speed = 0, float lean = 0, Vector3? origin = null)
    {
        foreach (Puff puff in pool)
        {
            puff.Life = Mathf.Max(0, puff.Life - dt);
            puff.Image.enabled = puff.Life > 0;
            if (puff.Life <= 0) continue;
            float progress = 1 - puff.Life / .8f;
            // Checked every frame, so toggling the remaster also swaps puffs that are already
            // alive.
            puff.Image.sharedMaterial = RashRemaster.Enabled && hdSmoke != null ? hdMaterial : nativeMaterial;
            puff.Image.sprite = RashRemaster.Enabled && hdSmoke != null ? hdSmoke[Mathf.Min(15, Mathf.FloorToInt(progress * 16))] : sprite;
            puff.Root.position += (puff.Velocity + Vector3.up * .8f) * dt;
            // About 52% of the velocity remains after one second.
            puff.Velocity *= Mathf.Exp(-.65f * dt);
            // Grows to 3.5 times its size while fading to fully transparent.
            puff.Root.localScale = Vector3.one * (1 + progress * 2.5f);
            puff.Image.color = new Color(1, 1, 1, 1 - progress);
        }
        // The timer keeps counting down while nothing is emitted, so the first puff after a gap
        // comes out at once.
        emitTime -= dt;
        // One puff every 35 ms with a 0.8 s life keeps about 23 alive, below the 28-puff minimum.
        if (emit && emitTime <= 0) { EmitAt(bike, speed, lean, origin); emitTime = .035f; }
    }

    public void EmitAt(Transform bike, float speed, float lean, Vector3? origin = null)
    {
        if (!bike || !sprite) return;
        // Ring buffer: the oldest slot is overwritten.
        Puff puff = pool[cursor++ % pool.Length];
        puff.Life = .8f; puff.Image.sharedMaterial = RashRemaster.Enabled && hdSmoke != null ? hdMaterial : nativeMaterial; puff.Image.sprite = RashRemaster.Enabled && hdSmoke != null ? hdSmoke[0] : sprite; puff.Image.enabled = true; puff.Image.color = Color.white;
        // This is the flattened forward axis. Subtracting it puts the puff behind the bike, and
        // 88% of the speed along it lets the bike pull away.
        Vector3 behind = new Vector3(bike.forward.x, 0, bike.forward.z).normalized;
        // The side follows the lean. Near upright, it alternates puff by puff.
        Vector3 sideways = Vector3.Cross(Vector3.up, behind) * (Mathf.Abs(lean) > .1f ? Mathf.Sign(lean) : cursor % 2 == 0 ? 1 : -1);
        puff.Root.position = origin ?? bike.position - behind * .45f + sideways * .65f + Vector3.up * .45f;
        puff.Root.localScale = Vector3.one;
        puff.Velocity = behind * speed * .88f + sideways * 2f;
        Emitted++;
    }

    public void ResetPuffs()
    {
        foreach (Puff puff in pool) if (puff != null) { puff.Life = 0; puff.Image.enabled = false; }
        Emitted = 0; emitTime = 0;
    }

    void OnEnable() => Camera.onPreCull += Prepare;
    void OnDisable() => Camera.onPreCull -= Prepare;

    /// <summary>
    /// Runs per camera before culling. It turns puffs by yaw only, so they stay upright while
    /// facing each view.
    /// </summary>
    void Prepare(Camera camera)
    {
        foreach (Puff puff in pool)
            if (puff != null && puff.Life > 0)
                puff.Root.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
    }

    void OnDestroy()
    {
        if (hdMaterial) Destroy(hdMaterial);
        if (hdSmoke != null) foreach (Sprite frame in hdSmoke) if (frame) Destroy(frame);
        // The native material is not destroyed, because it is the renderer's shared default.
        if (sprite) Destroy(sprite); if (texture) Destroy(texture);
    }
}
