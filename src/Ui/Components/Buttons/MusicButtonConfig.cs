/*
 * Placement, size, opacity and anchor settings for a music button. New configs start opaque and
 * top-left anchored rather than zeroed.
 */
using Alloy.UiLib.Enums;

namespace RenlaLio.Ui.Components.Buttons;

public struct MusicButtonConfig
{
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public float Alpha;
    public UiAnchor Anchor;

    public MusicButtonConfig()
    {
        X = 0;
        Y = 0;
        Width = 0;
        Height = 0;
        Alpha = 1f;
        Anchor = UiAnchor.TopLeft;
    }
}
