/*
 * One row of the legends: a dead character and the name of its account, from an Entry element.
 */
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Data;

public sealed class LegendEntry
{
    public readonly Character Character;
    public readonly string Name;

    public LegendEntry(XElement xml)
    {
        Name = xml.GetValue<string>("Name", "");
        Character = new Character(xml.Element("Char") ?? new XElement("Char"));
    }
}
