/*
 * Holds a pair of fame and scrap amounts and tracks them through a trade. TradeCurrencyOffer
 * parses typed text into amounts, accepting only digits up to each currency's cap.
 * TradeCurrencyState keeps the local draft apart from the amounts the server last applied: both
 * sides' offers and the available balance. A server update is taken only for the same session and
 * a revision that does not go backwards. An acceptance matches only when the draft, the confirmed
 * offer and the incoming values all agree.
 */
using System.Globalization;

namespace RenlaLio.Game.Components.Hud.Trade;

/// <summary>Protocol limits and helpers for deterministic trade drafts.</summary>
public readonly record struct TradeCurrencyOffer(long Fame, long Scrap) {
    /// <summary>
    /// The caps are uint.MaxValue and int.MaxValue held as long, so CanReceive's sum of three
    /// in-range amounts cannot overflow long.
    /// </summary>
    public const long MaxFame = uint.MaxValue, MaxScrap = int.MaxValue;
    public bool IsValid => Fame is >= 0 and <= MaxFame && Scrap is >= 0 and <= MaxScrap;
    public bool HasValue => Fame > 0 || Scrap > 0;

    /// <summary>
    /// A null or empty field reads as zero, so ("12", "") gives (12, 0). A field such as "1,000",
    /// or any amount over its cap, fails the whole read and leaves offer at default.
    /// </summary>
    public static bool TryRead(string fame, string scrap, out TradeCurrencyOffer offer) {
        offer = default;
        if (!Amount(fame, MaxFame, out long fameAmount) || !Amount(scrap, MaxScrap, out long scrapAmount)) return false;
        offer = new(fameAmount, scrapAmount);
        return true;
    }
    static bool Amount(string? text, long max, out long amount) {
        amount = 0;
        if (string.IsNullOrEmpty(text)) return true;
        // Only ASCII 0-9 passes, so signs, spaces and separators are rejected before parsing. A
        // digit string too long for long makes TryParse return false.
        foreach (char c in text) if (c < '0' || c > '9') return false;
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount <= max;
    }
    /// <summary>
    /// N0 in the invariant culture groups with commas and shows no decimals, so 1234567 shows as
    /// "1,234,567".
    /// </summary>
    public string Summary => $"Fame: {Fame.ToString("N0", CultureInfo.InvariantCulture)}\nScrap: {Scrap.ToString("N0", CultureInfo.InvariantCulture)}";
}

/// <summary>Tracks whether locally visible amounts are confirmed by the server.</summary>
public sealed class TradeCurrencyState {
    public string SessionId { get; }
    public int Revision { get; private set; }
    public TradeCurrencyOffer Draft { get; private set; }
    public TradeCurrencyOffer Confirmed { get; private set; }
    public TradeCurrencyOffer Theirs { get; private set; }
    public TradeCurrencyOffer Available { get; private set; }
    /// <summary>
    /// Draft and Confirmed both start as (0, 0), so a new state counts as confirmed until SetDraft
    /// changes the draft.
    /// </summary>
    public bool IsConfirmed => Draft == Confirmed;
    public bool CanPay => Draft.IsValid && Draft.Fame <= Available.Fame && Draft.Scrap <= Available.Scrap;
    /// <summary>
    /// The balance after paying the draft and receiving their offer must stay within each cap. For
    /// example, Available.Scrap at MaxScrap with a draft of 0 and their scrap of 1 gives false.
    /// </summary>
    public bool CanReceive => CanPay && Available.Fame - Draft.Fame + Theirs.Fame <= TradeCurrencyOffer.MaxFame
        && Available.Scrap - Draft.Scrap + Theirs.Scrap <= TradeCurrencyOffer.MaxScrap;

    public TradeCurrencyState(string sessionId, TradeCurrencyOffer available, int revision = 0) {
        // A session ID must be exactly 32 lowercase hex characters, checked by IsValidSession.
        if (!IsValidSession(sessionId) || !available.IsValid || revision < 0) throw new System.ArgumentException("Invalid trade session.");
        SessionId = sessionId; Available = available; Revision = revision;
    }
    public bool SetDraft(TradeCurrencyOffer offer) {
        if (!offer.IsValid) throw new System.ArgumentOutOfRangeException(nameof(offer));
        // An invalid offer throws, while an unchanged offer returns false and leaves the state as
        // it was.
        if (Draft == offer) return false;
        Draft = offer;
        return true;
    }
    public bool Apply(string sessionId, int revision, TradeCurrencyOffer mine, TradeCurrencyOffer theirs, TradeCurrencyOffer available) {
        // An equal revision is re-applied and only older ones are dropped. Draft is left alone, so
        // a local edit stays unconfirmed until the server sends back a matching mine.
        if (sessionId != SessionId || revision < Revision || !mine.IsValid || !theirs.IsValid || !available.IsValid) return false;
        Revision = revision; Confirmed = mine; Theirs = theirs; Available = available;
        return true;
    }
    /// <summary>
    /// Unlike Apply, this needs exactly the current revision, and it needs the draft to have been
    /// confirmed.
    /// </summary>
    public bool MatchesAcceptance(string sessionId, int revision, TradeCurrencyOffer mine, TradeCurrencyOffer theirs) =>
        sessionId == SessionId && revision == Revision && mine == Draft && mine == Confirmed && theirs == Theirs;
    public static bool IsValidSession(string? value) {
        // Uppercase hex letters fail this check.
        if (value is not { Length: 32 }) return false;
        foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
        return true;
    }
}
