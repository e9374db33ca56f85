using UnityEngine;

public sealed class RashRampVisual : MonoBehaviour
{
    Vector3 scale;
    float time;
    public bool Animating => time > 0f;
    public void Initialize() => scale = transform.localScale;
    public void Launch() => time = 0.45f;
    public void Step(float dt)
    {
        time = Mathf.Max(0f, time - dt);
        // The sprite runs one sine cycle over 0.45 s. At p = 0.14 it is 1.14 tall and 0.972 wide,
        // then it squashes the other way.
        float p = time > 0f ? Mathf.Sin((0.45f - time) / 0.45f * Mathf.PI * 2f) * 0.14f : 0f;
        transform.localScale = new(scale.x * (1f - p * 0.2f), scale.y * (1f + p), scale.z);
    }
    public void ResetPose() { time = 0f; transform.localScale = scale; }
}
