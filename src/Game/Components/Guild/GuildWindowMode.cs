/*
 * The two guild window views: the overview and the member list.
 */
namespace RenlaLio.Game.Components.Guild;

public enum GuildWindowMode
{
    Overview,
    Members
}
