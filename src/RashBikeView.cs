using UnityEngine;

/// <summary>
/// Sits on a rider sprite. While one of the two rear-view mirror cameras draws, the sprite wears
/// the shared mirror material and reports that its tail light is hidden; every other camera sees
/// its own material.
/// </summary>
public sealed class RashBikeView : MonoBehaviour
{
    SpriteRenderer image;
    Material mirrorMaterial, original;
    Camera left, right;
    public Transform BikeRoot { get; private set; }
    public bool HidingTailLight { get; private set; }

    /// <summary>
    /// The mirror material is shared by every bike and owned by RashOriginalArt.
    /// </summary>
    public void Initialize(Transform bikeRoot, Material mirrorRiderMaterial)
    {
        BikeRoot = bikeRoot;
        mirrorMaterial = mirrorRiderMaterial;
        image = GetComponent<SpriteRenderer>();
    }

    public void SetMirrors(Camera leftMirror, Camera rightMirror)
    {
        left = leftMirror;
        right = rightMirror;
    }

    // onPreCull runs before RashHdPresentation's onPreRender, so the presenter sees the mirror
    // material and sets _MirrorView from it.
    void OnEnable() { Camera.onPreCull += Prepare; Camera.onPostRender += Restore; }

    void OnDisable()
    {
        Camera.onPreCull -= Prepare; Camera.onPostRender -= Restore;
        Restore(null);
    }

    void Prepare(Camera camera)
    {
        if (!image) return;
        // A restore that ran before the presenter's own can leave the mirror material put back;
        // it is taken off again here.
        if (mirrorMaterial && image.sharedMaterial == mirrorMaterial) image.sharedMaterial = original;
        HidingTailLight = camera && (camera == left || camera == right) && mirrorMaterial;
        if (!HidingTailLight) return;
        original = image.sharedMaterial;
        image.sharedMaterial = mirrorMaterial;
    }

    /// <summary>
    /// A null camera, as passed from OnDisable, always restores.
    /// </summary>
    void Restore(Camera camera)
    {
        if (!HidingTailLight || camera && camera != left && camera != right) return;
        HidingTailLight = false;
        if (image && image.sharedMaterial == mirrorMaterial) image.sharedMaterial = original;
    }
}
