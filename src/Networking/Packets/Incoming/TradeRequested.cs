/*
 * Reads the name of the player who sent a trade invitation and passes it to TradeView.Invitation;
 * Reset clears the name between reads.
 */
using RenlaLio.Game.Components.Hud.Trade;
using RenlaLio.Networking.Packets.Incoming;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class TradeRequested : IncomingPacket<TradeRequested>
    {
        public string Name;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.TradeRequested;
            }
        }

        public override void Reset()
        {
            Name = null;
        }

        /// <summary>
        /// The whole payload is this single string.
        /// </summary>
        public override void Read(ref SpanReader reader)
        {
            Name = reader.ReadUTF();
        }

        public override void Handle()
        {
            TradeView.Invitation(Name);
        }

        public override string ToString()
        {
            return $"Name: " + Name;
        }
    }
}
