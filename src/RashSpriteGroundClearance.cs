using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// After RashHdPresentation has swapped and rescaled a sprite for a camera, stands the sprite's
/// visible pixels on the ground: an HD cell keeps transparent air under the feet or wheels, or
/// reaches below its pivot, where the source art stood on its pivot. Each moved sprite's local
/// position is kept until Restore puts it back after the render.
/// </summary>
public sealed class RashSpriteGroundClearance
{
    readonly Dictionary<Transform, Vector3> moved = new Dictionary<Transform, Vector3>();

    /// <summary>
    /// Riders, marshals and Donny (clearanceSprite) stand the bottom of their visible pixels under
    /// the pivot on the pivot's height, so a leaning bike rests on its tyre and a jump or a tumble
    /// stays in the air. Road actors stand the lower of their two visible bottom corners on the
    /// shared surface under it, lifted by what their pivot stands above the surface under it (the
    /// impact lift), so a toppled actor lies on its side. Other sprites are left alone.
    /// </summary>
    public void Fit(SpriteRenderer image, RashRoadActorVisual actor, bool clearanceSprite)
    {
        if (!actor && !clearanceSprite || !image || !image.sprite) return;
        using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdClearance))
        {
            var sprite = image.sprite;
            var window = RashSpriteCutouts.VisibleRect(sprite);
            var rect = sprite.textureRect;
            // The visible window in the sprite's local units, measured from the pivot; a flipped
            // sprite mirrors it.
            float left = (window.xMin - rect.x - sprite.pivot.x) / sprite.pixelsPerUnit;
            float right = (window.xMax - rect.x - sprite.pivot.x) / sprite.pixelsPerUnit;
            float bottom = (window.yMin - rect.y - sprite.pivot.y) / sprite.pixelsPerUnit;
            float top = (window.yMax - rect.y - sprite.pivot.y) / sprite.pixelsPerUnit;
            if (image.flipX) { float swap = -left; left = -right; right = swap; }
            if (image.flipY) bottom = -top;
            var transform = image.transform;
            Vector3 lowest;
            if (actor)
            {
                lowest = transform.TransformPoint(new Vector3(left, bottom));
                var other = transform.TransformPoint(new Vector3(right, bottom));
                if (other.y < lowest.y) lowest = other;
            }
            else lowest = transform.TransformPoint(new Vector3(Mathf.Clamp(0f, left, right), bottom));
            var pivot = transform.position;
            float ground = actor
                ? actor.SharedSurfaceHeight(lowest) + pivot.y - actor.SharedSurfaceHeight(pivot)
                : pivot.y;
            float lift = ground - lowest.y;
            // Less than a millimetre is not worth a move.
            if (Mathf.Abs(lift) < .001f) return;
            if (!moved.ContainsKey(transform)) moved[transform] = transform.localPosition;
            transform.position = pivot + Vector3.up * lift;
        }
    }

    /// <summary>
    /// Puts every moved sprite back and forgets it, so a second call does nothing.
    /// </summary>
    public void Restore()
    {
        if (moved.Count == 0) return;
        using (RashPerformanceAudit.Measure(RashPerformanceAudit.Area.HdClearance))
        {
            foreach (var pair in moved) if (pair.Key) pair.Key.localPosition = pair.Value;
            moved.Clear();
        }
    }
}
