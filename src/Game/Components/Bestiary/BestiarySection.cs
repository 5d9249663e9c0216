/*
 * Sections of the bestiary window: bestiary, achievements and the item album.
 */
namespace RenlaLio.Game.Components.Bestiary;

public enum BestiarySection
{
    Bestiary,
    Achievements,
    ItemAlbum
}
