/*
 * Moves an item between two slots: the time, the player's position, then the source and the
 * destination slot.
 */
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Outgoing;

public class InvSwap : OutgoingPacket<InvSwap>
{
   public override PacketId PacketId => PacketId.InvSwap;
   public int Time;
   public Position Position;
   public ObjectSlot SlotObj1;
   public ObjectSlot SlotObj2;

   public override void Reset()
   {
      Time = 0;
      Position.Reset();
      SlotObj1.Reset();
      SlotObj2.Reset();
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write(Time);
      Position.Write(ref writer);
      SlotObj1.Write(ref writer);
      SlotObj2.Write(ref writer);
   }

   public override string ToString()
   {
      return $"Time: {Time}, SlotObj1: {SlotObj1}, SlotObj2: {SlotObj2}";
   }
}
