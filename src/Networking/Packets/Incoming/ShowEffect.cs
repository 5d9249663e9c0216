/*
 * A visual effect: its kind (an AbilityVisualKind value, or a lightning bolt or ring after
 * them), the object it starts from, two positions and a colour. Without that object the first
 * position is the start.
 */
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Networking.Structs.DataObjects;
using RenlaLio.ParticleEffects;

namespace RenlaLio.Networking.Packets.Incoming
{
    public class ShowEffect : IncomingPacket<ShowEffect>
    {
        public const byte LightningEffectType = 11, RingEffectType = 12;
        public byte EffectType;
        public int TargetObjectId;
        public Position Pos1;
        public Position Pos2;
        public int Color;

        public override PacketId PacketId
        {
            get
            {
                return PacketId.ShowEffect;
            }
        }

        public override void Reset()
        {
            EffectType = 0;
            TargetObjectId = Color = 0;
            Pos1.Reset();
            Pos2.Reset();
        }

        public override void Read(ref SpanReader reader)
        {
            EffectType = reader.ReadByte();
            TargetObjectId = reader.ReadInt32();
            Pos1.Read(ref reader);
            Pos2.Read(ref reader);
            Color = reader.ReadInt32();
        }

        public override void Handle()
        {
            Vector2 start = Map.Entities.TryGetValue(TargetObjectId, out var target) ? target.Position : new Vector2(Pos1.X, Pos1.Y);
            // After the ability kinds: a lightning bolt to the second position, and a ring of
            // sparks round the object, Pos2.X wide.
            if (EffectType == LightningEffectType)
                Map.AddParticleEffect(new LightningEffect(start, new Vector2(Pos2.X, Pos2.Y), (uint)Color));
            if (EffectType == RingEffectType && target != null)
                Map.AddParticleEffect(new RingEffect(target, Pos2.X, (uint)Color));
            if (!Enum.IsDefined((AbilityVisualKind)EffectType))
                return;
            Map.AddParticleEffect(new AbilityVisualEffect((AbilityVisualKind)EffectType, start, new Vector2(Pos2.X, Pos2.Y), (uint)Color));
        }

        public override string ToString()
        {
            return $"EffectType: {EffectType}, TargetObjectId: {TargetObjectId}";
        }
    }
}
