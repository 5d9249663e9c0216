/*
 * Entity animation kinds: Stand at 0, then Walk and Attack.
 */
namespace RenlaLio.Game.Objects.Enums;

public enum AnimationType
{
    Stand,
    Walk,
    Attack,
}
