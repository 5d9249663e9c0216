/*
 * Carries a full snapshot of an open trade: an offer flag array, both sides' fame and scrap, the
 * local player's available amounts, and the session id and revision; handling passes every value
 * unchanged to TradeView.Changed.
 */
using RenlaLio.Game.Components.Hud.Trade;
using RenlaLio.Networking.Packets.Incoming;
using System;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class TradeChanged : IncomingPacket<TradeChanged>
    {
        public bool[] Offer;
        public long MyFame, MyScrap, YourFame, YourScrap;
        public long MyAvailableFame, MyAvailableScrap;
        public string SessionId;
        public int Revision;
        
        public override PacketId PacketId
        {
            get
            {
                return PacketId.TradeChanged;
            }
        }

        /// <summary>
        /// Every field goes back to its default, so nothing from an earlier read remains on the
        /// instance.
        /// </summary>
        public override void Reset()
        {
            Offer = null;
            MyFame = MyScrap = YourFame = YourScrap = MyAvailableFame = MyAvailableScrap = 0;
            SessionId = null;
            Revision = 0;
        }

        /// <summary>
        /// Fields are read in a fixed order that must match the sender's layout; each helper checks
        /// its value and throws InvalidDataException, so a bad count, amount, session or revision
        /// stops reading before Handle runs.
        /// </summary>
        public override void Read(ref SpanReader reader)
        {
            // The array length comes from Count, which accepts only 20, so Offer always has 20
            // entries after a successful read.
            Offer = new bool[TradePacketReader.Count(ref reader)];
            for (int i = 0; i < Offer.Length; i++)
            {
                Offer[i] = reader.ReadBoolean();
            }
            MyFame = TradePacketReader.Fame(ref reader);
            MyScrap = TradePacketReader.Scrap(ref reader);
            YourFame = TradePacketReader.Fame(ref reader);
            YourScrap = TradePacketReader.Scrap(ref reader);
            MyAvailableFame = TradePacketReader.Fame(ref reader);
            MyAvailableScrap = TradePacketReader.Scrap(ref reader);
            SessionId = TradePacketReader.Session(ref reader);
            Revision = TradePacketReader.Revision(ref reader);
        }

        public override void Handle()
        {
            TradeView.Changed(
                Offer,
                MyFame,
                MyScrap,
                YourFame,
                YourScrap,
                MyAvailableFame,
                MyAvailableScrap,
                SessionId,
                Revision);
        }

        public override string ToString()
        {
            return $"Offer: {Offer}";
        }
    }
}
