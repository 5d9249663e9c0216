/*
 * What the encounter states mean for the interface: whether a cinematic (raid or legion intro or
 * defeat) is running, during which the HUD is hidden, and whether the currency display shows,
 * which it does outside encounters.
 */
namespace RenlaLio.Game;

public static class EncounterPresentation
{
    public static bool IsCinematic =>
        LegionEncounterState.IsGeneralCinematic || RaidEncounterState.IsIntro || RaidEncounterState.IsDeath;

    /// <summary>
    /// Hidden while a raid or legion encounter runs and on the encounter ship, where the HUD is
    /// reduced too.
    /// </summary>
    public static bool ShowCurrencies(string mapName, string displayName) =>
        !RaidEncounterState.Active && !LegionEncounterState.Active &&
        !string.Equals(mapName, "PirateFlagship", StringComparison.Ordinal);
}
