/*
 * Asks the server to enter the world with an existing character; answered by CreateSuccess.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class Load : OutgoingPacket<Load>
{
   public override PacketId PacketId => PacketId.Load;
   public int CharId;

   public override void Reset()
   {
      CharId = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write(CharId);
   }

   public override string ToString()
   {
      return $"CharId: {CharId}";
   }
}
