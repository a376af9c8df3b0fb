using Xunit;

namespace WatchLock.Tests;

/// <summary>Where the pointer reveals the shelf, and the rope's sag.</summary>
public class GeometryTests
{
    // A 1920 x 1080 screen at (0, 0) whose work area starts at y = 40 (taskbar on top).
    static bool At(int x, int y) => TopEdge.Contains(x, y, 0, 0, 1920, 1080, 40);

    [Fact]
    public void TopBandSkipsTheCornersAndEndsEightPixelsBelowTheWorkArea()
    {
        Assert.True(At(90, 0));
        Assert.False(At(89, 0));
        Assert.True(At(1920 - 150, 0));
        Assert.False(At(1920 - 149, 0));
        Assert.True(At(500, 48));
        Assert.False(At(500, 49));
        Assert.False(At(500, -1));
    }

    [Fact]
    public void OnlyARealFullscreenWindowBlocksTheShelf()
    {
        Assert.True(TopEdge.BlockedByFullscreen("Chrome_WidgetWin_1", true));
        Assert.False(TopEdge.BlockedByFullscreen("Chrome_WidgetWin_1", false));
        Assert.False(TopEdge.BlockedByFullscreen("Progman", true));
        Assert.False(TopEdge.BlockedByFullscreen("WorkerW", true));
    }

    [Fact]
    public void RopeHangsFromBothEndsAndSagsMostInTheMiddle()
    {
        Assert.Equal(14, RopeLayout.Y(0, 1000));
        Assert.Equal(14, RopeLayout.Y(1000, 1000));
        Assert.Equal(32, RopeLayout.Y(500, 1000), 6);
        Assert.True(RopeLayout.Y(250, 1000) < RopeLayout.Y(500, 1000));
        Assert.Equal(14 + 26, RopeLayout.Y(1445 / 2.0, 1445), 6);
        Assert.Equal(14 + 26, RopeLayout.Y(1500, 3000), 6);
        Assert.Equal(14, RopeLayout.Y(5, 0));
    }
}
