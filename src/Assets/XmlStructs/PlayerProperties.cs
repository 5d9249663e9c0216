/*
 * A player class's stats from its XML: each stat element holds the level-1 value as text and the
 * cap in its max attribute, and a LevelIncrease element naming the stat gives the min and max gain
 * per level. A stat with no LevelIncrease does not grow.
 */
using System.Xml.Linq;

namespace RenlaLio.Assets.XmlStructs;

using Utils = Alloy.Common.Utils;

public class PlayerProperties
{
    public readonly int Hp;
    public readonly int Mp;
    public readonly int Attack;
    public readonly int Defense;
    public readonly int Speed;
    public readonly int Dexterity;
    public readonly int Vitality;
    public readonly int Wisdom;

    public readonly StatProgression HpProgression;
    public readonly StatProgression MpProgression;
    public readonly StatProgression AttackProgression;
    public readonly StatProgression DefenseProgression;
    public readonly StatProgression SpeedProgression;
    public readonly StatProgression DexterityProgression;
    public readonly StatProgression VitalityProgression;
    public readonly StatProgression WisdomProgression;

    public PlayerProperties(XElement xml)
    {
        HpProgression = Progression(xml, "MaxHitPoints");
        MpProgression = Progression(xml, "MaxMagicPoints");
        AttackProgression = Progression(xml, "Attack");
        DefenseProgression = Progression(xml, "Defense");
        SpeedProgression = Progression(xml, "Speed");
        DexterityProgression = Progression(xml, "Dexterity");
        VitalityProgression = Progression(xml, "Vitality");
        WisdomProgression = Progression(xml, "Wisdom");

        Hp = HpProgression.Start;
        Mp = MpProgression.Start;
        Attack = AttackProgression.Start;
        Defense = DefenseProgression.Start;
        Speed = SpeedProgression.Start;
        Dexterity = DexterityProgression.Start;
        Vitality = VitalityProgression.Start;
        Wisdom = WisdomProgression.Start;
    }

    private static StatProgression Progression(XElement xml, string stat)
    {
        var start = Utils.GetValue<int>(xml, stat);
        var max = xml.Element(stat) is { } element ? Utils.GetAttribute(element, "max", start) : start;
        var increase = xml.Elements("LevelIncrease").FirstOrDefault(e => e.Value.Trim() == stat);
        return increase == null
            ? new StatProgression(start, max, 0, 0)
            : new StatProgression(start, max, Utils.GetAttribute<int>(increase, "min"), Utils.GetAttribute<int>(increase, "max"));
    }
}
