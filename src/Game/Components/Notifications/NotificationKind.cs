/*
 * Notification categories, from trade and guild to market and gift chests.
 */
namespace RenlaLio.Game.Components.Notifications;

public enum NotificationKind
{
    Trade,
    Guild,
    Achievement,
    Bestiary,
    Market,
    GiftChest
}
