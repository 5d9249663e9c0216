/*
 * One saved notification: its kind, title, message, the player it concerns, an optional payload
 * (a guild name for an invitation), when it came, and whether it was read or resolved.
 */
namespace RenlaLio.Game.Components.Notifications;

public sealed class NotificationEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public NotificationKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Actor { get; set; } = "";
    public string Payload { get; set; } = "";
    /// <summary>
    /// Unix seconds.
    /// </summary>
    public long Timestamp { get; set; }
    public bool Read { get; set; }
    public bool Resolved { get; set; }
}
