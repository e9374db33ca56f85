using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The cut of each sprite cell that holds its visible pixels. HD cells are drawn as full
/// rectangles of a shared sheet, so the shaders clip to this window and nothing of a neighbouring
/// cell or of the transparent air around the art is drawn.
/// </summary>
public static class RashSpriteCutouts
{
    static readonly Dictionary<(Texture2D texture, Rect rect), Rect> visible = new Dictionary<(Texture2D, Rect), Rect>();
    static readonly Dictionary<(string key, Texture2D texture, Rect rect), Vector4> cutouts = new Dictionary<(string, Texture2D, Rect), Vector4>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { visible.Clear(); cutouts.Clear(); }

    /// <summary>
    /// Writes the cutout for key (a source texture name or an approved cell id) as
    /// _{prefix}Cutout: x, y, width and height of the visible window over the sprite's texture,
    /// each from 0 to 1. Without a sprite the vector is zero, which cuts nothing.
    /// </summary>
    public static void Configure(MaterialPropertyBlock block, string key, Sprite sprite, string prefix = "")
    {
        var name = "_" + prefix + "Cutout";
        if (!sprite || !sprite.texture) { block.SetVector(name, Vector4.zero); return; }
        var id = (key, sprite.texture, sprite.rect);
        if (!cutouts.TryGetValue(id, out var cut))
        {
            var window = VisibleRect(sprite);
            float w = sprite.texture.width, h = sprite.texture.height;
            cutouts[id] = cut = new Vector4(window.x / w, window.y / h, window.width / w, window.height / h);
        }
        block.SetVector(name, cut);
    }

    /// <summary>
    /// The bounds, in texture pixels, of the pixels at least half opaque inside the sprite's rect,
    /// read once per texture and rect. A texture without CPU access, or a cell with no such pixel,
    /// gives the whole rect.
    /// </summary>
    public static Rect VisibleRect(Sprite sprite)
    {
        var texture = sprite.texture; var rect = sprite.textureRect;
        if (visible.TryGetValue((texture, rect), out var found)) return found;
        found = rect;
        if (texture.isReadable)
        {
            int x0 = Mathf.RoundToInt(rect.x), y0 = Mathf.RoundToInt(rect.y);
            int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
            var pixels = texture.GetPixels(x0, y0, width, height);
            int minX = width, minY = height, maxX = -1, maxY = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (pixels[y * width + x].a >= .5f)
                    {
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                    }
            if (maxX >= 0) found = new Rect(x0 + minX, y0 + minY, maxX - minX + 1, maxY - minY + 1);
        }
        visible[(texture, rect)] = found;
        return found;
    }
}
