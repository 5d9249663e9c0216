/*
 * Plays raid music on a dedicated channel while a raid snapshot is active and no legion encounter
 * is. The cue is chosen from the stage, area name and act, and the regular music channel is muted
 * while a cue plays. Update is polled; Reset stops the track and restores music volume.
 */
using Alloy.Audio;
using RenlaLio.State;

namespace RenlaLio.Game;

public static class RaidSoundtrack
{
    private static SingleTrackChannel? _channel;
    private static string? _cue;
    private static int _track;
    private static float _gain = -1;

    public static void Update()
    {
        if (Audio.RaidChannel is null || Audio.MusicChannel is null) return;
        // A new channel makes the stored track handle meaningless, so all tracking state restarts.
        if (!ReferenceEquals(_channel, Audio.RaidChannel))
        {
            _channel = Audio.RaidChannel;
            _cue = null;
            _track = 0;
            _gain = -1;
        }
        var state = RaidEncounterState.Active && !LegionEncounterState.Active ? RaidEncounterState.Snapshot : null;
        string? cue = state is null ? null :
            state.Stage is "Death" or "Victory" ? "dawn" :
            state.Name.Contains("Sanctuary") ? (state.PhaseIndex == 2 ? "exaltation" : "audience") :
            state.Act == 1 ? "bridge" : state.Act == 2 ? "archives" : "court";
        // On a cue change, the old track fades out over 1200 ms while the new one fades in over
        // 1400 ms.
        if (cue != _cue)
        {
            if (_track > 0)
            {
                _channel.SetFadeTrack(_track, FadeState.Out(1200));
                _channel.StopTrackIn(_track, 1200);
            }
            _track = cue is null ? 0 : _channel.PlayTrack($"Music/raid_{cue}.wav", AudioMode.Play, AudioState.Continue, FadeState.In(1400));
            _cue = cue;
            _gain = -1;
        }
        float target = Settings.GetMusicVolume() * (RaidEncounterState.IsIntro ? .28f : .65f);
        // A gain of -1 forces volumes to be reapplied after a cue change or reset.
        if (_gain == target) return;
        _gain = target;
        Audio.MusicChannel.SetVolume(cue is null ? Settings.GetMusicVolume() : 0);
        _channel.SetVolume(target);
    }

    public static void Reset()
    {
        if (_channel is not null && _track > 0) _channel.StopTrack(_track);
        _cue = null;
        _track = 0;
        _gain = -1;
        Audio.MusicChannel?.SetVolume(Settings.GetMusicVolume());
    }
}
