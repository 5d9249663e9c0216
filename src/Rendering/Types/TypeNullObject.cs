/*
 * Reports the Null model type and no shadow. Every setter and Draw return without changing any
 * state, so this object can be called through the same RenderBase methods as the drawable types
 * and still produce no vertices.
 */
namespace RenlaLio.Rendering.Types;

using System.Collections.Generic;
using RenlaLio.Assets;
using RenlaLio.Rendering.VertexData;
using Alloy.Common.Structs;
using OpenTK.Mathematics;

public sealed class TypeNullObject : RenderBase
{
    public override ModelType ModelType => ModelType.Null;
    
    public override bool HasShadow => false;
    
    public override void SetPosition(float x, float y, float z = 0f)
    {
        
    }

    public override void SetTexture(AtlasData texture, bool attackFrame)
    {

    }

    public override void SetVisibility(bool visible)
    {
        
    }

    public override void SetDepth(float depth)
    {
        
    }
    
    public override void SetAlpha(float alpha)
    {
        
    }

    public override void SetName(string name)
    {
        
    }

    /// <summary>
    /// Nothing is added to targets.
    /// </summary>
    public override void Draw(List<VertexObject> targets)
    { }
}
