/*
 * Puts an object at a position the server chose, such as a player who teleported.
 */
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// A pooled incoming packet. Read takes an object id and then a position, Handle passes them to
    /// Map.Goto as a Vector2, and Reset clears both so a reused instance starts empty.
    /// </summary>
    public class Goto : IncomingPacket<Goto>
    {
        public int ObjectId;
        public Position Pos;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Goto;
            }
        }

        public override void Reset()
        {
            ObjectId = 0;
            Pos.Reset();
        }

        public override void Read(ref SpanReader reader)
        {
            ObjectId = reader.ReadInt32();
            Pos.Read(ref reader);
        }

        public override void Handle()
        {
            // Only X and Y of the position are passed on. How an unknown object id is treated is
            // left to Map.Goto.
            Map.Goto(ObjectId, new Vector2(Pos.X, Pos.Y));
        }

        public override string ToString()
        {
            return $"ObjectId: {ObjectId}, Pos: {Pos}";
        }
    }
}
