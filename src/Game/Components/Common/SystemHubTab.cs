/*
 * Tabs of the system hub, from crates through to the wardrobe.
 */
namespace RenlaLio.Game.Components.Common;

public enum SystemHubTab
{
    Crates,
    BattlePass,
    Calendar,
    FortuneWheel,
    Wardrobe
}
