// Stand-in for the engine library's Alloy.Audio, written for this project from the callers in src/.
// The device is silent: play, stop, volume and fade calls keep their state (what is playing, the
// volumes, how far each fade has run, on a real clock) and make no sound.
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Alloy.Audio;

public enum AudioMode
{
    Play,
    Loop,
}

// Continue keeps a track of the same file that is already playing on the channel; Restart always starts anew.
public enum AudioState
{
    Restart,
    Continue,
}

public class FadeState
{
    public bool FadesIn { get; }
    public int DurationMs { get; }

    private FadeState(bool fadesIn, int durationMs)
    {
        FadesIn = fadesIn;
        DurationMs = durationMs;
    }

    public static FadeState In(int durationMs) => new(true, durationMs);
    public static FadeState Out(int durationMs) => new(false, durationMs);
}

internal static class AudioClock
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static double Now => Clock.Elapsed.TotalMilliseconds;
}

public class AudioEngine
{
    private readonly ILogger _logger;
    private readonly List<AudioChannel> _channels = [];

    public string LocalPath { get; }
    public float MasterVolume { get; private set; } = 1f;
    public bool Running { get; private set; }
    public bool Disposed { get; private set; }

    public AudioEngine(ILoggerFactory loggerFactory, string localPath)
    {
        _logger = loggerFactory?.CreateLogger("Alloy.Audio");
        LocalPath = localPath;
    }

    public SingleTrackChannel CreateSingleTrackChannel() => Add(new SingleTrackChannel());

    public SfxChannel CreateSfxChannel() => Add(new SfxChannel());

    private T Add<T>(T channel) where T : AudioChannel
    {
        lock (_channels)
            _channels.Add(channel);
        return channel;
    }

    public void Start()
    {
        if (Disposed)
            throw new ObjectDisposedException(nameof(AudioEngine));
        Running = true;
        _logger?.LogInformation("Audio engine started on the silent stand-in device.");
    }

    public void SetMasterVolume(float volume) => MasterVolume = volume;

    public void StopAndDispose()
    {
        Running = false;
        Disposed = true;
        lock (_channels)
        {
            foreach (var channel in _channels)
                channel.StopAll();
        }
    }

    public bool TryStopAndDispose()
    {
        try
        {
            StopAndDispose();
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Audio engine did not stop cleanly.");
            return false;
        }
    }
}

public abstract class AudioChannel
{
    public float Volume { get; private set; } = 1f;

    public void SetVolume(float volume) => Volume = volume;

    internal abstract void StopAll();
}

public class SfxChannel : AudioChannel
{
    // The last effect requested and how many have been requested.
    public string LastPlayed { get; private set; }
    public int PlayCount { get; private set; }

    public void Play(string path)
    {
        if (path == null)
            return;
        LastPlayed = path;
        PlayCount++;
    }

    internal override void StopAll() { }
}

public class AudioTrack
{
    public int Id { get; }
    public string Path { get; }
    public AudioMode Mode { get; }
    public double StartedAt { get; }

    private FadeState _fade;
    private double _fadeStartedAt;
    private double _stopAt = double.MaxValue;

    internal AudioTrack(int id, string path, AudioMode mode, FadeState fade)
    {
        Id = id;
        Path = path;
        Mode = mode;
        StartedAt = AudioClock.Now;
        SetFade(fade);
    }

    public bool Playing => AudioClock.Now < _stopAt;
    public bool Stopping => _stopAt != double.MaxValue;

    // 0..1: how far the current fade has run (1 when there is none).
    public float FadeProgress => _fade == null || _fade.DurationMs <= 0
        ? 1f
        : (float)Math.Clamp((AudioClock.Now - _fadeStartedAt) / _fade.DurationMs, 0d, 1d);

    // The track's own gain from its fade: rises during a fade in, falls during a fade out.
    public float Gain => _fade == null ? 1f : _fade.FadesIn ? FadeProgress : 1f - FadeProgress;

    internal void SetFade(FadeState fade)
    {
        _fade = fade;
        _fadeStartedAt = AudioClock.Now;
    }

    internal void StopIn(double ms) => _stopAt = Math.Min(_stopAt, AudioClock.Now + ms);
}

public class SingleTrackChannel : AudioChannel
{
    private readonly List<AudioTrack> _tracks = [];
    private int _nextId = 1;

    // Tracks still playing (or still fading out), oldest first.
    public IReadOnlyList<AudioTrack> Tracks
    {
        get
        {
            lock (_tracks)
                return Live().ToList();
        }
    }

    public AudioTrack Current => Tracks.LastOrDefault(t => !t.Stopping);

    public int PlayTrack(string path, AudioMode mode, AudioState state, FadeState fade)
    {
        lock (_tracks)
        {
            if (state == AudioState.Continue)
            {
                var running = Live().LastOrDefault(t => !t.Stopping && t.Path == path);
                if (running != null)
                    return running.Id;
            }
            var track = new AudioTrack(_nextId++, path, mode, fade);
            _tracks.Add(track);
            return track.Id;
        }
    }

    public void SetFadeTrack(int id, FadeState fade)
    {
        lock (_tracks)
            Find(id)?.SetFade(fade);
    }

    public void StopTrackIn(int id, int ms)
    {
        lock (_tracks)
            Find(id)?.StopIn(ms);
    }

    public void StopTrack(int id) => StopTrackIn(id, 0);

    // Cross-fades from whatever plays now to the given file, looped, over the given seconds.
    public void FadeTo(string path, float seconds)
    {
        lock (_tracks)
        {
            if (Live().LastOrDefault(t => !t.Stopping)?.Path == path)
                return;
            int ms = (int)(seconds * 1000f);
            foreach (var track in Live().Where(t => !t.Stopping))
            {
                track.SetFade(FadeState.Out(ms));
                track.StopIn(ms);
            }
            PlayTrack(path, AudioMode.Loop, AudioState.Restart, FadeState.In(ms));
        }
    }

    // Drops finished tracks; callers hold the lock.
    private List<AudioTrack> Live()
    {
        _tracks.RemoveAll(t => !t.Playing);
        return _tracks;
    }

    private AudioTrack Find(int id) => Live().FirstOrDefault(t => t.Id == id);

    internal override void StopAll()
    {
        lock (_tracks)
            _tracks.Clear();
    }
}
