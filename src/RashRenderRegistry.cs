using System.Collections.Generic;
using UnityEngine;

public static class RashWorldVisibility
{
    internal const float RoadsideDraw = 800f;
    internal const float RoadsideFadeStart = 620f;
    internal const float RoadsidePrepare = 850f;
    public static bool DrawsRoad(Camera camera) =>
        camera && camera.cameraType == CameraType.Game && (camera.cullingMask & (1 << 0)) != 0;
    public static bool Mirror(Camera camera) =>
        camera && camera.name.IndexOf("mirror", System.StringComparison.OrdinalIgnoreCase) >= 0;
}

public static class RashRenderRegistry
{
    static readonly HashSet<SpriteRenderer> sources = new();
    static SpriteRenderer[] snapshot = new SpriteRenderer[0];
    static int built = -1;
    /// <summary>
    /// Holds static sprites in 256-unit XZ cells. The index is rebuilt on demand whenever Version
    /// has changed since the last build.
    /// </summary>
    static readonly Dictionary<Vector2Int, List<SpriteRenderer>> cells = new();
    readonly struct MovingSprite
    {
        internal readonly SpriteRenderer image; internal readonly Transform actorTransform;
        internal MovingSprite(SpriteRenderer image, RashRoadActorVisual actor)
        { this.image = image; actorTransform = actor ? image.transform : null; }
    }
    static readonly List<MovingSprite> moving = new();
    static readonly List<SpriteRenderer> candidates = new();
    static int spatialVersion = -1;

    public static int Version { get; private set; }

    /// <summary>
    /// Static state outlives play sessions when domain reload is off, so it is cleared at subsystem
    /// registration.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset()
    {
        sources.Clear(); spatialVersion = -1; cells.Clear(); moving.Clear(); candidates.Clear();
        Version = 0; built = -1; snapshot = new SpriteRenderer[0];
    }

    public static void Add(SpriteRenderer image)
    {
        // Version changes only when membership really changes. The snapshot and spatial index
        // rebuild lazily from it.
        if (image && sources.Add(image)) Version++;
    }

    public static void Remove(SpriteRenderer image)
    {
        if (sources.Remove(image)) Version++;
    }

    public static void Capture()
    {
        // Includes inactive objects. The added RashRegisteredSprite removes the renderer on
        // destroy, and its own Add does nothing because the set ignores duplicates.
        foreach (SpriteRenderer image in Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Add(image);
            if (!image.GetComponent<RashRegisteredSprite>())
                image.gameObject.AddComponent<RashRegisteredSprite>();
        }
    }

    public static int LastCandidateCount { get; private set; }

    static void RebuildSpatialIndex()
    {
        cells.Clear(); moving.Clear();
        foreach (SpriteRenderer image in Images)
        {
            if (!image) continue;
            image.TryGetComponent(out RashRoadActorVisual actor);
            if (actor && RashCourse.IsOriginalTest) image.gameObject.layer = 26;
            // && binds before ||. Road actors other than pedestrians and animals, plus props,
            // scenery and RashDonnyVisual renderers, are bucketed; everything else is moving.
            // Cells are fixed at rebuild time, so a bucketed sprite that moves keeps its old cell
            // until Version changes.
            if (actor && !actor.IsAnimatedPedestrian && !actor.IsIsleAnimal ||
                image.TryGetComponent(out RashCourseProp _) || image.TryGetComponent(out RashSceneryDetail _) ||
                image.TryGetComponent(out RashDonnyVisual _))
            {
                Vector3 p = image.transform.position;
                Vector2Int cell = new(Mathf.FloorToInt(p.x / 256f), Mathf.FloorToInt(p.z / 256f));
                if (!cells.TryGetValue(cell, out List<SpriteRenderer> items)) cells.Add(cell, items = new());
                items.Add(image);
            }
            else moving.Add(new(image, actor));
        }
        spatialVersion = Version;
    }

    /// <summary>
    /// Returns a shared list that the next call clears, so callers must not keep it.
    /// </summary>
    public static List<SpriteRenderer> Candidates(Camera camera)
    {
        if (spatialVersion != Version) RebuildSpatialIndex();
        bool mirror = RashWorldVisibility.Mirror(camera);
        Vector3 position = camera.transform.position;
        // Road actors in the moving list count only within 450 units for mirrors, or 1800 units
        // otherwise.
        float movingReach = mirror ? 450 : 1800;
        candidates.Clear();
        foreach (MovingSprite item in moving)
            if (item.image && (!item.actorTransform ||
                (item.actorTransform.position - position).sqrMagnitude <= movingReach * movingReach))
                candidates.Add(item.image);
        // Cell radius. For example, a far clip of 1000 gives min(2500, 1950) = 1950, or 7.6 cells,
        // rounded up to 8, so a 17×17 square is scanned.
        int radius = Mathf.CeilToInt(((RashCourse.IsGermanyTest && RashGermanyCourse.Variant == 2 ? (mirror ? 360f : 978f) :
            RashCourse.IsOriginalTest ? (mirror ? 450f : 978f) :
            Mathf.Min(2500f, camera.farClipPlane * 1.8f + 150f)) / 256f));
        Vector2Int center = new(Mathf.FloorToInt(position.x / 256f), Mathf.FloorToInt(position.z / 256f));
        for (int x = -radius; x <= radius; x++)
        for (int z = -radius; z <= radius; z++)
            if (cells.TryGetValue(center + new Vector2Int(x, z), out List<SpriteRenderer> items))
                foreach (SpriteRenderer image in items)
                    if (image) candidates.Add(image);
        LastCandidateCount = candidates.Count;
        return candidates;
    }

    public static SpriteRenderer[] Images
    {
        get
        {
            if (built != Version)
            {
                // Destroyed renderers compare equal to null in Unity and are dropped here.
                sources.RemoveWhere(x => !x);
                snapshot = new SpriteRenderer[sources.Count];
                sources.CopyTo(snapshot);
                built = Version;
            }
            return snapshot;
        }
    }
}

public sealed class RashRegisteredSprite : MonoBehaviour
{
    SpriteRenderer image;
    void Awake()
    {
        image = GetComponent<SpriteRenderer>();
        RashRenderRegistry.Add(image);
    }
    void OnDestroy() { RashRenderRegistry.Remove(image); }
}
