using UnityEngine;

/// <summary>
/// Black full-screen overlay. An Alpha of 1 is fully black.
/// </summary>
public sealed class RashScreenFade : MonoBehaviour
{
    private float duration, age;
    public float Alpha { get; private set; }

    public void FromBlack(float seconds = .6f)
    {
        duration = Mathf.Max(.01f, seconds);
        age = 0;
        Alpha = 1;
    }

    public void Step(float dt)
    {
        // A duration of 0 means Rollout is driving Alpha, so Step leaves it alone.
        if (duration <= 0f) return;
        age += Mathf.Max(0f, dt);
        Alpha = 1f - Mathf.Clamp01(age / duration);
    }

    public void Rollout(float seconds)
    {
        duration = 0f;
        // Stays clear until 3.4 s, then reaches full black at 4 s.
        Alpha = Mathf.InverseLerp(3.4f, 4f, seconds);
    }

    private void OnGUI()
    {
        // Draws nothing while the course loads. A depth of -10000 puts the overlay above other
        // OnGUI drawing.
        if (Alpha <= 0f || TryGetComponent(out RashPrototype prototype) && prototype.CourseLoading) return;
        int oldDepth = GUI.depth;
        Color oldColor = GUI.color;
        GUI.depth = -10000;
        GUI.color = new Color(0, 0, 0, Alpha);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = oldColor;
        GUI.depth = oldDepth;
    }
}
