/*
 * Writes big-endian primitives in order into one packet body, the mirror of SpanReader. The buffer
 * it starts with is replaced by a larger array when a write does not fit.
 */
using System.Buffers.Binary;
using System.Text;

namespace RenlaLio.Networking;

/// <summary>
/// Growing replaces the buffer inside the struct, so it must be passed by ref. A copy would keep
/// writing into the old buffer and its position would be lost.
/// </summary>
public ref struct SpanWriter
{
    private Span<byte> _buffer;
    private int _position;

    public SpanWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    public int Position => _position;
    /// <summary>
    /// After a grow this views the new array, not the span the caller passed in, so the body has to
    /// be read from here rather than from the original buffer.
    /// </summary>
    public ReadOnlySpan<byte> Written => _buffer[.._position];

    private Span<byte> Take(int count)
    {
        // Example: a 16-byte buffer at position 14 that is asked for 4 bytes gets a 32-byte array
        // holding the first 14 bytes. A request larger than double the size gets exactly position
        // plus count.
        if (_position + count > _buffer.Length)
        {
            byte[] larger = new byte[Math.Max(_buffer.Length * 2, _position + count)];
            _buffer[.._position].CopyTo(larger);
            _buffer = larger;
        }

        Span<byte> span = _buffer.Slice(_position, count);
        _position += count;
        return span;
    }

    public void Write(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
    public void Write(byte value) => Take(1)[0] = value;
    public void Write(short value) => BinaryPrimitives.WriteInt16BigEndian(Take(2), value);
    public void Write(ushort value) => BinaryPrimitives.WriteUInt16BigEndian(Take(2), value);
    public void Write(int value) => BinaryPrimitives.WriteInt32BigEndian(Take(4), value);
    public void Write(uint value) => BinaryPrimitives.WriteUInt32BigEndian(Take(4), value);
    public void Write(long value) => BinaryPrimitives.WriteInt64BigEndian(Take(8), value);
    public void Write(ulong value) => BinaryPrimitives.WriteUInt64BigEndian(Take(8), value);
    public void Write(float value) => BinaryPrimitives.WriteSingleBigEndian(Take(4), value);

    public void WriteUTF(ReadOnlySpan<char> value)
    {
        // The prefix counts UTF-8 bytes, not chars: "hé" writes 0x0003 and then three bytes. A
        // null string converts to an empty span and writes a zero prefix.
        int length = Encoding.UTF8.GetByteCount(value);
        Write((ushort)length);
        Encoding.UTF8.GetBytes(value, Take(length));
    }
}
