using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.KeyShop;

/// <summary>
/// Holds at most one KeyShopWindow. The window never asks for the shop on its own, so Open
/// requests the status before building it.
/// </summary>
public sealed class KeyShopWindowLayer : Sprite
{
    private KeyShopWindow? _window;
    private int _width = 1280, _height = 720;

    public bool IsOpen => _window != null;

    public KeyShopWindowLayer()
        => AddEventListener<Event>(Event.RemovedFromStage, Close);

    public void Open()
    {
        if (_window != null) return;
        KeyShopState.RequestStatus();
        _window = AddChild(new KeyShopWindow(Close));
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
