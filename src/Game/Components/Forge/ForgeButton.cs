/*
 * Thin GameWindowButton subclass for forge use that forwards its arguments to the base
 * constructor. The tinted form also supplies an empty string as the base's final argument.
 */
using System;
using RenlaLio.Game.Components.Common;

namespace RenlaLio.Game.Components.Forge;

internal sealed class ForgeButton : GameWindowButton
{
    public ForgeButton(string text, int width, int height, Action action, int fontSize)
        : base(text, width, height, action, fontSize)
    {
    }

    public ForgeButton(
        string text,
        int width,
        int height,
        Action action,
        int fontSize,
        uint tint,
        uint hoverTint,
        uint pressedTint)
        : base(text, width, height, action, fontSize, tint, hoverTint, pressedTint, "")
    {
    }
}
