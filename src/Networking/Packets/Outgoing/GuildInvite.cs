/*
 * Writes the invite's Name as one UTF string. Reset empties it so a reused instance carries no
 * earlier name.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class GuildInvite : OutgoingPacket<GuildInvite>
{
   public override PacketId PacketId => PacketId.GuildInvite;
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
