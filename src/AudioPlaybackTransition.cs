/*
 * Builds a candidate, prepares it and starts it, and publishes it only if both succeed. On failure
 * it disposes the candidate when it is disposable and rethrows.
 */
using System;

namespace RenlaLio;

internal static class AudioPlaybackTransition
{
    public static void PrepareAndPublish<T>(Func<T> create, Action<T> prepare, Action<T> start, Action<T> publish)
    {
        var candidate = create();
        try
        {
            prepare(candidate);
            start(candidate);
        }
        catch
        {
            if (candidate is IDisposable disposable)
            {
                disposable.Dispose();
            }
            throw;
        }
        publish(candidate);
    }
}
