using UnityEngine;

/// <summary>Per-camera view of a police car or helicopter, as RashTrafficVisual prepares traffic.</summary>
public sealed partial class RashPoliceVehicleVisual {
    private void Prepare(Camera camera) {
        if (!image || !vehicle || !camera || type < 0) return;
        // The 3D fleet model, when there is one, replaces the sprite.
        if (Fleet && Fleet.Prepare(camera)) return;
        Vector3 toCamera = camera.transform.position - vehicle.position; toCamera.y = 0; Vector3 flat = toCamera.normalized;
        float forward = Vector3.Dot(vehicle.forward, flat), side = Vector3.Dot(vehicle.right, flat);
        // The same bands as traffic: up to 12° is lean 0, up to 40° is 1, up to 70° is 2, beyond
        // that the side view.
        float angle = Mathf.Abs(Mathf.Atan2(side, Mathf.Abs(forward)) * Mathf.Rad2Deg);
        int lean = angle > 70 ? 3 : angle > 40 ? 2 : angle > 12 ? 1 : 0;
        // Frame 1 alternates with frame 0: the rotor of the helicopter, and the light bar of a car
        // while its lights run, at the 1.8 cycles a second of the 3D cars' wig-wag.
        int frame = (Helicopter || EmergencyLights) && Mathf.Repeat(age * (Helicopter ? 6f : 1.8f), 1f) >= .5f ? 1 : 0;
        image.sprite = views[lean == 3 || forward <= 0 ? 0 : 1, lean, frame];
        image.flipX = lean == 3 ? Vector3.Dot(vehicle.forward, camera.transform.right) < 0 : side < 0;
        Vector3 pos = vehicle.position;
        if (!Helicopter) {
            // Toward the camera by half the footprint along the view, standing on the road.
            pos += flat * (Mathf.Abs(forward) * 8.36f + Mathf.Abs(side) * 4.18f) * .5f;
            if (RashRemaster.Enabled && RashCourse.Data != null) {
                Vector3 along = Quaternion.Euler(0, RashCourse.Heading(GroundDistance), 0) * Vector3.forward;
                pos.y = RashCourse.Elevation(GroundDistance + Vector3.Dot(pos - vehicle.position, along)) + .025f;
            }
        }
        transform.position = pos;
        transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
    }
}
