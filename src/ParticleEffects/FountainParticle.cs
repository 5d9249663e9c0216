/*
 * One particle of a fountain: when it was spawned and its horizontal velocity, set from the spray
 * angle.
 */
using OpenTK.Mathematics;

namespace RenlaLio.ParticleEffects;

public readonly struct FountainParticle
{
    public readonly double StartTime;
    public readonly Vector2 Velocity;

    public FountainParticle(double startTime, float angle)
    {
        StartTime = startTime;
        Velocity = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
    }
}
