/*
 * A world position as two floats, X then Y.
 */
namespace RenlaLio.Networking.Structs.DataObjects;

/// <summary>
/// Eight bytes on the wire: X then Y as big-endian floats. Reset gives the same value as a new
/// default struct.
/// </summary>
public struct Position : IDataObject
{
    public float X;
    public float Y;

    public Position(float x, float y)
    {
        X = x;
        Y = y;
    }

    public void Reset()
    {
        X = 0;
        Y = 0;
    }

    public void Read(ref SpanReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }

    public void Write(ref SpanWriter writer)
    {
        writer.Write(X);
        writer.Write(Y);
    }

    public override string ToString()
    {
        return $"X: {X}, Y: {Y}";
    }
}
