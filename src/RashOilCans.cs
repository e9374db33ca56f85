using System.Collections.Generic;
using UnityEngine;

// A thrown can arcs into the adjacent lane and leaves a slippery slick
// at the point where it lands.
public sealed class RashOilCans {
    public sealed class Can {
        public int Owner;
        public float Distance, Lane, Age, Speed, Height;
        public bool Landed, JustLanded;
        public RashRoadObstacle Slick;
    }
    public const int Capacity = 8;
    public const float FlightTime = .7f;
    public readonly List<Can> Cans = new();
    public void Reset() { Cans.Clear(); }
    public Can Throw(int owner, float distance, float lane, float speed, bool left) {
        while (Cans.Count >= Capacity) Cans.RemoveAt(0);
        var can = new Can { Owner = owner, Distance = distance,
            Lane = Mathf.Clamp(lane + (left ? -1 : 1), -17f, 17f),
            Speed = Mathf.Max(0, speed) * .8f, Height = 1.3f };
        Cans.Add(can); return can;
    }
    public int Step(float dt, RashRaceState race, RashHazardMotion player,
        bool playerAirborne = false, float[] rivalAir = null) {
        int landed = 0;
        foreach (var can in Cans) {
            can.JustLanded = false;
            float oldAge = can.Age;
            can.Age += Mathf.Max(0, dt);
            if (!can.Landed) {
                // Distance only advances for the flight time that is left. At age .65 with dt .1,
                // the can moves for .05 s.
                float segment = Mathf.Min(dt, Mathf.Max(0, FlightTime - oldAge));
                can.Distance += can.Speed * segment;
                // The arc lands near FlightTime: 1.3 + 2.1 - 3.4006 is about -.0006 at t = .7,
                // clamped to 0.
                can.Height = Mathf.Max(0f, 1.3f + 3f * can.Age - 6.94f * can.Age * can.Age);
                if (can.Age >= FlightTime) {
                    can.Landed = can.JustLanded = true; can.Height = 0;
                    can.Slick = new RashRoadObstacle { Distance = can.Distance, Lane = can.Lane, Radius = 1.1f,
                        Effect = RashRoadObstacle.EffectKind.Slippery, NativeType = 0, Name = "THROWN OIL" };
                    landed++;
                }
            }
            if (!can.Landed) continue;
            // Airborne or downed riders skip the slick. The effect applies on every step a rider
            // stays within 1.5 in both distance and lane.
            if (!playerAirborne && race.PlayerDown == 0 && Mathf.Abs(race.PlayerDistance - can.Distance) < 1.5f &&
                Mathf.Abs(race.PlayerLane - can.Lane) < 1.5f) player.Touch(can.Slick, race.PlayerLane);
            for (int rival = 0; rival < race.Rivals.Length; rival++) {
                // rivalAir is optional and is indexed like race.Rivals.
                if (rivalAir != null && rivalAir[rival] > 0) continue;
                var state = race.Rivals[rival];
                if (state.Down == 0 && Mathf.Abs(state.Distance - can.Distance) < 1.5f &&
                    Mathf.Abs(state.Lane - can.Lane) < 1.5f) state.Hazards.Touch(can.Slick, state.Lane);
            }
        }
        // Cans expire after 25 s, or once they are 200 behind the player.
        Cans.RemoveAll(c => c.Age > 25 || c.Distance < race.PlayerDistance - 200);
        return landed;
    }
}
