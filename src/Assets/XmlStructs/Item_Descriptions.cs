/*
 * Turns one item's XML element into read-only descriptor objects for the client to read at
 * runtime. The ItemDesc constructor reads flat values first, then works out the display name, the
 * ability mana cost and the ability discount. It then passes child elements to the smaller
 * descriptor classes: equip stat bonuses, effect notes, seal settings, and a projectile with its
 * condition effects and optional particle trail. Icon textures are resolved through Main.Atlas
 * during construction, so the atlas must be available before any item is parsed. Rarity display
 * values are looked up in ItemRarityVisual on every property read and are not cached.
 */
using RenlaLio.Utils;
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Alloy.Common;
using Alloy.Common.Structs;
using Alloy.Engine;
using Alloy.UiLib;
using RenlaLio.Game.Objects.Util;

namespace RenlaLio.Assets.XmlStructs
{
    using Utils = Alloy.Common.Utils;

    public class ItemDesc
    {
        public readonly ushort ObjectType;
        public readonly string ObjectId;
        public readonly string Class;
        public readonly string Sound;
        public readonly string DisplayId;
        public readonly string DisplayName;
        public readonly string TextureFile;
        public readonly AtlasData IconTexture;
        public readonly AtlasData IconMask;
        public readonly int Texture1;
        public readonly int Texture2;
        public readonly int SlotType;
        public readonly string Description;
        public readonly bool Consumable;
        public readonly bool InvUse;
        public readonly bool TypeOfConsumable; // combination of other fields
        public readonly bool Soulbound;
        public readonly bool Potion;
        public readonly bool Usable;
        public readonly bool Resurrects;
        public readonly float RateOfFire;
        public readonly int Tier;
        public readonly string Rarity;
        public readonly int BagType;
        public readonly int FameBonus;
        public readonly int NumProjectiles;
        public readonly float ArcGap;
        public readonly int MpCost;
        public readonly int AbilityMpCost;
        public readonly decimal AbilityUseCostMultiplier;
        public readonly float Cooldown;
        public readonly int Doses;
        public readonly string SuccessorId;
        public readonly bool Backpack;
        public readonly bool PotionBelt;
        public readonly bool LDBoosted;
        public readonly bool LTBoosted;
        public readonly bool XpBoost;
        public readonly float Timer;
        public readonly int MpEndCost;
        public readonly int LootBoost;
        public readonly bool InventoryIconIsSevenPixelsWide;
        public readonly StatBoostDesc[] StatBoosts;
        public readonly ActivateEffectDesc[] ActivateEffects;
        public readonly EffectInfoDesc[] EffectInfos;
        public readonly ProjectileProperties Projectiles;
        public readonly SealDesc Seal;

        public ItemDesc(ushort type, XElement xml)
        {
            ObjectType = type;
            ObjectId = Utils.GetAttribute<string>(xml, "id");
            Class = Utils.GetValue<string>(xml, "Class");
            Sound = Utils.GetValue<string>(xml, "Sound");
            DisplayId = Utils.GetValue<string>(xml, "DisplayId");
            // Falls back to the XML id attribute when DisplayId is missing or only whitespace, so
            // DisplayName is set whenever the id attribute is present.
            DisplayName = string.IsNullOrWhiteSpace(DisplayId) ? ObjectId : DisplayId;

            // Texture and Mask are optional children, and the atlas is only queried when each one
            // exists. When a child is absent, its AtlasData field keeps its default value.
            if (Utils.GetElement(xml, "Texture", out var texture))
            {
                TextureFile = Utils.GetValue<string>(texture, "File");
                IconTexture = Main.Atlas.GetAtlasData(Utils.GetValue<string>(texture, "File"), Utils.GetValue<int>(texture, "Index", 0));
            }
            if (Utils.GetElement(xml, "Mask", out var mask))
                IconMask = Main.Atlas.GetAtlasData(Utils.GetValue<string>(mask, "File"), Utils.GetValue<int>(mask, "Index", 0));

            Texture1 = Utils.GetValue<int>(xml, "Tex1");
            Texture2 = Utils.GetValue<int>(xml, "Tex2");
            SlotType = Utils.GetValue<int>(xml, "SlotType");
            Description = Utils.GetValue<string>(xml, "Description");
            Consumable = Utils.HasElement(xml, "Consumable");
            Soulbound = Utils.HasElement(xml, "Soulbound");
            Potion = Utils.HasElement(xml, "Potion");
            Usable = Utils.HasElement(xml, "Usable");
            Resurrects = Utils.HasElement(xml, "Resurrects");
            RateOfFire = Utils.GetValue<float>(xml, "RateOfFire", 1f);

            // A missing Tier element becomes -1, which keeps it apart from an item that explicitly
            // declares tier 0.
            Tier = Utils.HasElement(xml, "Tier") ? Utils.GetValue<int>(xml, "Tier") : -1;
            Rarity = Utils.GetValue<string>(xml, "Rarity", "Common");
            BagType = Utils.GetValue<int>(xml, "BagType");

            FameBonus = Utils.GetValue<int>(xml, "FameBonus");

            // The third arguments act as defaults, so an item with no such elements fires one
            // projectile, uses an 11.25 arc gap and a 0.5 cooldown.
            NumProjectiles = Utils.GetValue<int>(xml, "NumProjectiles", 1);
            ArcGap = Utils.GetValue<float>(xml, "ArcGap", 11.25f);
            MpCost = Utils.GetValue<int>(xml, "MpCost");
            // A top-level MpCost above zero wins. Otherwise the first of these child elements that
            // exists, in this array order, supplies its own MpCost. For example, with no top-level
            // cost and a Quiver child holding 40, the result is 40. If both Spell and Seal exist,
            // Spell wins. With none of them present the cost is 0.
            AbilityMpCost = MpCost > 0
                ? MpCost
                : new[] { "Spell", "Quiver", "Poison", "Helm", "Cloak", "Seal" }
                    .Select(name => xml.Element(name))
                    .FirstOrDefault(element => element != null) is XElement abilityElement
                    ? Utils.GetValue<int>(abilityElement, "MpCost")
                    : 0;
            Cooldown = Utils.GetValue<float>(xml, "Cooldown", 0.5f);
            Doses = Utils.GetValue<int>(xml, "Doses");
            SuccessorId = Utils.GetValue<string>(xml, "SuccessorId");

            Backpack = Utils.HasElement(xml, "Backpack");
            PotionBelt = Utils.HasElement(xml, "PotionBelt");
            LDBoosted = Utils.HasElement(xml, "LDBoosted");
            LTBoosted = Utils.HasElement(xml, "LTBoosted");
            XpBoost = Utils.HasElement(xml, "XpBoost");
            Timer = Utils.GetValue<float>(xml, "Timer");
            MpEndCost = Utils.GetValue<int>(xml, "MpEndCost");
            LootBoost = Utils.GetValue<int>(xml, "LootBoost");
            InvUse = Utils.HasElement(xml, "InvUse");

            TypeOfConsumable = InvUse || Consumable;
            InventoryIconIsSevenPixelsWide = ItemIconMetrics.GetInventoryIconOffsetX(ObjectType, 40) != 0;
            // Only ActivateOnEquip entries whose trimmed text is empty or IncrementStat become
            // stat boosts, so AbilityUseDiscount entries never appear here. Boosts whose stat name
            // could not be mapped come back as -1 and are dropped.
            StatBoosts = xml.Elements("ActivateOnEquip")
                .Where(element => element.Value.Trim() is "" or "IncrementStat")
                .Select(element => new StatBoostDesc(element))
                .Where(stat => stat.Stat >= 0)
                .ToArray();
            // Stays 1 unless the item is in the native encounter catalog and sits in one of the
            // listed slot types.
            AbilityUseCostMultiplier = 1m;
            if (Common.Game.NativeEncounterItemCatalog.Contains(type) && SlotType is ItemSlotType.Leather or ItemSlotType.Heavy or ItemSlotType.Ring or ItemSlotType.Robe)
            {
                foreach (var element in xml.Elements("ActivateOnEquip"))
                {
                    if (element.Value.Trim() != "AbilityUseDiscount") continue;
                    // Uses invariant culture, so "0.75" parses the same under any locale. A
                    // missing or unparseable multiplier attribute skips that element, and the loop
                    // goes on to the next AbilityUseDiscount entry.
                    if (!decimal.TryParse((string)element.Attribute("multiplier"), NumberStyles.Float, CultureInfo.InvariantCulture, out var multiplier)) continue;
                    // Only the first valid discount counts. It is clamped so that 0.05 becomes 0.1
                    // and 1.5 becomes 1, which keeps the cost between a tenth and the full cost.
                    AbilityUseCostMultiplier = Math.Clamp(multiplier, 0.1m, 1m);
                    break;
                }
            }
            ActivateEffects = xml.Elements("Activate")
                .Select(i => new ActivateEffectDesc(i))
                .ToArray();
            EffectInfos = xml.Elements("EffectInfo")
                .Select(i => new EffectInfoDesc(i))
                .ToArray();
            // Both stay null when their element is absent, so callers must check for null before
            // reading projectile or seal data.
            Projectiles = Utils.HasElement(xml, "Projectile") ? new ProjectileProperties(xml.Element("Projectile")) : null;
            Seal = Utils.HasElement(xml, "Seal") ? new SealDesc(xml.Element("Seal")) : null;
        }

        /// <summary>
        /// Compares the raw Rarity string without regard to case and without consulting
        /// ItemRarityVisual, so "legendary" also counts.
        /// </summary>
        public bool IsLegendary => string.Equals(Rarity, "Legendary", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True only when ItemRarityVisual recognises the Rarity string. The default "Common"
        /// counts only if that table contains it.
        /// </summary>
        public bool HasCustomRarity => ItemRarityVisual.TryGet(Rarity, out _);

        /// <summary>
        /// Unknown rarities give an empty prefix and the fallback color 0xFFFFFF, so display code
        /// can use both values without checking HasCustomRarity.
        /// </summary>
        public string RarityPrefix => ItemRarityVisual.TryGet(Rarity, out var visual) ? visual.Prefix : "";

        public uint RarityColor => ItemRarityVisual.TryGet(Rarity, out var visual) ? visual.Color : 0xFFFFFF;
    }

    /// <summary>
    /// One equip stat bonus, holding a numeric stat id and the amount added while the item is worn.
    /// </summary>
    public class StatBoostDesc
    {
        public int Stat;
        public int Amount;

        public StatBoostDesc(XElement xml)
        {
            // The lowercase attribute name is tried before the capitalised one, and a null from
            // both reaches ParseStat, which returns -1.
            Stat = ParseStat((string)(xml.Attribute("stat") ?? xml.Attribute("Stat")));
            // The capitalised Amount attribute is read first and used as the default for the
            // lowercase lookup, so "amount" wins when both are present.
            Amount = Utils.GetAttribute<int>(xml, "amount", Utils.GetAttribute<int>(xml, "Amount"));
        }

        /// <summary>
        /// Accepts either a plain integer or a stat name and returns a stat id, or -1 when neither
        /// matches.
        /// </summary>
        internal static int ParseStat(string value)
        {
            // Numeric text is returned as it is, with no range check. For example, "-3" yields -3,
            // which ItemDesc then filters out.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stat))
            {
                return stat;
            }

            // Names are trimmed and matched without regard to case, so " def " and "Defense" both
            // give 21. A null value maps to -1 through the null-conditional operator.
            return value?.Trim().ToUpperInvariant() switch
            {
                "HP" or "MAXHP" => 0,
                "MP" or "MAXMP" => 3,
                "ATT" or "ATK" or "ATTACK" => 20,
                "DEF" or "DEFENSE" => 21,
                "SPEED" or "SPD" => 22,
                "VIT" or "VITALITY" => 23,
                "WIS" or "WISDOM" => 24,
                "DEX" or "DEXTERITY" => 25,
                _ => -1
            };
        }
    }

    public class EffectInfoDesc
    {
        public readonly string Name;
        public readonly string Description;

        public EffectInfoDesc(XElement xml)
        {
            Name = Utils.GetAttribute<string>(xml, "name");
            Description = Utils.GetAttribute<string>(xml, "description");
        }
    }

    /// <summary>
    /// Seal ability settings read from child elements. Numeric values that are not present rely on
    /// GetValue's defaults.
    /// </summary>
    public class SealDesc
    {
        public readonly int MpCost;
        public readonly int DurationMS;
        public readonly int MaxStack;
        public readonly int BannerSpeed;
        public readonly float Radius;
        public readonly int ShieldAmount;
        public readonly int MaxAllies;
        public readonly float EfficiencyReductionPerPlayer;
        public readonly int BoostDurationMS;
        public readonly int MaxBanners;
        public readonly SealStatsModifierDesc[] StatsModifiers;

        public SealDesc(XElement xml)
        {
            MpCost = Utils.GetValue<int>(xml, "MpCost", 0);
            DurationMS = Utils.GetValue<int>(xml, "Duration");
            MaxStack = Utils.GetValue<int>(xml, "MaxStack");
            BannerSpeed = Utils.GetValue<int>(xml, "BannerSpeed");
            Radius = Utils.GetValue<float>(xml, "Radius");
            ShieldAmount = Utils.GetValue<int>(xml, "ShieldAmount");
            MaxAllies = Utils.GetValue<int>(xml, "MaxAllies");
            EfficiencyReductionPerPlayer = Utils.GetValue<float>(xml, "EfficiencyReductionPerPlayer");
            BoostDurationMS = Utils.GetValue<int>(xml, "BoostDuration");
            MaxBanners = Utils.GetValue<int>(xml, "MaxBanners");
            // Each StatsModifier child becomes one entry, kept in document order. A seal with no
            // such children gets an empty array, not null.
            StatsModifiers = xml.Elements("StatsModifier")
                .Select(i => new SealStatsModifierDesc(i))
                .ToArray();
        }
    }

    public class SealStatsModifierDesc
    {
        public readonly string Target;
        public readonly string Stat;
        public readonly string Amount;

        public SealStatsModifierDesc(XElement xml)
        {
            // The element's text names the target. Stat and amount are kept as raw strings, so any
            // numeric parsing happens wherever they are used.
            Target = xml.Value;
            Stat = Utils.GetAttribute<string>(xml, "stat");
            Amount = Utils.GetAttribute<string>(xml, "amount");
        }
    }

    public class ProjectileProperties
    {
        public readonly int BulletType;
        public readonly string ObjectId;
        public readonly float Speed;
        public readonly int MinDamage;
        public readonly int MaxDamage;
        public readonly int LifetimeMS;
        public readonly ParticleTrailDesc Trail;
        public readonly bool MultiHit;
        public readonly bool PassesCover;
        public readonly bool Parametric;
        public readonly bool Boomerang;
        public readonly bool ArmorPiercing;
        public readonly bool Wavy;
        public readonly ConditionEffectDesc[] Effects;

        public readonly float Amplitude;
        public readonly float Frequency;
        public readonly float Magnitude;

        public XElement Root { get; }

        /// <summary>
        /// The object id this projectile is drawn with when hostile, set by EnemyProjectilePalette;
        /// null keeps its own.
        /// </summary>
        public string VisualObjectId { get; private set; }

        public void UseVisual(ProjectileProperties visual) => VisualObjectId = visual.ObjectId;

        public ProjectileProperties(XElement xml)
        {
            // Keeps the source element so that consumers can read projectile settings that are not
            // copied into fields.
            Root = xml;
            BulletType = Utils.GetAttribute<int>(xml, "id");
            ObjectId = Utils.GetValue<string>(xml, "ObjectId");
            // Read as a float and then truncated, so "1500.7" becomes 1500 ms.
            LifetimeMS = (int)Utils.GetValue<float>(xml, "LifetimeMS");
            Speed = Utils.GetValue<float>(xml, "Speed", 100);

            // A single Damage element sets both bounds to the same value. For example, Damage 50
            // gives a range of 50 to 50, and any MinDamage or MaxDamage is ignored.
            if (xml.Element("Damage") != null)
            {
                MaxDamage = MinDamage = Utils.GetValue<int>(xml, "Damage");
            }
            else
            {
                MinDamage = Utils.GetValue<int>(xml, "MinDamage");
                MaxDamage = Utils.GetValue<int>(xml, "MaxDamage");
            }

            // Each ConditionEffect's text names the effect. Its duration attribute goes through
            // ConditionEffectDesc's seconds-to-milliseconds rule.
            Effects = xml.Elements("ConditionEffect")
                .Select(x => new ConditionEffectDesc(x.Value, Utils.GetAttribute<float>(x, "duration")))
                .ToArray();

            Trail = Utils.HasElement(xml, "ParticleTrail") ? new ParticleTrailDesc(xml.Element("ParticleTrail")) : null;
            MultiHit = Utils.HasElement(xml, "MultiHit");
            PassesCover = Utils.HasElement(xml, "PassesCover");
            ArmorPiercing = Utils.HasElement(xml, "ArmorPiercing");
            Wavy = Utils.HasElement(xml, "Wavy");
            Parametric = Utils.HasElement(xml, "Parametric");
            Boomerang = Utils.HasElement(xml, "Boomerang");

            Amplitude = Utils.GetValue<float>(xml, "Amplitude");
            Frequency = Utils.GetValue<float>(xml, "Frequency", 1);
            Magnitude = Utils.GetValue<float>(xml, "Magnitude", 3);
        }
    }

    /// <summary>
    /// A status effect applied by a projectile, with its name resolved to an id through
    /// ConditionEffectUtil.
    /// </summary>
    public class ConditionEffectDesc
    {
        public int EffectId;
        public string EffectName;
        public int DurationMS;
        public float Range;

        public ConditionEffectDesc(string eff, float duration, float range = 0f)
        {
            EffectName = eff;
            EffectId = ConditionEffectUtil.GetConditionEffectId(eff);
            // Durations under 100 are treated as seconds and those of 100 or more as milliseconds.
            // So 3 becomes 3000 ms, 99.5 becomes 99500 ms, and 150 stays 150 ms.
            if (duration < 100f)
            {
                duration *= 1000f;
            }

            // The cast truncates any fraction, so 1.2345 seconds becomes 1234 ms.
            DurationMS = (int)duration;
            Range = range;
        }
    }

    public class ParticleTrailDesc
    {
        public uint Color;
        public int LifetimeMS;
        public int Size;

        public ParticleTrailDesc(XElement xml)
        {
            // The element text is parsed as base-16. An empty element gives color 0.
            Color = string.IsNullOrEmpty(xml.Value) ? 0 : Convert.ToUInt32(xml.Value, 16);
            LifetimeMS = Utils.GetAttribute<int>(xml, "lifetimeMS");
            Size = Utils.GetAttribute<int>(xml, "size");
        }
    }
}
