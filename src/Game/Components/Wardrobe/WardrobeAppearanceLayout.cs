/*
 * Fixed panel coordinates: each channel row, with the channel clamped to 0..2, starts 64 pixels
 * below the previous one, and the input and reset controls sit just below its label.
 */
using System;

namespace RenlaLio.Game.Components.Wardrobe;

public static class WardrobeAppearanceLayout
{
    public const int Left = 864, Right = 1222, ChannelY = 374, RowHeight = 64, FirstRowY = 418;
    public static int LabelY(int channel) => FirstRowY + Math.Clamp(channel, 0, 2) * RowHeight;
    public static int InputY(int channel) => LabelY(channel) + 18;
    public static int ResetY(int channel) => LabelY(channel) + 14;
}
