/*
 * Moves packets over an SslStream. Start launches one background read loop that fills the receive
 * state's buffer, decodes each complete packet and passes it to the deliver callback. Flush starts
 * a write of the send state's pending bytes when the send state allows one. End of stream, a read
 * or decode error, a rejected delivery or a send I/O error reports a reason through the failed
 * callback unless the transport is already disposed. Dispose closes the stream, and the buffers
 * are released only after the reader and writer tasks end, which DisposalCompletion tracks.
 */
using RenlaLio.Networking.Packets;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace RenlaLio.Networking;

sealed class SecurePacketTransport : IDisposable
{
    readonly SslStream _stream;
    readonly SocketReceiveState _receive = new();
    readonly SocketSendState _send;
    readonly SocketAsyncEventArgs _readArgs = new();
    readonly SocketAsyncEventArgs _writeArgs = new();
    readonly object _gate = new();
    readonly Func<IIncomingPacket, bool> _deliver;
    readonly Action<string> _failed;
    bool _disposed;
    bool _started;
    Task _reader = Task.CompletedTask;
    Task _writer = Task.CompletedTask;
    public Task DisposalCompletion { get; private set; } = Task.CompletedTask;

    public SecurePacketTransport(SslStream stream, SocketSendState send, Func<IIncomingPacket, bool> deliver, Action<string> failed)
    {
        _stream = stream;
        _send = send;
        _deliver = deliver;
        _failed = failed;
    }

    public void Start()
    {
        // The read loop starts at most once, and never after Dispose.
        lock (_gate) if (!_disposed && !_started) { _started = true; _reader = ReadLoopAsync(); }
    }
    public void Flush()
    {
        // The write task is recorded so that Dispose can wait for it before freeing the send
        // buffers.
        lock (_gate) if (!_disposed && _send.TryBeginSend(_writeArgs)) _writer = WriteAsync();
    }

    async Task ReadLoopAsync()
    {
        // Forcing a yield means the first read runs on the thread pool, so Start and Flush return
        // without awaiting I/O while holding the lock.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
            while (true)
            {
                _receive.PrepareSAEA(_readArgs);
                int read = await _stream.ReadAsync(_readArgs.MemoryBuffer.Slice(_readArgs.Offset, _readArgs.Count)).ConfigureAwait(false);
                if (read == 0) { Fail("Remote host closed the encrypted connection."); return; }
                _receive.OnDataReceived(read);
                ParseAvailable();
            }
        }
        catch (Exception) { Fail("Encrypted connection closed or received a malformed packet."); }
    }

    void ParseAvailable()
    {
        while (_receive.PacketReady())
        {
            PacketId id = (PacketId)_receive.ReadPacket(out SpanReader reader);
            IIncomingPacket? packet = null;
            // After a successful delivery, packet is set to null so that finally does not return
            // it. A failed read or a rejected delivery returns the packet, and the exception then
            // ends the read loop.
            try { packet = PacketUtils.CreateIncomingPacket(id); packet.Read(ref reader); if (!_deliver(packet)) throw new IOException("Packet delivery was rejected."); packet = null; }
            finally { packet?.ReturnPacket(); }
        }
    }

    async Task WriteAsync()
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
            int sent = _writeArgs.Count;
            await _stream.WriteAsync(_writeArgs.MemoryBuffer.Slice(_writeArgs.Offset, _writeArgs.Count)).ConfigureAwait(false);
            _send.OnDataSent(sent, _writeArgs);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { Fail("Encrypted send connection closed."); }
    }

    void Fail(string reason)
    {
        // The lock only checks the disposed flag, and the callback runs outside it.
        lock (_gate) if (_disposed) return;
        _failed(reason);
    }

    public void Dispose()
    {
        Task reader, writer;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true; reader = _reader; writer = _writer;
        }
        try { _stream.Dispose(); }
        catch (Exception) { }
        finally { DisposalCompletion = ReleaseBuffersAsync(reader, writer); }
    }

    async Task ReleaseBuffersAsync(Task reader, Task writer)
    {
        // Task failures are swallowed so the buffers and event args are always disposed.
        try { await Task.WhenAll(reader, writer).ConfigureAwait(false); }
        catch { }
        finally { _receive.Dispose(); _send.Dispose(); _readArgs.Dispose(); _writeArgs.Dispose(); }
    }
}
