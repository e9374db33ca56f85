using UnityEngine;
using UnityEngine.Rendering;

// An elliptical shadow on the road that grows and fades with the helicopter's height.
public sealed class RashHelicopterShadow : MonoBehaviour
{
    Mesh mesh; Material material; MeshRenderer image; MaterialPropertyBlock block;
    public void Present(bool visible, float distance, float lane, float height, float opacity)
    {
        // The mesh, material and renderer are built lazily on the first call.
        if (!image)
        {
            mesh = new Mesh { name = "Helicopter shadow ellipse" };
            // A unit quad on the XZ plane centred on the origin, so localScale sets the footprint
            // directly.
            mesh.vertices = new[] { new Vector3(-.5f,0,-.5f), new Vector3(-.5f,0,.5f), new Vector3(.5f,0,.5f), new Vector3(.5f,0,-.5f) };
            mesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            mesh.triangles = new[] { 0,1,2, 0,2,3 };
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            image = gameObject.AddComponent<MeshRenderer>();
            material = new Material(Resources.Load<Shader>("Remaster/HelicopterShadow"));
            image.sharedMaterial = material;
            image.shadowCastingMode = ShadowCastingMode.Off;
            block = new MaterialPropertyBlock();
        }
        image.enabled = visible && RashRemaster.Enabled;
        if (!visible) return;
        Vector3 surface = RashCourse.Point(distance, lane);
        // Uses the same relief and channel offset as the test world ground, so the shadow stays on
        // the terrain.
        if (RashCourse.IsOriginalTest) surface.y += RashBrazilTestWorld.Relief(distance, lane) + RashOriginalBrazilCourse.ChannelCut(distance);
        // Lifted 0.05 above the surface so it does not z-fight the road.
        transform.position = surface + Vector3.up * 0.05f;
        transform.rotation = Quaternion.Euler(0f, RashCourse.Heading(distance), 0f);
        // At height 40: size = 8 + 5.2 = 13.2 wide and 18.48 long.
        float size = 8f + height * .13f; transform.localScale = new Vector3(size, 1f, size * 1.4f);
        // Opacity scales from 0.38 at height 2 or below down to 0.14 at 32 or above.
        block.SetFloat("_Opacity", opacity * Mathf.Lerp(0.38f, 0.14f, Mathf.InverseLerp(2f, 32f, height)));
        image.SetPropertyBlock(block);
    }
    void OnDestroy()
    { if (mesh) Destroy(mesh); if (material) Destroy(material); }
}
