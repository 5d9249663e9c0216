using Alloy.UiLib.Core;
using OpenTK.Mathematics;

namespace RenlaLio.Screens.Components;

/// <summary>
/// Title screen wrapper that scales its surface to the window while keeping
/// a 1280x720 authored layout.
/// </summary>
public abstract class ResponsiveTitleScreen : TitleScreenBase
{
    protected readonly Sprite Surface = new();
    protected int LayoutWidth = 1280;
    protected int LayoutHeight = 720;

    protected ResponsiveTitleScreen(ScreenType type = ScreenType.Other) : base(type) => AddChild(Surface);

    protected override void OnResize(ResizeEvent args)
    {
        base.OnResize(args);
        // Uses the smaller axis ratio so the 1280x720 layout always fits. The floor of 0.1 avoids
        // a zero scale. Example: a 1920x1200 window gives min(1.5, 1.667) = 1.5.
        var scale = Math.Max(0.1f, Math.Min(args.Width / 1280f, args.Height / 720f));
        Surface.Scale = new Vector2(scale);
        // The layout size is given in unscaled units, so at 1920x1200 and scale 1.5 the layout is
        // 1280x800.
        LayoutWidth = (int)(args.Width / scale);
        LayoutHeight = (int)(args.Height / scale);
        // Subclasses position items after the scale and layout size are updated.
        LayoutMenu();
    }

    protected abstract void LayoutMenu();
}
