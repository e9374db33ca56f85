using System;
using UnityEngine;

public static class RashNativeActors
{
    [Serializable] sealed class Library { public Country[] countries; }
    [Serializable] sealed class Country { public string country; public Model[] models; }
    [Serializable] public sealed class Model { public int id; public bool hitVerified; public string hitRoot; }
    /// <summary>
    /// Loaded on the first Get and cached for the life of the process.
    /// </summary>
    static Library data;

    /// <summary>
    /// Returns null when the country or the id is absent. With duplicates, the first match wins.
    /// </summary>
    public static Model Get(string country, int id)
    {
        if (data == null)
            data = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Expansion/actors").text);
        var c = Array.Find(data.countries, v => v.country == country);
        return c != null ? Array.Find(c.models, m => m.id == id) : null;
    }
}
