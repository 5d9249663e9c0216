/*
 * The other player accepted the trade as it stood: both offer flag arrays, both sides' fame and
 * scrap, and the session and revision; passed to TradeView.Accepted, which checks them against
 * what is shown.
 */
using RenlaLio.Game.Components.Hud.Trade;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class TradeAccepted : IncomingPacket<TradeAccepted>
    {
        public bool[] MyOffer, YourOffer;
        public long MyFame, MyScrap, YourFame, YourScrap;
        public string SessionId;
        public int Revision;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.TradeAccepted;
            }
        }

        public override void Reset()
        {
            MyOffer = YourOffer = null;
            MyFame = MyScrap = YourFame = YourScrap = 0;
            SessionId = null;
            Revision = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            // The field order is the same one AcceptTrade writes: my offer, your offer, my fame
            // and scrap, your fame and scrap, session, revision. Each field is read in sequence,
            // so any reorder shifts every later field.
            MyOffer = ReadOffer(ref reader);
            YourOffer = ReadOffer(ref reader);
            // Fame, scrap, session and revision all go through TradePacketReader, so whatever
            // checks it applies hold for both sides alike.
            MyFame = TradePacketReader.Fame(ref reader);
            MyScrap = TradePacketReader.Scrap(ref reader);
            YourFame = TradePacketReader.Fame(ref reader);
            YourScrap = TradePacketReader.Scrap(ref reader);
            SessionId = TradePacketReader.Session(ref reader);
            Revision = TradePacketReader.Revision(ref reader);
        }

        /// <summary>
        /// The count comes from TradePacketReader.Count and is followed by one boolean per slot, so
        /// index i is the flag for slot i and the array length equals the count.
        /// </summary>
        private static bool[] ReadOffer(ref SpanReader reader)
        {
            var offer = new bool[TradePacketReader.Count(ref reader)];
            for (int i = 0; i < offer.Length; i++)
                offer[i] = reader.ReadBoolean();
            return offer;
        }

        public override void Handle()
        {
            // No check happens here. TradeView.Accepted gets the values unchanged and compares
            // them with the trade it shows.
            TradeView.Accepted(MyOffer, YourOffer, MyFame, MyScrap, YourFame, YourScrap, SessionId, Revision);
        }

        public override string ToString()
        {
            return $"SessionId: {SessionId}, Revision: {Revision}";
        }
    }
}
