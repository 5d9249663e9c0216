/*
 * Writes GuildName as one UTF string. ReturnPacket calls Reset, which sets GuildName to empty
 * before the instance is pooled.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class JoinGuild : OutgoingPacket<JoinGuild>
{
   public override PacketId PacketId => PacketId.JoinGuild;
   public string GuildName;
      
   public override void Reset()
   {
      GuildName = string.Empty;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.WriteUTF(GuildName);
   }

   public override string ToString()
   {
      return "GuildName: " + GuildName;
   }
}
