using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Approximates tree and building shadows as ellipses in a 24-unit grid. Used to tint cars and to
/// feed shader globals.
/// </summary>
public sealed class RashSceneShade : MonoBehaviour
{
    private struct Canopy { public Vector2 center; public Vector2 axis; public float length, width; }
    private readonly Dictionary<Vector2Int, List<Canopy>> cells = new Dictionary<Vector2Int, List<Canopy>>();
    private readonly List<Canopy> nearby = new List<Canopy>();
    private readonly Vector4[] shadowCenters = new Vector4[TrackSamples], shadowAxes = new Vector4[TrackSamples];
    private Vector2 publishedAt, shadowDirection = new Vector2(.86f, -.5f).normalized;
    private float nextPublish;
    private const float Cell = 24f;
    private const int TrackSamples = 24;
    public bool TrackLight { get; private set; }
    private static Vector2Int Key(Vector2 p) => new Vector2Int(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell));
    public int Version { get; private set; }
    public int CasterCount { get; private set; }

    /// <summary>
    /// Rebuilds everything, because each canopy's centre is offset along the sun direction.
    /// </summary>
    internal void SetSunDirection(Vector2 direction) { shadowDirection = direction.normalized; Refresh(); }

    public void Refresh()
    {
        // Version changes on every rebuild, even when there is no course data and the grid stays
        // empty.
        Version++;
        cells.Clear();
        CasterCount = 0;
        if (RashCourse.Data == null) return;
        foreach (RashCourseProp p in RashObjectLookup.All<RashCourseProp>(FindObjectsInactive.Exclude))
            Add(p.Model, p.GetComponent<SpriteRenderer>());
        foreach (RashSceneryDetail detail in RashObjectLookup.All<RashSceneryDetail>(FindObjectsInactive.Exclude))
            Add(detail.Model, detail.GetComponent<SpriteRenderer>());
    }

    private void Add(int id, SpriteRenderer image)
    {
        RashCourse.Model model = RashCourse.FindModel(id);
        // Only trees and buildings that have a sprite cast shade.
        if (model == null || (model.category != "tree" && model.category != "building") || !image || !image.sprite) return;
        Bounds bounds = image.sprite.bounds;
        // Height is clamped to 2..28. For example, height 10 gives a centre 4 units downsun,
        // length 7 and width 4.2.
        float trueHeight = Mathf.Clamp(bounds.size.y * image.transform.lossyScale.y, 2f, 28f);
        Vector2 axis = shadowDirection;
        Vector2 planted = new Vector2(image.transform.position.x, image.transform.position.z);
        Canopy canopy = new Canopy
        {
            center = planted + axis * trueHeight * .40f,
            axis = axis,
            length = Mathf.Clamp(trueHeight * .7f, 3f, 20f),
            width = Mathf.Clamp(trueHeight * .42f, 2.5f, 12f)
        };
        // Bucketed by the shadow's centre, not by the caster's base.
        Vector2Int key = Key(canopy.center);
        if (!cells.TryGetValue(key, out var bucket)) cells[key] = bucket = new List<Canopy>();
        bucket.Add(canopy);
        CasterCount++;
    }

    public void PublishTrackLight(bool enabled, Vector3 position)
    {
        if (enabled != TrackLight)
        {
            TrackLight = enabled;
            Shader.SetGlobalFloat("_BrazilPreviewLight", enabled ? 1f : 0f);
            // Toggling forces an immediate publish. Turning the light off zeroes the count so
            // shaders stop reading old slots.
            nextPublish = 0f;
            if (!enabled) Shader.SetGlobalInt("_BrazilPreviewShadowCount", 0);
        }
        // Throttled to once per 0.16 s of unscaled time, so publishing continues while time is
        // paused.
        if (!enabled || Time.unscaledTime < nextPublish) return;
        nextPublish = Time.unscaledTime + .16f;
        publishedAt = new Vector2(position.x, position.z);
        Vector2Int center = Key(publishedAt); nearby.Clear();
        // Searches 9x9 cells, about 216 units square around the position.
        for (int y = -4; y <= 4; y++) for (int x = -4; x <= 4; x++)
            if (cells.TryGetValue(center + new Vector2Int(x, y), out List<Canopy> bucket)) nearby.AddRange(bucket);
        nearby.Sort(NearestShadow);
        // Only the nearest 24 are sent. Slots past the count keep old values, so shaders must
        // respect the count.
        int count = Mathf.Min(TrackSamples, nearby.Count);
        for (int i = 0; i < count; i++)
        {
            Canopy canopy = nearby[i];
            shadowCenters[i] = new Vector4(canopy.center.x, canopy.center.y, canopy.length, canopy.width);
            shadowAxes[i] = new Vector4(canopy.axis.x, canopy.axis.y, 0, 0);
        }
        Shader.SetGlobalInt("_BrazilPreviewShadowCount", count);
        Shader.SetGlobalVectorArray("_BrazilPreviewShadowCenter", shadowCenters);
        Shader.SetGlobalVectorArray("_BrazilPreviewShadowAxis", shadowAxes);
    }

    private int NearestShadow(Canopy a, Canopy b) =>
        (a.center - publishedAt).sqrMagnitude.CompareTo((b.center - publishedAt).sqrMagnitude);

    public Color TintAt(Vector3 position)
    {
        Vector2 point = new Vector2(position.x, position.z);
        Vector2Int center = Key(point);
        float obscurance = 0;
        for (int y = -1; y <= 1; y++)
            for (int x = -1; x <= 1; x++)
                if (cells.TryGetValue(center + new Vector2Int(x, y), out List<Canopy> canopies))
                    foreach (Canopy item in canopies)
                    {
                        Canopy crown = item;
                        Vector2 offset = point - crown.center;
                        float along = Vector2.Dot(offset, crown.axis) / crown.length;
                        float across = Vector2.Dot(offset, new Vector2(-crown.axis.y, crown.axis.x)) / crown.width;
                        // Squared normalised ellipse distance. Shade is full up to 0.25 (half the
                        // axes) and falls to none at 1.
                        float radius = along * along + across * across;
                        float amount = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, 1f, radius));
                        // Overlaps take the strongest shadow rather than a sum. Maximum darkening
                        // is 16%, or 32% with the track light on.
                        obscurance = Mathf.Max(obscurance, amount * (TrackLight ? .32f : .16f));
                    }
        float strength = 1f - obscurance;
        return new Color(.985f * strength, .980f * strength, .970f * strength, 1f);
    }
}
