/*
 * Stand-in server for the client: starts the account server (HTTP) and the game server (TLS), both
 * on 127.0.0.1, sharing one in-memory store (AccountStore.Shared), and runs until the process is
 * stopped. Options: --account-port N (RENLALIO_ACCOUNT_PORT, default 8080) and --game-port N
 * (RENLALIO_GAME_PORT, default 2050), the port the server list names; the game server reads its
 * own options (GameServer.cs).
 */
namespace RenlaLio.StandIn;

static class Program
{
    public static void Main(string[] args)
    {
        int accountPort = int.TryParse(Option(args, "--account-port", "RENLALIO_ACCOUNT_PORT"), out int port) ? port : 8080;
        int gamePort = int.TryParse(Option(args, "--game-port", "RENLALIO_GAME_PORT"), out port) ? port : 2050;

        AccountStore.Shared.Servers.Add(new StoredServer { Name = "Local", Port = gamePort, MaxPlayers = 50 });
        AccountServer.Start(accountPort);

        // The game server (GameServer.cs) reads its own options from args.
        GameServer.Start(args);

        Thread.Sleep(Timeout.Infinite);
    }

    public static string Option(string[] args, string name, string environment)
    {
        int index = Array.IndexOf(args, name);
        if (index >= 0 && index + 1 < args.Length) return args[index + 1];
        string value = Environment.GetEnvironmentVariable(environment);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
