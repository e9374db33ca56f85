using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The rider's run back to the bike steers around buildings with these box tests.
[Collection("Game")]
public class RecoveryNavigationTests
{
    /// <summary>
    /// Half-size 2 by 3, turned 30; its x reach is about 2·cos30 + 3·sin30 ≈ 3.2, so x 6 misses it.
    /// </summary>
    static readonly RashRecoveryNavigation.Box House = new RashRecoveryNavigation.Box(new Vector2(0, 10), new Vector2(2, 3), 30f);

    [Fact]
    public void ASegmentThroughARotatedBoxIsBlockedAndOneBesideItOrAlongItsFaceIsClear()
    {
        var boxes = new List<RashRecoveryNavigation.Box> { House };
        Assert.False(RashRecoveryNavigation.SegmentClear(new Vector2(0, 0), new Vector2(0, 20), boxes));
        Assert.True(RashRecoveryNavigation.SegmentClear(new Vector2(6, 0), new Vector2(6, 20), boxes));
        var shed = new List<RashRecoveryNavigation.Box> { new RashRecoveryNavigation.Box(new Vector2(0, 10), new Vector2(2, 3)) };
        // A segment lying on the face at x 2 is clear; one just inside is not.
        Assert.True(RashRecoveryNavigation.SegmentClear(new Vector2(2, 0), new Vector2(2, 20), shed));
        Assert.False(RashRecoveryNavigation.SegmentClear(new Vector2(1.9f, 0), new Vector2(1.9f, 20), shed));
    }

    [Fact]
    public void ClearMovesAPointOutOfABoxToTheNearestFreeSpot()
    {
        var boxes = new List<RashRecoveryNavigation.Box> { House };
        Vector2 inside = House.Point(new Vector2(1.5f, 0));
        Vector2 free = RashRecoveryNavigation.Clear(inside, boxes);
        Assert.True(RashRecoveryNavigation.Free(free, boxes));
        // Local x 1.5 lands past the nearest face at 2, at 2.25.
        Assert.InRange(Vector2.Distance(free, House.Point(new Vector2(2.25f, 0))), 0f, 0.01f);
        Assert.Equal(new Vector2(10, 0), RashRecoveryNavigation.Clear(new Vector2(10, 0), boxes));
    }
}
