/*
 * Receive side of the framing. Each frame is a big-endian int32 length (the whole frame, these
 * five header bytes included), one PacketId byte, then the body. PrepareSAEA offers the free end
 * of the buffer to the next read, moving unread bytes to the front and growing the buffer when a
 * frame does not fit; ReadPacket hands out one complete frame at a time.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;

namespace RenlaLio.Networking;

public sealed class SocketReceiveState : IDisposable
{
    public const int HeaderSize = 5;
    private const int InitialSize = 0x10000;
    private const int MinimumFree = 0x1000;

    private byte[] _buffer = new byte[InitialSize];
    private int _start;
    private int _end;

    public void PrepareSAEA(SocketAsyncEventArgs args)
    {
        int unread = _end - _start;
        int needed = unread >= HeaderSize ? Math.Max(FrameLength(), unread + MinimumFree) : unread + MinimumFree;
        if (needed > _buffer.Length)
        {
            byte[] larger = new byte[Math.Max(_buffer.Length * 2, needed)];
            Buffer.BlockCopy(_buffer, _start, larger, 0, unread);
            _buffer = larger;
            _start = 0;
            _end = unread;
        }
        else if (_buffer.Length - _end < MinimumFree || _start == _end)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, unread);
            _start = 0;
            _end = unread;
        }

        args.SetBuffer(_buffer, _end, _buffer.Length - _end);
    }

    public void OnDataReceived(int count)
    {
        _end += count;
    }

    public bool PacketReady()
    {
        return _end - _start >= HeaderSize && _end - _start >= FrameLength();
    }

    /// <summary>
    /// Consumes one frame; the reader covers its body and stays valid until the next PrepareSAEA.
    /// </summary>
    public byte ReadPacket(out SpanReader reader)
    {
        int length = FrameLength();
        byte id = _buffer[_start + 4];
        reader = new SpanReader(new ReadOnlySpan<byte>(_buffer, _start + HeaderSize, length - HeaderSize));
        _start += length;
        return id;
    }

    private int FrameLength()
    {
        int length = BinaryPrimitives.ReadInt32BigEndian(_buffer.AsSpan(_start, 4));
        if (length < HeaderSize)
            throw new InvalidDataException($"Invalid frame length {length}.");
        return length;
    }

    public void Dispose()
    {
        _buffer = [];
        _start = _end = 0;
    }
}
