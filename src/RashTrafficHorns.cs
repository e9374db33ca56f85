using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Rate/selection policy for distance-weighted traffic car horns.</summary>
public sealed class RashTrafficHorns
{
    public static readonly int[] Sequences = { 122, 109, 108, 110, 122, 109 };
    public float HornChance { get; private set; }
    /// <summary>
    /// Entered: the chance was rolled for this approach; Selected: its result; Honked: the horn
    /// already sounded. All are cleared once the car leaves the 110 m by 12 window.
    /// </summary>
    private sealed class Encounter { public bool Entered, Selected, Honked; }
    private readonly Dictionary<object, Encounter> encounters = new Dictionary<object, Encounter>();
    private readonly Func<float> random;
    private float quietUntil;

    public RashTrafficHorns(float chance = .35f, Func<float> randomValue = null)
    { HornChance = Mathf.Clamp01(chance); random = randomValue ?? (() => UnityEngine.Random.value); }
    public void Reset() { encounters.Clear(); quietUntil = 0f; }
    public static float Volume(float distance)
    {
        return .8f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 110f, distance)));
    }

    public void Step(RashRaceState race, RashTraffic traffic, RashCrossTraffic crossings, Action<object, int, float, float> play)
    {
        if (race.State != RashRaceState.Phase.Running || race.PlayerDown > 0f) return;
        object nearest = null; int sequence = 0; float best = float.MaxValue, bestDx = 0f, bestDz = 0f;
        for (int index = 0; index < traffic.Cars.Count; index++)
        {
            RashTraffic.Car car = traffic.Cars[index];
            // A respawned car starts a fresh encounter and rolls again.
            if (car.Respawned) encounters.Remove(car);
            if (!car.Wrecked) Consider(car, car.Distance, car.Lane,
                RashTrafficCatalog.Family(car.NativeType), race, car.Speed >= 0f, ref nearest, ref sequence, ref best, ref bestDx, ref bestDz);
        }
        for (int index = 0; index < crossings.Cars.Count; index++)
        {
            RashCrossTraffic.Car car = crossings.Cars[index];
            if (!car.Active || car.Wrecked) { encounters.Remove(car); continue; }
            Consider(car, car.Distance, car.Lane, RashTrafficCatalog.Family(car.NativeType),
                race, false, ref nearest, ref sequence, ref best, ref bestDx, ref bestDz);
        }
        // At most one horn per step. A selected car skipped during the cooldown keeps Honked false
        // and may still sound later.
        if (nearest == null || race.Elapsed < quietUntil) return;
        play(nearest, sequence, Volume(Mathf.Sqrt(bestDx * bestDx + bestDz * bestDz)), Mathf.Clamp(bestDx / 14f, -.7f, .7f));
        encounters[nearest].Honked = true;
        // Horn 109 gets a longer quiet gap.
        quietUntil = race.Elapsed + (sequence == 109 ? 3.5f : 1.8f);
    }
    private void Consider(object car, float distance, float lane, int variant,
        RashRaceState race, bool sameDirection, ref object nearest, ref int sequence, ref float score, ref float dx, ref float dz)
    {
        Encounter encounter; if (!encounters.TryGetValue(car, out encounter)) encounters[car] = encounter = new Encounter();
        float dz2 = distance - race.PlayerDistance, dx2 = lane - race.PlayerLane;
        if (Mathf.Abs(dz2) > 110f || Mathf.Abs(dx2) > 12f)
        { encounter.Entered = encounter.Selected = encounter.Honked = false; return; }
        float along = Mathf.Abs(dz2);
        // For same-direction cars, nearness to any upright, unfinished rival within 5.5 lanes also
        // counts.
        if (sameDirection)
            for (int index = 0; index < race.Rivals.Length; index++)
            {
                RashRaceState.Rival rival = race.Rivals[index];
                if (rival.Down == 0f && !rival.Finished && Mathf.Abs(rival.Lane - lane) < 5.5f)
                    along = Mathf.Min(along, Mathf.Abs(rival.Distance - distance));
            }
        if (along > (sameDirection ? 14f : 78f) || Mathf.Abs(dx2) > 5.5f) return;
        float chance = sameDirection ? Mathf.Min(HornChance, .25f) : HornChance;
        if (!encounter.Entered)
        {
            encounter.Entered = true;
            // Rolled once per encounter; a chance of 1 skips the random source.
            encounter.Selected = chance >= 1f || (chance > 0f && random() < chance);
        }
        if (!encounter.Selected || encounter.Honked) return;
        // Lateral offset counts double. Example: 10 m ahead and 3 lanes across scores 100 + 36 =
        // 136.
        float metric = dz2 * dz2 + dx2 * dx2 * 4f;
        if (metric >= score) return;
        nearest = car;
        sequence = Sequences[variant % Sequences.Length];
        score = metric; dx = dx2; dz = dz2;
    }
}
