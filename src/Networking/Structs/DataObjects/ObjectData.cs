/*
 * An object entering the client's view: its type, then its full status.
 */
namespace RenlaLio.Networking.Structs.DataObjects;

public struct ObjectData : IDataObject
{
    public ushort ObjectType;
    public ObjectStatusData Status;

    public void Reset()
    {
        ObjectType = 0;
        Status.Reset();
    }

    /// <summary>
    /// The type comes first, then the status struct reads its own fields from the same reader.
    /// Status is a field of this struct, so it is filled in place.
    /// </summary>
    public void Read(ref SpanReader reader)
    {
        ObjectType = reader.ReadUInt16();
        Status.Read(ref reader);
    }

    public void Write(ref SpanWriter writer)
    {
        writer.Write(ObjectType);
        Status.Write(ref writer);
    }

    public override string ToString()
    {
        return $"ObjectType: {ObjectType}, {Status}";
    }
}
