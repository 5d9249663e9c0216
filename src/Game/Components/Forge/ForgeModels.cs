/*
 * Read-only client views of an item's enchant and quality. EnchantInfo copies one catalog entry.
 * QualityInfo holds a quality code plus fail count, stat values and lock mask, and works out its
 * grade name, colour, label and scaling from the code's percent.
 */
namespace RenlaLio.Game.Components.Forge;

public sealed class EnchantInfo
{
    public const int RollCost = 100;

    /// <summary>
    /// The constructor is private, so instances come only from FromId.
    /// </summary>
    private EnchantInfo(string id, string code, string name, string description)
    {
        Id = id;
        Code = code;
        Name = name;
        Description = description;
    }

    public string Id { get; }

    public string Code { get; }

    public string Name { get; }

    public string Description { get; }

    public static EnchantInfo? FromId(string id)
    {
        var enchant = global::Common.Game.EnchantCatalog.Find(id);
        // Returns null when the catalog has no entry for the id.
        return enchant is null ? null : new EnchantInfo(enchant.Id, enchant.Code, enchant.Name, enchant.Description);
    }
}

public sealed class QualityInfo
{
    public QualityInfo(string code, int fails, int[] stats, int lockMask)
    {
        // Stores the code the catalog gives back for the parsed percent, not the raw string passed
        // in.
        Code = global::Common.Game.QualityCatalog.Code(global::Common.Game.QualityCatalog.Percent(code));
        Fails = fails;
        Stats = stats;
        LockMask = lockMask;
    }

    public string Code { get; }

    public int Fails { get; }

    public int[] Stats { get; }

    public int LockMask { get; }

    /// <summary>
    /// Percent and the values below are worked out again from Code on each access.
    /// </summary>
    public int Percent => global::Common.Game.QualityCatalog.Percent(Code);

    public string Display => global::Common.Game.QualityCatalog.Display(Percent);

    public string Name => global::Common.Game.QualityCatalog.Grade(Percent).Name;

    public uint Color => global::Common.Game.QualityCatalog.Grade(Percent).Color;

    public int RollCost => EnchantInfo.RollCost;

    public int Scale(int value) => global::Common.Game.QualityCatalog.Scale(value, Percent);
}
