/*
 * Holds at most one FortuneWheelWindow and remembers the latest screen size, so a newly opened
 * window is laid out correctly. Opening also asks for fresh status, and leaving the stage closes
 * the window.
 */
using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.FortuneWheel;

public sealed class FortuneWheelWindowLayer : Sprite
{
    private FortuneWheelWindow? _window;
    /// <summary>
    /// Default size, used until Resize is called.
    /// </summary>
    private int _width = 1280, _height = 720;

    public bool IsOpen => _window != null;

    public FortuneWheelWindowLayer()
        => AddEventListener<Event>(Event.RemovedFromStage, Close);

    public bool ContainsScreenPoint(Vector2i point)
        => _window?.IsInBounds(point) == true;

    public void Open()
    {
        if (_window != null) return;
        FortuneWheelState.RequestStatus();
        // The window gets Close as its close callback, so its navigation can remove it.
        _window = AddChild(new FortuneWheelWindow(Close));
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
