/*
 * Asks to be teleported to the player with the given object id.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class Teleport : OutgoingPacket<Teleport>
{
   public override PacketId PacketId => PacketId.Teleport;
   public int ObjectId;

   public override void Reset()
   {
      ObjectId = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write(ObjectId);
   }

   public override string ToString()
   {
      return $"ObjectId: {ObjectId}";
   }
}
