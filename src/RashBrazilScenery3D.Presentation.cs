using System.Collections.Generic;
using UnityEngine;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    public static void AppendBuildingBounds(List<RashRecoveryNavigation.Box> boxes,
        Vector2 min, Vector2 max, float padding = 0.45f)
    {
        // Cells are 256 units wide, with one extra cell on each side so footprints whose origin
        // lies in a neighbouring cell are still found. For min.x = 300 the scan starts at cell 0.
        for (int cx = Mathf.FloorToInt(min.x / 256f) - 1;
             cx <= Mathf.FloorToInt(max.x / 256f) + 1; cx++)
        for (int cz = Mathf.FloorToInt(min.y / 256f) - 1;
             cz <= Mathf.FloorToInt(max.y / 256f) + 1; cz++)
        {
            if (!buildings.TryGetValue(new Vector2Int(cx, cz), out List<RashBrazilScenery3D> cell)) continue;
            foreach (RashBrazilScenery3D scenery in cell)
            {
                if (!scenery.gameObject.activeInHierarchy) continue;
                // Decorative scenery counts as a blocker only while both replacement switches are
                // on.
                if (scenery.Decorative && !(Enabled && RashRemaster.Enabled)) continue;
                RashRecoveryNavigation.Box box = scenery.walkFootprint ?? default;
                // The footprint is computed once and cached; later calls reuse it without checking
                // cover again.
                if (!scenery.walkFootprint.HasValue)
                {
                    if (scenery.CoverBlocked()) continue;
                    scenery.CachePlacement();
                    Bounds local = scenery.BodyMesh().bounds;
                    // The height is the uniform model scale, matching modelRoot.localScale in
                    // Prepare.
                    float scale = scenery.Height;
                    Vector3 pivot = scenery.MeshOrigin(local);
                    Vector3 center = pivot + scenery.baseRotation * (local.center * scale);
                    box = new RashRecoveryNavigation.Box(
                        new Vector2(center.x, center.z),
                        new Vector2(local.extents.x, local.extents.z) * scale,
                        scenery.baseRotation.eulerAngles.y,
                        center.y - local.extents.y * scale - 1f,
                        center.y + local.extents.y * scale);
                    scenery.walkFootprint = box;
                }
                // Padding applies to this copy only, so the cached footprint stays unpadded.
                if (padding != 0f)
                    box = new RashRecoveryNavigation.Box(box.center,
                        box.half + Vector2.one * padding, box.heading, box.baseY, box.topY);
                if (box.Near(min, max)) boxes.Add(box);
            }
        }
    }
    public void Prepare(Camera camera)
    {
        // Cameras that don't render this layer leave the state as it is.
        if ((camera.cullingMask & (1 << gameObject.layer)) == 0) return;
        if (CoverBlocked())
        {
            if (source) source.enabled = false;
            if (modelRoot) modelRoot.gameObject.SetActive(false);
            return;
        }
        float rangeSquared = (camera.transform.position - origin).sqrMagnitude;
        // Compared squared: 1400² = 1,960,000.
        if (RashCourse.IsOriginalTest && rangeSquared > 1400f * 1400f)
        {
            // The original action scenery is already efficient; keep repaint work
            // focused on the nearby course surfaces and swap models only in front.
            if (source && source.enabled != (!RashRemaster.Enabled && !Decorative))
                source.enabled = !RashRemaster.Enabled && !Decorative;
            if (modelRoot && modelRoot.gameObject.activeSelf) modelRoot.gameObject.SetActive(false);
            return;
        }
        bool replacement = Enabled && RashRemaster.Enabled && gameObject.activeInHierarchy && Supports(definition);
        float range;
        if (RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2)
            // The scrolling road keeps only a shallow front buffer visible while
            // every course item remains immediately available as it enters it.
            range = (RashWorldVisibility.Mirror(camera) ? 360f : 850f) + Height * 2f;
        else if (RashCourse.IsOriginalTest)
            range = (RashWorldVisibility.Mirror(camera) ? 300f : 850f) + Height * 2f;
        else
        {
            // Range reaching the far-plane corner of the view: sqrt(far² + halfV²·(1 + aspect²)).
            // With far 1000, a 60° field of view and 16:9, halfV ≈ 577 and the range ≈ 1545, plus
            // twice the height so large models don't pop.
            float halfVertical = camera.orthographic
                ? camera.orthographicSize : camera.farClipPlane *
                    Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f);
            float halfDiagonal = Mathf.Sqrt(camera.farClipPlane * camera.farClipPlane +
                halfVertical * halfVertical * (1f + camera.aspect * camera.aspect));
            range = halfDiagonal + Height * 2f;
        }
        // The model is created lazily, the first time it is both replaced and within range.
        bool resident = replacement && rangeSquared < range * range;
        if (!modelRoot && resident) Create();
        // Decorative objects never show their source, replaced or not.
        if (source) source.enabled = !replacement && !Decorative;
        if (!modelRoot) return;
        if (modelRoot.gameObject.activeSelf != resident) modelRoot.gameObject.SetActive(resident);
        if (!resident) return;
        CachePlacement();
        float fall = signState ? signState.ImpactTime : -1f;
        // The pose and scale are recomputed only when the impact time changes; -1 means standing.
        if (lastFall != fall)
        {
            lastFall = fall;
            Pose restedPose = new Pose(MeshOrigin(bodyMesh.bounds), baseRotation);
            Pose pose = fall >= 0f
                ? signState.ImpactPose(restedPose.position, restedPose.rotation)
                : restedPose;
            modelRoot.SetPositionAndRotation(pose.position, pose.rotation);
            modelRoot.localScale = Vector3.one * Height;
        }
        // The contact shadow is hidden once the object has fallen, and beyond 160 units (70 in a
        // mirror).
        if (contact) contact.enabled = fall < 0f &&
            rangeSquared < ((RashWorldVisibility.Mirror(camera) ? 70f : 160f) *
                (RashWorldVisibility.Mirror(camera) ? 70f : 160f));
        // body and contact always exist once Create ran; the other parts are optional.
        if (body.gameObject.layer != gameObject.layer)
        {
            body.gameObject.layer = contact.gameObject.layer = gameObject.layer;
            if (face) face.gameObject.layer = gameObject.layer;
            if (canopy) canopy.gameObject.layer = gameObject.layer;
            if (foundation) foundation.gameObject.layer = gameObject.layer;
        }
        UpdateAppearance();
        PrepareModelLod(camera, rangeSquared);
    }
    void UpdateAppearance()
    {
        // Runs at most once per frame, then only when the shade version changes, then only when
        // the tint changes.
        if (tintFrame == Time.frameCount) return;
        tintFrame = Time.frameCount;
        int version = shade ? shade.Version : -1;
        if (cachedShadeVersion == version) return;
        cachedShadeVersion = version;
        Color tint = shade ? shade.TintAt(origin) : Color.white;
        if (tint == cachedTint) return;
        cachedTint = tint;
        block.SetColor("_Tint", cachedTint);
        block.SetFloat("_Flip", flip && (definition.id == 171 || definition.id == 172 ||
            definition.id == 174) ? 1f : 0f);
        body.SetPropertyBlock(block);
        if (canopy) canopy.SetPropertyBlock(block);
        if (face) face.SetPropertyBlock(block);
        if (foundation)
        {
            foundationBlock.SetColor("_Tint", cachedTint);
            foundation.SetPropertyBlock(foundationBlock);
        }
    }
    void PrepareModelLod(Camera camera, float rangeSquared)
    {
        if (!HasHdModel) return;
        bool tree = definition.category == "tree";
        bool mirror = RashWorldVisibility.Mirror(camera);
        bool fullHighQualityTree = tree && RashCourse.IsGermanyTest &&
            definition.id >= 308 && definition.id <= 314;
        float highRange = fullHighQualityTree ? 125f :
            (RashCourse.IsOriginalTest ? mirror ? 45f : 100f : 110f);
        // Non-building, non-tree models, and trees seen in a mirror, switch meshes without a
        // blend.
        if ((definition.category != "building" && (!tree || mirror)))
        {
            body.enabled = true;
            Mesh full = LoadHdModel(definition, fullHighQualityTree && mirror ||
                rangeSquared > highRange * highRange);
            if (hdBodyFilter.sharedMesh != full) hdBodyFilter.sharedMesh = full;
            return;
        }
        float range = Mathf.Sqrt(rangeSquared);
        // Blends across ±18% of highRange. At highRange 100 the model is fully near below 82,
        // fully far above 118, and about 0.5 at 100.
        float blend = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(highRange * .82f, highRange * 1.18f, range));
        if (blend <= 0f || blend >= 1f)
        {
            body.enabled = true;
            // A true second argument picks the far mesh, so blend 0 loads it and blend 1 loads the
            // near one.
            hdBodyFilter.sharedMesh = LoadHdModel(definition, blend <= 0f);
            return;
        }
        // Keep one object during normal play. During dissolves, draw both
        // meshes with the current blend ratio and the side each one shows.
        body.enabled = false;
        if (lodNearBlock == null)
        {
            lodNearBlock = new MaterialPropertyBlock();
            lodFarBlock = new MaterialPropertyBlock();
        }
        body.GetPropertyBlock(lodNearBlock);
        body.GetPropertyBlock(lodFarBlock);
        lodNearBlock.SetFloat("_LodBlend", blend);
        lodNearBlock.SetFloat("_LodSide",  1f);
        lodFarBlock.SetFloat("_LodBlend", blend);
        lodFarBlock.SetFloat("_LodSide",  -1f);
        Graphics.DrawMesh(LoadHdModel(definition, false), modelRoot.localToWorldMatrix,
            body.sharedMaterial, gameObject.layer, camera, 0, lodNearBlock,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
        Graphics.DrawMesh(LoadHdModel(definition, true), modelRoot.localToWorldMatrix,
            body.sharedMaterial, gameObject.layer, camera, 0, lodFarBlock,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }
    void Create()
    {
        if (!paint) paint = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilWorld")) { name = "Brazil painted solid scenery" };
        if (!shadow) shadow = new Material(Resources.Load<Shader>("Remaster/Roadster3D/RoadsterShadow")) { name = "Brazil scenery contact shadows" };
        if (!shadowQuad)
        {
            shadowQuad = new Mesh { name = "Brazil contact quad" };
            shadowQuad.vertices = new[] { new Vector3(-.5f,0,-.5f), new Vector3(-.5f,0,.5f), new Vector3(.5f,0,.5f), new Vector3(.5f,0,-.5f) };
            shadowQuad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            shadowQuad.triangles = new[] { 0,1,2, 0,2,3 };
            shadowQuad.RecalculateBounds();
        }
        Mesh body = BodyMesh();
        ResidentModelCount++;
        modelRoot = new GameObject("Brazil solid scenery " + definition.id).transform;
        // modelRoot is a sibling, not a child, so this object's transform and active state don't
        // carry over. Prepare places it, and OnDisable hides it explicitly.
        modelRoot.SetParent(transform.parent, false);
        var paintedBody = new GameObject("Painted mesh", typeof(MeshFilter), typeof(MeshRenderer));
        paintedBody.transform.SetParent(modelRoot, false);
        paintedBody.GetComponent<MeshFilter>().sharedMesh = body;
        this.body = paintedBody.GetComponent<MeshRenderer>();
        hdBodyFilter = paintedBody.GetComponent<MeshFilter>();
        this.body.sharedMaterial = paint;
        bodyMesh = body;
        block.SetFloat("_TrafficSignal", definition.id == 137 ? 1f : 0f);
        if (definition.id == 137)
        {
            // Offset each intersection's signal cycle by its course position.
            RashCourseProp prop = GetComponent<RashCourseProp>();
            // The signal phase comes from course distance, or origin.z when there is no course
            // prop.
            float phase = RashTrafficSignals.Phase(prop ? prop.Distance : origin.z);
            block.SetFloat("_SignalPhase", phase);
            modelRoot.gameObject.AddComponent<RashTrafficSignals>().Initialize(phase);
        }
        block.SetVector("_RashSceneryAnchor", new Vector4(origin.x, origin.y, origin.z, 1));
        foundationBlock.SetVector("_RashSceneryAnchor", new Vector4(origin.x, origin.y, origin.z, 1));
        block.SetFloat("_TreeDetail", definition.category == "tree" ? 1f : 0f);
        block.SetFloat("_TestHouse", SolidBuilding(definition) ? 1f : 0f);
        if (ArtFor(definition.id, out Texture2D art, out Vector4 rect))
        {
            block.SetTexture("_ArtTex", art);
            block.SetVector("_ArtRect", rect);
            // Unscaled mesh size, so it is independent of Height.
            block.SetVector("_ArtSpan", body.bounds.size);
            block.SetFloat("_ArtMode", CampaignSurfaceArt(definition));
            block.SetFloat("_WallStyle", SolidBuilding(definition) ?
                RashCourse.CountryIndex == 5 || RashCourse.CountryIndex == 0 ||
                    definition.id >= 425 && definition.id <= 428 || definition.id == 508 ? 2f : 1f : 0f);
            block.SetFloat("_ArtFlip", flip && definition.id != 42 ? 1f : 0f);
            if (HasHdModel)
            {
                // HD models override the art mode set above.
                block.SetFloat("_ArtMode", ReliefModel(definition.id) ? 3f :
                    definition.id >= 22 && definition.id <= 28 ? 2f : 0f);
                block.SetFloat("_HighResDetail", 1f);
            }
        }
        // This and the ramp block must follow the art block so their zeros override it.
        if (RashCourse.IsGermanyTest && definition.category == "tree" && definition.id >= 308 && definition.id <= 314)
        {
            // These conifers are painted by the Germany terrain shader's forest mode.
            block.SetFloat("_ArtMode", 0f);
            block.SetFloat("_HighResDetail", 0f);
            if (!alpineTreePaint)
            {
                alpineTreePaint = new Material(Resources.Load<Shader>("Remaster/GermanyTest/Terrain"));
                alpineTreePaint.SetFloat("_Forest", 1f);
                alpineTreePaint.EnableKeyword("ROADSIDE_CONIFER");
            }
            this.body.sharedMaterial = alpineTreePaint;
        }
        if (RashCourse.IsGermanyTest && IsRamp(definition))
        {
            // Launch rails are terrain engineering rather than solid wall tests.
            block.SetFloat("_ArtMode", 0);
            block.SetFloat("_HighResDetail", 0f);
        }
        this.body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        this.body.receiveShadows = true;
        var grounded = new GameObject("Soft ground contact", typeof(MeshFilter), typeof(MeshRenderer));
        grounded.transform.SetParent(modelRoot, false);
        // Lifted slightly so it doesn't fight the ground for depth.
        grounded.transform.localPosition = Vector3.up * .008f;
        Vector3 extent = body.bounds.size;
        if (Foliage(definition.id) && ArtFor(definition.id, out Texture2D leafArt, out Vector4 leafArtRect))
        {
            // The contact shadow of foliage spans the painted crown's width.
            extent.x = Mathf.Max(extent.x, leafArtRect.z * leafArt.width / (leafArtRect.w * leafArt.height) * .72f);
            extent.z = Mathf.Max(extent.z, extent.x * .65f);
        }
        // The shadow is at least 0.25 wide on each axis.
        grounded.transform.localScale = new Vector3(Mathf.Max(.25f, extent.x * .95f),
            1f, Mathf.Max(.25f, extent.z * .95f));
        grounded.GetComponent<MeshFilter>().sharedMesh = shadowQuad;
        contact = grounded.GetComponent<MeshRenderer>();
        contact.sharedMaterial = shadow;
        contact.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Foliage cards are built only when there is no HD model.
        if (Foliage(definition.id) && !HasHdModel) CreateFoliage();
        // Solid assets are embedded in the terrain with a foundation rather
        // than floating above it; trees get none.
        if ((definition.category == "building" || definition.id == 259 || definition.id == 297 ||
                definition.id == 298 || definition.id == 387) && definition.id != 425)
            CreateFoundation();
        if (IsBoard(definition) || definition.id == 132) CreateSignFace();
    }
    void CreateFoundation()
    {
        if (!foundationCube)
        {
            var builder = new Builder(104729) { PreserveUnitHeight = true };
            // A unit box spanning y -1..0. After the 0.25 scale and 0.06 lift it spans
            // -0.19..0.06, so most of it lies below ground.
            builder.Box(new Vector3(0, -.5f, 0), Vector3.one, new Color(.39f, .37f, .30f));
            foundationCube = builder.Finish("Terrain-embedded foundation");
        }
        var go = new GameObject("Terrain foundation", typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(modelRoot, false);
        Vector3 size = bodyMesh.bounds.size;
        go.transform.localPosition = Vector3.up * .06f;
        // The foundation covers 82% by 78% of the body footprint so it stays hidden under the
        // walls.
        go.transform.localScale = new Vector3(size.x * .82f, .25f, size.z * .78f);
        go.GetComponent<MeshFilter>().sharedMesh = foundationCube;
        foundation = go.GetComponent<MeshRenderer>();
        foundation.sharedMaterial = paint;
        foundation.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        foundationBlock.SetFloat("_WallStyle", 1f);
    }
    void CreateFoliage()
    {
        if (!ArtFor(definition.id, out Texture2D art, out Vector4 rect)) return;
        // The material and mesh are cached under the same key and built together.
        if (!foliageMaterials.TryGetValue(CacheKey(definition.id), out Material material))
        {
            float bottom = ArtInfo(definition.id)?.foliageBottom ?? .27f;
            float horizontalSize = rect.z * art.width / (rect.w * art.height);
            material = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilFoliage"))
                { name = "Brazil fixed foliage " + definition.id };
            material.mainTexture = art;
            // Crops the bottom fraction off the art. With rect.y 0, rect.w 0.5 and bottom 0.27,
            // this gives y 0.135 and w 0.365, matching quads that start at height `bottom`.
            rect.y += rect.w * bottom;
            rect.w *= 1f - bottom;
            material.SetVector("_Rect", rect);
            foliageMaterials[CacheKey(definition.id)] = material;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Three planes 60° apart cross at the centre.
            for (int plane = 0; plane < 3; plane++)
            {
                Quaternion turn = Quaternion.Euler(0f, plane * 60f, 0f);
                int b = verts.Count;
                verts.Add(turn * new Vector3(-horizontalSize * .5f, bottom, 0f));
                verts.Add(turn * new Vector3(horizontalSize * .5f, bottom, 0f));
                verts.Add(turn * new Vector3(-horizontalSize * .5f, 1f, 0f));
                verts.Add(turn * new Vector3(horizontalSize * .5f, 1f, 0f));
                uvs.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one });
                tris.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
            }
            // The mesh is uploaded and its CPU copy released, so it can't be read or edited
            // afterwards.
            var mesh = new Mesh { name = "Fixed intersecting painted foliage " + definition.id }; mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
            foliageMeshes[CacheKey(definition.id)] = mesh;
        }
        var plants = new GameObject("Fixed layered foliage", typeof(MeshFilter), typeof(MeshRenderer));
        plants.transform.SetParent(modelRoot, false);
        plants.GetComponent<MeshFilter>().sharedMesh = foliageMeshes[CacheKey(definition.id)];
        canopy = plants.GetComponent<MeshRenderer>();
        canopy.sharedMaterial = material;
        canopy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    void CreateSignFace()
    {
        bool cached = signs.TryGetValue(CacheKey(definition.id), out Material material);
        if (!cached)
        {
            // With no art, the board gets no face.
            if (!ArtFor(definition.id, out Texture2D art, out Vector4 rect)) return;
            material = new Material(Resources.Load<Shader>("Remaster/BrazilWorld/BrazilSign"))
                { name = "Brazil approved sign " + definition.id };
            material.mainTexture = art;

            float width = rect.z * art.width / (rect.w * art.height);
            // Crop the art to the board above its bottom edge.
            var info = ArtInfo(definition.id);
            // By default the crop keeps a square board. Width 0.4 gives bottom 0.6, leaving a
            // 0.4-tall face; a width of 1 or more keeps the whole art.
            float bottom = info?.boardBottom ?? Mathf.Clamp01(1f - width);
            float top = 1f;
            rect.y += rect.w * bottom;
            rect.w *= 1f - bottom;
            material.SetVector("_Rect", rect);
            material.SetFloat("_Shape", info?.shape ?? 2f);
            signs.Add(CacheKey(definition.id), material);
            // The face quad keeps the artwork's aspect ratio.
            var faceMesh = new Mesh { name = "Approved sign art " + definition.id };
            faceMesh.vertices = new[] { new Vector3(-width * .5f, bottom, .002f),
                new Vector3(width * .5f, bottom, .002f), new Vector3(-width * .5f, top, .002f),
                new Vector3(width * .5f, top, .002f) };
            faceMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            faceMesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            faceMesh.RecalculateBounds();
            faces.Add(CacheKey(definition.id), faceMesh);
        }
        var faceObject = new GameObject("Fixed sign artwork", typeof(MeshFilter), typeof(MeshRenderer));
        faceObject.transform.SetParent(modelRoot, false);
        // Sits just in front of the body's front face, in unscaled mesh units.
        faceObject.transform.localPosition = Vector3.forward * (bodyMesh.bounds.max.z + .006f);
        faceObject.GetComponent<MeshFilter>().sharedMesh = faces[CacheKey(definition.id)];
        face = faceObject.GetComponent<MeshRenderer>();
        face.sharedMaterial = material;
        face.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    static Rect Clamp(Rect a, Rect b)
    {
        float left = Mathf.Max(a.xMin, b.xMin), bottom = Mathf.Max(a.yMin, b.yMin);
        // Negative width or height means the rectangles don't overlap.
        return new Rect(left, bottom, Mathf.Min(a.xMax, b.xMax) - left, Mathf.Min(a.yMax, b.yMax) - bottom);
    }
    void OnDisable()
    {
        if (modelRoot) modelRoot.gameObject.SetActive(false);
        // The source is shown again unless replacement would apply, or the object is decorative.
        if (source) source.enabled = (!Enabled || !RashRemaster.Enabled || !Supports(definition)) && !Decorative;
    }
    void OnDestroy()
    {
        bucketDirty = true;
        live.Remove(this);
        // Removes the object from the building cell that AppendBuildingBounds scans.
        if (definition != null && SolidBuilding(definition) &&
            buildings.TryGetValue(SceneryCell(origin), out List<RashBrazilScenery3D> cell))
            cell.Remove(this);
        ReleaseVisual();
    }
    static bool ReferenceVegetation(RashCourse.Model d) =>
        d.category == "tree" && d.id != 316;
    /// <summary>True for object art that should be displaced with its own relief.</summary>
    static bool ReliefModel(int id) =>
        id >= 365 && id <= 368 || id == 444 || id == 445 || id == 451 ||
        id == 468 || id >= 446 && id <= 449;
    static void BuildWorldRamp(Builder b, int id, bool low)
    {
        b.PreserveUnitHeight = true;
        Color timber = new Color(.43f, .27f, .12f), joins = new Color(.22f, .15f, .09f);
        if (id == 153 || id == 154)
        {
            // A shallow climb has gentle earth/rock transitions and a short
            // graduated lip; it remains playable rather than a dirt cliff.
            for (int i = 0; i < (low ? 8 : 22); i++)
            {
                // Dividing by count minus one places the first and last rocks exactly at z = ±1.9.
                float z = Mathf.Lerp(-1.9f, 1.9f, i / (float)(low ? 7 : 21));
                // Lift runs from about 0.023 at the low end to about 0.90 at the lip.
                float lift = (z + 2f) * .23f;
                b.Rock(new Vector3(Mathf.Sin(i * 2.4f) * .4f, lift * .48f, z),
                    new Vector3(.62f, .09f + lift * .5f, .31f),
                    new Color(.40f, .33f, .22f), low ? 3 : 4, low ? 6 : 8);
            }
            if (id == 154)
            {
                b.Beam(new Vector3(.7f, .7f, .5f), new Vector3(.85f, 1.35f, .6f),
                    .012f, timber, 2f, 6);
                b.Box(new Vector3(.68f, .65f, .48f), new Vector3(.13f, .22f, .025f),
                    new Color(.28f, .29f, .27f), 7f);
            }
            return;
        }
        else if (id == 152)
        {
            // The launch deck is visually separate from the central table.
            for (int i = 0; i < (low ? 5 : 8); i++)
            {
                float x = (i / (float)(low ? 4 : 7) - .5f) * 1.75f;
                b.Beam(new Vector3(x, .05f, -2f), new Vector3(x, 1f, 2f),
                    .07f, timber, 2f, low ? 6 : 10);
            }
            for (int side = -1; side <= 1; side += 2)
                b.Cylinder(new Vector3(side * .65f, .32f, 1.1f), .30f, .25f,
                    new Color(.06f, .06f, .055f), low ? 8 : 16,
                    Quaternion.Euler(0, 0, 90), 7f);
            return;
        }
        else
        {
            int segments = low ? 7 : 16;
            for (int i = 0; i < segments; i++)
            {
                float start = -2f + i * 4f / segments;
                // Each plank covers 96% of its step, leaving a small gap between planks.
                float end = start + 4f / segments * .96f;
                // The deck rises 0.25 per unit along z: 0 at z = -2 and 1 at z = 2.
                float y0 = (start + 2f) * .25f, y1 = (end + 2f) * .25f;
                b.Quad(new Vector3(-1, y0, start), new Vector3(-1, y1, end),
                    new Vector3(1, y1, end), new Vector3(1, y0, start),
                    timber * (i % 3 == 0 ? 1.12f : 1f), 2f);
                // The same quad in reverse order, 0.035 lower, forms the underside.
                b.Quad(new Vector3(1, y0 - .035f, start), new Vector3(1, y1 - .035f, end),
                    new Vector3(-1, y1 - .035f, end), new Vector3(-1, y0 - .035f, start),
                    joins, 2f);
                if (!low) for (int side = -1; side <= 1; side += 2)
                    b.Cylinder(new Vector3(side * .82f, y0 + .005f, start + .05f),
                        .012f, .008f, new Color(.23f, .25f, .24f), 6, default(Quaternion), 7f);
            }
        }
        // Only the plank ramp reaches here; 152, 153 and 154 return earlier and get no side rails.
        for (int side = -1; side <= 1; side += 2)
        {
            b.Beam(new Vector3(side * .83f, 0, -2f), new Vector3(side * .83f, .96f, 2f),
                .032f, joins, 2f, 4);
            if (id == 155)
            {
                b.Beam(new Vector3(side * .83f, 0, 1.8f), new Vector3(side * .83f, .93f, 1.8f),
                    .04f, joins, 2f, 4);
                b.Beam(new Vector3(side * .83f, 0, .7f), new Vector3(side * .83f, .93f, 1.8f),
                    .035f, joins, 2f, 4);
            }
            else b.Cylinder(new Vector3(side * .68f, .40f, 1.15f), .35f, .75f,
                    new Color(.24f, .25f, .22f), low ? 8 : 16, default(Quaternion), 7f);
        }
    }
    public static Mesh WorldRampMesh(int id)
    {
        // Always the full-detail build, seeded with the id.
        var b = new Builder(id); BuildWorldRamp(b, id, false);
        return b.Finish("Reference timber ramp " + id);
    }
}
