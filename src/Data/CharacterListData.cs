/*
 * The account's living characters and how many it may have, from a Chars element, and its dead
 * characters from the Graveyard element inside it.
 */
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Data;

public sealed class CharacterListData : IGlobalData
{
    public readonly Character[] Characters;
    public readonly int MaxNumChars;
    public readonly Character[] Graveyard;

    public CharacterListData(XElement xml)
    {
        Characters = xml.Elements("Char").Select(element => new Character(element)).ToArray();
        MaxNumChars = xml.GetValue<int>("MaxNumChars", 1);
        Graveyard = xml.Element("Graveyard")?.Elements("Char").Select(element => new Character(element)).ToArray() ?? [];
    }
}
