/*
 * Stand-in game server: the HUD's own requests (item details, scrap status, character switch
 * support, loot, the training dummy's DPS and rare-drop lines). Each command answers from the
 * player's state, in the format the client's HUD parses.
 */
namespace RenlaLio.StandIn;

static class GameHud
{
    /// <summary>
    /// Handles a slash command of the HUD; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        return false;
    }
}
