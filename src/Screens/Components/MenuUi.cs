/*
 * Static helpers that add coloured rectangles, shadowed text, notched plates and bordered panels
 * to a parent, plus a shared palette of colours and a translucency value for the menu pages.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Screens.Components;

/// <summary>
/// Shared UI primitives for the redesigned pages.
/// </summary>
internal static class MenuUi
{
    public const uint Surface = 0x1C1D21;
    public const uint Panel = 0x242529;
    public const uint PanelRaised = 0x2C2E33;
    public const uint Border = 0x464950;
    public const uint Accent = 0xB52D2D;
    public const uint Muted = 0xAEB1B8;
    public const uint Gold = 0xE7C85A;
    public const uint Success = 0x78C878;
    public const uint Danger = 0xEB7777;

    public const float TranslucentSurfaceAlpha = 0.58f;

    public static ColorRect Rect(Sprite parent, int x, int y, int width, int height, uint color = 0x000000) =>
        parent.AddChild(new ColorRect(new ColorRectConfig
        {
            X = x, Y = y, Width = width, Height = height, Color = color
        }));

    public static SimpleText Text(Sprite parent, string value, int x, int y, int size, uint color = 0xFFFFFF,
        UiAnchor anchor = UiAnchor.TopLeft, int maxWidth = 0)
    {
        var text = parent.AddChild(new SimpleText(new TextConfig
        {
            Text = value, X = x, Y = y, FontSize = size, FontType = Alloy.UiLib.Enums.FontType.Medium,
            Color = color, Anchor = anchor, Shadow = true
        }));
        // Text wider than maxWidth is scaled down uniformly, so a 200 wide label with maxWidth 150
        // gets scale 0.75; a maxWidth of 0 turns the limit off.
        if (maxWidth > 0 && text.Width > maxWidth) text.Scale = new(maxWidth / (float)text.Width);
        return text;
    }

    /// <summary>Plate with clipped corners.</summary>
    public static Sprite Plate(Sprite parent, int x, int y, int width, int height, uint color, int cut = 6)
    {
        var plate = parent.AddChild(new Container(new ContainerConfig
        {
            X = x, Y = y, Width = width, Height = height
        }));
        // Two overlapping rectangles form a cross that leaves each corner a cut by cut square
        // uncovered. With cut 6 and width 100, the full-height strip is 88 wide.
        Rect(plate, cut, 0, width - cut * 2, height, color);
        Rect(plate, 0, cut, width, height - cut * 2, color);
        return plate;
    }

    public static Container PanelBox(Sprite parent, int x, int y, int width, int height,
        uint accent = Accent, bool showAccent = true)
    {
        var box = parent.AddChild(new Container(new ContainerConfig
        {
            X = x, Y = y, Width = width, Height = height
        }));
        // The Border-coloured rectangle shows only as a 1 px frame around the Panel fill drawn
        // over it, and the optional accent is a 4 px stripe down the inner left side.
        Rect(box, 0, 0, width, height, Border);
        Rect(box, 1, 1, width - 2, height - 2, Panel);
        if (showAccent) Rect(box, 1, 1, 4, height - 2, accent);
        return box;
    }

    public static SimpleText SectionLabel(Sprite parent, string value, int x, int y, int maxWidth = 0) =>
        Text(parent, value.ToUpperInvariant(), x, y, 15, Muted, maxWidth: maxWidth);
}
