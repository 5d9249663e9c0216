/*
 * The one connection to the game server. Connect opens TCP to Settings.GameServerAddress and the
 * selected port, runs TLS (the server's certificate must be trusted by the system or, when
 * Settings.GameServerCertificate names a file, be exactly that certificate) and sends Hello.
 * Received packets are queued by the transport's read loop and handled on the game thread by
 * Update, once per frame, then returned to their pools. A lost connection is reported in a dialog
 * and the title screen is shown again.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Screens;
using RenlaLio.State;
using RenlaLio.Ui.Components.Dialogs;

namespace RenlaLio.Networking;

public static class Client
{
    /// <summary>
    /// The game id a first Hello asks for: the Nexus.
    /// </summary>
    public const int NexusGameId = -2;

    private static readonly ConcurrentQueue<IIncomingPacket> Received = new();
    private static readonly object Gate = new();
    private static SecurePacketTransport _transport;
    private static SocketSendState _send;
    private static TcpClient _tcp;
    private static int _connection;
    private static string _failure;

    public static ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public static bool IsConnecting;
    public static bool IsReconnecting;
    /// <summary>
    /// The world being travelled to, shown by the loading cover until the server names the map.
    /// </summary>
    public static string PendingWorldName;

    /// <summary>
    /// Starts connecting in the background; Hello is queued first, so it leads whatever else is
    /// queued before the handshake ends.
    /// </summary>
    public static void Connect()
    {
        Disconnect();
        int connection;
        lock (Gate)
        {
            connection = ++_connection;
            _failure = null;
            _send = new SocketSendState();
        }

        IsConnecting = true;
        LoginData login = GlobalData.Get<LoginData>();
        var hello = BasePacket<Hello>.CreatePacket();
        hello.BuildVersion = "0.3.3";
        hello.GameId = NexusGameId;
        hello.Username = login?.Username ?? "";
        hello.Password = login?.Password ?? "";
        hello.MapJSON = "";
        QueuePacket(hello);

        _ = ConnectAsync(connection, Settings.GameServerAddress, Settings.SelectedGameServerPort, Settings.GameServerCertificate);
    }

    private static async Task ConnectAsync(int connection, string host, ushort port, string certificateFile)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(host, port).ConfigureAwait(false);
            var ssl = new SslStream(tcp.GetStream(), false,
                (_, certificate, _, errors) => AcceptCertificate(certificate, errors, certificateFile));
            await ssl.AuthenticateAsClientAsync(host).ConfigureAwait(false);
            lock (Gate)
            {
                if (connection != _connection)
                {
                    ssl.Dispose();
                    tcp.Dispose();
                    return;
                }

                _tcp = tcp;
                _transport = new SecurePacketTransport(ssl, _send, Deliver, reason => Failed(connection, reason));
                State = ConnectionState.Connected;
                _transport.Start();
                _transport.Flush();
            }
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            Failed(connection, $"Could not connect to {host}:{port}: {ex.Message}");
        }
    }

    private static bool AcceptCertificate(X509Certificate certificate, SslPolicyErrors errors, string certificateFile)
    {
        if (string.IsNullOrWhiteSpace(certificateFile))
            return errors == SslPolicyErrors.None;

        if (certificate == null || !File.Exists(certificateFile))
            return false;

        using X509Certificate2 expected = X509CertificateLoader.LoadCertificateFromFile(certificateFile);
        return certificate.GetRawCertData().AsSpan().SequenceEqual(expected.RawData);
    }

    private static bool Deliver(IIncomingPacket packet)
    {
        Received.Enqueue(packet);
        return true;
    }

    private static void Failed(int connection, string reason)
    {
        lock (Gate)
        {
            if (connection == _connection && _failure == null)
                _failure = reason;
        }
    }

    /// <summary>
    /// Serialises the packet into the send buffer, returns it to its pool and starts a send. With
    /// no connection started the packet is dropped.
    /// </summary>
    public static void QueuePacket(IOutgoingPacket packet)
    {
        SocketSendState send;
        SecurePacketTransport transport;
        lock (Gate)
        {
            send = _send;
            transport = _transport;
        }

        send?.Write(packet);
        packet.ReturnPacket();
        transport?.Flush();
    }

    /// <summary>
    /// Called once per frame by the game screen: handles every packet received since the last
    /// frame, sends what was queued meanwhile and reports a lost connection.
    /// </summary>
    public static void Update()
    {
        while (Received.TryDequeue(out IIncomingPacket packet))
        {
            try { packet.Handle(); }
            finally { packet.ReturnPacket(); }
        }

        string failure;
        SecurePacketTransport transport;
        lock (Gate)
        {
            failure = _failure;
            transport = _transport;
        }

        transport?.Flush();
        if (failure == null)
            return;

        ReturnToTitle("Connection lost", failure);
    }

    /// <summary>
    /// Closes the connection, tells the player why in a dialog and shows the title screen.
    /// </summary>
    public static void ReturnToTitle(string title, string message)
    {
        Disconnect();
        ScreenManager.TakeWorldCover();
        DialogManager.Enqueue(new Dialog(title, message, new DialogOption("Ok")));
        ScreenManager.FadeToScreen(new TitleScreen());
    }

    /// <summary>
    /// Closes the connection without reporting it; packets not yet handled are dropped.
    /// </summary>
    public static void Disconnect()
    {
        SecurePacketTransport transport;
        SocketSendState send;
        TcpClient tcp;
        lock (Gate)
        {
            _connection++;
            _failure = null;
            transport = _transport;
            send = _send;
            tcp = _tcp;
            _transport = null;
            _send = null;
            _tcp = null;
            State = ConnectionState.Disconnected;
        }

        IsConnecting = false;
        IsReconnecting = false;
        if (transport != null) transport.Dispose();
        else send?.Dispose();
        tcp?.Dispose();
        while (Received.TryDequeue(out IIncomingPacket packet))
            packet.ReturnPacket();
    }
}
