/*
 * Draws a player and owns three sub-renderers: a health bar, condition-effect icons and a name
 * label, all created in the constructor with this object as parent. SetDepth and SetAlpha pass
 * each value on to all three, so they sort and fade with the body. A web quad is added while the
 * player is paralyzed in an active raid that has spider silk. The shadow is dimmed by water
 * sinking and by arrival opacity.
 */
using RenlaLio.Rendering.Types.SubTypes;

namespace RenlaLio.Rendering.Types;

using System.Collections.Generic;
using Alloy.Engine.Common;
using RenlaLio.Assets;
using RenlaLio.Game;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Rendering.VertexData;
using RenlaLio.State;
using OpenTK.Mathematics;

public sealed class TypePlayer : RenderBase
{
    private readonly Game.Objects.Player _player;
    private readonly TypeHpBar _hpBar;
    private readonly TypeEffects _effects;
    private readonly TypeName _name;

    public override ModelType ModelType => ModelType.PbObject;

    public override bool HasShadow => true;

    public TypePlayer(Game.Objects.Player player)
    {
        Entity = player;
        _player = player;

        SetTexture(player.GetTexture());
        Extra = new ExtraData(tex: RenderConfig.TypeGameObject, alpha: 1f);

        // The sub-renderers keep this object as Parent and read its Position each time they draw.
        _hpBar = new TypeHpBar(this, player);
        _effects = new TypeEffects(this, player);
        _name = new TypeName(this, player);
    }

    public override void SetPosition(float x, float y, float z = 0f)
    {
        Position.X = x;
        Position.Y = y;
        Position.Z = z;
    }

    public override void SetVisibility(bool visible)
    {
        Visible = visible;
    }

    public override void SetDepth(float depth)
    {
        Extra.SortId = depth;

        _hpBar.SetDepth(depth);
        _effects.SetDepth(depth);
        _name.SetDepth(depth);
    }

    public override void SetAlpha(float alpha)
    {
        Extra.Alpha = alpha;

        _hpBar.SetAlpha(alpha);
        _effects.SetAlpha(alpha);
        _name.SetAlpha(alpha);
    }

    /// <summary>
    /// The label text comes from the player in the TypeName constructor, so a name passed here is
    /// not applied.
    /// </summary>
    public override void SetName(string name)
    {
    }

    /// <summary>
    /// Appends the body (its current animation frame, cropped while sinking and faded in on
    /// arrival), the web quad, then the HP bar, condition icons and name above it.
    /// </summary>
    public override void Draw(List<VertexObject> targets)
    {
        SetTexture(_player.GetTexture(Main.GameTime.TotalMs, out var attackFrame, out var flipped, true), attackFrame);
        Vector4 uv = UV, scale = Scale;
        PlayerGroundEffects.CropSubmergedSprite(ref uv, ref scale, _player.SinkLevel);
        var size = _player.Size / 100f;
        Rotation = new Vector4(0f, 1f, size, flipped ? 1f : -1f);
        Entity.HeightOffset = -1 * scale.Y * size + scale.W * size;
        Vector4 data = Extra.Data;
        data.W *= Map.PlayerArrival.AppearanceFor(_player).Opacity;
        targets.Add(new VertexObject(Position, uv, scale, Rotation, data, Color.Black));
        DrawSilkBinding(targets);
        if (_player.MaxHp > 0)
        {
            _hpBar.SetFill(1f * _player.Hp / _player.MaxHp);
            _hpBar.Draw(0.1f, targets);
        }
        _effects.Draw(Entity.HeightOffset, targets);
        _name.Draw(Entity.HeightOffset - _effects.Height, targets);
    }

    private void DrawSilkBinding(List<VertexObject> targets)
    {
        // Nothing is drawn unless all three hold: the player is paralyzed, a raid encounter is
        // active, and its snapshot has SpiderSilk set.
        if (!Entity.HasConditionEffect(ConditionEffects.Paralyzed) || !RaidEncounterState.Active ||
            !RaidEncounterState.Snapshot.SpiderSilk)
            return;

        Vector4 uv = Main.Atlas.GetAtlasData("spiderDenObjects8x8", 5).ToVector4(false);
        // Vector4 is a struct, so raising Y by 0.00015 changes only the web quad's data and leaves
        // the player's Extra alone.
        Vector4 data = Extra.Data;
        data.Y += 0.00015f;
        // The web quad sits 0.2 above the player on Z, at a scale of 1.4 by 1.4.
        targets.Add(new VertexObject(Position + new Vector3(0f, 0f, 0.2f), uv,
            new Vector4(1.4f, 1.4f, 0f, -0.7f), new Vector4(0f, 1f, 1f, -1f), data, Color.Black));
    }

    public override void DrawShadow()
    {
        // An entity with size zero casts no shadow.
        if (Entity.Size == 0) return;
        // Alpha is interpolated from 1 toward 0.45 as the sink progresses. For example, a progress
        // of 0.5 gives 0.725.
        var sinkAlpha = _player.SinkLevel > 0
            ? MathHelper.Lerp(1f, 0.45f, Player.GetWaterSinkProgress(_player.SinkLevel))
            : 1f;
        // Arrival opacity is mapped into a factor from 0.2 to 1. With the 0.725 above, an opacity
        // of 0 gives 0.145 and an opacity of 1 keeps 0.725.
        sinkAlpha *= 0.2f + 0.8f * Map.PlayerArrival.AppearanceFor(_player).Opacity;
        Render.DrawShadow(new ShadowData(Position.Xy, sinkAlpha, Color.Black));
    }
}
