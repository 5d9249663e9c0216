/*
 * The answer to a purchase: a result code (0 for success) and a message, shown in the chat box.
 */
using RenlaLio.Game.Components.Hud.Chat;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// A pooled incoming packet. Read fills Result and then ResultString in wire order, Handle
    /// posts the message as a chat line, and Reset clears both so a reused instance starts empty.
    /// </summary>
    public class BuyResult : IncomingPacket<BuyResult>
    {
        public int Result;
        public string ResultString;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.BuyResult;
            }
        }

        public override void Reset()
        {
            Result = 0;
            ResultString = null;
        }

        public override void Read(ref SpanReader reader)
        {
            Result = reader.ReadInt32();
            ResultString = reader.ReadUTF();
        }

        public override void Handle()
        {
            // The line is stamped with Main.GetTime(), the client's millisecond clock. Result is
            // not checked, so every result code reaches the chat box the same way.
            ChatBox.AddChatLine.Dispatch(new(Main.GetTime(), "", 0, "", ResultString));
        }

        public override string ToString()
        {
            return $"Result: {Result}, ResultString: {ResultString}";
        }
    }
}
