/*
 * Reads a result code and a description when a trade ends and hands only the description to the
 * trade view; the code is kept on the instance and shown by ToString.
 */
using RenlaLio.Game.Components.Hud.Trade;
using RenlaLio.Networking.Packets.Incoming;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class TradeDone : IncomingPacket<TradeDone>
    {
        public int Code;
        public string Description;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.TradeDone;
            }
        }

        public override void Reset()
        {
            Code = 0;
            Description = null;
        }

        /// <summary>
        /// The integer code precedes the string, so the two reads cannot be swapped.
        /// </summary>
        public override void Read(ref SpanReader reader)
        {
            Code = reader.ReadInt32();
            Description = reader.ReadUTF();
        }

        public override void Handle()
        {
            TradeView.Done(Description);
        }

        public override string ToString()
        {
            return $"Code: {Code}, Description: {Description}";
        }
    }
}
