using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Streams building, tree and wall meshes per population cell, loading within 1150 and unloading
/// beyond 1250. The 100-unit gap stops a cell at the edge from reloading on every refresh.
/// </summary>
public sealed class KickstandIslePopulation : MonoBehaviour
{
  /// <summary>
  /// Parsed once and shared by every instance and by KickstandIslePedestrians.
  /// </summary>
  static Document data;
  readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>();
  readonly List<string> remove = new List<string>();
  Material material;
  RashPrototype owner;
  float clock;
  public static Document Data
  {
    get
    {
      if (data == null)
      {
        var asset = Resources.Load<TextAsset>(
          "Maps/IsleOfMan/population");
        if (!asset)
          throw new InvalidOperationException("Isle population missing");
        data = JsonUtility.FromJson<Document>(asset.text);
        Resources.UnloadAsset(asset);
        // Only version 1 with cells and actors present is accepted. The other arrays aren't
        // checked here.
        if (data.version != 1
          || data.cells == null
          || data.actors == null)
          throw new InvalidOperationException(
            "Invalid Isle population");
      }
      return data;
    }
  }

  /// <summary>
  /// Clears the cache at play start so a parsed document isn't carried over when statics survive
  /// between sessions.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(
    RuntimeInitializeLoadType.SubsystemRegistration)]
  static void Reset()
  {
    data = null;
  }

  [Serializable]
  public class Cell
  {
    public string id;
    public float x;
    public float z;
  }

  [Serializable]
  public class Building
  {
    public string id;
    public string name;
    public string source;
    public string kind;
    public float x;
    public float y;
    public float z;
    public float sx;
    public float sz;
    public float angle;
    public float height;
    public float distance;
    public float clearanceShift;
  }

  [Serializable]
  public class Tree
  {
    public float x;
    public float y;
    public float z;
    public float height;
    public float radius;
    public float distance;
    public bool woodland;
  }

  [Serializable]
  public class Label
  {
    public string text;
    public string kind;
    public float x;
    public float y;
    public float z;
    public float distance;
  }

  [Serializable]
  public class Collision
  {
    public string name;
    public float distance;
    public float lane;
    public float radius;
  }

  [Serializable]
  public class Person
  {
    public int model;
    public float distance;
    public float lane;
    public bool crosses;
    public string kind;
    public string species;
  }

  [Serializable]
  public class Feature
  {
    public string name;
    public string source;
    public string kind;
    public float distance;
    public bool approximate;
  }

  [Serializable]
  public class Document
  {
    public int version;
    public Cell[] cells;
    public Building[] buildings;
    public Tree[] trees;
    public Label[] labels;
    public Collision[] collisions;
    public Person[] actors;
    public Feature[] features;
    public float groundBandStep;
    public float groundBandMinLane;
    public float groundBandLaneStep;
    public int groundBandLanes;
    public float[] groundBandOffsets;
  }

  sealed class Loaded
  {
    public GameObject go;
    public Mesh mesh;
    public MeshRenderer renderer;
    public int triangles;
  }

  /// <summary>
  /// On-road lanes, or any lane when the Isle isn't active, use the course point. Wider lanes
  /// follow the terrain.
  /// </summary>
  public static Vector3 ActorPosition(float distance, float lane)
  {
    var point = RashCourse.Point(distance, lane);
    var width = RashCourse.HalfWidth(distance);
    if (!KickstandIsleOfMan.IsActive || Mathf.Abs(lane) <= width)
      return point;
    return KickstandIsleDetail.GroundPosition(distance, lane);
  }

  public int ResidentCells { get { return loaded.Count; } }
  public int ResidentTriangles { get; private set; }

  public void Initialize(RashPrototype prototype)
  {
    owner = prototype;
    material = new Material(
      Resources.Load<Shader>("Maps/IsleOfMan/Population"))
    {
      name = "Manx population stone slate foliage"
    };
    material.SetTexture(
      "_StoneTex", Resources.Load<Texture2D>("Maps/IsleOfMan/Fieldstone"));
    material.SetTexture(
      "_BarkTex", Resources.Load<Texture2D>("Maps/IsleOfMan/BarkGrain"));
    // Cells around distance 18, lane 0 are loaded before the first Update.
    Refresh(RashCourse.Point(18, 0));
  }

  void Update()
  {
    if (!owner)
      return;
    // Every loaded renderer follows the global scenery toggle each frame, not just at load.
    foreach (var item in loaded.Values)
      item.renderer.enabled = RashBrazilScenery3D.Enabled;
    // Unscaled time keeps streaming running at zero time scale. Cells refresh at most four times a
    // second.
    clock -= Time.unscaledDeltaTime;
    if (clock <= 0)
    {
      clock = .25f;
      Refresh(owner.SceneryWindowFocus);
    }
  }

  public void Refresh(Vector3 focus)
  {
    remove.Clear();
    foreach (var cell in Data.cells)
    {
      var x = focus.x - cell.x;
      var z = focus.z - cell.z;
      var distance = x * x + z * z;
      if (loaded.ContainsKey(cell.id))
      {
        // Squared distances are compared against squared radii.
        if (distance > 1250f * 1250f)
          remove.Add(cell.id);
      }
      else if (distance <= 1150f * 1150f)
      {
        var asset = Resources.Load<TextAsset>(
          "Maps/IsleOfMan/population/" + cell.id);
        // A missing cell throws, and cells loaded earlier in the same pass stay loaded.
        if (!asset)
          throw new InvalidOperationException(
            "Missing Isle population cell " + cell.id);
        var mesh = KickstandIsleRoad.DecodeAndUnload(asset);
        var go = new GameObject(
          "Manx buildings trees walls " + cell.id,
          typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(transform, false);
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        var component = go.GetComponent<MeshRenderer>();
        component.sharedMaterial = material;
        component.shadowCastingMode =
          UnityEngine.Rendering.ShadowCastingMode.On;
        component.receiveShadows = true;
        component.enabled = RashBrazilScenery3D.Enabled;
        var count = (int)mesh.GetIndexCount(0) / 3;
        loaded.Add(cell.id,
          new Loaded
          {
            go = go, mesh = mesh, renderer = component,
            triangles = count
          });
        ResidentTriangles += count;
      }
    }
    foreach (var id in remove)
    {
      var item = loaded[id];
      // Destroy is deferred to the end of the frame, so the object is hidden first.
      item.go.SetActive(false);
      Destroy(item.go);
      // The mesh is held as sharedMesh and isn't freed with its GameObject, so it is destroyed
      // separately.
      Destroy(item.mesh);
      ResidentTriangles -= item.triangles;
      loaded.Remove(id);
    }
  }

  /// <summary>
  /// Child objects are destroyed along with this one. Meshes and the material must be freed here.
  /// </summary>
  void OnDestroy()
  {
    foreach (var item in loaded.Values)
      if (item.mesh)
        Destroy(item.mesh);
    loaded.Clear();
    if (material)
      Destroy(material);
  }
}
