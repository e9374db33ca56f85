using UnityEngine;

public static class RashPostRaceDialogue
{
    [System.Serializable] public class Comment
    {
        public int level;
        public int country;
        public int choice;
        public int table;
        public int message;
        public string outcome;
        public string portrait;
        public string name;
        public string[] lines;
    }
    [System.Serializable] class Library { public Comment[] entries; }
    static Library library;

    static void Load()
    {
        // Parsed once and cached for the whole session; Select repeats this same lazy load.
        if (library == null) library = JsonUtility.FromJson<Library>(UnityEngine.Resources.Load<UnityEngine.TextAsset>("RoadRash3/Dialogue/comments").text);
    }

    public static int PreviewCount
    {
        get { Load(); return library.entries.Length; }
    }

    static Comment[] preview;

    static void PreviewLoad()
    {
        Load();
        if (preview != null) return;
        // Sorting a clone leaves library.entries in file order for Select's FindAll and Find.
        preview = (Comment[])library.entries.Clone();
        // Speakers are grouped for navigation without making one portrait share
        // conversations from different series positions.
        System.Array.Sort(preview, delegate(Comment a, Comment b) {
            int name = string.Compare(a.name, b.name, System.StringComparison.Ordinal);
            // Level is appended as text, so with equal portrait and outcome, level 10 sorts before
            // level 9.
            return name != 0 ? name : string.Compare(a.portrait + a.outcome + a.level,
                b.portrait + b.outcome + b.level, System.StringComparison.Ordinal);
        });
    }

    public static Comment Preview(int index)
    {
        PreviewLoad();
        // C# % keeps the sign, so the second modulo wraps negatives: with 5 entries, -1 maps to 4.
        return preview[((index % preview.Length) + preview.Length) % preview.Length];
    }

    public static int NextSpeaker(int index, int direction)
    {
        PreviewLoad();
        string speaker = Preview(index).name;
        // Limited to one lap. If every entry has the same speaker, an in-range index comes back to
        // where it began.
        for (int step = 0; step < preview.Length; step++)
        {
            index = (index + direction + preview.Length) % preview.Length;
            if (preview[index].name != speaker) return index;
        }
        return index;
    }

    public static Comment Select(string country, string outcome, int level = 1, int adviserGrudge = 0)
    {
        if (library == null) library = JsonUtility.FromJson<Library>(UnityEngine.Resources.Load<UnityEngine.TextAsset>("RoadRash3/Dialogue/comments").text);
        int index = 0;
        // The last matching country wins, and an unrecognized name or key falls back to country 0.
        for (int i = 0; i < 7; i++) if (string.Equals(RashCountryCatalog.Get(i).name, country, System.StringComparison.OrdinalIgnoreCase) || string.Equals(RashCountryCatalog.Get(i).key, country, System.StringComparison.OrdinalIgnoreCase)) index = i;
        Comment[] available = System.Array.FindAll(library.entries, c => c.level == level && c.country == index && c.outcome == outcome);
        if (available.Length == 0) return null;
        Comment comment = available[Random.Range(0, available.Length)];
        // A grudging adviser answers with the hostile line for this level and country instead.
        if (adviserGrudge > 0 && comment.portrait == "portrait_1dc146") return System.Array.Find(library.entries, c => c.level == level && c.country == index && c.outcome == "hostile_adviser");
        return comment;
    }
}
