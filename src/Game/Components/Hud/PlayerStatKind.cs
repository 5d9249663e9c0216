/*
 * Player stats shown on the HUD, from Hp and Mp to Wisdom.
 */
namespace RenlaLio.Game.Components.Hud;

public enum PlayerStatKind
{
    Hp,
    Mp,
    Attack,
    Defense,
    Speed,
    Dexterity,
    Vitality,
    Wisdom
}
