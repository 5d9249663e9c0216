/*
 * How an item relates to character classes, for use in tooltips.
 */
namespace RenlaLio.Ui.Components.Tooltips;

public enum ItemClassUsageKind
{
    Equipment,
    AllClasses,
    NotClassEquipment,
    NoCompatibleClass,
    Unknown
}
