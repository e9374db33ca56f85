using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives one rider sprite's shader inputs through a property block. Each instance owns one
/// material, which it replaces on every Initialize and destroys in OnDestroy.
/// </summary>
public sealed class RashRiderPixels : MonoBehaviour
{
    [System.Serializable] class Band { public string name; public int x, y, width, height; }
    [System.Serializable] class Bands { public Band[] frames; }
    /// <summary>
    /// Shared by every rider and built only once, by the first Initialize. It maps a texture name
    /// to its tread band as (x, y, width, height).
    /// </summary>
    static Dictionary<string, Vector4> bounds;

    SpriteRenderer image;
    Material material;
    MaterialPropertyBlock properties;
    float ticks;
    float previousSpeed;
    public bool Braking { get; private set; }
    public bool PoliceSignals { get; private set; }
    public float SignalClock { get; private set; }
    public bool AutomaticBraking { get; private set; }
    public void SetSignals(bool braking, bool policeLights, float clock)
    {
        Braking = braking;
        PoliceSignals = policeLights;
        SignalClock = clock;
    }
    public float VisualWheelTurns { get; private set; }
    public float WheelSpeed { get; private set; }
    public bool WheelMoving { get; private set; }
    public bool OpponentPalette { get; private set; }
    public bool HasCustomAppearance { get; private set; }
    public RashRiderAppearance Appearance { get; private set; }
    public int TirePhase { get; private set; }

    public void Initialize(bool opponent)
    {
        image = GetComponent<SpriteRenderer>();
        OpponentPalette = opponent;
        properties ??= new MaterialPropertyBlock();
        // Initialize can run again on the same object, so the previous material is destroyed here
        // rather than left behind.
        if (material) Destroy(material);
        material = new Material(Shader.Find("Rash/RiderPixels"));
        image.sharedMaterial = material;
        if (bounds == null)
        {
            bounds = new Dictionary<string, Vector4>();
            string file = Resources.Load<TextAsset>("RoadRash3/Vehicles/rider_treads").text;
            foreach (var band in JsonUtility.FromJson<Bands>(file).frames)
                bounds[band.name] = new Vector4(band.x, band.y, band.width, band.height);
        }
        // A zero-dt, not-riding step writes a complete property block before the first real frame.
        Step(0, 0, false);
    }

    public void Step(float dt, float speed, bool riding, Pose? model = null,
        float scale = 1, Vector3[] outlets = null, bool damaged = false)
    {
        if (!image) return;
        var launch = GetComponent<RashLaunchExhaust>();
        if (launch) launch.Step(dt, speed, riding, model, scale, outlets, damaged);
        // The appearance setters call Step with dt 0, so this guard keeps those calls from
        // resetting previousSpeed or AutomaticBraking.
        if (dt > 0)
        {
            AutomaticBraking = riding && speed > 1 && speed < previousSpeed - 0.08f;
            previousSpeed = speed;
        }
        WheelSpeed = riding ? Mathf.Max(0, speed) : 0;
        WheelMoving = riding && speed > 0.25f;
        if (!riding) VisualWheelTurns = 0;
        else VisualWheelTurns = (VisualWheelTurns
            + Mathf.Max(0, dt) * Mathf.Min(3.2f, Mathf.Max(0, speed) * 0.1f)) % 1024;
        if (!riding || speed < 0.25f) ticks = 0;
        else ticks = (ticks + Mathf.Max(0, dt) * Mathf.Clamp(speed * 5 / 40, 0, 5)) % 4f;
        TirePhase = Mathf.FloorToInt(ticks);
        // The block is read back first so that properties set by other code on this renderer
        // survive.
        image.GetPropertyBlock(properties);
        properties.SetFloat("_OpponentPalette",
            OpponentPalette || HasCustomAppearance ? 1 : 0);
        if (HasCustomAppearance)
        {
            properties.SetVector("_BikeLight", Appearance.BikeLight);
            properties.SetVector("_BikeMid", Appearance.BikeMid);
            properties.SetVector("_BikeDark", Appearance.BikeDark);
            properties.SetVector("_OutfitLight", Appearance.OutfitLight);
            properties.SetVector("_OutfitMid", Appearance.OutfitMid);
            properties.SetVector("_OutfitDark", Appearance.OutfitDark);
        }
        properties.SetFloat("_TirePhase", TirePhase);
        properties.SetFloat("_WheelRoll", ticks * 0.25f);
        properties.SetFloat("_WheelActive", riding && speed > 0.25f ? 1 : 0);
        // The band is zero when not riding, when there is no sprite, or when the texture name is
        // absent from the table.
        properties.SetVector("_TireBand", riding && image.sprite
            && bounds.TryGetValue(image.sprite.texture.name, out var band) ? band : Vector4.zero);
        image.SetPropertyBlock(properties);
    }

    public void CopyAppearanceFrom(RashRiderPixels source)
    {
        if (!source || !source.HasCustomAppearance) return;
        // An unchanged appearance is skipped to avoid a redundant Step.
        if (!HasCustomAppearance || !Appearance.Equals(source.Appearance))
            SetAppearance(source.Appearance);
    }

    public void ClearAppearance()
    {
        HasCustomAppearance = false;
        Step(0, 0, false);
    }

    public void SetAppearance(RashRiderAppearance appearance)
    {
        Appearance = appearance;
        HasCustomAppearance = true;
        Step(0, 0, false);
    }

    void OnDestroy()
    {
        if (material) Destroy(material);
    }
}
