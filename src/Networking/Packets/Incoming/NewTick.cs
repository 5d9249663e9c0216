/*
 * One server tick: its id and length in ms, then the position and stats of each object that
 * changed (int32 count). Handling moves the objects and applies their stats.
 */
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// Each NewTick moves and restats objects that the client already holds in the shared
    /// Map.Entities table, while Update is the packet that adds objects to it; the two packets work
    /// against the same Map state.
    /// </summary>
    public class NewTick : IncomingPacket<NewTick>
    {
        public int TickId;
        public int TickTime;
        public ObjectStatusData[] Statuses;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.NewTick;
            }
        }

        public override void Reset()
        {
            TickId = TickTime = 0;
            // Reset leaves an empty array rather than null, so a reused instance can run ToString
            // and Handle without a null check.
            Statuses = [];
        }

        public override void Read(ref SpanReader reader)
        {
            // The wire order is int32 tick id, int32 tick time, int32 status count, and then that
            // many status entries, each read in place into the array in order.
            TickId = reader.ReadInt32();
            TickTime = reader.ReadInt32();
            Statuses = new ObjectStatusData[reader.ReadInt32()];
            for (int i = 0; i < Statuses.Length; i++)
                Statuses[i].Read(ref reader);
        }

        public override void Handle()
        {
            foreach (ObjectStatusData status in Statuses)
            {
                // An id that is not in Map.Entities is skipped whole: it is neither moved nor
                // given stats, and the loop goes on with the next status.
                if (!Map.Entities.TryGetValue(status.ObjectId, out var entity))
                    continue;
                // The move goes by id through Map, and the stats go to the entity fetched above,
                // so both steps act on the same object.
                Map.MoveObject(status.ObjectId, new Vector2(status.Position.X, status.Position.Y));
                foreach (StatData stat in status.Stats)
                    entity.UpdateStat(stat.StatType, stat.IntValue, stat.StringValue);
                // ObjectUpdated runs once for each object, after all of its stats are in, not once
                // for each stat.
                Map.ObjectUpdated(entity);
            }
        }

        public override string ToString()
        {
            return $"TickId: {TickId}, Statuses: {Statuses.Length}";
        }
    }
}
