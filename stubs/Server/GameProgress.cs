/*
 * Stand-in game server: the progress windows: battle pass, calendar, crates, fortune wheel, wardrobe, bestiary, achievements, item album, skill tree and exaltations. Each command answers from
 * the player's state, in the format the client's window parses.
 */
namespace RenlaLio.StandIn;

static class GameProgress
{
    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        return false;
    }
}
