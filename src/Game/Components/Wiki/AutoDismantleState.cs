/*
 * Keeps a client copy of the server's blocked-item list as a set of names and a set of object
 * types, rebuilt in full from each reply envelope. Commands go out as chat text packets: a
 * one-time status request and a per-item toggle. IsBlocked and Toggle both try to resolve a name
 * to an object type through the object library first. Version rises with each received payload.
 */
using System;
using System.Collections.Generic;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.Wiki;

// Server owns the auto-dismantle item list. The client asks once, toggles the
// server-side entry for the selected item, and refreshes Wiki from the same payload.
public static class AutoDismantleState
{
    private const string Prefix = "__autodismantle__|";
    private static readonly HashSet<string> BlockedItems = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<ushort> BlockedTypes = [];
    /// <summary>
    /// Set before sending, so a lost reply is never re-requested, because nothing shown here resets
    /// it.
    /// </summary>
    private static bool _requested;

    public static int Version { get; private set; }

    public static void RequestStatusOnce()
    {
        if (_requested) return;
        _requested = true;
        SendCommand("/autodismantlestatus");
    }

    public static bool IsBlocked(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName)) return false;
        // A name that resolves to a type matches by type or by exact name, ignoring case; an
        // unresolved name matches only the name set.
        return TryGetItemType(itemName, out ushort type)
            ? BlockedTypes.Contains(type) || BlockedItems.Contains(itemName)
            : BlockedItems.Contains(itemName);
    }

    public static void Toggle(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName)) return;
        // Send the object type when it is known, otherwise the name as given.
        SendCommand(TryGetItemType(itemName, out ushort type)
            ? $"/autodismantle {type}"
            : "/autodismantle " + itemName);
    }

    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // Fields are split on '|'. Field 2 holds ';'-separated, URL-escaped names and field 3
        // holds comma-separated type numbers; fields 0 and 1 are not read. Example:
        // "x|y|Sword%20A;Bow|12,abc" blocks "Sword A", "Bow" and type 12, and skips "abc".
        string[] parts = text[Prefix.Length..].Split('|', StringSplitOptions.None);
        // Both sets are cleared first, so a payload with missing fields empties the list.
        BlockedItems.Clear();
        BlockedTypes.Clear();
        if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]))
            foreach (string item in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string value = Uri.UnescapeDataString(item);
                if (!string.IsNullOrWhiteSpace(value)) BlockedItems.Add(value);
            }
        if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3]))
            foreach (string item in parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (ushort.TryParse(item, out ushort type)) BlockedTypes.Add(type);
        Version++;
        return true;
    }

    private static bool TryGetItemType(string itemName, out ushort type)
    {
        type = 0;
        // Fast path: object id.
        if (ObjectLibrary.IdToObjectType.TryGetValue(itemName, out type)
            && ObjectLibrary.TypeToItem.ContainsKey(type)) return true;

        // Fallback: match the display name or object id of the loaded item descriptions.
        foreach (var pair in ObjectLibrary.TypeToItem)
        {
            ItemDesc item = pair.Value;
            if (string.Equals(item.DisplayName, itemName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.ObjectId, itemName, StringComparison.OrdinalIgnoreCase))
            {
                type = pair.Key;
                return true;
            }
        }
        return false;
    }

    private static void SendCommand(string command)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}
