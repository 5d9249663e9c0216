/*
 * Owns a single process-wide audio engine with music, raid and effects channels, and rebuilds the
 * whole set when the output device changes. Init builds the first set and a device monitor, Start
 * starts the engine and then the monitor, and Stop disposes the engine and shuts the monitor down.
 * Every lifecycle change runs under one lock. Readers take a Volatile snapshot of the current set
 * without locking. On a device change, Restart builds, primes and starts a replacement before
 * publishing it.
 */
using System;
using System.Threading;
using Alloy.Audio;
using RenlaLio.State;
using RenlaLio.Utils;
using Microsoft.Extensions.Logging;

namespace RenlaLio;

public static class Audio
{
    /// <summary>
    /// Groups an engine with the three channels it created. Disposing the record stops the engine,
    /// and a whole set can be swapped with one reference write.
    /// </summary>
    private sealed record PlaybackState(
        AudioEngine Engine,
        SingleTrackChannel Music,
        SingleTrackChannel Raid,
        SfxChannel Sfx) : IDisposable
    {
        public void Dispose() => Engine.TryStopAndDispose();
    }

    private static readonly object Lifecycle = new();
    /// <summary>
    /// Always replaced as a whole and never mutated, so a single snapshot never mixes channels from
    /// two engines.
    /// </summary>
    private static PlaybackState? _state;
    private static AudioDeviceMonitor? _deviceMonitor;
    private static ILoggerFactory? _logFactory;
    private static string? _localPath;
    /// <summary>
    /// Lets Restart ignore device changes that arrive before Start or after Stop.
    /// </summary>
    private static bool _started;

    private const string DefaultMusic = "Music/sorc.ogg";

    public static SingleTrackChannel? MusicChannel => Volatile.Read(ref _state)?.Music;
    public static SingleTrackChannel? RaidChannel => Volatile.Read(ref _state)?.Raid;
    public static SfxChannel? SfxChannel => Volatile.Read(ref _state)?.Sfx;

    public static void Init(ILoggerFactory logFactory, string localPath)
    {
        lock (Lifecycle)
        {
            if (_state is not null)
            {
                throw new InvalidOperationException("Audio is already initialized.");
            }

            _logFactory = logFactory;
            _localPath = localPath;
            Volatile.Write(ref _state, CreateState());
            // The second callback disposes whichever engine is current when it runs, the third
            // rebuilds through Restart, and the fourth only logs monitor failures.
            _deviceMonitor = new AudioDeviceMonitor(
                GetDefaultDevice,
                () => Volatile.Read(ref _state)!.Engine.TryStopAndDispose(),
                Restart,
                ex => Program.WriteDebugLog("Audio", $"Endpoint monitor failed; existing engine retained: {ex}"),
                1000);
        }
    }

    public static void Start()
    {
        lock (Lifecycle)
        {
            if (_started)
            {
                return;
            }

            _state!.Engine.Start();
            _started = true;
            _deviceMonitor!.Start();
        }
    }

    public static void Stop()
    {
        PlaybackState? state;
        AudioDeviceMonitor? monitor;
        // The stop is requested under the lock, and clearing _started makes a concurrent Restart
        // return early. The wait happens outside the lock, because Restart takes the same lock and
        // a monitor blocked there could never finish.
        lock (Lifecycle)
        {
            _started = false;
            state = _state;
            monitor = _deviceMonitor;
            monitor?.RequestStop();
        }

        state?.Engine.StopAndDispose();
        if (monitor is not null && !monitor.WaitForStop(TimeSpan.FromSeconds(5)))
        {
            Program.WriteDebugLog("Audio", "Endpoint monitor did not stop within five seconds; no replacement will be started.");
        }
    }
    
    public static void SetMasterVolume(float volume)
    {
        Volatile.Read(ref _state)?.Engine.SetMasterVolume(volume);
    }

    public static void Update(double timeMs)
    {
       
    }

    public static void ApplySavedVolumes() => ApplySavedVolumes(Volatile.Read(ref _state));

    private static PlaybackState CreateState()
    {
        var engine = new AudioEngine(_logFactory, _localPath!);
        return new PlaybackState(engine, engine.CreateSingleTrackChannel(), engine.CreateSingleTrackChannel(), engine.CreateSfxChannel());
    }

    private static void ApplySavedVolumes(PlaybackState? state)
    {
        if (state is null)
        {
            return;
        }

        state.Engine.SetMasterVolume(Settings.GetMasterVolume());
        state.Music.SetVolume(Settings.GetMusicVolume());
        // The raid channel reuses the music volume setting.
        state.Raid.SetVolume(Settings.GetMusicVolume());
        state.Sfx.SetVolume(Settings.GetSfxVolume());
    }

    private static void Restart(string endpoint)
    {
        lock (Lifecycle)
        {
            if (!_started)
            {
                return;
            }

            // If create, prepare or start throws, the candidate is disposed and the exception
            // propagates, so _state keeps the previous set.
            AudioPlaybackTransition.PrepareAndPublish(
                CreateState,
                state =>
                {
                    ApplySavedVolumes(state);
                    state.Music.FadeTo(DefaultMusic, 0.25f);
                    state.Sfx.Play(SoundUtils.NormalizeEffectPath("button_click"));
                },
                state => state.Engine.Start(),
                state => Volatile.Write(ref _state, state));
        }

        // Reached only after a replacement is published; an early return or a thrown transition
        // skips it.
        Program.WriteDebugLog("Audio", $"Audio device restarted. Default device: '{endpoint ?? "<null>"}'");
    }

    /// <summary>
    /// Tries the all-devices default specifier first, then the plain default, and returns an empty
    /// string when both are null.
    /// </summary>
    private static string GetDefaultDevice() =>
        OpenTK.Audio.OpenAL.ALC.ALC.GetString(
            OpenTK.Audio.OpenAL.ALCDevice.Null,
            OpenTK.Audio.OpenAL.ALC.StringName.DefaultAllDevicesSpecifier) ??
        OpenTK.Audio.OpenAL.ALC.ALC.GetString(
            OpenTK.Audio.OpenAL.ALCDevice.Null,
            OpenTK.Audio.OpenAL.ALC.StringName.DefaultDeviceSpecifier) ??
        string.Empty;
}
