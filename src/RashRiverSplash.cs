using UnityEngine;
using UnityEngine.Rendering;

// An asset-free splash: round drops thrown up in a ring and pulled down by gravity,
// each quad turned to the rendering camera and fading out, with a synthesized ploop.
public sealed class RashRiverSplash : MonoBehaviour
{
    Material paint; AudioClip ploop; Texture2D droplet;
    Mesh mesh; MeshRenderer image;
    /// <summary>
    /// At least 1.4 s, stretched in Start to cover the clip that actually plays.
    /// </summary>
    float lifetime = 1.4f, age;
    readonly Vector3[] velocity = new Vector3[40];
    readonly Vector3[] vertices = new Vector3[40 * 4];
    readonly Color[] colors = new Color[40 * 4];
    void Start()
    {
        droplet = new Texture2D(32,32,TextureFormat.RGBA32,false);
        var pixels = new Color[1024];
        // Alpha = (1 − r) × 8, clamped, gives a solid disc whose edge fades over the outer eighth
        // of its radius.
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) { float r = new Vector2(x - 15.5f, y - 15.5f).magnitude / 15f; pixels[y * 32 + x] = new Color(1f,1f,1f,Mathf.Clamp01((1f-r)*8f)); }
        droplet.SetPixels(pixels); droplet.Apply();
        paint = new Material(Shader.Find("Sprites/Default")); paint.mainTexture = droplet;
        mesh = new Mesh { name = "Comical splash droplets" }; mesh.MarkDynamic();
        // One seeded generator feeds the drop speeds and then the audio noise, so every splash
        // looks and sounds the same.
        var uvs = new Vector2[160]; var triangles = new int[240]; var random = new System.Random(349);
        for (int d = 0; d < 40; d++)
        {
            // 40 drops 9° apart, each thrown out at 3 units/s and up at 8–14 units/s.
            float angle = d * Mathf.PI * 2f / 40;
            velocity[d] = new Vector3(Mathf.Cos(angle) * 3f, 8f + (float)random.NextDouble() * 6f, Mathf.Sin(angle) * 3f);
            int v=d*4; uvs[v]=Vector2.zero; uvs[v+1]=Vector2.right; uvs[v+2]=Vector2.one; uvs[v+3]=Vector2.up;
            int t = d * 6; triangles[t]=v;triangles[t+1]=v+1;triangles[t+2]=v+2;triangles[t+3]=v;triangles[t+4]=v+2;triangles[t+5]=v+3;
        }
        // Vertices stay at the origin until the first Prepare places them.
        mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles;
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        image = gameObject.AddComponent<MeshRenderer>(); image.sharedMaterial = paint; image.shadowCastingMode = ShadowCastingMode.Off;
        // 11025 samples at 22050 Hz make half a second.
        var samples = new float[11025]; double phase = 0;
        for (int i=0;i<samples.Length;i++)
        {
            // Pitch slides from 515 Hz toward 65 Hz. Summing phase keeps the waveform continuous
            // while the frequency falls.
            double t=i/22050.0; phase += 2*System.Math.PI*(450*System.Math.Exp(-t*10)+65)/22050; float noise=(float)random.NextDouble()*2-1;
            // Decays with exp(−9t) after a linear attack that reaches full level in about 6.7 ms.
            samples[i] = (float)((System.Math.Sin(phase)*.7 + noise*.22) * System.Math.Exp(-t*9) * System.Math.Min(1,t*150));
        }
        ploop = AudioClip.Create("Cartoon river ploop", samples.Length, 1, 22050, false); ploop.SetData(samples,0);
        gameObject.AddComponent<RashCategoryGain>();
        var source = gameObject.AddComponent<AudioSource>();
        source.clip = KickstandGermanyTestAudio.Resolve("river_splash", ploop);
        source.spatialBlend=1; source.minDistance=6; source.maxDistance=100; source.volume=.45f;
        lifetime=Mathf.Max(1.4f,source.clip.length+.1f); source.Play();
    }
    void Update()
    {
        age += Time.deltaTime; if (age > lifetime) Destroy(gameObject);
    }
    void OnEnable() { Camera.onPreCull += Prepare; }
    void OnDisable() { Camera.onPreCull -= Prepare; }
    void Prepare(Camera camera)
    {
        if (!mesh) return;
        for (int d=0; d<40; d++)
        {
            // The 6t² term is a 12 units/s² pull, so a drop thrown up at 8 units/s peaks after
            // about 0.67 s.
            float t=age; Vector3 center=velocity[d]*t+Vector3.down*6*t*t;
            // Sin(d*3) sets each drop's size from 0.04 to 0.28, with quads 1.8 times taller than
            // wide.
            float size=.16f+.12f*Mathf.Sin(d*3); Vector3 right=camera.transform.right*size, up=camera.transform.up*size*1.8f;
            int v=d*4; vertices[v]=center-right-up;vertices[v+1]=center+right-up;vertices[v+2]=center+right+up;vertices[v+3]=center-right+up;
            // Fully opaque until about 1.02 s and gone by 1.35 s.
            Color color=new Color(.75f,.94f,1,Mathf.Clamp01((1.35f-t)*3));
            for(int i=0;i<4;i++) colors[v+i]=color;
        }
        // Bounds must follow the moving drops or culling would drop the splash.
        mesh.vertices=vertices; mesh.colors=colors; mesh.RecalculateBounds();
    }
    void OnDestroy() { if (mesh) Destroy(mesh); if (droplet) Destroy(droplet); if (paint) Destroy(paint); if (ploop) Destroy(ploop); }
}
