/*
 * Writes the new guild's Name as one UTF string. Reset empties it before the packet returns to the
 * pool.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class CreateGuild : OutgoingPacket<CreateGuild>
{
   public override PacketId PacketId => PacketId.CreateGuild;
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
