/*
 * Accepts the trade as shown: both offer flag arrays (each with a short count), both sides' fame
 * and scrap, and the session and revision the acceptance is tied to.
 */
namespace RenlaLio.Networking.Packets.Outgoing;

public class AcceptTrade : OutgoingPacket<AcceptTrade>
{
   public override PacketId PacketId => PacketId.AcceptTrade;
   public bool[] MyOffer;
   public bool[] YourOffer;
   public long MyFame, MyScrap, YourFame, YourScrap;
   public string SessionId;
   public int Revision;

   public override void Reset()
   {
      MyOffer = [];
      YourOffer = [];
      MyFame = MyScrap = YourFame = YourScrap = 0;
      SessionId = null;
      Revision = 0;
   }

   public override void Write(ref SpanWriter writer)
   {
      writer.Write((short)MyOffer.Length);
      foreach (bool offer in MyOffer)
         writer.Write(offer);
      writer.Write((short)YourOffer.Length);
      foreach (bool offer in YourOffer)
         writer.Write(offer);
      writer.Write(MyFame);
      writer.Write(MyScrap);
      writer.Write(YourFame);
      writer.Write(YourScrap);
      writer.WriteUTF(SessionId ?? "");
      writer.Write(Revision);
   }

   public override string ToString()
   {
      return $"SessionId: {SessionId}, Revision: {Revision}";
   }
}
