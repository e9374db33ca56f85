using UnityEngine;

/// <summary>Owns only the presentation view: never traffic, road, or timing state.</summary>
[RequireComponent(typeof(Camera))]
public sealed class RashTrackWireframe : MonoBehaviour
{
    internal RashPrototype Owner;
    /// <summary>
    /// Shared by every camera: only one camera holds the replacement shader at a time.
    /// </summary>
    static Camera inspecting;
    Camera view;
    Shader edges;
    Color previousBackground;
    CameraClearFlags previousClear;
    bool clearOverridden;

    internal static bool IsInspecting(GameObject cameraObject)
    {
        return inspecting && inspecting.gameObject == cameraObject;
    }
    void Awake() { view = GetComponent<Camera>(); edges = Resources.Load<Shader>("Remaster/TrackWireframe"); }
    void OnPreCull()
    {
        if (!Owner || !Owner.WireframeInRace || !edges || !edges.isSupported)
        { Restore(); return; }
        // The replacement is set once, not on every cull.
        if (inspecting != view)
        {
            if (inspecting) inspecting.ResetReplacementShader();
            // An empty tag replaces every object's shader.
            view.SetReplacementShader(edges, string.Empty);
            inspecting = view;
        }
        // Saved each frame and put back in OnPostRender, so the black clear applies only to this
        // render.
        previousBackground = view.backgroundColor;
        previousClear = view.clearFlags;
        clearOverridden = true;
        view.clearFlags = CameraClearFlags.Color;
        view.backgroundColor = Color.black;
    }
    void OnPostRender() { RestoreClear(); }
    void OnDisable() { Restore(); }
    void RestoreClear()
    {
        if (!clearOverridden) return;
        view.clearFlags = previousClear;
        view.backgroundColor = previousBackground;
        clearOverridden = false;
    }
    void Restore()
    {
        RestoreClear();
        // Leaves a replacement owned by another camera untouched.
        if (!view || inspecting != view) return;
        view.ResetReplacementShader();
        inspecting = null;
    }
}
