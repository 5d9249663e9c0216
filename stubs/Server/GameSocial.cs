/*
 * Stand-in game server: trades, guilds, vaults, the gift chest and the market. Each command answers from
 * the player's state, in the format the client's window parses.
 */
namespace RenlaLio.StandIn;

static class GameSocial
{
    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        return false;
    }
}
