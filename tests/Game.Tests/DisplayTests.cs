using UnityEngine;
using Xunit;

/// <summary>
/// Shares the Game collection, so xUnit runs these tests one at a time over the static engine and
/// keyboard state.
/// </summary>
[Collection("Game")]
public class DisplayTests
{
    /// <summary>
    /// Key states persist until changed; each call alters only the listed keys, then steps one
    /// frame.
    /// </summary>
    static void Frame(params (KeyCode key, bool down)[] keys)
    {
        foreach (var (key, down) in keys) PlayerKeyboard.SetKey(key, down);
        Engine.Step();
    }

    [Fact]
    public void AltEnterTogglesOncePerPressAndHoldsBackTheMenusEnter()
    {
        Engine.Reset();
        RashDisplay.InitializeShortcut();
        Frame((KeyCode.LeftAlt, true));
        Frame((KeyCode.Return, true));
        // The chord fires once on the press. Holding it through the next frame must not fire it
        // again.
        Assert.True(RashDisplay.ConsumeFullscreenChord());
        Frame();
        Assert.False(RashDisplay.ConsumeFullscreenChord());
        Frame((KeyCode.Return, false), (KeyCode.LeftAlt, false));
        // Menu Enter stays held back after release, so the Return from the chord never reaches the
        // menu.
        Assert.True(RashDisplay.SuppressMenuEnter);
        // The hold-back must clear within 40 frames.
        for (int i = 0; i < 40; i++) Frame();
        Assert.False(RashDisplay.SuppressMenuEnter);
    }

    [Fact]
    public void EnterHeldBeforeAltIsNoChord()
    {
        Engine.Reset();
        RashDisplay.InitializeShortcut();
        Frame((KeyCode.Return, true));
        Frame((KeyCode.LeftAlt, true));
        Assert.False(RashDisplay.ConsumeFullscreenChord());
        Frame((KeyCode.Return, false), (KeyCode.LeftAlt, false));
    }
}
