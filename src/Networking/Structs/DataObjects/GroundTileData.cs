/*
 * One map tile: its x and y, then its ground type.
 */
namespace RenlaLio.Networking.Structs.DataObjects;

/// <summary>
/// Six bytes on the wire: X and Y as signed big-endian 16-bit values, then Type unsigned. Read and
/// Write must keep the same order.
/// </summary>
public struct GroundTileData : IDataObject
{
    public short X;
    public short Y;
    public ushort Type;

    public void Reset()
    {
        X = Y = 0;
        Type = 0;
    }

    public void Read(ref SpanReader reader)
    {
        X = reader.ReadInt16();
        Y = reader.ReadInt16();
        Type = reader.ReadUInt16();
    }

    public void Write(ref SpanWriter writer)
    {
        writer.Write(X);
        writer.Write(Y);
        writer.Write(Type);
    }

    public override string ToString()
    {
        return $"X: {X}, Y: {Y}, Type: {Type}";
    }
}
