/*
 * Keeps an in-memory drop count per item name, ignoring case. Each envelope adds one and bumps
 * Version.
 */
using System;
using System.Collections.Generic;

namespace RenlaLio.Game.Components.Wiki;

// Counts item drops that the server announces through an internal chat envelope.
public static class WikiDropTracker
{
    private const string Prefix = "__wiki_drop__|";
    private static readonly Dictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);
    public static int Version { get; private set; }

    public static bool TryHandleText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        string name = text[Prefix.Length..].Trim();
        // An envelope with a blank name is consumed but not counted.
        if (name.Length == 0) return true;
        Counts.TryGetValue(name, out int current);
        Counts[name] = current + 1;
        Version++;
        return true;
    }

    /// <summary>
    /// Blank or unseen names count as zero.
    /// </summary>
    public static int GetCount(string? itemName)
        => string.IsNullOrWhiteSpace(itemName) || !Counts.TryGetValue(itemName, out int count) ? 0 : count;
}
