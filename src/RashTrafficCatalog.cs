using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Country body/engine tables for traffic.</summary>
public static class RashTrafficCatalog
{
    private const int FirstPackType = 32;
    /// <summary>
    /// Bits 0 to 6, one per country index; a model with this mask is allowed in every region.
    /// </summary>
    private const int Everywhere = 127;
    private const int Isle = 2;
    private const int Alpine = 4;
    private const int Italy = 8;
    private const int Kenya = 16;
    private const int Australia = 64;
    internal sealed class Model
    {
        internal readonly string key;
        internal readonly int family;
        internal readonly int engine;
        internal readonly int regions;
        internal bool FixedPaint { get { return key.StartsWith("Taxi_", StringComparison.Ordinal); } }
        internal Model(string key, int family, int engine, int regions)
        { this.key = key; this.family = family; this.engine = engine; this.regions = regions; }
    }

    // key, family, engine, regions
    private static readonly Model[] models = {
        new Model("Compact_3A",0,0,Everywhere), new Model("Compact_4A",0,0,Everywhere),
        new Model("Compact_4B",0,0,Everywhere), new Model("Hybrid_1A",0,-1,Everywhere),
        new Model("Hybrid_1B",0,-1,Everywhere), new Model("PickUp_2A",1,1,Everywhere),
        new Model("PickUp_3A",1,1,Everywhere), new Model("PickUp_3A_naked",1,1,Everywhere),
        new Model("Sedan_5A",2,4,Everywhere), new Model("Sedan_5B_naked",2,4,Everywhere),
        new Model("Sedan_6A",2,4,Everywhere), new Model("Sedan_6B_naked",2,4,Everywhere),
        new Model("SUV_1A",3,1,Everywhere), new Model("Taxi_2A",2,1,Everywhere),
        new Model("Taxi_2B",2,1,Everywhere), new Model("Van_2A",5,1,Everywhere),
        new Model("Compact_3B",0,0,Isle), new Model("Compact_3C",0,0,Alpine),
        new Model("PickUp_3B",1,1,Kenya|Australia), new Model("PickUp_3C",1,1,Kenya|Australia),
        new Model("Sedan_5B",2,4,Isle|Alpine), new Model("Sedan_6B",2,4,Alpine|Australia),
        new Model("SUV_1B",3,1,Italy|Australia) };
    /// <summary>
    /// Pack types start at 32, so types 32 to 54 map to the 23 table rows; any other type returns
    /// null.
    /// </summary>
    internal static Model PackModel(int type)
    {
        int index = type - FirstPackType;
        return index >= 0 && index < models.Length ? models[index] : null;
    }
    internal static IEnumerable<string> PackKeys
    { get { foreach (Model value in models) yield return value.key; } }

    [Serializable] private sealed class Rules { public int[] nativeTypeToFamily; public CountryPalette[] countries; }
    [Serializable] public sealed class CountryPalette { public string key, assetRoot; public bool leftTraffic; }
    private static Rules data;
    private static Rules Data
    {
        get
        {
            if (data == null)
            {
                TextAsset text = Resources.Load<TextAsset>("RoadRash3/Vehicles/native_stage_rules");
                data = JsonUtility.FromJson<Rules>(text.text);
            }
            return data;
        }
    }

    public static int Family(int nativeType)
    {
        Model model = PackModel(nativeType);
        // Non-pack types are clamped to 0..15, so nativeTypeToFamily needs at least 16 entries.
        return model != null ? model.family : Data.nativeTypeToFamily[Mathf.Clamp(nativeType, 0, 15)];
    }
    /// <summary>
    /// Clamped to 0..6, so countries must hold seven entries.
    /// </summary>
    public static CountryPalette Country(int index) { return Data.countries[Mathf.Clamp(index, 0, 6)]; }

    internal sealed class Pool
    {
        // A fresh random stream per run.
        private readonly System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
        private readonly List<int> types = new List<int>(), colors = new List<int>();
        private int previousRegion = -1;

        /// <summary>Draws each allowed type and colour once before repeating.</summary>
        public int Next(int country, out int paint)
        {
            int region = 1 << Mathf.Clamp(country, 0, 6);
            // Region 0 matches no mask bit, so only Everywhere models are drawn while these stages
            // are off.
            if (region == Alpine && !KickstandGermany2Map.AlpineRequested) region = 0;
            if (region == Isle && !KickstandIsleOfMan.IsActive) region = 0;
            // A region change discards the partly drawn bag so models from the old region stop
            // appearing; the colour bag carries over.
            if (region != previousRegion)
            {
                types.Clear(); previousRegion = region;
            }
            if (types.Count == 0)
                for (int index = 0; index < models.Length; index++)
                    if (models[index].regions == Everywhere || (models[index].regions & region) != 0)
                        types.Add(FirstPackType + index);
            int type = Draw(types);
            // Taxis always take paint 6 and leave the colour bag untouched.
            if (PackModel(type).FixedPaint) { paint = 6; return type; }
            if (colors.Count == 0) for (int value = 0; value <= 6; value++) colors.Add(value);
            paint = Draw(colors); return type;
        }
        /// <summary>
        /// Swap-remove loses order but removes in constant time. The bag must not be empty; both
        /// callers refill it first.
        /// </summary>
        private int Draw(List<int> bag)
        {
            int drawn = random.Next(bag.Count), last = bag.Count - 1, value = bag[drawn];
            bag[drawn] = bag[last]; bag.RemoveAt(last);
            return value;
        }
    }
}
