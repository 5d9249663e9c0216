/*
 * Measures how long the UI update, the screen draw and the UI draw take each frame, in
 * milliseconds, from timestamps taken before each part.
 */
using System.Diagnostics;

namespace RenlaLio.Display;

public static class FrameProfiler
{
    public static double UiUpdateMs { get; private set; }
    public static double ScreenDrawMs { get; private set; }
    public static double UiDrawMs { get; private set; }

    public static long Timestamp() => Stopwatch.GetTimestamp();

    public static void SetUiUpdate(long start) => UiUpdateMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;

    public static void SetScreenDraw(long start) => ScreenDrawMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;

    public static void SetUiDraw(long start) => UiDrawMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
}
