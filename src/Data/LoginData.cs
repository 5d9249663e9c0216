/*
 * The account name and password the player logged in with; the game server's Hello sends both.
 */
namespace RenlaLio.Data;

public sealed class LoginData : IGlobalData
{
    public string Username;
    public string Password;
}
