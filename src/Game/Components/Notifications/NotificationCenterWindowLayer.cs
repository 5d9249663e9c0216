/*
 * Holds at most one notification centre window and keeps the last screen size for its layout.
 * Open(player, notifications) shows the whispers with that player, or the notifications list when
 * notifications is set or no player is named.
 */
using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Notifications;

public sealed class NotificationCenterWindowLayer : Sprite
{
    private NotificationCenterWindow? _window;
    private int _width = 1280, _height = 720;

    public bool IsOpen => _window != null;

    public NotificationCenterWindowLayer()
        => AddEventListener<Event>(Event.RemovedFromStage, Close);

    public bool ContainsScreenPoint(Vector2i point)
        => _window?.IsInBounds(point) == true;

    public void Open(string player, bool notifications)
    {
        Close();
        _window = AddChild(new NotificationCenterWindow(Close, notifications || string.IsNullOrEmpty(player), player));
        _window.Layout(_width, _height);
    }

    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
    }

    public void Resize(int width, int height)
    {
        _width = width;
        _height = height;
        _window?.Layout(width, height);
    }
}
