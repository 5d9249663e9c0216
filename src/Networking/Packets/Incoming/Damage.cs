/*
 * An object took damage: target id, amount, whether it killed, the bullet and the shooter. The
 * target's HP drops at once; the next NewTick carries the server's value. Damage the local player
 * dealt adds to its share of the target's maximum HP, which the boss bar shows.
 */
using RenlaLio.Game;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class Damage : IncomingPacket<Damage>
    {
        public int TargetId;
        public int DamageAmount;
        public bool Kill;
        public ushort BulletId;
        public int ObjectId;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Damage;
            }
        }

        public override void Reset()
        {
            TargetId = DamageAmount = ObjectId = 0;
            Kill = false;
            BulletId = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            TargetId = reader.ReadInt32();
            DamageAmount = reader.ReadInt32();
            Kill = reader.ReadBoolean();
            BulletId = reader.ReadUInt16();
            ObjectId = reader.ReadInt32();
        }

        public override void Handle()
        {
            if (!Map.Entities.TryGetValue(TargetId, out var target))
                return;
            target.Hp = Kill ? 0 : Math.Max(0, target.Hp - DamageAmount);
            if (ObjectId == Map.LocalPlayer?.ObjectId)
            {
                target.LocalDamageDealt += DamageAmount;
                target.BossDamagePercent = (int)(target.LocalDamageDealt * 10000L / Math.Max(1, target.MaxHp));
            }
            Map.ObjectUpdated(target);
        }

        public override string ToString()
        {
            return $"TargetId: {TargetId}, DamageAmount: {DamageAmount}, Kill: {Kill}";
        }
    }
}
