/*
 * The contents of a vault: its object id, the unlocked rows, and the item type in each slot (-1
 * for empty, int16 count first). Handling puts them on the vault object and tells its views.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class VaultUpdate : IncomingPacket<VaultUpdate>
    {
        public int ObjectId;
        public int VaultRows;
        public int[] Items;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.VaultUpdate;
            }
        }

        public override void Reset()
        {
            ObjectId = VaultRows = 0;
            Items = [];
        }

        public override void Read(ref SpanReader reader)
        {
            ObjectId = reader.ReadInt32();
            VaultRows = reader.ReadInt32();
            Items = new int[reader.ReadInt16()];
            for (int i = 0; i < Items.Length; i++)
                Items[i] = reader.ReadInt32();
        }

        public override void Handle()
        {
            if (!Map.Entities.TryGetValue(ObjectId, out var vault))
                return;
            vault.VaultRows = VaultRows;
            vault.Equipment = new ItemDesc[Items.Length];
            for (int i = 0; i < Items.Length; i++)
            {
                vault.Equipment[i] = Items[i] < 0 ? null : ObjectLibrary.TypeToItem.GetValueOrDefault((ushort)Items[i]);
                vault.InventoryUpdate.Dispatch(i);
            }
        }

        public override string ToString()
        {
            return $"ObjectId: {ObjectId}, VaultRows: {VaultRows}, Items: {Items.Length}";
        }
    }
}
