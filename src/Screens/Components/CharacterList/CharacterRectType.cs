/*
 * Entries in the character list: a live character, a graveyard character or a new slot.
 */
namespace RenlaLio.Screens.Components.CharacterList;

public enum CharacterRectType
{
    Character,
    GraveyardCharacter,
    NewCharacter
}
