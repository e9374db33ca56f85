using System.Linq;
using UnityEngine;
using Xunit;
using static GameHarness;

[Collection("Game")]
public class RiderRuleTests
{
    [Fact]
    public void TheStickPicksBackhandUpKickDownAndPunchLevelAndWestWinsBothSides()
    {
        // West wins when both are pressed; the stick height picks the strike.
        Assert.Equal((-1, RashStrike.Backhand), RashControllerInput.ReadSideAttack(true, false, .8f));
        Assert.Equal((1, RashStrike.Kick), RashControllerInput.ReadSideAttack(false, true, -.8f));
        Assert.Equal((-1, RashStrike.Punch), RashControllerInput.ReadSideAttack(true, true, .2f));
        Assert.Equal(default((int, RashStrike)), RashControllerInput.ReadSideAttack(false, false, 1f));
    }

    [Fact]
    public void TheCrashPoolHandsOutPreparedRidersOnlyGetsThemBackWithTheirJointsAndDestroysThemOnceClosed()
    {
        Boot();
        var pool = new RiderCrashPool(new RiderAssets(), 2);
        Assert.Null(pool.Take());
        while (pool.NeedsPreparation) pool.PrepareOne();
        Assert.Equal(2, pool.Ready);
        var parts = pool.Take();
        Assert.Equal((1, 1), (pool.Ready, pool.Uses));
        // Unity's bool test skips destroyed joints; Return must rebuild this one.
        int broken = System.Array.FindIndex(parts.Joints, j => j);
        Object.DestroyImmediate(parts.Joints[broken]);
        pool.Return(parts, null);
        Assert.Equal(2, pool.Ready);
        Assert.True(parts.Joints[broken]);
        parts = pool.Take();
        pool.Dispose();
        // After Dispose, Return destroys the rider; waiting a frame lets a deferred destroy show.
        pool.Return(parts, null); Frames(1);
        Assert.False(parts.Root);
    }
}
