using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Streams the generated Manx village cells (pavements and planted gardens) around
// the scenery focus, and supplies footpath heights and roadside collisions.
public sealed class KickstandIsleVillage : MonoBehaviour {
    /// <summary>
    /// Cell and plant fields are filled by JsonUtility, so their names must match the keys in the
    /// village JSON.
    /// </summary>
    [Serializable] public class Cell { public string id; public float x, z; public int triangles; }
    [Serializable] public class Plant { public string kind; public float x, y, z, radius, height, distance; }
    [Serializable] public class Document {
        public int version;
        public Cell[] cells;
        public float walkStep;
        public bool[] walks;
        public float[] walkLifts;
        public KickstandIslePopulation.Collision[] collisions;
        public Plant[] plants;
    }
    private sealed class Loaded { public GameObject root; public Mesh mesh; public int triangles; }

    private static Document data;
    public static Document Data {
        get {
            if (data == null) {
                var asset = Resources.Load<TextAsset>("Maps/IsleOfMan/village");
                data = JsonUtility.FromJson<Document>(asset.text);
                Resources.UnloadAsset(asset);
                // Only version 1 is accepted. Every walk flag must pair with one footpath lift.
                if (data.version != 1 || data.walks.Length != data.walkLifts.Length)
                    throw new InvalidOperationException("Village data");
            }
            return data;
        }
    }
    /// <summary>
    /// Clears the cached document when play starts, so it is reloaded even without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { data = null; }
    // Uses generated footpath elevation only in the band just beyond the road edge.
    public static float WalkHeight(float distance, float lane, float fallback) {
        if (!KickstandIsleOfMan.IsActive) return fallback;
        float half = RashCourse.HalfWidth(distance);
        float gap = Mathf.Abs(lane);
        // Only applies from 0.05 m to 2.35 m beyond the road's half width. Outside that band the
        // caller's height is kept.
        if (gap < half + 0.05f || gap > half + 2.35f) return fallback;
        // Lifts are sampled every walkStep metres, starting at course distance 18. With a step of
        // 5, distance 43 gives sample 5.0. Out-of-range distances clamp to the first or last
        // sample.
        float raw = Mathf.Clamp((distance - 18f) / Data.walkStep, 0f, Data.walkLifts.Length - 1);
        int a = Mathf.FloorToInt(raw), b = Mathf.Min(a + 1, Data.walkLifts.Length - 1);
        // A negative lift marks a gap in the footpath. Any gap on either side of the interpolation
        // falls back.
        if (Data.walkLifts[a] < 0f || Data.walkLifts[b] < 0f) return fallback;
        float lift = Mathf.Lerp(Data.walkLifts[a], Data.walkLifts[b], raw - a);
        // Lifts under 1 cm count as no footpath. The result sits 0.1 m above the lifted road
        // centre and is never lower than the fallback.
        return lift < 0.01f ? fallback : Mathf.Max(fallback, RashCourse.Point(distance, 0f).y + lift + 0.1f);
    }

    private readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>();
    private readonly List<Cell> pending = new List<Cell>();
    private readonly List<string> remove = new List<string>();
    public int ResidentCells { get { return loaded.Count; } }
    public int ResidentTriangles { get; private set; }
    public int PendingCells { get { return pending.Count; } }
    private RashPrototype owner;
    private Material material;
    private float clock;

    public void Initialize(RashPrototype game, List<RashRoadObstacle> obstacles) {
        owner = game;
        material = new Material(Resources.Load<Shader>("Maps/IsleOfMan/Village")){name = "Manx pavements and planted gardens"};
        material.SetTexture("_StoneTex", Resources.Load<Texture2D>("Maps/IsleOfMan/Fieldstone"));
        material.SetTexture("_BarkTex", Resources.Load<Texture2D>("Maps/IsleOfMan/BarkGrain"));
        material.SetTexture("_GroundTex", Resources.Load<Texture2D>("Remaster/Ground/uk"));
        material.SetTexture("_RoadTex", Resources.Load<Texture2D>("Remaster/Roads/uk"));
        foreach (var h in Data.collisions) {
            // Collision distances share the 18 m offset used by the lift samples. Entries beyond
            // the finish plus 80 m are dropped.
            float d = 18f + h.distance;
            if (d > RashCourse.FinishDistance + 80f) continue;
            obstacles.Add(new RashRoadObstacle(){Distance=d,Lane=h.lane,Radius=h.radius,Name=h.name,Effect=RashRoadObstacle.EffectKind.Solid});
        }
        // Queues the cells around the start before the first Update.
        Refresh(RashCourse.Point(18f,0f));
    }
    private void Update() {
        if (!owner) return;
        clock -= Time.unscaledDeltaTime;
        // Rescans every 0.25 s of unscaled time, so the scan keeps running when the game is
        // paused. Pump still runs every frame and builds at most one cell per call.
        if (clock <= 0f) { clock = .25f; Refresh(owner.SceneryWindowFocus); }
        Pump();
    }
    public void Refresh(Vector3 focus) {
        pending.Clear(); remove.Clear();
        foreach (var c in Data.cells) {
            float d = new Vector2(c.x-focus.x,c.z-focus.z).sqrMagnitude;
            Loaded l;
            // Cells load inside 700 m and unload only beyond 850 m. The gap keeps a cell near the
            // edge from reloading over and over.
            if (loaded.TryGetValue(c.id,out l)) { l.root.SetActive(RashBrazilScenery3D.Enabled); if (d>850f*850f) remove.Add(c.id); }
            else if (RashBrazilScenery3D.Enabled && d<700f*700f) pending.Add(c);
        }
        // Destroy waits until the end of the frame, so the cell is hidden first.
        foreach (var id in remove) { var l=loaded[id]; l.root.SetActive(false); Destroy(l.root); Destroy(l.mesh); ResidentTriangles-=l.triangles; loaded.Remove(id); }
        // Nearest cells first, because Pump always takes the front of the list.
        pending.Sort((a,b)=>{var v=new Vector2(a.x-focus.x,a.z-focus.z);float x=v.sqrMagnitude;return x.CompareTo(new Vector2(b.x-focus.x,b.z-focus.z).sqrMagnitude);});
    }
    public void Pump() {
        if (!RashBrazilScenery3D.Enabled || pending.Count==0) return;
        var c=pending[0]; pending.RemoveAt(0); if (loaded.ContainsKey(c.id)) return;
        var mesh=KickstandIsleRoad.DecodeAndUnload(Resources.Load<TextAsset>("Maps/IsleOfMan/village/"+c.id));
        var root=new GameObject("Manx village gardens "+c.id,typeof(MeshFilter),typeof(MeshRenderer));
        root.transform.SetParent(transform,false); root.GetComponent<MeshFilter>().sharedMesh=mesh;
        var r=root.GetComponent<MeshRenderer>(); r.sharedMaterial=material; r.shadowCastingMode=ShadowCastingMode.Off; r.receiveShadows=true;
        loaded.Add(c.id,new Loaded{root=root,mesh=mesh,triangles=c.triangles}); ResidentTriangles+=c.triangles;
    }
    /// <summary>
    /// The child objects go with this object, but the meshes and material created here must be
    /// destroyed separately.
    /// </summary>
    private void OnDestroy() { foreach (var l in loaded.Values) if (l.mesh) Destroy(l.mesh); loaded.Clear(); if(material) Destroy(material); }
}
