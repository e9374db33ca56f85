using UnityEngine;

/// <summary>
/// Pushes mounted riders, the player and the police rider apart sideways, and knocks accessories
/// off on first side contact.
/// </summary>
public static class RashRiderContacts
{
    const float Width = 1.55f, Length = 2.8f;

    static float Required(float dz)
    {
        // Elliptical outline: side clearance needed between two bikes at this depth gap.
        if (Mathf.Abs(dz) >= Length) return 0f;
        return Width * Mathf.Sqrt(1f - dz * dz / (Length * Length));
    }

    static bool Mounted(RashRaceState.Rival r) =>
        r.Down == 0f && !r.Finished;

    /// <summary>
    /// Returns a bitmask of accessory slots. A closing speed below 0.4 never loses anything; from
    /// 0.4 to 2.5, only a passing speed of 11 or more does; at 2.5 and up, something is always
    /// lost. Above 5.5 both the side bit and the depth bit go: side 1, ahead 0 and closing 6 give
    /// 4|32 = 36.
    /// </summary>
    internal static int SideLoss(float side, float ahead, float closing, float passing)
    {
        if (closing < 2.5f && (passing < 11f || closing < 0.4f)) return 0;
        int sideBit = side < 0f ? 0 : 2, depthBit = ahead < -.25f ? (side < 0f ? 4 : 1) : (side < 0f ? 3 : 5);
        return closing > 5.5f ? (1 << sideBit) | (1 << depthBit) : 1 << (Mathf.Abs(ahead) < .65f ? sideBit : depthBit);
    }

    static void SideContact(RashRaceState race, RashRaceState.Rival a, RashRaceState.Rival b, int peer, float dx, float dz, float closing, float passing, float width, bool live)
    {
        // Each peer has one bit, with the player at Rivals.Length + 1 and police at Rivals.Length.
        // Shifts past 31 wrap, so this holds for at most 30 rivals.
        int bit = 1 << peer;
        // The bit clears only once the pair is 0.35 beyond the outline, so one contact costs
        // accessories only once.
        if (!live || Mathf.Abs(dz) > Length + .35f || Mathf.Abs(dx) > width + .35f) { a.ContactPeers &= ~bit; return; }
        // Contact also needs a depth gap of 2.324 or less, shorter than the outline's 2.8.
        if (width <= 0 || Mathf.Abs(dx) >= width || Mathf.Abs(dz) > 2.324f || (a.ContactPeers & bit) != 0) return;
        // Mathf.Sign gives 1 for 0, so a dead-centre overlap counts as the right side.
        int aLoss = SideLoss(Mathf.Sign(dx), dz, closing, passing); if (aLoss == 0) return;
        int bLoss = SideLoss(-Mathf.Sign(dx), -dz, closing, passing);
        a.ContactPeers |= bit; a.LostAccessories |= aLoss;
        if (b != null) b.LostAccessories |= bLoss;
        else if (!RashRaceState.BikeInvincible) race.PlayerLostAccessories |= bLoss;
    }

    public static void Resolve(RashRaceState race, RashPolice police,
        bool playerAirborne = false, float[] jumps = null, bool copAirborne = false,
        float playerSideSpeed = 0f, float playerSpeed = 0f)
    {
        if (race.State != RashRaceState.Phase.Running) return;
        // Four relaxation passes run, and accessory contact is judged only in the first.
        for (int pass = 0; pass < 4; pass++)
        for (int i = 0; i < race.Rivals.Length + 1; i++)
        {
            // Index Rivals.Length is the police slot, which is empty while police are inactive.
            var rider = i < race.Rivals.Length ? race.Rivals[i] : police.Active ? police.Rider : null;
            if (rider == null) continue;
            if (!Mounted(rider)) { rider.ContactPeers = 0; continue; }
            // Airborne riders skip all contact, so their peer bits stay set until they land.
            if (i < race.Rivals.Length ? jumps != null && jumps[i] > 0f : copAirborne) continue;

            bool playerLive = race.PlayerDown == 0f && !playerAirborne;
            if (pass == 0)
            {
                float playerGap = race.PlayerLane - rider.Lane;
                float playerDepth = race.PlayerDistance - rider.Distance;
                SideContact(race, rider, null, race.Rivals.Length + 1, playerGap, playerDepth,
                    Mathf.Sign(playerGap) * (rider.SideVelocity - playerSideSpeed),
                    Mathf.Abs(playerSpeed - rider.Speed), Required(playerDepth), playerLive);
            }
            if (playerLive)
            {
                float playerRequired = Required(rider.Distance - race.PlayerDistance);
                float playerLateral = rider.Lane - race.PlayerLane;
                if (Mathf.Abs(playerLateral) < playerRequired)
                {
                    // A dead-centre overlap alternates push direction by index parity.
                    float bodySign = playerLateral == 0 ? (i % 2 == 0 ? 1f : -1f) : Mathf.Sign(playerLateral);
                    float motoOverlap = playerRequired - Mathf.Abs(playerLateral);
                    // The player moves 35% of the overlap and the rider takes whatever the player
                    // did not, so a clamped player leaves more to the rider. With an overlap of
                    // 1.0, the player moves 0.35 and the rider 0.65.
                    float playerMove = -bodySign * motoOverlap * 0.35f;
                    float beforePlayer = race.PlayerLane;
                    race.DisplacePlayer(playerMove);
                    rider.Lane = Mathf.Clamp(rider.Lane + bodySign * (motoOverlap - Mathf.Abs(race.PlayerLane - beforePlayer)), -36f, 36f);
                    if (motoOverlap > 0.06f) race.RegisterBump(bodySign * 0.35f);
                    // A same-depth pileup resolves laterally. Streaming straight into a
                    // rider's back remains an ordinary following collision, not a thrown body check.
                    float playerSideShove = playerSideSpeed * bodySign;
                    if (playerSideShove > 2.5f && rider.BodyShoveCooldown <= 0f)
                    {
                        // Recoil is 0.75 of the side speed, kept within 2 to 8, so a side speed of
                        // 6 gives 4.5. The 0.7 s cooldown blocks repeated shoves.
                        rider.Recoil = bodySign * Mathf.Clamp(Mathf.Abs(playerSideSpeed) * 0.75f, 2.0f, 8f);
                        rider.TargetLane = rider.Lane; rider.ShoveRecovery = .7f; rider.HitSide = bodySign; rider.BodyShoveCooldown = .7f;
                    }
                }
            }

            // j starts after i, so each pair is handled once per pass, and each rider moves half
            // the overlap.
            for (int j = i + 1; j < race.Rivals.Length + 1; j++)
            {
                var other = j < race.Rivals.Length ? race.Rivals[j] : police.Active ? police.Rider : null;
                if (other == null || !Mounted(other)) continue;
                if (j < race.Rivals.Length ? jumps != null && jumps[j] > 0f : copAirborne) continue;
                float required = Required(rider.Distance - other.Distance);
                float lateral = other.Lane - rider.Lane;
                if (pass == 0)
                    SideContact(race, rider, other, j, lateral, other.Distance - rider.Distance,
                        Mathf.Sign(lateral) * (rider.SideVelocity - other.SideVelocity),
                        Mathf.Abs(rider.Speed - other.Speed), required, true);
                if (Mathf.Abs(lateral) >= required) continue;
                float overlap = (required - Mathf.Abs(lateral)) * 0.5f;
                // Dead-centre pairs push the later rider toward the positive lane.
                float sign = lateral == 0 ? 1f : Mathf.Sign(lateral);
                rider.Lane = Mathf.Clamp(rider.Lane - sign * overlap, -36f, 36f);
                other.Lane = Mathf.Clamp(other.Lane + sign * overlap, -36f, 36f);
            }
        }
    }
}
