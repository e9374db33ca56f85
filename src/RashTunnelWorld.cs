using System.Collections.Generic;
using UnityEngine;

public sealed class RashTunnelWorld : MonoBehaviour
{
    public const float WallLane = 9.6f;
    public const float ClearHeight = 10.5f;
    static RashTunnelWorld current;
    int volumeCount;
    Material concrete, portalConcrete, rock, snow, steel, bulb, paving;
    float sectionStart;
    static bool tunnelShadersReady;
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// Holds 32 volumes in total; each section adds ceil(length / 100), for example 5 for the 500 m
    /// tunnel and 2 for the gallery.
    /// </summary>
    readonly Vector4[] volumeA = new Vector4[32], volumeB = new Vector4[32], info = new Vector4[32];
    float sectionWidth = WallLane, sectionHeight = ClearHeight;
    readonly Vector4[] visibleA = new Vector4[8], visibleB = new Vector4[8], visibleInfo = new Vector4[8];
    readonly float[] visibleDistance = new float[8];
    public static float TunnelBegin { get { return 18f + RashSwitchbackCourse.TunnelStart; } }
    public static float GalleryBegin { get { return 18f + RashSwitchbackCourse.GalleryStart; } }

    public static bool Blocked(float distance, float lane)
    {
        if (RashCourse.IsGermanyTest) return GermanyWall(distance, lane);
        if (!RashCourse.IsSwitchback) return false;
        // Blocks beyond 9.6 - 0.65 = 8.95 on either side; here, unlike the Germany covers, both
        // sides of the gallery block.
        return ((distance >= TunnelBegin && distance <= TunnelBegin + 500f) ||
            (distance >= GalleryBegin && distance <= GalleryBegin + 185f)) &&
            Mathf.Abs(lane) > WallLane - 0.65f;
    }

    static bool GermanyWall(float distance, float lane)
    {
        foreach (KickstandMapRuntime.Cover cover in KickstandMapRuntime.Covers)
            if (distance >= cover.Start && distance <= cover.Start + cover.length)
                return cover.gallery ? lane < -cover.wallLane + 0.65f : Mathf.Abs(lane) > cover.wallLane - 0.65f;
        return false;
    }

    /// <summary>
    /// Coverage above 0.08 counts as lit.
    /// </summary>
    public static bool LightsAt(Vector3 point) { return CoverAt(point) > .08f; }

    public static float CoverAt(Vector3 point)
    {
        return SampleLight(point, out _);
    }

    public static float SampleLight(Vector3 point, out float pool)
    {
        pool = 0f;
        // Only switchback courses get coverage; on every other course both results are 0.
        if (!current || !RashCourse.IsSwitchback) return 0f;
        float n = 0f;
        for (int i = 0; i < current.volumeCount; i++)
        {
            // The first two components hold world x and z, so this cast gives the ground-plane
            // position; z holds road height and w the clear height.
            Vector2 origin = current.volumeA[i];
            Vector2 delta = (Vector2)current.volumeB[i] - origin;
            Vector4 volume = current.info[i];
            // info.w holds 1 / ground length, so this recovers the length and the next line gives
            // a unit direction.
            float length = 1f / volume.w;
            Vector2 direction = delta * volume.w;
            Vector2 p = new Vector2(point.x, point.z) - origin;
            float along = Vector2.Dot(p, direction);
            if (along < -8f || along > length + 8f) continue;
            // The 2D cross product with the unit direction is the perpendicular distance from the
            // volume's centre line.
            float across = Mathf.Abs(p.x * direction.y - p.y * direction.x);
            if (across >= volume.x + 1f) continue;
            // The roof is road height plus clear height plus 2 m; points above it get no coverage.
            float roof = Mathf.Lerp(current.volumeA[i].z, current.volumeB[i].z, Mathf.Clamp01(along * volume.w)) + current.volumeA[i].w + 2;
            if (point.y >= roof) continue;
            // Coverage fades over 2 m around the side wall and over 8 m beyond each end, so it
            // eases in before a portal and out after one.
            float coverage = (1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(volume.x - 1f, volume.x + 1f, across))) *
                Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-8f, 0f, along)) *
                (1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(length, length + 8f, along)));
            // Scaled by cover, which is 1 in tunnels and 0.4 in galleries.
            coverage *= volume.y;
            n = Mathf.Max(n, coverage);
            // Lamps sit 10 m into each section and then every 20 m; volume.z turns along into
            // section distance, so k is the signed distance to the nearest lamp, in [-10, 10).
            float k = Mathf.Repeat(along + volume.z, 20f) - 10f;
            // This is a Gaussian pool around each lamp: at k = 4 on the centre line it is
            // exp(-0.5), about 0.61 of the coverage.
            pool = Mathf.Max(pool, coverage * Mathf.Exp(-(k * k) / 32f - (across * across) / 180f));
        }
        return n;
    }

    Material Mat(string name, Color color, int kind)
    {
        // Every material uses the tunnel shader, and _Kind selects the surface. The list lets
        // OnDestroy release them.
        Material m = new Material(Resources.Load<Shader>("Remaster/Switchback/Tunnel")) { name = name };
        m.SetColor("_Color", color);
        m.SetTexture("_SnowTex", Resources.Load<Texture2D>("Remaster/GermanyPolish/roadside"));
        m.SetFloat("_Kind", kind);
        materials.Add(m);
        return m;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetWarmup()
    {
        // Runs on entering play mode, so the warmup repeats each session even when static fields
        // survive between runs.
        tunnelShadersReady = false;
    }

    static void WarmTunnelShaders()
    {
        if (tunnelShadersReady) return;
        ShaderVariantCollection warmup = new ShaderVariantCollection();
        warmup.Add(new ShaderVariantCollection.ShaderVariant(
            Resources.Load<Shader>("Remaster/Switchback/Tunnel"), UnityEngine.Rendering.PassType.Normal));
        warmup.Add(new ShaderVariantCollection.ShaderVariant(
            Resources.Load<Shader>("RiderLab/RiderPaint"), UnityEngine.Rendering.PassType.ForwardAdd, "SPOT"));
        // Prepares both variants before the first tunnel frame draws.
        warmup.WarmUp();
        Object.Destroy(warmup);
        tunnelShadersReady = true;
    }

    public void Build()
    {
        WarmTunnelShaders();
        current = this;
        portalConcrete = Mat("Uniform entrance masonry", new Color(.78f, .79f, .76f), 6);
        concrete = Mat("Stained segmented tunnel concrete", new Color(.78f, .79f, .76f), 0);
        rock = Mat("Cut mountain rock", new Color(.38f, .39f, .37f), 1);
        snow = Mat("Snow cap", Color.white, 2);
        steel = Mat("Galvanized rail and lamp housing", new Color(.24f, .27f, .27f), 3);
        bulb = Mat("Warm amber tunnel fixture", Color.white, 4);
        paving = Mat("Paved tunnel shoulders", new Color(.16f, .17f, .17f), 5);
        if (RashCourse.IsGermanyTest)
        {
            foreach (KickstandMapRuntime.Cover cover in KickstandMapRuntime.Covers)
                if (cover.Start < RashCourse.FinishDistance)
                    Section(cover.Start, cover.length, cover.gallery, cover.wallLane, cover.clearHeight);
        }
        else
        {
            Section(TunnelBegin, 500f, false); Section(GalleryBegin, 185f, true);
        }
        // Must follow every Section so that all delineator boxes exist to be merged.
        CombineDelineators();
        // First upload, centred on the origin, made before any camera renders.
        Publish(null);
    }

    void Section(float start, float length, bool gallery, float width = WallLane, float height = ClearHeight)
    {
        // Set before anything is built, because P, Box, Volumes and Arch all read these fields.
        sectionWidth = width; sectionHeight = height;
        sectionStart = start;
        Volumes(start, length, Mathf.CeilToInt(length / 100), gallery ? .4f : 1f);
        if (!gallery)
        {
            for (float s = start; s < start + length; s += 32f)
            {
                // 32 m chunks, with the last one cut short: 500 m gives 15 full chunks and one of
                // 20 m.
                float to = Mathf.Min(s + 32f, start + length);
                Arch(s, to, false);
                // Germany variant 2 skips the per-chunk rock shell, because AlpineTunnelEarth
                // covers the tunnel with one mountain.
                if (!RashCourse.IsGermanyTest || RashGermanyCourse.Variant != 2) Arch(s, to, true);
            }
            Portal(start); Portal(start + length);
            if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2) AlpineTunnelEarth(start, length);
        }
        else for (float s = start; s < start + length; s += 10f)
        {
            float end = Mathf.Min(s + 10f, start + length);
            Box("Gallery roof slab", s, end, 0, 10.8f, new Vector2(21f, 1.1f), concrete);
            Box("Gallery snow roof", s, end, -1f, 11.48f, new Vector2(23f, .3f), snow);
            // The closed side is at lane -10 and the raking piers stand on the open side at +10.
            Box("Gallery mountainside wall", s, end, -10f, 5.3f, new Vector2(.8f, 10.6f), concrete);
            Beam("Open side raking pier", P(s, 10f, 0), P(s, 9.2f, ClearHeight), .65f, concrete);
            // With map settings present, rails come only from the document's undeleted open-side
            // barriers.
            if (KickstandGermany2Map.Settings == null) GalleryRail(s, end, 9.35f);
        }
        if (gallery && KickstandGermany2Map.Settings != null)
            foreach (KickstandMapDocument.BarrierDefinition barrier in KickstandGermany2Map.ActiveDocument.barriers)
            {
                if (barrier.deleted || barrier.kind != "gallery-open-side-rail") continue;
                for (float s = Mathf.Max(start, barrier.startDistance);
                    s < Mathf.Min(start + length, barrier.endDistance); s += 10f)
                    GalleryRail(s, Mathf.Min(s + 10f, Mathf.Min(start + length, barrier.endDistance)),
                        barrier.lane * WallLane / sectionWidth);
            }
        Fixtures(start, length);
        // Extend the mile's paved road surface through the tunnel throat.
        PavedShoulders(start, length);
        // Dividing by the section size cancels the scaling in P. Every post therefore stands at
        // lane 82.89 / 9.6 = 8.63, with its centre 7.14 / 10.5 = 0.68 m up, whatever the section's
        // size.
        float delineatorLane = 82.89f / sectionWidth;
        for (float s = start + 8; s < start + length - 4; s += 24)
            for (float side = -1f; side <= 1f; side += 2)
            {
                // The post height 11.55 / 10.5 = 1.1 m and the 0.13 m reflector at 1.08 m are
                // fixed the same way; only the thickness follows the width.
                Box("Tunnel delineator", s - .11f, s + .11f, side * delineatorLane, 7.14f / sectionHeight, new Vector2(.18f, 11.55f / sectionHeight), steel);
                Box("Amber delineator reflector", s - .12f, s + .12f, side * delineatorLane, 11.34f / sectionHeight, new Vector2(.2f, 1.365f / sectionHeight), bulb);
            }
    }

    void PavedShoulders(float start, float length)
    {
        for (float side = -1f; side <= 1f; side += 2)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float[] rows = RashRoadGeometry.Rows(start, start + length);
            for (int r = 0; r < rows.Length; r++)
            {
                float d = rows[r];
                // A strip from lane 7.70 to 8 cm beyond the wall, 10 cm above the road. These
                // offsets bypass P and are not scaled.
                foreach (float offset in new[] { 7.704375f, sectionWidth + .08f })
                {
                    v.Add(RashCourse.Point(d, side * offset) + Vector3.up * .1f);
                    uv.Add(new Vector2(offset, d));
                }
                if (r < rows.Length - 1)
                {
                    int i = r * 2;
                    // Two vertices per row; fewer than two rows give no triangles.
                    t.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
                }
            }
            MeshObject("Continuous paved tunnel shoulder", v, uv, t, paving);
        }
    }

    void CombineDelineators()
    {
        foreach (string category in new[] { "Tunnel delineator", "Amber delineator reflector" })
        {
            List<CombineInstance> parts = new List<CombineInstance>();
            List<GameObject> originals = new List<GameObject>();
            Material material = null;
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer.name != category) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                parts.Add(new CombineInstance
                {
                    mesh = filter.sharedMesh,
                    transform = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix
                });
                material = renderer.sharedMaterial;
                originals.Add(renderer.gameObject);
            }
            if (parts.Count == 0) continue;
            // 32-bit indices, since one batch of 24-vertex cubes can pass the 65535 vertices of a
            // 16-bit mesh.
            Mesh combined = new Mesh { name = category + " batch", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            combined.CombineMeshes(parts.ToArray(), true, true);
            meshes.Add(combined);
            GameObject batch = new GameObject(category + " batch",
                typeof(MeshFilter), typeof(MeshRenderer)) { layer = RashCourse.IsGermanyTest ? 26 : 0 };
            batch.transform.SetParent(transform, false);
            batch.GetComponent<MeshFilter>().sharedMesh = combined;
            batch.GetComponent<MeshRenderer>().sharedMaterial = material;
            batch.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (GameObject original in originals)
            {
                original.SetActive(false);
                KickstandMapRuntime.Release(original);
            }
        }
    }

    void GalleryRail(float s, float end, float lane)
    {
        Box("Open side guard rail", s, end, lane, 1.2f, new Vector2(.16f, .35f), steel);
        Box("Open side lower rail", s, end, lane, .65f, new Vector2(.12f, .18f), steel);
        Beam("Guard rail post", P(s, lane, 0), P(s, lane, 1.4f), .13f, steel);
    }

    /// <summary>
    /// Publish runs before each camera culls, so every camera gets the eight volumes nearest to it.
    /// </summary>
    void OnEnable() { Camera.onPreCull += Publish; }
    void OnDisable() { Camera.onPreCull -= Publish; }

    void Publish(Camera camera)
    {
        // Only the most recently built instance writes the shader globals.
        if (current != this) return;
        Vector2 center = camera ? new Vector2(camera.transform.position.x, camera.transform.position.z) : Vector2.zero;
        // Zeroed slots have width 0, which marks them empty both here and in the shader.
        for (int i = 0; i < 8; i++) visibleA[i] = visibleB[i] = visibleInfo[i] = Vector4.zero;
        for (int i = 0; i < 8; i++) visibleDistance[i] = float.MaxValue;
        for (int i = 0; i < volumeCount; i++)
        {
            Vector2 a = volumeA[i], delta = (Vector2)volumeB[i] - a;
            // Projects the camera onto the segment, clamped to its ends, to get the nearest point
            // on it.
            float t = Mathf.Clamp01(Vector2.Dot(center - a, delta) / delta.sqrMagnitude);
            float distanceSquared = (center - (a + delta * t)).sqrMagnitude;
            if (distanceSquared > 650f * 650f) continue;
            // Insertion into a list kept sorted nearest-first: later slots shift down one and the
            // eighth drops off.
            for (int slot = 0; slot < 8; slot++)
            {
                if (distanceSquared >= visibleDistance[slot]) continue;
                for (int move = 7; move > slot; move--)
                {
                    visibleDistance[move] = visibleDistance[move - 1];
                    visibleA[move] = visibleA[move - 1];
                    visibleB[move] = visibleB[move - 1];
                    visibleInfo[move] = visibleInfo[move - 1];
                }
                visibleDistance[slot] = distanceSquared;
                visibleA[slot] = volumeA[i];
                visibleB[slot] = volumeB[i];
                visibleInfo[slot] = info[i];
                break;
            }
        }
        // Starts inverted; with no volume in range it stays with min above max.
        Vector4 bounds = new Vector4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            if (visibleInfo[i].x <= 0) continue;
            // An XZ rectangle around every sent segment, grown by its width plus 10 m.
            bounds.x = Mathf.Min(bounds.x, Mathf.Min(visibleA[i].x, visibleB[i].x) - visibleInfo[i].x - 10f);
            bounds.y = Mathf.Min(bounds.y, Mathf.Min(visibleA[i].y, visibleB[i].y) - visibleInfo[i].x - 10f);
            bounds.z = Mathf.Max(bounds.z, Mathf.Max(visibleA[i].x, visibleB[i].x) + visibleInfo[i].x + 10f);
            bounds.w = Mathf.Max(bounds.w, Mathf.Max(visibleA[i].y, visibleB[i].y) + visibleInfo[i].x + 10f);
        }
        // Slots fill from the front, so counting up to the first empty one gives the number in
        // use.
        int used = 0;
        while (used < 8 && visibleInfo[used].x > 0) used++;
        Shader.SetGlobalInt("_RashTunnelCount", used);
        Shader.SetGlobalVectorArray("_RashTunnelA", visibleA);
        Shader.SetGlobalVectorArray("_RashTunnelB", visibleB);
        Shader.SetGlobalVectorArray("_RashTunnelInfo", visibleInfo);
        Shader.SetGlobalVector("_RashTunnelBounds", bounds);
        Shader.SetGlobalFloat("_RashTunnelEnabled", RashCourse.IsSwitchback ? 1 : 0);
    }

    void Volumes(float s, float length, int count, float cover)
    {
        for (int i = 0; i < count; i++)
        {
            // Equal slices of the section: 500 m in 5 gives 100 m pieces.
            float d0 = s + length * i / count, d1 = s + length * (i + 1) / count;
            Vector3 p0 = P(d0, 0, 0), p1 = P(d1, 0, 0);
            volumeA[volumeCount] = new Vector4(p0.x, p0.z, p0.y, sectionHeight);
            volumeB[volumeCount] = new Vector4(p1.x, p1.z, p1.y, sectionHeight);
            // Packs width, cover, the slice's offset in its section (the lamp phase) and the
            // reciprocal ground length, with the length floored at 0.01 m.
            info[volumeCount] = new Vector4(sectionWidth, cover, i * length / count,
                1f / Mathf.Max(.01f, Vector2.Distance(new Vector2(p0.x, p0.z), new Vector2(p1.x, p1.z))));
            volumeCount++;
        }
    }

    Vector3 P(float s, float lane, float height)
    {
        // Lanes and heights are written for a 9.6 by 10.5 section and stretched to the current
        // one: at width 12, lane 9.6 lands at 12.
        return RashCourse.Point(s, lane * (sectionWidth / WallLane)) + Vector3.up * (height * (sectionHeight / ClearHeight));
    }

    void Fixtures(float start, float length)
    {
        for (float d = start + 10; d < start + length; d += 20)
            foreach (float x in new[] { -4.5f, 4.5f })
            {
                Box("Overhead amber lamp housing", d - .8f, d + .8f, x, 9.45f, new Vector2(.6f, .18f), steel);
                Box("Amber lamp diffuser", d - .68f, d + .68f, x, 9.34f, new Vector2(.4f, .08f), bulb);
            }
    }
    void Beam(string name, Vector3 from, Vector3 to, float width, Material m)
    {
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name;
        o.layer = RashCourse.IsGermanyTest ? 26 : 0;
        o.transform.SetParent(transform, false); o.transform.position = (from + to) * .5f;
        o.transform.rotation = Quaternion.FromToRotation(Vector3.up, to - from);
        o.transform.localScale = new Vector3(width, (to - from).magnitude, width);
        KickstandMapRuntime.Release(o.GetComponent<Collider>()); o.GetComponent<MeshRenderer>().sharedMaterial = m;
    }
    void Box(string name, float from, float to, float lane, float y, Vector2 size, Material m)
    {
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name;
        o.layer = RashCourse.IsGermanyTest ? 26 : 0;
        o.transform.SetParent(transform, false); o.transform.position = P((from + to) * .5f, lane, y);
        o.transform.rotation = Quaternion.Euler(0, RashCourse.Heading((from + to) * .5f), 0);
        // Each box is 3 cm longer than its span, so neighbouring chunks overlap without seams.
        o.transform.localScale = new Vector3(size.x * (sectionWidth / WallLane), size.y * (sectionHeight / ClearHeight), to - from + .03f);
        // The collider is removed; riders are stopped by Blocked instead.
        KickstandMapRuntime.Release(o.GetComponent<Collider>()); o.GetComponent<MeshRenderer>().sharedMaterial = m;
    }

    Vector2 Profile(int i)
    {
        if (i == 0) return new Vector2(-WallLane, 0);
        if (i == 18) return new Vector2(WallLane, 0);
        // Points 1 to 17 run a half ellipse from angle pi down to 0. The walls rise to 4.5 m at
        // ±9.6 and the crown at point 9 reaches 4.5 + 6 = 10.5, the clear height. Points 0 and 18
        // are the floor edges.
        float angle = Mathf.PI - (i - 1) * Mathf.PI / 16f;
        return new Vector2(Mathf.Cos(angle) * WallLane, 4.5f + Mathf.Sin(angle) * 6f);
    }

    Vector2 MountainProfile(Vector2 p, float s)
    {
        // Noise is weighted by height, so the floor edges stay on the road and the bumps reach
        // full strength from 4.5 m up.
        float rise = Mathf.Clamp01(p.y / 4.5f);
        float noise = Mathf.PerlinNoise(p.x * .045f + 33, s * .012f);
        // Widens the profile by 6.73 (9.6 becomes about 64.6) and raises it by 3.6; the noise adds
        // between -4.8 and +7.2 m.
        return new Vector2(p.x * 6.7291665f,
            p.y * 3.6f + (noise - .4f) * 12 * rise);
    }

    void Arch(float from, float to, bool mountain)
    {
        List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
        int rows = Mathf.CeilToInt((to - from) / 4);
        for (int row = 0; row <= rows; row++)
        {
            float s = Mathf.Lerp(from, to, row / (float)rows);
            for (int c = 0; c < 19; c++)
            {
                Vector2 p = Profile(c);
                if (mountain) p = MountainProfile(p, s);
                // U is the distance from the section start, so the texture runs on across chunks.
                v.Add(P(s, p.x, p.y)); uv.Add(new Vector2(s - sectionStart, c * 1.3f));
                if (row < rows && c < 18)
                {
                    int i = row * 19 + c; t.AddRange(new[] { i, i + 19, i + 1, i + 1, i + 19, i + 20 });
                }
            }
        }
        MeshObject(mountain ? "Mountain shell over tunnel" : "Arched tunnel lining", v, uv, t, mountain ? rock : concrete);
    }

    void Portal(float s)
    {
        List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
        for (int i = 0; i < 19; i++)
        {
            Vector2 p = Profile(i);
            // The outer edge is 1.2083334 times wider (9.6 becomes 11.6) and 1.2 m higher than the
            // lining.
            v.Add(P(s, p.x, p.y)); v.Add(P(s, p.x * 1.2083334f, p.y + 1.2f));
            uv.Add(new Vector2(i, 0)); uv.Add(new Vector2(i, 1));
            if (i < 18)
            {
                int a = i * 2;
                t.AddRange(new[] { a, a + 1, a + 2, a + 2, a + 1, a + 3 });
            }
        }
        MeshObject("Concrete arch portal", v, uv, t, portalConcrete);
        if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2) return;
        v = new List<Vector3>(); uv = new List<Vector2>(); t = new List<int>();
        for (int i = 0; i < 19; i++)
        {
            Vector2 p = Profile(i);
            // Runs from the portal ring's outer edge to the shell's profile, closing the gap
            // between them.
            v.Add(P(s, p.x * 1.2083334f, p.y + 1.2f));
            Vector2 m = MountainProfile(p, s);
            v.Add(P(s, m.x, m.y));
            uv.Add(new Vector2(i, 0)); uv.Add(new Vector2(i, 4));
            if (i < 18) { int j = i * 2; t.AddRange(new[] { j, j + 1, j + 2, j + 2, j + 1, j + 3 }); }
        }
        MeshObject("Mountain portal surround", v, uv, t, rock);
    }

    void AlpineTunnelEarth(float start, float length)
    {
        int rows = Mathf.CeilToInt(length / 8);
        List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
        for (int row = 0; row <= rows; row++)
        {
            float distance = start + length * row / rows;
            // Zero at both ends, so the end rows match the portal crest formula and the two
            // surfaces meet.
            float barrel = Mathf.Sin(Mathf.PI * row / rows);
            for (int column = 0; column <= 80; column++)
            {
                float lane = ((column / 80f) * 2 - 1) * 95;
                // The centre peaks 32 m above sectionHeight + 5 and falls back to that base at ±95
                // m.
                float rise = sectionHeight + 5
                    + 32 * Mathf.Pow(Mathf.Max(0, 1 - Mathf.Abs(lane) / 95), .7f)
                    + barrel * 5;
                rise += Mathf.PerlinNoise(distance * .02f + 32, lane * .035f) * 4;
                Vector3 p = RashCourse.Point(distance, lane);
                if (RashGermanyWorld.Current)
                {
                    // Terrain height relative to the road, blended in between 45 and 95 m across
                    // so the mountain's edges settle onto the ground.
                    float surface = RashGermanyWorld.Current.SurfaceHeight(p) - p.y;
                    rise = Mathf.Lerp(rise, surface,
                        Mathf.SmoothStep(0, 1, Mathf.InverseLerp(45, 95, Mathf.Abs(lane))));
                }
                v.Add(p + Vector3.up * rise);
                uv.Add(new Vector2(lane, distance));
                if (row < rows && column < 80)
                {
                    int i = row * 81 + column;
                    t.AddRange(new[] { i, i + 81, i + 1, i + 1, i + 81, i + 82 });
                }
            }
        }
        MeshObject("Continuous alpine tunnel mountain", v, uv, t, rock);
        // Concave rock portal that tunnels into the same surrounding massif.
        foreach (float portal in new[] { start, start + length })
        {
            v = new List<Vector3>(); uv = new List<Vector2>(); t = new List<int>();
            for (int row = 0; row <= 80; row++)
            {
                float lane = ((row / 80f) * 2 - 1) * 95;
                float lip = Mathf.Abs(lane);
                float chord = sectionWidth * 1.2083334f;
                // Inside the chord this follows the portal ring's outer edge, 5.7 at the chord and
                // 11.7 at the centre, scaled by section height.
                float low = lip <= chord
                    ? (5.7f + 6f * Mathf.Sqrt(Mathf.Max(0, 1
                        - (lane * lane) / (chord * chord)))) * sectionHeight / ClearHeight
                    : 0;
                float crest = sectionHeight + 5
                    + 32 * Mathf.Pow(Mathf.Max(0, 1 - lip / 95), .7f)
                    + Mathf.PerlinNoise(portal * .02f + 32, lane * .035f) * 4;
                Vector3 p = RashCourse.Point(portal, lane);
                if (RashGermanyWorld.Current)
                    crest = Mathf.Lerp(crest, RashGermanyWorld.Current.SurfaceHeight(p) - p.y,
                        Mathf.SmoothStep(0, 1, Mathf.InverseLerp(45, 95, lip)));
                if (lip > chord && RashGermanyWorld.Current)
                {
                    float surface = RashGermanyWorld.Current.SurfaceHeight(p) - p.y;
                    low = Mathf.Lerp(0, surface, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(chord, chord + 8f, lip)));
                    // Outside the opening the lower edge falls to the terrain over 8 m, and the
                    // crest is raised so it never ends below it.
                    crest = Mathf.Max(crest, low);
                }
                const int segments = 8;
                for (int s = 0; s <= segments; s++)
                {
                    float rise = Mathf.Lerp(low, crest, s / (float)segments);
                    float barrel = Mathf.Sin(Mathf.PI * s / segments)
                        * (8 + Mathf.PerlinNoise(lane * .055f + 12, portal * .01f) * 9);
                    // At both ends the portal bows toward the tunnel interior, by 8 to 17 m at its
                    // middle segment.
                    float side = portal == start ? 1 : -1;
                    // Adds the road's height change between the portal and the displaced point, so
                    // rise stays measured from road level at the portal.
                    v.Add(RashCourse.Point(portal + side * barrel, lane) + Vector3.up * (RashCourse.Point(portal, 0).y - RashCourse.Point(portal + side * barrel, 0).y + rise));
                    uv.Add(new Vector2(lane, rise));
                    if (row < 80 && s < segments)
                    {
                        int i = row * (segments + 1) + s;
                        t.AddRange(new[] { i, i + 1, i + segments + 1, i + 1, i + segments + 2, i + segments + 1 });
                    }
                }
            }
            MeshObject("Snow rock portal hillside", v, uv, t, rock);
        }
    }

    void MeshObject(string name, List<Vector3> v, List<Vector2> uv, List<int> t, Material m)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh);
        GameObject o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        o.transform.SetParent(transform, false); o.layer = RashCourse.IsGermanyTest ? 26 : 0; o.GetComponent<MeshFilter>().sharedMesh = mesh;
        o.GetComponent<MeshRenderer>().sharedMaterial = m;
        o.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void OnDestroy()
    {
        // Turns tunnel lighting off globally only when this instance owns the globals.
        if (current == this) { current = null; Shader.SetGlobalFloat("_RashTunnelEnabled", 0); }
        foreach (Mesh mesh in meshes) if (mesh) KickstandMapRuntime.Release(mesh);
        foreach (Material material in materials) if (material) KickstandMapRuntime.Release(material);
    }
}
