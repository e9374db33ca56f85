using System;
using UnityEngine;

/// <summary>
/// Flag-start clip on a single sprite renderer: waving, the wave that ends
/// the start, and the final pose that remains once the flag has dropped.
/// </summary>
public sealed class RashFlagAnimation : MonoBehaviour
{
    [Serializable]
    public class Clip
    {
        public string[] frames;
        public string[] waveFrames;
        public float frameDuration;
        public float pixelsPerUnit;
        public float pivotX;
        public float pivotY;
    }
    [Serializable]
    public class HdManifest
    {
        public HdEntry[] frames;
    }

    [Serializable]
    public class HdEntry
    {
        public float anchorX;
        public float anchorY;
        public float bodyHeight;
    }

    static readonly int[] waveCycle = { 0, 1, 2, 1 };
    /// <summary>Wardrobe for the given country index.</summary>
    public static string WardrobeFor(int country)
    {
        switch (country)
        {
            case 0:
            case 4:
            case 6:
                return "warm";
            case 1:
            case 2:
                return "cold";
            default:
                return "standard";
        }
    }
    public string RemasterWardrobe { get; private set; }
    public int RemasterFrameIndex
    {
        get
        {
            // Before the finish, poses 0 to 2 ramp over 2.55 to 3.0 seconds. For example, elapsed
            // 2.7 gives (0.15 / 0.45) * 3 = 1, so pose 1. Once dropped, pose 2 holds.
            if (!finishing) return dropped ? 2 : Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01((elapsed - 2.55f) / 0.45f) * 3f), 0, 2);
            // While finishing, poses 3, 4, 5, 4 repeat, each shown for 0.16 seconds.
            return 3 + waveCycle[Mathf.FloorToInt(elapsed / 0.16f) % 4];
        }
    }
    /// <summary>
    /// Three seconds is where the pose ramp reaches its last frame.
    /// </summary>
    public bool GreenDropComplete { get { return dropped || (!finishing && elapsed >= 3f); } }
    public Sprite RemasterSprite { get { return hdFrames == null ? null : hdFrames[RemasterFrameIndex]; } }

    SpriteRenderer image;
    Clip clip;
    Sprite[] frames;
    Sprite[] waveFrames;
    Sprite[] hdFrames;
    bool finishing;
    bool dropped;
    float elapsed;

    /// <summary>Name of the sprite currently shown.</summary>
    public string CurrentFrame { get; private set; }

    public void Initialize()
    {
        image = GetComponent<SpriteRenderer>();

        var json = Resources.Load<TextAsset>("RoadRash3/Flags/flag_clips");
        if (!json) return;
        clip = JsonUtility.FromJson<Clip>(json.text);
        const float bodyScale = 3.2883108f;
        // This makes 73 source pixels span bodyScale units, matching the HD body height.
        const float drawPixelsPerUnit = 73f / bodyScale;

        frames = new Sprite[clip.frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            var tex = Resources.Load<Texture2D>("RoadRash3/Flags/" + clip.frames[i]);
            frames[i] = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(clip.pivotX, clip.pivotY),
                drawPixelsPerUnit);
        }
        waveFrames = new Sprite[clip.waveFrames?.Length ?? 0];
        for (int i = 0; i < waveFrames.Length; i++)
        {
            var tex = Resources.Load<Texture2D>("RoadRash3/Flags/" + clip.waveFrames[i]);
            waveFrames[i] = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(clip.pivotX, clip.pivotY),
                drawPixelsPerUnit);
        }
        RemasterWardrobe = WardrobeFor(RashCourse.CountryIndex);
        string suffix = RemasterWardrobe == "standard" ? "" : "_" + RemasterWardrobe;
        var hdSheet = Resources.Load<Texture2D>("Remaster/RaceMarshal/sheet" + suffix);
        var hdManifest = Resources.Load<TextAsset>("Remaster/RaceMarshal/manifest" + suffix);
        // Without both assets, RemasterSprite stays null.
        if (hdSheet && hdManifest)
        {
            var parsed = JsonUtility.FromJson<HdManifest>(hdManifest.text);
            // The manifest must list at least six entries.
            hdFrames = new Sprite[6];
            for (int i = 0; i < 6; i++)
            {
                var f = parsed.frames[i];
                hdFrames[i] = Sprite.Create(hdSheet,
                    new Rect(i % 3 * 512, (1 - i / 3) * 512, 512, 512),
                    new Vector2(f.anchorX / 512f, 1f - f.anchorY / 512f),
                    f.bodyHeight / bodyScale, 0, SpriteMeshType.FullRect);
                hdFrames[i].name = "HD left-facing flag woman " + i;
            }
        }
        ResetPose();
    }

    /// <summary>The pose before the first frame.</summary>
    public void ResetPose()
    {
        elapsed = 0; finishing = false; dropped = false; Show(0);
    }

    /// <summary>Advance the clip clock by dt seconds.</summary>
    public void Step(float dt, bool wave, bool finish = false)
    {
        if (frames == null || frames.Length == 0) return;
        // Switching between finishing and not finishing restarts the clock, so each phase begins
        // at its first frame.
        if (finishing != finish) { elapsed = 0; finishing = finish; }
        // With no wave frames, the finish falls back to the normal frames.
        if (wave && finish && waveFrames.Length != 0)
        {
            elapsed += dt;
            int f = Mathf.FloorToInt(elapsed / clip.frameDuration) % waveFrames.Length;
            image.sprite = waveFrames[f];
            CurrentFrame = clip.waveFrames[f];
            return;
        }
        if (wave)
        {
            elapsed += dt;
            Show(Mathf.FloorToInt(elapsed / clip.frameDuration) % frames.Length);
            return;
        }
        // Stopping the wave outside the finish latches dropped, and only ResetPose clears it.
        if (!finish) dropped = true;
        Show(frames.Length - 1);
    }

    void Show(int i)
    {
        if (frames == null) return;
        image.sprite = frames[i];
        CurrentFrame = clip.frames[i];
    }

    /// <summary>
    /// Only the runtime-created sprites are destroyed here, not their textures.
    /// </summary>
    void OnDestroy()
    {
        if (hdFrames != null)
            foreach (var s in hdFrames)
                if (s) Destroy(s);
        if (frames != null)
            foreach (var s in frames)
                if (s) Destroy(s);
        if (waveFrames != null)
            foreach (var s in waveFrames)
                if (s) Destroy(s);
    }
}
