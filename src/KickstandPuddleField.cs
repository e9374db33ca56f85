using System.Collections.Generic;
using UnityEngine;

/// <summary>Bounded visual puddles with optional bounded slippery hazards. No shared road mesh mutation.</summary>
public sealed class KickstandPuddleField : MonoBehaviour
{
    RashPrototype owner;
    Material material;
    Mesh mesh;
    MeshRenderer body;
    readonly List<Puddle> puddles = new List<Puddle>();
    float lastFocus = -10000;
    public IReadOnlyList<Puddle> Puddles => puddles;
    public int VisiblePuddles { get; private set; }

    public void Initialize(RashPrototype prototype, List<RashRoadObstacle> obstacles)
    {
        owner = prototype;
        // A fixed seed gives the same puddle layout on every run. Reordering the random draws
        // changes it.
        var random = new System.Random(131104);
        // Puddles are spaced 150 to 250 m apart and kept at least 150 m off both course ends.
        for (float d = 170; d < RashCourse.FinishDistance - 150; d += 150 + (float)random.NextDouble() * 100)
        {
            // Heading change over 110 m, in radians per metre. A 20° bend gives about .0032 and is
            // kept, while 30° gives about .0048 and is skipped.
            float curvature = Mathf.Abs(Mathf.DeltaAngle(RashCourse.Heading(d - 55), RashCourse.Heading(d + 55))) * Mathf.Deg2Rad / 110;
            if (curvature > .004f) continue;
            // Lane stays within 65% of the half width.
            float lane = ((float)random.NextDouble() * 2 - 1) * RashCourse.HalfWidth(d) * .65f;
            var puddle = new Puddle { distance = d, lane = lane, width = 1.1f + (float)random.NextDouble() * .7f, length = 2.4f + (float)random.NextDouble() * 1.8f };
            // Every third kept puddle (indices 0, 3, 6…) gets a hazard. Hazards join the shared
            // obstacle list and start inactive.
            if (puddles.Count % 3 == 0)
            {
                puddle.hazard = new RashRoadObstacle { Distance = d, Lane = lane, Radius = puddle.width * .85f, Effect = RashRoadObstacle.EffectKind.Slippery, Name = "RAIN PUDDLE", Active = false, SlipSeconds = .28f, SlipGrip = .6f, SlipDrift = .9f };
                obstacles.Add(puddle.hazard);
            }
            puddles.Add(puddle);
        }
        material = new Material(Resources.Load<Shader>("Remaster/SharedWeather/Puddle")) { name = "Rain puddle sky sheen" };
        mesh = new Mesh { name = "Local puddle pool" };
        var holder = new GameObject("Nearby rain puddles", typeof(MeshFilter), typeof(MeshRenderer));
        holder.transform.SetParent(transform, false);
        holder.GetComponent<MeshFilter>().sharedMesh = mesh;
        body = holder.GetComponent<MeshRenderer>(); body.sharedMaterial = material;
        body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; body.receiveShadows = false;
        Refresh(owner.PresentationDistance);
    }
    void Update() { Refresh(owner.PresentationDistance); }
    public void Refresh(float focus)
    {
        // Hazard state updates every frame, even when the mesh rebuild below is skipped.
        foreach (var puddle in puddles) if (puddle.hazard != null) puddle.hazard.Active = KickstandRainWeather.PuddleHazards && KickstandRainWeather.Wetness > .4f;
        body.enabled = RashRemaster.Enabled && RashBrazilScenery3D.Enabled && KickstandRainWeather.Wetness > .01f;
        // The mesh is rebuilt only after the focus moves 80 m. The initial -10000 forces the first
        // build.
        if (Mathf.Abs(focus - lastFocus) < 80) return;
        lastFocus = focus;
        var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        VisiblePuddles = 0;
        foreach (var puddle in puddles)
        {
            if (Mathf.Abs(puddle.distance - focus) > 420) continue;
            VisiblePuddles++;
            int start = vertices.Count;
            // One centre vertex and 16 rim vertices form an ellipse, lifted .025 above the road
            // surface.
            vertices.Add(RashCourse.Point(puddle.distance, puddle.lane) + Vector3.up * .025f); uv.Add(Vector2.zero);
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8;
                float forward = Mathf.Sin(angle) * puddle.length;
                float lane = puddle.lane + Mathf.Cos(angle) * puddle.width;
                vertices.Add(RashCourse.Point(puddle.distance + forward, lane) + Vector3.up * .025f);
                uv.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
            }
            // Each triangle is a fan slice of centre, next rim vertex and current rim vertex.
            for (int i = 0; i < 16; i++) { triangles.Add(start); triangles.Add(start + 1 + ((i + 1) % 16)); triangles.Add(start + 1 + i); }
        }
        mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
    }
    void OnDestroy()
    {
        // The obstacle list outlives this component, so its hazards are switched off here.
        foreach (var puddle in puddles) if (puddle.hazard != null) puddle.hazard.Active = false;
        if (mesh) Object.Destroy(mesh);
        if (material) Object.Destroy(material);
    }
    public sealed class Puddle { public float distance, lane, width, length; public RashRoadObstacle hazard; }
}
