using UnityEngine;

/// <summary>
/// Draws one crash-scene frame into a 960x672 texture. Load must succeed before Sample, and Dispose
/// frees what Load made.
/// </summary>
public sealed class RashWreckFilm : System.IDisposable
{
    [System.Serializable] private class Cell { public float x, y, w, h; }
    [System.Serializable] private class Atlas { public Cell[] actors, props; }
    private Texture2D actors, props, background;
    private Atlas atlas;
    private Material material;
    private RenderTexture output;
    private float previous = -1f;

    /// <summary>
    /// Stays null until the first Sample.
    /// </summary>
    public Texture Output => previous < 0 ? null : output;

    public bool Load()
    {
        background = Resources.Load<Texture2D>("Remaster/WreckProof/background");
        var json = Resources.Load<TextAsset>("Remaster/WreckProof/atlas");
        actors = Resources.Load<Texture2D>("Remaster/WreckProof/actors");
        props = Resources.Load<Texture2D>("Remaster/WreckProof/props");
        var shader = Resources.Load<Shader>("Remaster/WreckProof/Cutout");
        if (!json || !actors || !props || !shader) return false;
        atlas = JsonUtility.FromJson<Atlas>(json.text);
        // Only the parsed atlas is kept.
        Resources.UnloadAsset(json);
        material = new Material(shader);
        output = new RenderTexture(960, 672, 0, RenderTextureFormat.ARGB32) { name = "Pose animated wreck proof", filterMode = FilterMode.Bilinear };
        output.Create();
        return true;
    }

    private void Draw(Texture2D texture, Cell cell, float x, float y, float width, float height)
    {
        // Props keep their cell aspect. A 100x50 cell at width 65 gets height 32.5, whatever was
        // passed.
        if (texture == props) height = width * cell.h / cell.w;
        // Cells are measured from the top, so v is flipped.
        var uv = new Rect(cell.x / texture.width, 1f - (cell.y + cell.h) / texture.height, cell.w / texture.width, cell.h / texture.height);
        // The RT uses pixels-in-3x design coordinates.
        Graphics.DrawTexture(new Rect(x * 3, y * 3, width * 3, height * 3), texture, uv, 0, 0, 0, 0, Color.white, material);
    }

    private void Actor(int pose, float x, float footY)
    {
        var cell = atlas.actors[pose];
        // 290 atlas pixels become 50 design units, drawn bottom-centred on x and footY.
        float width = cell.w / 290f * 50f;
        float height = cell.h / 290f * 50f;
        Draw(actors, cell, x - width * .5f, footY - height, width, height);
    }

    public Texture Sample(float frame)
    {
        // Repeating a frame returns the texture without redrawing.
        if (Mathf.Approximately(previous, frame)) return output;
        previous = frame;
        var old = RenderTexture.active;
        try
        {
            RenderTexture.active = output;
            GL.Clear(true, true, Color.clear);
            GL.PushMatrix();
            try
            {
                // Top-left origin, 3x of a 320x224 design space.
                GL.LoadPixelMatrix(0, 960, 672, 0);
                Graphics.DrawTexture(new Rect(0, 168, 960, 384), background);
                Draw(props, atlas.props[1], 212, 154, 65, 27);
                if (frame < 7) Actor(0, 111, 165);
                else if (frame < 10) Actor(1, 111, 165);
                else if (frame < 12) Actor(2, 111, 165);
                else if (frame < 15) Actor(4, 111, 165);
                else if (frame < 18) Actor(5, 111, 165);
                else if (frame < 20) Actor(6, 111, 165);
                else if (frame < 29) Actor(7, 111, 165);
                else if (frame < 46) Actor(6, 111, 165);
                else if (frame < 49) Actor(10, 108, 165);
                else if (frame < 52) Actor(11, 102, 165);
                else if (frame < 56) Actor(13, 97, 165);
                else Actor(15, 94, 165);
                // First flying crash item: frames 13-26.
                if (frame >= 13 && frame <= 26)
                {
                    // Slides from 365 to -100 over 13 frames. Frame 19.5 is at 132.5.
                    float x = Mathf.Lerp(365, -100, Mathf.InverseLerp(13, 26, frame));
                    Draw(props, atlas.props[0], x, 101, 83, 53);
                }
                // Second flying crash item: frames 39-52.
                if (frame >= 39 && frame <= 52)
                {
                    float x = Mathf.Lerp(365, -100, Mathf.InverseLerp(39, 52, frame));
                    Draw(props, atlas.props[0], x, 109, 83, 53);
                }
            }
            finally { GL.PopMatrix(); }
        }
        finally { RenderTexture.active = old; }
        return output;
    }

    /// <summary>
    /// Edit mode does not allow Destroy, so DestroyImmediate is used there.
    /// </summary>
    private static void Destroy(Object o) { if (!o) return; if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o); }
    public void Dispose()
    {
        if (output) { output.Release(); Destroy(output); }
        Destroy(material);
        if (actors) Resources.UnloadAsset(actors);
        if (props) Resources.UnloadAsset(props);
        if (background) Resources.UnloadAsset(background);
        // Output reads null again, and the next Sample redraws.
        previous = -1f;
    }
}
