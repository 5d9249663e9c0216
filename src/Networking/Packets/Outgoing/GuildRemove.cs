/*
 * Writes the Name to remove as one UTF string. Reset clears it to empty before the packet is
 * pooled again.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class GuildRemove : OutgoingPacket<GuildRemove>
{
   public override PacketId PacketId => PacketId.GuildRemove;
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
