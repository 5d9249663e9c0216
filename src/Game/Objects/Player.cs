/*
 * A player object: the character's class, skin and dyes, account and guild, level and fame, the
 * eight stats with their bonuses and base values, potions, condition timings and item-use
 * cooldowns. Stat changes from the server go through UpdateStat, which tells the views through
 * StatsUpdate, BackpackUpdate and PotionBeltUpdate. Roster placeholders are built the same way
 * from an object initializer.
 */
using System.Globalization;
using Alloy.Common.Structs;
using Alloy.UiLib.Core;
using OpenTK.Mathematics;
using RenlaLio.Game.Objects.Enums;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Networking.Enums;
using RenlaLio.Rendering.Types;
using RenlaLio.State;
using RenlaLio.Utils;

namespace RenlaLio.Game.Objects;

public class Player : Entity
{
    /// <summary>
    /// Sink levels from the ground run up to this; GetWaterSinkProgress maps them to 0..1.
    /// </summary>
    public const int MaxSinkLevel = 18;

    public int AccountId { get; set; }
    public int AccountRank { get; set; }
    public int SupporterRank { get; set; }
    public ushort Skin { get; set; }
    public int Texture1Id { get; set; }
    public int Texture2Id { get; set; }
    public string Guild { get; set; } = "";
    public int GuildRank { get; set; }
    public int Stars { get; set; }
    public int Level { get; set; } = 1;
    public int Experience { get; set; }
    public int NextLevelXp { get; set; }
    public int CurrentFame { get; set; }
    /// <summary>
    /// The character fame the next class quest asks for.
    /// </summary>
    public int FameGoal { get; set; }
    public int Fame { get; set; }
    public int Credits { get; set; }
    public int Mp { get; set; }
    public int MaxMp { get; set; }

    public int Attack { get; set; }
    public int Defense { get; set; }
    public int Speed { get; set; }
    public int Dexterity { get; set; }
    public int Vitality { get; set; }
    public int Wisdom { get; set; }
    public int MaxHpBoost { get; set; }
    public int MaxMpBoost { get; set; }
    public int AttackBoost { get; set; }
    public int DefenseBoost { get; set; }
    public int SpeedBoost { get; set; }
    public int DexterityBoost { get; set; }
    public int VitalityBoost { get; set; }
    public int WisdomBoost { get; set; }
    public int RawMaxHp { get; set; }
    public int RawMaxMp { get; set; }
    public int RawAttack { get; set; }
    public int RawDefense { get; set; }
    public int RawSpeed { get; set; }
    public int RawDexterity { get; set; }
    public int RawVitality { get; set; }
    public int RawWisdom { get; set; }
    public int CriticalChance { get; set; }
    public int CriticalDamage { get; set; }

    public bool HasBackPack { get; set; }
    public bool HasPotionBelt { get; set; }
    public int HealthStackCount { get; set; }
    public int MagicStackCount { get; set; }
    public int SinkLevel { get; set; }
    public int PartyId { get; set; }

    public bool Locked { get; set; }
    public bool Ignored { get; set; }

    public readonly UseCooldownState Cooldowns = new();
    public readonly Dictionary<ConditionEffectIndex, ConditionEffectTiming> ConditionEffectTimings = [];

    public readonly Signal StatsUpdate = new();
    public readonly Signal BackpackUpdate = new();
    public readonly Signal PotionBeltUpdate = new();

    /// <summary>
    /// Set while the local player moves, so the walk frames play.
    /// </summary>
    public bool Moving;
    /// <summary>
    /// The time of the last shot; the attack frame shows for a moment after it.
    /// </summary>
    public double LastAttackTime = -1;
    /// <summary>
    /// Facing in radians, from movement or aim.
    /// </summary>
    public float Facing;

    /// <summary>
    /// A player's slots: 0-3 equipped, 4-11 bag, 12-19 backpack, 20-27 talismans.
    /// </summary>
    public const int PlayerSlots = 28;

    public Player()
    {
        Equipment = new ItemDesc[PlayerSlots];
    }

    public Player(ushort type, int objectId) : base(type, objectId)
    {
        Equipment = new ItemDesc[PlayerSlots];
    }

    /// <summary>
    /// The standing frame.
    /// </summary>
    public AtlasData Texture => base.GetTexture();

    public override AtlasData GetTexture() => GetTexture(Main.GameTime.TotalMs, out _, out _, true);

    /// <summary>
    /// The frame for the time: attacking just after a shot, walking while moving, otherwise
    /// standing. Without animation data, or when animate is false, the standing frame.
    /// </summary>
    public AtlasData GetTexture(double time, out bool attackFrame, out bool flipped, bool animate)
    {
        attackFrame = false;
        flipped = false;
        if (TextureData is not { HasAnimationData: true })
            return Texture;

        attackFrame = animate && LastAttackTime >= 0 && time - LastAttackTime < 300;
        var animation = attackFrame ? AnimationType.Attack : animate && Moving ? AnimationType.Walk : AnimationType.Stand;
        float phase = animation == AnimationType.Stand ? 0f : (float)(time % 500 / 500);
        return TextureHelper.TextureFromFacing(TextureData.AnimatedTextures, Facing - (float)Settings.CameraAngle,
            animation, phase, out _, out flipped);
    }

    /// <summary>
    /// Other players face the way they move and walk while their position changes.
    /// </summary>
    public override void MoveTo(Vector2 position, double now)
    {
        Moving = position != Position;
        if (Moving)
            Facing = MathF.Atan2(position.Y - Position.Y, position.X - Position.X);
        base.MoveTo(position, now);
    }

    /// <summary>
    /// 0 for no sinking, up to 1 at MaxSinkLevel.
    /// </summary>
    public static float GetWaterSinkProgress(int sinkLevel) => Math.Clamp(sinkLevel / (float)MaxSinkLevel, 0f, 1f);

    protected override RenderBase CreateRenderer() => new TypePlayer(this);

    public override bool UpdateStat(StatsType stat, int value, string text)
    {
        if (!UpdatePlayerStat(stat, value, text) && !base.UpdateStat(stat, value, text))
            return false;
        StatsUpdate.Dispatch();
        return true;
    }

    private bool UpdatePlayerStat(StatsType stat, int value, string text)
    {
        switch (stat)
        {
            case StatsType.MaximumMp: MaxMp = value; return true;
            case StatsType.Mp: Mp = value; return true;
            case StatsType.NextLevelXp: NextLevelXp = value; return true;
            case StatsType.Experience: Experience = value; return true;
            case StatsType.Level: Level = value; return true;
            case StatsType.Attack: Attack = value; return true;
            case StatsType.Defense: Defense = value; return true;
            case StatsType.Speed: Speed = value; return true;
            case StatsType.Vitality: Vitality = value; return true;
            case StatsType.Wisdom: Wisdom = value; return true;
            case StatsType.Dexterity: Dexterity = value; return true;
            case StatsType.NumStars: Stars = value; return true;
            case StatsType.Texture1: Texture1Id = value; return true;
            case StatsType.Texture2: Texture2Id = value; return true;
            case StatsType.Credits: Credits = value; return true;
            case StatsType.AccountId: AccountId = value; return true;
            case StatsType.Fame: Fame = value; return true;
            case StatsType.CharFame: CurrentFame = value; return true;
            case StatsType.NextClassQuestFame: FameGoal = value; return true;
            case StatsType.SinkLevel: SinkLevel = value; return true;
            case StatsType.Guild: Guild = text ?? ""; return true;
            case StatsType.GuildRank: GuildRank = value; return true;
            case StatsType.HealthPotionStack: HealthStackCount = value; return true;
            case StatsType.MagicPotionStack: MagicStackCount = value; return true;
            // Every tick repeats the stats; the views rebuild their slots only on a change, which
            // would otherwise cut short a drag begun on one of them.
            case StatsType.HasBackpack:
                if (HasBackPack == (value != 0)) return true;
                HasBackPack = value != 0;
                BackpackUpdate.Dispatch();
                return true;
            case StatsType.HasPotionBelt:
                if (HasPotionBelt == (value != 0)) return true;
                HasPotionBelt = value != 0;
                PotionBeltUpdate.Dispatch();
                return true;
            case StatsType.CriticalChance: CriticalChance = value; return true;
            case StatsType.CriticalDamage: CriticalDamage = value; return true;
            case StatsType.MaxHpBonus: MaxHpBoost = value; return true;
            case StatsType.MaxMpBonus: MaxMpBoost = value; return true;
            case StatsType.AttackBonus: AttackBoost = value; return true;
            case StatsType.DefenseBonus: DefenseBoost = value; return true;
            case StatsType.SpeedBonus: SpeedBoost = value; return true;
            case StatsType.DexterityBonus: DexterityBoost = value; return true;
            case StatsType.VitalityBonus: VitalityBoost = value; return true;
            case StatsType.WisdomBonus: WisdomBoost = value; return true;
            case StatsType.RawMaxHp: RawMaxHp = value; return true;
            case StatsType.RawMaxMp: RawMaxMp = value; return true;
            case StatsType.RawAttack: RawAttack = value; return true;
            case StatsType.RawDefense: RawDefense = value; return true;
            case StatsType.RawSpeed: RawSpeed = value; return true;
            case StatsType.RawDexterity: RawDexterity = value; return true;
            case StatsType.RawVitality: RawVitality = value; return true;
            case StatsType.RawWisdom: RawWisdom = value; return true;
            // SupporterRank shares its code with PrimaryConstellation and AccRank with
            // DodgeChanceBonus; a player object's value is the rank.
            case StatsType.SupporterRank: SupporterRank = value; return true;
            case StatsType.AccRank: AccountRank = value; return true;
            case StatsType.Skin: Skin = (ushort)value; return true;
            case StatsType.PartyId: PartyId = value; return true;
            // Effects shares its code with MSRegenRateBonus; it carries "effect:remainingMs:totalMs"
            // for each timed condition, comma separated.
            case StatsType.Effects:
                ConditionEffectTimings.Clear();
                foreach (var part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (part.Split(':') is [var effect, var remaining, var total]
                        && Enum.TryParse(effect, out ConditionEffectIndex index)
                        && double.TryParse(remaining, CultureInfo.InvariantCulture, out var remainingMs)
                        && double.TryParse(total, CultureInfo.InvariantCulture, out var totalMs))
                        SetConditionEffectTiming(index, remainingMs, totalMs, Stage.GameTime.TotalMs);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Records the remaining time of one condition of the local player, counted from now.
    /// </summary>
    public void SetConditionEffectTiming(ConditionEffectIndex effect, double remainingMs, double totalMs, double now) =>
        ConditionEffectTimings[effect] = new ConditionEffectTiming(remainingMs, totalMs, now);
}
