// A plain stand-in of the Unity engine's rendering objects: they hold what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum TextAlignment { Left, Center, Right }

    // Shader property values kept by id: float (also for ints), Vector4, Color, Matrix4x4, Texture, Vector4[] or float[].
    static class Props
    {
        internal static float F(object o) => o is float f ? f : o is int i ? i : 0;
        internal static Vector4 V(object o) => o is Vector4 v ? v : o is Color c ? new Vector4(c.r, c.g, c.b, c.a) : default;
        internal static Color C(object o) => o is Color c ? c : o is Vector4 v ? new Color(v.x, v.y, v.z, v.w) : default;
        internal static int Id(string name) => Shader.PropertyToID(name);
        // The axis-aligned box around a local box moved by a matrix.
        internal static Bounds Xf(Matrix4x4 m, Bounds b)
        {
            var e = b.extents;
            var x = new Vector3(Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z, Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z, Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(b.center), x * 2);
        }
    }

    public class Shader : Object
    {
        // Defaults of the properties that the shader's Properties block declares (textures declared with null).
        internal readonly Dictionary<int, object> defaults = new Dictionary<int, object>();
        public int renderQueue { get; private set; } = 2000;
        /// <summary>
        /// Always true here; Unity gives false for a shader that cannot run on the current GPU.
        /// </summary>
        public bool isSupported => true;

        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }

        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static object G(int id) => globals.TryGetValue(id, out var o) ? o : null;
        public static void SetGlobalFloat(string name, float value) => globals[Props.Id(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalInt(string name, int value) => globals[Props.Id(name)] = (float)value;
        public static void SetGlobalInt(int nameID, int value) => globals[nameID] = (float)value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[Props.Id(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => globals[Props.Id(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals[Props.Id(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[Props.Id(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => globals[nameID] = value;
        public static void SetGlobalVectorArray(string name, IList<Vector4> values) => globals[Props.Id(name)] = values.ToArray();
        public static void SetGlobalVectorArray(int nameID, IList<Vector4> values) => globals[nameID] = values.ToArray();
        public static Vector4 GetGlobalVector(string name) => Props.V(G(Props.Id(name)));
        public static Vector4 GetGlobalVector(int nameID) => Props.V(G(nameID));

        // The engine's built-in shaders that the game asks for, in .shader syntax.
        static readonly Dictionary<string, string> builtIn = new Dictionary<string, string>
        {
            ["Sprites/Default"] = "Shader \"Sprites/Default\" { Properties { _MainTex (\"Sprite Texture\", 2D) = \"white\" {} _Color (\"Tint\", Color) = (1,1,1,1) } SubShader { Tags { \"Queue\"=\"Transparent\" } } }",
            ["Standard"] = "Shader \"Standard\" { Properties { _Color (\"Color\", Color) = (1,1,1,1) _MainTex (\"Albedo\", 2D) = \"white\" {} _Cutoff (\"Alpha Cutoff\", Range(0,1)) = 0.5 _Glossiness (\"Smoothness\", Range(0,1)) = 0.5 _Metallic (\"Metallic\", Range(0,1)) = 0 _BumpMap (\"Normal Map\", 2D) = \"bump\" {} _EmissionColor (\"Color\", Color) = (0,0,0,1) _EmissionMap (\"Emission\", 2D) = \"white\" {} _Mode (\"Mode\", Float) = 0 _SrcBlend (\"Src\", Float) = 1 _DstBlend (\"Dst\", Float) = 0 _ZWrite (\"ZWrite\", Float) = 1 } }",
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        static Dictionary<string, string> files;
        // Built-in names first, then every .shader file under the build's Resources folder, by the name on its first line.
        public static Shader Find(string name)
        {
            if (builtIn.TryGetValue(name, out var src)) { if (!loaded.TryGetValue(name, out var s)) loaded[name] = s = Parse(name, src); return s; }
            if (files == null)
            {
                files = new Dictionary<string, string>();
                var root = Path.Combine(AppContext.BaseDirectory, "Resources");
                if (Directory.Exists(root))
                    foreach (var f in Directory.EnumerateFiles(root, "*.shader", SearchOption.AllDirectories))
                        if (NameOf(File.ReadLines(f).FirstOrDefault() ?? "") is string n) files.TryAdd(n, f);
            }
            return files.TryGetValue(name, out var file) ? LoadShaderFile(file) : null;
        }
        static string NameOf(string text) { var m = Regex.Match(text, "^\\s*Shader\\s+\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }
        // Contract with Resources.Load: reads a .shader file (first line `Shader "Name"`); the same file gives the same shader.
        internal static Shader LoadShaderFile(string file)
        {
            file = Path.GetFullPath(file);
            if (!loaded.TryGetValue(file, out var s)) { var text = File.ReadAllText(file); loaded[file] = s = Parse(NameOf(text) ?? Path.GetFileNameWithoutExtension(file), text); }
            return s;
        }
        // Reads the Properties block (`_Name ("Label", Type) = default`) and the "Queue" tag.
        static Shader Parse(string name, string text)
        {
            var s = new Shader { name = name };
            float N(string x) => float.Parse(x.Trim(), CultureInfo.InvariantCulture);
            foreach (Match m in Regex.Matches(text, "(\\w+)\\s*\\(\\s*\"[^\"]*\"\\s*,\\s*(\\w+)\\s*(\\([^)]*\\))?\\s*\\)\\s*=\\s*(\\([^)]*\\)|-?[\\d.]+|\"[^\"]*\")"))
            {
                string type = m.Groups[2].Value, d = m.Groups[4].Value;
                var v = d.StartsWith("(") ? d.Trim('(', ')').Split(',').Select(N).ToArray() : null;
                s.defaults[PropertyToID(m.Groups[1].Value)] = type == "Color" ? new Color(v[0], v[1], v[2], v[3]) : type == "Vector" ? new Vector4(v[0], v[1], v[2], v[3]) : d.StartsWith("\"") ? null : (object)N(d);
            }
            var q = Regex.Match(text, "\"Queue\"\\s*=\\s*\"(\\w+)([+-]\\d+)?\"");
            if (q.Success) s.renderQueue = q.Groups[1].Value switch { "Background" => 1000, "AlphaTest" => 2450, "GeometryLast" => 2500, "Transparent" => 3000, "Overlay" => 4000, _ => 2000 } + (q.Groups[2].Success ? int.Parse(q.Groups[2].Value, CultureInfo.InvariantCulture) : 0);
            return s;
        }
    }

    public class Material : Object
    {
        internal Dictionary<int, object> p = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; }
        internal override Object Clone() => new Material(this);
        public Material(Material source) { shader = source.shader; p = new Dictionary<int, object>(source.p); keywords = new HashSet<string>(source.keywords); queue = source.queue; enableInstancing = source.enableInstancing; name = source.name; }
        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        public bool enableInstancing { get; set; }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        /// <summary>
        /// Always true and sets up nothing; Unity activates the pass for drawing and can return
        /// false for a pass that should not be drawn.
        /// </summary>
        public bool SetPass(int pass) => true;
        object Get(int id) => p.TryGetValue(id, out var o) || shader != null && shader.defaults.TryGetValue(id, out o) ? o : null;
        public bool HasProperty(string name) => HasProperty(Props.Id(name));
        public bool HasProperty(int nameID) => p.ContainsKey(nameID) || shader != null && shader.defaults.ContainsKey(nameID);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        // The main texture's scale and offset live in the vector `_MainTex_ST` (xy scale, zw offset).
        Vector4 ST { get => Get(Props.Id("_MainTex_ST")) is Vector4 v ? v : new Vector4(1, 1, 0, 0); set => p[Props.Id("_MainTex_ST")] = value; }
        public Vector2 mainTextureOffset { get => new Vector2(ST.z, ST.w); set => ST = new Vector4(ST.x, ST.y, value.x, value.y); }
        public Vector2 mainTextureScale { get => new Vector2(ST.x, ST.y); set => ST = new Vector4(value.x, value.y, ST.z, ST.w); }
        public void SetFloat(string name, float value) => p[Props.Id(name)] = value;
        public void SetFloat(int nameID, float value) => p[nameID] = value;
        public void SetInt(string name, int value) => p[Props.Id(name)] = (float)value;
        public void SetInt(int nameID, int value) => p[nameID] = (float)value;
        public void SetVector(string name, Vector4 value) => p[Props.Id(name)] = value;
        public void SetVector(int nameID, Vector4 value) => p[nameID] = value;
        public void SetColor(string name, Color value) => p[Props.Id(name)] = value;
        public void SetColor(int nameID, Color value) => p[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => p[Props.Id(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => p[nameID] = value;
        public void SetTexture(string name, Texture value) => p[Props.Id(name)] = value;
        public void SetTexture(int nameID, Texture value) => p[nameID] = value;
        public void SetVectorArray(string name, IList<Vector4> values) => p[Props.Id(name)] = values.ToArray();
        public void SetVectorArray(int nameID, IList<Vector4> values) => p[nameID] = values.ToArray();
        public float GetFloat(string name) => Props.F(Get(Props.Id(name)));
        public float GetFloat(int nameID) => Props.F(Get(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public Vector4 GetVector(string name) => Props.V(Get(Props.Id(name)));
        public Vector4 GetVector(int nameID) => Props.V(Get(nameID));
        public Color GetColor(string name) => Props.C(Get(Props.Id(name)));
        public Color GetColor(int nameID) => Props.C(Get(nameID));
        public Texture GetTexture(string name) => Get(Props.Id(name)) as Texture;
        public Texture GetTexture(int nameID) => Get(nameID) as Texture;

        // Contract with Resources.Load: reads a .mat file, a plain text format: the first line is the shader's name (as
        // Shader.Find knows it), then one property a line, `_Name value` for a float or `_Name r g b a` for a color.
        internal static Material LoadMat(string file)
        {
            var lines = File.ReadAllLines(file);
            var m = new Material(Shader.Find(lines.Length > 0 ? lines[0].Trim() : "")) { name = Path.GetFileNameWithoutExtension(file) };
            foreach (var line in lines.Skip(1))
            {
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var v = w.Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length == 1) m.SetFloat(w[0], v[0]); else if (v.Length == 4) m.SetColor(w[0], new Color(v[0], v[1], v[2], v[3]));
            }
            return m;
        }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> p = new Dictionary<int, object>();
        object Get(int id) => p.TryGetValue(id, out var o) ? o : null;
        public void Clear() => p.Clear();
        public void SetFloat(string name, float value) => p[Props.Id(name)] = value;
        public void SetFloat(int nameID, float value) => p[nameID] = value;
        public void SetInt(string name, int value) => p[Props.Id(name)] = (float)value;
        public void SetInt(int nameID, int value) => p[nameID] = (float)value;
        public void SetVector(string name, Vector4 value) => p[Props.Id(name)] = value;
        public void SetVector(int nameID, Vector4 value) => p[nameID] = value;
        public void SetColor(string name, Color value) => p[Props.Id(name)] = value;
        public void SetColor(int nameID, Color value) => p[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => p[Props.Id(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => p[nameID] = value;
        public void SetTexture(string name, Texture value) => p[Props.Id(name)] = value;
        public void SetTexture(int nameID, Texture value) => p[nameID] = value;
        public void SetVectorArray(string name, IList<Vector4> values) => p[Props.Id(name)] = values.ToArray();
        public void SetVectorArray(int nameID, IList<Vector4> values) => p[nameID] = values.ToArray();
        public float GetFloat(string name) => Props.F(Get(Props.Id(name)));
        public float GetFloat(int nameID) => Props.F(Get(nameID));
        public Vector4 GetVector(string name) => Props.V(Get(Props.Id(name)));
        public Vector4 GetVector(int nameID) => Props.V(Get(nameID));
        public Color GetColor(string name) => Props.C(Get(Props.Id(name)));
        public Color GetColor(int nameID) => Props.C(Get(nameID));
    }

    public class ShaderVariantCollection : Object
    {
        readonly HashSet<ShaderVariant> variants = new HashSet<ShaderVariant>();
        public struct ShaderVariant
        {
            public Shader shader; public PassType passType; public string[] keywords;
            public ShaderVariant(Shader shader, PassType passType, params string[] keywords) { this.shader = shader; this.passType = passType; this.keywords = keywords; }
        }
        public bool isWarmedUp { get; private set; }
        public bool Add(ShaderVariant variant) { isWarmedUp = false; return variants.Add(variant); }
        /// <summary>
        /// Compiles nothing; it only marks the collection warmed up, and the next Add clears that
        /// mark again.
        /// </summary>
        public void WarmUp() => isWarmedUp = true;
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        readonly HashSet<Material> owned = new HashSet<Material>();
        Dictionary<int, object> block;
        Bounds? localSet;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        // Reading material(s) gives this renderer its own copies of its shared materials, once.
        public Material material { get { Own(0); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < mats.Length; i++) Own(i); return sharedMaterials; } set => sharedMaterials = value; }
        void Own(int i)
        {
            if (i >= mats.Length || mats[i] == null || owned.Contains(mats[i])) return;
            var m = new Material(mats[i]); m.name = mats[i].name + " (Instance)"; mats[i] = m; owned.Add(m);
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : new Dictionary<int, object>(properties.p);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.p.Clear(); if (block != null) foreach (var kv in block) dest.p[kv.Key] = kv.Value; }
        internal virtual Bounds MeshBounds => default;
        internal virtual Matrix4x4 BoundsMatrix => transform.localToWorldMatrix;
        public Bounds localBounds { get => localSet ?? MeshBounds; set => localSet = value; }
        public void ResetLocalBounds() => localSet = null;
        public Bounds bounds => Props.Xf(BoundsMatrix, localBounds);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds
        {
            get
            {
                var text = GetComponent<TextMesh>(); if (text != null) return text.Bounds;
                var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        float[] shapeWeights = new float[0];
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public void SetBlendShapeWeight(int index, float value) { if (index >= shapeWeights.Length) Array.Resize(ref shapeWeights, index + 1); shapeWeights[index] = value; }
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
        internal override Matrix4x4 BoundsMatrix => rootBone != null ? rootBone.localToWorldMatrix : transform.localToWorldMatrix;
        // The skinned, blend-shaped vertices relative to this renderer's transform; without useScale, its scale divided out too.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            var toLocal = useScale ? Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse : transform.worldToLocalMatrix;
            sharedMesh.Bake(mesh, shapeWeights, bones, toLocal, transform.localToWorldMatrix);
        }
    }

    public class SpriteRenderer : Renderer
    {
        static Material spritesDefault;
        public SpriteRenderer() { sharedMaterial = spritesDefault ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        // Flipping mirrors the sprite about its pivot.
        internal override Bounds MeshBounds
        {
            get
            {
                if (sprite == null) return default;
                var b = sprite.bounds; var c = b.center;
                return new Bounds(new Vector3(flipX ? -c.x : c.x, flipY ? -c.y : c.y, c.z), b.size);
            }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        internal override Bounds MeshBounds { get { var b = Mesh.BoundsOf(points); b.Expand(Math.Max(startWidth, endWidth)); return b; } }
        internal override Matrix4x4 BoundsMatrix => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        // The text's box: a line is fontSize / 10 units tall (times characterSize), a character half as wide; placed by its anchor.
        internal Bounds Bounds
        {
            get
            {
                // Unity measures the text from the font's glyphs; here the font is ignored and the
                // box comes from character counts alone.
                var lines = (text ?? "").Split('\n'); float em = (fontSize > 0 ? fontSize : 16) * characterSize / 10;
                float w = lines.Max(l => l.Length) * em * .5f, h = em * lines.Length;
                int col = (int)anchor % 3, row = (int)anchor / 3;
                return new Bounds(new Vector3((1 - col) * w / 2, (row - 1) * h / 2, 0), new Vector3(w, h, 0));
            }
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Skybox : Behaviour { public Material material { get; set; } }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1);
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(.212f, .227f, .259f, 1);
        public static Color ambientEquatorColor { get; set; } = new Color(.114f, .125f, .133f, 1);
        public static Color ambientGroundColor { get; set; } = new Color(.047f, .043f, .035f, 1);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float reflectionIntensity { get; set; } = 1;
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150;
        /// <summary>
        /// Always Linear here; Unity reports the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed names for a device that draws nothing; Unity reports the actual graphics device.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        /// <summary>
        /// Unity reports the processor's name; here it is read from /proc/cpuinfo where that file
        /// exists, and otherwise only the process architecture's name is given.
        /// </summary>
        public static string processorType => (File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':')[1].Trim() : null) ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>
        /// Unity reports the system's memory in megabytes; here it is the total available memory
        /// the .NET garbage collector reports, shifted right by 20 bits into megabytes.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
    }


    // The screen is 1280x720 until SetResolution changes it.
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    // Nothing is drawn, so the screen is black.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int w = Screen.width * Math.Max(1, superSize), h = Screen.height * Math.Max(1, superSize);
            File.WriteAllBytes(filename, Texture2D.Png(Enumerable.Repeat(new Color32(0, 0, 0, 255), w * h).ToArray(), w, h));
        }
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) => renderTexture.Fill(Color.black);
    }

    public struct FrameTiming { public double cpuFrameTime, cpuMainThreadFrameTime, cpuRenderThreadFrameTime, cpuMainThreadPresentWaitTime, gpuFrameTime; }
    // Frame timing statistics are off in this player: no timings are reported.
    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    // Draw calls record nothing; Blit without a material copies pixels.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { if (mat == null) Blit(source, dest); }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { if (source != null && dest != null) dest.CopyFrom(source, scale, offset); }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex = 0) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null, int pass = -1) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    // Immediate-mode drawing records nothing; Clear clears the active render texture.
    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1) { if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor); }
        /// <summary>
        /// Gives the matrix back unchanged; Unity adapts it to the graphics API's conventions,
        /// which can change the depth range and flip Y when rendering into a texture.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum PassType { Normal = 0, Vertex = 1, VertexLM = 2, ForwardBase = 4, ForwardAdd = 5, ShadowCaster = 8, Deferred = 10, Meta = 11, MotionVectors = 12, ScriptableRenderPipeline = 13, ScriptableRenderPipelineDefaultUnlit = 14 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    // Records nothing: executing it draws nothing.
    public class CommandBuffer
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void SetRenderTarget(RenderTexture rt) { }
        public void SetViewport(Rect pixelRect) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void GenerateMips(RenderTexture rt) { }
    }
}
