using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays 96 plant sprites along both road edges and places them again before every camera culls.
/// </summary>
public sealed class RashHdVerge : MonoBehaviour
{
    private readonly List<Sprite> sources = new List<Sprite>();
    private readonly List<SpriteRenderer> plants = new List<SpriteRenderer>();
    private RashPrototype prototype;
    private RashHdPresentation hd;

    private void Start()
    {
        prototype = GetComponent<RashPrototype>();
        hd = GetComponent<RashHdPresentation>();
        foreach (int id in new[] { 22, 23, 24, 5, 16 })
        {
            Texture2D full = Resources.Load<Texture2D>("RoadRash3/Course/Scenery/model_" + id);
            if (!full) continue;
            // The pivot is bottom centre. Using height / .75 pixels per unit makes every plant
            // 0.75 units tall before scaling, whatever the texture size.
            Sprite source = Sprite.Create(full, new Rect(0, 0, full.width, full.height), new Vector2(.5f, 0), full.height / .75f, 0, SpriteMeshType.FullRect);
            sources.Add(source);
        }
        for (int i = 0; i < 96; i++)
        {
            GameObject go = new GameObject("HD verge tuft");
            go.transform.SetParent(transform, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = hd.Replacement(sources[i % sources.Count]);
            plants.Add(sr);
        }
    }

    private void OnEnable() { Camera.onPreCull += Prepare; }
    private void OnDisable()
    {
        Camera.onPreCull -= Prepare;
        // Prepare stops running once unsubscribed, so the sprites are hidden rather than frozen at
        // their last pose.
        foreach (SpriteRenderer sr in plants) if (sr) sr.enabled = false;
    }

    private void Prepare(Camera camera)
    {
        bool enabled = RashCourse.CountryIndex != 2 || !KickstandGermany2Map.AlpineRequested;
        enabled &= !KickstandIsleOfMan.IsActive && !RashCourse.IsOriginalTest && RashRemaster.Enabled &&
            RashCourse.CountryIndex >= 0;
        enabled &= prototype;
        // Snapped to the 8-unit block grid and started 80 units back, so plants stay fixed to
        // course blocks as the camera moves. For example, 123 gives 40.
        float cameraDistance = prototype ? Mathf.Floor(prototype.PresentationDistance / 8f) * 8f - 80f : 0f;
        for (int i = 0; i < plants.Count; i++)
        {
            SpriteRenderer sr = plants[i]; if (!sr) continue;
            sr.enabled = enabled;
            if (!enabled) continue;
            int pair = i / 2;
            float distance = cameraDistance + pair * 8;
            int block = Mathf.RoundToInt(distance / 8f);
            // Keyed to the block rather than the renderer, so a block keeps its sprite as the
            // window moves. Abs covers negative blocks.
            int slot = Mathf.Abs(block * 2 + (i % 2));
            int source = RashCourse.CountryIndex == 0 ? slot % 4 : RashCourse.CountryIndex == 4 || RashCourse.CountryIndex == 6 ? 4 : slot % 3;
            sr.sprite = hd.Replacement(sources[source]);
            // Offset and scale come from the block, so they stay the same from frame to frame.
            // Plants sit 9.43 to 14.43 units from the centre line.
            float side = (i % 2 == 0 ? -1 : 1) * (9.434375f + Mathf.Abs(Mathf.Sin(block * 5.37f)) * 5f);
            if ((RashCourse.IsGermanyTest && KickstandMapRuntime.Covered(distance, 12f)) ||
                RashCourse.NearIntersection(distance, RashRoadGeometry.HalfJunction + 8f))
            {
                sr.enabled = false;
                continue;
            }
            Vector3 position = RashCourse.Point(distance, side) + Vector3.up * .025f;
            if (RashCoveredScenerySafety.Blocks(22, position, 2f))
            {
                sr.enabled = false;
                continue;
            }
            sr.transform.position = position;
            sr.transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
            sr.transform.localScale = Vector3.one * (.65f + Mathf.Abs(Mathf.Sin(block * 2.71f)) * .8f);
            sr.flipX = block % 2 == 0;
        }
    }

    private void OnDestroy()
    {
        foreach (Sprite sprite in sources) if (sprite) Destroy(sprite);
    }
}
