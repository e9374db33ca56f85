using System;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Draws one rider sprite into a 384x512 texture for menus. Everything is built on the first Render
/// call and torn down in Dispose.
/// </summary>
public sealed class RashMenuPreview : IDisposable
{
    GameObject root;
    Camera camera;
    SpriteRenderer image;
    Material material;
    RenderTexture target;
    /// <summary>
    /// Starting at -1 makes the first call render whenever bike and suit are not -1.
    /// </summary>
    int lastBike = -1, lastSuit = -1;
    RashApprovedRiderArt art;

    public Texture Render(int bike, int suit)
    {
        if (!root)
        {
            root = new GameObject("HD menu appearance preview");
            root.hideFlags = HideFlags.HideAndDontSave;
            // Placed far from any course. The camera culls to layer 30 only, so it draws nothing
            // but this rider.
            root.transform.position = new Vector3(10000f, 10000f, 10000f);
            var actor = new GameObject("Preview rider");
            actor.transform.SetParent(root.transform, false);
            actor.layer = 30;
            image = actor.AddComponent<SpriteRenderer>();
            art = new RashApprovedRiderArt();
            var entry = art.Find("01-RIDING-01");
            image.sprite = art.SpriteFor(entry);
            material = new Material(Shader.Find("Rash/Approved Rider"));
            image.sharedMaterial = material;
            var properties = new MaterialPropertyBlock();
            art.Configure(image, entry, properties);
            image.SetPropertyBlock(properties);

            var cameraObject = new GameObject("Preview camera");
            cameraObject.transform.SetParent(root.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 1.9f, -10f);
            camera = cameraObject.AddComponent<Camera>();
            // Disabled so it never draws by itself. It only renders through the explicit Render
            // call when bike or suit changes.
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = 2.25f;
            camera.cullingMask = 1 << 30;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 20f;
            target = new RenderTexture(384, 512, 16, RenderTextureFormat.ARGB32);
            camera.targetTexture = target;
        }
        if (lastBike != bike || lastSuit != suit)
        {
            lastBike = bike;
            lastSuit = suit;
            var appearance = RashRiderAppearance.ForPlayer(bike, suit);
            var properties = new MaterialPropertyBlock();
            // Reads the existing block first so values set by Configure survive, then overrides
            // only the recolor and light entries.
            image.GetPropertyBlock(properties);
            properties.SetFloat("_BikeRecolor", bike != 0 ? 1f : 0f);
            properties.SetFloat("_SuitRecolor", suit != 0 ? 1f : 0f);
            properties.SetVector("_BikeLight", appearance.BikeLight);
            properties.SetVector("_OutfitLight", appearance.OutfitLight);
            image.SetPropertyBlock(properties);
            camera.Render();
        }
        // Always the same texture. Its contents change only when bike or suit changed since the
        // last call.
        return target;
    }

    public void Dispose()
    {
        // The texture is released before it is destroyed. Root is destroyed last and takes the
        // rider and camera with it.
        if (target)
        {
            target.Release();
            UnityEngine.Object.Destroy(target);
        }
        if (material) UnityEngine.Object.Destroy(material);
        art?.Dispose();
        if (root) UnityEngine.Object.Destroy(root);
    }
}
