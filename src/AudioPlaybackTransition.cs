using System;

namespace RenlaLio;

internal static class AudioPlaybackTransition
{
    /// <summary>
    /// Runs create, prepare, start, publish strictly in order; if any step throws, later steps,
    /// including publish, are skipped.
    /// </summary>
    public static void PrepareAndPublish<T>(Func<T> create, Action<T> prepare, Action<T> start, Action<T> publish)
    {
        var candidate = create();
        prepare(candidate);
        start(candidate);
        publish(candidate);
    }
}
