/*
 * Sort keys for the guild member list, with Activity at 0.
 */
namespace RenlaLio.Game.Components.Guild;

public enum GuildMemberSort
{
    Activity,
    Rank,
    Deposited,
    Name,
    Stars,
    Fame
}
