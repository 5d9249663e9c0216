/*
 * An enemy fired: bullet id, shooter, the shooter's projectile kind, start position, angle,
 * damage, number of shots and the angle between them. Handling adds each shot, drawn from the
 * shooter's projectile of that kind, as a hostile projectile.
 */
using OpenTK.Mathematics;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Incoming
{
    /// <summary>
    /// A pooled incoming packet. Read fills the fields in wire order. Handle looks up the shooter
    /// in Map.Entities and its projectile description by BulletType, then spawns NumShots
    /// projectiles fanned out from one start point. Every shot is stamped with
    /// Map.LastGameTime.TotalMs, so the whole volley shares one start time. Reset clears every
    /// field, including the start position, so a pooled instance carries nothing over.
    /// </summary>
    public class EnemyShoot : IncomingPacket<EnemyShoot>
    {
        public ushort BulletId;
        public int OwnerId;
        public byte BulletType;
        public Position StartingPos;
        public float Angle;
        public short Damage;
        public byte NumShots;
        public float AngleInc;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.EnemyShoot;
            }
        }

        public override void Reset()
        {
            BulletId = 0;
            OwnerId = 0;
            BulletType = NumShots = 0;
            StartingPos.Reset();
            Angle = AngleInc = 0;
            Damage = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            BulletId = reader.ReadUInt16();
            OwnerId = reader.ReadInt32();
            BulletType = reader.ReadByte();
            StartingPos.Read(ref reader);
            Angle = reader.ReadSingle();
            Damage = reader.ReadInt16();
            NumShots = reader.ReadByte();
            AngleInc = reader.ReadSingle();
        }

        public override void Handle()
        {
            // The whole volley is dropped if the shooter is not in the map, has no projectile
            // table, or lacks this BulletType. Nothing is kept to retry later.
            if (!Map.Entities.TryGetValue(OwnerId, out var owner) ||
                owner.Properties?.Projectiles == null ||
                !owner.Properties.Projectiles.TryGetValue(BulletType, out var projectile))
                return;
            var start = new Vector2(StartingPos.X, StartingPos.Y);
            // Shot i gets id BulletId + i and angle Angle + AngleInc * i. For example, with
            // BulletId 40, Angle 1.0, AngleInc 0.2 and 3 shots, the ids are 40, 41 and 42 and the
            // angles are 1.0, 1.2 and 1.4. NumShots 0 spawns nothing.
            for (int i = 0; i < NumShots; i++)
                Map.AddProjectile(new Projectile(OwnerId, BulletId + i, projectile, start, Angle + AngleInc * i, Map.LastGameTime.TotalMs, true));
        }

        public override string ToString()
        {
            return $"BulletId: {BulletId}, OwnerId: {OwnerId}, NumShots: {NumShots}";
        }
    }
}
