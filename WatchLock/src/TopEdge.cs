/*
 * Geometry checks for a top-edge zone. A screen-covering window blocks it unless it is a desktop
 * shell class, and a point counts only near the work-area top, inset 90 px left and 150 px right.
 */
namespace WatchLock;

internal static class TopEdge
{
    internal static bool BlockedByFullscreen(string windowClass, bool coversScreen)
        => coversScreen && windowClass is not ("Progman" or "WorkerW");

    internal static bool Contains(int x, int y, int left, int top, int width, int height, int workTop)
        => y >= top && y < top + height
           && y <= workTop + 8
           && x >= left + 90
           && x <= left + width - 150;
}
