/*
 * Stand-in account server: HTTP on 127.0.0.1 (port 8080, RENLALIO_ACCOUNT_PORT or --account-port).
 * Every request is a GET or POST whose fields come from the query string or a form body; the reply
 * is XML computed from AccountStore.Shared, or <Error>message</Error> with a 4xx status. One line
 * is printed per request.
 *
 *   /account/verify       username, password         -> Account (makes the account on a new name)
 *   /account/changeName   username, password, name   -> Account
 *   /account/linkDiscord  username, password, code   -> Account
 *   /char/list            username, password         -> Chars (living characters, Graveyard, Account)
 *   /server/list                                     -> Servers
 *   /legends              period (week, month, all)  -> Legends
 *   /discord/code         discordId (optional)       -> DiscordCode (stands in for the Discord panel)
 */
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace RenlaLio.StandIn;

/// <summary>
/// Start binds an HttpListener, and a background accept thread hands each request to the thread
/// pool, so requests are served concurrently and share only AccountStore.Shared, whose lock orders
/// them. Serve merges query-string and form-body fields into one collection, trims a trailing slash
/// from the path, and passes both to Handle, which dispatches on the exact path. Any RequestError
/// raised there becomes its status code and an Error element; other exceptions are not caught. Only
/// /account/verify goes through Login and can create an account; the other account requests go
/// through Authorise, whose Verify call never creates one and answers 403 on a mismatch.
/// </summary>
static class AccountServer
{
    private const int LegendCount = 20;

    public static void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"[account] listening on http://127.0.0.1:{port}/");
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }) { IsBackground = true, Name = "account-accept" }.Start();
    }

    private static void Serve(HttpListenerContext context)
    {
        string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        var fields = HttpUtility.ParseQueryString(context.Request.Url.Query);
        if (context.Request.HasEntityBody)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            fields.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
        }

        int status = 200;
        string summary;
        XElement reply;
        try
        {
            (reply, summary) = Handle(path, fields);
        }
        catch (RequestError error)
        {
            status = error.Status;
            summary = error.Message;
            reply = new XElement("Error", error.Message);
        }

        Console.WriteLine($"[account] {context.Request.HttpMethod} {path} {fields["username"]} -> {status} {summary}");
        byte[] body = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
        // The listener may have answered already (411 to a body-less POST) or the client gone.
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch (Exception e) when (e is ObjectDisposedException or HttpListenerException or IOException)
        {
            Console.WriteLine($"[account] reply to {path} not sent: {e.Message}");
        }
    }

    private static (XElement, string) Handle(string path, System.Collections.Specialized.NameValueCollection fields)
    {
        var store = AccountStore.Shared;
        switch (path)
        {
            case "/account/verify":
            {
                var account = store.Login(fields["username"], fields["password"], out string error) ?? throw new RequestError(403, error);
                return (AccountXml(account), $"account {account.Id} {account.Name}");
            }
            case "/account/changeName":
            {
                var account = Authorise(fields);
                if (!store.ChangeName(account, fields["name"], out string error)) throw new RequestError(400, error);
                return (AccountXml(account), $"nickname now {account.Name}");
            }
            case "/account/linkDiscord":
            {
                var account = Authorise(fields);
                if (!store.LinkDiscord(account, fields["code"], out string error)) throw new RequestError(400, error);
                return (AccountXml(account), $"linked Discord {account.DiscordId}");
            }
            case "/char/list":
            {
                var account = Authorise(fields);
                var living = store.Living(account);
                var graveyard = store.Graveyard(account);
                var xml = new XElement("Chars",
                    new XElement("MaxNumChars", account.MaxNumChars),
                    living.Select(CharacterXml),
                    new XElement("Graveyard", graveyard.Select(CharacterXml)),
                    AccountXml(account));
                return (xml, $"{living.Count} of {account.MaxNumChars} characters, {graveyard.Count} dead");
            }
            case "/server/list":
            {
                var servers = store.Servers.Select(server => new XElement("Server",
                    new XElement("Name", server.Name),
                    new XElement("Port", server.Port),
                    new XElement("Players", server.Players),
                    new XElement("MaxPlayers", server.MaxPlayers),
                    new XElement("Online", server.Online),
                    new XElement("AdminOnly", server.AdminOnly))).ToList();
                return (new XElement("Servers", servers),
                    string.Join(", ", servers.Select(s => $"{s.Element("Name")!.Value}:{s.Element("Port")!.Value} online {s.Element("Online")!.Value}")));
            }
            case "/legends":
            {
                string period = fields["period"] ?? "all";
                if (period is not ("week" or "month" or "all")) throw new RequestError(400, $"Unknown period '{period}'.");
                var legends = store.Legends(period, LegendCount);
                var xml = new XElement("Legends", legends.Select(entry => new XElement("Entry",
                    new XElement("Name", entry.Account.Name),
                    CharacterXml(entry.Character))));
                return (xml, $"{legends.Count} legends for {period}");
            }
            case "/discord/code":
            {
                var (code, discordId) = store.IssueDiscordCode(fields["discordId"]);
                Console.WriteLine($"[account] Discord link code {code} issued for Discord user {discordId}");
                return (new XElement("DiscordCode", new XElement("Code", code), new XElement("DiscordId", discordId)), $"code {code}");
            }
            default:
                throw new RequestError(404, $"No such request: {path}");
        }
    }

    private static StoredAccount Authorise(System.Collections.Specialized.NameValueCollection fields) =>
        AccountStore.Shared.Verify(fields["username"], fields["password"])
        ?? throw new RequestError(403, "Incorrect account name or password.");

    /// <summary>In the form the client's AccountData(XElement) and ClassStats(XElement) read.</summary>
    private static XElement AccountXml(StoredAccount account) => new("Account",
        new XElement("AccountId", account.Id),
        new XElement("Name", account.Name),
        new XElement("DiscordLinked", account.DiscordId.Length != 0),
        new XElement("DiscordId", account.DiscordId),
        new XElement("Stats", AccountStore.Shared.ClassStats(account).Select(stats => new XElement("ClassStats",
            new XElement("objectType", stats.ObjectType),
            new XElement("BestFame", stats.BestFame),
            new XElement("BestLevel", stats.BestLevel)))));

    /// <summary>In the form the client's Character(XElement) reads.</summary>
    private static XElement CharacterXml(StoredCharacter character) => new("Char",
        new XElement("Id", character.Id),
        new XElement("ObjectType", character.ObjectType),
        new XElement("Level", character.Level),
        new XElement("CurrentFame", character.Fame),
        new XElement("Equipment", string.Join(",", character.Equipment)),
        new XElement("CreatedAt", character.CreatedAt),
        new XElement("DeadAt", character.DeadAt),
        new XElement("MaxHitPoints", character.MaxHp),
        new XElement("MaxMagicPoints", character.MaxMp),
        new XElement("Attack", character.Attack),
        new XElement("Defense", character.Defense),
        new XElement("Speed", character.Speed),
        new XElement("Dexterity", character.Dexterity),
        new XElement("Vitality", character.Vitality),
        new XElement("Wisdom", character.Wisdom),
        new XElement("Summary", character.SummaryJson));

    private sealed class RequestError(int status, string message) : Exception(message)
    {
        public readonly int Status = status;
    }
}
