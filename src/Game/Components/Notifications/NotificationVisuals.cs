/*
 * Shared drawings of the notification centre: the letter icon of its launcher and title.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;

namespace RenlaLio.Game.Components.Notifications;

public static class NotificationVisuals
{
    /// <summary>
    /// An envelope of size x (size * 0.7): a light body, a darker flap line and an outline.
    /// </summary>
    public static Sprite Letter(int x, int y, int size)
    {
        var letter = new Sprite { X = x, Y = y, MouseEnabled = false };
        int width = size, height = Math.Max(4, size * 7 / 10), top = (size - height) / 2;
        letter.AddChild(new ColorRect(new ColorRectConfig { Y = top, Width = width, Height = height, Color = 0x2A2522 }));
        letter.AddChild(new ColorRect(new ColorRectConfig { X = 1, Y = top + 1, Width = width - 2, Height = height - 2, Color = 0xE9DFCB }));
        // The flap: two short bars meeting near the middle.
        int flap = Math.Max(1, size / 16);
        letter.AddChild(new ColorRect(new ColorRectConfig { X = 2, Y = top + height / 3, Width = width / 2 - 2, Height = flap, Color = 0x8C7A63 }));
        letter.AddChild(new ColorRect(new ColorRectConfig { X = width / 2, Y = top + height / 3, Width = width / 2 - 2, Height = flap, Color = 0x8C7A63 }));
        letter.AddChild(new ColorRect(new ColorRectConfig { X = width / 2 - flap, Y = top + height / 3, Width = flap * 2, Height = height / 3, Color = 0xB5392F }));
        return letter;
    }
}
