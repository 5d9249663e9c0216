/*
 * Stand-in game server: the framing and the server-to-client packet bodies, in the layouts the
 * client's packet classes read. A frame is a big-endian int32 length (the whole frame), a PacketId
 * byte and the body; bodies are written with the client's own SpanWriter.
 */
using System.Buffers.Binary;
using System.Net.Security;
using RenlaLio.Networking;
using RenlaLio.Networking.Enums;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.StandIn;

delegate void BodyWriter(ref SpanWriter writer);

sealed class GameStat
{
    public StatsType Type;
    public int Value;
    public string Text;
}

static class GameWire
{
    public const int HeaderSize = 5;

    public static byte[] Frame(PacketId id, BodyWriter body)
    {
        var writer = new SpanWriter(new byte[256]);
        body(ref writer);
        byte[] frame = new byte[HeaderSize + writer.Position];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length);
        frame[4] = (byte)id;
        writer.Written.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>Reads one frame; null at the end of the stream.</summary>
    public static (PacketId Id, byte[] Body)? ReadFrame(SslStream stream)
    {
        byte[] header = new byte[HeaderSize];
        if (!ReadExactly(stream, header)) return null;
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length < HeaderSize) throw new InvalidDataException($"Invalid frame length {length}.");
        byte[] body = new byte[length - HeaderSize];
        if (!ReadExactly(stream, body)) return null;
        return ((PacketId)header[4], body);
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    public static void WriteStatus(ref SpanWriter w, int objectId, float x, float y, List<GameStat> stats)
    {
        w.Write(objectId);
        w.Write(x);
        w.Write(y);
        w.Write((short)stats.Count);
        foreach (GameStat stat in stats)
        {
            w.Write((byte)stat.Type);
            if (StatData.IsStringStat(stat.Type)) w.WriteUTF(stat.Text ?? "");
            else w.Write(stat.Value);
        }
    }
}
