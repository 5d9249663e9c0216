/*
 * Renders a ground tile as one model through Render.DrawModel, not through the shared vertex list,
 * so Draw ignores its targets argument. The tile position is cut to whole numbers, the UV comes
 * from the entity's atlas texture, and alpha decides whether the tile is drawn.
 */
using System.Collections.Generic;
using Alloy.Common.Structs;
using RenlaLio.Assets;
using RenlaLio.Game.Objects;
using RenlaLio.Rendering.VertexData;
using OpenTK.Mathematics;

namespace RenlaLio.Rendering.Types;

public sealed class TypeGroundObject : RenderBase
{
    public override ModelType ModelType => ModelType.PbTile;
    
    public override bool HasShadow => false;
    
    public TypeGroundObject(Entity entity)
    {
        Entity = entity;
        // Alpha starts at zero, so the tile draws nothing until SetAlpha raises it above 0.01.
        Extra = new ExtraData(tex: RenderConfig.TypeModel, alpha: 0f);

        SetTexture(entity.GetTexture());
        Extra.SortId = 1f;
    }

    public override void SetPosition(float x, float y, float z = 0f)
    {
        // The casts truncate, so an x of 3.7 stores 3. The z argument is ignored.
        Position.X = (int) x;
        Position.Y = (int) y;
    }

    public override void SetTexture(AtlasData texture, bool attackFrame)
    {
        UV = texture.ToVector4(flipNY: true);
    }

    public override void SetVisibility(bool visible)
    {
        Visible = visible;
    }

    public override void SetDepth(float depth)
    {
        
    }

    public override void SetAlpha(float alpha)
    {
        Extra.Alpha = alpha;
    }

    public override void SetName(string name)
    { }
    
    public override void Draw(List<VertexObject> targets)
    {
        // Any alpha at or below 0.01 skips the tile, and that includes the starting zero.
        if (Extra.Alpha <= 0.01f)
            return;

        Render.DrawModel(new VertexModel(Position, UV, new Vector3(0f, 0.999f, 0f)));
    }
}
