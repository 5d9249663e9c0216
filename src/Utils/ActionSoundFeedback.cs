/*
 * Plays sound effects for confirmed actions and for notifications without repeating them. Action
 * receipts arrive either as specially prefixed chat text or through direct calls. Each receipt
 * plays once per kind and GUID, and a bounded FIFO of remembered receipts limits memory use.
 * Notifications are deduplicated by identity within a 3000-unit window and globally spaced at
 * least 180 units apart. The static facade binds one shared state instance to the SFX channel and
 * the volume settings.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenlaLio.Utils;

/// <summary>Bounded action audio receipt identities.</summary>
public sealed class ActionSoundFeedbackState
{
    public const string Prefix = "__action_sfx__|";
    /// <summary>
    /// Once more than this many receipts are stored, the oldest one is forgotten, so a receipt that
    /// old could play again.
    /// </summary>
    public const int ReceiptCapacity = 2048;
    private readonly System.Action<string> _play;
    private readonly Func<bool> _enabled;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = [];
    private readonly Dictionary<string, double> _notifications = new(StringComparer.Ordinal);
    private readonly Queue<(string Identity, double Time)> _notificationOrder = [];
    private double _lastNotificationAt = double.NegativeInfinity;
    public int RetainedReceipts => _seen.Count;

    public ActionSoundFeedbackState(Action<string> play, Func<bool> enabled = null)
    {
        _play = play ?? throw new ArgumentNullException(nameof(play));
        _enabled = enabled ?? (() => true);
    }

    public static string Asset(ActionSoundKind kind) => kind switch
    {
        ActionSoundKind.Dismantle => "Effects/Actions/dismantle.wav",
        ActionSoundKind.Craft => "Effects/Actions/craft.wav",
        ActionSoundKind.Quality => "Effects/Actions/quality.wav",
        ActionSoundKind.Enchant => "Effects/Actions/enchant.wav",
        ActionSoundKind.Purchase => "Effects/Actions/purchase.wav",
        ActionSoundKind.Sale => "Effects/Actions/sale.wav",
        ActionSoundKind.Listing => "Effects/Actions/listing.wav",
        ActionSoundKind.GuildDeposit => "Effects/Actions/guild_deposit.wav",
        ActionSoundKind.PortalOpen => "Effects/Actions/portal_open.wav",
        ActionSoundKind.GuildUpgrade => "Effects/Actions/guild_upgrade.wav",
        ActionSoundKind.Notification => "Effects/Actions/notification.wav",
        ActionSoundKind.FortuneResult => "Effects/Actions/fortune_result.wav",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public bool TryHandleText(string text, string sender)
    {
        // Only messages with no sender and the exact prefix are considered. Once the prefix
        // matches, the method returns true even when the body is malformed or names an unknown
        // kind.
        if (!string.IsNullOrEmpty(sender) || text?.StartsWith(Prefix, StringComparison.Ordinal) != true)
            return false;
        ReadOnlySpan<char> value = text.AsSpan(Prefix.Length);
        // The body must be 32 hex digits in GUID "N" form, then '|', then a kind word. For
        // example, "<32 hex>|craft" has length 38, which lies within the allowed 34..64.
        Guid id = default;
        bool malformed = value.Length is < 34 or > 64 || value[32] != '|' ||
            !Guid.TryParseExact(value[..32], "N", out id);
        if (malformed)
            return true;
        var kind = value[33..] switch
        {
            var s when s.SequenceEqual("dismantle".AsSpan()) => ActionSoundKind.Dismantle,
            var s when s.SequenceEqual("craft".AsSpan()) => ActionSoundKind.Craft,
            var s when s.SequenceEqual("quality".AsSpan()) => ActionSoundKind.Quality,
            var s when s.SequenceEqual("enchant".AsSpan()) => ActionSoundKind.Enchant,
            var s when s.SequenceEqual("purchase".AsSpan()) => ActionSoundKind.Purchase,
            var s when s.SequenceEqual("sale".AsSpan()) => ActionSoundKind.Sale,
            var s when s.SequenceEqual("listing".AsSpan()) => ActionSoundKind.Listing,
            var s when s.SequenceEqual("guild-deposit".AsSpan()) => ActionSoundKind.GuildDeposit,
            var s when s.SequenceEqual("portal-open".AsSpan()) => ActionSoundKind.PortalOpen,
            var s when s.SequenceEqual("guild-upgrade".AsSpan()) => ActionSoundKind.GuildUpgrade,
            _ => (ActionSoundKind?)null
        };
        if (kind.HasValue)
            PlayConfirmed(kind.Value, id.ToString("N"));
        return true;
    }

    public bool PlayConfirmed(ActionSoundKind kind, string receiptId)
    {
        if (!Guid.TryParseExact(receiptId, "N", out Guid id))
            return false;
        // Re-formatting the parsed GUID with "N" makes uppercase and lowercase receipt ids map to
        // the same key.
        string key = kind + ":" + id.ToString("N");
        if (!_seen.Add(key))
            return false;
        _order.Enqueue(key);
        // _order and _seen always hold the same keys, so dequeuing the oldest entry keeps the set
        // at or below ReceiptCapacity.
        if (_order.Count > ReceiptCapacity)
            _seen.Remove(_order.Dequeue());
        // The receipt is recorded and true is returned even when sound is disabled, so the same
        // receipt stays silent after sound is turned back on.
        if (_enabled())
            _play(Asset(kind));
        return true;
    }

    public bool Notify(string identity, double now)
    {
        if (string.IsNullOrEmpty(identity) || !double.IsFinite(now))
            return false;
        // This loop drops entries older than 3000, or trims the queue below 256, before each
        // insert. This assumes successive now values do not decrease.
        while (_notificationOrder.Count > 0 &&
               (now - _notificationOrder.Peek().Time > 3000 || _notificationOrder.Count >= 256))
        {
            var old = _notificationOrder.Dequeue();
            // The time check leaves the dictionary entry alone when it belongs to a later insert
            // of the same identity.
            if (_notifications.TryGetValue(old.Identity, out double seen) && seen == old.Time)
                _notifications.Remove(old.Identity);
        }
        // A repeat inside the window is rejected without refreshing its timestamp.
        if (_notifications.TryGetValue(identity, out double last) && now - last <= 3000)
            return false;
        _notifications[identity] = now;
        _notificationOrder.Enqueue((identity, now));
        // A notification throttled here is still recorded. For example, if A plays at 1000, B is
        // recorded silently at 1100, and B sent again at 1200 is then rejected as a duplicate.
        if (now - _lastNotificationAt < 180)
            return false;
        _lastNotificationAt = now;
        if (_enabled())
            _play(Asset(ActionSoundKind.Notification));
        return true;
    }
}

/// <summary>Client-only presentation of confirmed action and alert audio.</summary>
public static class ActionSoundFeedback
{
    /// <summary>
    /// If the SFX channel is null, play does nothing. Sound counts as enabled only when both the
    /// master and SFX volumes are above zero.
    /// </summary>
    private static readonly ActionSoundFeedbackState State = new(
        path => Audio.SfxChannel?.Play(path),
        () => RenlaLio.State.Settings.GetMasterVolume() > 0 && RenlaLio.State.Settings.GetSfxVolume() > 0);

    public static bool TryHandleText(string text, string sender) =>
        State.TryHandleText(text, sender);

    public static bool PlayFortuneResult(string spinId) =>
        State.PlayConfirmed(ActionSoundKind.FortuneResult, spinId);

    public static void Notification(
        string kind, string title, string message, string actor, string payload)
    {
        // Market sale messages are matched case-insensitively and gift chest "Bought " messages
        // with an ordinal match. Both return early with no alert sound.
        if ((kind == "Market" && message?.StartsWith("Market sale:", StringComparison.OrdinalIgnoreCase) == true) ||
            (kind == "GiftChest" && message?.StartsWith("Bought ", StringComparison.Ordinal) == true))
            return;
        // Identical field sets produce the same SHA-256 hex identity, so repeated copies of the
        // same notification collapse into one.
        string identity = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{kind}|{title}|{message}|{actor}|{payload}")));
        State.Notify(identity, Main.GetTime());
    }
}
