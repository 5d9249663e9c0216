/*
 * Sends a shot as a float angle, a byte volley count and a ushort first bullet ID, in that order.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class PlayerShoot : OutgoingPacket<PlayerShoot>
{
   public override PacketId PacketId => PacketId.PlayerShoot;
   public float Angle;
   /// <summary>
   /// Defaults to 1 here and in Reset, so a shot with no count set sends one volley.
   /// </summary>
   public byte Volleys = 1;
   public ushort FirstBulletId;

   public override void Reset()
   {
      Angle = 0;
      Volleys = 1;
      FirstBulletId = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write(Angle);
      writer.Write(Volleys);
      writer.Write(FirstBulletId);
   }

   public override string ToString()
   {
      return $"Angle: {Angle}";
   }
}
