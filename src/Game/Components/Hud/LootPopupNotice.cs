/*
 * Turns chat-style messages into loot popup notices. TryParse expects the prefix followed by
 * exactly four pipe-separated fields: a 32-character lowercase hex event id, a rarity known to
 * ItemRarityCatalog, a nonzero decimal item type, and a non-blank source of at most 96 characters
 * with no control characters. TryLegacy accepts the older prefix either alone, which means
 * Legendary, or followed by ":" and a catalog rarity. Rank is 0 for any rarity the catalog does
 * not know.
 */
using System.Globalization;
using Common.Game;

namespace RenlaLio.Game.Components.Hud;

/// <summary>Rarity drop notice.</summary>
public readonly record struct LootPopupNotice(
    string EventId,
    string Rarity,
    ushort ItemType,
    string Source)
{
    /// <summary>Display order from <see cref="ItemRarityCatalog"/>.</summary>
    public int Rank => ItemRarityCatalog.TryGet(Rarity, out ItemRarityDefinition definition) ? definition.Rank : 0;
}

/// <summary>Bounded <c>__rarity_drop__</c> wire format.</summary>
public static class LootPopupProtocol
{
    public const string Prefix = "__rarity_drop__|";
    public const string LegacyPrefix = "__legendary_drop__";
    public const int MaxSourceLength = 96;

    public static bool TryParse(string message, out LootPopupNotice notice)
    {
        notice = default;
        // Messages longer than 200 characters are rejected before splitting, which bounds the
        // work; a null message also returns false.
        if (message is null || message.Length > 200 || !message.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        // A source that contains '|' produces more than four fields, so the message is rejected.
        string[] fields = message[Prefix.Length..].Split('|');
        if (fields.Length != 4 ||
            !IsEventId(fields[0]) ||
            !ItemRarityCatalog.TryGet(fields[1], out ItemRarityDefinition definition) ||
            !ushort.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out ushort itemType) ||
            itemType == 0 ||
            string.IsNullOrWhiteSpace(fields[3]) ||
            fields[3].Length > MaxSourceLength)
        {
            return false;
        }
        // The length limit applies to the untrimmed source, so the stored value can be shorter
        // after Trim.
        foreach (char character in fields[3])
            if (char.IsControl(character)) return false;
        // The catalog's Name is stored instead of the raw field text.
        notice = new LootPopupNotice(fields[0], definition.Name, itemType, fields[3].Trim());
        return true;
    }

    /// <summary>Recognizes retained pre-protocol Legendary notices.</summary>
    public static bool TryLegacy(string message, out string rarity)
    {
        rarity = null;
        if (message == LegacyPrefix)
        {
            rarity = "Legendary";
            return true;
        }
        // The "!= true" test makes a null message return false.
        if (message?.StartsWith(LegacyPrefix + ":", StringComparison.Ordinal) != true ||
            !ItemRarityCatalog.TryGet(message[(LegacyPrefix.Length + 1)..], out ItemRarityDefinition definition))
        {
            return false;
        }
        rarity = definition.Name;
        return true;
    }

    private static bool IsEventId(string value)
    {
        // Uppercase hex is rejected; only '0'-'9' and 'a'-'f' pass.
        if (value.Length != 32) return false;
        foreach (char character in value)
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }
}
