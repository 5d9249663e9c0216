/*
 * Sound cue kinds for player actions, from crafting and trading to guild upgrades, portals and
 * fortune results.
 */
namespace RenlaLio.Utils;

public enum ActionSoundKind
{
    Dismantle,
    Craft,
    Quality,
    Enchant,
    Purchase,
    Sale,
    Listing,
    GuildDeposit,
    PortalOpen,
    GuildUpgrade,
    /// <summary>
    /// Generic positive-alert chime.
    /// </summary>
    Notification,
    FortuneResult,
}
