// Stand-in for the engine's UI library (Alloy.UiLib.BuiltIn.Container), written for this project from the callers in src/.
// A sprite with an optional fixed size; EnableClip hides and blocks children outside that size. With
// CollisionType.Custom, CustomHitbox decides which local points hit it.
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;

namespace Alloy.UiLib.BuiltIn;

public class ContainerConfig
{
    public float X, Y, Width, Height;
    public bool EnableClip;
}

public class Container : Sprite
{
    private int _width, _height;
    private readonly bool _clip;
    private CollisionType _hitbox = CollisionType.Bounds;

    public Container() : this(new ContainerConfig()) { }

    public Container(ContainerConfig config)
    {
        config ??= new ContainerConfig();
        X = (int)config.X;
        Y = (int)config.Y;
        _width = (int)config.Width;
        _height = (int)config.Height;
        _clip = config.EnableClip;
    }

    private bool Sized => _width > 0 || _height > 0;

    public override int Width { get => Sized ? _width : base.Width; set => _width = value; }
    public override int Height { get => Sized ? _height : base.Height; set => _height = value; }

    public void Resize(int width, int height)
    {
        _width = width;
        _height = height;
    }

    public void SetHitboxType(CollisionType type) => _hitbox = type;

    protected virtual bool CustomHitbox(Vector2i pos) => false;

    internal override RectF ContentRect() => Sized ? new RectF(0, 0, _width, _height) : base.ContentRect();

    internal override RectF ClipRect() => _clip && Sized ? new RectF(0, 0, _width, _height) : RectF.Empty;

    internal override bool HitsLocal(Vector2 p) =>
        _hitbox == CollisionType.Custom ? CustomHitbox(new Vector2i((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y))) : base.HitsLocal(p);
}
