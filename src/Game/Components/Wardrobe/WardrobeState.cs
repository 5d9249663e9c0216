/*
 * Rebinds the shared session to the local player's account, selected character and class before
 * each action. Commands go out as player chat text. Replies come back as sender-less chat lines
 * that start with the wardrobe prefix, and the JSON after the prefix goes to the session.
 */
using System;
using RenlaLio.Data;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;

namespace RenlaLio.Game.Components.Wardrobe;

// Chat-envelope adapter around WardrobeSession.
public static class WardrobeState
{
    public static WardrobeSession Session { get; } = new();
    /// <summary>
    /// Binding to zeros clears the token and reply, and Begin refuses until a real identity is
    /// bound.
    /// </summary>
    public static void Reset() => Session.Bind(0, 0, 0);
    private static void Bind()
    {
        Player? player = Map.LocalPlayer;
        Session.Bind(player?.AccountId ?? 0, GlobalData.SelectedCharacterId, player?.Type ?? 0);
    }
    public static void RequestStatus()
    {
        Bind();
        // Nothing is sent while a request is pending or the identity is incomplete.
        if (!Session.Begin(Guid.NewGuid().ToString("N"), Main.GetTime())) return;
        Send("/wardrobestatus " + Session.Token);
    }
    // Callers without an aura choice pass zero.
    public static bool Apply(ushort skin, int primary, int secondary) => Apply(skin, primary, secondary, 0);
    public static bool Apply(ushort skin, int primary, int secondary, int aura)
    {
        Bind();
        if (!Session.TryBeginApply(skin, primary, secondary, aura, Guid.NewGuid().ToString("N"), Main.GetTime(), out string command)) return false;
        Send(command); return true;
    }
    public static bool TryHandleText(string? text, string? sender)
    {
        // Any envelope returns true, even when its payload is oversized or rejected, so it is
        // never shown as ordinary chat.
        if (!string.IsNullOrEmpty(sender) || text?.StartsWith("__wardrobe__|", StringComparison.Ordinal) != true) return false;
        if (text.Length > 131_072) return true;
        Bind(); Session.ReceiveJson(text["__wardrobe__|".Length..]); return true;
    }
    public static void Tick(double now) { Bind(); Session.Tick(now); }
    private static void Send(string command)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = command; Client.QueuePacket(packet);
    }
}
