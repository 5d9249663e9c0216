/*
 * The bottom layer of the game interface, kept for notices drawn beneath the HUD. Notifications
 * themselves show as toasts (NotificationToastLayer) and in the notification centre, so nothing is
 * drawn here and it takes no input.
 */
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Notifications;

public sealed class NotificationLayer : Sprite
{
    public NotificationLayer()
    {
        MouseEnabled = false;
    }
}
