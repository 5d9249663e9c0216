/*
 * Send side of the framing (see SocketReceiveState): Write appends one framed packet to the
 * pending bytes. TryBeginSend hands all pending bytes to one write and collects later packets in
 * a second buffer until OnDataSent ends that write; another Flush then sends them.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using RenlaLio.Networking.Packets;

namespace RenlaLio.Networking;

public sealed class SocketSendState : IDisposable
{
    private const int InitialSize = 0x4000;

    private readonly object _gate = new();
    private readonly byte[] _scratch = new byte[InitialSize];
    private byte[] _pending = new byte[InitialSize];
    private int _pendingLength;
    private byte[] _sending = new byte[InitialSize];
    private bool _inFlight;

    public void Write(IOutgoingPacket packet)
    {
        lock (_gate)
        {
            var writer = new SpanWriter(_scratch);
            packet.Write(ref writer);
            Append(packet.PacketId, writer.Written);
        }
    }

    private void Append(PacketId id, ReadOnlySpan<byte> body)
    {
        int length = SocketReceiveState.HeaderSize + body.Length;
        if (_pendingLength + length > _pending.Length)
            Array.Resize(ref _pending, Math.Max(_pending.Length * 2, _pendingLength + length));

        BinaryPrimitives.WriteInt32BigEndian(_pending.AsSpan(_pendingLength, 4), length);
        _pending[_pendingLength + 4] = (byte)id;
        body.CopyTo(_pending.AsSpan(_pendingLength + SocketReceiveState.HeaderSize));
        _pendingLength += length;
    }

    public bool TryBeginSend(SocketAsyncEventArgs args)
    {
        lock (_gate)
        {
            if (_inFlight || _pendingLength == 0)
                return false;

            (_sending, _pending) = (_pending, _sending);
            args.SetBuffer(_sending, 0, _pendingLength);
            _pendingLength = 0;
            _inFlight = true;
            return true;
        }
    }

    public void OnDataSent(int sent, SocketAsyncEventArgs args)
    {
        lock (_gate)
        {
            _inFlight = false;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pendingLength = 0;
            _inFlight = false;
        }
    }
}
