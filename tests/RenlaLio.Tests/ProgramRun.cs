/*
 * Runs the client and the stand-in server as the README starts them, each in its own process:
 * the client gets a fresh local folder whose settings point at the server's ports, and is driven
 * by typed commands on its standard input.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RenlaLio.Tests;

public sealed class StandInServer : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    public readonly int AccountPort;
    public readonly int GamePort;
    public readonly string CertificatePath;

    private StandInServer(int accountPort, int gamePort, string certificatePath, string options = "")
    {
        AccountPort = accountPort;
        GamePort = gamePort;
        CertificatePath = certificatePath;
        _process = ProgramRun.Start("RenlaLio.StandInServer.dll",
            $"--account-port {accountPort} --game-port {gamePort} --game-cert \"{certificatePath}\" {options}", null);
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_output) _output.AppendLine(e.Data);
        };
        _process.BeginOutputReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!ProgramRun.Listening(accountPort) || !ProgramRun.Listening(gamePort))
        {
            if (DateTime.UtcNow > deadline || _process.HasExited)
            {
                Dispose();
                throw new InvalidOperationException("the stand-in server did not start:\n" + Output);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>The lines the server printed, one for each request it handled.</summary>
    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>Waits until the server has printed the text, and returns its output.</summary>
    public string WaitForOutput(string text, int timeoutMs = 20000, int from = 0)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (Output[from..].Contains(text)) return Output;
            Thread.Sleep(200);
        }
        throw new TimeoutException($"the server never printed {text}:\n{Output}");
    }

    public static StandInServer Start(int accountPort = 0, int gamePort = 0, string options = "")
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return new(accountPort == 0 ? ProgramRun.FreePort() : accountPort, gamePort == 0 ? ProgramRun.FreePort() : gamePort,
                    Path.Combine(Path.GetTempPath(), "renlalio-test-" + Guid.NewGuid().ToString("N") + ".cer"), options);
            }
            // A free port can be taken by another connection before the server binds it: try others.
            catch (InvalidOperationException) when (accountPort == 0 && gamePort == 0 && attempt < 3)
            {
            }
        }
    }

    /// <summary>Starts the server with more options, e.g. "--start-fame 2500".</summary>
    public static StandInServer StartWith(string options) => Start(options: options);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        File.Delete(CertificatePath);
    }
}

public sealed class ClientRun : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    public readonly string LocalFolder;

    public ClientRun(int accountPort, int gamePort, string certificatePath)
        : this(Path.Combine(Path.GetTempPath(), "renlalio-test-" + Guid.NewGuid().ToString("N")),
            $"AccountServerAddress=http://127.0.0.1:{accountPort}",
            $"SelectedGameServerPort={gamePort}",
            $"GameServerCertificate={certificatePath}")
    {
    }

    /// <summary>Runs the client on the local folder, first writing its settings when given.</summary>
    private ClientRun(string localFolder, params string[] settings)
    {
        LocalFolder = localFolder;
        if (settings.Length != 0)
        {
            Directory.CreateDirectory(LocalFolder);
            File.WriteAllLines(Path.Combine(LocalFolder, "settings.txt"), settings);
        }
        _process = ProgramRun.Start("RenlaLio.dll", "", LocalFolder);
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_output) _output.AppendLine(e.Data);
        };
        _process.BeginOutputReadLine();
    }

    public ClientRun(StandInServer server) : this(server.AccountPort, server.GamePort, server.CertificatePath) { }

    /// <summary>A run on the server whose settings also hold the given lines (Name=value).</summary>
    public ClientRun(StandInServer server, params string[] settings)
        : this(Path.Combine(Path.GetTempPath(), "renlalio-test-" + Guid.NewGuid().ToString("N")),
            [$"AccountServerAddress=http://127.0.0.1:{server.AccountPort}", $"SelectedGameServerPort={server.GamePort}",
                $"GameServerCertificate={server.CertificatePath}", .. settings])
    {
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public bool HasExited => _process.HasExited;

    public void Send(params string[] commands)
    {
        foreach (var command in commands) _process.StandardInput.WriteLine(command);
        _process.StandardInput.Flush();
    }

    /// <summary>
    /// Asks for the screen every half second until a dump holds the text (and not the unwanted
    /// text, when given), and returns that dump.
    /// </summary>
    public string WaitForScreen(string text, string without = null, int timeoutMs = 30000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        int seen = 0;
        while (DateTime.UtcNow < deadline && !_process.HasExited)
        {
            Send("screen", "wait 500");
            Thread.Sleep(700);
            string output = Output;
            int start = output.LastIndexOf("screen ", StringComparison.Ordinal);
            if (start >= seen)
            {
                string dump = output[start..];
                if (dump.Contains(text) && (without == null || !dump.Contains(without))) return dump;
                seen = start + 1;
            }
        }
        throw new TimeoutException($"no screen showed {text} without {without}; output:\n{Output}");
    }

    public bool WaitForExit(int timeoutMs) => _process.WaitForExit(timeoutMs);

    /// <summary>
    /// Logs in from the corner's LOGIN on a title screen and returns the screen that shows the account.
    /// </summary>
    public string Login(string name, string password)
    {
        WaitForScreen("\"LOGIN\"", timeoutMs: 60000);
        Send("click LOGIN");
        string form = WaitForScreen("\"Enter your password\"");
        // A saved account name fills the name field (the form's first input): it is erased first.
        string shown = Regex.Match(form, "input\\*? \"([^\"]*)\"").Groups[1].Value;
        Send($"click {shown}");
        if (shown != "Enter your account name") Send(Enumerable.Repeat("key Backspace", shown.Length).ToArray());
        Send($"type {name}", "click Enter your password", $"type {password}", "click LOGIN");
        return WaitForScreen($"text \"{name}\"", without: "\"Enter your password\"");
    }

    /// <summary>
    /// Logs a new account in, makes its first character (of the class, when named) and waits for
    /// the Nexus HUD.
    /// </summary>
    public void EnterNexus(string name, string className = null)
    {
        Login(name, "secret1");
        Send("click PLAY");
        WaitForScreen("\"CREATE\"");
        Send("click CREATE");
        WaitForScreen("\"CREATE CHARACTER\"");
        if (className != null) Send($"click {className}", "wait 300");
        Send("click CREATE CHARACTER");
        // The join line shows under the arrival screen, which takes the clicks until it fades.
        WaitForScreen($"\"{name} has joined Nexus.\"", "\"Entering\"", 60000);
    }

    /// <summary>Quits this run and starts the client again on the same local folder.</summary>
    public ClientRun Restart()
    {
        Send("quit");
        WaitForExit(30000);
        return new ClientRun(LocalFolder);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        if (Directory.Exists(LocalFolder)) Directory.Delete(LocalFolder, true);
    }
}

internal static class ProgramRun
{
    public static Process Start(string dll, string arguments, string localFolder)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };
        if (localFolder != null) info.Environment["RENLALIO_LOCAL"] = localFolder;
        return Process.Start(info);
    }

    private static readonly HashSet<int> HandedOut = new();

    /// <summary>
    /// A free port that this test run has not handed out before, so two servers never share one.
    /// </summary>
    public static int FreePort()
    {
        while (true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            lock (HandedOut)
                if (HandedOut.Add(port)) return port;
        }
    }

    public static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
