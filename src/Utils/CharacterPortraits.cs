/*
 * Builds the square portrait of a character record: the class in its default look, since the
 * record carries no skin or dyes.
 */
using Alloy.UiLib.Enums;
using RenlaLio.Data;
using RenlaLio.Game.Components.Hud;

namespace RenlaLio.Utils;

public static class CharacterPortraits
{
    public static CharacterPortraitRect Create(Character character, int size, int x, int y, UiAnchor anchor = UiAnchor.TopLeft)
    {
        var portrait = new CharacterPortraitRect(size, size) { X = x, Y = y };
        portrait.SetAnchor(anchor);
        portrait.SetAppearance(character.ObjectType, 0, 0, 0);
        return portrait;
    }
}
