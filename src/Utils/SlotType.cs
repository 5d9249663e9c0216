/*
 * Slot kinds compared against an item's SlotType number.
 */
namespace RenlaLio.Utils;

public enum SlotType
{
    /// <summary>Glyph items, which have no tier.</summary>
    GlyphSlot = 30
}
