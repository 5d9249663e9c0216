/*
 * The HP bar under a world object: a bar in the HP colour.
 */
using Alloy.Engine.Common;
using RenlaLio.Game.Objects;

namespace RenlaLio.Rendering.Types.SubTypes;

public sealed class TypeHpBar : TypeBar
{
    public TypeHpBar(RenderBase parent, Entity entity) : base(parent, entity, Color.FromHexRGB(0x10FF00))
    {
    }
}
