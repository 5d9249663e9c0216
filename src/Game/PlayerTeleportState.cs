/*
 * Parses teleport notices of the form id|cooldown|protection after a fixed prefix. It keeps one
 * record of the player object, the arrival time and both durations in milliseconds. The static
 * wrapper feeds it the local player and the current time, and queries answer only for that same
 * object.
 */
using System;
using System.Globalization;

namespace RenlaLio.Game;

public sealed class PlayerTeleportClock
{
    public const string Prefix = "__player_teleport__|";
    private object? _owner;
    private double _at;
    private int _cooldown;
    private int _protection;

    public void Reset()
    {
        _owner = null;
        _at = 0;
        _cooldown = _protection = 0;
    }

    /// <summary>
    /// Returns true whenever the prefix matches, even when the notice is dropped, so the text
    /// counts as handled.
    /// </summary>
    public bool Receive(string? text, object? player, int playerId, double now)
    {
        if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        if (player == null || !double.IsFinite(now) || now < 0) return true;
        var fields = text[Prefix.Length..].Split('|');
        // Needs exactly three fields: the matching id, a digits-only cooldown up to 5000, and
        // protection up to 1500 that is not above the cooldown. Any failure keeps the old record.
        if (fields.Length != 3
            || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            || id != playerId
            || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var cooldown)
            || cooldown is < 0 or > 5000
            || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var protection)
            || protection is < 0 or > 1500
            || protection > cooldown) return true;
        _owner = player;
        _at = now;
        _cooldown = cooldown;
        _protection = protection;
        return true;
    }

    public bool IsFiringBlocked(object? player, double now)
    {
        return _owner == player && player != null && double.IsFinite(now)
            && now >= _at && now - _at < _protection;
    }

    public int Remaining(object? player, double now)
    {
        if (_owner != player || player == null || !double.IsFinite(now)) return 0;
        // A cooldown of 3000 queried 1200.4 ms later gives ceiling(1799.6) = 1800. Times before
        // _at count as zero elapsed.
        return (int)Math.Clamp(Math.Ceiling(_cooldown - Math.Max(0, now - _at)), 0, 5000);
    }
}

public static class PlayerTeleportStatus
{
    private static readonly PlayerTeleportClock Clock = new();

    public static void Reset() => Clock.Reset();
    public static bool IsFiringBlocked(object? player, double now) => Clock.IsFiringBlocked(player, now);
    public static int Remaining(object? player, double now) => Clock.Remaining(player, now);
    public static bool TryHandleText(string? text)
    {
        return Clock.Receive(text, Map.LocalPlayer, Map.LocalPlayer?.ObjectId ?? 0, Main.GetTime());
    }
}
