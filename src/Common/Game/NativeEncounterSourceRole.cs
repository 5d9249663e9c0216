/*
 * The role of a native encounter source: mob, guardian or final boss.
 */
namespace Common.Game;

public enum NativeEncounterSourceRole
{
    Mob,
    Guardian,
    FinalBoss,
}
