using UnityEngine;

/// <summary>Procedural smooth vector flags for menu cards, not the binary's low-resolution art.</summary>
public static class RashMenuFlags
{
    static readonly Texture2D[] cache = new Texture2D[8];
    static readonly Color white = new Color(.94f, .94f, .88f), red = new Color(.72f, .025f, .06f),
        blue = new Color(.025f, .08f, .28f), green = new Color(.025f, .43f, .18f), gold = new Color(.98f, .76f, .08f);
    static Color32[] uk; static int ukWidth, ukHeight;

    /// <summary>
    /// Even-odd crossing test against a star with twice as many vertices as points. Inner vertices
    /// are at 0.445 of the radius, and x is doubled so stars stay round on the 2:1 flag.
    /// </summary>
    static bool Star(float x, float y, float cx, float cy, float radius, int points = 5)
    {
        float sx = (x - cx) * 2, sy = y - cy; bool inside = false; float px = 0, py = -radius;
        for (int step = 1; step <= points * 2; step++)
        {
            float angle = step * Mathf.PI / points, length = step % 2 == 0 ? radius : radius * .445f;
            float ex = Mathf.Sin(angle) * length, ey = -Mathf.Cos(angle) * length;
            if ((py > sy) != (ey > sy) && sx < (ex - px) * (sy - py) / (ey - py) + px) inside = !inside;
            px = ex; py = ey;
        }
        return inside;
    }
    static Color Union(float x, float y)
    {
        // y runs from 0 at the top to 1 at the bottom, so the source row is flipped. Sample
        // indices are clamped to the image.
        if (uk != null) return uk[Mathf.Clamp((int)((1 - y) * ukHeight), 0, ukHeight - 1) * ukWidth + Mathf.Clamp((int)(x * ukWidth), 0, ukWidth - 1)];
        if (Mathf.Abs(y - x) < .075f || Mathf.Abs(y - (1 - x)) < .075f)
            return Mathf.Abs(y - x) < .028f || Mathf.Abs(y - (1 - x)) < .028f ? red : white;
        if (Mathf.Abs(x - .5f) < .115f || Mathf.Abs(y - .5f) < .16f)
            return Mathf.Abs(x - .5f) < .065f || Mathf.Abs(y - .5f) < .09f ? red : white;
        return blue;
    }
    static Color Pixel(int country, float x, float y)
    {
        if (country == 7)
        {
            // Checkerboard of 10 columns by 6 rows.
            int cell = (int)(x * 10) + (int)(y * 6);
            return cell % 2 != 0 ? new Color(.035f, .04f, .045f) : white;
        }
        if (country == 0)
        {
            Color field = green;
            if (Mathf.Abs(x - .5f) / .45f + Mathf.Abs(y - .5f) / .40f < 1) field = gold;
            float cx = (x - .5f) * 1.6f, cy = y - .5f;
            if (cx * cx + cy * cy < .225f * .225f)
            {
                field = blue;
                if (Mathf.Abs(cy + .06f + cx * .18f) < .025f) field = white;
                for (int i = 0; i < 8; i++) if (Star(x, y, .4f + i * .027f, .53f + i % 3 * .035f, .009f)) field = white;
            }
            return field;
        }
        if (country == 1) return Union(x, y);
        if (country == 2) return y < 1f / 3f ? new Color(.025f, .025f, .025f) : (y < 2f / 3f ? red : gold);
        if (country == 3) return x < 1f / 3f ? green : (x < 2f / 3f ? white : red);
        if (country == 4)
        {
            if (x < .5f && y < .5f) return Union(x * 2, y * 2);
            bool isStar = Star(x, y, .25f, .75f, .15f, 7) || Star(x, y, .75f, .17f, .085f, 7) ||
                Star(x, y, .625f, .46f, .085f, 7) || Star(x, y, .875f, .40f, .085f, 7) ||
                Star(x, y, .75f, .83f, .085f, 7) || Star(x, y, .82f, .57f, .045f, 5);
            return isStar ? white : blue;
        }
        if (country == 5)
        {
            Color flag = y < .3f ? Color.black : (y < .35f ? white : (y < .65f ? red : (y < .7f ? white : green)));
            float cx = (x - .5f) / .075f, cy = (y - .5f) / .35f;
            if (Mathf.Abs(cx + cy * .12f) < .07f || Mathf.Abs(cx - cy * .12f) < .07f) flag = white;
            if (cx * cx + cy * cy < 1) flag = Mathf.Abs(cx) < .22f ? Color.black : (Mathf.Abs(cx) > .75f ? white : red);
            return flag;
        }
        // Entry 6 and any unmatched entry get a red disc, with x stretched 1.6 for the flag's
        // aspect.
        Vector2 circle = new Vector2((x - .5f) * 1.6f, y - .5f);
        return circle.magnitude < .28f ? red : white;
    }
    public static Texture2D Get(int country, bool qualified)
    {
        // Qualified always maps to entry 7. Countries 4, 5 and 6 are reordered into entries 5, 6
        // and 4, and the rest are clamped to 0..6.
        int entry = qualified ? 7 : (country == 6 ? 4 : (country == 5 ? 6 : (country == 4 ? 5 : Mathf.Clamp(country, 0, 6))));
        if (cache[entry]) return cache[entry];
        // The uk_flag pixels are read before any flag is drawn, since entry 4 samples them.
        // GetPixels32 needs that texture to be readable.
        if (uk == null) { Texture2D source = Resources.Load<Texture2D>("Remaster/WreckHud/uk_flag"); ukWidth = source.width; ukHeight = source.height; uk = source.GetPixels32(); }
        // Entry 1 is the loaded texture itself, not a generated copy.
        if (entry == 1) return cache[entry] = Resources.Load<Texture2D>("Remaster/WreckHud/uk_flag");
        Texture2D flag = new Texture2D(512, 256, TextureFormat.RGBA32, false); flag.name = "HD country flag " + entry;
        flag.filterMode = FilterMode.Bilinear;
        flag.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[512 * 256];
        for (int py = 0; py < 256; py++) for (int px = 0; px < 512; px++)
            pixels[py * 512 + px] = Pixel(entry, (px + .5f) / 512, 1 - (py + .5f) / 256);
        // Marked no longer readable, which drops the CPU copy of the pixels.
        flag.SetPixels(pixels); flag.Apply(false, true);
        return cache[entry] = flag;
    }
}
