/*
 * Sends a move: the position serializes itself first, then the ushort discovery radius follows.
 * The position's own layout therefore comes before the radius on the wire, and Reset clears the
 * position through its own Reset.
 */
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Outgoing;

public class Move : OutgoingPacket<Move>
{
   public override PacketId PacketId => PacketId.Move;
   public Position NewPosition;
   public ushort DiscoveryRadius;

   public override void Reset()
   {
      NewPosition.Reset();
      DiscoveryRadius = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      NewPosition.Write(ref writer);
      writer.Write(DiscoveryRadius);
   }

   public override string ToString()
   {
      return $"NewPosition: {NewPosition}, DiscoveryRadius: {DiscoveryRadius}";
   }
}
