/*
 * Draws a fixed-size badge with cut corners, a dark inset panel, a faint top highlight and the
 * centered, uppercased rarity name.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.XmlStructs;

namespace RenlaLio.Ui.Components.Elements;

public sealed class RarityBadge : Sprite
{
    public RarityBadge(ItemRarityVisual visual, int width = 180, int height = 42)
    {
        MouseEnabled = false;
        // Two overlapping rectangles, each inset 6 px on one axis, form the outer shape with
        // clipped corners.
        AddRect(6, 0, width - 12, height, visual.GradientStart); AddRect(0, 6, width, height - 12, visual.GradientStart);
        // The same shape inset by 1 to 2 px leaves a thin border in the gradient start color.
        AddRect(7, 2, width - 14, height - 4, 0x141820); AddRect(2, 7, width - 4, height - 14, 0x141820);
        AddRect(12, 4, width - 24, 1, visual.GradientEnd, .65f);
        var name = AddChild(new SimpleText(new() { Text = visual.Name.ToUpperInvariant(), FontSize = 20, FontType = FontType.MyriadPro, Color = visual.Color, OutlineThickness = 1 }));
        name.X = System.Math.Max(2, (width - name.Width) / 2); name.Y = System.Math.Max(2, (height - name.Height) / 2);
    }
    void AddRect(int x, int y, int w, int h, uint color, float alpha = 1) => AddChild(new ColorRect(new() { X = x, Y = y, Width = w, Height = h, Color = color, Alpha = alpha }));
}
