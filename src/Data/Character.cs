/*
 * One character of an account, read from a Char element: its class, level, fame, equipment item
 * types (comma separated, -1 for an empty slot), stats, the created and died times in Unix seconds
 * (0 when unknown or alive), and for a dead character the death summary as JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Alloy.Common;

namespace RenlaLio.Data;

public sealed class Character
{
    public readonly int Id;
    public readonly ushort ObjectType;
    public readonly int Level;
    public readonly int CurrentFame;
    public readonly int[] Equipment;
    public readonly int CreatedAt;
    public readonly int DeadAt;

    public readonly int MaxHitPoints;
    public readonly int MaxMagicPoints;
    public readonly int Attack;
    public readonly int Defense;
    public readonly int Speed;
    public readonly int Dexterity;
    public readonly int Vitality;
    public readonly int Wisdom;

    public readonly global::Common.Game.LifetimeSummary? Summary;

    public Character(XElement xml)
    {
        Id = xml.GetValue<int>("Id", 0);
        ObjectType = xml.GetValue<ushort>("ObjectType", 0);
        Level = xml.GetValue<int>("Level", 1);
        CurrentFame = xml.GetValue<int>("CurrentFame", 0);
        Equipment = xml.GetValue<string>("Equipment", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => int.Parse(item, CultureInfo.InvariantCulture))
            .ToArray();
        CreatedAt = xml.GetValue<int>("CreatedAt", 0);
        DeadAt = xml.GetValue<int>("DeadAt", 0);

        MaxHitPoints = xml.GetValue<int>("MaxHitPoints", 0);
        MaxMagicPoints = xml.GetValue<int>("MaxMagicPoints", 0);
        Attack = xml.GetValue<int>("Attack", 0);
        Defense = xml.GetValue<int>("Defense", 0);
        Speed = xml.GetValue<int>("Speed", 0);
        Dexterity = xml.GetValue<int>("Dexterity", 0);
        Vitality = xml.GetValue<int>("Vitality", 0);
        Wisdom = xml.GetValue<int>("Wisdom", 0);

        string summary = xml.GetValue<string>("Summary", "");
        Summary = summary.Length == 0 ? null : JsonSerializer.Deserialize<global::Common.Game.LifetimeSummary>(summary);
    }
}
