using UnityEngine;

public sealed class RashRoadSignVisual : MonoBehaviour
{
    RashRoadObstacle state;
    Vector3 ground, standing;
    Quaternion initial;
    bool billboard, wasBroken;
    float lastTime = -1f;
    Quaternion impactRotation;
    Vector3 impactOffset;
    public float ImpactTime => state == null || !state.Broken ? -1 : state.FallTime;

    public void Initialize(RashRoadObstacle value, Vector3 position, bool sprite)
    {
        state = value; ground = position; standing = transform.position;
        initial = transform.rotation; billboard = sprite;
    }
    void OnEnable() { Camera.onPreCull += Prepare; }
    void OnDisable() { Camera.onPreCull -= Prepare; }
    static Vector3 Surface(float distance, float lane)
    {
        return KickstandIsleOfMan.IsActive ? KickstandIsleSurface.Point(distance,lane)
            : RashCourse.Point(distance,lane);
    }

    public Pose ImpactPose(Vector3 origin, Quaternion rotation)
    {
        if (ImpactTime < 0) return new Pose(origin, rotation);
        // The pose is worked out once per fall time; clearing lastTime when the sign stands again
        // makes the next hit recompute it.
        if (lastTime != ImpactTime)
        {
            lastTime = ImpactTime;
            float heading = RashCourse.Heading(state.Distance);
            Vector3 axis = Quaternion.Euler(0,heading,0) * Vector3.right;
            if (state.LaunchSign)
            {
                state.SampleFlight(out float along, out float across, out float height, out float degrees);
                float distance = state.Distance + along; float lane = state.Lane + across;
                Vector3 resting = Surface(distance, lane);
                Vector3 tangent = Surface(distance + .5f, lane) - Surface(distance - .5f, lane);
                float grade = Mathf.Atan2(tangent.y, new Vector2(tangent.x,tangent.z).magnitude)
                    * Mathf.Rad2Deg;
                // Scales the flight tilt down on slopes: a flat landing keeps the full angle, a 9
                // degree grade keeps 90 percent.
                float alignment = 1 - grade / 90;
                impactRotation = Quaternion.AngleAxis(degrees * alignment, axis);
                impactOffset = resting - Surface(state.Distance, state.Lane)
                    + Vector3.up * (height + .12f * degrees / 90);
            }
            else
            {
                // Tips over across fall times 0 to 0.2, so a fall time of 0.1 gives p 0.5, a 45
                // degree lean and a 3 cm lift.
                float p = Mathf.SmoothStep(0,1,Mathf.Clamp01(lastTime / .2f));
                impactRotation = Quaternion.AngleAxis(90 * p, axis);
                impactOffset = Vector3.up * .06f * p;
            }
        }
        // Rotation pivots about the ground point, so the sign falls from its base rather than its
        // centre.
        return new Pose(ground + impactOffset + impactRotation * (origin - ground),
            impactRotation * rotation);
    }
    void Prepare(Camera camera)
    {
        // 1690000 is 1300 squared, so signs more than 1300 m from the rendering camera are left in
        // whatever pose they last had.
        if (state == null || (standing - camera.transform.position).sqrMagnitude > 1690000) return;
        if (state.Broken)
        {
            Pose p = ImpactPose(standing,
                billboard ? Quaternion.Euler(0,RashCourse.Heading(state.Distance),0) : initial);
            transform.SetPositionAndRotation(p.position,p.rotation); wasBroken = true; return;
        }
        // Runs once after a broken sign is restored, putting it back in its original standing
        // pose.
        if (wasBroken) { transform.SetPositionAndRotation(standing, initial); lastTime = -1f; wasBroken = false; }
        // Only the camera's yaw is copied, so billboards stay upright.
        if (billboard) transform.rotation = Quaternion.Euler(0,camera.transform.eulerAngles.y,0);
    }
}
