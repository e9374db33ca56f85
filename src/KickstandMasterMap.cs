using UnityEngine;

public static class KickstandMasterMap
{
    public static KickstandMapDocument FromTierFive(KickstandMapDocument source)
    {
        if (source.selectedRaceTier != 5 || source.course.level != 5)
            throw new System.InvalidOperationException("Master conversion requires the 35-mile source; shorter baselines cannot be merged safely.");
        // The JSON round trip makes a deep copy, so the tier-five source is left unchanged.
        KickstandMapDocument master = KickstandMapDocument.FromJson(source.ToJson(true));
        master.formatVersion = 3;
        master.revision = "phase3-master-world";
        master.worldRevision = "germany2-master-35-v1";
        // 18 m start offset plus miles in metres. 35 miles gives 18 + 56327.04 = 56345.04.
        master.worldFinishDistance = RashRaceState.StartDistance + master.course.miles * RashRaceState.UnitsPerMile;
        master.forestEdits = new KickstandForestEdits();
        master.representation = "one-master-world-with-five-race-finishes";
        master.limitations = new[]
        {
            "One fixed 35-mile world. Race selection changes finish markers, not stationary placement.",
            "Shared builders still generate meshes; original physics and road engine retained.",
            "Legacy tier maps remain explicit historical comparisons; edits are not automatically merged across different baselines."
        };
        KickstandMapDocument.Validate(master);
        return master;
    }
    public static KickstandMapDocument ForRace(KickstandMapDocument master, int tier)
    {
        if (master.formatVersion != 3) throw new System.InvalidOperationException("Expected a version-3 master map");
        if (tier < 1 || tier > 5) throw new System.ArgumentOutOfRangeException(nameof(tier));
        // Each race is a fresh copy of the master world. Only the tier, race id and finish change.
        KickstandMapDocument race = JsonUtility.FromJson<KickstandMapDocument>(master.ToJson(true));
        race.selectedRaceTier = tier;
        race.race.raceId = race.mapId + ".race" + tier;
        // Each tier adds 7 miles. Tier 3 gives 18 + 21 × 1609.344 = 33814.224, and tier 5 matches
        // the master's world finish.
        race.race.finishDistance = RashRaceState.StartDistance + tier * 7f * RashRaceState.UnitsPerMile;
        KickstandMapDocument.Validate(race);
        return race;
    }
}
