/*
 * Turns server chat replies that begin with a fixed marker into static exaltation status that the
 * rest of the game reads. RequestStatus sends the "/exaltations" chat command. TryHandleText
 * receives the reply and chooses a parser from the first pipe-separated field: "v3", then "v2",
 * then the legacy layout. Each parser that accepts its input overwrites every property and
 * rebuilds the arena list. It then increments Version so readers can notice new data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using Microsoft.Extensions.Logging;

namespace RenlaLio.Game.Components.Exaltations;

public static class ExaltationState
{
    private const string Prefix = "__exaltations__|";
    private static readonly List<ArenaExaltationInfo> _arenas = [];

    public static IReadOnlyList<ArenaExaltationInfo> Arenas => _arenas;
    public static string Result { get; private set; } = "";
    public static ushort ClassType { get; private set; }
    public static string ClassName { get; private set; } = "Current Class";
    public static int VoidEntityKills { get; private set; }
    public static int Version { get; private set; }

    public static void RequestStatus() => SendCommand("/exaltations");

    /// <summary>
    /// Returns true for any prefixed text, even when the legacy parser rejects it as too short, so
    /// the message counts as consumed; false only for null, blank or unprefixed text.
    /// </summary>
    public static bool TryHandleText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        var parts = text[Prefix.Length..].Split('|');
        if (parts.Length > 0 && string.Equals(parts[0], "v3", StringComparison.OrdinalIgnoreCase))
        {
            ParseV3(parts);
            return true;
        }

        if (parts.Length > 0 && string.Equals(parts[0], "v2", StringComparison.OrdinalIgnoreCase))
        {
            ParseV2(parts);
            return true;
        }

        ParseLegacy(parts);
        return true;
    }

    private static void ParseV3(string[] parts)
    {
        Result = parts.Length > 1 ? parts[1] : "";
        // A missing or unparseable class type becomes 0, a blank class name becomes "Current
        // Class", and negative kill counts clamp to 0.
        ClassType = parts.Length > 2 && ushort.TryParse(parts[2], out var classType) ? classType : (ushort)0;
        ClassName = parts.Length > 3 && !string.IsNullOrWhiteSpace(parts[3]) ? parts[3] : "Current Class";
        VoidEntityKills = parts.Length > 4 && int.TryParse(parts[4], out var voidKills) ? Math.Max(0, voidKills) : 0;
        ParseArenaRows(parts.Length > 5 ? parts[5] : "");
        Version++;
    }

    private static void ParseV2(string[] parts)
    {
        Result = parts.Length > 1 ? parts[1] : "";
        // v2 carries no class or kill data, so these reset to defaults rather than keeping values
        // from an earlier v3 message.
        ClassType = 0;
        ClassName = "Current Class";
        VoidEntityKills = 0;
        ParseArenaRows(parts.Length > 2 ? parts[2] : "");
        Version++;
    }

    private static void ParseArenaRows(string payload)
    {
        // The list is cleared first, so an empty payload leaves no arenas.
        _arenas.Clear();
        foreach (var rawRow in payload.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = rawRow.Split('^');
            // Rows read "id^name^stat^wave^percent^thresholds". Rows with fewer than six fields
            // are skipped, and an unparseable wave or percent becomes 0 because TryParse writes 0
            // on failure.
            if (fields.Length < 6) continue;

            int.TryParse(fields[3], out var highestWave);
            int.TryParse(fields[4], out var percent);
            _arenas.Add(new ArenaExaltationInfo(
                fields[0],
                fields[1],
                fields[2],
                Math.Max(0, highestWave),
                Math.Max(0, percent),
                ParseThresholds(fields[5])));
        }
    }

    private static void ParseLegacy(string[] parts)
    {
        // The layout used is kills at index 0, wave at 2, result at 4, thresholds at 5, stat at 6,
        // and id at 7 (also used as the name). Shorter messages leave all state and Version
        // unchanged.
        if (parts.Length < 8) return;
        _ = int.TryParse(parts[0], out var voidKills);
        _ = int.TryParse(parts[2], out var highestWave);
        Result = parts[4];
        ClassType = 0;
        ClassName = "Current Class";
        VoidEntityKills = Math.Max(0, voidKills);
        _arenas.Clear();
        // For example, wave 17 with the default thresholds 5,10,15,20,25 gives a percent of
        // 5+10+15 = 30.
        var thresholds = ParseThresholds(parts[5]);
        // The legacy message carries no percent: each milestone reached adds its wave number, as the window shows it.
        _arenas.Add(new ArenaExaltationInfo(parts[7], parts[7], parts[6], Math.Max(0, highestWave), thresholds.Where(threshold => highestWave >= threshold).Sum(), thresholds));
        Version++;
    }

    private static int[] ParseThresholds(string raw)
    {
        var values = new List<int>();
        foreach (var value in (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(value, out var threshold) && threshold > 0)
                values.Add(threshold);
        }
        // Only positive integers are kept, so "0, x, 12" yields [12]. If nothing survives, the
        // default five thresholds are returned.
        return values.Count > 0 ? values.ToArray() : [5, 10, 15, 20, 25];
    }

    private static void SendCommand(string command)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}

public sealed record ArenaExaltationInfo(
    string Id,
    string Name,
    string Stat,
    int HighestWave,
    int Percent,
    int[] Thresholds);
