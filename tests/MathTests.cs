/*
 * Checks that an AxisAlignedBoundingBox fed two points puts its center midway between their
 * extremes on each axis.
 */
using Microsoft.DirectX;
using RollinCoaster;
using Xunit;

public class MathTests
{
    [Fact]
    public void AABBCenterFollowsTheOutermostPoints()
    {
        AxisAlignedBoundingBox box = new AxisAlignedBoundingBox();
        box.CheckForMaxMin(new Vector3(-2, 0, 4));
        box.CheckForMaxMin(new Vector3(6, 2, -4));
        Assert.Equal(new Vector3(2, 1, 0), box.centerPt);
    }
}
