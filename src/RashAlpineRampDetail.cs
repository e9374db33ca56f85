using UnityEngine;

public static class RashAlpineRampDetail
{
    private static Mesh mesh;
    private static Material paint;
    /// <summary>
    /// True only for the shared ramp paint; a null material returns false.
    /// </summary>
    public static bool OwnsMaterial(Material material) { return material && material == paint; }

    public static float SafeDistance(float original)
    {
        bool Safe(float e)
        {
            // Rejects spots near either end of the course, within 75 of an intersection, or where
            // Covered reports a hit within 45.
            if (e < 165 || e > RashCourse.FinishDistance - 160 || RashCourse.NearIntersection(e, 75) || KickstandMapRuntime.Covered(e, 45)) return false;
            float heading = RashCourse.Heading(e);
            // Straight enough when the heading 45 behind and 45 ahead each differ by under 6
            // degrees.
            return Mathf.Abs(Mathf.DeltaAngle(heading, RashCourse.Heading(e - 45))) < 6 && Mathf.Abs(Mathf.DeltaAngle(heading, RashCourse.Heading(e + 45))) < 6;
        }
        if (Safe(original)) return original;
        // Searches in 12-unit steps up to 360, trying behind before ahead at each step.
        for (int offset = 12; offset <= 360; offset += 12) foreach (int direction in new[] { -1, 1 }) if (Safe(original + direction * offset)) return original + direction * offset;
        // With no valid spot the original is returned unchecked.
        return original;
    }

    public static GameObject Create(Transform parent, Vector3 position, float distance)
    {
        // One mesh and one material are shared by every ramp and kept for the process lifetime.
        if (!mesh) mesh = RashBrazilScenery3D.BuildAlpineRamp(152, false);
        if (!paint)
        {
            paint = new Material(Resources.Load<Shader>("Remaster/KickstandBrand/RampTimber")) { name = "Alpine weathered timber and hazard edges" };
        }

        GameObject ramp = new GameObject("Alpine timber ramp", new[] { typeof(MeshFilter), typeof(MeshRenderer) }) { layer = 26 };
        ramp.transform.SetParent(parent, false); ramp.transform.position = position;
        // Pitch comes from the rise over a 4-unit baseline: a 0.4 rise gives about 5.7 degrees. It
        // is negated because a positive x angle tips the front end down.
        ramp.transform.rotation = Quaternion.Euler(-Mathf.Atan2(RashCourse.Elevation(distance + 2) - RashCourse.Elevation(distance - 2), 4) * Mathf.Rad2Deg, RashCourse.Heading(distance), 0);
        // Stretched more along the travel axis than across it.
        ramp.transform.localScale = new Vector3(1.2f, 1.2f, 1.5f);
        ramp.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = ramp.GetComponent<MeshRenderer>(); renderer.sharedMaterial = paint; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return ramp;
    }
}
