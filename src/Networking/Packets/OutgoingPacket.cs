/*
 * Outgoing packets add only Write, which serializes their fields into a SpanWriter.
 */
namespace RenlaLio.Networking.Packets;

public abstract class OutgoingPacket<T> : BasePacket<T>, IOutgoingPacket where T : OutgoingPacket<T>, new()
{
   public abstract void Write(ref SpanWriter writer);
}
