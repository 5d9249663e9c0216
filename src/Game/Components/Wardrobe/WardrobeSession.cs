/*
 * Tracks one wardrobe request and reply for a bound account, character and class. Bind resets all
 * state when that identity changes. Begin records a GUID token and marks the session busy. Receive
 * accepts a reply only if it echoes that token and identity and passes size and value checks, then
 * stores it as fresh. Tick times out a busy request after 10000 time units. Applying goes through
 * CanApply and TryBeginApply, which need a fresh, non-error reply that lists the skin as
 * available, and Version rises on every state change.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using RenlaLio.Utils;
using global::Common.Game;

namespace RenlaLio.Game.Components.Wardrobe;

public sealed class WardrobeSession
{
    public int AccountId { get; private set; }
    public int CharacterId { get; private set; }
    public ushort ClassType { get; private set; }
    public WardrobeMessage? Message { get; private set; }
    public bool Busy { get; private set; }
    /// <summary>
    /// True only between an accepted reply and the next Begin, identity change or timeout.
    /// </summary>
    public bool Fresh { get; private set; }
    public int Version { get; private set; }
    public string Token { get; private set; } = "";
    public string Error { get; private set; } = "";

    private double _requestedAt;

    public void Bind(int account, int character, ushort type)
    {
        // Rebinding the same identity keeps the current reply and token.
        if (AccountId == account && CharacterId == character && ClassType == type) return;
        AccountId = account; CharacterId = character; ClassType = type;
        Token = ""; Message = null; Error = ""; Busy = Fresh = false;
        Version++;
    }

    public bool Begin(string token, double now)
    {
        // Only one request may be pending, and the token must be 32 hex digits without dashes
        // (GUID format "N").
        if (Busy || AccountId <= 0 || CharacterId <= 0 || ClassType == 0
            || !Guid.TryParseExact(token, "N", out _) || !double.IsFinite(now)) return false;
        Token = token; _requestedAt = now; Busy = true; Fresh = false; Error = "";
        Version++; return true;
    }

    public bool Receive(WardrobeMessage? message)
    {
        bool validKind = message?.Kind is "status" or "applied" or "error";
        // Any mismatch with the pending token or the bound identity rejects the whole message, so
        // replies meant for another request or character are dropped.
        if (AccountId <= 0 || CharacterId <= 0 || ClassType == 0 || !Guid.TryParseExact(Token, "N", out _)
            || message == null || message.Token != Token || message.AccountId != AccountId
            || message.CharacterId != CharacterId || message.ClassType != ClassType || !validKind
            || message.Skins == null || message.Skins.Length > 4096
            || !ValidColor(message.AuraColor)
            || !ValidAura(message.AuraPathId, message.AuraStage)
            || message.Message?.Length > 1024) return false;
        // A null entry, a skin of another class, a duplicate type, a blank or overlong name, or an
        // overlong reason rejects the whole reply, not just that entry.
        var seen = new HashSet<ushort>();
        var safe = new List<WardrobeSkin>(message.Skins.Length);
        foreach (WardrobeSkin skin in message.Skins)
        {
            if (skin == null || skin.ClassType != ClassType || !seen.Add(skin.Type)
                || string.IsNullOrWhiteSpace(skin.Name) || skin.Name.Length > 160
                || skin.Reason?.Length > 256) return false;
            // Ascendancy skins are not offered in the plain skin list.
            if (!AscendencyCatalog.IsAscendencySkin(skin.Type)) safe.Add(skin);
        }
        // The message object itself is modified, and its array is replaced only when filtering
        // removed something.
        if (safe.Count != message.Skins.Length) message.Skins = safe.ToArray();
        // The wardrobe does not take an aura tint from the reply.
        message.AuraColor = 0;
        Message = message; Busy = false; Fresh = true;
        // Error replies without text get a default explanation.
        Error = message.Kind == "error" ? message.Message ?? "Appearance was not applied. Refresh to verify." : "";
        Version++; return true;
    }

    public bool ReceiveJson(string? json)
    {
        // Input over 131072 characters is refused before parsing; null input becomes an empty
        // string, which fails to parse and returns false.
        if (json?.Length > 131_072) return false;
        try { return Receive(JsonSerializer.Deserialize<WardrobeMessage>(json ?? "")); }
        catch (JsonException) { return false; }
    }

    public void Tick(double now)
    {
        // Times out once 10000 units have passed since Begin, in whatever unit the callers' now
        // values use.
        if (!Busy || !double.IsFinite(now) || now - _requestedAt < 10000) return;
        Busy = Fresh = false; Error = "No reply. Refresh to verify the saved appearance before retrying.";
        Version++;
    }

    public bool CanApply(ushort skin)
    {
        // Requires no pending request and a fresh, non-error reply that allows applying. The skin
        // must not be an ascendancy skin and must be listed as available.
        return !Busy && Fresh && Message is { CanApply: true } message && message.Kind != "error"
            && !AscendencyCatalog.IsAscendencySkin(skin)
            && Array.Exists(message.Skins, entry => entry.Type == skin && entry.Available);
    }

    public bool TryBeginApply(ushort skin, int primary, int secondary, int aura, string token, double now, out string command)
    {
        command = "";
        // The aura must be zero or a flagged color, and each texture color must be zero, flagged,
        // or equal to the reply's Tex1 or Tex2. Begin runs last, so a failed check leaves the
        // session untouched, and the command is built only after Begin succeeds.
        return CanApply(skin) && ValidColor(aura)
            && (ValidColor(primary) || primary == Message!.Tex1)
            && (ValidColor(secondary) || secondary == Message.Tex2)
            && Begin(token, now)
            && (command = $"/wardrobeapply {Token} {skin} {ColorArgument(primary)} {ColorArgument(secondary)} {ColorArgument(aura)}") != "";
    }
    /// <summary>
    /// Zero is sent as none and a flagged color as hex; any other value, such as an unchanged Tex
    /// value, is sent as keep.
    /// </summary>
    private static string ColorArgument(int color) => color == 0 ? "none" : ValidColor(color)
        ? CharacterAppearance.Hex(color) : "keep";
    /// <summary>
    /// No aura id requires stage 0. Otherwise the stage must be 1..5 and the path's class name must
    /// match the bound class's object id, ignoring case.
    /// </summary>
    private bool ValidAura(string? id, int stage)
    {
        if (string.IsNullOrEmpty(id)) return stage == 0;
        AscendencyPath? path = AscendencyCatalog.Find(id);
        return stage is >= 1 and <= 5 && path != null
            && RenlaLio.Assets.Libraries.ObjectLibrary.TypeToObjectProps.TryGetValue(ClassType, out RenlaLio.Assets.XmlStructs.ObjectProperties? props)
            && string.Equals(path.ClassName, props.ObjectId, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Valid means zero or a top byte of exactly 0x01, for example 0x01FF8800; a plain 0xFF8800 is
    /// not valid.
    /// </summary>
    private static bool ValidColor(int value) => value == 0 || (value & unchecked((int)0xFF000000)) == 0x01000000;
}
