/*
 * A spark that travels from one point to another over its lifetime, drawn as one particle of the
 * given colour whose size shrinks as it goes.
 */
using OpenTK.Mathematics;
using RenlaLio.Game;
using RenlaLio.Rendering.VertexData;

namespace RenlaLio.ParticleEffects;

public sealed class SparkerEffect : ParticleEffect
{
    private readonly float _size;
    private readonly Vector4 _color;
    private readonly int _lifetimeMs;
    private readonly float _z;
    private readonly Vector2 _from;
    private readonly Vector2 _to;
    private double _elapsed;

    /// <summary>
    /// The size is in hundredths of a world unit, z the height above the ground.
    /// </summary>
    public SparkerEffect(int size, uint color, int lifetimeMs, float z, Vector2 from, Vector2 to)
    {
        _size = size / 100f;
        _color = GetColor(color);
        _lifetimeMs = Math.Max(1, lifetimeMs);
        _z = z;
        _from = from;
        _to = to;
    }

    public override bool Update(double time, double dt)
    {
        _elapsed += dt;
        if (_elapsed >= _lifetimeMs)
            return false;
        float t = (float)(_elapsed / _lifetimeMs);
        var point = Vector2.Lerp(_from, _to, t);
        var particle = new ParticleData(new Vector3(point.X, point.Y, _z), _color);
        particle.Position.W = _size * (1f - t);
        Map.AddParticle(particle);
        return true;
    }
}
