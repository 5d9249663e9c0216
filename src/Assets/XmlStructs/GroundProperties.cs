/*
 * One ground tile type from its XML: id, walk speed factor, whether it sinks the player, and its
 * animation.
 */
using System.Xml.Linq;

namespace RenlaLio.Assets.XmlStructs;

using Utils = Alloy.Common.Utils;

public class GroundProperties
{
    public readonly ushort ObjectType;
    public readonly string ObjectId;
    public readonly bool Sinking;
    public readonly float Speed;
    public readonly GroundAnimate Animate;

    public GroundProperties(ushort type, XElement xml)
    {
        ObjectType = type;
        ObjectId = Utils.GetAttribute<string>(xml, "id");
        Sinking = Utils.HasElement(xml, "Sinking");
        Speed = Utils.GetValue<float>(xml, "Speed", 1f);
        Animate = xml.Element("Animate") is { } animate ? new GroundAnimate(animate) : new GroundAnimate();
    }
}
