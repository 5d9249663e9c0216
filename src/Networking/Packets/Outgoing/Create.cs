/*
 * Asks the server to create a new character of the given class and skin and enter the world with
 * it; answered by CreateSuccess.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class Create : OutgoingPacket<Create>
{
   public override PacketId PacketId => PacketId.Create;
   public ushort ClassType;
   public ushort SkinType;

   public override void Reset()
   {
      ClassType = 0;
      SkinType = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write(ClassType);
      writer.Write(SkinType);
   }

   public override string ToString()
   {
      return $"ClassType: {ClassType}, SkinType: {SkinType}";
   }
}
