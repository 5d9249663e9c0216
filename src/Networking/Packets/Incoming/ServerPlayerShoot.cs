/*
 * A player fired: bullet id, shooter, the weapon's item type, start position, angle and damage.
 * Handling adds the weapon's projectile to the map, flying from the start position.
 */
using OpenTK.Mathematics;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class ServerPlayerShoot : IncomingPacket<ServerPlayerShoot>
    {
        public ushort BulletId;
        public int OwnerId;
        public ushort ContainerType;
        public Position StartingPos;
        public float Angle;
        public short Damage;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.ServerPlayerShoot;
            }
        }

        public override void Reset()
        {
            BulletId = ContainerType = 0;
            OwnerId = 0;
            StartingPos.Reset();
            Angle = 0;
            Damage = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            // The wire order is uint16 bullet id, int32 owner, uint16 item type, the start
            // position, a float angle and an int16 damage.
            BulletId = reader.ReadUInt16();
            OwnerId = reader.ReadInt32();
            ContainerType = reader.ReadUInt16();
            StartingPos.Read(ref reader);
            Angle = reader.ReadSingle();
            Damage = reader.ReadInt16();
        }

        public override void Handle()
        {
            // The item type selects the item description. If the item is unknown or has no
            // Projectiles, the shot is dropped whole: no projectile is added and the shooter's
            // LastAttackTime is left as it was.
            var desc = ObjectLibrary.TypeToItem.GetValueOrDefault(ContainerType)?.Projectiles;
            if (desc == null)
                return;
            // The projectile starts at the server's start position and angle, timed from
            // Map.LastGameTime.TotalMs.
            Map.AddProjectile(new Projectile(OwnerId, BulletId, desc, new Vector2(StartingPos.X, StartingPos.Y), Angle, Map.LastGameTime.TotalMs, false));
            // Only an owner found in Map.Players gets its LastAttackTime stamped. Shots from other
            // owners still add their projectile above.
            if (Map.Players.TryGetValue(OwnerId, out var shooter))
                shooter.LastAttackTime = Map.LastGameTime.TotalMs;
        }

        public override string ToString()
        {
            return $"BulletId: {BulletId}, OwnerId: {OwnerId}, Angle: {Angle}";
        }
    }
}
