/*
 * The answer to an inventory move or item use: 0 when it was applied. A refusal plays the error
 * sound; the inventory itself follows the stats of the next update.
 */
using RenlaLio.Utils;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class InvResult : IncomingPacket<InvResult>
    {
        public int Result;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.InvResult;
            }
        }

        public override void Reset()
        {
            Result = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            Result = reader.ReadInt32();
        }

        public override void Handle()
        {
            if (Result != 0)
                Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("error"));
        }

        public override string ToString()
        {
            return $"Result: {Result}";
        }
    }
}
