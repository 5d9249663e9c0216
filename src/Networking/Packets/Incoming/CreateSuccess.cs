/*
 * The character is in the world: the local player's object id and the character's id.
 */
using RenlaLio.Game;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// A pooled incoming packet. Read takes two 32-bit ints, the object id and then the character
    /// id, Handle passes both to Map.SetLocalPlayer, and Reset zeroes them for the next use.
    /// </summary>
    public class CreateSuccess : IncomingPacket<CreateSuccess>
    {
        public int ObjectId;
        public int CharId;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.CreateSuccess;
            }
        }

        public override void Reset()
        {
            ObjectId = CharId = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            ObjectId = reader.ReadInt32();
            CharId = reader.ReadInt32();
        }

        public override void Handle()
        {
            // Nothing here checks that the object id is already in the map; that is left to
            // SetLocalPlayer.
            Map.SetLocalPlayer(ObjectId, CharId);
        }

        public override string ToString()
        {
            return $"ObjectId: {ObjectId}, CharId: {CharId}";
        }
    }
}
