using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives each pedestrian a style and a standing spot that keeps clear of road obstacles and
/// buildings. All choices come from one seeded generator.
/// </summary>
public sealed class KickstandIslePedestrians
{
  static readonly int[] MaleNativeSounds = { 17, 18, 19, 20, 21, 22, 23, 24 };

  static readonly int[] FemaleNativeSounds = { 9, 10, 11, 12, 13, 14, 15, 16 };

  System.Random random;

  /// <summary>
  /// Obstacles are bucketed by Key into cells of 16 distance by 8 lane. Clear scans only the 3x3
  /// neighbourhood, so an obstacle whose radius plus 0.6 exceeds 8 can be missed from a far lane.
  /// </summary>
  Dictionary<Vector2Int, List<RashRoadObstacle>> solids =
    new Dictionary<Vector2Int, List<RashRoadObstacle>>();

  /// <summary>
  /// Buildings use a separate grid of 128-unit cells in world X and Z.
  /// </summary>
  Dictionary<Vector2Int, List<KickstandIslePopulation.Building>> buildings =
    new Dictionary<Vector2Int, List<KickstandIslePopulation.Building>>();

  Farm[] farms;
  List<RashPedestrianClips.Style> town = new List<RashPedestrianClips.Style>();
  List<RashPedestrianClips.Style> rural = new List<RashPedestrianClips.Style>();
  int townIndex;
  int ruralIndex;
  string previous;

  public int AddedFarmPeople { get; private set; }

  [Serializable]
  class Farm
  {
    public float distance;

    public int side;
  }

  [Serializable]
  class Farms
  {
    public Farm[] farms;
  }

  /// <summary>
  /// Floor keeps negative lanes in their own cell: distance 40, lane -3 gives (2, -1), not (2, 0).
  /// </summary>
  static Vector2Int Key(float d, float lane)
  {
    return new Vector2Int(
      Mathf.FloorToInt(d / 16f),
      Mathf.FloorToInt(lane / 8f));
  }

  public KickstandIslePedestrians(List<RashRoadObstacle> obstacles, int seed)
  {
    random = new System.Random(seed);
    var farm = Resources.Load<TextAsset>("Maps/IsleOfMan/farms");
    farms = JsonUtility.FromJson<Farms>(farm.text).farms;
    Resources.UnloadAsset(farm);
    foreach (var obstacle in obstacles)
      if (obstacle.Effect == RashRoadObstacle.EffectKind.Solid)
      {
        var key = Key(obstacle.Distance, obstacle.Lane);
        List<RashRoadObstacle> list;
        if (!solids.TryGetValue(key, out list))
          solids[key] = list = new List<RashRoadObstacle>();
        list.Add(obstacle);
      }
    foreach (var building in KickstandIslePopulation.Data.buildings)
    {
      var key = new Vector2Int(
        Mathf.FloorToInt(building.x / 128f),
        Mathf.FloorToInt(building.z / 128f));
      List<KickstandIslePopulation.Building> list;
      if (!buildings.TryGetValue(key, out list))
        buildings[key] = list = new List<KickstandIslePopulation.Building>();
      list.Add(building);
    }
    // Farm styles go only into the rural list, which also gets every town style.
    foreach (var style in RashPedestrianClips.Styles)
    {
      if (!style.farm)
        town.Add(style);
      rural.Add(style);
    }
    // Both orders come from the seeded generator, so the same seed and call order reproduce the
    // same rotation.
    Shuffle(town);
    Shuffle(rural);
  }

  public void AppendBuildingBounds(
    List<RashRecoveryNavigation.Box> boxes,
    Vector2 min,
    Vector2 max,
    float padding = .45f)
  {
    // One extra ring of 128-unit cells is scanned so buildings centred just outside the rectangle
    // still reach Near.
    for (var x = Mathf.FloorToInt(min.x / 128f) - 1;
      x <= Mathf.FloorToInt(max.x / 128f) + 1; x++)
      for (var y = Mathf.FloorToInt(min.y / 128f) - 1;
        y <= Mathf.FloorToInt(max.y / 128f) + 1; y++)
        if (buildings.TryGetValue(new Vector2Int(x, y), out var cell))
          foreach (var building in cell)
          {
            // Half size plus padding. The height range runs from 1 below the building base to its
            // top. The stored angle is in radians.
            var box = new RashRecoveryNavigation.Box(
              new Vector2(building.x, building.z),
              new Vector2(building.sx, building.sz) * .5f + Vector2.one * padding,
              building.angle * Mathf.Rad2Deg,
              building.y - 1f,
              building.y + building.height);
            if (box.Near(min, max))
              boxes.Add(box);
          }
  }

  /// <summary>
  /// Fisher–Yates shuffle using the shared seeded generator. Lists of 0 or 1 entries are left
  /// unchanged.
  /// </summary>
  void Shuffle(List<RashPedestrianClips.Style> list)
  {
    for (var i = list.Count - 1; i > 0; i--)
    {
      var other = random.Next(i + 1);
      var swap = list[i];
      list[i] = list[other];
      list[other] = swap;
    }
  }

  /// <summary>
  /// The 18 offset matches AddFarmPeople. A farm at 1000 counts as near for d strictly between 738
  /// and 1298.
  /// </summary>
  public bool NearFarm(float d)
  {
    foreach (var farm in farms)
      if (Mathf.Abs(d - 18f - farm.distance) < 280f)
        return true;
    return false;
  }

  public bool Clear(Vector2 p)
  {
    return ClearInternal(p, false);
  }

  public bool ClearField(Vector2 p)
  {
    return ClearInternal(p, true);
  }

  /// <summary>
  /// p.x is lane and p.y is distance. The first 20 units and the last 110 before the finish are
  /// never clear. Points more than 14 past the half-width are rejected unless field is set.
  /// </summary>
  bool ClearInternal(Vector2 p, bool field)
  {
    if (p.y < 20f || p.y > RashCourse.FinishDistance - 110f
      || (!field && Mathf.Abs(p.x) > RashCourse.HalfWidth(p.y) + 14f))
      return false;
    var key = Key(p.y, p.x);
    for (var dx = -1; dx <= 1; dx++)
      for (var dy = -1; dy <= 1; dy++)
        if (solids.TryGetValue(key + new Vector2Int(dx, dy), out var list))
          foreach (var obstacle in list)
          {
            // Inactive or broken obstacles no longer block.
            if (!obstacle.Active || obstacle.Broken)
              continue;
            var diff = new Vector2(obstacle.Lane, obstacle.Distance) - p;
            // Keeps a 0.6 margin around each obstacle. Comparing squared values avoids a square
            // root.
            if (diff.sqrMagnitude < Mathf.Pow(obstacle.Radius + .6f, 2f))
              return false;
          }
    // Buildings are keyed in world space, so the course point is converted first.
    var world = RashCourse.Point(p.y, p.x);
    var c = new Vector2Int(
      Mathf.FloorToInt(world.x / 128f), Mathf.FloorToInt(world.z / 128f));
    for (var x = -1; x <= 1; x++)
      for (var y = -1; y <= 1; y++)
        if (buildings.TryGetValue(c + new Vector2Int(x, y), out var cell))
          foreach (var building in cell)
          {
            var cos = Mathf.Cos(building.angle);
            var sin = Mathf.Sin(building.angle);
            var dx = world.x - building.x;
            var dz = world.z - building.z;
            // The offset is rotated into the building's own axes, then tested against half size
            // plus the same 0.6 margin.
            if (Mathf.Abs(dx * cos - dz * sin) < building.sx / 2f + .6f
              && Mathf.Abs(dx * sin + dz * cos) < building.sz / 2f + .6f)
              return false;
          }
    return true;
  }

  /// <summary>
  /// A step needs a clear target and a height change under 0.42 plus 0.7 per unit travelled, so a
  /// 1-unit step may climb 1.12.
  /// </summary>
  bool Move(Vector2 from, Vector2 to)
  {
    if (!Clear(to))
      return false;
    var a = KickstandIsleSurface.Point(from.y, from.x);
    var b = KickstandIsleSurface.Point(to.y, to.x);
    return Mathf.Abs(b.y - a.y) < .42f + (to - from).magnitude * .7f;
  }

  /// <summary>
  /// previous is shared by the town and rural lists, so back-to-back repeats are avoided across
  /// both. Each list is reshuffled after every full pass. An empty list throws on the modulo.
  /// </summary>
  RashPedestrianClips.Style Next(bool farm)
  {
    var list = farm ? rural : town;
    var index = farm ? ruralIndex++ : townIndex++;
    if (index > 0 && index % list.Count == 0)
      Shuffle(list);
    var style = list[index % list.Count];
    // Swapping with the next slot keeps the list a permutation. With a single style the swap
    // changes nothing and the repeat stands.
    if (style.id == previous)
    {
      var other = (index + 1) % list.Count;
      var swap = list[other];
      list[other] = style;
      style = list[index % list.Count] = swap;
    }
    previous = style.id;
    return style;
  }

  /// <summary>
  /// Only pedestrians whose NativeModel isn't -2 get a style. A forced style skips the rotation and
  /// leaves previous untouched.
  /// </summary>
  public void Assign(RashRoadActors.Actor actor, string forced = null)
  {
    if (actor.Type != RashRoadActors.Kind.Pedestrian || actor.NativeModel == -2)
      return;
    var farm = NearFarm(actor.Distance);
    var style = forced == null
      ? Next(farm) : RashPedestrianClips.Find(forced);
    var start = new Vector2(actor.Lane, actor.Distance);
    // Actors before 145 are grid spectators and keep their spot. Others first try 80 nearby spots,
    // then 100 road-edge spots within 70. If every try fails, the original blocked spot is used.
    if (actor.Distance > 145f && !Clear(start))
    {
      var free = false;
      for (var i = 0; i < 80; i++)
      {
        var candidate = start + new Vector2(
          (float)(random.NextDouble() * 6 - 3), (float)(random.NextDouble() * 36 - 18));
        if (Clear(candidate))
        {
          start = candidate;
          free = true;
          break;
        }
      }
      if (!free)
      {
        for (var i = 0; i < 100; i++)
        {
          var d = actor.Distance + (float)(random.NextDouble() * 140 - 70);
          // Lane 0 counts as the positive side.
          var candidate = new Vector2(
            (actor.Lane >= 0 ? 1 : -1) * (RashCourse.HalfWidth(d) + 1.2f), d);
          if (Clear(candidate))
          {
            start = candidate;
            break;
          }
        }
      }
    }
    // The motion seed is drawn from the same generator, so results depend on call order as well as
    // on the seed.
    var motion = new RashPedestrianMotion(style, start, random.Next())
    {
      CanStand = Clear, CanMove = Move,
      Ground = point => KickstandIsleSurface.Point(point.y, point.x),
      GridSpectator = actor.Distance < 145f
    };
    actor.Pedestrian = motion;
    actor.NativeSounds = style.female ? FemaleNativeSounds : MaleNativeSounds;
    actor.NativeSound = actor.NativeSounds[0];
    actor.Radius = style.scooter ? .85f : .45f;
    motion.Reset(actor);
  }

  /// <summary>
  /// Places two people per farm, one 28 before the farm point and one 7 after it. Farms within 200
  /// of the finish are skipped.
  /// </summary>
  public void AddFarmPeople(
    RashRoadActors actors, Action<RashRoadActors.Actor> visual)
  {
    foreach (var farm in farms)
    {
      var distance = 18f + farm.distance;
      if (distance > RashCourse.FinishDistance - 200f)
        continue;
      for (var i = 0; i < 2; i++)
      {
        var point = new Vector2(
          farm.side * (RashCourse.HalfWidth(distance) + 1.3f), distance - 28f + i * 35);
        var free = false;
        for (var k = 0; k < 30; k++)
        {
          // Offsets along distance go 0, -1, +2, -3 and so on up to -29. If none is clear, that
          // person is skipped and not counted.
          var candidate = point + new Vector2(0, k % 2 == 0 ? k : -k);
          if (Clear(candidate))
          {
            point = candidate;
            free = true;
            break;
          }
        }
        if (!free)
          continue;
        var model = RashCourse.FindModel(85);
        var actor = actors.Add(
          RashRoadActors.Kind.Pedestrian, point.y, point.x, false);
        actor.NativeModel = 85;
        actor.NativeIdle = RashCourse.AssetRoot + "/Scenery/model_85";
        actor.NativeHit = RashCourse.AssetRoot + "/Actors/hit_85";
        var native = RashNativeActors.Get("uk", 85);
        // A verified native hit root replaces the default hit path.
        if (native != null && native.hitVerified)
          actor.NativeHit = native.hitRoot;
        actor.NativeHeight = model.height;
        actor.WorldHeight = 2.97f;
        // Forced styles: the first person is MaleFarmer, the second MaleWorker.
        Assign(actor, i == 0 ? "MaleFarmer" : "MaleWorker");
        visual(actor);
        AddedFarmPeople++;
      }
    }
  }
}
