using UnityEngine;

/// <summary>
/// Holds three shades each for the bike and the outfit, each set built from one base colour.
/// </summary>
public struct RashRiderAppearance
{
    public Color BikeLight;
    public Color BikeMid;
    public Color BikeDark;
    public Color OutfitLight;
    public Color OutfitMid;
    public Color OutfitDark;

    static readonly Color32[] choices =
    {
        new Color32(0, 182, 73, 255), new Color32(219, 36, 36, 255), new Color32(36, 109, 219, 255),
        new Color32(219, 182, 36, 255), new Color32(182, 36, 219, 255), new Color32(219, 219, 219, 255),
        new Color32(73, 73, 73, 255), new Color32(248, 104, 17, 255), new Color32(12, 163, 151, 255),
        new Color32(151, 213, 34, 255), new Color32(123, 26, 54, 255), new Color32(237, 104, 169, 255),
        new Color32(174, 99, 54, 255), new Color32(155, 213, 239, 255), new Color32(35, 51, 99, 255)
    };

    /// <summary>
    /// Scales each channel by shade, then rounds it to one of eight levels, k/7. A 219 channel at
    /// shade 0.67 gives 0.859 × 0.67 × 7 ≈ 4.03, so 4/7 ≈ 0.571. Alpha is always 1.
    /// </summary>
    static Color Quantize(Color value, float shade) =>
        new Color(Mathf.Round(value.r * shade * 7f) / 7f, Mathf.Round(value.g * shade * 7f) / 7f, Mathf.Round(value.b * shade * 7f) / 7f, 1f);

    public static RashRiderAppearance Make(Color bike, Color outfit) => new RashRiderAppearance
    {
        BikeLight = Quantize(bike, 1f), BikeMid = Quantize(bike, 0.67f), BikeDark = Quantize(bike, 0.34f),
        OutfitLight = Quantize(outfit, 1f), OutfitMid = Quantize(outfit, 0.67f), OutfitDark = Quantize(outfit, 0.34f)
    };

    public static RashRiderAppearance ForPlayer(int bike, int outfit)
    {
        // Out-of-range choices clamp to the first or last colour.
        RashRiderAppearance look = Make(choices[Mathf.Clamp(bike, 0, choices.Length - 1)], choices[Mathf.Clamp(outfit, 0, choices.Length - 1)]);
        // Choice 0 replaces the computed shades with fixed ramps, and the outfit ramp is not
        // derived from choices[0].
        if (bike == 0)
        {
            look.BikeLight = new Color32(0, 182, 73, 255);
            look.BikeMid = new Color32(0, 109, 73, 255);
            look.BikeDark = new Color32(0, 73, 73, 255);
        }
        if (outfit == 0)
        {
            look.OutfitLight = new Color32(146, 219, 219, 255);
            look.OutfitMid = new Color32(109, 146, 182, 255);
            look.OutfitDark = new Color32(73, 109, 146, 255);
        }
        return look;
    }

    public static RashRiderAppearance ForRival(int index)
    {
        Color32[] bikes =
        {
            new Color32(219, 36, 36, 255), new Color32(219, 182, 36, 255), new Color32(36, 109, 219, 255),
            new Color32(219, 219, 219, 255), new Color32(182, 36, 219, 255), new Color32(255, 109, 0, 255),
            new Color32(0, 219, 219, 255), new Color32(219, 73, 146, 255), new Color32(109, 73, 36, 255),
            new Color32(73, 146, 219, 255), new Color32(182, 219, 36, 255), new Color32(146, 146, 182, 255),
            new Color32(219, 109, 73, 255), new Color32(73, 73, 182, 255), new Color32(219, 146, 219, 255)
        };
        Color32[] outfits =
        {
            new Color32(146, 182, 219, 255), new Color32(219, 73, 36, 255), new Color32(219, 219, 219, 255),
            new Color32(146, 73, 182, 255), new Color32(36, 182, 182, 255)
        };
        // Bikes repeat every 15 indices and outfits every 5, so pairs repeat every 15: index 17
        // looks like index 2. A negative index matches its positive twin.
        index = Mathf.Abs(index);
        return Make(bikes[index % bikes.Length], outfits[index % outfits.Length]);
    }
}
