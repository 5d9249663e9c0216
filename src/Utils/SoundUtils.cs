/*
 * Plays interface sound effects and turns loose sound names into playable paths under Effects/.
 * NormalizeEffectPath strips known folder prefixes and any .wav or .ogg extension, then maps alias
 * names through ResolveAlias and re-adds the Effects/ prefix. PreferExistingExtension then picks
 * .wav when that file exists under Content/Sound, otherwise .ogg. The dialogue tick keeps its last
 * play time in static state to rate-limit itself. Both players skip playback silently when there
 * is no effects channel.
 */
namespace RenlaLio.Utils;

public static class SoundUtils
{
    /// <summary>
    /// Starts far in the past so the first call passes the 90-unit gap check.
    /// </summary>
    private static double _lastDialogueTickAt = -1000;

    /// <summary>Short typewriter-style tick for NPC dialogue typing (rate-limited).</summary>
    public static void PlayDialogueTick()
    {
        double now = Main.GetTime();
        // The time is recorded only when a tick plays, so skipped calls do not extend the wait:
        // with a tick at 1000, a call at 1050 is dropped and one at 1095 plays.
        if (now - _lastDialogueTickAt < 90)
            return;
        _lastDialogueTickAt = now;
        // This fixed path does not go through NormalizeEffectPath, so it always requests the .wav
        // file.
        Audio.SfxChannel?.Play("Effects/dialogue_tick.wav");
    }

    /// <summary>Plays the default UI click.</summary>
    public static void PlayButtonClick()
    {
        Audio.SfxChannel?.Play(NormalizeEffectPath("button_click"));
    }

    /// <summary>Normalizes a canon sound name to an Effects/-prefixed path for WAV/OGG playback.</summary>
    public static string NormalizeEffectPath(string sound)
    {
        // Null, empty or whitespace-only names give null instead of a path.
        if (string.IsNullOrWhiteSpace(sound))
            return null;

        // Backslashes become forward slashes so the prefix checks and alias names match
        // Windows-style input.
        sound = sound.Trim().Replace('\\', '/');

        // The prefixes are stripped in this order, each at most once, so
        // "Content/Sound/Effects/x.ogg" reduces to "x".
        if (sound.StartsWith("Content/Sound/", StringComparison.OrdinalIgnoreCase))
            sound = sound.Substring("Content/Sound/".Length);

        if (sound.StartsWith("Sound/", StringComparison.OrdinalIgnoreCase))
            sound = sound.Substring("Sound/".Length);

        if (sound.StartsWith("Effects/", StringComparison.OrdinalIgnoreCase))
            sound = sound.Substring("Effects/".Length);

        if (sound.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
            sound.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four-character extension so aliases match bare names and the extension can
            // be chosen again later.
            sound = sound[..^4];
        }

        sound = ResolveAlias(sound);

        // Adds the prefix only when it is missing, so the result never carries it twice.
        if (!sound.StartsWith("Effects/", StringComparison.OrdinalIgnoreCase))
            sound = "Effects/" + sound;

        // For example, "Sound\weapon\bow.ogg" becomes "weapon/bow", then alias "arrowShoot", then
        // "Effects/arrowShoot.wav" if that file exists, else "Effects/arrowShoot.ogg".
        sound = PreferExistingExtension(sound);
        return sound;
    }

    /// <summary>
    /// Exact, case-insensitive matches against the bare name; several names can share one target,
    /// and any name not listed comes back unchanged.
    /// </summary>
    private static string ResolveAlias(string sound)
    {
        // Weapon sounds.
        if (sound.Equals("weapon/magic", StringComparison.OrdinalIgnoreCase) ||
            sound.Equals("weapon/wand", StringComparison.OrdinalIgnoreCase))
            return "magicShoot";
        if (sound.Equals("weapon/bow", StringComparison.OrdinalIgnoreCase))
            return "arrowShoot";
        if (sound.Equals("weapon/sword", StringComparison.OrdinalIgnoreCase))
            return "bladeSwing";
        if (sound.Equals("weapon/dagger", StringComparison.OrdinalIgnoreCase))
            return "daggerSwing";
        if (sound.Equals("weapon/katana", StringComparison.OrdinalIgnoreCase))
            return "bladeSwing";

        // Loot drop cue.
        if (sound.Equals("fanfare_death", StringComparison.OrdinalIgnoreCase))
            return "loot_appears";

        if (sound.Equals("spell/heal_nova", StringComparison.OrdinalIgnoreCase))
            return "033_heal_nova";

        if (sound.Equals("monster/archdemon_hit", StringComparison.OrdinalIgnoreCase))
            return "monster/demons_hit";
        if (sound.Equals("monster/archdemon_death", StringComparison.OrdinalIgnoreCase))
            return "monster/demons_death";
        if (sound.Equals("player/assassin_hit", StringComparison.OrdinalIgnoreCase) ||
            sound.Equals("player/trickster_hit", StringComparison.OrdinalIgnoreCase))
            return "player/rogue_hit";
        if (sound.Equals("player/assassin_death", StringComparison.OrdinalIgnoreCase) ||
            sound.Equals("player/trickster_death", StringComparison.OrdinalIgnoreCase))
            return "player/rogue_death";
        if (sound.Equals("player/huntress_hit", StringComparison.OrdinalIgnoreCase))
            return "player/archer_hit";
        if (sound.Equals("player/huntress_death", StringComparison.OrdinalIgnoreCase))
            return "player/archer_death";
        if (sound.Equals("player/sorcerer_hit", StringComparison.OrdinalIgnoreCase))
            return "player/priest_hit";
        if (sound.Equals("player/sorcerer_death", StringComparison.OrdinalIgnoreCase))
            return "player/priest_death";
        if (sound.Equals("player/necromancer_hit", StringComparison.OrdinalIgnoreCase))
            return "player/wizard_hit";
        if (sound.Equals("player/necromancer_death", StringComparison.OrdinalIgnoreCase))
            return "player/wizard_death";

        return sound;
    }

    /// <summary>
    /// Prefers .wav when it exists on disk; .ogg is returned without any existence check.
    /// </summary>
    private static string PreferExistingExtension(string sound)
    {
        string soundRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Sound");
        string wav = sound + ".wav";
        string ogg = sound + ".ogg";

        // Slashes are converted to the OS separator only for the disk check; the returned path
        // keeps forward slashes.
        if (File.Exists(Path.Combine(soundRoot, wav.Replace('/', Path.DirectorySeparatorChar))))
            return wav;

        return ogg;
    }
}
