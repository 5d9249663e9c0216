/*
 * One <Activate> entry of an item: the effect name is the element text, and its parameters are
 * attributes. A missing attribute leaves its value at zero, null or Nothing.
 */
using System.Xml.Linq;
using RenlaLio.Game.Objects.Util;

namespace RenlaLio.Assets.XmlStructs;

using Utils = Alloy.Common.Utils;

public class ActivateEffectDesc
{
    public readonly string Effect;
    public readonly int Amount;
    public readonly int Stats;
    public readonly bool HasStat;
    public readonly int TotalDamage;
    public readonly ConditionEffectIndex ConditionEffect;
    public readonly float EffectDuration;
    public readonly float DurationSec;
    public readonly float Radius;
    public readonly float Range;
    public readonly float MaximumDistance;
    public readonly int MaxTargets;
    public readonly string ObjectId;

    public ActivateEffectDesc(XElement xml)
    {
        Effect = xml.Value.Trim();
        Amount = Utils.GetAttribute<int>(xml, "amount");
        // Stat names and numbers are read as for equip bonuses; an unknown stat gives no stat.
        Stats = StatBoostDesc.ParseStat((string)xml.Attribute("stat"));
        HasStat = Stats >= 0;
        TotalDamage = Utils.GetAttribute<int>(xml, "totalDamage");
        ConditionEffect = (ConditionEffectIndex)ConditionEffectUtil.GetConditionEffectId(Utils.GetAttribute<string>(xml, "effect"));
        EffectDuration = Utils.GetAttribute<float>(xml, "effectDuration");
        DurationSec = Utils.GetAttribute<float>(xml, "duration");
        Radius = Utils.GetAttribute<float>(xml, "radius");
        Range = Utils.GetAttribute<float>(xml, "range");
        MaximumDistance = Utils.GetAttribute<float>(xml, "maximumDistance");
        MaxTargets = Utils.GetAttribute<int>(xml, "maxTargets");
        ObjectId = Utils.GetAttribute<string>(xml, "objectId");
    }
}
