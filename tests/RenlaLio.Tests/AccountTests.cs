/*
 * The account and character screens against the stand-in account server: login, the character
 * list, a new character, the account panel, Verify, the servers, the legends and the saved account.
 */
using System.Net.Http;
using System.Xml.Linq;

namespace RenlaLio.Tests;

public class AccountTests
{
    /// <summary>
    /// Sixty seconds, passed to the first wait of a new client run and to the wait for entering the
    /// game; the other waits use WaitForScreen's default timeout.
    /// </summary>
    private const int Slow = 60000;

    /// <summary>
    /// The empty-field checks run in order: no name gives the account-name message first, and only
    /// after a name is typed does the password message show.
    /// </summary>
    [Fact]
    public void LoginRefusesEmptyFieldsAndWrongPasswordsAndShowsTheAccount()
    {
        using var server = StandInServer.Start();
        using var first = new ClientRun(server);
        first.WaitForScreen("\"PLAY\"", timeoutMs: Slow);
        first.Send("click PLAY");
        first.WaitForScreen("\"Enter your account name\"");
        first.Send("click LOGIN");
        first.WaitForScreen("\"Enter your account name.\"");
        first.Send("type gwen", "click LOGIN");
        first.WaitForScreen("\"Enter your password.\"");
        first.Send("type right1", "click LOGIN");
        // Waiting also for "Log In" to vanish means the name still typed in the form cannot end
        // the wait; only the signed-in screen does.
        string account = first.WaitForScreen("text \"gwen\"", without: "\"Log In\"");
        Assert.Contains("\"Verify\"", account);

        // The second client shares the first one's server, so gwen is a known account there and
        // only the password wrong1 is refused.
        using var second = new ClientRun(server);
        second.WaitForScreen("\"LOGIN\"", timeoutMs: Slow);
        second.Send("click LOGIN");
        second.WaitForScreen("\"Enter your password\"");
        second.Send("click Enter your account name", "type gwen", "click Enter your password", "type wrong1", "click LOGIN");
        second.WaitForScreen("\"Incorrect account name or password.\"");
    }

    /// <summary>
    /// No class is picked before CREATE CHARACTER, so the second run expects the new character to
    /// be listed as a Warrior at level 1 with 0 fame, one of two slots used and the new-character
    /// slot still offered.
    /// </summary>
    [Fact]
    public void PlayListsTheAccountsCharactersAndTheNewCharacterSlot()
    {
        using var server = StandInServer.Start();
        using var first = new ClientRun(server);
        first.Login("hana", "secret1");
        first.Send("click PLAY");
        string empty = first.WaitForScreen("\"0 of 2 character slots used\"");
        Assert.Contains("\"New Character\"", empty);
        first.Send("click CREATE");
        first.WaitForScreen("\"CREATE CHARACTER\"");
        first.Send("click CREATE CHARACTER");
        first.WaitForScreen("\"hana has joined Nexus.\"", timeoutMs: Slow);

        using var second = new ClientRun(server);
        second.Login("hana", "secret1");
        second.Send("click PLAY");
        string list = second.WaitForScreen("\"1 of 2 character slots used\"");
        Assert.Contains("\"Warrior\"", list);
        Assert.Contains("\"Level 1   0 fame\"", list);
        Assert.Contains("\"New Character\"", list);
    }

    [Fact]
    public void NewCharacterShowsTheChosenClassAndStartsTheCreation()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.Login("ivan", "secret1");
        client.Send("click PLAY");
        client.WaitForScreen("\"New Character\"");
        client.Send("click CREATE");
        // Iron Helm is looked for on the picker before any class is chosen; clicking Archer must
        // then bring up Novice Quiver.
        string picker = client.WaitForScreen("\"Available slots: 2 of 2\"");
        Assert.Contains("\"Iron Helm\"", picker);

        client.Send("click Archer");
        client.WaitForScreen("\"Novice Quiver\"");
        client.Send("click CREATE CHARACTER");
        client.WaitForScreen("\"Creating Archer\"");
    }

    [Fact]
    public void AccountPanelChangesTheNicknameRefusesTwoLettersAndLogsOut()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.Login("jude", "secret1");
        client.Send("click jude");
        string panel = client.WaitForScreen("\"Signed in as jude\"");
        Assert.Contains("\"CHANGE NICKNAME\"", panel);

        client.Send("click CHANGE NICKNAME");
        client.WaitForScreen("\"Nickname\"");
        // Two letters are refused with "Enter a nickname."; typing one more letter makes abc,
        // which is saved and closes the editor, hence the wait for SAVE to be gone.
        client.Send("click Nickname", "type ab", "click SAVE");
        client.WaitForScreen("\"Enter a nickname.\"");
        client.Send("type c", "click SAVE");
        client.WaitForScreen("text \"abc\"", without: "\"SAVE\"");

        client.Send("click LOG OUT");
        client.WaitForScreen("\"LOGIN\"", without: "\"abc\"");
        // Logging out must also delete the account.txt the client keeps in its local folder.
        Assert.False(File.Exists(Path.Combine(client.LocalFolder, "account.txt")));
    }

    [Fact]
    public async Task VerifyLinksTheIssuedCodeAndRefusesAWrongOne()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.Login("kyle", "secret1");
        client.Send("click Verify");
        client.WaitForScreen("\"Enter your code\"");
        // 0BAD is typed before any code has been issued, so it must be refused.
        client.Send("click Enter your code", "type 0BAD", "click VERIFY");
        client.WaitForScreen("\"That code is not valid. Get a new one from the Link Account panel.\"");

        using var http = new HttpClient();
        // The code comes straight from the account server's /discord/code as XML; the Code element
        // is typed into the dialog and the DiscordId element must later show on the account panel.
        var issued = XElement.Parse(await http.GetStringAsync($"http://127.0.0.1:{server.AccountPort}/discord/code"));
        client.Send("click CANCEL", "wait 500", "click Verify");
        client.WaitForScreen("\"Enter your code\"");
        client.Send("click Enter your code", $"type {issued.Element("Code").Value}", "click VERIFY");
        // The without text has no closing quote, so any screen text starting with Verify keeps the
        // wait going.
        client.WaitForScreen("\"PLAY\"", without: "\"Verify");
        client.Send("click kyle");
        client.WaitForScreen($"\"Discord ID: {issued.Element("DiscordId").Value}\"");
    }

    [Fact]
    public void ServersListsTheGameServerAndChoosingItSavesItsPort()
    {
        using var server = StandInServer.Start();
        // The client gets a fresh free port as its game port, not the server's, so a saved
        // SelectedGameServerPort equal to server.GamePort can only come from choosing the listed
        // server.
        using var client = new ClientRun(server.AccountPort, ProgramRun.FreePort(), server.CertificatePath);
        client.WaitForScreen("\"SERVERS\"", timeoutMs: Slow);
        client.Send("click SERVERS");
        string list = client.WaitForScreen("\"No server selected\"");
        Assert.Contains("\"Local\"", list);
        // Local with 0/50 matches the server entry Program.Main adds with a MaxPlayers of 50.
        Assert.Contains("\"Normal  0/50\"", list);

        client.Send("click Best Server");
        client.WaitForScreen("\"Selected: Local\"");
        Assert.Contains($"SelectedGameServerPort={server.GamePort}",
            File.ReadAllLines(Path.Combine(client.LocalFolder, "settings.txt")));
    }

    [Fact]
    public void LegendsLoadEachPeriodAndRetryAfterAFailure()
    {
        // Both ports are fixed before starting so the restarted server listens where the client
        // already points, letting Retry succeed.
        int accountPort = ProgramRun.FreePort(), gamePort = ProgramRun.FreePort();
        using var server = StandInServer.Start(accountPort, gamePort);
        using var client = new ClientRun(server);
        client.WaitForScreen("\"LEGENDS\"", timeoutMs: Slow);
        client.Send("click LEGENDS");
        client.WaitForScreen("\"No legends for this period yet.\"");
        client.Send("click Month", "wait 500", "click All Time");
        client.WaitForScreen("\"No legends for this period yet.\"");
        // The server's own output must show one legends request per period: week, month and all.
        foreach (string period in new[] { "week", "month", "all" })
            server.WaitForOutput("0 legends for " + period);

        server.Dispose();
        client.Send("click Week");
        client.WaitForScreen("\"Unable to reach the account server.\"");
        using var restarted = StandInServer.Start(accountPort, gamePort);
        client.Send("click Retry");
        client.WaitForScreen("\"No legends for this period yet.\"", without: "\"Retry\"");
    }

    /// <summary>
    /// After a restart the login form must come back with lena already in the name field, while the
    /// password has to be typed again.
    /// </summary>
    [Fact]
    public void RestartKeepsTheAccountNameButNotThePassword()
    {
        using var server = StandInServer.Start();
        using var client = new ClientRun(server);
        client.Login("lena", "secret1");

        using var restarted = client.Restart();
        restarted.WaitForScreen("\"LOGIN\"", timeoutMs: Slow);
        restarted.Send("click LOGIN");
        restarted.WaitForScreen("input \"lena\"");
        restarted.Send("click Enter your password", "type secret1", "click LOGIN");
        restarted.WaitForScreen("text \"lena\"", without: "\"Enter your password\"");
    }
}
