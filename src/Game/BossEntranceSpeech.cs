/*
 * The line a raid boss says as it enters: the snapshot's Dialogue, given once per boss and line
 * while the intro runs, so the speech bubble shows it a single time. Reset forgets what was said.
 */
namespace RenlaLio.Game;

public static class BossEntranceSpeech
{
    private static readonly HashSet<string> Said = [];

    public static string Take(RaidEncounterState.SnapshotData snapshot, int bossObjectId, string objectId)
    {
        if (snapshot == null || !RaidEncounterState.IsIntro || snapshot.BossId != bossObjectId ||
            string.IsNullOrWhiteSpace(snapshot.Dialogue))
            return "";
        return Said.Add($"{bossObjectId}|{objectId}|{snapshot.Dialogue}") ? snapshot.Dialogue : "";
    }

    public static void Reset() => Said.Clear();
}
