/*
 * Extends the world view below a road view image by filling a strip beneath it, so the scene
 * appears to continue behind the cockpit. Initialize must run first: it stores the road camera and
 * its RawImage and builds the strip image and a second camera. LateUpdate calls Refresh every
 * frame, which restores the camera when hidden. In remaster mode it squeezes the road camera into
 * the top band of its own target. Otherwise it has the second camera render the region just below
 * the road view into its own texture.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class RashCockpitUnderlay : MonoBehaviour
{
    private Camera source, extension;
    private RawImage roadImage, image;
    private RenderTexture texture;
    private bool visible;

    public void Initialize(Camera camera, RawImage roadView)
    {
        source = camera;
        roadImage = roadView;
        // Placed first among the road view's siblings, so it draws behind the road image and the
        // cockpit.
        var display = new GameObject("World behind cockpit", typeof(RectTransform), typeof(RawImage));
        display.transform.SetParent(roadView.transform.parent, false);
        display.transform.SetAsFirstSibling();
        image = display.GetComponent<RawImage>();
        image.raycastTarget = false;
        image.rectTransform.anchorMin = Vector2.zero;
        // The strip covers the bottom 0.32142857 of the parent, which leaves 0.6785714 for the
        // road view.
        image.rectTransform.anchorMax = new Vector2(1, 0.32142857f);
        image.rectTransform.offsetMin = image.rectTransform.offsetMax = Vector2.zero;
        var underlayObject = new GameObject("Cockpit cutout camera");
        extension = underlayObject.AddComponent<Camera>();
        RashHdGrade.Install(extension);
        Refresh();
    }

    public void SetVisible(bool value)
    {
        visible = value;
        if (image) image.enabled = value;
        if (extension) extension.enabled = value;
        Refresh();
    }

    public void Refresh()
    {
        if (!source || !extension) return;
        if (!visible)
        {
            extension.enabled = false;
            if (roadImage) roadImage.uvRect = new Rect(0, 0, 1, 1);
        source.ResetProjectionMatrix();
        source.ResetAspect();
            return;
        }
        if (RashRemaster.Enabled)
        {
            extension.enabled = false;
            const float roadShare = 0.6785714f;
            var target = source.targetTexture;
            if (!target) return;
            // Dividing by the road share keeps the horizontal field correct even though only that
            // share of the height shows the road view.
            source.aspect = target.width / (target.height * roadShare);
            var projection = Matrix4x4.Perspective(source.fieldOfView, source.aspect, source.nearClipPlane, RashCourse.IsOriginalTest ? 90000f : RashCourse.IsGermanyTest ? 70000f : source.farClipPlane);
            var compress = Matrix4x4.identity;
            // NDC y becomes 0.6786·y + 0.3214, so the old range −1..1 lands on −0.357..1, the top
            // 0.6786 of the target; geometry below the old frustum fills the bottom band.
            compress.m11 = roadShare; compress.m13 = 1 - roadShare;
            source.projectionMatrix = compress * projection;
            roadImage.uvRect = new Rect(0, 1 - roadShare, 1, roadShare);
            image.texture = target;
            image.uvRect = new Rect(0, 0, 1, 1 - roadShare);
            return;
        }
        source.ResetProjectionMatrix();
        source.ResetAspect();
        if (roadImage) roadImage.uvRect = new Rect(0, 0, 1, 1);
        image.uvRect = new Rect(0, 0, 1, 1);
        var active = source.targetTexture;
        int width = active ? active.width : 1920;
        // With the 733 fallback this gives round(733 · 0.4737) = 347 rows, matching the
        // strip-to-road height ratio.
        int height = Mathf.RoundToInt((active ? active.height : 733) * 0.3214286f / 0.6785714f);
        int antiAliasing = active ? active.antiAliasing : 4;
        // The texture is rebuilt only when size or antialiasing change, and the old one is
        // released before destroying it.
        if (!texture || texture.width != width || texture.height != height || texture.antiAliasing != antiAliasing)
        {
            if (texture)
            {
                texture.Release();
                Destroy(texture);
            }
            texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Cockpit continuation",
                filterMode = FilterMode.Bilinear,
                antiAliasing = antiAliasing,
            };
            texture.Create();
        }
        image.texture = texture;
        extension.CopyFrom(source);
        extension.targetTexture = texture;
        // The lower depth makes this camera render before the road camera.
        extension.depth = source.depth - 0.1f;
        extension.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
        var shift = Matrix4x4.identity;
        float amount = 2.111111f;
        // NDC y becomes 2.111·y + 3.111: source y = −1 maps to the top edge (1) and y = −1.947 to
        // the bottom (−1). This is the band directly below the road view, 0.4737 of its height.
        shift.m11 = amount; shift.m13 = 1 + amount;
        extension.projectionMatrix = shift * source.projectionMatrix;
        extension.enabled = visible;
    }

    private void LateUpdate()
    {
        Refresh();
    }

    private void OnDestroy()
    {
        if (extension) Destroy(extension.gameObject);
        if (image) Destroy(image.gameObject);
        if (texture)
        {
            texture.Release();
            Destroy(texture);
        }
    }
}
