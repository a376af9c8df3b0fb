namespace WatchLock;

/// <summary>Small slack between clothespins; settles to the pinned edge.</summary>
public static class RopeLayout
{
    /// <summary>
    /// Parabola that is 14 at both ends and sags most at the middle by min(26, 0.018·width). For
    /// width 1000 the sag is 18, so y = 32 at x = 500. From width 1445 up, the sag stays at 26.
    /// </summary>
    public static double Y(double x, double width)
    {
        if (width <= 0) return 14;
        var t = Math.Clamp(x / width, 0, 1);
        return 14 + 4 * Math.Min(26, width * 0.018) * t * (1 - t);
    }
}
