/*
 * Writes Text as one UTF string. Reset empties it, so a pooled instance cannot resend an earlier
 * message.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class PlayerText : OutgoingPacket<PlayerText>
{
   public override PacketId PacketId => PacketId.PlayerText;
   public string Text;
      
   public override void Reset()
   {
      Text = string.Empty;
   }
      
   public override void Write(ref SpanWriter writer)
   {
      writer.WriteUTF(Text);
   }

   public override string ToString()
   {
      return "Text: " + Text;
   }
}
