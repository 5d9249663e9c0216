/*
 * The client's requests to the account server at Settings.AccountServerAddress. Each is an HTTP
 * POST of form fields answered with XML; an Error element carries the server's refusal. The tasks
 * never fault: a failure comes back as an AppResponse with Success false and the message to show,
 * and a server that cannot be reached or read also leaves an AppRequestFailedFlag in GlobalData.
 * What a request brings back is stored in GlobalData.
 */
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;
using RenlaLio.Data;
using RenlaLio.State;

namespace RenlaLio.AppEngine;

public static class AppRequests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Fetches the server list and, when the saved account has a password, logs it in again.
    /// </summary>
    public static async Task Startup()
    {
        if (!(await GetServers()).Success) return;
        var login = GlobalData.Get<LoginData>();
        if (login != null && !string.IsNullOrEmpty(login.Password))
            await Login(login.Username, login.Password);
    }

    /// <summary>
    /// The account server makes the account on the first login of a new name.
    /// </summary>
    public static async Task<AppResponse> Login(string username, string password)
    {
        var (response, xml) = await Send("account/verify", ("username", username), ("password", password));
        if (!response.Success) return response;
        GlobalData.Add(new LoginData { Username = username, Password = password });
        GlobalData.Add(new AccountData(xml));
        return response;
    }

    public static async Task<AppResponse> GetCharList()
    {
        var (response, xml) = await SendAsAccount("char/list");
        if (!response.Success) return response;
        GlobalData.Add(new CharacterListData(xml));
        GlobalData.Add(new AccountData(xml.Element("Account")));
        return response;
    }

    public static async Task<AppResponse> GetServers()
    {
        var (response, xml) = await Send("server/list");
        if (response.Success) GlobalData.Add(new ServerListData(xml));
        return response;
    }

    public static async Task<AppResponse> ChangeName(string name)
    {
        var (response, xml) = await SendAsAccount("account/changeName", ("name", name));
        if (response.Success) GlobalData.Add(new AccountData(xml));
        return response;
    }

    public static async Task<AppResponse> LinkDiscord(string code)
    {
        var (response, xml) = await SendAsAccount("account/linkDiscord", ("code", code));
        if (response.Success) GlobalData.Add(new AccountData(xml));
        return response;
    }

    /// <summary>
    /// Period is "week", "month" or "all".
    /// </summary>
    public static async Task<(AppResponse, LegendEntry[])> GetLegends(string period)
    {
        var (response, xml) = await Send("legends", ("period", period));
        return (response, response.Success ? xml.Elements("Entry").Select(entry => new LegendEntry(entry)).ToArray() : []);
    }

    private static Task<(AppResponse, XElement)> SendAsAccount(string path, params (string, string)[] fields)
    {
        var login = GlobalData.Get<LoginData>();
        if (login == null)
            return Task.FromResult((new AppResponse { Message = "Not logged in." }, (XElement)null));
        return Send(path, [("username", login.Username), ("password", login.Password), .. fields]);
    }

    private static async Task<(AppResponse, XElement)> Send(string path, params (string Key, string Value)[] fields)
    {
        string message;
        try
        {
            var uri = new Uri(new Uri(Settings.AccountServerAddress.Value.TrimEnd('/') + "/"), path);
            using var content = new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Key, field.Value)));
            using var reply = await Http.PostAsync(uri, content);
            var xml = XElement.Parse(await reply.Content.ReadAsStringAsync());
            if (xml.Name == "Error")
                return (new AppResponse { Message = xml.Value }, null);
            return (new AppResponse { Success = true }, xml);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            message = "Unable to reach the account server.";
        }
        catch (XmlException)
        {
            message = "The account server sent an unreadable reply.";
        }

        GlobalData.Add(new AppRequestFailedFlag(message));
        return (new AppResponse { Message = message }, null);
    }
}
