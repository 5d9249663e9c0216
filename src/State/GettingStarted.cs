/*
 * Records per-account, per-server dismissals of the getting-started hint as newline-separated keys
 * in one settings string, and holds the guide's display text. Pure functions build a key and test,
 * add or remove it in the saved string. The Current wrappers apply them to the connected server
 * and local player and then save the settings.
 */
using RenlaLio.Game;

namespace RenlaLio.State;

public static class GettingStarted
{
    public readonly record struct Step(string Title, string Text);

    public const string HelpLabel = "Help";
    public const string CardTitle = "Getting started";
    public const string CardFooter = "Find this guide in Settings > Help.";
    public const string DismissLabel = "Got it";
    public const string ResetLabel = "Show the Nexus hint again";
    public const string ResetConfirmation = "The hint will return after moving in Nexus.";
    public const string ResetAccountHint = "Applies to this account and server.";
    public const string ResetLoginHint = "Log in with a character to reset the hint.";
    public const string GuideHint = "A short route from arenas to a shared final.";
    public const string SavedHint = "Find this guide in Settings > Help. Hints are saved on this device.";

    /// <summary>
    /// A non-positive account id gives an empty key, which the other methods treat as no key.
    /// Otherwise the key is the trimmed, lower-cased, escaped host, then the port and the id, so "
    /// Host " on port 2050 for account 7 gives "host:2050/7".
    /// </summary>
    public static string AccountKey(string host, int port, int accountId)
        => accountId <= 0 ? "" : $"{Uri.EscapeDataString(host.Trim().ToLowerInvariant())}:{port}/{accountId}";

    /// <summary>
    /// Matches whole lines exactly with ordinal comparison; an empty key never counts as dismissed.
    /// </summary>
    public static bool IsDismissed(string? saved, string key) =>
        !string.IsNullOrEmpty(key) && (saved ?? "").Split('\n', StringSplitOptions.None).Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// Drops existing copies of the key, keeps the newest 63 other entries and appends the key, so
    /// at most 64 are stored and the oldest go first. Dismissing a key again moves it to the end.
    /// </summary>
    public static string Dismiss(string? saved, string key)
    {
        if (string.IsNullOrEmpty(key)) return saved ?? "";
        var retained = (saved ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(value => value != key)
            .TakeLast(63);
        return string.Join('\n', retained.Append(key));
    }

    /// <summary>
    /// Removes every copy of the key and also any blank lines.
    /// </summary>
    public static string Reset(string? saved, string key) =>
        string.Join('\n', (saved ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(value => value != key));

    public static bool ShouldOffer(int rank, int accountId, bool moved, bool inNexus, bool blocked, bool dismissed) =>
        rank == 0 && accountId > 0 && moved && inNexus && !blocked && !dismissed;

    /// <summary>
    /// With no local player the account id is 0, so the key is empty and DismissCurrent leaves the
    /// saved list unchanged.
    /// </summary>
    public static string CurrentAccountKey => AccountKey(
        Settings.GameServerAddress,
        Settings.SelectedGameServerPort.Value,
        Map.LocalPlayer?.AccountId ?? 0);

    public static void DismissCurrent()
    {
        Settings.GettingStartedDismissals.SetValue(Dismiss(Settings.GettingStartedDismissals.Value, CurrentAccountKey));
        Settings.SaveSettings();
    }

    public static void ResetCurrent()
    {
        Settings.GettingStartedDismissals.SetValue(Reset(Settings.GettingStartedDismissals.Value, CurrentAccountKey));
        Settings.SaveSettings();
    }

    public static readonly string[] CardLines =
    [
        "1. /arena 1 - choose an arena from 1-10.",
        "2. Keyper > key > dungeon > guardian.",
        "3. Share the portal to enter the final.",
    ];

    public static readonly Step[] Steps =
    [
        new("Arenas 1-10",
            "Use /arena 1 (choose 1-10). /arenastart starts the waves."),
        new("Keys in Nexus",
            "Visit The Keyper. Buy a key with Fame and use it in Nexus."),
        new("Dungeon and guardian",
            "Enter the same portal together. Explore the route and defeat its guardian."),
        new("Shared final",
            "The final portal stays open for 5 minutes. Enter together; combat starts automatically."),
    ];
}
