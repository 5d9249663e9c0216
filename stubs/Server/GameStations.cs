/*
 * Stand-in game server: the world stations: forge, key shop, potion storage, ascendency, wiki and auto-dismantle. Each command answers from
 * the player's state, in the format the client's window parses. Material, item quality, enchants, protection, stored potions,
 * key enchants, the ascendency path and the auto-dismantle list are kept here per character; scrap is the account's one wallet
 * (GameSocial's); the rules come from Common.Game.
 * "/give" (a stand-in command) hands the player items, stored potions, fame, scrap, material, levels or maxed stats, so the
 * stations have input: "/give 3 Potion of Attack", "/give 3 stored Potion of Attack", "/give fame 500", "/give level 20", "/give maxed".
 */
using System.Text.Json;
using System.Xml.Linq;
using Common.Game;

namespace RenlaLio.StandIn;

static class GameStations
{
    sealed class StationState
    {
        public int Material;
        public string Result = "", LastItem = "", LastRarity = "";
        public int LastType, LastGained, LastMin, LastMax, LastMaterialGained, LastDismantled;
        public readonly Dictionary<int, (int Percent, int Fails)> Qualities = new();
        public readonly Dictionary<int, string> Enchants = new();
        public readonly HashSet<int> Protected = [];
        public readonly Dictionary<ushort, int> Potions = new();
        public readonly Dictionary<int, (int Level, int Affix)> Keys = new();
        public string Token = "";
        public int Rolls;
        public AscendencyProgress Ascendency = new();
        public readonly HashSet<ushort> AutoDismantle = [];
    }

    sealed class ItemInfo
    {
        public ushort Type;
        public string Id = "";
        public int SlotType, Tier = -1;
        public bool Consumable, Potion, Key;
        public string Stat = "";
        public int Amount;
        public readonly List<(string Stat, int Amount)> OnEquip = [];
    }

    static readonly Dictionary<int, StationState> States = new();
    static Dictionary<ushort, ItemInfo> _items;
    static readonly string[] StatOrder = ["HP", "MP", "ATT", "DEF", "SPD", "VIT", "WIS", "DEX"];

    static StationState StateOf(GamePlayer player)
    {
        if (!States.TryGetValue(player.Character.Id, out StationState state))
            States[player.Character.Id] = state = new StationState();
        return state;
    }

    /// <summary>The item definitions of the client's data files (slot type, tier, potion stat, key).</summary>
    static Dictionary<ushort, ItemInfo> Items
    {
        get
        {
            if (_items != null) return _items;
            _items = new Dictionary<ushort, ItemInfo>();
            foreach (GameObjectDesc desc in GameData.Items)
            {
                XElement obj = desc.Xml, activate = obj.Element("Activate");
                var info = new ItemInfo
                {
                    Type = desc.Type,
                    Id = desc.Id,
                    SlotType = (int?)obj.Element("SlotType") ?? 0,
                    Tier = (int?)obj.Element("Tier") ?? -1,
                    Consumable = obj.Element("Consumable") != null,
                    Potion = obj.Element("Potion") != null,
                    Key = activate?.Value.Trim() == "CreatePortal",
                };
                if (info.Potion && activate?.Value.Trim() == "IncrementStat")
                {
                    info.Stat = (string)activate.Attribute("stat") ?? "";
                    info.Amount = (int?)activate.Attribute("amount") ?? 1;
                }
                foreach (XElement equip in obj.Elements("ActivateOnEquip"))
                    info.OnEquip.Add(((string)equip.Attribute("stat") ?? "", (int?)equip.Attribute("amount") ?? 0));
                _items[desc.Type] = info;
            }
            return _items;
        }
    }

    static ItemInfo ItemAt(GameCharacter c, int slot) =>
        slot >= 0 && slot < c.Equipment.Length && c.Equipment[slot] > 0 && Items.TryGetValue((ushort)c.Equipment[slot], out ItemInfo item) ? item : null;

    static string Name(int type) => GameData.Find((ushort)type)?.Id ?? "";

    /// <summary>Forge slot tokens: e1..e4 are the equipped slots, 1..8 the inventory, b1..b8 the backpack.</summary>
    static int SlotOf(string token)
    {
        token = (token ?? "").Trim().ToLowerInvariant();
        if (token.StartsWith('e') && int.TryParse(token[1..], out int e) && e is >= 1 and <= 4) return e - 1;
        if (token.StartsWith('b') && int.TryParse(token[1..], out int b) && b is >= 1 and <= 8) return b + 11;
        return int.TryParse(token, out int i) && i is >= 1 and <= 8 ? i + 3 : -1;
    }

    static bool Forgeable(ItemInfo item) =>
        item != null && BaseItemPoolCatalog.IsEquipment(item.Type) && !item.Consumable && !item.Potion && item.SlotType > 0 && item.SlotType != 10;

    static void ClearSlot(StationState state, int slot)
    {
        state.Qualities.Remove(slot);
        state.Enchants.Remove(slot);
        state.Protected.Remove(slot);
        state.Keys.Remove(slot);
    }

    /// <summary>Moves the per-item data with an item moved between two slots.</summary>
    public static void Swap(GamePlayer player, int a, int b)
    {
        StationState state = StateOf(player);
        static void SwapIn<T>(Dictionary<int, T> map, int a, int b)
        {
            bool hasA = map.Remove(a, out T valueA), hasB = map.Remove(b, out T valueB);
            if (hasA) map[b] = valueA;
            if (hasB) map[a] = valueB;
        }
        SwapIn(state.Qualities, a, b);
        SwapIn(state.Enchants, a, b);
        SwapIn(state.Keys, a, b);
        bool protectedA = state.Protected.Remove(a), protectedB = state.Protected.Remove(b);
        if (protectedA) state.Protected.Add(b);
        if (protectedB) state.Protected.Add(a);
    }

    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        string args = string.Join(' ', parts.Skip(1));
        switch (command)
        {
            case "/give": Give(player, args); return true;
            case "/scrapstatus": Forge(player, StateOf(player).Result); return true;
            case "/forgecraft": Craft(player, parts); return true;
            case "/forgebuy": Quality(player, args, first: true); return true;
            case "/forgeroll": Quality(player, args, first: false); return true;
            case "/forgeenchant": Enchant(player, args); return true;
            case "/scrapbatch": Dismantle(player, args); return true;
            case "/forgeprotect": Protect(player, args); return true;
            case "/keyshop": KeyShop(player, "", null, ""); return true;
            case "/keybuy": KeyBuy(player, parts); return true;
            case "/keyenchant": KeyEnchant(player, parts); return true;
            case "/potionstorage": Potions(player, "status"); return true;
            case "/potionstore": PotionStore(player, args); return true;
            case "/potionwithdraw": PotionWithdraw(player, args); return true;
            case "/potionmax": PotionMax(player, args); return true;
            case "/potionsell" or "/potionsellall": PotionSell(player, args, command == "/potionsellall"); return true;
            case "/ascendency": Ascendency(player, args); return true;
            case "/autodismantlestatus": AutoDismantle(player, "status"); return true;
            case "/autodismantle": AutoDismantleToggle(player, args); return true;
            default: return false;
        }
    }

    static long Scrap(GamePlayer player) => GameSocial.Scrap(player.Connection.AccountId);

    /// <summary>The forge's status, with no action's result, to the account's players in the game.</summary>
    public static void ScrapChanged(int accountId)
    {
        foreach (GamePlayer player in GameServer.AllPlayers().Where(p => p.Connection.AccountId == accountId).ToArray()) Forge(player, "");
    }

    static void Log(GamePlayer player, string what) => Console.WriteLine($"[game] {player.Character.Name}: station {what}");

    // ---- /give: the stand-in's way to hand a player input for the stations.

    static void Give(GamePlayer player, string args)
    {
        GameCharacter c = player.Character;
        StationState state = StateOf(player);
        string[] words = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        int count = words.Length > 0 && int.TryParse(words[0], out int n) ? n : 1;
        string what = words.Length > 1 && int.TryParse(words[0], out _) ? words[1] : args.Trim();
        string lower = what.Split(' ')[0].ToLowerInvariant();
        if (words.Length > 1 && int.TryParse(words[1], out int amount) && lower is "fame" or "scrap" or "material" or "level")
            count = amount;
        switch (lower)
        {
            case "fame": c.Fame += count; break;
            case "scrap": GameSocial.AddScrap(player.Connection.AccountId, count); break;
            case "material": state.Material += count; break;
            case "level":
                while (c.Level < Math.Min(20, count)) player.GainExperience(GameCharacter.NextLevel(c.Level) - c.Experience);
                break;
            case "maxed":
                foreach (string stat in StatOrder) SetStat(player, stat, StatMax(c, stat));
                break;
            case "stored":
            {
                ItemInfo potion = Track(GameData.TypeOf(what[7..].Trim()).ToString());
                if (potion == null) { player.Connection.Text($"No potion track for {what[7..].Trim()}."); return; }
                int room = Capacity(c, potion) - state.Potions.GetValueOrDefault(potion.Type);
                if (room < count) args = $"{room} of {args.Trim()}";
                state.Potions[potion.Type] = state.Potions.GetValueOrDefault(potion.Type) + Math.Min(count, room);
                break;
            }
            default:
            {
                ushort type = GameData.TypeOf(what);
                if (type == 0 || !Items.ContainsKey(type)) { player.Connection.Text($"No item named {what}."); return; }
                int given = 0;
                for (int slot = 4; slot < c.Equipment.Length && given < count; slot++)
                    if (c.Equipment[slot] == -1) { c.Equipment[slot] = type; ClearSlot(state, slot); given++; }
                if (given < count) args = $"{given} of {args.Trim()}";
                break;
            }
        }
        Log(player, $"give {args.Trim()}");
        player.Connection.Text($"Given {args.Trim()}.");
    }

    // ---- Forge: status, crafting, quality, enchanting, dismantling, protection.

    static void Forge(GamePlayer player, string result)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        s.Result = result;
        string qualities = string.Join(';', s.Qualities.Where(q => ItemAt(c, q.Key) != null).Select(q =>
        {
            int[] stats = new int[8];
            foreach ((string stat, int amount) in ItemAt(c, q.Key).OnEquip)
                if (Array.IndexOf(StatOrder, stat) is int i and >= 0) stats[i] = QualityCatalog.Scale(amount, q.Value.Percent) - amount;
            return $"p{q.Key},{QualityCatalog.Code(q.Value.Percent)},{q.Value.Fails},{string.Join(',', stats)},0";
        }));
        string enchants = string.Join(';', s.Enchants.Where(e => ItemAt(c, e.Key) != null).Select(e => $"p{e.Key},{e.Value}"));
        string protectedSlots = string.Join(',', s.Protected.Where(slot => ItemAt(c, slot) != null).Order());
        player.Connection.Text($"__forge__|{Scrap(player)}|{result}|{s.LastItem}|{s.LastRarity}|{s.LastType}|{s.LastGained}|{s.LastMin}|{s.LastMax}|{qualities}|{enchants}|{s.Material}|{s.LastMaterialGained}|{protectedSlots}|{s.LastDismantled}|");
        Log(player, $"forge {result}: scrap {Scrap(player)}, material {s.Material}");
    }

    static void SetLast(StationState s, ItemInfo item)
    {
        s.LastItem = item?.Id ?? "";
        s.LastType = item?.Type ?? 0;
        s.LastRarity = "Common";
        s.LastGained = s.LastMin = s.LastMax = s.LastMaterialGained = s.LastDismantled = 0;
    }

    static void Craft(GamePlayer player, string[] parts)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        ForgeRecipe recipe = parts.Length > 1 ? ForgeRecipeCatalog.Find(parts[1]) : null;
        int quantity = parts.Length > 2 && int.TryParse(parts[2], out int q) ? q : 1;
        if (recipe == null) { Forge(player, "missingrecipe"); return; }
        if (quantity is < 1 or > 16) { Forge(player, "invalid"); return; }
        ushort output = GameData.TypeOf(recipe.OutputName);
        if (output == 0) { Forge(player, "error"); return; }
        if (Scrap(player) < recipe.ScrapCost * quantity || s.Material < recipe.MaterialCost * quantity) { Forge(player, "missingcurrency"); return; }
        var slotsOf = recipe.Inputs.ToDictionary(input => input,
            input => Enumerable.Range(4, c.Equipment.Length - 4).Where(slot => Name(c.Equipment[slot]) == input.ItemName).ToList());
        if (recipe.Inputs.Any(input => slotsOf[input].Count < input.Count * quantity)) { Forge(player, "missingingredients"); return; }
        var freed = new List<int>();
        foreach (ForgeIngredient input in recipe.Inputs)
            foreach (int slot in slotsOf[input].Take(input.Count * quantity))
            {
                c.Equipment[slot] = -1;
                ClearSlot(s, slot);
                freed.Add(slot);
            }
        freed.Sort();
        for (int i = 0; i < quantity; i++) c.Equipment[freed[i]] = output;
        GameSocial.AddScrap(player.Connection.AccountId, -recipe.ScrapCost * quantity, tell: false);
        s.Material -= recipe.MaterialCost * quantity;
        SetLast(s, Items.GetValueOrDefault(output));
        player.Connection.Receipt("craft");
        Forge(player, "crafted");
    }

    static void Quality(GamePlayer player, string token, bool first)
    {
        StationState s = StateOf(player);
        int slot = SlotOf(token);
        ItemInfo item = ItemAt(player.Character, slot);
        if (item == null) { Forge(player, "empty"); return; }
        if (!Forgeable(item)) { Forge(player, "invalid"); return; }
        bool has = s.Qualities.TryGetValue(slot, out var quality);
        if (first && has) { Forge(player, "qualityexists"); return; }
        if (!first && !has) { Forge(player, "noquality"); return; }
        if (first && s.Material < QualityCatalog.FirstMaterialCost) { Forge(player, "nomaterial"); return; }
        if (!first && Scrap(player) < QualityCatalog.RollScrapCost) { Forge(player, "noscrap"); return; }
        if (first) s.Material -= QualityCatalog.FirstMaterialCost; else GameSocial.AddScrap(player.Connection.AccountId, -QualityCatalog.RollScrapCost, tell: false);
        int percent = QualityCatalog.Roll(Random.Shared);
        s.Qualities[slot] = (percent, has && percent <= quality.Percent ? quality.Fails + 1 : 0);
        SetLast(s, item);
        player.Connection.Receipt("quality");
        Forge(player, first ? "qualitybuy" : "roll");
    }

    static void Enchant(GamePlayer player, string token)
    {
        StationState s = StateOf(player);
        int slot = SlotOf(token);
        ItemInfo item = ItemAt(player.Character, slot);
        if (item == null) { Forge(player, "empty"); return; }
        if (!Forgeable(item)) { Forge(player, "invalid"); return; }
        bool reroll = s.Enchants.ContainsKey(slot);
        if (!reroll && s.Material < 1) { Forge(player, "nomaterial"); return; }
        if (reroll && Scrap(player) < 100) { Forge(player, "noscrap"); return; }
        if (reroll) GameSocial.AddScrap(player.Connection.AccountId, -100, tell: false); else s.Material -= 1;
        s.Enchants[slot] = EnchantCatalog.All[Random.Shared.Next(EnchantCatalog.All.Count)].Id;
        SetLast(s, item);
        player.Connection.Receipt("enchant");
        Forge(player, "enchantroll");
    }

    static void Dismantle(GamePlayer player, string payload)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        var entries = new List<(int Slot, ItemInfo Item, ForgeSalvageRange Range)>();
        foreach (string entry in payload.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] fields = entry.Split(':');
            int slot = SlotOf(fields[0]);
            ItemInfo item = ItemAt(c, slot);
            if (slot is >= 0 and < 4) { Forge(player, "equippedblocked"); return; }
            if (item == null || fields.Length < 2 || fields[1] != item.Type.ToString() || entries.Any(e => e.Slot == slot)) { Forge(player, "changed"); return; }
            if (s.Protected.Contains(slot)) { Forge(player, "protected"); return; }
            if (!BaseItemPoolCatalog.IsEquipment(item.Type) || !ForgeSalvageCatalog.TryGet(item.Type, item.SlotType, item.Tier, null, item.Consumable, item.Potion, out ForgeSalvageRange range))
            {
                Forge(player, "rarityblocked");
                return;
            }
            entries.Add((slot, item, range));
        }
        if (entries.Count == 0) { Forge(player, "empty"); return; }
        int scrap = 0, material = 0;
        foreach ((int slot, _, ForgeSalvageRange range) in entries)
        {
            scrap += Random.Shared.Next(range.ScrapMin, range.ScrapMax + 1);
            material += Random.Shared.Next(range.MaterialMin, range.MaterialMax + 1);
            c.Equipment[slot] = -1;
            ClearSlot(s, slot);
        }
        GameSocial.AddScrap(player.Connection.AccountId, scrap, tell: false);
        s.Material += material;
        SetLast(s, entries[^1].Item);
        s.LastGained = scrap;
        s.LastMaterialGained = material;
        s.LastMin = entries.Sum(e => e.Range.ScrapMin);
        s.LastMax = entries.Sum(e => e.Range.ScrapMax);
        s.LastDismantled = entries.Count;
        player.Connection.Receipt("dismantle");
        Forge(player, "dismantled");
    }

    static void Protect(GamePlayer player, string token)
    {
        StationState s = StateOf(player);
        int slot = SlotOf(token);
        ItemInfo item = ItemAt(player.Character, slot);
        if (item == null) { Forge(player, "empty"); return; }
        bool nowProtected = s.Protected.Add(slot);
        if (!nowProtected) s.Protected.Remove(slot);
        SetLast(s, item);
        Forge(player, nowProtected ? "itemprotected" : "itemunprotected");
    }

    // ---- Key shop: offers from the key items in the data, bought for fame; enchants roll KeyEnchantCatalog stats.

    static List<(string Id, ushort Type, string Name, int Arena, int Wave, uint Price)> Offers()
    {
        var offers = new List<(string, ushort, string, int, int, uint)>();
        ItemInfo[] keys = Items.Values.Where(i => i.Key).OrderBy(i => i.Type).ToArray();
        for (int arena = 1; arena <= 10 && keys.Length > 0; arena++)
            for (int tier = 0; tier < 5; tier++)
            {
                ItemInfo key = keys[(arena - 1) % keys.Length];
                offers.Add(($"{arena}-{tier * 10 + 1}", key.Type, key.Id, arena, tier * 10 + 1, (uint)(100 * arena * (tier + 1))));
            }
        return offers;
    }

    static uint EnchantPrice(ushort type) => Offers().Where(o => o.Type == type).Select(o => o.Price).DefaultIfEmpty(100u).Min();

    static void KeyShop(GamePlayer player, string result, object roll, string purchased)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        s.Token = Guid.NewGuid().ToString("N");
        var keys = Enumerable.Range(4, c.Equipment.Length - 4).Select(slot => (slot, item: ItemAt(c, slot))).Where(p => p.item?.Key == true).ToArray();
        var status = new
        {
            HasBackpack = false,
            Inventory = Enumerable.Range(4, c.Equipment.Length - 4).Where(slot => c.Equipment[slot] > 0).Select(slot => new { Slot = slot, Type = c.Equipment[slot] }),
            s.Token,
            Result = result,
            PurchasedLocation = purchased,
            Offers = Offers().Select(o => new { o.Id, o.Type, o.Name, o.Arena, o.Wave, o.Price }),
            Keys = keys.Select(k =>
            {
                (int level, int affix) = s.Keys.GetValueOrDefault(k.slot);
                uint price = EnchantPrice(k.item.Type);
                return new { Location = $"inventory:{k.slot}", k.item.Type, Name = k.item.Id, Level = level, Price = price, Affix = affix, RerollPrice = price };
            }),
            Tiers = Enumerable.Range(1, KeyEnchantCatalog.MaxLevel).Select(level =>
            {
                KeyEnchantCatalog.Modifiers m = KeyEnchantCatalog.Effect(level, -1);
                return new { Level = level, m.Name, m.Hp, m.Damage, m.Loot };
            }),
            Roll = roll,
            Fame = (uint)Math.Max(0, c.Fame),
            Access = player.World?.Id == GameServer.NexusId,
        };
        player.Connection.Text("__keyshop__|" + JsonSerializer.Serialize(status));
        Log(player, $"keyshop {(result == "" ? "status" : result)}: fame {c.Fame}, {keys.Length} keys");
    }

    static void KeyBuy(GamePlayer player, string[] parts)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        string[] words = string.Join(' ', parts.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2 || words[0] != s.Token) { KeyShop(player, "The shop changed. Try again.", null, ""); return; }
        var offer = Offers().FirstOrDefault(o => o.Id == words[1]);
        if (offer.Id == null) { KeyShop(player, "That key is not sold here.", null, ""); return; }
        if (player.World?.Id != GameServer.NexusId) { KeyShop(player, "The Keyper only trades in the Nexus.", null, ""); return; }
        if (c.Fame < offer.Price) { KeyShop(player, $"Not enough fame: {offer.Name} costs {offer.Price:N0}.", null, ""); return; }
        int slot = Enumerable.Range(4, c.Equipment.Length - 4).FirstOrDefault(i => c.Equipment[i] == -1, -1);
        if (slot < 0) { KeyShop(player, "Your inventory is full.", null, ""); return; }
        c.Fame -= (int)offer.Price;
        c.Equipment[slot] = offer.Type;
        ClearSlot(s, slot);
        player.Connection.Receipt("purchase");
        KeyShop(player, $"Bought {offer.Name} for {offer.Price:N0} Fame.", null, $"inventory:{slot}");
    }

    static void KeyEnchant(GamePlayer player, string[] parts)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        string[] words = string.Join(' ', parts.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2 || words[0] != s.Token) { KeyShop(player, "The shop changed. Try again.", null, ""); return; }
        int slot = words[1].StartsWith("inventory:") && int.TryParse(words[1]["inventory:".Length..], out int n) ? n : -1;
        ItemInfo item = ItemAt(c, slot);
        if (slot < 4 || item?.Key != true) { KeyShop(player, "That is not a key.", null, ""); return; }
        uint price = EnchantPrice(item.Type);
        if (c.Fame < price) { KeyShop(player, $"Not enough fame: enchanting costs {price:N0}.", null, ""); return; }
        (int level, _) = s.Keys.GetValueOrDefault(slot);
        int target = Math.Max(1, level);
        if (!KeyEnchantCatalog.CanRoll(level, target)) { KeyShop(player, "This key cannot be enchanted.", null, ""); return; }
        c.Fame -= (int)price;
        int affix = KeyEnchantCatalog.RollStats(Random.Shared.Next);
        s.Keys[slot] = (target, affix);
        s.Rolls++;
        var roll = new { Id = $"{c.Id}-{s.Rolls}", Location = words[1], Name = item.Id, Level = target, Affix = affix };
        KeyEnchantCatalog.Modifiers m = KeyEnchantCatalog.Effect(target, affix);
        player.Connection.Receipt("enchant");
        KeyShop(player, $"{item.Id} enchanted: HP {m.Hp:+0;-0;0}%, damage {m.Damage:+0;-0;0}%, loot {m.Loot:+0;-0;0}%.", roll, "");
    }

    // ---- Potion storage: one track per stat potion; Max drinks stored potions up to the class maximum.

    static readonly Dictionary<string, string> StatLabels = new() { ["ATT"] = "ATK", ["HP"] = "LIFE", ["MP"] = "MANA" };

    static int StatMax(GameCharacter c, string stat)
    {
        string element = stat switch
        {
            "HP" => "MaxHitPoints", "MP" => "MaxMagicPoints", "ATT" => "Attack", "DEF" => "Defense", "SPD" => "Speed",
            "DEX" => "Dexterity", "VIT" => "Vitality", "WIS" => "Wisdom", _ => ""
        };
        return ClassMax.Value.TryGetValue((c.ObjectType, element), out int max) ? max : StatValue(c, stat);
    }

    static readonly Lazy<Dictionary<(ushort, string), int>> ClassMax = new(() =>
    {
        var max = new Dictionary<(ushort, string), int>();
        foreach (GameObjectDesc obj in GameData.Objects.Values.Where(o => o.Player))
            foreach (XElement stat in obj.Xml.Elements().Where(e => e.Attribute("max") != null))
                max[(obj.Type, stat.Name.LocalName)] = (int)stat.Attribute("max");
        return max;
    });

    static int StatValue(GameCharacter c, string stat) => stat switch
    {
        "HP" => c.MaxHp, "MP" => c.MaxMp, "ATT" => c.Attack, "DEF" => c.Defense, "SPD" => c.Speed,
        "DEX" => c.Dexterity, "VIT" => c.Vitality, "WIS" => c.Wisdom, _ => 0
    };

    static void SetStat(GamePlayer player, string stat, int value)
    {
        GameCharacter c = player.Character;
        switch (stat)
        {
            case "HP": c.MaxHp = value; player.MaxHp = value; break;
            case "MP": c.MaxMp = value; break;
            case "ATT": c.Attack = value; break;
            case "DEF": c.Defense = value; break;
            case "SPD": c.Speed = value; break;
            case "DEX": c.Dexterity = value; break;
            case "VIT": c.Vitality = value; break;
            case "WIS": c.Wisdom = value; break;
        }
    }

    static IEnumerable<ItemInfo> PotionTracks => Items.Values.Where(i => i.Potion && i.Stat != "").OrderBy(i => Array.IndexOf(StatOrder, i.Stat)).ThenBy(i => i.Amount);

    static int Needed(GameCharacter c, ItemInfo potion) =>
        (Math.Max(0, StatMax(c, potion.Stat) - StatValue(c, potion.Stat)) + potion.Amount - 1) / potion.Amount;

    static int Capacity(GameCharacter c, ItemInfo potion)
    {
        GameObjectDesc cls = GameData.Find(c.ObjectType);
        int start = potion.Stat switch
        {
            "HP" => cls?.MaxHp ?? 0, "MP" => cls?.MaxMp ?? 0, "ATT" => cls?.Attack ?? 0, "DEF" => cls?.Defense ?? 0,
            "SPD" => cls?.Speed ?? 0, "DEX" => cls?.Dexterity ?? 0, "VIT" => cls?.Vitality ?? 0, "WIS" => cls?.Wisdom ?? 0, _ => 0
        };
        return Math.Max(1, (Math.Max(0, StatMax(c, potion.Stat) - start) + potion.Amount - 1) / potion.Amount);
    }

    static bool IsGreater(ItemInfo potion) => PotionTracks.Any(p => p.Stat == potion.Stat && p.Amount < potion.Amount);

    static int SellFame(ItemInfo potion) => IsGreater(potion) ? 10 : 5;

    /// <summary>Tracks whose stat is at the class maximum: what the ascendency calls maxed potion tracks.</summary>
    static int MaxedTracks(GameCharacter c) => PotionTracks.Count(p => Needed(c, p) == 0);

    static void Potions(GamePlayer player, string result)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        string entries = string.Join(';', PotionTracks.Select(p =>
            $"{p.Type}^{p.Id}^{s.Potions.GetValueOrDefault(p.Type)}^{Capacity(c, p)}^{SellFame(p)}^{Needed(c, p)}^{StatLabels.GetValueOrDefault(p.Stat, p.Stat)}^{IsGreater(p)}"));
        player.Connection.Text($"__potion_storage__|{result}|{entries}");
        Log(player, $"potion storage {result}: {s.Potions.Values.Sum()} stored");
    }

    static ItemInfo Track(string key) =>
        ushort.TryParse(key.Trim(), out ushort type) && Items.TryGetValue(type, out ItemInfo item) && item.Potion && item.Stat != "" ? item : null;

    static void PotionStore(GamePlayer player, string args)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        int slot = int.TryParse(args.Trim(), out int n) ? n : -1;
        ItemInfo item = slot >= 4 ? ItemAt(c, slot) : null;
        if (item == null || !item.Potion || item.Stat == "") { Potions(player, "invalid"); return; }
        if (s.Potions.GetValueOrDefault(item.Type) >= Capacity(c, item)) { Potions(player, "full"); return; }
        c.Equipment[slot] = -1;
        ClearSlot(s, slot);
        s.Potions[item.Type] = s.Potions.GetValueOrDefault(item.Type) + 1;
        Potions(player, "stored");
    }

    static void PotionWithdraw(GamePlayer player, string key)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        ItemInfo item = Track(key);
        if (item == null) { Potions(player, "invalid"); return; }
        if (s.Potions.GetValueOrDefault(item.Type) <= 0) { Potions(player, "empty"); return; }
        int slot = Enumerable.Range(4, c.Equipment.Length - 4).FirstOrDefault(i => c.Equipment[i] == -1, -1);
        if (slot < 0) { Potions(player, "fullinv"); return; }
        c.Equipment[slot] = item.Type;
        ClearSlot(s, slot);
        s.Potions[item.Type]--;
        Potions(player, "withdrawn");
    }

    static void PotionMax(GamePlayer player, string key)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        ItemInfo item = Track(key);
        if (item == null) { Potions(player, "invalid"); return; }
        int needed = Needed(c, item), stored = s.Potions.GetValueOrDefault(item.Type);
        if (needed == 0) { Potions(player, "maxed"); return; }
        if (stored == 0) { Potions(player, "empty"); return; }
        int used = Math.Min(needed, stored);
        s.Potions[item.Type] = stored - used;
        Drink(player, item.Stat, used * item.Amount);
        Potions(player, "used");
    }

    /// <summary>Raises a stat by a stat potion's amount, up to the class maximum.</summary>
    public static void Drink(GamePlayer player, string stat, int amount) =>
        SetStat(player, stat, Math.Min(StatMax(player.Character, stat), StatValue(player.Character, stat) + amount));

    static void PotionSell(GamePlayer player, string key, bool all)
    {
        StationState s = StateOf(player);
        ItemInfo item = Track(key);
        if (item == null) { Potions(player, "invalid"); return; }
        int stored = s.Potions.GetValueOrDefault(item.Type);
        if (stored == 0) { Potions(player, "empty"); return; }
        int sold = all ? stored : 1;
        s.Potions[item.Type] = stored - sold;
        player.Character.Fame += sold * SellFame(item);
        player.Connection.Receipt("sale");
        Potions(player, "sold");
    }

    // ---- Ascendency: status from the character, a path chosen with AscendencyCatalog.Choose.

    static void Ascendency(GamePlayer player, string pathId)
    {
        StationState s = StateOf(player);
        GameCharacter c = player.Character;
        string className = GameData.Find(c.ObjectType)?.Id ?? "";
        int maxed = MaxedTracks(c);
        string result = "";
        if (pathId.Trim() != "")
        {
            AscendencyPath path = AscendencyCatalog.Find(pathId);
            if (path == null || !string.Equals(path.ClassName, className, StringComparison.OrdinalIgnoreCase)) result = $"No path {pathId.Trim()} for the {className}.";
            else if (AscendencyCatalog.Find(s.Ascendency.PathId) != null) result = "A path is already chosen.";
            else if (!AscendencyCatalog.Eligible(path, c.Level, maxed, false)) result = $"Requires level 20 and 16/16 potion tracks (level {c.Level}, {maxed}/16).";
            else
            {
                s.Ascendency = AscendencyCatalog.Choose(s.Ascendency, path, (uint)Math.Max(0, c.Fame));
                result = $"{path.Name} chosen.";
            }
        }
        if (AscendencyCatalog.Find(s.Ascendency.PathId) != null)
            s.Ascendency.EarnedFame = AscendencyCatalog.TotalEarned(s.Ascendency, (uint)Math.Max(0, c.Fame));
        var status = new AscendencyStatus { Progress = s.Ascendency, ClassName = className, Level = c.Level, Maxed = maxed, FullyExalted = false, Result = result };
        player.Connection.Text(AscendencyCatalog.Prefix + JsonSerializer.Serialize(status));
        Log(player, $"ascendency {(result == "" ? "status" : result)}: path '{s.Ascendency.PathId}', level {c.Level}, maxed {maxed}");
    }

    // ---- Auto-dismantle: the item types the player wants dismantled on pickup.

    static void AutoDismantle(GamePlayer player, string result)
    {
        StationState s = StateOf(player);
        ushort[] types = s.AutoDismantle.Order().ToArray();
        player.Connection.Text($"__autodismantle__|{result}|{types.Length}|{string.Join(';', types.Select(t => Uri.EscapeDataString(Name(t))))}|{string.Join(',', types)}");
        Log(player, $"auto-dismantle {result}: {types.Length} items");
    }

    static void AutoDismantleToggle(GamePlayer player, string item)
    {
        StationState s = StateOf(player);
        ushort type = ushort.TryParse(item.Trim(), out ushort t) ? t : GameData.TypeOf(item.Trim());
        if (type == 0 || !Items.ContainsKey(type)) { AutoDismantle(player, "unknown"); return; }
        bool added = s.AutoDismantle.Add(type);
        if (!added) s.AutoDismantle.Remove(type);
        AutoDismantle(player, added ? "added" : "removed");
    }
}
