/*
 * Uses the item in one slot: the time, the slot, the position it is used at and the kind of use.
 */
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Outgoing;

public class UseItem : OutgoingPacket<UseItem>
{
   public override PacketId PacketId => PacketId.UseItem;
   public int Time;
   public ObjectSlot SlotObject;
   public Position ItemUsePos;
   public byte UseType;

   public override void Reset()
   {
      Time = 0;
      SlotObject.Reset();
      ItemUsePos.Reset();
      UseType = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write(Time);
      SlotObject.Write(ref writer);
      ItemUsePos.Write(ref writer);
      writer.Write(UseType);
   }

   public override string ToString()
   {
      return $"Time: {Time}, SlotObject: {SlotObject}, UseType: {UseType}";
   }
}
