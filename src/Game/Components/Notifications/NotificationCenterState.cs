/*
 * The one notification store of the client, kept in notifications.json in the local folder and
 * opened on first use. Added relays each new notification to the toasts.
 */
using RenlaLio.Game.Objects;
using RenlaLio.State;

namespace RenlaLio.Game.Components.Notifications;

public static class NotificationCenterState
{
    private static NotificationCenterStore _store;

    public static readonly Signal<NotificationEntry> Added = new();

    public static string FilePath => Path.Combine(Settings.LocalFolderPath, "notifications.json");

    public static NotificationCenterStore Store => _store ??= new NotificationCenterStore(FilePath);

    public static int UnreadCount => Store.UnreadCount;

    public static NotificationEntry[] Notifications => Store.Notifications;

    public static WhisperEntry[] Whispers => Store.Whispers;

    public static NotificationEntry AddNotification(NotificationKind kind, string title, string message, string actor = "", string payload = "")
    {
        var entry = Store.AddNotification(kind, title, message, actor, payload);
        if (entry != null) Added.Dispatch(entry);
        return entry;
    }

    public static void AddWhisper(string player, string sender, string message, bool incoming) =>
        Store.AddWhisper(player, sender, message, incoming);

    public static void MarkAllNotificationsRead() => Store.MarkAllNotificationsRead();

    public static void MarkConversationRead(string player) => Store.MarkConversationRead(player);

    public static void ClearNotifications() => Store.ClearNotifications();

    public static void ResolveNotification(string id) => Store.ResolveNotification(id);

    /// <summary>
    /// Drops the loaded store so the next use reads the file again.
    /// </summary>
    public static void Reload() => _store = null;
}
