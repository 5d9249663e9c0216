/*
 * Potion maximum tiers: None at 0, then Regular, then Greater.
 */
namespace RenlaLio.Game.Components.Hud;

public enum PotionMaxTier
{
    None,
    Regular,
    Greater
}
