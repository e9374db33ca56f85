using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Streams road, ground and paint meshes per chunk, loading under 1650 and unloading beyond 1950, a
/// 300-unit gap.
/// </summary>
public sealed class KickstandIsleRoad : MonoBehaviour
{
  sealed class Loaded
  {
    public GameObject root;

    public readonly List<Mesh> meshes = new List<Mesh>();
  }

  /// <summary>
  /// Unity packs these in order: position at 0, normal at 12, color at 24, uv at 28, 36 bytes per
  /// vertex. The file puts uv at 24 and color at 32, so Decode copies each attribute to its own
  /// offset.
  /// </summary>
  static readonly VertexAttributeDescriptor[] VertexLayout =
  {
    new VertexAttributeDescriptor(VertexAttribute.Position),
    new VertexAttributeDescriptor(VertexAttribute.Normal),
    new VertexAttributeDescriptor(
      VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
    new VertexAttributeDescriptor(
      VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2)
  };

  Material road;
  Material ground;
  Material paint;
  RashPrototype owner;
  float refresh;
  readonly Dictionary<string, Loaded> loaded =
    new Dictionary<string, Loaded>();
  readonly List<string> remove = new List<string>();

  public int ResidentCells { get { return loaded.Count; } }
  public int ResidentTriangles { get; private set; }

  public void Initialize(RashPrototype prototype)
  {
    owner = prototype;
    var shader = Resources.Load<Shader>("Maps/IsleOfMan/Surface");
    // The three materials share one shader and differ only by _Mode and texture.
    road = new Material(shader) { name = "Isle asphalt" };
    road.mainTexture = Resources.Load<Texture2D>("Remaster/Roads/uk");
    road.SetFloat("_Mode", 0);
    ground = new Material(shader) { name = "Isle terrain" };
    ground.mainTexture = Resources.Load<Texture2D>("Remaster/Ground/uk");
    ground.SetFloat("_Mode", 1);
    paint = new Material(shader) { name = "Isle road paint" };
    paint.SetFloat("_Mode", 2);
    Refresh(RashCourse.Point(18, 0));
  }

  void Update()
  {
    if (!owner)
      return;
    refresh -= Time.unscaledDeltaTime;
    if (refresh > 0)
      return;
    refresh = .25f;
    Refresh(owner.SceneryWindowFocus);
  }

  public void Refresh(Vector3 focus)
  {
    remove.Clear();
    foreach (var cell in KickstandIsleOfMan.Geometry.chunks)
    {
      var x = focus.x - cell.x;
      var z = focus.z - cell.z;
      var distance = x * x + z * z;
      if (loaded.ContainsKey(cell.id))
      {
        if (distance > 1950f * 1950f)
          remove.Add(cell.id);
      }
      else if (distance < 1650f * 1650f)
        Load(cell);
    }
    foreach (var id in remove)
    {
      var item = loaded[id];
      item.root.SetActive(false);
      Destroy(item.root);
      foreach (var mesh in item.meshes)
      {
        // Subtracts the same count Load added for this mesh.
        ResidentTriangles -= mesh.GetIndexCount(0) > 0
          ? (int)mesh.GetIndexCount(0) / 3 : 0;
        Destroy(mesh);
      }
      loaded.Remove(id);
    }
  }

  /// <summary>
  /// Builds one child per mesh type. "road" and "ground" get their own materials and any other type
  /// gets paint. Shadows are received but not cast.
  /// </summary>
  void Load(KickstandIsleOfMan.Cell cell)
  {
    var record = new Loaded
    {
      root = new GameObject("Isle cell " + cell.id)
    };
    record.root.transform.SetParent(transform, false);
    foreach (var type in cell.types)
    {
      var id = cell.id + "_" + type;
      var asset = Resources.Load<TextAsset>(
        "Maps/IsleOfMan/chunks/" + id);
      if (!asset)
        throw new InvalidOperationException("Missing Isle road cell " + id);
      var mesh = DecodeAndUnload(asset);
      record.meshes.Add(mesh);
      ResidentTriangles += (int)mesh.GetIndexCount(0) / 3;
      var go = new GameObject(
        type, typeof(MeshFilter), typeof(MeshRenderer));
      go.transform.SetParent(record.root.transform, false);
      go.GetComponent<MeshFilter>().sharedMesh = mesh;
      var component = go.GetComponent<MeshRenderer>();
      component.sharedMaterial =
        type == "road" ? road : type == "ground" ? ground : paint;
      component.shadowCastingMode =
        UnityEngine.Rendering.ShadowCastingMode.Off;
      component.receiveShadows = true;
    }
    loaded.Add(cell.id, record);
  }

  /// <summary>
  /// The finally block unloads the TextAsset whether or not decoding throws. The mesh keeps its own
  /// copy of the data.
  /// </summary>
  public static Mesh DecodeAndUnload(TextAsset asset)
  {
    try
    {
      return Decode(asset.GetData<byte>());
    }
    finally
    {
      Resources.UnloadAsset(asset);
    }
  }

  /// <summary>
  /// This overload copies the bytes into a temporary native array, which the using block disposes.
  /// </summary>
  public static Mesh Decode(byte[] data)
  {
    using (var native = new NativeArray<byte>(data, Allocator.TempJob))
      return Decode(native);
  }

  static Mesh Decode(NativeArray<byte> data)
  {
    // The header is three ints: signature, vertex count and index count.
    if (data.Length < 12)
      throw new InvalidDataException("Truncated Isle mesh header");
    var header = data.GetSubArray(0, 12).Reinterpret<int>(1);
    if (header[0] != 0x31574D49)
      throw new InvalidDataException("Invalid Isle mesh signature");
    var vertexCount = header[1];
    var indexCount = header[2];
    const int Stride = 36;
    // The expected size is computed in long. At the limits, 2,000,000 × 36 plus 6,000,000 × 4 plus
    // 12 is 96,000,012 bytes, so the int offsets below can't overflow.
    if (vertexCount < 0 || vertexCount > 2000000
      || indexCount < 0 || indexCount > 6000000
      || indexCount % 3 != 0
      || data.Length != 12L + vertexCount * (long)Stride
        + indexCount * 4L)
      throw new InvalidDataException("Invalid Isle mesh lengths");

    // Decode and validate the complete packed payload before any Unity GPU
    // object allocation. A rejected asset must never leave partial meshes.
    var vertexBytes = vertexCount * Stride;
    var indexData = data.GetSubArray(12 + vertexBytes, indexCount * 4)
      .Reinterpret<int>(1);
    var indexes = indexData.AsReadOnlySpan();
    // The unsigned cast also rejects negative indices.
    for (var i = 0; i < indexes.Length; i++)
      if ((uint)indexes[i] >= (uint)vertexCount)
        throw new InvalidDataException("Invalid Isle mesh index");

    // On failure the writable data is disposed in the catch. On success
    // ApplyAndDisposeWritableMeshData consumes it.
    var apiData = Mesh.AllocateWritableMeshData(1);
    Mesh mesh;
    try
    {
      var write = apiData[0];
      write.SetVertexBufferParams(vertexCount, VertexLayout);
      if (vertexCount > 0)
      {
        var source = new NativeSlice<PackedVertex>(
          data.GetSubArray(12, vertexBytes).Reinterpret<PackedVertex>(1));
        var target = new NativeSlice<PackedVertex>(
          write.GetVertexData<PackedVertex>(0));
        // Position and normal fill the first 24 bytes in both layouts, so they copy at offset 0.
        target.SliceWithStride<PositionNormal>()
          .CopyFrom(source.SliceWithStride<PositionNormal>());
        // Color sits at byte 32 in the file and uv at byte 24.
        target.SliceWithStride<Color32>(
          write.GetVertexAttributeOffset(VertexAttribute.Color))
          .CopyFrom(source.SliceWithStride<Color32>(32));
        target.SliceWithStride<Vector2>(
          write.GetVertexAttributeOffset(VertexAttribute.TexCoord0))
          .CopyFrom(source.SliceWithStride<Vector2>(24));
      }
      write.SetIndexBufferParams(
        indexCount, IndexFormat.UInt32);
      if (indexCount > 0)
        write.GetIndexData<int>().CopyFrom(indexData);
      write.subMeshCount = 1;
      // Every index was range-checked above, so Unity's own index validation is skipped.
      write.SetSubMesh(
        0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles),
        MeshUpdateFlags.DontValidateIndices);
      mesh = new Mesh { name = "Isle streamed geometry" };
    }
    catch
    {
      apiData.Dispose();
      throw;
    }
    Mesh.ApplyAndDisposeWritableMeshData(
      apiData, mesh, MeshUpdateFlags.Default);
    // Bounds come from the applied vertices so culling matches the geometry.
    mesh.RecalculateBounds();
    // Frees the CPU copy. Scripts can no longer read the mesh after this.
    mesh.UploadMeshData(true);
    return mesh;
  }

  void OnDestroy()
  {
    foreach (var item in loaded.Values)
      foreach (var mesh in item.meshes)
        if (mesh)
          Destroy(mesh);
    loaded.Clear();
    if (road)
      Destroy(road);
    if (ground)
      Destroy(ground);
    if (paint)
      Destroy(paint);
  }

  struct PositionNormal
  {
    public Vector3 position;

    public Vector3 normal;
  }

  /// <summary>
  /// Must match the file's 36-byte vertex: position, normal, uv, color. Only its stride is used for
  /// the target buffer.
  /// </summary>
  struct PackedVertex
  {
    public PositionNormal geometry;

    public Vector2 uv;

    public Color32 color;
  }
}
