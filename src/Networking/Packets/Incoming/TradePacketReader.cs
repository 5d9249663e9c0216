/*
 * Shared validating readers for trade messages: each reads one field and throws
 * InvalidDataException when it is out of range, so callers either get a checked value or stop
 * reading.
 */
using RenlaLio.Game.Components.Hud.Trade;
using System.IO;

namespace RenlaLio.Networking.Packets.Incoming;

internal static class TradePacketReader
{
    public static int Count(ref SpanReader reader)
    {
        short count = reader.ReadInt16();
        if (count != 20)
        {
            throw new InvalidDataException("Invalid trade inventory length.");
        }

        return count;
    }

    public static long Fame(ref SpanReader reader)
    {
        // Fame may reach uint.MaxValue while scrap stops at int.MaxValue, so 3000000000 passes
        // here but would fail in Scrap.
        return Amount(ref reader, uint.MaxValue);
    }

    public static long Scrap(ref SpanReader reader)
    {
        return Amount(ref reader, int.MaxValue);
    }

    private static long Amount(ref SpanReader reader, long maximum)
    {
        long value = reader.ReadInt64();
        if (value < 0 || value > maximum)
        {
            throw new InvalidDataException("Invalid trade currency amount.");
        }

        return value;
    }

    public static string Session(ref SpanReader reader)
    {
        // Whether the string is acceptable is decided by TradeCurrencyState.IsValidSession.
        string session = reader.ReadUTF();
        if (!TradeCurrencyState.IsValidSession(session))
        {
            throw new InvalidDataException("Invalid trade session.");
        }

        return session;
    }

    public static int Revision(ref SpanReader reader)
    {
        int revision = reader.ReadInt32();
        // Zero is allowed; only negative revisions are rejected.
        if (revision < 0)
        {
            throw new InvalidDataException("Invalid trade revision.");
        }

        return revision;
    }
}
