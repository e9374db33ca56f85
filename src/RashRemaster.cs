using System.Collections.Generic;
using UnityEngine;

public static class RashRemaster
{
    static readonly Dictionary<string, Sprite> sprites = new();
    static Texture2D atlas;
    static Color32[] atlasPixels;

    public static bool Enabled
    {
        get => true;
        set { }
    }

    /// <summary>
    /// Cuts a cell (0 to 5) from a 3×2 atlas and trims it to pixels with alpha over 64. Results are
    /// cached by cell and height. A null result is not cached, so an empty cell is rescanned on
    /// every call.
    /// </summary>
    public static Sprite Asset(int cell, float height)
    {
        string key = cell + ":" + height;
        if (sprites.TryGetValue(key, out Sprite existing)) return existing;
        if (!atlas) atlas = UnityEngine.Resources.Load<Texture2D>("Remaster/brazil_atlas");
        if (!atlas) return null;
        int cellWidth = atlas.width / 3, cellHeight = atlas.height / 2;
        int offsetX = (cell % 3) * cellWidth;
        // Texture rows start at the bottom, so cells 0 to 2 are the top row and 3 to 5 the bottom.
        int offsetY = (1 - cell / 3) * cellHeight;
        // The pixels are read once and kept. GetPixels32 needs a readable texture.
        Color32[] allPixels = atlasPixels ?? (atlasPixels = atlas.GetPixels32());
        int left = cellWidth, right = 0, bottom = cellHeight, top = 0;
        for (int y = 0; y < cellHeight; y++)
        for (int x = 0; x < cellWidth; x++)
            if (allPixels[(offsetY + y) * atlas.width + offsetX + x].a > 64)
            {
                left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
            }
        if (right <= left) return null;
        Rect rect = new(offsetX + left, offsetY + bottom, right - left + 1, top - bottom + 1);
        // The pivot is at bottom centre, and the sprite is height world units tall. For example, a
        // 300 px cut with height 2 gives 150 pixels per unit.
        Sprite sprite = Sprite.Create(atlas, rect, new Vector2(.5f, 0), rect.height / height);
        sprites[key] = sprite;
        return sprite;
    }

    public static void Prop(GameObject go, int cell, float height)
    {
        if (go) go.AddComponent<RashRemasterProp>().Initialize(cell, height);
    }

    public static void Rider(SpriteRenderer image, Sprite original, string pose)
    {
        // Only player-palette riders are swapped. A missing RashRiderPixels counts as an opponent,
        // and riders under "Brazil police" are excluded.
        if (!Enabled || (image.GetComponent<RashRiderPixels>()?.OpponentPalette ?? true) ||
            image.transform.parent.name == "Brazil police") return;
        if (pose != "frame_00" && pose != "lean_static") return;
        Sprite replacement = Asset(5, original.bounds.size.y);
        if (replacement) image.sprite = replacement;
    }

    static void Panel(Rect r)
    {
        Fill(r, new Color(.02f, .13f, .16f));
        Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, 3), new Color(.28f, .92f, 1f));
        Fill(new Rect(r.x + 2, r.yMax - 4, r.width - 4, 2), new Color(.1f, .5f, .55f));
    }
    /// <summary>
    /// GUI.color is restored so later IMGUI draws keep their own tint.
    /// </summary>
    static void Fill(Rect r, Color c) { Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
    static void Label(Rect r, string text, int size, Color color) =>
        GUI.Label(r, text, new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter, normal = { textColor = color } });
    static void Meter(Rect r, float value)
    {
        Fill(r, Color.black);
        // value runs from 0 to 100. For example, 50 in a 106 px meter fills 50 px inside the 3 px
        // border.
        Fill(new(r.x + 3, r.y + 3, (r.width - 6) * Mathf.Clamp01(value / 100f), r.height - 6), new Color(.23f, 1f, 0f));
    }

    public static void Hud(float width, float height, float speed, float elapsed, int place, float health, float bike,
        float miles, RashRaceState.Rival rival, int nitro, bool boost, string name, float max, Texture left, Texture right)
    {
        RashConceptHud.Draw(width, height, speed, elapsed, place, health, bike, miles, rival, nitro, boost, name, max, left, right);
    }
}

public sealed class RashRemasterProp : MonoBehaviour
{
    Sprite original, hd;
    SpriteRenderer image;
    public void Initialize(int cell, float height)
    {
        image = GetComponent<SpriteRenderer>();
        // Captured before the swap so the sprite can be restored.
        original = image.sprite;
        hd = RashRemaster.Asset(cell, height);
    }
    /// <summary>
    /// Reapplied in LateUpdate, after Update, so the chosen sprite overrides changes made earlier
    /// in the frame.
    /// </summary>
    void LateUpdate() { if (image && hd) image.sprite = RashRemaster.Enabled ? hd : original; }
}
