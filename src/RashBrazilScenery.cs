using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Fence placed at a course point and turned 90 degrees from the road heading. Each instance builds
/// and owns its mesh and material, and destroys them in OnDestroy.
/// </summary>
public sealed class RashBrazilPropertyFence : MonoBehaviour {
    Mesh mesh;
    Material material;
    MeshRenderer body;
    RashSceneShade shade;
    MaterialPropertyBlock block;
    public float Distance, Lane;

    public void Initialize(float distance, float lane) {
        Distance = distance; Lane = lane;
        transform.position = RashCourse.Point(distance, lane);
        transform.rotation = Quaternion.Euler(0, RashCourse.Heading(distance) + 90, 0);
        mesh = RashBrazilScenery3D.BuildPropertyFence();
        material = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilWorld"));
        GameObject child = new GameObject("Timber rails", typeof(MeshFilter), typeof(MeshRenderer));
        child.transform.SetParent(transform, false);
        child.GetComponent<MeshFilter>().sharedMesh = mesh;
        body = child.GetComponent<MeshRenderer>();
        body.sharedMaterial = material;
        body.shadowCastingMode = ShadowCastingMode.Off;
        body.receiveShadows = false;
        shade = GetComponentInParent<RashSceneShade>();
        block = new MaterialPropertyBlock();
        // Camera.onPreCull is static, so this subscription must be removed in OnDestroy.
        Camera.onPreCull += Prepare;
    }

    void Prepare(Camera camera) {
        // The callback can still fire after the child renderer has been destroyed.
        if (!body) return;
        // Visibility is re-checked before every camera cull, so toggling the remaster or changing
        // country takes effect without rebuilding the fence.
        body.enabled = RashRemaster.Enabled && RashBrazilScenery3D.Enabled && RashCourse.CountryIndex == 0;
        // Falls back to white when there is no RashSceneShade parent.
        block.SetColor("_Tint", shade ? shade.TintAt(transform.position) : Color.white);
        body.SetPropertyBlock(block);
    }

    void OnDestroy() {
        Camera.onPreCull -= Prepare;
        if (mesh) Destroy(mesh); if (material) Destroy(material);
    }
}

public sealed class RashBrazilRoadDebris : MonoBehaviour {
    static readonly Dictionary<int, Texture2D> oils = new Dictionary<int, Texture2D>();
    static Material oilMaterial, solidMaterial;
    SpriteRenderer source;
    GameObject visual;
    MeshRenderer image;
    MeshFilter filter;
    Mesh owned;
    int type;
    float distance, lane;
    MaterialPropertyBlock block;
    Vector3 origin;

    public int Type { get { return type; } }
    /// <summary>
    /// Types 0–3 are oil slicks. Prepare draws only types 0–8.
    /// </summary>
    public bool IsOil { get { return type >= 0 && type <= 3; } }
    public GameObject Visual { get { return visual; } }

    public void Initialize(int value, float z, float x) {
        type = value; distance = z; lane = x; origin = RashCourse.Point(z, x);
        source = GetComponent<SpriteRenderer>(); block = new MaterialPropertyBlock();
    }

    void OnEnable() { Camera.onPreCull += Prepare; }
    /// <summary>
    /// The visual is parented to this object's parent, so it does not inherit this object's active
    /// state and must be hidden here.
    /// </summary>
    void OnDisable() { Camera.onPreCull -= Prepare; if (visual) visual.SetActive(false); }

    void OnDestroy() {
        if (visual) Destroy(visual);
        if (owned) Destroy(owned);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() {
        if (oilMaterial) Destroy(oilMaterial);
        if (solidMaterial) Destroy(solidMaterial);
        solidMaterial = null; oilMaterial = null; oils.Clear();
    }

    void Prepare(Camera camera) {
        if ((camera.cullingMask & (1 << gameObject.layer)) == 0) return;
        bool enabled = RashRemaster.Enabled && RashBrazilScenery3D.Enabled && RashCourse.CountryIndex == 0 && type >= 0 && type <= 8;
        // The sprite and the 3D replacement are never shown together.
        if (source) source.enabled = !enabled;
        // Squared distances avoid a square root. For example, with far clip 500 the limit is 520²
        // = 270400.
        bool near = enabled && (camera.transform.position - origin).sqrMagnitude <
            (camera.farClipPlane + 20) * (camera.farClipPlane + 20);
        // The visual is created lazily, on the first camera that comes near.
        if (!visual && near) Create();
        if (!visual) return;
        visual.SetActive(near);
        if (!near) return;
        visual.layer = gameObject.layer;
        // Solid debris swaps meshes with the flag set beyond 100 units. Oil keeps its fixed
        // road-fitted mesh.
        if (!IsOil) filter.sharedMesh = RashBrazilScenery3D.HdDebrisMesh(type,
            (camera.transform.position - origin).sqrMagnitude > 100 * 100);
    }

    void Create() {
        visual = new GameObject(IsOil ? "Road-conforming oil " + type : "Brazil HD road debris " + type,
            typeof(MeshFilter), typeof(MeshRenderer));
        visual.transform.SetParent(transform.parent, false);
        filter = visual.GetComponent<MeshFilter>(); image = visual.GetComponent<MeshRenderer>();
        image.shadowCastingMode = ShadowCastingMode.Off; image.receiveShadows = false;
        if (IsOil) {
            if (!oilMaterial) oilMaterial = new Material(Resources.Load<Shader>("Remaster/BrazilHD/OilSlick"));
            Texture2D texture;
            if (!oils.TryGetValue(type, out texture))
                texture = Resources.Load<Texture2D>("Remaster/BrazilHD/References/brazil-road-prop-" + type.ToString("000"));
            oils[type] = texture; image.sharedMaterial = oilMaterial;
            block.SetTexture("_MainTex", texture);
            block.SetTexture("_RoadTex", Resources.Load<Texture2D>("Remaster/Roads/brazil"));
            // The oil mesh belongs to this instance and is destroyed in OnDestroy. Its vertices
            // already carry the road position, so the visual keeps its default local transform.
            image.SetPropertyBlock(block); owned = OilMesh(); filter.sharedMesh = owned;
            return;
        }
        if (!solidMaterial) solidMaterial = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilWorld"));
        image.sharedMaterial = solidMaterial;
        filter.sharedMesh = RashBrazilScenery3D.HdDebrisMesh(type, false);
        // The small lift keeps the debris off the road plane.
        visual.transform.position = RoadSurfacePoint(distance, lane) + Vector3.up * 0.012f;
        visual.transform.rotation = Quaternion.Euler(0, RashCourse.Heading(distance), 0);
        // Types up to 5 use scale 0.62, and types 6–8 use 0.65.
        visual.transform.localScale = Vector3.one * (type <= 5 ? 0.62f : 0.65f);
    }

    Mesh OilMesh() {
        // The grid is 11×11 = 121 vertices, giving 10×10 cells, 200 triangles and 600 indices. It
        // spans 2.8 along the road and 3 across, centred on the debris.
        Vector3[] vertices = new Vector3[11 * 11]; Vector2[] uvs = new Vector2[vertices.Length];
        List<int> indices = new List<int>();
        for (int j = 0; j <= 10; j++) for (int i = 0; i <= 10; i++) {
            int vertex = j * 11 + i; float u = i / 10f, v = j / 10f;
            vertices[vertex] = RoadSurfacePoint(distance + (v - .5f) * 2.8f, lane + (u - .5f) * 3f) + Vector3.up * .014f;
            uvs[vertex] = new Vector2(u, v);
            if (i < 10 && j < 10) indices.AddRange(new[] { vertex, vertex + 11, vertex + 1, vertex + 1, vertex + 11, vertex + 12 });
        }
        Mesh result = new Mesh { name = "Road-fit oil patch " + type, vertices = vertices, uv = uvs };
        result.SetTriangles(indices, 0); result.RecalculateNormals(); result.RecalculateBounds(); return result;
    }

    /// <summary>
    /// Height comes from the road quad between the rows bracketing z, with edges at ±half across
    /// the road.
    /// </summary>
    public static Vector3 RoadSurfacePoint(float z, float lane) {
        float[] rows = RashRoadGeometry.Rows(z - 7, z + 7);
        // Defaults to the 6-unit grid. For z = 20, near is 18 and far is 24. A row in (18, 20]
        // raises near, and a row in [20, 24) lowers far.
        float near = Mathf.Floor(z / 6) * 6, far = near + 6;
        foreach (float row in rows) { if (row <= z && row > near) near = row; if (row >= z && row < far) far = row; }
        Vector3 best = RashCourse.Point(z, lane);
        float half = 7.734375f;
        Vector3 ln = RashCourse.Point(near, -half), rn = RashCourse.Point(near, half);
        Vector3 lf = RashCourse.Point(far, -half), rf = RashCourse.Point(far, half);
        float y;
        // If the point is outside the first triangle or it is degenerate, the second triangle's
        // height is used regardless.
        if (!TriangleY(best, ln, lf, rn, out y)) TriangleY(best, rn, lf, rf, out y);
        best.y = y + (RashCourse.NearIntersection(z, RashRoadGeometry.HalfJunction + .75f) ? .045f : 0);
        return best;
    }

    /// <summary>
    /// Barycentric weights in the XZ plane. The 0.001 tolerance counts points on the shared
    /// diagonal as inside. A degenerate triangle gives a.y and false.
    /// </summary>
    static bool TriangleY(Vector3 point, Vector3 a, Vector3 b, Vector3 c, out float y) {
        float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
        if (Mathf.Abs(den) < 1E-06f) { y = a.y; return false; }
        float x = ((b.z - c.z) * (point.x - c.x) + (c.x - b.x) * (point.z - c.z)) / den;
        float z = ((c.z - a.z) * (point.x - c.x) + (a.x - c.x) * (point.z - c.z)) / den;
        y = x * a.y + z * b.y + (1 - x - z) * c.y;
        return x >= -.001f && z >= -.001f && x + z <= 1.001f;
    }
}
