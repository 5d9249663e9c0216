/*
 * Sends potion storage commands to the server as player chat text and parses replies that arrive
 * as prefixed text lines. Only one command is in flight at a time: sending sets Pending, and a
 * parsed reply or an eight-second timeout in Tick clears it. Every send, reply and timeout bumps
 * Version, which the window polls each frame to decide when to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.PotionStorage;

public static class PotionStorageState
{
    private const string Prefix = "__potion_storage__|";
    public static int Version { get; private set; }
    public static bool Pending { get; private set; }
    public static string Result { get; private set; } = "";
    public static PotionStorageEntry[] Entries { get; private set; } = Array.Empty<PotionStorageEntry>();
    /// <summary>
    /// Tick time of the last send, which Tick measures the timeout from.
    /// </summary>
    private static long _sentAt;
    public static void RequestStatus() => SendCommand("/potionstorage");
    public static void Sell(string key) => SendCommand("/potionsell " + key);
    public static void SellAll(string key) => SendCommand("/potionsellall " + key);
    public static void Max(string key) => SendCommand("/potionmax " + key);
    public static void Store(byte slotId) => SendCommand("/potionstore " + slotId);
    public static bool TryWithdraw(PotionStorageEntry entry)
    {
        // Returns false when nothing is sent, so callers can tell a refused withdraw from a sent
        // one.
        if (entry.Count <= 0 || Pending) return false;
        SendCommand("/potionwithdraw " + entry.Key);
        return true;
    }
    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // Reply layout after the prefix is a result code, '|', then ';'-separated entries of eight
        // '^'-separated fields: key, name, count, capacity, sell fame, needed, stat, greater.
        string[] parts = text[Prefix.Length..].Split('|');
        // A reply with no entry section is still consumed, but Pending, Result and Entries stay as
        // they were.
        if (parts.Length < 2) return true;
        Result = parts[0];
        Pending = false;
        List<PotionStorageEntry> entries = new();
        foreach (string part in parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] values = part.Split('^');
            if (values.Length < 8) continue;
            // Unparsable numbers become 0 and an unparsable flag false; the clamps below then keep
            // values non-negative and capacity at least 1, so a capacity field of "abc" shows as
            // 1.
            int.TryParse(values[2], out int count);
            int.TryParse(values[3], out int capacity);
            int.TryParse(values[4], out int sellFame);
            int.TryParse(values[5], out int needed);
            bool.TryParse(values[7], out bool greater);
            entries.Add(new PotionStorageEntry(values[0], values[1], Math.Max(0, count), Math.Max(1, capacity),
                Math.Max(0, sellFame), Math.Max(0, needed), values[6], greater));
        }
        Entries = entries.ToArray();
        Version++;
        return true;
    }
    private static void SendCommand(string command)
    {
        // Commands issued while one is pending are dropped silently.
        if (Pending) return;
        Pending = true;
        _sentAt = Environment.TickCount64;
        Version++;
        PlayerText packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
    public static void Tick()
    {
        // Measured in TickCount64 milliseconds, and only checked when something calls Tick.
        if (Pending && Environment.TickCount64 - _sentAt >= 8000) { Pending = false; Result = "timeout"; Version++; }
    }
}
