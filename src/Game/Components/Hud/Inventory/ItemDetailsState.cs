/*
 * Tracks one outstanding item-details request to the game server and its reply. Request records
 * the owner, slot and type, issues a new token and sends all four as a chat command packet.
 * Receive claims server text that carries the prefix and parses the JSON body into Details. It
 * keeps the result only when the token, owner, slot and type all match the pending request.
 * Invalidate drops the pending request by its token.
 */
using System;
using System.Text.Json;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using static System.FormattableString;

namespace RenlaLio.Game.Components.Hud.Inventory;

public static class ItemDetailsState
{
    private const string Prefix = "__item_details__|";
    private static long _sequence;
    private static int _owner;
    private static int _slot;
    private static ushort _type;

    public sealed class Details
    {
        public long Token { get; set; }
        public int OwnerId { get; set; }
        public int Slot { get; set; }
        public ushort ItemType { get; set; }
        public string? InstanceId { get; set; }
        public long TypeSerial { get; set; }
        public int KeyEnchantLevel { get; set; }
        public int KeyEnchantAffix { get; set; }
        public bool Quarantined { get; set; }
        public string? Dropper { get; set; }
        public DateTime? DroppedAt { get; set; }
        public string? Enemy { get; set; }
        public string? World { get; set; }
    }

    public static long PendingToken { get; private set; }
    public static Details? Current { get; private set; }

    public static long Request(int owner, int slot, ushort type)
    {
        Current = null;
        // Tokens count up from 1, so 0 means no pending request. A new request replaces any
        // earlier one and clears its result.
        PendingToken = ++_sequence;
        _owner = owner; _slot = slot; _type = type;
        PlayerText packet = BasePacket<PlayerText>.CreatePacket();
        // Invariant formatting keeps the numbers culture-neutral in the command text.
        packet.Text = Invariant($"/itemdetails {PendingToken} {owner} {slot} {type}");
        Client.QueuePacket(packet);
        return PendingToken;
    }

    public static void Invalidate(long token)
    {
        // Only the pending token clears the state; a zero or stale token is ignored.
        if (token == 0 || PendingToken != token) return;
        PendingToken = 0;
        Current = null;
    }

    public static bool Receive(string? text)
    {
        // Returns true for any prefixed text, even when the JSON is malformed or the reply is
        // stale; all other text returns false.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            var body = text[Prefix.Length..];
            var details = JsonSerializer.Deserialize<Details>(body);
            // Replies for an older token or another slot are dropped, so Current never holds
            // details for a different item.
            if (PendingToken > 0 && details is not null && details.Token == PendingToken &&
                details.OwnerId == _owner && details.Slot == _slot && details.ItemType == _type)
                Current = details;
        }
        catch (JsonException) { }
        return true;
    }
}
