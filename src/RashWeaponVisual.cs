using UnityEngine;

/// <summary>
/// Draws the held weapon as two local-space lines, a wider black outline under a coloured line.
/// They show only during a swing, and only when the rider animation has no native clip for the
/// weapon.
/// </summary>
public sealed class RashWeaponVisual : MonoBehaviour
{
    private LineRenderer line, outline;
    private Material material;
    private readonly Vector3[] points = new Vector3[5];
    private RashRiderAnimation riderAnimation;
    private RashWeapon weapon;
    private float swingTime;
    private bool left;

    public float SizeScale = 1f;
    public bool Swinging { get; private set; }
    public Vector3 Tip { get; private set; }
    public Vector3 Grip { get; private set; }
    private bool UsesCurrentHdBody => false;
    public bool UsesNativeWeapon => riderAnimation && riderAnimation.HasNativeWeaponClip(weapon) && !UsesCurrentHdBody;
    public bool Visible => UsesNativeWeapon ? Swinging && riderAnimation.CurrentFrame.StartsWith("weapon_") && !riderAnimation.CurrentFrame.EndsWith("_00") : line && line.enabled;

    public void SetWeapon(RashWeapon value)
    {
        weapon = value;
        // The lines are built once, on the first armed weapon. Later calls reuse them, and setting
        // None alone never creates them.
        if (!line && value != RashWeapon.None)
        {
            riderAnimation = GetComponent<RashRiderAnimation>();
            material = new Material(Shader.Find("Sprites/Default"));
            // Wider than the held line and one sorting step below it, so the black shows as a
            // border.
            outline = CreateLine("Weapon outline", .14f, 9);
            line = CreateLine("Held weapon", .075f, 10);
            outline.startColor = outline.endColor = Color.black;
        }
        if (value == RashWeapon.None) Swinging = false;
        Draw();
    }

    private LineRenderer CreateLine(string name, float width, int order)
    {
        var gameObject = new GameObject(name); gameObject.transform.SetParent(transform, false);
        var result = gameObject.AddComponent<LineRenderer>(); result.useWorldSpace = false;
        // SizeScale is read here only once, so later changes rescale the points but not the
        // widths.
        result.startWidth = result.endWidth = width * SizeScale; result.sharedMaterial = material; result.sortingOrder = order; result.numCapVertices = 2;
        return result;
    }

    public void PlaySwing(bool attackLeft) { left = attackLeft; swingTime = 0; Swinging = true; Draw(); }
    public void StopSwing() { Swinging = false; Draw(); }
    public void Step(float dt)
    {
        if (Swinging)
        {
            // The swing clock runs at 1.5x real time and ignores negative dt.
            swingTime += Mathf.Max(0, dt) * 1.5f;
            if (swingTime >= RashCombat.WeaponClipDuration(weapon)) Swinging = false;
        }
        Draw();
    }
    private void LateUpdate() { Draw(); }
    /// <summary>
    /// Keeps a swing from resuming after the rider is re-enabled.
    /// </summary>
    private void OnDisable() { StopSwing(); }

    private void Draw()
    {
        if (!line) return;
        line.enabled = outline.enabled = weapon != RashWeapon.None && Swinging && !UsesNativeWeapon;
        if (!Swinging || weapon == RashWeapon.None) return;
        float facing = left ? -1f : 1f;
        float angle = 50f;
        if (Swinging)
        {
            float start = weapon == RashWeapon.Club ? 145 : weapon == RashWeapon.Crowbar ? -90 : weapon == RashWeapon.Chain ? 165 : 15;
            float contact = weapon == RashWeapon.Club ? -45 : weapon == RashWeapon.Crowbar ? 35 : weapon == RashWeapon.Chain ? -10 : 0;
            // The first .42 eases from start to contact, then it runs linearly to 50 degrees and
            // rests there from .7334. A club at swingTime .21 gives SmoothStep .5, so (145 + -45)
            // / 2 = 50.
            angle = swingTime <= .42f ? Mathf.Lerp(start, contact, Mathf.SmoothStep(0, 1, swingTime / .42f)) : Mathf.Lerp(contact, 50, (swingTime - .42f) / .3134f);
        }
        float rad = angle * Mathf.Deg2Rad;
        // Rises 0 to 1 and back to 0 over the .7334 swing.
        float pulse = Swinging ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(swingTime / .7334f)) : 0;
        Vector2 hand = riderAnimation && riderAnimation.CurrentFrame == "frame_02" ? new Vector2(82, 27) : riderAnimation && riderAnimation.CurrentFrame == "frame_01" ? new Vector2(60, 23) : new Vector2(59, 37);
        // Sprite pixels become units with origin (48, 76) and y flipped. The default hand (59, 37)
        // gives x = 11 / 16.84 ≈ .65 and y = 39 / 16.84 ≈ 2.32.
        Vector3 baseAnchor = new Vector3(facing * (hand.x - 48) / 16.842106f, (76f - hand.y) / 16.842106f, -.08f);
        if (UsesCurrentHdBody) { bool power = swingTime > .27f && swingTime < .61f; baseAnchor = new Vector3(facing * (power ? 1.44f : .42f), power ? 2.72f : 3.05f, -.08f); }
        Grip = baseAnchor * SizeScale;
        float length = weapon == RashWeapon.Chain ? 1.35f : weapon == RashWeapon.Club ? .95f : 1.1f;
        // The prod runs from .65x at the swing ends to 1.3x at mid-swing, so 1.1 becomes .715 to
        // 1.43.
        if (weapon == RashWeapon.CattleProd && Swinging) length *= .65f + .65f * pulse;
        Vector3 dir = new Vector3(facing * Mathf.Cos(rad), Mathf.Sin(rad), 0); // clockwise after mirror.
        for (int i = 0; i < 5; i++)
        {
            float t = i / 4f;
            points[i] = baseAnchor + dir * length * t;
            // Sin(t * PI) is zero at both ends, so the chain sags between fixed grip and tip.
            if (weapon == RashWeapon.Chain) points[i].y -= Mathf.Sin(t * Mathf.PI) * (.12f + Mathf.Sin(swingTime * 13f) * .18f);
            if (weapon == RashWeapon.Crowbar && i == 4) points[i] += new Vector3(-facing * .17f, .12f, 0);
            if (weapon == RashWeapon.CattleProd && i > 0 && Swinging && swingTime > .3f && swingTime < .5f) points[i].y += i % 2 == 0 ? .07f : -.07f;
            // Scaling comes after the per-weapon offsets so they scale too.
            points[i] *= SizeScale;
        }
        if (UsesCurrentHdBody && weapon == RashWeapon.Nunchuks)
        {
            // Nunchucks are a compact pair joined by one link.
            points[0] = baseAnchor;
            points[1] = baseAnchor + dir * .38f;
            points[2] = points[1] + new Vector3(facing * .13f, -.16f, 0);
            points[3] = points[2] + new Vector3(facing * .27f, -.27f, 0);
            points[4] = points[3];
        }
        if (UsesCurrentHdBody && weapon == RashWeapon.Mace)
        {
            points[0] = baseAnchor + Vector3.down * .14f;
            points[1] = baseAnchor + Vector3.up * .14f;
            points[2] = points[1] + new Vector3(facing * .1f, 0, 0);
            points[3] = points[2] + new Vector3(facing * .13f, 0, 0);
            points[4] = points[3];
        }
        // Tip is in this object's local space and keeps its last value when no swing is drawn.
        Tip = points[4];
        line.positionCount = outline.positionCount = 5;
        line.SetPositions(points); outline.SetPositions(points);
        Color color = weapon == RashWeapon.CattleProd ? Color.cyan : weapon == RashWeapon.Club ? new Color(.8f, .5f, .2f) : weapon == RashWeapon.Chain ? new Color(.85f, .8f, .55f) : new Color(.8f, .82f, .85f);
        line.startColor = line.endColor = color;
    }
    private void OnDestroy() { if (material) Destroy(material); }
}
