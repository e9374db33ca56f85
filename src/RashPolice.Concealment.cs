using System.Collections.Generic;
using UnityEngine;

public sealed class RashPoliceCover : MonoBehaviour
{
    struct Candidate
    {
        public SpriteRenderer image;
        public Sprite sprite;
        public Vector3 scale;
        public float distance, lane;
        public int model;
        public bool solid;
    }
    readonly List<Candidate> candidates = new List<Candidate>();
    RashHdPresentation hd;
    Candidate selected;
    public SpriteRenderer SelectedCover { get { return selected.image; } }


    public void BeginCourse(RashHdPresentation presentation)
    {
        hd = presentation;
        selected = new Candidate();
        candidates.Clear();
        foreach (RashCourseProp prop in RashObjectLookup.All<RashCourseProp>(FindObjectsInactive.Exclude))
            Add(prop.GetComponent<SpriteRenderer>(), prop.Model, prop.Distance, prop.Lane);
        foreach (RashSceneryDetail detail in RashObjectLookup.All<RashSceneryDetail>(FindObjectsInactive.Exclude))
            Add(detail.GetComponent<SpriteRenderer>(), detail.Model, detail.Distance, detail.Lane);
    }
    void Add(SpriteRenderer image, int modelId, float distance, float lane)
    {
        RashCourse.Model model = RashCourse.FindModel(modelId);
        if (!image || !image.sprite || model == null || model.category != "building" && model.category != "sign") return;
        // Buildings shown in 3D are kept as solid cover without sampling; Configure never masks
        // them.
        if (model.category == "building" && RashRemaster.Enabled && RashBrazilScenery3D.Supports(model))
        {
            candidates.Add(new Candidate { image = image, distance = distance, lane = lane, model = modelId, solid = true });
            return;
        }
        Sprite changed = hd.PresentationSprite(image.sprite);
        Vector3 scale = Vector3.Scale(image.transform.lossyScale, hd.PresentationScale(image, changed));
        Vector2 visibleSize = hd.VisibleSize(changed);
        Vector3 size = new Vector3(visibleSize.x * scale.x, visibleSize.y * scale.y, 0);
        // Needs a large enough visible size and a readable texture, since GetPixel reads it.
        if (size.x * 0.4f < 2.1f || size.y * 0.8f < 4.1f || !changed.texture.isReadable)
            return;
        Rect visible = hd.VisibleRect(changed);
        // A 7 × 5 grid covering 30–70% of the width and 8–68% of the height must be at least 95%
        // opaque. One thin pixel rejects the sprite.
        for (int row = 0; row < 7; row++)
            for (int step = 0; step < 5; step++)
            {
                float x = 0.30f + step * 0.1f, y = 0.08f + row * 0.1f;
                if (changed.texture.GetPixel((int)(visible.x + visible.width * x), (int)(visible.y + visible.height * y)).a < 0.95f)
                    return;
            }
        candidates.Add(new Candidate { image = image, sprite = changed, scale = scale, distance = distance, lane = lane, model = modelId });
    }
    public bool TryPlace(float requested, float side, float playerDistance, out Vector2 place)
    {
        place = Vector2.zero;
        float best = float.MaxValue;
        selected = new Candidate();
        foreach (Candidate candidate in candidates)
        {
            if (!candidate.image || !candidate.image.gameObject.activeInHierarchy) continue;
            // Cover must be at least 40 ahead of the player and within 320 of the requested point.
            if (candidate.distance < playerDistance + 40 || Mathf.Abs(candidate.distance - requested) > 320) continue;
            // Example: 100 off, lane 10, wrong side scores 100 + 5 + 160 = 265.
            float score = Mathf.Abs(candidate.distance - requested) + Mathf.Abs(candidate.lane) * 0.5f +
                (Mathf.Sign(candidate.lane) == Mathf.Sign(side) ? 0 : 160);
            if (score >= best) continue;
            best = score;
            selected = candidate;
        }
        if (!selected.image) return false;
        float depth = selected.solid ? 18 : 3;
        // The 40 floor keeps the outward scaling bounded near the player.
        float forward = Mathf.Max(40, selected.distance - playerDistance);
        // Lane is scaled outward by depth over forward so the rider stays hidden from the player.
        // Example: lane 8, depth 3, forward 60 gives 8.4.
        place = new Vector2(selected.lane * (1 + depth / forward), selected.distance + depth);
        return true;
    }
    public bool LeavingCover(RashRoadObstacle obstacle, float distance)
    {
        // Matches the selected cover and stays true for 35 units past it.
        return selected.image && obstacle.NativeModel == selected.model &&
            Mathf.Abs(obstacle.Distance - selected.distance) < 1 && distance >= selected.distance && distance < selected.distance + 35;
    }
    public void Configure(Camera camera, MaterialPropertyBlock block)
    {
        // Cleared first so every early return leaves masking off.
        block.SetFloat("_CoverActive", 0);
        if (selected.solid || !selected.image || !selected.image.enabled ||
            !selected.image.gameObject.activeInHierarchy || !camera) return;
        SpriteRenderer image = selected.image;
        Sprite sprite = selected.sprite;
        Matrix4x4 sourceToWorld = Matrix4x4.TRS(image.transform.position, image.transform.rotation, selected.scale);
        Bounds bounds = sprite.bounds;
        // World to sprite space, then to 0..1 across the sprite bounds.
        Matrix4x4 worldToUv = Matrix4x4.Scale(new Vector3(1 / bounds.size.x, 1 / bounds.size.y, 1)) *
            Matrix4x4.Translate(-bounds.min) * sourceToWorld.inverse;
        // Mirrors u as 1 − u.
        if (image.flipX) worldToUv = Matrix4x4.Translate(Vector3.right) * Matrix4x4.Scale(new Vector3(-1, 1, 1)) * worldToUv;
        Rect rect = sprite.textureRect;
        Texture2D texture = sprite.texture;
        block.SetMatrix("_CoverWorldToUV", worldToUv);
        block.SetVector("_CoverAtlas", new Vector4(rect.x / texture.width, rect.y / texture.height,
            rect.width / texture.width, rect.height / texture.height));
        Vector3 normal = sourceToWorld.MultiplyVector(Vector3.forward).normalized;
        // With w = −dot(n, position), dot(n, p) + w is zero on the sprite plane.
        block.SetVector("_CoverPlane", new Vector4(normal.x, normal.y, normal.z,
            -Vector3.Dot(normal, image.transform.position)));
        block.SetTexture("_CoverTex", texture);
        block.SetFloat("_CoverActive", 1);
    }
}
public static class RashPoliceRam
{
    /// <summary>
    /// Returns false with point as the destination when there is no hit. Otherwise the bike is
    /// pushed out through the car face with the larger normalised offset.
    /// </summary>
    public static bool Resolve(RashTraffic.Car car, float from, float fromLane, float z, float lane, out Vector2 point)
    {
        point = new Vector2(lane, z);
        float hitTime;
        if (!RashTraffic.HitTime(car, from, fromLane, z, lane, out hitTime)) return false;
        Vector2 half = RashVehicleContacts.VehicleHalf(car.NativeType, false) + RashVehicleContacts.BikeHalf + 0.08f * Vector2.one;
        float proposedLane = Mathf.Lerp(fromLane, lane, hitTime) - Mathf.Lerp(car.StartLane, car.Lane, hitTime);
        float proposedDistance = Mathf.Lerp(from, z, hitTime) + RashVehicleContacts.BikeCenter
            - Mathf.Lerp(car.PreviousDistance, car.Distance, hitTime);
        if (Mathf.Abs(proposedLane) / half.x > Mathf.Abs(proposedDistance) / half.y)
            point.x = car.Lane + (proposedLane < 0 ? -half.x : half.x);
        else
            point.y = car.Distance + (proposedDistance < 0 ? -half.y : half.y) - RashVehicleContacts.BikeCenter;
        return true;
    }
}
