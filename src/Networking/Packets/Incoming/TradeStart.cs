/*
 * Opens a trade: both sides' 20 trade slots, the other player's name, whether each side has a
 * backpack, the local player's available fame and scrap, and the session id and revision. The
 * values are checked by TradePacketReader and passed unchanged to TradeView.Begin.
 */
using RenlaLio.Game.Components.Hud.Trade;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class TradeStart : IncomingPacket<TradeStart>
    {
        public TradeItem[] MyItems;
        public string YourName;
        public TradeItem[] YourItems;
        public bool MyHasBackpack, YourHasBackpack;
        public long MyAvailableFame, MyAvailableScrap;
        public string SessionId;
        public int Revision;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.TradeStart;
            }
        }

        public override void Reset()
        {
            // Reset nulls the item arrays and names rather than emptying them. ToString only
            // formats the strings, so it still works on a reset instance.
            MyItems = YourItems = null;
            YourName = SessionId = null;
            MyHasBackpack = YourHasBackpack = false;
            MyAvailableFame = MyAvailableScrap = 0;
            Revision = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            // The wire order is my items, the other name, your items, my backpack flag, your
            // backpack flag, my fame, my scrap, session and revision. Only the local side's fame
            // and scrap come here, while TradeAccepted carries both sides.
            MyItems = ReadItems(ref reader);
            YourName = reader.ReadUTF();
            YourItems = ReadItems(ref reader);
            MyHasBackpack = reader.ReadBoolean();
            YourHasBackpack = reader.ReadBoolean();
            MyAvailableFame = TradePacketReader.Fame(ref reader);
            MyAvailableScrap = TradePacketReader.Scrap(ref reader);
            SessionId = TradePacketReader.Session(ref reader);
            Revision = TradePacketReader.Revision(ref reader);
        }

        private static TradeItem[] ReadItems(ref SpanReader reader)
        {
            // ReadItems has the same shape as TradeAccepted.ReadOffer: a count from
            // TradePacketReader.Count, then that many TradeItem entries, each read in place.
            var items = new TradeItem[TradePacketReader.Count(ref reader)];
            for (int i = 0; i < items.Length; i++)
                items[i].Read(ref reader);
            return items;
        }

        public override void Handle()
        {
            // Begin takes YourName first, which differs from the wire order, so the arguments have
            // to be matched by name when either side changes.
            TradeView.Begin(YourName, MyItems, YourItems, MyHasBackpack, YourHasBackpack, MyAvailableFame, MyAvailableScrap, SessionId, Revision);
        }

        public override string ToString()
        {
            return $"YourName: {YourName}, SessionId: {SessionId}, Revision: {Revision}";
        }
    }
}
