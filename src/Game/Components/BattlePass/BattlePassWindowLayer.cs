/*
 * Optional "BP" launcher in the corner that toggles a single BattlePassWindow, requesting fresh
 * status each time the window opens. The last screen size is stored for centering, and leaving the
 * stage closes the window.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.BattlePass;

public sealed class BattlePassWindowLayer : Sprite
{
    private readonly BattlePassButton _button;
    private BattlePassWindow _window;
    private int _screenWidth = 1280, _screenHeight = 720;

    public bool IsOpen => _window != null;

    public BattlePassWindowLayer(bool showLauncher = true)
    {
        if (showLauncher)
        {
            // The launcher is drawn in three layers: a dark 42 by 42 box, a "BP" label centered on
            // it at 12 + 21 and 402 + 21, and a nearly transparent button on top that receives the
            // clicks.
            AddChild(new ColorRect(new()
            {
                X = 12,
                Y = 402,
                Width = 42,
                Height = 42,
                Color = 0x1D1D1D,
                Alpha = 0.72f,
                MouseEnabled = true
            }));
            AddChild(new SimpleText(new TextConfig
            {
                Text = "BP",
                X = 33,
                Y = 423,
                FontSize = 18,
                FontType = FontType.FallbackBold,
                Color = 0xE7C85A,
                Anchor = UiAnchor.Center,
                OutlineThickness = 1
            }));
            // The button's own text is empty and almost invisible, so the drawn label is what
            // shows.
            _button = new BattlePassButton("", 42, 42, Toggle, 1)
            {
                X = 12,
                Y = 402,
                Alpha = 0.01f
            };
            AddChild(_button);
        }
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }

    /// <summary>
    /// Without a launcher, _button is null and only the open window is checked.
    /// </summary>
    public bool ContainsScreenPoint(Vector2i point) => _button?.IsInBounds(point) == true || _window?.IsInBounds(point) == true;

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        Layout();
    }

    public void Toggle()
    {
        if (_window == null) Open();
        else Close();
    }

    public void Open()
    {
        if (_window != null) return;
        // Status is requested before the window is built, on every open.
        BattlePassState.RequestStatus();
        _window = new BattlePassWindow(Close);
        AddChild(_window);
        Layout();
    }

    public void Close()
    {
        if (_window == null) return;
        RemoveChild(_window);
        _window = null;
    }

    private void Layout() => _window?.Layout(_screenWidth, _screenHeight);

    private void OnRemoved() => Close();
}
