/*
 * Holds one player stat's base, gear and exalt parts, its total, and potion-tier maxed state.
 */
namespace RenlaLio.Game.Components.Hud;

public readonly record struct PlayerStatBreakdown(int BaseValue, int GearBonus, int ExaltBonus, PotionMaxTier PotionTier)
{ public int Total => BaseValue + GearBonus; public bool PotionMaxed => PotionTier == PotionMaxTier.Greater; }
