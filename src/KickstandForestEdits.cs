using System;
using System.Collections.Generic;
using UnityEngine;

// Forest authoring overrides. Trees can be deleted, moved or rescaled. Each
// edit is keyed by the original generated source index; its origin, recipe,
// and seed make unintended positional drift impossible to ignore.
[Serializable]
public sealed class KickstandForestEdits
{
    public const string Recipe = "alpine-tile-attempt-v1";
    public Edit[] overrides = new Edit[0];

    [Serializable]
    public sealed class Edit
    {
        // forest/tileX/tileZ/sourceIndex
        public string id;
        public string recipe = Recipe;
        public int seed;
        public Vector3 origin, offset;
        public float scale = 1, originalHeight;
        public bool deleted;
    }

    public sealed class Tree
    {
        public string id;
        public Vector3 origin, position;
        public float originalHeight, height;
        public bool deleted, conflict;
    }

    public sealed class Resolver
    {
        readonly Dictionary<string, Edit> edits = new Dictionary<string, Edit>();
        readonly HashSet<string> seen = new HashSet<string>();
        public Resolver(KickstandForestEdits data)
        {
            // Dictionary.Add throws on a repeated id; Validate rejects repeats first.
            if (data != null) foreach (var e in data.overrides) edits.Add(e.id, e);
        }
        public Tree Resolve(string id, Vector3 position, float height,
            Func<Vector2, Vector2> ground, KickstandMapWorld.Forest forest)
        {
            var result = new Tree { id = id, origin = position, position = position,
                originalHeight = height, height = height };
            if (!edits.TryGetValue(id, out Edit edit)) return result;
            // Marked as seen even when it conflicts, so a conflicting edit does not appear in
            // Unmatched.
            seen.Add(id);
            // The generated tree must still match the stored origin within 0.1 m and height within
            // 0.001. Otherwise the edit is not applied and the tree is flagged.
            if ((position - edit.origin).sqrMagnitude > .01f || Mathf.Abs(height - edit.originalHeight) > .001f)
            { result.conflict = true; return result; }
            result.deleted = edit.deleted;
            if (edit.deleted) return result;
            Vector3 p = position + edit.offset;
            // g.x serves as ground height and g.y is checked against the nearRoad..farRoad band.
            Vector2 g = ground(new Vector2(p.x, p.z));
            if (g.y < forest.nearRoad || g.y > forest.farRoad)
            { result.conflict = true; return result; }
            // offset.y is added to the new ground height, not to the old y.
            p.y = g.x + edit.offset.y;
            result.position = p;
            result.height = height * edit.scale;
            return result;
        }
        /// <summary>
        /// Evaluated lazily; complete only after every tree has passed through Resolve.
        /// </summary>
        public IEnumerable<string> Unmatched
        {
            get { foreach (string id in edits.Keys) if (!seen.Contains(id)) yield return id; }
        }
    }

    public void Validate(KickstandMapDocument d)
    {
        Need(overrides != null && overrides.Length <= 40_000, "Invalid forest override list");
        var seen = new HashSet<string>();
        foreach (var e in overrides)
        {
            Need(e != null && !string.IsNullOrEmpty(e.id) && seen.Add(e.id),
                "Duplicate/missing forest ID");
            string[] parts = e.id.Split('/');
            // For example, "forest/3/-2/17" passes only when attemptsPerTile exceeds 17.
            Need(parts.Length == 4 && parts[0] == "forest" && int.TryParse(parts[1], out int _) &&
                int.TryParse(parts[2], out int _) && int.TryParse(parts[3], out int i) &&
                 i >= 0 && i < d.settings.forest.attemptsPerTile, "Invalid forest source ID");
            // A changed recipe or seed throws, so edits are never applied to regenerated trees.
            Need(e.recipe == Recipe && e.seed == d.settings.forest.seed,
                "Forest recipe/seed changed: review existing tree edits before regeneration");
            // Offset at most 300, scale 0.2..3, and a positive original height, all finite.
            Need(Finite(e.origin) && Finite(e.offset) && e.offset.magnitude <= 300 &&
                 Finite(e.scale) && e.scale >= .2f && e.scale <= 3 &&
                 Finite(e.originalHeight) && e.originalHeight > 0, "Invalid forest transform");
        }
    }
    static bool Finite(float f)
    { return !float.IsNaN(f) && !float.IsInfinity(f); }
    static bool Finite(Vector3 v)
    { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
    static void Need(bool b, string message)
    { if (!b) throw new InvalidOperationException(message); }
}
