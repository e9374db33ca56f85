using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

[Serializable]
public sealed class KickstandMapDocument
{
    public const int CurrentFormat = 3;
    public int formatVersion = CurrentFormat;
    public string mapId;
    public string displayName;
    public string revision;
    public string representation = "legacy-sampled-road-with-pinned-world-recipes";
    public string generatorVersion;
    public int legacyCountryIndex;
    public int legacyVariant;
    public int selectedRaceTier;
    public float worldFinishDistance;
    public string worldRevision;
    public KickstandForestEdits forestEdits;
    public RoadEncoding road;
    public RaceDefinition race;
    public SectionDefinition[] sections;
    public RashCourse.Course course;
    public StructureDefinition[] structures;
    public BarrierDefinition[] barriers;
    public LandmarkDefinition[] landmarks;
    public WorldDefinition world;
    public KickstandMapWorld settings;
    public KickstandMapObjects objects;
    public KickstandMapEvents.Zone[] events;
    public AssetReference[] assets;
    public RecipeReference[] recipes;
    public string[] limitations;
    public RouteFeature[] routeFeatures;
    [Serializable] public sealed class RouteFeature { public string id,label,kind; public float mile,length,radius; }

    [Serializable] public sealed class RoadEncoding
    {
        public string units = "meters"; public float unitsPerMile;
        public float unitsPerNative, degreesPerTurn, gradePerHeight, width;
        public string heightSamples = "grade-times-500";
    }
    [Serializable] public sealed class RaceDefinition { public string raceId; public float startDistance, finishDistance; }
    [Serializable] public sealed class SectionDefinition { public string name; public float startMile, endMile; }
    [Serializable] public sealed class StructureDefinition { public string id; public bool deleted; public string kind; public float startDistance, length, wallLane, clearHeight; }
    [Serializable] public sealed class BarrierDefinition { public string id; public bool deleted; public string kind; public float startDistance, endDistance, lane, riderLimit, radius, turnSign; }
    [Serializable] public sealed class LandmarkDefinition { public string id; public bool deleted; public string assetKey; public float mile, lane, height, lift, relativeYaw, revealMile; public int minimumTier; }
    [Serializable] public sealed class WorldDefinition { public string terrainRecipe,presentationRecipe,weatherPolicy; public int scenerySeed,forestSeed; public float terrainTileSize,terrainSampleStep,buildingPadRadius; public string[] deferredDefinitions; }
    [Serializable] public sealed class AssetReference { public string id,resourcePath,type; }
    [Serializable] public sealed class RecipeReference { public string projectPath,sha256,purpose; }

    public string ToJson(bool pretty = true) { return JsonUtility.ToJson(this, pretty); }
    public static KickstandMapDocument FromJson(string json)
    {
        // The length limit is checked before parsing, so oversized text never reaches JsonUtility.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 16000000)
            throw new ArgumentException("Map document is empty or exceeds the Phase 1 size limit.");
        KickstandMapDocument document = JsonUtility.FromJson<KickstandMapDocument>(json);
        Validate(document);
        return document;
    }

    public static void Validate(KickstandMapDocument d)
    {
        // && short-circuits, so a null document fails here instead of throwing on field access.
        Require(d != null && d.formatVersion >= 1 && d.formatVersion <= CurrentFormat, "Unsupported map format.");
        Require((d.mapId == "kickstand.germany.alpenstrasse.dev2" || d.mapId == "kickstand.germany.alpine-assault") && d.legacyCountryIndex == 2 && d.legacyVariant == 2,
            "Phase 1 accepts Germany2 only.");
        Require(d.selectedRaceTier >= 1 && d.selectedRaceTier <= 5, "Invalid race tier.");
        Require(d.generatorVersion == "germany2-baseline-2026-11-10", "Unsupported world recipe version.");
        RashCourse.Course c = d.course;
        // Format 3 courses are always level 5, the full course, whatever tier is selected. Older
        // formats store the selected tier as the level.
        Require(c != null && c.countryIndex == 2 && c.level == (d.formatVersion == 3 ? 5 : d.selectedRaceTier), "Course identity mismatch.");
        Require(c.turn != null && c.turn.Length >= 2 && c.turn.Length <= 1000000, "Invalid road sample count.");
        Require(c.height != null && c.rawTurn != null && c.height.Length == c.turn.Length && c.rawTurn.Length == c.turn.Length,
            "Road arrays must have matching lengths.");
        Require(c.nativeStart >= 0 && c.nativeFinish > c.nativeStart && c.nativeFinish < c.turn.Length, "Invalid native road range.");
        Require(d.road != null && d.race != null && d.road.units == "meters", "Missing road/race encoding.");
        // Compared with ==, so saved values must parse to exactly the same floats as these
        // literals.
        Require(d.road.unitsPerMile == 1609.344f && d.road.degreesPerTurn == 0.09f && d.road.gradePerHeight == 0.002f && d.road.width == RashRaceState.RoadWidth,
            "Incompatible road encoding.");
        // In format 3 the course always holds 35 miles and the race finish is 18 + tier*7 miles.
        // Tier 2 gives 18 + 14*1609.344 = 22548.816. Earlier formats need miles = tier*7, so tier
        // 3 gives 18 + 21*1609.344 = 33814.224.
        bool distanceOk = Finite(c.miles) && Math.Abs(c.miles - (d.formatVersion == 3 ? 35f : d.selectedRaceTier * 7f)) < 0.00001f && d.race.startDistance == RashRaceState.StartDistance
            && Close(d.race.finishDistance, d.race.startDistance + (d.formatVersion == 3 ? d.selectedRaceTier * 7f : c.miles) * RashRaceState.UnitsPerMile);
        Require(distanceOk, "Race distance mismatch: miles=" + c.miles.ToString("R") + ", tier=" + d.selectedRaceTier + ", start="
            + d.race.startDistance.ToString("R") + ", finish=" + d.race.finishDistance.ToString("R") + ", expected="
            + (d.race.startDistance + c.miles * 1609.344f).ToString("R"));
        // unitsPerNative is meters per native sample. Format 3 measures it across the whole world,
        // 56345.04 - 18 = 56327.04 m for 35 miles, not across the selected race.
        Require(Close(d.road.unitsPerNative, ((d.formatVersion == 3 ? d.worldFinishDistance : d.race.finishDistance) - d.race.startDistance) / (c.nativeFinish - c.nativeStart)), "Sample spacing mismatch.");
        Require(c.models != null && c.placements != null && c.junctions != null && c.roadProps != null && c.roadActors != null, "Missing course collections.");
        HashSet<int> models = new HashSet<int>();
        foreach (RashCourse.Model m in c.models) Require(m != null && models.Add(m.id), "Duplicate or missing model definition.");
        foreach (RashCourse.Placement p in c.placements) Require(p != null && models.Contains(p.model) && Finite(p.scale) && p.scale > 0f && Finite(p.editorScale) && p.editorScale >= 0.1f && p.editorScale <= 5f && Finite(p.yawOffset), "Invalid scenery placement.");
        foreach (RashCourse.Junction j in c.junctions) Require(j != null && j.end >= j.start, "Invalid intersection.");
        Require(d.structures != null && d.barriers != null && d.landmarks != null && d.world != null && d.assets != null && d.recipes != null && d.limitations != null && d.sections != null, "Incomplete map document.");
        foreach (StructureDefinition s in d.structures) Require(s != null && Finite(s.startDistance) && Finite(s.length) && s.length > 0 && (s.kind == "tunnel" || s.kind == "avalanche-gallery"), "Invalid covered structure.");
        // Format 1 documents skip settings, object, world and event checks entirely.
        if (d.formatVersion >= 2)
        {
            Require(d.settings != null && d.objects != null, "Missing saved world/object definitions.");
            d.settings.Validate(); d.objects.Validate(d);
            ValidateWorld(d);
            KickstandMapEvents.Validate(d);
        }
        if (d.routeFeatures != null)
        {
            HashSet<string> ids = new HashSet<string>();
            foreach (var f in d.routeFeatures) Require(f != null && !string.IsNullOrWhiteSpace(f.id) && ids.Add(f.id) && !string.IsNullOrWhiteSpace(f.label) && Finite(f.mile) && f.mile >= 0 && f.mile <= 35f && Finite(f.length) && f.length >= 0 && Finite(f.radius) && f.radius >= 0, "Invalid road feature marker");
        }
        // Rejects parent-directory segments and drive or scheme separators in resource paths.
        foreach (AssetReference a in d.assets) Require(a != null && !string.IsNullOrEmpty(a.id) && !string.IsNullOrEmpty(a.resourcePath) && !a.resourcePath.Contains("..") && !a.resourcePath.Contains(":"), "Invalid asset reference.");
    }
    static void ValidateWorld(KickstandMapDocument d)
    {
        // Sections must tile the road contiguously in 7-mile steps: 0-7, 7-14 … 28-35.
        Require(d.sections.Length == 5, "Germany2 requires five section definitions");
        for (int i=0;i<d.sections.Length;i++) Require(d.sections[i]!=null && !string.IsNullOrWhiteSpace(d.sections[i].name) && d.sections[i].startMile==i*7 && d.sections[i].endMile==(i+1)*7, "Invalid section definition");
        Require(d.world.terrainRecipe == "existing-germany-world-v1" && d.world.presentationRecipe == "existing-germany-presentation-v1" && d.world.scenerySeed == 9102026 && d.world.forestSeed == 192861 && d.world.terrainTileSize == 256 && d.world.terrainSampleStep == 16 && d.world.buildingPadRadius == 45, "Legacy world inventory is read-only; edit settings instead");
        if (d.formatVersion == 3)
        {
            Require(Close(d.worldFinishDistance, RashRaceState.StartDistance + d.course.miles * RashRaceState.UnitsPerMile) && d.worldRevision == "germany2-master-35-v1" && d.forestEdits != null, "Invalid master world definition");
            d.forestEdits.Validate(d);
        }
        HashSet<string> ids = new HashSet<string>(); foreach (AssetReference a in d.assets) Require(a != null && ids.Add(a.id), "Duplicate/missing asset ID");
        HashSet<string> sceneryIds = new HashSet<string>(); int tunnelSegments = 0;
        // Structures, barriers and landmarks share one ID set, so an ID must be unique across all
        // three. Deleted structures are still checked but add no tunnel segments.
        foreach (StructureDefinition s in d.structures){ Require(!string.IsNullOrEmpty(s.id) && sceneryIds.Add(s.id), "Duplicate/missing structure ID"); Require(Finite(s.wallLane) && s.wallLane>=8 && s.wallLane<=14 && Finite(s.clearHeight) && s.clearHeight>=9 && s.clearHeight<=16 && s.length<=1000, "Invalid structure dimensions"); if(!s.deleted)tunnelSegments+=Mathf.CeilToInt(s.length/100f); }
        // Each kept structure uses ceil(length/100) segments, so 250 m uses 3. The sum must stay
        // at or below 32.
        Require(tunnelSegments<=32, "Tunnel lighting volume capacity exceeded");
        // The rider limit lies between 8 and the barrier's own lane offset.
        foreach (BarrierDefinition b in d.barriers){ Require(!string.IsNullOrEmpty(b.id) && sceneryIds.Add(b.id), "Duplicate/missing barrier ID"); Require(Finite(b.startDistance) && Finite(b.endDistance) && b.endDistance>b.startDistance && Finite(b.lane) && Math.Abs(b.lane)>=8 && Math.Abs(b.lane)<=15 && Finite(b.riderLimit) && b.riderLimit>=8 && b.riderLimit<=Math.Abs(b.lane) && (b.kind=="hairpin-outside-rail" || b.kind=="gallery-open-side-rail"), "Invalid barrier"); }
        foreach (LandmarkDefinition l in d.landmarks){ Require(!string.IsNullOrEmpty(l.id) && sceneryIds.Add(l.id), "Duplicate/missing landmark ID"); Require((l.assetKey=="church"||l.assetKey=="castle") && Finite(l.mile)&&l.mile>=0&&l.mile<=36f&&Finite(l.lane)&&Math.Abs(l.lane)<=500&&Finite(l.height)&&l.height>0&&l.height<=150&&Finite(l.lift)&&Finite(l.relativeYaw)&&Finite(l.revealMile)&&l.minimumTier>=1&&l.minimumTier<=5, "Invalid landmark"); }
    }

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    /// <summary>
    /// Relative tolerance of about two float epsilons, never below an absolute 2.4e-7. At 56345.04
    /// the allowed gap is about 0.0135 m.
    /// </summary>
    static bool Close(float a, float b) { return Finite(a) && Finite(b) && Math.Abs(a-b) <= Math.Max(1, Math.Abs(b)) * 2.4e-7f; }
    static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
}

public sealed class KickstandMapEvents : MonoBehaviour
{
    [Serializable] public sealed class Zone { public string id,name; public float mile,length=160; public int tier,stalls=2,flags=4; public bool grandstand; }
    static readonly Color Steel=new Color(.25f,.28f,.29f),Red=new Color(.52f,.08f,.07f),Cream=new Color(.85f,.82f,.7f),Dark=new Color(.06f,.07f,.08f);
    Material material; readonly List<Mesh> meshes=new List<Mesh>();
    readonly List<Vector3> vertices=new List<Vector3>();readonly List<int> triangles=new List<int>();readonly List<Color> colors=new List<Color>();
    public static void Validate(KickstandMapDocument d)
    {
        if(d.events==null)return;HashSet<string> ids=new HashSet<string>();
        // Tier 0 means the zone belongs to every tier.
        foreach(Zone z in d.events)if(z==null||string.IsNullOrWhiteSpace(z.id)||!ids.Add(z.id)||string.IsNullOrWhiteSpace(z.name)||!Finite(z.mile)||z.mile<0||z.mile>35f||!Finite(z.length)||z.length<40||z.length>600||z.tier<0||z.tier>5||z.stalls<0||z.stalls>12||z.flags<0||z.flags>24)throw new InvalidOperationException("Invalid saved event zone");
    }
    static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x);}
    public void Build()
    {
        KickstandMapDocument d=KickstandGermany2Map.ActiveDocument;if(d?.events==null)return;Validate(d);material=new Material(Resources.Load<Shader>(d.settings.terrain.shader));material.SetFloat("_Forest",1f);
        foreach(Zone z in d.events)
        {
            // s is the road distance in meters. Zones past the visible end are skipped, and zones
            // in the first tenth of a mile get no stalls or grandstand. Buffers are cleared so
            // each zone gets its own mesh.
            float s=RashRaceState.StartDistance+z.mile*RashRaceState.UnitsPerMile;if(s>KickstandMapRuntime.VisibleEnd)continue;bool prelude=z.mile<.1f;vertices.Clear();triangles.Clear();colors.Clear();int side;
            // Rails run from -0.7 to +0.3 of the zone length every 5 m on both sides. With length
            // 160 that is -112 to 43, 32 posts per side.
            for(side=-1;side<=1;side+=2){for(float x=-z.length*.7f;x<z.length*.3f;x+=5){Box(s+x,side*10.4f,.85f,.16f,.12f,4.9f,Steel);Box(s+x,side*10.4f,.45f,.12f,.09f,4.9f,Steel);Box(s+x,side*10.4f,.6f,.15f,1.2f,.15f,Steel);}
                 for(int i=0;i<(prelude?0:z.stalls);i++){float x=s-z.length*.55f+i*22;float l=side*(23+i%2*7);Box(x,l,.65f,4,1.3f,3,Red);Box(x,l,1.35f,4.5f,.18f,3.5f,Cream);for(int zz=-1;zz<=1;zz+=2)for(int xx=-1;xx<=1;xx+=2)Box(x+xx*1.7f,l+zz*2,2.2f,.09f,1.8f,.09f,Steel);for(int b=0;b<6;b++)for(int zz=-1;zz<=1;zz+=2)Quad(P(x-2+b*.7f,l,3.5f),P(x-1.3f+b*.7f,l,3.5f),P(x-1.3f+b*.7f,l+zz*2.5f,2.9f),P(x-2+b*.7f,l+zz*2.5f,2.9f),b%2==0?Red:Cream);}
                 // Flags are spread evenly from -0.65L to +0.35L. With L=160 and 4 flags they sit
                 // at -104, -50.7, 2.7 and 56. Max(1, …) avoids dividing by zero for a single
                 // flag.
                 for(int i=0;i<z.flags;i++){float x=s-z.length*.65f+i*z.length/Mathf.Max(1,z.flags-1);float l=side*12.8f;Box(x,l,2.7f,.1f,5.4f,.1f,Steel);for(int b=0;b<3;b++)Box(x+.9f,l,4.6f+b*.24f,.01f,.24f,1.8f,b==1?Red:(b==0?new Color(.75f,.6f,.18f):Dark));}
                 if(z.grandstand&&!prelude)for(int i=0;i<4;i++)Box(s-55,side*(19+i*2),.25f+i*.5f,2,.5f+i,30,Steel);}
            // The start gantry appears only for tier-0 zones or the selected tier.
            bool active=z.tier==0||z.tier==d.selectedRaceTier;if(active){foreach(float x in new[]{-10f,10f})Box(s,x,3.7f,.55f,7.4f,.55f,Red);Box(s,0,7.1f,20.5f,1.15f,.35f,Dark);for(int i=0;i<32;i++)for(int r=0;r<2;r++)Box(s-.2f,-9.7f+i*.62f,6.85f+r*.5f,.62f,.5f,.07f,(i+r)%2==0?Cream:Dark);}
            // Each box adds 48 vertices, so large zones can pass the 16-bit index limit.
            // UploadMeshData(true) drops the CPU copy, leaving the mesh unreadable from script.
            Mesh mesh=new Mesh();mesh.name="Saved event / "+z.name;mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;mesh.SetVertices(vertices);mesh.SetColors(colors);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();mesh.UploadMeshData(true);meshes.Add(mesh);
            GameObject go=new GameObject("Event zone "+z.id+(active?" / ACTIVE":" / roadside facilities"),typeof(MeshFilter),typeof(MeshRenderer));go.layer=26;go.transform.SetParent(transform,false);go.GetComponent<MeshFilter>().sharedMesh=mesh;var meshRenderer=go.GetComponent<MeshRenderer>();meshRenderer.sharedMaterial=material;meshRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
    static Vector3 P(float s,float lane,float height){return RashCourse.Point(s,lane)+Vector3.up*height;}
    /// <summary>
    /// Each quad is emitted twice with opposite winding and unshared vertices, so it shows from
    /// both sides with separate normals.
    /// </summary>
    void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,Color color){int i=vertices.Count;vertices.AddRange(new[]{a,b,c,d,c,b,a,d});for(int j=0;j<8;j++)colors.Add(color);triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3,i+4,i+5,i+6,i+4,i+6,i+7});}
    void Box(float s,float lane,float y,float width,float height,float depth,Color color)
    {Vector3[] p=new Vector3[8];for(int i=0;i<8;i++)p[i]=P(s+((i/4==0)?-1:1)*depth*.5f,lane+((i%4==0||i%4==3)?-1:1)*width*.5f,y+(i%4<2?-1:1)*height*.5f);
     int[][] f={new[]{0,1,2,3},new[]{5,4,7,6},new[]{4,0,3,7},new[]{1,5,6,2},new[]{3,2,6,7},new[]{4,5,1,0}};foreach(int[] q in f)Quad(p[q[0]],p[q[1]],p[q[2]],p[q[3]],color);}   
    /// <summary>
    /// Meshes and the material are created at runtime per Build, so they are released here with the
    /// component.
    /// </summary>
    void OnDestroy(){foreach(Mesh m in meshes)if(m)KickstandMapRuntime.Release(m);if(material)KickstandMapRuntime.Release(material);}
}
[Serializable]
public sealed class KickstandMapObjects
{
    [Serializable] public sealed class Entry { public string id; public string kind; public int index; }
    [Serializable] public sealed class Override { public string id; public bool deleted; public bool replace; public RashCourse.Placement placement; public RashCourse.Prop prop; }
    public Entry[] entries = new Entry[0];
    public Override[] overrides = new Override[0];
    public static KickstandMapObjects Capture(KickstandMapDocument d)
    {
        List<Entry> entries = new List<Entry>(); Dictionary<string,int> seen=new Dictionary<string,int>();
        for (int i=0;i<d.course.placements.Length;i++) Add(entries, seen, "scenery", i, JsonUtility.ToJson(d.course.placements[i]));
        for (int i=0;i<d.course.roadProps.Length;i++) Add(entries, seen, "hazard", i, JsonUtility.ToJson(d.course.roadProps[i]));
        for (int i=0;i<d.course.roadActors.Length;i++) Add(entries, seen, "actor", i, JsonUtility.ToJson(d.course.roadActors[i]));
        return new KickstandMapObjects { entries = entries.ToArray() };
    }
    static void Add(List<Entry> entries, Dictionary<string,int> seen, string kind, int index, string text)
    {
        // FNV-1a 64-bit over the UTF-16 chars of the object's JsonUtility text, with
        // multiplication wrapping at 64 bits. Any serialized field change gives a different ID, so
        // edits made before capture change IDs.
        ulong hash = 14695981039346656037; foreach (char c in text) { hash ^= c; hash *= 1099511628211; }
        // Identical objects of one kind share a hash, so a per-basis ordinal in source order keeps
        // IDs unique. For example, two equal placements become "scenery/<hash>/0" and
        // "scenery/<hash>/1".
        string basis = kind + "/" + hash.ToString("x16", CultureInfo.InvariantCulture); int ordinal; seen.TryGetValue(basis,out ordinal); seen[basis]=ordinal+1;
        entries.Add(new Entry { id = basis + "/" + ordinal, kind = kind, index = index });
    }
    public void Validate(KickstandMapDocument d)
    {
        Need(entries != null && overrides != null, "Missing object inventory");
        Dictionary<string, Entry> ids = new Dictionary<string, Entry>(); HashSet<string> slots = new HashSet<string>();
        foreach (Entry e in entries)
        {
            Need(e != null && !string.IsNullOrEmpty(e.id) && !ids.ContainsKey(e.id), "Duplicate/missing object ID");
            ids.Add(e.id, e);
            // An unknown kind gets max -1, so its index check always fails.
            int max = e.kind == "scenery" ? d.course.placements.Length : e.kind == "hazard" ? d.course.roadProps.Length : e.kind == "actor" ? d.course.roadActors.Length : -1;
            Need(e.index >= 0 && e.index < max && slots.Add(e.kind + ":" + e.index), "Invalid object source slot");
        }
        // Together with in-range, unique slots, this count forces exactly one entry per source
        // object.
        Need(entries.Length == d.course.placements.Length + d.course.roadProps.Length + d.course.roadActors.Length, "Incomplete object inventory");
        HashSet<string> used = new HashSet<string>(); HashSet<int> models = new HashSet<int>();
        foreach (RashCourse.Model m in d.course.models) models.Add(m.id);
        foreach (Override o in overrides)
        {
            Need(o != null && o.id != null && used.Add(o.id) && ids.ContainsKey(o.id), "Duplicate/orphan object override");
            Entry e = ids[o.id];
            if (o.replace && e.kind == "scenery")
            {
                Need(o.placement != null, "Missing replacement placement");
                RashCourse.Placement p = o.placement;
                Need(e.kind == "scenery" && models.Contains(p.model) && p.nativeDistance >= d.course.nativeStart && p.nativeDistance <= d.course.nativeFinish
                    && Math.Abs((long)p.lateral) <= 10000 && (p.side == 1 || p.side == -1) && Finite(p.scale) && p.scale > 0 && p.scale <= 10
                    && Finite(p.editorScale) && p.editorScale >= .1f && p.editorScale <= 5 && Finite(p.yawOffset), "Invalid scenery override");
            }
            if (o.replace && e.kind != "scenery")
            {
                Need(o.prop != null, "Missing replacement prop");
                RashCourse.Prop p = o.prop;
                Need(e.kind != "scenery" && p.nativeDistance >= d.course.nativeStart && p.nativeDistance <= d.course.nativeFinish && Math.Abs((long)p.lateral) <= 10000, "Invalid hazard/actor override");
                bool known = false;
                // A replacement may only use a type already present among that kind's source
                // props. An empty source list rejects every replacement.
                foreach (var pattern in e.kind == "hazard" ? d.course.roadProps : d.course.roadActors) known |= pattern.type == p.type;
                Need(known, "Unknown replacement prop type");
            }
        }
    }
    public RashCourse.Course Resolve(KickstandMapDocument d)
    {
        Validate(d);
        // The JSON round trip gives a separate course, so removing or replacing objects leaves
        // d.course untouched.
        RashCourse.Course c = JsonUtility.FromJson<RashCourse.Course>(JsonUtility.ToJson(d.course));
        Dictionary<string,Override> by = new Dictionary<string,Override>(); foreach (Override o in overrides) by.Add(o.id,o);
        List<RashCourse.Placement> pl=new List<RashCourse.Placement>(); List<RashCourse.Prop> props=new List<RashCourse.Prop>(), actors=new List<RashCourse.Prop>();
        // Ordinal kind order is actor, hazard, scenery, then source index, so rebuilt arrays keep
        // source order whatever order entries were saved in. Keys are unique because Validate
        // rejects repeated kind:index slots.
        Entry[] ordered=(Entry[])entries.Clone(); Array.Sort(ordered,delegate(Entry a,Entry b){return a.kind==b.kind?a.index.CompareTo(b.index):string.CompareOrdinal(a.kind,b.kind);});
        foreach (Entry e in ordered)
        {
            // Deleted wins over replace when both are set.
            Override o; by.TryGetValue(e.id,out o); if (o != null && o.deleted) continue;
            // Replacements are cloned so later changes to the resolved course do not write back
            // into the saved override.
            if (e.kind == "scenery") pl.Add(o != null && o.replace ? Clone(o.placement) : c.placements[e.index]);
            else { RashCourse.Prop p = o != null && o.replace ? Clone(o.prop) : (e.kind == "hazard" ? c.roadProps[e.index] : c.roadActors[e.index]); if(e.kind=="hazard")props.Add(p); else actors.Add(p); }
        }
        c.placements=pl.ToArray(); c.roadProps=props.ToArray(); c.roadActors=actors.ToArray(); return c;
    }
    static T Clone<T>(T value) { return JsonUtility.FromJson<T>(JsonUtility.ToJson(value)); }
    static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
    static void Need(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
}
