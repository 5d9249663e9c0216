/*
 * Keeps the client-side key shop state by sending text commands to the server and reading replies
 * that start with "__keyshop__|" into a Status snapshot. RequestStatus, Buy and Enchant set
 * Pending and send a command, and TryHandleText clears Pending when a reply is parsed. Tick must
 * be called repeatedly: it drops a request after 8000 ms without a reply and finishes the enchant
 * roll animation after RollDurationMs. Every change increments Version, so readers can tell when
 * the shared static state has changed.
 */
using System;
using System.Text.Json;
using System.Linq;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.KeyShop;

public static class KeyShopState
{
    private static long _pendingSince, _rollStarted;
    public const int RollDurationMs = 4300;
    private static bool _rolling; private static string? _lastRollId;
    public static bool Pending { get; private set; }
    public static OwnedDungeonKey? RollingKey { get; private set; }
    public static int RollingLevel { get; private set; }
    public static KeyRollResult? Revealed { get; private set; }
    public static bool IsAnimating => _rolling;
    public static bool Busy => Pending || _rolling;
    public static long RollElapsedMs => Environment.TickCount64 - _rollStarted;
    /// <summary>
    /// For example, 2150 ms into a roll gives 0.5, and anything past 4300 ms stays at 1.
    /// </summary>
    public static float RollProgress => Math.Clamp(RollElapsedMs / (float)RollDurationMs, 0, 1);
    /// Synchronize revealed dots with the spinning preview so overview and details cannot disagree.
    public static int RevealCount(long elapsedMs, bool hasResult) => !hasResult ? 0 : elapsedMs < 1250 ? 0 : elapsedMs < 2450 ? 1 : elapsedMs < 3650 ? 2 : 3;
    /// <summary>
    /// Stays 0 while a reply is still pending. For example, 2500 ms into a roll with a result falls
    /// between 2450 and 3650, so two stats are shown.
    /// </summary>
    public static int RevealedStats => RevealCount(RollElapsedMs, !Pending && Current.Roll != null);
    public static void Tick()
    {
        // After a timeout the token is cleared, so Buy and Enchant refuse to act until a new
        // status reply brings a token.
        if (Pending && Environment.TickCount64 - _pendingSince >= 8000)
        {
            Pending = false;
            _rolling = false;
            Current.Token = "";
            Current.Result = "No response. Refresh shop status before trying again.";
            Version++;
        }
        // The roll is revealed only once the reply has arrived and the full animation time has
        // passed, whichever comes last.
        if (_rolling && !Pending && RollProgress >= 1)
        {
            _rolling = false;
            Revealed = Current.Roll;
            Version++;
        }
    }
    public static int Version { get; private set; }
    public sealed class Status
    {
        public bool HasBackpack { get; set; }
        public KeyInventorySlot[] Inventory { get; set; } = Array.Empty<KeyInventorySlot>();
        public string Token { get; set; } = "";
        public string Result { get; set; } = "";
        public string PurchasedLocation { get; set; } = "";
        public KeyShopOffer[] Offers { get; set; } = Array.Empty<KeyShopOffer>();
        public OwnedDungeonKey[] Keys { get; set; } = Array.Empty<OwnedDungeonKey>();
        public KeyEnchantTier[] Tiers { get; set; } = Array.Empty<KeyEnchantTier>();
        public KeyRollResult? Roll { get; set; }
        public uint Fame { get; set; }
        public bool Access { get; set; }
    }

    public static Status Current { get; private set; } = new();

    public static void RequestStatus()
    {
        // Replacing the snapshot also drops the old token, which blocks purchases until the server
        // answers.
        Current = new();
        _rolling = false; Revealed = null;
        Pending = true; _pendingSince = Environment.TickCount64;
        Version++;
        Send("/keyshop");
    }

    public static void Buy(KeyShopOffer offer)
    {
        // Buying needs an idle shop, access, enough fame and a token from the last status reply.
        if (Busy || !Current.Access || Current.Fame < offer.Price || string.IsNullOrEmpty(Current.Token)) return;
        Pending = true;
        _pendingSince = Environment.TickCount64;
        Version++;
        Send($"/keybuy {Current.Token} {offer.Id}");
    }

    public static void Enchant(OwnedDungeonKey key)
    {
        if (Busy || !Current.Access || key.Price == 0 || Current.Fame < key.Price || string.IsNullOrEmpty(Current.Token) ||
            !key.Location.StartsWith("inventory:", StringComparison.Ordinal) || key.Level is < 0 or > 5) return;
        // The animation starts before the reply arrives. Level 0 is previewed as level 1, and any
        // level outside 0 to 5 has already been rejected.
        _rolling = true; _rollStarted = Environment.TickCount64; RollingKey = key; RollingLevel=Math.Max(1, key.Level); Revealed = null;
        Pending = true; _pendingSince = Environment.TickCount64;
        Version++; Send($"/keyenchant {Current.Token} {key.Location}");
    }

    public static bool TryHandleText(string? text)
    {
        if (text is null || !text.StartsWith("__keyshop__|", StringComparison.Ordinal)) return false;
        try
        {
            // A null result becomes an empty Status. Offers whose type is not visible in the
            // active item pool are removed.
            Current = JsonSerializer.Deserialize<Status>(text["__keyshop__|".Length..]) ?? new();
            Current.Offers = (Current.Offers ?? Array.Empty<KeyShopOffer>()).Where(offer => offer is not null && RenlaLio.Utils.ActiveItemPool.IsVisible(offer.Type)).ToArray();
        }
        catch (JsonException) { Current = new Status { Result = "Unable to load the shop. Close it and try again." }; }
        // Comparing roll ids means a refresh that repeats the same roll does not restart the
        // animation. When there is no roll, any animation or reveal is cleared.
        if (Current.Roll is { } roll && roll.Id != _lastRollId)
        {
            _lastRollId = roll.Id;
            // Only an explicitly requested roll animates; normal status refreshes reveal its already saved result.
            if (!_rolling) Revealed = roll; else _rollStarted = Environment.TickCount64;
        }
        else if (Current.Roll is null) { _rolling = false; Revealed = null; }
        Pending = false; Version++;
        return true;
    }

    private static void Send(string command)
    {
        // Commands go out as player text packets, the same way typed chat is sent.
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command;
        Client.QueuePacket(packet);
    }
}
