/*
 * Writes Name as one UTF string under the TradeRequest ID. Reset empties Name before the instance
 * is reused.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class RequestTrade : OutgoingPacket<RequestTrade>
{
   public override PacketId PacketId => PacketId.TradeRequest;
   public string Name;
      
   public override void Reset()
   {
      Name = string.Empty;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.WriteUTF(Name);
   }

   public override string ToString()
   {
      return "Name: " + Name;
   }
}
