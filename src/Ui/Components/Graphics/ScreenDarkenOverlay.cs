/*
 * Covers the screen with a mouse-enabled dark rectangle at 80% opacity that catches pointer input
 * behind a modal, and resizes it to follow the stage.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Ui.Components.Graphics;

/// <summary>
/// Blocking modal backdrop.
/// </summary>
public class ScreenDarkenOverlay : UiElement
{
    private readonly ColorRect _darken = new(new ColorRectConfig
    {
        Width = 1280,
        Height = 720,
        Color = 0x2B2B2B,
        Alpha = 0.8f,
        MouseEnabled = true
    });

    public ScreenDarkenOverlay()
    {
        AddChild(_darken);
    }

    protected override void OnResize(ResizeEvent args)
    {
        _darken.Resize(args.Width, args.Height);
    }
}
