/*
 * Spawns a ring of twelve sparker effects, each stretched between 90% and 100% of the radius,
 * around the position taken from the entity at construction.
 */
using System;
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Game.Objects;

namespace RenlaLio.ParticleEffects;

internal class RingEffect : ParticleEffect
{
    private const int SIZE = 100;
    private const int NUMPOINTS = 12;
    private const int LIFETIME = 200;

    public float Radius;
    public uint Color;

    public RingEffect(Entity entity, float radius, uint color)
    {
        _position = entity.Position;
        Radius = radius;
        Color = color;
    }

    public override bool Update(double time, double dt)
    {
        // All twelve are spawned in the first Update, which returns false, so the ring itself
        // never runs a second frame.
        for (var i = 0; i < NUMPOINTS; i++)
        {
            var rad = i * 2 * MathF.PI / NUMPOINTS;
            var outSide = new Vector2(_position.X + Radius * MathF.Cos(rad), _position.Y + Radius * MathF.Sin(rad));
            var inSide = new Vector2(_position.X + Radius * 0.9f * MathF.Cos(rad), _position.Y + Radius * 0.9f * MathF.Sin(rad));

            Map.AddParticleEffect(new SparkerEffect(SIZE, Color, LIFETIME, 0.5f, inSide, outSide));
        }

        return false; //kill the effect
    }
}
