/*
 * Runs the client and the stand-in server as the README starts them, each in its own process:
 * the client gets a fresh local folder whose settings point at the server's ports, and is driven
 * by typed commands on its standard input.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenlaLio.Tests;

public sealed class StandInServer : IDisposable
{
    private readonly Process _process;
    public readonly int AccountPort;
    public readonly int GamePort;
    public readonly string CertificatePath;

    private StandInServer(int accountPort, int gamePort, string certificatePath)
    {
        AccountPort = accountPort;
        GamePort = gamePort;
        CertificatePath = certificatePath;
        _process = ProgramRun.Start("RenlaLio.StandInServer.dll",
            $"--account-port {accountPort} --game-port {gamePort} --game-cert \"{certificatePath}\"", null);
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!ProgramRun.Listening(accountPort) || !ProgramRun.Listening(gamePort))
        {
            if (DateTime.UtcNow > deadline || _process.HasExited)
                throw new InvalidOperationException("the stand-in server did not start");
            Thread.Sleep(100);
        }
    }

    public static StandInServer Start(int accountPort = 0, int gamePort = 0) =>
        new(accountPort == 0 ? ProgramRun.FreePort() : accountPort, gamePort == 0 ? ProgramRun.FreePort() : gamePort,
            Path.Combine(Path.GetTempPath(), "renlalio-test-" + Guid.NewGuid().ToString("N") + ".cer"));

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
    {
        LocalFolder = Path.Combine(Path.GetTempPath(), "renlalio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(LocalFolder);
        File.WriteAllLines(Path.Combine(LocalFolder, "settings.txt"),
        [
            $"AccountServerAddress=http://127.0.0.1:{accountPort}",
            $"SelectedGameServerPort={gamePort}",
            $"GameServerCertificate={certificatePath}"
        ]);
        _process = ProgramRun.Start("RenlaLio.dll", "", LocalFolder);
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_output) _output.AppendLine(e.Data);
        };
        _process.BeginOutputReadLine();
    }

    public ClientRun(StandInServer server) : this(server.AccountPort, server.GamePort, server.CertificatePath) { }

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

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(LocalFolder, true);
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

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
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
