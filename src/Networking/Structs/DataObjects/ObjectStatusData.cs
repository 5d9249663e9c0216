/*
 * The state of one object: its id, position and a list of stats (int32 count first).
 */
namespace RenlaLio.Networking.Structs.DataObjects;

public struct ObjectStatusData : IDataObject
{
    public int ObjectId;
    public Position Position;
    public StatData[] Stats;

    public void Reset()
    {
        ObjectId = 0;
        Position.Reset();
        // Reset leaves an empty array rather than null, so Write works on a reset value.
        Stats = [];
    }

    public void Read(ref SpanReader reader)
    {
        ObjectId = reader.ReadInt32();
        Position.Read(ref reader);
        // The count is a signed 16-bit value, matching the cast to short in Write. A negative
        // count makes the array allocation throw.
        Stats = new StatData[reader.ReadInt16()];
        for (int i = 0; i < Stats.Length; i++)
            Stats[i].Read(ref reader);
    }

    public void Write(ref SpanWriter writer)
    {
        writer.Write(ObjectId);
        Position.Write(ref writer);
        writer.Write((short)Stats.Length);
        foreach (StatData stat in Stats)
            stat.Write(ref writer);
    }

    public override string ToString()
    {
        // Stats is null on a default struct, hence the null-conditional.
        return $"ObjectId: {ObjectId}, Position: {Position}, Stats: {Stats?.Length}";
    }
}
