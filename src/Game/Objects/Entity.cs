/*
 * One object of the world as the server describes it: its type and library properties, position,
 * stats and condition flags, and the renderer that draws it. The map creates it from an Update,
 * applies each stat the server sends through UpdateStat, moves it on NewTick and draws it each
 * frame through Draw.
 */
using Alloy.Common.Structs;
using OpenTK.Mathematics;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Networking.Enums;
using RenlaLio.ParticleEffects;
using RenlaLio.Rendering.Types;
using RenlaLio.Rendering.VertexData;
using RenlaLio.State;
using RenlaLio.Utils;

namespace RenlaLio.Game.Objects;

public class Entity
{
    /// <summary>
    /// Equipment slots: 12 inventory slots, then 8 backpack slots.
    /// </summary>
    public const int EquipmentSlots = 20;
    /// <summary>
    /// NewTick positions are reached over this time, so movement looks smooth between ticks.
    /// </summary>
    private const double MoveMs = 200;

    public int ObjectId { get; set; }
    public ushort Type { get; set; }
    public ObjectProperties Properties { get; set; }
    public TextureData TextureData { get; set; }
    public RenderBase RenderBaseType { get; set; }
    public ParticleEffect Effect;
    public Vector2 Position;
    public float Rotation;
    public bool Flipped;
    public float HeightOffset;

    public string Name { get; set; } = "";
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int Size { get; set; } = 100;
    public int GlowColor { get; set; }
    public ConditionEffects ConditionEffects { get; set; }
    public ItemDesc[] Equipment { get; set; } = new ItemDesc[EquipmentSlots];
    public int LootBagRemainingMs { get; set; }
    public int VaultRows { get; set; }
    /// <summary>
    /// The local player's share of this boss's damage, in hundredths of a percent (0 to 10000).
    /// </summary>
    public int BossDamagePercent { get; set; }
    /// <summary>
    /// The damage the local player's shots have dealt this object, summed from the Damage packets.
    /// </summary>
    public int LocalDamageDealt { get; set; }

    public readonly Signal<int> InventoryUpdate = new();

    private Vector2 _moveFrom;
    private Vector2 _moveTo;
    private double _moveStart = -1;

    public Entity()
    {
    }

    public Entity(ushort type, int objectId)
    {
        Type = type;
        ObjectId = objectId;
        ObjectLibrary.TypeToObjectProps.TryGetValue(type, out var properties);
        Properties = properties;
        ObjectLibrary.TypeToTextureData.TryGetValue(type, out var texture);
        TextureData = texture;
        Name = properties?.DisplayName ?? "";
    }

    public bool HasConditionEffect(ConditionEffects effect) => (ConditionEffects & effect) != 0;

    /// <summary>
    /// The object's own frame, or a blank frame when it has no texture.
    /// </summary>
    public virtual AtlasData GetTexture() =>
        TextureData != null && TextureHelper.TryGetDisplayTexture(TextureData, out var frame) ? frame : default;

    /// <summary>
    /// Sprites turn with the camera, so they stay upright on screen.
    /// </summary>
    public void RefreshCameraFacing() => Rotation = (float)Settings.CameraAngle;

    public void SetPosition(Vector2 position)
    {
        Position = position;
        _moveFrom = _moveTo = position;
        _moveStart = -1;
    }

    /// <summary>
    /// Starts a move to the position a NewTick names.
    /// </summary>
    public virtual void MoveTo(Vector2 position, double now)
    {
        _moveFrom = Position;
        _moveTo = position;
        _moveStart = now;
        if (position.X != _moveFrom.X)
            Flipped = position.X < _moveFrom.X;
    }

    public virtual void Update(double now, double elapsedMs)
    {
        if (_moveStart >= 0)
        {
            float t = (float)Math.Clamp((now - _moveStart) / MoveMs, 0, 1);
            Position = Vector2.Lerp(_moveFrom, _moveTo, t);
            if (t >= 1) _moveStart = -1;
        }

        if (LootBagRemainingMs > 0)
            LootBagRemainingMs = (int)Math.Max(0, LootBagRemainingMs - elapsedMs);

        if (Effect != null)
        {
            Effect.SetEntityPosition(Position);
            if (!Effect.Update(now, elapsedMs)) Effect = null;
        }
    }

    public void Draw(List<VertexObject> targets, float depth)
    {
        if (RenderBaseType == null)
        {
            RenderBaseType = CreateRenderer();
            RenderBaseType.SetAlpha(1f);
        }

        var renderer = RenderBaseType;
        renderer.SetPosition(Position.X, Position.Y);
        renderer.SetDepth(depth);
        renderer.Draw(targets);
        if (renderer.HasShadow) renderer.DrawShadow();
    }

    protected virtual RenderBase CreateRenderer() => Properties == null ? new TypeNullObject() : new TypeGameObject(this);

    /// <summary>
    /// Applies one stat from an Update or NewTick; text stats come in text, the others in value.
    /// Returns false for a stat this object does not keep.
    /// </summary>
    public virtual bool UpdateStat(StatsType stat, int value, string text)
    {
        switch (stat)
        {
            case StatsType.MaximumHp: MaxHp = value; return true;
            case StatsType.Hp: Hp = value; return true;
            case StatsType.Size: Size = value; return true;
            case StatsType.Name: Name = text ?? ""; RenderBaseType?.SetName(Name); return true;
            case StatsType.Glow: GlowColor = value; return true;
            case StatsType.Condition1:
                ConditionEffects = (ConditionEffects)(((ulong)ConditionEffects & 0xFFFFFFFF00000000UL) | (uint)value);
                return true;
            case StatsType.Condition2:
                ConditionEffects = (ConditionEffects)(((ulong)ConditionEffects & 0xFFFFFFFFUL) | ((ulong)(uint)value << 32));
                return true;
        }

        if (stat is >= StatsType.Inventory0 and <= StatsType.Inventory11)
            return SetSlot(stat - StatsType.Inventory0, value);
        if (stat is >= StatsType.BackPack0 and <= StatsType.BackPack7)
            return SetSlot(12 + (stat - StatsType.BackPack0), value);
        return false;
    }

    /// <summary>
    /// Puts the item of the given type (or nothing for -1) in the slot and tells the views.
    /// </summary>
    protected bool SetSlot(int slot, int itemType)
    {
        var item = itemType < 0 ? null : ObjectLibrary.TypeToItem.GetValueOrDefault((ushort)itemType);
        if (Equipment[slot] == item) return true;
        Equipment[slot] = item;
        InventoryUpdate.Dispatch(slot);
        return true;
    }
}
