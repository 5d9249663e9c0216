// Stand-in for the engine's UI library (Alloy.UiLib.BuiltIn shapes), written for this project from the callers in src/.
// Each shape has a fixed own size (its config's Width and Height); Width and Height read that size, unscaled.
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;

namespace Alloy.UiLib.BuiltIn;

// A sprite with a fixed rectangular size.
public abstract class SizedSprite : Sprite
{
    private int _width, _height;

    public override int Width { get => _width; set => _width = value; }
    public override int Height { get => _height; set => _height = value; }

    public void Resize(int width, int height)
    {
        _width = width;
        _height = height;
    }

    internal override RectF ContentRect() => new(0, 0, _width, _height);

    protected void Place(float x, float y, float width, float height, UiAnchor anchor)
    {
        X = (int)x;
        Y = (int)y;
        Resize((int)width, (int)height);
        SetAnchor(anchor);
    }
}

public class ColorRectConfig
{
    public float X, Y, Width, Height;
    public long Color;
    public float Alpha = 1f;
    public bool MouseEnabled;
    public UiAnchor Anchor = UiAnchor.TopLeft;
}

public class ColorRect : SizedSprite
{
    public ColorRect(ColorRectConfig config)
    {
        config ??= new ColorRectConfig();
        Place(config.X, config.Y, config.Width, config.Height, config.Anchor);
        SetColor((uint)config.Color);
        Alpha = config.Alpha;
        MouseEnabled = config.MouseEnabled;
    }
}

public class CutEdgeConfig
{
    public float X, Y, Width, Height, CutX, CutY;
    public long Color;
    public CutEdges Cuts = CutEdges.All;
    public float Alpha = 1f;
    public bool MouseEnabled;
}

public class CutEdgeRect : SizedSprite
{
    public CutEdgeRect(CutEdgeConfig config)
    {
        Place(config.X, config.Y, config.Width, config.Height, UiAnchor.TopLeft);
        SetColor((uint)config.Color);
        Alpha = config.Alpha;
        MouseEnabled = config.MouseEnabled;
    }
}

public class EllipseConfig
{
    public float X, Y, DiameterX, DiameterY;
    public long Color = 0xFFFFFF;
    public float Alpha = 1f;
}

public class Ellipse : SizedSprite
{
    public Ellipse(EllipseConfig config)
    {
        Place(config.X, config.Y, config.DiameterX, config.DiameterY, UiAnchor.TopLeft);
        SetColor((uint)config.Color);
        Alpha = config.Alpha;
    }
}

public class NineSliceConfig
{
    public string SliceData;
    public float X, Y, CutX, CutY, Width, Height;
}

public class NineSliceRect : SizedSprite
{
    public NineSliceRect(NineSliceConfig config) => Place(config.X, config.Y, config.Width, config.Height, UiAnchor.TopLeft);
}

// A rectangle shown as a clockwise wipe; Progress is the covered fraction.
public class RadialWipeRect : SizedSprite
{
    public float Progress { get; private set; }

    public RadialWipeRect(int width, int height, uint color)
    {
        Resize(width, height);
        SetColor(color);
    }

    public void SetProgress(float progress) => Progress = Math.Clamp(progress, 0f, 1f);
}

public class ObjectRectConfig
{
    public TextureInfo Texture;
    public float X, Y, Width, Height;
    public bool GlowEnabled, OutlineEnabled;
    public float OutlineThickness;
    public long OutlineColor;
    public UiAnchor Anchor = UiAnchor.TopLeft;
}

// A textured rectangle; can follow the pointer while dragged.
public class ObjectRect : SizedSprite
{
    private bool _dragging;
    private Vector2i _dragOffset;

    public TextureInfo Texture { get; private set; }
    public bool OutlineEnabled { get; private set; }
    public bool GlowEnabled { get; private set; }

    public ObjectRect(ObjectRectConfig config)
    {
        Place(config.X, config.Y, config.Width, config.Height, config.Anchor);
        Texture = config.Texture;
        OutlineEnabled = config.OutlineEnabled;
        GlowEnabled = config.GlowEnabled;
    }

    public void ChangeTexture(TextureInfo texture) => Texture = texture;

    public void SetEffects(bool outline, bool glow)
    {
        OutlineEnabled = outline;
        GlowEnabled = glow;
    }

    // From the next frame on, the rect keeps its top-left at the pointer minus the offset.
    public void StartDragWithOffset<T>(Vector2i offset) where T : Sprite
    {
        _dragging = true;
        _dragOffset = offset;
    }

    public void StopDragWithoutDropCheck() => _dragging = false;

    internal void FollowDrag()
    {
        if (!_dragging || Parent == null) return;
        var p = Parent.StageToLocal(new Vector2(Stage.Pointer.X, Stage.Pointer.Y));
        X = (int)p.X - _dragOffset.X;
        Y = (int)p.Y - _dragOffset.Y;
    }
}
