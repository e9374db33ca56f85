using UnityEngine;

/// <summary>
/// Dark streaked edges that close in on the road camera's image at speed. The race sets Strength
/// (0 to 1) every frame; Mode is the player's graphics choice, saved with the other graphics keys.
/// </summary>
[RequireComponent(typeof(Camera))]
public sealed class RashSpeedEdges : MonoBehaviour
{
    public const string ModeKey = "KICKSTAND_GRAPHICS_SPEED_EDGES";
    static readonly string[] names = { "OFF", "SOFT", "FULL" };
    // SOFT draws the edges at 55 % of their strength.
    static readonly float[] scales = { 0f, .55f, 1f };
    float strength;
    Material material;
    Texture2D streaks;

    /// <summary>
    /// 0 OFF, 1 SOFT, 2 FULL. FULL unless another choice was saved; an out-of-range value is
    /// clamped.
    /// </summary>
    public static int Mode => Mathf.Clamp(PlayerPrefs.GetInt(ModeKey, 2), 0, names.Length - 1);
    public static string Label => "SPEED EDGES: " + names[Mode];
    /// <summary>
    /// Steps forward with wrap-around; with three modes, two steps are one step back.
    /// </summary>
    public static void Cycle()
    {
        PlayerPrefs.SetInt(ModeKey, (Mode + 1) % names.Length);
        PlayerPrefs.Save();
    }
    public float Strength { get => strength; set => strength = Mathf.Clamp01(value); }

    void OnPostRender()
    {
        float amount = strength * scales[Mode];
        if (amount <= 0f || RashTrackWireframe.IsInspecting(gameObject)) return;
        if (!material)
        {
            // Rows of random length fade in from the screen edge: alpha (1 - u)² times the row's
            // streak, so u = 0.5 on a full row gives 0.25.
            streaks = new Texture2D(32, 64, TextureFormat.RGBA32, false) { name = "Speed edge streaks", wrapMode = TextureWrapMode.Repeat };
            var random = new System.Random(7);
            var pixels = new Color[32 * 64];
            for (int y = 0; y < 64; y++)
            {
                float streak = .35f + .65f * (float)random.NextDouble();
                for (int x = 0; x < 32; x++)
                {
                    float u = x / 31f;
                    pixels[y * 32 + x] = new Color(0f, 0f, 0f, (1f - u) * (1f - u) * streak);
                }
            }
            streaks.SetPixels(pixels);
            streaks.Apply(false, true);
            material = new Material(Shader.Find("Sprites/Default")) { name = "Speed edges", mainTexture = streaks };
        }
        material.color = new Color(1f, 1f, 1f, amount);
        // The band widens from 12 % to 22 % of the screen width with strength, and the streaks run
        // down the screen at 1.5 texture heights a second.
        float width = .12f + .1f * amount, scroll = Time.time * 1.5f;
        GL.PushMatrix();
        try
        {
            GL.LoadOrtho();
            material.SetPass(0);
            GL.Begin(GL.QUADS);
            // Left edge: u runs from the first texel column at x = 0 to the last at the band's inner side,
            // inside the texture so the repeat never wraps across u. The right band mirrors it.
            GL.TexCoord2(.02f, scroll); GL.Vertex3(0f, 0f, 0f);
            GL.TexCoord2(.02f, scroll + 1f); GL.Vertex3(0f, 1f, 0f);
            GL.TexCoord2(.96f, scroll + 1f); GL.Vertex3(width, 1f, 0f);
            GL.TexCoord2(.96f, scroll); GL.Vertex3(width, 0f, 0f);
            GL.TexCoord2(.96f, scroll + .5f); GL.Vertex3(1f - width, 0f, 0f);
            GL.TexCoord2(.96f, scroll + 1.5f); GL.Vertex3(1f - width, 1f, 0f);
            GL.TexCoord2(.02f, scroll + 1.5f); GL.Vertex3(1f, 1f, 0f);
            GL.TexCoord2(.02f, scroll + .5f); GL.Vertex3(1f, 0f, 0f);
            GL.End();
        }
        finally
        {
            GL.PopMatrix();
        }
    }

    void OnDestroy()
    {
        if (material) Destroy(material);
        if (streaks) Destroy(streaks);
    }
}
