/*
 * Byte codes that name each player or object stat a network update carries. Every value is written
 * out explicitly, and grouped stats such as inventory slots, backpack slots, inventory data,
 * talismans and stat bonuses take consecutive runs, so a slot or stat can be reached by adding an
 * offset to the first code of its run.
 */
namespace RenlaLio.Networking.Enums;

public enum StatsType : byte
{
    MaximumHp = 0,
    Hp = 1,
    Size = 2,
    MaximumMp = 3,
    Mp = 4,
    NextLevelXp = 5,
    Experience = 6,
    Level = 7,
    /// <summary>
    /// Inventory0 to Inventory11 run from 8 to 19, so Inventory0 + i is slot i; for example, slot 3
    /// is 11.
    /// </summary>
    Inventory0 = 8,
    Inventory1 = 9,
    Inventory2 = 10,
    Inventory3 = 11,
    Inventory4 = 12,
    Inventory5 = 13,
    Inventory6 = 14,
    Inventory7 = 15,
    Inventory8 = 16,
    Inventory9 = 17,
    Inventory10 = 18,
    Inventory11 = 19,
    Attack = 20,
    Defense = 21,
    Speed = 22,
    Vitality = 23,
    Wisdom = 24,
    Dexterity = 25,
    Condition1 = 26,
    NumStars = 27,
    Name = 28,
    Texture1 = 29,
    Texture2 = 30,
    MerchandiseType = 31,
    MerchandisePrice = 32,
    Credits = 33,
    Active = 34,
    AccountId = 35,
    Fame = 36,
    MerchandiseCurrency = 37,
    Connect = 38,
    MerchandiseCount = 39,
    MerchandiseMinsLeft = 40,
    MerchandiseDiscount = 41,
    MerchandiseRankReq = 42,
    CharFame = 43,
    NextClassQuestFame = 44,
    LegendaryRank = 45,
    SinkLevel = 46,
    AltTexture = 47,
    Guild = 48,
    GuildRank = 49,
    Oxygen = 50,
    HealthPotionStack = 51,
    MagicPotionStack = 52,
    /// <summary>
    /// BackPack0 to BackPack7 run from 53 to 60; BackPack0 + 5 gives 58, which is BackPack5.
    /// </summary>
    BackPack0 = 53,
    BackPack1 = 54,
    BackPack2 = 55,
    BackPack3 = 56,
    BackPack4 = 57,
    BackPack5 = 58,
    BackPack6 = 59,
    BackPack7 = 60,
    HasBackpack = 61,
    HasPotionBelt = 62,
    Texture = 63,
    /// <summary>
    /// InventoryData0 to InventoryData19 run from 64 to 83, one code per index.
    /// </summary>
    InventoryData0 = 64,
    InventoryData1 = 65,
    InventoryData2 = 66,
    InventoryData3 = 67,
    InventoryData4 = 68,
    InventoryData5 = 69,
    InventoryData6 = 70,
    InventoryData7 = 71,
    InventoryData8 = 72,
    InventoryData9 = 73,
    InventoryData10 = 74,
    InventoryData11 = 75,
    InventoryData12 = 76,
    InventoryData13 = 77,
    InventoryData14 = 78,
    InventoryData15 = 79,
    InventoryData16 = 80,
    InventoryData17 = 81,
    InventoryData18 = 82,
    InventoryData19 = 83,
    Glow = 84,
    AltTextureIndex = 85,
    PortalUsable = 86,
    /// <summary>
    /// Talisman0 to Talisman7 run from 87 to 94.
    /// </summary>
    Talisman0 = 87,
    Talisman1 = 88,
    Talisman2 = 89,
    Talisman3 = 90,
    Talisman4 = 91,
    Talisman5 = 92,
    Talisman6 = 93,
    Talisman7 = 94,
    CriticalChance = 95,
    CriticalDamage = 96,
    DodgeChance = 97,
    StatPoints = 98,
    TimeInCombat = 99,
    /// <summary>
    /// The Bonus codes 100 to 107 list the stats in the same order as the Raw codes 108 to 115, so
    /// subtracting 8 from a Raw code gives its Bonus code; for example, RawAttack 110 gives
    /// AttackBonus 102.
    /// </summary>
    MaxHpBonus = 100,
    MaxMpBonus = 101,
    AttackBonus = 102,
    DefenseBonus = 103,
    SpeedBonus = 104,
    DexterityBonus = 105,
    VitalityBonus = 106,
    WisdomBonus = 107,
    RawMaxHp = 108,
    RawMaxMp = 109,
    RawAttack = 110,
    RawDefense = 111,
    RawSpeed = 112,
    RawDexterity = 113,
    RawVitality = 114,
    RawWisdom = 115,
    PrimaryConstellation = 116,
    SecondaryConstellation = 117,
    PrimaryNodeData = 118,
    SecondaryNodeData = 119,
    DodgeChanceBonus = 120,
    CriticalChanceBonus = 121,
    CriticalDamageBonus = 122,
    MaxMSBonus = 123,
    MS = 124,
    ManaRegenerationBonus = 125,
    MSRegenRateBonus = 126,
    ArmorBonus = 127,
    DamageBonus = 128,
    DamageMultiplier = 129,
    AttackSpeed = 130,
    AttackSpeedBonus = 131,
    Condition2 = 132, 
    AccRank = 120,
    QuestId = 121,
    SupporterRank = 116,
    PartyId = 135,
    /// <summary>
    /// AbilityDataA to AbilityDataD are consecutive, from 136 to 139.
    /// </summary>
    AbilityDataA = 136,
    AbilityDataB = 137,
    AbilityDataC = 138,
    AbilityDataD = 139,
    Effects = 126,
    Skin = 127,
    LiquidForm = 128,   // int32 — from StatusEffect.LiquidForm ramp high byte
    AscendencyAura = 129,   // small int — AscendencyEffect ordinal (0 = none)
    AscendencyAuraColor = 130,   // low 16 bits of ramp packed color (tint only)
    StatTypeCount = 131,
    /// <summary>
    /// None takes 255, the largest byte value, which is above every run listed here.
    /// </summary>
    None = 255
}
