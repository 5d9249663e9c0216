/*
 * Client cache of forge and scrap state. Each action method sends a slash command to the server as
 * player text and does not wait for a reply. The cached state changes only when TryHandleText
 * parses a prefixed status line, or when the inventory code calls Swap, Move or Clear to keep
 * per-slot data in step with item moves. Slot data is keyed "p{slot}" for player slots and
 * "e{owner}:{slot}" for container slots. Instance ids and protection are kept only for player
 * slots 0 to 19. Version goes up after changes, so views can compare it and redraw.
 */
using RenlaLio.Networking;
using Common.Game;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Forge;

public static class ForgeState
{
    /// <summary>
    /// Marks server text meant for the forge. The fields after it are separated by '|'.
    /// </summary>
    private const string Prefix = "__forge__|";
    private static readonly Dictionary<string, QualityInfo> _qualities = [];
    private static readonly Dictionary<string, EnchantInfo> _enchants = [];
    private static readonly HashSet<int> _protectedSlots = [];
    private static readonly Dictionary<int, string> _instanceIds = [];
    /// <summary>
    /// No shown code resets this flag, so RequestStatusOnce sends at most one request.
    /// </summary>
    private static bool _requested;
    public static int Scrap { get; private set; }
    public static int Material { get; private set; }
    public static string Result { get; private set; } = "";
    public static string LastItem { get; private set; } = "";
    public static string LastRarity { get; private set; } = "";
    public static ushort LastItemType { get; private set; }
    public static int LastGained { get; private set; }
    public static int LastMaterialGained { get; private set; }
    public static int LastDismantledCount { get; private set; }
    public static int LastMin { get; private set; }
    public static int LastMax { get; private set; }
    /// <summary>
    /// Incremented on every parsed status and on every swap or move, but only on a clear that
    /// removed something.
    /// </summary>
    public static int Version { get; private set; }
    public static IReadOnlyDictionary<string, QualityInfo> Qualities => _qualities;
    public static IReadOnlyDictionary<string, EnchantInfo> Enchants => _enchants;
    public static bool IsProtected(int slot) => _protectedSlots.Contains(slot);
    /// <summary>
    /// Returns an empty string when no instance id is known for the slot.
    /// </summary>
    public static string GetItemInstanceId(int slot) => _instanceIds.TryGetValue(slot, out string? id) ? id : "";

    public static void RequestStatusOnce()
    {
        if (_requested)
            return;
        _requested = true;
        RequestStatus();
    }

    public static void RequestStatus() => SendCommand("/scrapstatus");

    public static void Dismantle(string slotToken)
    {
        if (string.IsNullOrWhiteSpace(slotToken)) return;
        SendCommand("/scrap " + slotToken);
    }

    public static void DismantleBatch(string selectedSlots)
    {
        if (!string.IsNullOrWhiteSpace(selectedSlots))
            SendCommand("/scrapbatch " + selectedSlots);
    }

    public static void ToggleProtection(string slotToken)
    {
        if (!string.IsNullOrWhiteSpace(slotToken))
            SendCommand("/forgeprotect " + slotToken);
    }

    public static void BuyQuality(string slotToken) => SendCommand("/forgebuy " + slotToken);

    public static void UpgradeQuality(string slotToken) => SendCommand("/forgeupgrade " + slotToken);

    public static void RollQuality(string slotToken) => SendCommand("/forgeroll " + slotToken);

    public static void RollEnchant(string slotToken) => SendCommand("/forgeenchant " + slotToken);

    public static void Craft(string recipeId, int quantity = 1)
    {
        // Quantity must be between 1 and 16. For example, Craft("x", 17) sends nothing.
        if (string.IsNullOrWhiteSpace(recipeId) || quantity < 1 || quantity > 16)
            return;
        SendCommand($"/forgecraft {recipeId} {quantity}");
    }

    public static void ToggleLock(string slotToken, string stat) => SendCommand("/forgelock " + slotToken + " " + stat);

    public static QualityInfo? GetPlayerQuality(int slot) => GetQuality($"p{slot}");

    public static QualityInfo? GetContainerQuality(int ownerId, int slot) => GetQuality($"e{ownerId}:{slot}");

    public static QualityInfo? GetQuality(string key) => _qualities.TryGetValue(key, out QualityInfo? quality) ? quality : null;

    public static EnchantInfo? GetPlayerEnchant(int slot) => GetEnchant($"p{slot}");

    public static EnchantInfo? GetContainerEnchant(int ownerId, int slot) => GetEnchant($"e{ownerId}:{slot}");

    public static EnchantInfo? GetEnchant(string key) => _enchants.TryGetValue(key, out EnchantInfo? enchant) ? enchant : null;

    /// <summary>
    /// Exchanges quality and enchant entries between two keys. A key that has no entry makes the
    /// other key end up with none too. Instance ids and protection are swapped only when both keys
    /// parse as player slots.
    /// </summary>
    public static void SwapSlotData(string keyA, string keyB)
    {
        if (string.IsNullOrWhiteSpace(keyA) || string.IsNullOrWhiteSpace(keyB) || keyA == keyB) return;
        // Both sides are read before anything is written, so overwriting keyA can't lose its old
        // value.
        bool hasQualityA = _qualities.TryGetValue(keyA, out var qualityA), hasQualityB = _qualities.TryGetValue(keyB, out var qualityB);
        if (hasQualityB) _qualities[keyA] = qualityB; else _qualities.Remove(keyA);
        if (hasQualityA) _qualities[keyB] = qualityA; else _qualities.Remove(keyB);
        bool hasEnchantA = _enchants.TryGetValue(keyA, out var enchantA), hasEnchantB = _enchants.TryGetValue(keyB, out var enchantB);
        if (hasEnchantB) _enchants[keyA] = enchantB; else _enchants.Remove(keyA);
        if (hasEnchantA) _enchants[keyB] = enchantA; else _enchants.Remove(keyB);
        if (TryParsePlayerSlot(keyA, out int fromSlot) && TryParsePlayerSlot(keyB, out int toSlot))
        {
            string instanceA = GetItemInstanceId(fromSlot), instanceB = GetItemInstanceId(toSlot);
            if (instanceB.Length > 0) _instanceIds[fromSlot] = instanceB; else _instanceIds.Remove(fromSlot);
            if (instanceA.Length > 0) _instanceIds[toSlot] = instanceA; else _instanceIds.Remove(toSlot);
            // Both slots are removed first. Remove's result says whether each was protected, and
            // each is then re-added crosswise.
            bool protectedA = _protectedSlots.Remove(fromSlot), protectedB = _protectedSlots.Remove(toSlot);
            if (protectedA) _protectedSlots.Add(toSlot);
            if (protectedB) _protectedSlots.Add(fromSlot);
        }
        Version++;
    }

    /// <summary>
    /// Moves entries from fromKey to toKey and always leaves fromKey empty. If the source had
    /// nothing, a stale entry at the destination is removed rather than kept.
    /// </summary>
    public static void MoveSlotData(string fromKey, string toKey)
    {
        if (string.IsNullOrWhiteSpace(fromKey) || string.IsNullOrWhiteSpace(toKey) || fromKey == toKey) return;
        if (_qualities.Remove(fromKey, out var quality)) _qualities[toKey] = quality; else _qualities.Remove(toKey);
        if (_enchants.Remove(fromKey, out var enchant)) _enchants[toKey] = enchant; else _enchants.Remove(toKey);
        if (TryParsePlayerSlot(fromKey, out int fromSlot) && TryParsePlayerSlot(toKey, out int toSlot))
        {
            if (_instanceIds.Remove(fromSlot, out string? instance)) _instanceIds[toSlot] = instance;
            else _instanceIds.Remove(toSlot);
            bool wasProtected = _protectedSlots.Remove(fromSlot);
            _protectedSlots.Remove(toSlot);
            if (wasProtected) _protectedSlots.Add(toSlot);
        }
        Version++;
    }

    public static void ClearSlotData(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        bool changed = _qualities.Remove(key);
        changed |= _enchants.Remove(key);
        if (TryParsePlayerSlot(key, out int slot))
        {
            changed |= _instanceIds.Remove(slot);
            changed |= _protectedSlots.Remove(slot);
        }
        if (changed) Version++;
    }

    /// <summary>
    /// Accepts 'p' followed by an integer from 0 to 19. "p7" gives 7, while "p20", "p" and "e3:4"
    /// fail with slot -1.
    /// </summary>
    private static bool TryParsePlayerSlot(string key, out int slot)
    {
        slot = -1;
        return key?.Length > 1 && key[0] == 'p' && int.TryParse(key.AsSpan(1), out slot)
            && slot is >= 0 and < 20;
    }

    /// <summary>
    /// Returns false for text without the prefix, so the caller can treat it as ordinary text.
    /// Prefixed text is always used up, even when it has fewer than 8 fields and nothing changes.
    /// Field layout: 0 scrap, 1 result, 2 item, 3 rarity, 4 item type, 5 gained, 6 min, 7 max, 8
    /// qualities, 9 enchants, 10 material, 11 material gained, 12 protected slots, 13 dismantled
    /// count, 14 instance ids.
    /// </summary>
    public static bool TryHandleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        string[] parts = text[Prefix.Length..].Split('|');
        if (parts.Length < 8)
            return true;
        // A failed parse leaves the value at 0. Optional fields past the end also default to 0.
        _ = int.TryParse(parts[0], out int scrap);
        _ = ushort.TryParse(parts[4], out ushort type);
        _ = int.TryParse(parts[5], out int gained);
        _ = int.TryParse(parts[6], out int min);
        _ = int.TryParse(parts[7], out int max);
        _ = int.TryParse(parts.Length > 10 ? parts[10] : "0", out int material);
        _ = int.TryParse(parts.Length > 11 ? parts[11] : "0", out int materialGained);
        _ = int.TryParse(parts.Length > 13 ? parts[13] : "0", out int dismantledCount);

        Scrap = scrap;
        Material = material;
        Result = parts[1];
        LastItem = parts[2];
        LastRarity = parts[3];
        LastItemType = type;
        LastGained = gained;
        LastMaterialGained = materialGained;
        LastDismantledCount = dismantledCount;
        LastMin = min;
        LastMax = max;
        // Both parsers clear their dictionary first, so a missing or blank field empties it.
        ParseQualities(parts.Length > 8 ? parts[8] : "");
        ParseEnchants(parts.Length > 9 ? parts[9] : "");
        // The protected set is rebuilt from a comma list. Non-numeric entries and slots outside 0
        // to 19 are dropped.
        _protectedSlots.Clear();
        if (parts.Length > 12)
            foreach (string raw in parts[12].Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(raw, out int protectedSlot) && protectedSlot is >= 0 and < 20)
                    _protectedSlots.Add(protectedSlot);
        _instanceIds.Clear();
        if (parts.Length > 14)
            foreach (string raw in parts[14].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first comma only and URI-unescapes the rest. For example,
                // "3,ab%2Ccd" maps slot 3 to "ab,cd".
                string[] pair = raw.Split(',', 2);
                if (pair.Length == 2 && int.TryParse(pair[0], out int instanceSlot) && instanceSlot is >= 0 and < 20)
                    _instanceIds[instanceSlot] = Uri.UnescapeDataString(pair[1]);
            }
        Version++;
        return true;
    }

    /// <summary>
    /// Each ';' entry needs 12 comma fields: key, quality code, fails, eight stats and the lock
    /// mask. Shorter entries or ones with a blank key are skipped, and a repeated key overwrites
    /// the earlier one.
    /// </summary>
    private static void ParseQualities(string raw)
    {
        _qualities.Clear();
        if (string.IsNullOrWhiteSpace(raw))
            return;
        foreach (string item in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] values = item.Split(',');
            if (values.Length < 12 || string.IsNullOrWhiteSpace(values[0]))
                continue;
            _ = int.TryParse(values[2], out int fails);
            int[] stats = new int[8];
            for (int i = 0; i < stats.Length; i++)
                _ = int.TryParse(values[3 + i], out stats[i]);
            _ = int.TryParse(values[11], out int mask);
            _qualities[values[0]] = new QualityInfo(values[1], fails, stats, mask);
        }
    }

    /// <summary>
    /// Entries are "key,enchantId". An id the catalog doesn't know is dropped.
    /// </summary>
    private static void ParseEnchants(string raw)
    {
        _enchants.Clear();
        if (string.IsNullOrWhiteSpace(raw))
            return;
        foreach (string item in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] values = item.Split(',');
            if (values.Length < 2 || string.IsNullOrWhiteSpace(values[0]))
                continue;
            EnchantInfo? enchant = EnchantInfo.FromId(values[1]);
            if (enchant != null)
                _enchants[values[0]] = enchant;
        }
    }

    /// <summary>
    /// Sends the command as a PlayerText packet queued on the client.
    /// </summary>
    private static void SendCommand(string command)
    {
        PlayerText text = BasePacket<PlayerText>.CreatePacket();
        text.Text = command;
        Client.QueuePacket(text);
    }
}
