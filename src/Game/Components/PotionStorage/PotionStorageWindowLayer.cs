/*
 * Holds at most one potion storage window, creating it on Open and removing it on Close. Opening
 * first requests fresh storage status, passes Close to the window as its close callback, and lays
 * the window out with the last size given to Resize.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using RenlaLio.State;

namespace RenlaLio.Game.Components.PotionStorage;

public sealed class PotionStorageWindowLayer :
    Sprite
{
    /// <summary>
    /// Screen size used for layout until Resize is first called.
    /// </summary>
    int _screenWidth = 1280, _screenHeight = 720;

    PotionStorageWindow _window;

    public PotionStorageWindowLayer() => AddEventListener(Event.RemovedFromStage, OnRemoved);

    public bool IsOpen => _window != null;

    public bool ContainsScreenPoint(OpenTK.Mathematics.Vector2i point) => _window?.IsInBounds(point) ?? false;

    public void Resize(int width, int height) { _screenWidth = width; _screenHeight = height; Layout(); }

    public void Toggle()
    {
        if (_window == null) Open(); else Close();
    }

    public void Open()
    {
        if (_window != null) return;
        PotionStorageState.RequestStatus();
        _window = new PotionStorageWindow(Close, null);
        AddChild(_window);
        Layout();
    }

    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
    }

    void Layout() => _window?.Layout(_screenWidth, _screenHeight);

    /// <summary>
    /// Leaving the stage also closes the window.
    /// </summary>
    void OnRemoved() => Close();
}
