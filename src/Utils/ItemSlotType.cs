/*
 * The item slot type numbers that item XML gives in SlotType; 0 is a slot that takes any item.
 */
namespace RenlaLio.Utils;

/// <summary>
/// The numbers are what item data stores, so each constant must keep its value for comparisons
/// against loaded items to hold.
/// </summary>
public static class ItemSlotType
{
    public const int Sword = 1;
    public const int Dagger = 2;
    public const int Bow = 3;
    public const int Tome = 4;
    public const int Shield = 5;
    public const int Leather = 6;
    public const int Heavy = 7;
    public const int Wand = 8;
    public const int Ring = 9;
    public const int Potion = 10;
    public const int Spell = 11;
    public const int Seal = 12;
    public const int Cloak = 13;
    public const int Robe = 14;
    public const int Quiver = 15;
    public const int Helm = 16;
    public const int Staff = 17;
    public const int Poison = 18;
    public const int Skull = 19;
    public const int Trap = 20;
    public const int Orb = 21;
    public const int Prism = 22;
    public const int Scepter = 23;
    public const int Katana = 24;
    public const int Shuriken = 25;
    /// <summary>
    /// The list skips 26, so Wakizashi is 27 and Lute 28. SlotType.GlyphSlot takes 30.
    /// </summary>
    public const int Wakizashi = 27;
    public const int Lute = 28;
}
