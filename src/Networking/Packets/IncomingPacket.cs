/*
 * Incoming packets add two steps to pooling: Read fills fields from a SpanReader, then Handle acts
 * on them.
 */
namespace RenlaLio.Networking.Packets;

public abstract class IncomingPacket<T> : BasePacket<T>, IIncomingPacket where T : IncomingPacket<T>, new()
{
   public abstract void Read(ref SpanReader reader);

   public abstract void Handle();
}
