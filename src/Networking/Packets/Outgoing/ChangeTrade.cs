/*
 * Sends a trade change: per-slot offer flags, then fame, then scrap, then a session ID, in that
 * fixed wire order.
 */
using System;

namespace RenlaLio.Networking.Packets.Outgoing;

public class ChangeTrade : OutgoingPacket<ChangeTrade>
{
   public bool[] Offers;
      
   public override PacketId PacketId => PacketId.ChangeTrade;
   public long MyFame;
   public long MyScrap;
   public string SessionId;
      
   public override void Reset()
   {
      Offers = [];
      MyFame = MyScrap = 0;
      SessionId = null;
   }

   public override void Write(ref SpanWriter writer)
   {
      // A short count comes before the flags so the reader knows how many follow; after Reset it
      // is 0 and no flags are written.
      writer.Write((short)Offers.Length);
         
      foreach (bool offer in Offers)
      {
         writer.Write(offer);
      }
      
      writer.Write(MyFame);
      writer.Write(MyScrap);
      // A null SessionId is written as an empty string.
      writer.WriteUTF((SessionId ?? "").AsSpan());
   }

   public override string ToString()
   {
      return $"Offers: {Offers}";
   }
}
