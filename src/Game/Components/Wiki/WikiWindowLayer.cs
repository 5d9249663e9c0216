/*
 * Owns at most one BestiaryWindow, which is created on open and removed on close. An optional
 * launcher at the top left is built from a backdrop, a "?" glyph and a nearly transparent button
 * that takes the clicks. The last size given to Resize is kept, so a window opened later is laid
 * out at once. Removal from the stage closes the window.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Game.Components.Bestiary;
using RenlaLio.Game.Components.Common;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Wiki;

// Small launcher button that toggles the Wiki window.
public sealed class WikiWindowLayer : Sprite
{
    private readonly GameWindowButton _button;
    private BestiaryWindow? _window;
    public bool IsOpen => _window != null;
    /// <summary>
    /// Used until Resize is first called.
    /// </summary>
    private int _screenWidth = 1280;
    private int _screenHeight = 720;

    public WikiWindowLayer(bool showLauncher = true)
    {
        if (showLauncher)
        {
            AddChild(new ColorRect(new ColorRectConfig { X = 12, Y = 162, Width = 42, Height = 42, Color = 0x1D1915,
                Alpha = .72f, MouseEnabled = true }));
            AddChild(new SimpleText(new TextConfig { Text = "?", X = 33, Y = 183, FontSize = 27,
                FontType = FontType.Eighteen, Color = 0xFFE3AA, Anchor = UiAnchor.Center, OutlineThickness = 1 }));
            // The button covers the backdrop at the same position and size, and its near-zero
            // alpha leaves the glyph visible.
            _button = new GameWindowButton("", 42, 42, Toggle, 1) { X = 12, Y = 162, Alpha = .01f };
            AddChild(_button);
        }
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }

    // Tells the game screen whether a point falls on the launcher or the open window.
    public bool ContainsScreenPoint(Vector2i point)
        => _button?.IsInBounds(point) == true || _window?.IsInBounds(point) == true;

    public void Resize(int width, int height)
    {
        _screenWidth = width;
        _screenHeight = height;
        Layout();
    }
    public void Toggle() { if (_window == null) Open(); else Close(); }

    // Opening the Wiki always starts in the Bestiary section.
    public void Open()
    {
        if (_window != null) return;
        // A fresh status request is sent on every open.
        BestiaryState.RequestStatus();
        _window = new BestiaryWindow(Close, BestiarySection.Bestiary, false);
        AddChild(_window);
        Layout();
    }

    // Opens the Wiki and shows the given enemy family.
    public void OpenForFamily(string? family)
    {
        Open();
        // Open returns early if a window exists, so an open window is reused and only switches to
        // the family.
        _window!.OpenForFamily(family);
    }
    public void Close()
    {
        if (_window == null) return;
        // Inputs are disposed before removal, and the window is discarded, so the next Open builds
        // a new one.
        _window.DisposeInputs();
        RemoveChild(_window);
        _window = null;
    }
    private void Layout()
    {
        _window?.Layout(_screenWidth, _screenHeight);
    }
    private void OnRemoved() => Close();
}
