using System.Collections.Generic;
using UnityEngine;

public sealed class RashProdSparks : MonoBehaviour
{
    [System.Serializable] public class Tip { public string id; public string source; public string side; public float x, y, localX, localY; }
    [System.Serializable] class Tips { public Tip[] entries; }
    // Rear-facing mounted racer pose used to scale the prod contact by perspective.
    static readonly RashApprovedRiderArt.Entry rearPose = new RashApprovedRiderArt.Entry { role = "racer", mounted = true, view = "rear" };
    /// <summary>
    /// Shared by every instance and filled on the first Initialize, keyed "frame/side". If the
    /// resource is missing, the table stays empty and sparks never show.
    /// </summary>
    static Dictionary<string, Vector2> tips;
    readonly LineRenderer[] branches = new LineRenderer[3];
    readonly Vector3[] points = new Vector3[5];
    RashRiderAnimation actor;
    SpriteRenderer image;
    Material material;
    /// <summary>
    /// All three branches are toggled together, so the first one stands for the set.
    /// </summary>
    public bool Visible { get { return branches[0] && branches[0].enabled; } }
    public void Initialize(RashRiderAnimation animation)
    {
        actor = animation; image = GetComponent<SpriteRenderer>();
        if (tips == null)
        {
            tips = new Dictionary<string, Vector2>();
            var loaded = Resources.Load<TextAsset>("Remaster/Effects/prod_tips");
            if (loaded) foreach (var tip in JsonUtility.FromJson<Tips>(loaded.text).entries) tips[tip.source + "/" + tip.side] = new Vector2(tip.localX, tip.localY);
        }
        material = new Material(Shader.Find("Sprites/Default"));
        for (int i = 0; i < 3; i++)
        {
            var spark = new GameObject("Prod tip spark " + i); spark.transform.SetParent(transform, false);
            var branch = spark.AddComponent<LineRenderer>();
            branches[i] = branch; branch.sharedMaterial = material; branch.useWorldSpace = true;
            branch.positionCount = 5; branch.startWidth = 0.032f; branch.endWidth = 0.009f;
            branch.startColor = new Color(0.35f, 0.8f, 1f, 0.9f); branch.endColor = new Color(0.07f, 0.35f, 1f, 0f);
            branch.enabled = false;
        }
    }
    /// <summary>
    /// Geometry is rebuilt before each camera culls, so every camera gets sparks oriented to its
    /// own view.
    /// </summary>
    void OnEnable() { Camera.onPreCull += Prepare; }
    void OnDisable() { Camera.onPreCull -= Prepare; foreach (var branch in branches) if (branch) branch.enabled = false; }
    void Prepare(Camera camera)
    {
        // Frames ending in _00 draw no spark, and neither does any frame/side pair without a tip
        // entry.
        bool visible = RashRemaster.Enabled && actor && image && image.enabled && actor.IsPlaying &&
            !actor.PreparingWeapon && actor.CurrentFrame.StartsWith("weapon_cattleprod_") &&
            !actor.CurrentFrame.EndsWith("_00");
        Vector2 localTip = default(Vector2);
        visible = visible && tips.TryGetValue(actor.CurrentFrame + "/" + (actor.AttackLeft ? "left" : "right"), out localTip);
        for (int i = 0; i < 3; i++)
        {
            var branch = branches[i]; if (!branch) continue; branch.enabled = visible; if (!visible) continue;
            branch.gameObject.layer = gameObject.layer; branch.sortingOrder = image.sortingOrder + 3;
            float perspective = RashApprovedRiderArt.RearPerspectiveScale(rearPose, image, camera);
            Vector3 local = image.transform.lossyScale * 0.96f * perspective;
            // Camera yaw and sprite roll turn the tip offset with the billboard. The -0.04 depth
            // nudges the contact off the sprite plane.
            Vector3 contact = image.transform.position + Quaternion.Euler(0f, camera.transform.eulerAngles.y, image.transform.eulerAngles.z) *
                new Vector3(localTip.x * local.x, localTip.y * local.y, -0.04f);
            // Steps 24 times a second, so each spark shape holds about 42 ms.
            float flicker = Mathf.Floor(actor.AttackElapsed * 24f);
            // 2.094 is about 2π/3, so the three branches start 120° apart on screen.
            float direction = i * 2.094f + flicker * 0.71f;
            Vector3 across = camera.transform.right * Mathf.Cos(direction) + camera.transform.up * Mathf.Sin(direction);
            Vector3 toward = Vector3.Cross(across, camera.transform.forward);
            for (int step = 0; step < 5; step++)
                points[step] = contact + across * (step * 0.065f) + toward * (step == 0 ? 0f : Mathf.Sin(flicker * 2.17f + step * 3.7f + i) * 0.07f);
            branch.SetPositions(points);
        }
    }
    void OnDestroy() { if (material) Destroy(material); }
}
