/*
 * Reads one class's object type, from the lowercase objectType key, and its best fame and level,
 * each defaulting to 0.
 */
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Data;

public class ClassStats
{
    public readonly int ObjectType;
    public readonly int BestFame;
    public readonly int BestLevel;

    public ClassStats(XElement xml)
    {
        ObjectType = xml.GetValue<int>("objectType", 0);
        BestFame = xml.GetValue<int>("BestFame", 0);
        BestLevel = xml.GetValue<int>("BestLevel", 0);
    }
}
