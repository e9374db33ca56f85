using UnityEngine;

public static class RashPoliceDriverNames
{
    static readonly string[][] names =
    {
        new[] { "COSTA", "RIBEIRO", "ALMEIDA", "SANTOS", "OLIVEIRA" },
        new[] { "HARRIS", "BENNETT", "COLLINS", "FOSTER", "MORGAN" },
        new[] { "WEBER", "SCHNEIDER", "FISCHER", "BECKER", "HOFFMANN" },
        new[] { "ROSSI", "MORETTI", "CONTI", "RICCI", "ROMANO" },
        new[] { "OTIENO", "NJOROGE", "KAMAU", "WAMBUA", "KIPTOO" },
        new[] { "TANAKA", "SATO", "NAKAMURA", "KOBAYASHI", "HAYASHI" },
        new[] { "LAWSON", "MITCHELL", "FRASER", "SULLIVAN", "HAYES" }
    };
    static readonly int[][] bags = new int[7][];
    static readonly int[] cursor = new int[7];
    static readonly int[] last = new int[7];

    public static void BeginRace()
    {
        for (int country = 0; country < 7; country++)
        {
            // A null bag forces a fresh shuffle on the next call, and -1 matches no index, so a
            // race's first name is unconstrained.
            bags[country] = null;
            cursor[country] = 0;
            last[country] = -1;
        }
    }

    public static string Next(int country)
    {
        // Out-of-range country indices clamp to the nearest table, so 9 deals from the last list
        // and -1 from the first.
        country = Mathf.Clamp(country, 0, 6);
        // Each country deals from its own five-name bag, never opening a new bag
        // with the name that closed the previous one.
        if (bags[country] == null || cursor[country] >= 5)
        {
            int[] bag = { 0, 1, 2, 3, 4 };
            // Fisher–Yates shuffle. Random.Range excludes its int upper bound, so i + 1 lets an
            // element keep its place.
            for (int i = 4; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                int value = bag[i];
                bag[i] = bag[j];
                bag[j] = value;
            }
            if (bag[0] == last[country])
            {
                int value = bag[0];
                bag[0] = bag[1];
                bag[1] = value;
            }
            bags[country] = bag;
            cursor[country] = 0;
        }
        int pick = bags[country][cursor[country]++];
        last[country] = pick;
        return names[country][pick];
    }
}
