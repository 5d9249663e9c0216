/*
 * Nested wire structures that reset, read and write themselves through span readers and writers.
 */
namespace RenlaLio.Networking.Structs;

public interface IDataObject
{
    void Reset();
    void Read(ref SpanReader reader);
    void Write(ref SpanWriter writer);
}
