/*
 * An area effect landed: position, radius, damage, condition effect and its duration, the type
 * of the object that caused it and its colour. Handling shows a nova of that colour and radius;
 * the damage itself comes with the next stats.
 */
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Networking.Structs.DataObjects;
using RenlaLio.ParticleEffects;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class Aoe : IncomingPacket<Aoe>
    {
        public Position Pos;
        public float Radius;
        public ushort Damage;
        public byte Effect;
        public float Duration;
        public ushort OrigType;
        public int Color;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.Aoe;
            }
        }

        public override void Reset()
        {
            Pos.Reset();
            Radius = Duration = 0;
            Damage = OrigType = 0;
            Effect = 0;
            Color = 0;
        }

        public override void Read(ref SpanReader reader)
        {
            Pos.Read(ref reader);
            Radius = reader.ReadSingle();
            Damage = reader.ReadUInt16();
            Effect = reader.ReadByte();
            Duration = reader.ReadSingle();
            OrigType = reader.ReadUInt16();
            Color = reader.ReadInt32();
        }

        public override void Handle()
        {
            var center = new Vector2(Pos.X, Pos.Y);
            Map.AddParticleEffect(new AbilityVisualEffect(AbilityVisualKind.Nova, center, center, (uint)Color, Radius));
        }

        public override string ToString()
        {
            return $"Pos: {Pos}, Radius: {Radius}, Damage: {Damage}";
        }
    }
}
