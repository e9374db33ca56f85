using UnityEngine;

/// <summary>Keeps fresh police spawns out of the course's entry structures.</summary>
public static class RashPoliceSpawnSafety {
    public const float EntranceClearance = 100f;
    /// <summary>
    /// Only two courses restrict spawns. Structures must keep 100 clear of each end of the tunnel
    /// and gallery spans.
    /// </summary>
    public static bool Allowed(float distance) {
        // The RashCurveLab variant has no obstacles, so every distance passes there.
        if (RashCourse.IsGermanyTest) return !KickstandMapRuntime.Covered(distance, EntranceClearance);
        // RashCurveLab repurposes the variant and carries no obstacles.
        return !RashCourse.IsSwitchback || RashCurveLab.Active || (!(distance >= RashTunnelWorld.TunnelBegin - EntranceClearance && distance <= RashTunnelWorld.TunnelBegin + RashSwitchbackCourse.TunnelLength + EntranceClearance) &&
            !(distance >= RashTunnelWorld.GalleryBegin - EntranceClearance && distance <= RashTunnelWorld.GalleryBegin + RashSwitchbackCourse.GalleryLength + EntranceClearance));
    }
}
