using System;
using System.Collections.Generic;
using UnityEngine;

public static class RashIsleAnimals
{
    [Serializable] public sealed class Style
    {
        public string id, atlas;
        public int idle, hit;
        public int soundModel;
        public float height, slideMass, pixelsPerUnit, collisionRadius;
        public bool decorative;
    }
    [Serializable] class Library { public Style[] styles; }
    static Library library, brazil, alpine, campaign;
    static Texture2D atlas;
    static Sprite[] sprites;
    static readonly Dictionary<string, Texture2D> extraTextures = new();
    static readonly Dictionary<string, Sprite[]> extraFrames = new();
    static int users;
    public static Style[] CampaignStyles
    { get { if (campaign == null) { var asset = Resources.Load<TextAsset>("Remaster/Animals/Campaign/library"); campaign = JsonUtility.FromJson<Library>(asset.text); Resources.UnloadAsset(asset); } return campaign.styles; } }
    public static Style[] AlpineStyles
    { get { if (alpine == null) { var asset = Resources.Load<TextAsset>("Remaster/Animals/Alpine/library"); alpine = JsonUtility.FromJson<Library>(asset.text); Resources.UnloadAsset(asset); } return alpine.styles; } }
    public static Style[] BrazilStyles
    { get { if (brazil == null) { var asset = Resources.Load<TextAsset>("Remaster/Animals/Brazil/library"); brazil = JsonUtility.FromJson<Library>(asset.text); Resources.UnloadAsset(asset); } return brazil.styles; } }
    static Sprite ExtraFrame(Style style, bool hit)
    {
        string key = style.atlas + ":" + style.pixelsPerUnit;
        // Sprites are cached per atlas and pixels-per-unit pair, so styles sharing a sheet at
        // different scales get separate sets. The texture is stored once per atlas for Release.
        // The sheet is cut into a 4x4 grid of 1024-pixel cells counted from the top, because Rect
        // y runs bottom-up: frame 5 is x 1024, y 2048. The pivot sits 40 pixels above the cell
        // bottom, and a pixels-per-unit of zero or less falls back to 128.
        if (!extraFrames.TryGetValue(key, out var frames)) { var texture = Resources.Load<Texture2D>(style.atlas); extraTextures[style.atlas] = texture; frames = new Sprite[16]; for (int i = 0; i < 16; i++) frames[i] = Sprite.Create(texture, new Rect(i % 4 * 1024, 4096 - (i / 4 + 1) * 1024, 1024, 1024), new Vector2(.5f, 40f / 1024f), style.pixelsPerUnit > 0 ? style.pixelsPerUnit : 128f); extraFrames[key] = frames; }
        return frames[hit ? style.hit : style.idle];
    }
    public static Style[] Styles
    { get { if (library == null) { var asset = Resources.Load<TextAsset>("Remaster/Animals/IsleOfMan/library"); library = JsonUtility.FromJson<Library>(asset.text); Resources.UnloadAsset(asset); } return library.styles; } }
    public static Style Find(string name)
    {
        // Libraries are searched in a fixed order: Isle of Man, Brazil, Alpine, then Campaign. The
        // first matching id wins, and the result is null if none match. Each library loads the
        // first time it is searched.
        return Array.Find(Styles, s => s.id == name) ?? Array.Find(BrazilStyles, s => s.id == name)
            ?? Array.Find(AlpineStyles, s => s.id == name)
            ?? Array.Find(CampaignStyles, s => s.id == name);
    }
    public static Sprite Frame(Style style, bool hit)
    {
        if (!string.IsNullOrEmpty(style.atlas)) return ExtraFrame(style, hit);
        if (sprites == null)
        {
            atlas = Resources.Load<Texture2D>("Remaster/Animals/IsleOfMan/isle_animals");
            sprites = new Sprite[12];
            for (int i = 0; i < sprites.Length; i++)
            {
                // Only 12 poses, three rows of four, taken from the top of a 4096-pixel sheet.
                sprites[i] = Sprite.Create(atlas, new Rect(i % 4 * 1024, 4096 - (i / 4 + 1) * 1024, 1024, 1024), new Vector2(.5f, 40 / 1024f), 128);
                sprites[i].name = "Isle animal pose " + i;
            }
        }
        // On the built-in atlas, decorative styles never show the hit pose.
        return sprites[hit && !style.decorative ? style.hit : style.idle];
    }
    public static void Acquire() => users++;
    public static int LoadedAtlases => (atlas ? 1 : 0) + extraTextures.Count;
    /// <summary>
    /// Reference-counted: everything stays loaded until the last user releases. The count is
    /// clamped at zero, so an extra Release does not leave later Acquires short.
    /// </summary>
    public static void Release()
    {
        users = Mathf.Max(0, users - 1);
        if (users != 0) return;
        foreach (Sprite[] frames in extraFrames.Values) foreach (Sprite sprite in frames) if (sprite) UnityEngine.Object.Destroy(sprite);
        extraFrames.Clear();
        foreach (Texture2D texture in extraTextures.Values) if (texture) Resources.UnloadAsset(texture);
        extraTextures.Clear();
        if (sprites != null) foreach (Sprite sprite in sprites) if (sprite) UnityEngine.Object.Destroy(sprite);
        sprites = null;
        if (atlas) Resources.UnloadAsset(atlas);
        atlas = null;
    }
    public static void Assign(RashRoadActors.Actor actor, KickstandIslePedestrians policy, int order)
    {
        string style = actor.NativeModel switch
        {
            58 => "Cow", 59 => "Cow2", 66 => "Dog", 293 => "Dog2",
            74 or 75 => "Sheep2", _ => "Sheep"
        };
        // Only every fourth sheep by order, near a farm and more than 4 units beyond the road's
        // half-width, becomes a grazing sheep.
        if (style.StartsWith("Sheep") && policy.NearFarm(actor.Distance) && Mathf.Abs(actor.Lane) > RashCourse.HalfWidth(actor.Distance) + 4f && order % 4 == 0)
            style = "Sheep_Grazing";
        var animal = Find(style);
        actor.Animal = new State { Style = animal, CanMove = (from, to) =>
        {
            if (!policy.ClearField(to)) return false;
            Vector3 a = KickstandIsleSurface.Point(from.y, from.x), b = KickstandIsleSurface.Point(to.y, to.x);
            // The allowed height change grows with step length. A 1-unit step may climb up to
            // 1.12, and a zero-length step up to 0.42. Vectors are (lane, distance) while Point
            // takes distance first.
            return Mathf.Abs(b.y - a.y) < .42f + (to - from).magnitude * .7f;
        }};
        actor.NonCollidable = animal.decorative;
        actor.NativeSounds = animal.decorative ? Array.Empty<int>() : RashActorSounds.For(animal.soundModel, false) ?? Array.Empty<int>();
        actor.NativeSound = actor.NativeSounds.Length == 0 ? -1 : actor.NativeSounds[0];
        actor.Radius = style.StartsWith("Cow") ? .85f : (style.StartsWith("Dog") ? .38f : .55f);
    }
    public sealed class State { public Style Style; public Func<Vector2, Vector2, bool> CanMove; public Func<Vector2, Vector3> Ground; bool grounded; Vector2 at; Vector3 point;
        /// <summary>
        /// The ground point is recomputed only on the first call or after moving more than 0.001
        /// (squared 1E-6). Without a Ground override it uses the isle surface.
        /// </summary>
        public Vector3 Point(RashRoadActors.Actor actor) { var local = new Vector2(actor.Lane, actor.Distance); if (!grounded || (local - at).sqrMagnitude > 1E-6f) { at = local; point = Ground?.Invoke(local) ?? KickstandIsleSurface.Point(local.y, local.x); grounded = true; }
            return point; }
    }
    /// <summary>
    /// Statics are cleared at startup so entering play mode without a domain reload does not reuse
    /// destroyed textures or a stale user count.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { campaign = null; alpine = null; brazil = null; library = null; atlas = null; sprites = null; users = 0; extraTextures.Clear(); extraFrames.Clear(); }
}
