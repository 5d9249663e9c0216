/*
 * The program's start: loading, the title screen, the startup failure with Retry, and EXIT.
 */
namespace RenlaLio.Tests;

/// <summary>
/// Each test starts its own server and client, so every case runs the program's start from the
/// beginning.
/// </summary>
public class StartupTests
{
    [Fact]
    public void TitleScreenShowsItsMenuAfterLoading()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);

        string screen = client.WaitForScreen("\"PLAY\"");

        Assert.Contains("\"EDITOR\"", screen);
        Assert.Contains("\"EXIT\"", screen);
        Assert.Contains("\"LOGIN\"", screen);
    }

    [Fact]
    public void StartupFailureOffersRetryThatReachesTheTitleScreen()
    {
        // Both ports are free but nothing listens on them yet, so the client's start fails and
        // shows Retry; the server is started on those same two ports only afterwards, which lets
        // the Retry click succeed.
        int accountPort = ProgramRun.FreePort(), gamePort = ProgramRun.FreePort();
        using var client = new ClientRun(accountPort, gamePort, "");

        client.WaitForScreen("\"Retry\"");

        using var server = StandInServer.Start(accountPort, gamePort);
        client.Send("click Retry");
        string screen = client.WaitForScreen("\"PLAY\"", without: "\"Retry\"");

        Assert.Contains("\"LOGIN\"", screen);
    }

    [Fact]
    public void ExitEndsTheProgram()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.WaitForScreen("\"EXIT\"");

        client.Send("click EXIT", "wait 20000");

        // The click is followed by a 20000 wait command, and the test passes only if
        // WaitForExit(10000) reports that the process has ended.
        Assert.True(client.WaitForExit(10000));
    }
}
