/*
 * Hosts at most one CrateWindow, creating it on demand and dropping it on close. It keeps the last
 * screen size so the window can be laid out whenever it opens or the screen resizes, and it closes
 * the window when the layer is removed from the stage.
 */
using Alloy.UiLib.Core;

using RenlaLio.Ui.Components.Elements;

using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Crates;

public sealed class CrateWindowLayer : Sprite
{
    private CrateWindow _window;
    public bool IsOpen => _window != null;
    /// <summary>
    /// These values are used until Resize supplies the real screen size.
    /// </summary>
    private int _screenWidth = 1280;
    private int _screenHeight = 720;
    public CrateWindowLayer()
    {
        AddEventListener<Event>(Event.RemovedFromStage, OnRemoved);
    }

    public void Open()
    {
        if (_window == null)
        {
            _window = new CrateWindow(Close, false);
            AddChild(_window);
        }
        Layout();
    }
    public void OpenCatalog()
    {
        if (_window == null)
        {
            _window = new CrateWindow(Close, catalogMode: true);
            AddChild(_window);
        }
        else
        {
            // A window that is already open is switched to catalog mode rather than recreated.
            _window.UseCatalogMode();
        }
        Layout();
    }
    /// <summary>
    /// Closes any open window regardless of its mode; only when nothing was open does it open the
    /// catalog and request its data.
    /// </summary>
    public void ToggleCatalog()
    {
        if (_window != null)
        {
            Close();
            return;
        }
        OpenCatalog();
        CrateState.RequestCatalog();
    }
    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
    }
    /// <summary>
    /// Returns false when no window is open.
    /// </summary>
    public bool ContainsScreenPoint(Vector2i point) => _window?.IsInBounds(point) == true;

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        Layout();
    }

    private void Layout() => _window?.Layout(_screenWidth, _screenHeight);

    private void OnRemoved()
    {
        Close();
    }
}
