/*
 * Reads one 32-bit integer, the current quest object id, from the incoming message and keeps it on
 * the instance; handling does nothing further with it, and ToString shows the stored value.
 */
using RenlaLio.Game.Components;
using RenlaLio.Networking.Packets.Incoming;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class QuestObjId : IncomingPacket<QuestObjId>
    {
        public int CurrentQuestObjectId;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Unknown;
            }
        }

        public override void Reset()
        {
            CurrentQuestObjectId = 0;
        }

        /// <summary>
        /// Consumes exactly four bytes from the reader.
        /// </summary>
        public override void Read(ref SpanReader reader)
        {
            CurrentQuestObjectId = reader.ReadInt32();
        }

        public override void Handle()
        {
        }

        public override string ToString()
        {
            return $"CurrentQuestObjectId: {CurrentQuestObjectId}";
        }
    }
}
