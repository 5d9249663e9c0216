/*
 * Incoming packets parse their fields from a SpanReader passed by ref, and Handle then acts on
 * them.
 */
namespace RenlaLio.Networking.Packets;

public interface IIncomingPacket : IPacket
{
    void Read(ref SpanReader reader);
    void Handle();
}
