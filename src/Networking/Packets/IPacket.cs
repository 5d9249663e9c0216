/*
 * The base packet contract: an identifying PacketId and a ReturnPacket hook.
 */
namespace RenlaLio.Networking.Packets;

public interface IPacket
{
    PacketId PacketId { get; }
    void ReturnPacket();
}
