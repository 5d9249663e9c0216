/*
 * Places the exaltation window over the screen. An optional small "E" launcher toggles one
 * ExaltationWindow at a time. Opening first requests fresh status, then creates the window and
 * lays it out at the last size passed to Resize. Closing removes the window, and taking the layer
 * off the stage closes it as well.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Exaltations;

internal sealed class ExaltButton : RenlaLio.Game.Components.Common.GameWindowButton
{
    public ExaltButton(string text, int width, int height, Action action, int fontSize) : base(text, width, height, action, fontSize) { }
}

public sealed class ExaltationWindowLayer : Sprite
{
    private readonly ExaltButton? _button;
    private ExaltationWindow? _window;
    private int _screenWidth = 1280;
    private int _screenHeight = 720;
    public bool IsOpen => _window != null;
    public ExaltationWindowLayer(bool showLauncher = true)
    {
        if (showLauncher)
        {
            AddChild(new ColorRect(new ColorRectConfig() { X = 12, Y = 354, Width = 42, Height = 42, Color = 0x1D1D1D, Alpha = 0.72f, MouseEnabled = true }));
            AddChild(new SimpleText(new TextConfig() { Text = "E", X = 33, Y = 375, FontSize = 25, FontType = FontType.Bold, Color = 0xC985FF, Anchor = UiAnchor.MiddleCenter, OutlineThickness = 1 }));
            // The button is almost fully transparent and sits over the backdrop and letter, so it
            // catches the clicks while they stay visible.
            _button = new ExaltButton("", 42, 42, Toggle, 1) { X = 12, Y = 354, Alpha = 0.01f };
            AddChild(_button);
        }
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }
    /// <summary>
    /// Gives false when there is no launcher and no open window.
    /// </summary>
    public bool ContainsScreenPoint(Vector2i point) => _button?.IsInBounds(point) == true || _window?.IsInBounds(point) == true;
    public void Resize(int width, int height) { _screenWidth = width; _screenHeight = height; Layout(); }
    public void Toggle() { if (_window == null) Open(); else Close(); }
    public void Open() { ExaltationState.RequestStatus(); _window = new ExaltationWindow(Close); AddChild(_window); Layout(); }
    /// <summary>
    /// Does nothing when already closed, so the window's own close callback and OnRemoved can both
    /// call it.
    /// </summary>
    public void Close() { if (_window == null) return; RemoveChild(_window); _window = null; }
    private void Layout() => _window?.Layout(_screenWidth, _screenHeight);
    private void OnRemoved() => Close();
}
