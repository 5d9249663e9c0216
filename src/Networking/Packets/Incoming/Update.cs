/*
 * Changes to what the client sees: ground tiles, objects entering the view with their full stats,
 * and ids of objects leaving it (each list with an int32 count).
 */
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class Update : IncomingPacket<Update>
    {
        public GroundTileData[] Tiles;
        public ObjectData[] NewObjects;
        public int[] Drops;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Update;
            }
        }

        public override void Reset()
        {
            // Reset uses empty arrays so that ToString's three Length reads and Handle's loops
            // work on a reset packet.
            Tiles = [];
            NewObjects = [];
            Drops = [];
        }

        public override void Read(ref SpanReader reader)
        {
            // There are three sections, each an int32 count followed by its entries: tiles, new
            // objects, then dropped ids, read strictly in that order.
            Tiles = new GroundTileData[reader.ReadInt32()];
            for (int i = 0; i < Tiles.Length; i++)
                Tiles[i].Read(ref reader);
            NewObjects = new ObjectData[reader.ReadInt32()];
            for (int i = 0; i < NewObjects.Length; i++)
                NewObjects[i].Read(ref reader);
            Drops = new int[reader.ReadInt32()];
            for (int i = 0; i < Drops.Length; i++)
                Drops[i] = reader.ReadInt32();
        }

        public override void Handle()
        {
            // Handle sets tiles first, then adds objects, then removes drops. An id that is both
            // new and dropped in one packet is added and then removed.
            foreach (GroundTileData tile in Tiles)
                Map.SetTile(tile.X, tile.Y, tile.Type);

            foreach (ObjectData data in NewObjects)
            {
                ObjectStatusData status = data.Status;
                // The new entity returned by AddObject receives its full stats right away, the
                // same way NewTick applies stats, and ObjectUpdated runs once after all of them.
                var entity = Map.AddObject(data.ObjectType, status.ObjectId, new Vector2(status.Position.X, status.Position.Y));
                foreach (StatData stat in status.Stats)
                    entity.UpdateStat(stat.StatType, stat.IntValue, stat.StringValue);
                Map.ObjectUpdated(entity);
            }

            // Removal runs last and goes only by id.
            foreach (int objectId in Drops)
                Map.RemoveObject(objectId);
        }

        public override string ToString()
        {
            return $"Tiles: {Tiles.Length}, NewObjects: {NewObjects.Length}, Drops: {Drops.Length}";
        }
    }
}
