/*
 * Vault button that passes its arguments straight to GameWindowButton; the second constructor adds
 * normal, hover and pressed tints and passes an empty string as the last base argument.
 */
using RenlaLio.Game.Components.Common;

namespace RenlaLio.Game.Components.Vault;

internal class VaultButton : GameWindowButton
{
    public VaultButton(string text, int width, int height, Action action, int fontSize)
        : base(text, width, height, action, fontSize)
    {
    }

    public VaultButton(string text, int width, int height, Action action, int fontSize,
        uint tint, uint hoverTint, uint pressedTint)
        : base(text, width, height, action, fontSize, tint, hoverTint, pressedTint, "")
    {
    }
}
