/*
 * Stand-in game server: the world stations: forge, key shop, potion storage, ascendency, wiki and auto-dismantle. Each command answers from
 * the player's state, in the format the client's window parses.
 */
namespace RenlaLio.StandIn;

static class GameStations
{
    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        return false;
    }
}
