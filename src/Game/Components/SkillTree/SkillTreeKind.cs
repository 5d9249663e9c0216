/*
 * The skill tree scope: per character or for the whole account.
 */
namespace RenlaLio.Game.Components.SkillTree;

public enum SkillTreeKind
{
    Character,
    Account
}
