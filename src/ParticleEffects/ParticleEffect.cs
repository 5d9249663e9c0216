/*
 * Base for effects that emit particles each frame and return whether they stay alive. It holds the
 * position set by the owner and a color helper whose alpha is -1; "Fountain" is the only name that
 * maps to an effect.
 */
using OpenTK.Mathematics;
using RenlaLio.Game.Objects;

namespace RenlaLio.ParticleEffects;

public abstract class ParticleEffect
{
    protected Vector2 _position;

    public abstract bool Update(double time, double dt);

    public void SetEntityPosition(Vector2 pos) => _position = pos;

    protected Vector4 GetColor(uint rgb)
    {
        var red = (byte)(rgb >> 16);
        var green = (byte)(rgb >> 8);
        var blue = (byte)(rgb & 0xff);
        return new Vector4(red / (float)0xff, green / (float)0xff, blue / (float)0xff, -1);
    }

    public static ParticleEffect? FromProperties(string effectName, Entity entity)
    {
        return effectName switch
        {
            "Fountain" => new FountainEffect(),
            _ => null
        };
    }
}
