/*
 * Cancels the open trade or declines an invitation; it has no body.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class CancelTrade : OutgoingPacket<CancelTrade>
{
   public override PacketId PacketId => PacketId.CancelTrade;

   public override void Reset()
   {
   }

   public override void Write(ref SpanWriter writer)
   {
   }
}
