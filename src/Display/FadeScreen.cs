/*
 * Covers the screen with one solid-colour rectangle for transitions. The rectangle starts at 1280
 * by 720, and OnResize stretches it to each new size.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Display;

/// <summary>
/// Reusable full-screen fade panel for UI screen transitions.
/// </summary>
public class FadeScreen : Screen
{
    private readonly ColorRect _rect;

    public FadeScreen(uint color)
    {
        _rect = new ColorRect(new ColorRectConfig
        {
            X = 0,
            Y = 0,
            Width = 1280,
            Height = 720,
            Color = color
        });

        base.AddChild(_rect);
    }

    public void SetFadeColor(uint color)
    {
        _rect.SetColor(color, 1f);
    }

    protected override void OnResize(ResizeEvent args)
    {
        _rect.Resize(args.Width, args.Height);
    }
}
