using System;
using UnityEngine;

/// Renders both mirrors once after warmup, then alternates one mirror
/// per 30 Hz turn.
[DefaultExecutionOrder(900)]
public sealed class RashMirrorCadence : MonoBehaviour
{
    /// <summary>
    /// 15 renders per mirror means 30 turns a second, one turn every 1/30 s, about 0.0333 s.
    /// </summary>
    public const float RefreshPerMirror = 15f;

    Camera left, right;
    Func<bool> visible;
    float next;
    int turn;
    bool warmed;
    public int RenderCount { get; private set; }

    public void Initialize(Camera a, Camera b, Func<bool> show)
    {
        left = a;
        right = b;
        visible = show;
        next = 0f;
    }

    void LateUpdate()
    {
        if (!left || !right)
            return;
        if (RashRenderBenchmarkControl.SuppressMirrors)
        {
            left.enabled = right.enabled = false;
            return;
        }
        // Both cameras are switched off every frame and switched on only for the frame they should
        // draw. After warmup, at most one mirror draws per turn.
        left.enabled = right.enabled = false;
        if (visible != null && !visible())
            return;
        if (!warmed)
        {
            left.enabled = right.enabled = true;
            warmed = true;
            next = Time.unscaledTime + 1f / (2f * RefreshPerMirror);
            RenderCount += 2;
            return;
        }
        // A frame landing up to 0.5 ms early still takes its turn, so the cadence does not slip by
        // a whole frame.
        const float threshold = 0.0005f;
        if (Time.unscaledTime + threshold < next)
            return;

        next = Time.unscaledTime + 1f / (2f * RefreshPerMirror);
        if ((turn++ & 1) == 0)
            left.enabled = true;
        else
            right.enabled = true;
        RenderCount++;
    }

    void OnDisable()
    {
        if (left) left.enabled = true;
        if (right) right.enabled = true;
    }
}
