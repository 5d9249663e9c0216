/*
 * Writes Name as a single UTF string. Reset sets it to empty, so a recycled instance starts
 * without the previous name.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class ChooseName : OutgoingPacket<ChooseName>
{
   public override PacketId PacketId => PacketId.Unknown;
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
