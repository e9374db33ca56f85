using System;
using UnityEngine;

/// <summary>
/// Faces a roadside actor's sprite toward each camera before culling and swaps to its struck pose.
/// </summary>
public sealed class RashRoadActorVisual : MonoBehaviour
{
    public bool IsIsleAnimal => actor != null && actor.Animal != null;
    public string AnimalStyle => IsIsleAnimal ? actor.Animal.Style.id : null;
    public bool IsAnimatedPedestrian => actor != null && actor.Pedestrian != null;
    public int PedestrianFrame => IsAnimatedPedestrian ? actor.Pedestrian.Frame(actor) : -1;
    public string PedestrianStyle => IsAnimatedPedestrian ? actor.Pedestrian.Style.id : null;
    public int NativeModel => actor == null ? -1 : actor.NativeModel;
    public bool IsPedestrian => actor != null
        && actor.Type == RashRoadActors.Kind.Pedestrian;
    public Sprite StandingSprite => idle;
    /// <summary>
    /// Rises over the first 0.16 below Down = 5 and falls over the last 0.16 above 0. At Down 4.92
    /// it is 0.5.
    /// </summary>
    public float HitTransitionMix => IsDown
        ? Mathf.Min(Mathf.SmoothStep(0f, 1f, (5f - actor.Down) / .16f),
            Mathf.SmoothStep(0f, 1f, actor.Down / .16f))
        : 0f;
    public bool HitTransitionActive => !IsAnimatedPedestrian && IsPedestrian
        && IsDown && (actor.Down > 5 - .16f || actor.Down < .16f);
    public bool IsDown => actor != null && actor.Down > 0;
    [Serializable] class FrameInfo { public string name; public float height; }
    [Serializable] class Library { public FrameInfo[] frames; }
    RashRoadActors.Actor actor;
    SpriteRenderer image;
    Sprite idle;
    Sprite hit;
    bool ownsPedestrianClips;
    bool ownsAnimalClips;

    public void Initialize(RashRoadActors.Actor value)
    {
        actor = value;
        // Clips are acquired before any early return, so OnDestroy's release stays balanced for
        // every actor type.
        AcquireSharedClips();
        image = GetComponent<SpriteRenderer>();
        if (actor.Type == RashRoadActors.Kind.FlagGirl) return;
        string kind = actor.Type == RashRoadActors.Kind.Pedestrian ? "pedestrian_" + actor.Variant
            : actor.Type == RashRoadActors.Kind.SmallAnimal ? "animal_small" : "animal_large";
        var idleTexture = Resources.Load<Texture2D>(
            "RoadRash3/" + (actor.NativeIdle ?? "Population/" + kind + "_idle"));
        var hitTexture = Resources.Load<Texture2D>(
            "RoadRash3/" + (actor.NativeHit ?? "Population/" + kind + "_hit"));
        image.flipX = actor.NativeFlip;
        // Without both textures, idle and hit stay null and Prepare falls back to tilting the
        // sprite.
        if (!idleTexture || !hitTexture) return;
        float height = actor.Type == RashRoadActors.Kind.Pedestrian ? 2.97f
            : actor.Type == RashRoadActors.Kind.SmallAnimal ? 1.4f : 2.8f;
        if (actor.WorldHeight > 0) height = actor.WorldHeight;
        var metadata = Resources.Load<TextAsset>("RoadRash3/Population/population_clips");
        float frameHeight = 36;
        if (metadata)
            foreach (var frame in JsonUtility.FromJson<Library>(metadata.text).frames)
                if (frame.name == kind + "_idle") frameHeight = frame.height;
        if (actor.NativeHeight > 0) frameHeight = actor.NativeHeight;
        // This factor applies to pedestrians even after a WorldHeight override.
        if (IsPedestrian) height *= 1.1503121f;
        // A 36 px frame on a 2.8 m large animal gives about 12.9 px/m. The 0.05 pivot puts the
        // feet near the ground.
        float pixelsPerMetre = frameHeight / height;
        idle = Sprite.Create(idleTexture, new Rect(0, 0, idleTexture.width, idleTexture.height),
            new Vector2(.5f, .05f), pixelsPerMetre);
        hit = Sprite.Create(hitTexture, new Rect(0, 0, hitTexture.width, hitTexture.height),
            new Vector2(.5f, .05f), pixelsPerMetre);
        image.sprite = idle;
        image.flipX = actor.NativeFlip;
    }

    public void AcquireSharedClips()
    {
        if (actor == null) return;
        bool changed = false;
        if (actor.Animal != null && !ownsAnimalClips)
        {
            RashIsleAnimals.Acquire();
            ownsAnimalClips = true;
            changed = true;
        }
        if (actor.Pedestrian != null && !ownsPedestrianClips)
        {
            RashPedestrianClips.Acquire();
            ownsPedestrianClips = true;
            changed = true;
        }
        if (changed)
        {
            var renderer = GetComponent<SpriteRenderer>();
            RashRenderRegistry.Remove(renderer);
            RashRenderRegistry.Add(renderer);
        }
    }

    /// <summary>
    /// Snapshots the course centre and heading at the actor. Height rotates a world offset back
    /// into lane/distance around that point, so accuracy falls off away from it.
    /// </summary>
    internal readonly struct GroundFrame
    {
        readonly Vector3 center;
        readonly float distance, lane, sin, cos;
        internal GroundFrame(float distance, float lane)
        {
            this.distance = distance; this.lane = lane;
            center = RashCourse.Point(distance, lane);
            float radians = RashCourse.Heading(distance) * Mathf.Deg2Rad;
            sin = Mathf.Sin(radians); cos = Mathf.Cos(radians);
        }
        internal float Height(Vector3 world)
        {
            var local = world - center;
            float along = distance + (local.x * sin + local.z * cos);
            return RashSharedPopulationPolicy.Ground(
                new Vector2(lane + local.x * cos - local.z * sin, along)).y;
        }
    }

    internal GroundFrame CurrentGroundFrame
        => new GroundFrame(actor.Distance, actor.Lane);

    public float SharedSurfaceHeight(Vector3 world)
        => CurrentGroundFrame.Height(world);

    /// <summary>
    /// onPreCull fires for every camera, so each one gets its own facing.
    /// </summary>
    void OnEnable() => Camera.onPreCull += Prepare;

    void OnDisable() => Camera.onPreCull -= Prepare;

    public bool PreparePedestrian(Camera camera)
    {
        if (IsIsleAnimal && RashRemaster.Enabled && camera)
        {
            image.sprite = RashIsleAnimals.Frame(actor.Animal.Style, IsDown);
            image.flipX = actor.NativeFlip;
            transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
            return true;
        }
        // Returning false hands the actor to Prepare's static-sprite path.
        if (!IsAnimatedPedestrian || !RashRemaster.Enabled || !camera)
            return false;
        var motion = actor.Pedestrian;
        image.sprite = RashPedestrianClips.Frame(motion.Style, motion.Frame(actor));
        // A moving walker's locomotion faces its stride so the side-on clip's
        // feet land along its path; a pedestrian still on the shoulder faces the
        // rider, and it reverts there if it gives up the crossing.
        var toBike = RashCourse.Point(actor.Distance, 0f) - transform.position;
        // A downed walker keeps facing the bike.
        if (motion.Moving && actor.Down <= 0f)
            toBike = RashCourse.Point(actor.Distance + motion.Direction.y,
                actor.Lane + motion.Direction.x)
                - RashCourse.Point(actor.Distance, actor.Lane);
        float sight = Vector3.Dot(toBike, camera.transform.right);
        // A small dead zone stops flicker when the target is dead ahead.
        image.flipX = sight < -0.01f;
        transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
        return true;
    }

    void Prepare(Camera camera)
    {
        if (actor == null) return;
        if (PreparePedestrian(camera)) return;
        if (idle && hit)
        {
            image.flipX = actor.NativeFlip;
            image.sprite = IsDown ? hit : idle;
            transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
            if (KickstandIsleOfMan.IsActive && IsPedestrian
                && !actor.StartedCrossing && !IsDown)
            {
                float towardRider = Vector3.Dot(
                    RashCourse.Point(actor.Distance, 0) - transform.position,
                    camera.transform.right);
                // Flipping only past 0.05 keeps a waiting walker near the camera line from
                // flickering.
                if (Mathf.Abs(towardRider) > 0.05f)
                    image.flipX = towardRider > 0;
            }
        }
        else
        {
            // The sprite tips toward -85° over the first 0.18 after Down leaves 5.
            float down = IsDown ? Mathf.Clamp01((5 - actor.Down) / .18f) : 0;
            transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, -85 * down);
        }
    }

    void OnDestroy()
    {
        // Only what this instance acquired is released.
        if (ownsPedestrianClips) RashPedestrianClips.Release();
        if (ownsAnimalClips) RashIsleAnimals.Release();
        if (idle) Destroy(idle);
        if (hit) Destroy(hit);
    }
}
