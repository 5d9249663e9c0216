/*
 * Ascension effect kinds, listed six per line, whose values follow their position from Pyromancer
 * at 0 to Siren at 47.
 */
using Common.Game;

namespace Common.Game;

public enum AscendencyEffect
{
    /// <summary>
    /// The values depend on position, so inserting or reordering a name shifts every later ordinal.
    /// </summary>
    Pyromancer, Cryomancer, Voidweaver, Hierophant, Oracle, Inquisitor,
    Reaper, Plaguebringer, Lich, Chronomancer, Riftwalker, Dreambinder,
    Berserker, Warlord, Infernal, Guardian, Juggernaut, Dreadnought,
    Crusader, Dawnbringer, Oathbreaker, Ronin, Kensai, Stormblade,
    Shadow, Phantom, Outlaw, Venomblade, Saboteur, Nightstalker,
    Mirage, RiftDancer, Harlequin, Shinobi, Blademaster, Stormcaller,
    Ranger, Deadeye, ArcaneArcher, Beastwarden, Trapper, Froststalker,
    Tempest, Sunweaver, Abysscaller, Virtuoso, Skald, Siren
}
