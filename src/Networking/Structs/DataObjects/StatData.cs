/*
 * One stat of an object: its StatsType byte, then an int32 value, or a UTF string for the text
 * stats (Name, Guild and Effects, a player's condition timings).
 */
using RenlaLio.Networking.Enums;

namespace RenlaLio.Networking.Structs.DataObjects;

public struct StatData : IDataObject
{
    public StatsType StatType;
    public int IntValue;
    public string StringValue;

    public static bool IsStringStat(StatsType type) => type is StatsType.Name or StatsType.Guild or StatsType.Effects;

    public void Reset()
    {
        StatType = 0;
        IntValue = 0;
        StringValue = null;
    }

    public void Read(ref SpanReader reader)
    {
        StatType = (StatsType)reader.ReadByte();
        if (IsStringStat(StatType))
            StringValue = reader.ReadUTF();
        else
            IntValue = reader.ReadInt32();
    }

    public void Write(ref SpanWriter writer)
    {
        writer.Write((byte)StatType);
        if (IsStringStat(StatType))
            writer.WriteUTF(StringValue);
        else
            writer.Write(IntValue);
    }

    public override string ToString()
    {
        return $"{StatType}: {(IsStringStat(StatType) ? StringValue : IntValue)}";
    }
}
