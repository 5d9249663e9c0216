/*
 * Draw layer for an ascension aura: behind the character or in front of it.
 */
namespace Common.Game;

public enum AscendencyAuraLayer
{
    Back,
    Front,
}
