/*
 * The notification centre: a Notifications tab (newest first; viewing marks them read; an open
 * guild or trade invitation can be answered from its row) and a Whispers tab (the players talked
 * with, and the conversation with the chosen one, with Reply pre-filling the chat). It redraws
 * when the store changes.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Chat;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Screens.Components;

namespace RenlaLio.Game.Components.Notifications;

/// <summary>
/// Nothing is redrawn in place: a change only sets _dirty, and the next frame throws away the whole
/// content and builds it again from the store, so every row button is made anew with the values of
/// that build.
/// </summary>
public sealed class NotificationCenterWindow : Sprite
{
    /// <summary>
    /// Caps both the notification rows and the player buttons of the whispers tab; entries past the
    /// ninth are not drawn.
    /// </summary>
    private const int MaxRows = 9;
    /// <summary>
    /// Row i starts at ListTop + i * RowHeight, so the third row (i = 2) starts at 150 + 116 = 266,
    /// and its plate is drawn 6 pixels short of the next row to leave a gap.
    /// </summary>
    private const int RowHeight = 58;
    private const int ListTop = 150;

    private readonly Action _close;
    private readonly Sprite _content = new();
    private bool _notifications;
    /// <summary>
    /// Null means no player is chosen yet; the whispers tab then picks the top player of its list
    /// and keeps that choice.
    /// </summary>
    private string _player;
    /// <summary>
    /// Starts true so the first frame after construction draws the content.
    /// </summary>
    private bool _dirty = true;

    public NotificationCenterWindow(Action close, bool notifications, string player)
    {
        _close = close;
        _notifications = notifications;
        _player = player;
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this);
        GameWindowStyle.AddWindowTitle(this, "NOTIFICATION CENTER");
        GameWindowStyle.AddCloseButton(this, close);
        AddChild(new GameWindowButton("Notifications", 200, 40, () => Show(true, null), 16) { X = 40, Y = 90 });
        AddChild(new GameWindowButton("Whispers", 200, 40, () => Show(false, _player), 16) { X = 252, Y = 90 });
        AddChild(_content);
        // Any store change marks the window for a redraw; the handler is taken off when the window
        // leaves the stage, so a closed window is no longer marked.
        NotificationCenterState.Store.Changed += MarkDirty;
        AddEventListener(Event.RemovedFromStage, () => NotificationCenterState.Store.Changed -= MarkDirty);
        // Checking the flag once per frame folds several store changes within one frame into a
        // single rebuild.
        AddEventListener(Event.EnterFrame, () => { if (_dirty) Refresh(); });
    }

    public void Layout(int width, int height) => GameWindowStyle.LayoutCentered(this, width, height);

    private void MarkDirty() => _dirty = true;

    /// <summary>
    /// Only the state changes here; the tab or conversation is drawn on the next frame.
    /// </summary>
    private void Show(bool notifications, string player)
    {
        _notifications = notifications;
        _player = player;
        _dirty = true;
    }

    private void Refresh()
    {
        // The flag is cleared before drawing, so a store change raised while drawing (marking rows
        // read) sets it again and gives one more redraw on the following frame.
        _dirty = false;
        _content.RemoveChildren();
        if (_notifications) ShowNotifications();
        else ShowWhispers();
    }

    private void ShowNotifications()
    {
        var entries = NotificationCenterState.Notifications;
        _content.AddChild(new GameWindowButton("Mark all read", 180, 36, NotificationCenterState.MarkAllNotificationsRead, 15) { X = 860, Y = 92 });
        _content.AddChild(new GameWindowButton("Clear", 180, 36, NotificationCenterState.ClearNotifications, 15) { X = 1056, Y = 92 });
        if (entries.Length == 0)
        {
            MenuUi.Text(_content, "No notifications yet.", 640, ListTop + 40, 20, 0xAEB1B8, Alloy.UiLib.Enums.UiAnchor.TopCenter);
            return;
        }

        for (int i = 0; i < entries.Length && i < MaxRows; i++)
        {
            var entry = entries[i];
            int y = ListTop + i * RowHeight;
            MenuUi.Rect(_content, 40, y, 1200, RowHeight - 6, entry.Read ? 0x242529u : 0x2E3038u);
            MenuUi.Text(_content, entry.Title, 56, y + 6, 18, entry.Read ? 0xCFCFCFu : 0xE7C85Au);
            MenuUi.Text(_content, entry.Message, 56, y + 30, 14, 0xAEB1B8, maxWidth: 820);
            MenuUi.Text(_content, Age(entry.Timestamp), 900, y + 8, 14, 0x8A8D94);
            // A reply button shows only for an unresolved guild or trade notification that names a
            // player; once resolved, the next redraw leaves the button out.
            if (!entry.Resolved && entry.Kind is NotificationKind.Guild or NotificationKind.Trade && entry.Actor.Length > 0)
            {
                var id = entry.Id;
                // A guild invitation is answered by sending the payload as a /guildjoin chat
                // command, a trade by sending a trade request to the actor; both then resolve the
                // entry by its id.
                var action = entry.Kind == NotificationKind.Guild
                    ? (Action)(() => { SendText("/guildjoin " + entry.Payload); NotificationCenterState.ResolveNotification(id); })
                    : () => { RequestTradeWith(entry.Actor); NotificationCenterState.ResolveNotification(id); };
                _content.AddChild(new GameWindowButton(entry.Kind == NotificationKind.Guild ? "Join" : "Trade", 120, 34, action, 15)
                    { X = 1104, Y = y + 9 });
            }
        }

        // Being shown counts as read; the change redraws the rows once more.
        if (entries.Any(entry => !entry.Read)) NotificationCenterState.MarkAllNotificationsRead();
    }

    private void ShowWhispers()
    {
        var whispers = NotificationCenterState.Whispers;
        // Distinct keeps each player's first appearance, then Reverse puts the last one first:
        // whispers with A, B, then A again give A, B, shown as B above A. Names differing only in
        // case count as one player.
        var players = whispers.Select(w => w.Player).Distinct(StringComparer.OrdinalIgnoreCase).Reverse().ToArray();
        if (players.Length == 0)
        {
            MenuUi.Text(_content, "No whispers yet.", 640, ListTop + 40, 20, 0xAEB1B8, Alloy.UiLib.Enums.UiAnchor.TopCenter);
            return;
        }

        // Runs after the empty check, so players[0] exists here.
        _player ??= players[0];
        for (int i = 0; i < players.Length && i < MaxRows; i++)
        {
            var name = players[i];
            bool selected = string.Equals(name, _player, StringComparison.OrdinalIgnoreCase);
            // Only incoming whispers count as unread, so the number beside a name never includes
            // the player's own messages.
            int unread = whispers.Count(w => w.Incoming && !w.Read && string.Equals(w.Player, name, StringComparison.OrdinalIgnoreCase));
            // The name is a per-iteration local, so each button selects its own player; the others
            // are dimmed to 0.75 alpha.
            _content.AddChild(new GameWindowButton(unread > 0 ? $"{name} ({unread})" : name, 260, 46, () => Show(false, name), 16)
                { X = 40, Y = ListTop + i * 54, Alpha = selected ? 1f : 0.75f });
        }

        var conversation = whispers.Where(w => string.Equals(w.Player, _player, StringComparison.OrdinalIgnoreCase)).ToArray();
        int first = Math.Max(0, conversation.Length - 14);
        for (int i = first; i < conversation.Length; i++)
        {
            var whisper = conversation[i];
            MenuUi.Text(_content, $"{(whisper.Incoming ? whisper.Sender : "You")}: {whisper.Message}", 330, ListTop + (i - first) * 32, 16,
                whisper.Incoming ? 0x61D6FFu : 0xE0E0E0u, maxWidth: 900);
        }

        // Copied so the Reply button keeps the player shown in this build even if _player changes
        // before the click.
        var player = _player;
        _content.AddChild(new GameWindowButton("Reply", 160, 40, () =>
        {
            // The centre is closed before the chat opens with the /tell command and a trailing
            // space, ready for the message.
            _close();
            ChatBox.OnChatOpen.Dispatch("/tell " + player + " ");
        }, 16) { X = 1080, Y = 650 });
        // Guarded like the notifications tab: the store is told only when there is an unread
        // incoming whisper, so a redraw with nothing unread does not call it again.
        if (conversation.Any(w => w.Incoming && !w.Read)) NotificationCenterState.MarkConversationRead(_player);
    }

    private static string Age(long timestamp)
    {
        var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp;
        // Integer division gives whole units: 125 seconds reads "2 min ago", 7200 "2 h ago", 90000
        // "1 d ago"; a timestamp in the future gives a negative age and reads "just now".
        return age < 60 ? "just now" : age < 3600 ? $"{age / 60} min ago" : age < 86400 ? $"{age / 3600} h ago" : $"{age / 86400} d ago";
    }

    /// <summary>
    /// The guild reply goes out as ordinary chat text in a PlayerText packet, the same way a typed
    /// command would.
    /// </summary>
    private static void SendText(string text)
    {
        var packet = BasePacket<PlayerText>.CreatePacket();
        packet.Text = text;
        Client.QueuePacket(packet);
    }

    private static void RequestTradeWith(string name)
    {
        var packet = BasePacket<RequestTrade>.CreatePacket();
        packet.Name = name;
        Client.QueuePacket(packet);
    }
}
