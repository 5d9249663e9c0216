/*
 * One object type from its XML: identity and display name, the flags the world and the editor
 * test, a player class's starting equipment, slot types and stats, and the projectiles it fires
 * keyed by their id. Lists are comma separated; an equipment entry of -1 is an empty slot.
 */
using System.Globalization;
using System.Xml.Linq;

namespace RenlaLio.Assets.XmlStructs;

using Utils = Alloy.Common.Utils;

/// <summary>
/// Reads one object type's element into readonly fields, all set in the constructor. DisplayName
/// falls back to the id when DisplayId is blank. IsPlayer depends only on the Class text, and only
/// players build PlayerProperties. Equipment and SlotTypes are comma lists read through Split and
/// ParseInt, and a non-numeric entry makes int.Parse throw, which fails the whole element.
/// Projectiles are keyed by bullet type and then passed as one set to EnemyProjectilePalette.Apply.
/// </summary>
public class ObjectProperties
{
    public readonly ushort ObjectType;
    public readonly string ObjectId;
    public readonly string DisplayName;
    public readonly string Description;
    public readonly string Class;
    public readonly bool Skin;
    public readonly bool IsPlayer;
    public readonly bool IsEnemy;
    public readonly bool IsAlly;
    public readonly bool Static;
    public readonly bool Container;
    public readonly bool Quest;
    public readonly bool Loot;
    public readonly bool ShowName;
    public readonly bool HideHud;
    public readonly float DrawOffsetY;
    public readonly float Rotation;
    public readonly string Effect;
    public readonly List<ushort?> Equipment;
    public readonly List<int> SlotTypes;
    public readonly PlayerProperties PlayerProperties;
    public readonly Dictionary<byte, ProjectileProperties> Projectiles;

    public ObjectProperties(ushort type, XElement xml)
    {
        ObjectType = type;
        ObjectId = Utils.GetAttribute<string>(xml, "id");
        var displayId = Utils.GetValue<string>(xml, "DisplayId");
        DisplayName = string.IsNullOrWhiteSpace(displayId) ? ObjectId : displayId;
        Description = Utils.GetValue<string>(xml, "Description");
        Class = Utils.GetValue<string>(xml, "Class");
        Skin = Utils.HasElement(xml, "Skin");
        // The comparison is exact and case-sensitive, so "player" does not count.
        IsPlayer = Class == "Player";
        IsEnemy = Utils.HasElement(xml, "Enemy");
        IsAlly = Utils.HasElement(xml, "Ally");
        Static = Utils.HasElement(xml, "Static");
        Container = Utils.HasElement(xml, "Container");
        Quest = Utils.HasElement(xml, "Quest");
        Loot = Utils.HasElement(xml, "Loot");
        ShowName = Utils.HasElement(xml, "ShowName");
        HideHud = Utils.HasElement(xml, "HideHud");
        DrawOffsetY = Utils.GetValue<float>(xml, "DrawOffsetY");
        Effect = Utils.GetValue<string>(xml, "Effect");
        // Projectile sprites whose authored heading is known to be wrong get the corrected one.
        Rotation = NativeProjectileOrientation.Resolve(xml, Utils.GetValue<float>(xml, "Rotation"));

        // Any entry outside 1..65535 becomes null, so both -1 and 0 mean an empty slot; for
        // example "0xa01,-1" gives [2561, null].
        Equipment = Split(Utils.GetValue<string>(xml, "Equipment"))
            .Select(value => ParseInt(value) is var itemType && itemType > 0 && itemType <= ushort.MaxValue ? (ushort?)itemType : null)
            .ToList();
        // Unlike Equipment, every parsed number is kept, including negatives, one per listed slot.
        SlotTypes = Split(Utils.GetValue<string>(xml, "SlotTypes")).Select(ParseInt).ToList();
        if (IsPlayer)
            PlayerProperties = new PlayerProperties(xml);

        Projectiles = new Dictionary<byte, ProjectileProperties>();
        foreach (var projectile in xml.Elements("Projectile"))
        {
            var properties = new ProjectileProperties(projectile);
            // A repeated bullet type overwrites the earlier entry, so the last Projectile element
            // with that type wins.
            Projectiles[(byte)properties.BulletType] = properties;
        }
        // This runs after the loop, so Apply receives the complete projectile set.
        EnemyProjectilePalette.Apply(xml, Projectiles);
    }

    /// <summary>
    /// Blank or null input gives an empty array instead of one empty entry; for example " 1, ,2 "
    /// gives ["1", "2"].
    /// </summary>
    private static string[] Split(string list) =>
        string.IsNullOrWhiteSpace(list) ? [] : list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    // Decimal or 0x-prefixed hex.
    private static int ParseInt(string value) =>
        value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : int.Parse(value, CultureInfo.InvariantCulture);
}
