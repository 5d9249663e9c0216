/*
 * Hosts at most one market window, tracking the entity that opened it and the last screen size.
 * Open and OpenFromStatus request market status and build the window through CreateWindow. Close
 * ends the market session, disposes the window's inputs and detaches it, and removal from the
 * stage runs Close too.
 */
using System.Linq;
using Alloy.Audio;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Input;
using Alloy.UiLib.Text;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Market;
using RenlaLio.Game.Objects;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using Texture = Alloy.UiLib.Primitives.Texture;

namespace RenlaLio.Game.Components.Market;

/// <summary>
/// Separate top-level market surface. This independent sprite owns only
/// market widgets and state.
/// </summary>
public sealed class MarketWindowLayer : Sprite
{
    private MarketWindow? _window;
    private Entity? _owner;
    public bool IsOpen => _window is not null;
    /// <summary>
    /// These defaults are used until Resize is called, and stored sizes let a window created later
    /// get the current layout.
    /// </summary>
    private int _screenWidth = 1280, _screenHeight = 720;

    public MarketWindowLayer()
        => AddEventListener(Event.RemovedFromStage, OnRemoved);

    public bool ContainsScreenPoint(Vector2i point)
        => _window?.IsInBounds(point) ?? false;

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        _window?.Layout(width, height);
    }

    public void Open(Entity owner)
    {
        // Reopening for the same owner keeps the window. Otherwise the current window is closed
        // with the stored owner, which always passes Close's owner check.
        if (_window is not null && _owner == owner)
            return;
        Close(_owner);
        _owner = owner;
        const string tag = nameof(MarketWindowLayer);
        Program.WriteDebugLog(tag,
            $"open requested owner={(owner is null ? "null" : $"{owner.ObjectId}/{owner.Properties.ObjectId}")}, screen={_screenWidth}x{_screenHeight}");
        MarketState.EnsureLocalCatalog();
        MarketState.RequestStatus();
        CreateWindow();
    }

    public void OpenFromStatus()
    {
        if (_window is not null) return;
        // With a null owner, only a Close call passing null, such as the window's own callback or
        // stage removal, will close this window.
        _owner = null;
        MarketState.RequestStatus();
        Program.WriteDebugLog(nameof(MarketWindowLayer), "open from status");
        CreateWindow();
    }

    private void CreateWindow()
    {
        // The callback reads the owner when it fires, not when the window is built.
        _window = new MarketWindow(() => Close(_owner));
        AddChild(_window);
        _window.Layout(_screenWidth, _screenHeight);
        Program.WriteDebugLog(nameof(MarketWindowLayer),
            $"window created x={_window.X:0.00}, y={_window.Y:0.00}, scale={_window.Scale.X:0.00}");
    }

    public void Close(Entity? owner)
    {
        // A null owner closes unconditionally, while a non-null owner closes only the window it
        // opened.
        if (_window is null || (owner is not null && _owner != owner)) return;
        MarketState.CloseSession();
        _window.DisposeInputs();
        RemoveChild(_window);
        _window = null;
        _owner = null;
    }

    private void OnRemoved() => Close(_owner);
}
