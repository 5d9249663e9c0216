/*
 * Buys more rows for the vault with the given object id.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class BuyVaultRow : OutgoingPacket<BuyVaultRow>
{
   public override PacketId PacketId => PacketId.BuyVaultRow;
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
