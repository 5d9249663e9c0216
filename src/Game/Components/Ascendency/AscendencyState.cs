/*
 * Holds the latest ascendency status from the server, with a Version counter that windows compare
 * to notice changes. Requests go out as chat text packets. Replies come back as text with a fixed
 * prefix followed by JSON.
 */
using System.Text.Json;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using Common.Game;

namespace RenlaLio.Game.Components.Ascendency;

public static class AscendencyState
{
    public static AscendencyStatus Status { get; private set; }
    public static int Version { get; private set; }

    public static void Reset()
    {
        Status = null;
        // Bumping Version here makes any watcher redraw, for example into its loading state.
        Version++;
    }

    public static void Request() => Send("/ascendency");

    public static void Select(string id) => Send("/ascendency " + id);

    private static void Send(string text)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = text;
        Client.QueuePacket(packet);
    }

    public static bool TryHandleText(string text)
    {
        // A null text or any text without the prefix returns false.
        if (text?.StartsWith("__ascendency__|", StringComparison.Ordinal) != true) return false;
        try
        {
            Status = JsonSerializer.Deserialize<AscendencyStatus>(text["__ascendency__|".Length..]);
            Version++;
        }
        catch (JsonException) { }
        return true;
    }
}
