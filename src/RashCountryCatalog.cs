using System;
using UnityEngine;

public static class RashCountryCatalog
{
    [Serializable] public class Country
    {
        public int index, musicSequence, nativeSamplesVerified;
        public string key, name;
        public bool leftTraffic;
        public int[] nativeFinishes, turnScales;
        public float[] miles;
    }
    [Serializable] class Catalog { public Country[] countries; }
    static Country[] countries;
    /// <summary>
    /// Loads the catalog once, then patches it: fixed five-level mile lists for countries 0 and 2,
    /// names for 1 and 2, and country 1's miles from the Isle of Man end distances at 1609.344
    /// units per mile. Needs at least three entries.
    /// </summary>
    public static Country Get(int index)
    {
        if (countries == null)
        {
            TextAsset json = Resources.Load<TextAsset>("RoadRash3/Countries/catalog");
            if (!json) throw new InvalidOperationException("Native country catalog missing");
            countries = JsonUtility.FromJson<Catalog>(json.text).countries;
            countries[0].miles = new float[] { 6, 12, 18, 24, 30 };
            countries[2].miles = new float[] { 7, 14, 21, 28, 35 };
            countries[2].name = "Alpine Assault";
            countries[1].name = "Isle of Man";
            countries[1].miles = Array.ConvertAll(KickstandIsleOfMan.Data.ends, end => end / RashRaceState.UnitsPerMile);
        }
        if (index < 0 || index >= countries.Length) throw new ArgumentOutOfRangeException("index");
        return countries[index];
    }
}
