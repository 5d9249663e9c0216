/*
 * Outgoing packets serialize themselves into a SpanWriter passed by ref.
 */
namespace RenlaLio.Networking.Packets;

public interface IOutgoingPacket : IPacket
{
    void Write(ref SpanWriter writer);
}
