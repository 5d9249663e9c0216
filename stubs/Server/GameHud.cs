/*
 * Stand-in game server: the HUD's own requests (item details; scrap status is the forge's, in
 * GameStations), loot bags, the backpack, the training dummy's DPS and rare-drop lines. Each
 * command answers from the player's state, in the format the client's HUD parses. Loot bags drop where an enemy a player
 * shot dies, hold an item of each bag type its hit points allow and vanish after 59 s;
 * every character has a backpack of eight slots (12 to 19); each item a slot holds has an
 * instance (id, serial of its type, where it dropped) that moves with it. An ability's condition
 * effects (on the user, or on everyone in range for an aura) last their XML duration.
 */
using System.Text.Json;
using System.Xml.Linq;
using Common.Game;
using RenlaLio.Networking;
using RenlaLio.Networking.Enums;
using RenlaLio.Networking.Packets;
using RenlaLio.Game.Objects.Util;

namespace RenlaLio.StandIn;

sealed class GameLootBag : GameEntity
{
    public readonly int[] Items = Enumerable.Repeat(-1, 8).ToArray();
    public readonly GameHud.ItemInstance[] Instances = new GameHud.ItemInstance[8];
    public double ExpiresAt;

    public override List<GameStat> Stats()
    {
        List<GameStat> stats = base.Stats();
        for (int i = 0; i < Items.Length; i++)
            stats.Add(new() { Type = (StatsType)((int)StatsType.Inventory0 + i), Value = Items[i] });
        return stats;
    }
}

static class GameHud
{
    public const int BagLifetimeMs = 59000, BackpackSlots = 8, StackLimit = 10;
    const int DpsIdleMs = 3000;

    public sealed class ItemInstance
    {
        public string Id = Guid.NewGuid().ToString("N");
        public ushort Type;
        public long Serial;
        public string Dropper, Enemy, World;
        public DateTime? DroppedAt;
    }

    sealed class ItemInfo
    {
        public XElement Xml;
        public ushort Type;
        public string Id = "";
        public int BagType;
        public string Rarity;
    }

    sealed class DpsMeter
    {
        public double FirstAt, LastAt;
        public long Damage;
        public bool Changed;
    }

    static Dictionary<ushort, ItemInfo> _items;
    static readonly Dictionary<int, int[]> Backpacks = new();
    // Item instances of a character's slots 0-19, by character id.
    static readonly Dictionary<int, ItemInstance[]> Instances = new();
    static readonly Dictionary<ushort, long> Serials = new();
    static readonly Dictionary<(int Player, int Target), DpsMeter> Meters = new();
    static readonly Dictionary<int, int> NextDrop = new();
    // Active condition effects by player object id: effect, the world time it ends and its length in ms.
    static readonly Dictionary<int, Dictionary<ConditionEffectIndex, (double End, double Total)>> Conditions = new();

    static Dictionary<ushort, ItemInfo> Items
    {
        get
        {
            if (_items != null) return _items;
            _items = new();
            foreach (GameObjectDesc obj in GameData.Items)
                _items[obj.Type] = new ItemInfo
                {
                    Xml = obj.Xml, Type = obj.Type, Id = obj.Id, BagType = int.TryParse((string)obj.Xml.Element("BagType"), out int bag) ? bag : 0,
                    Rarity = (string)obj.Xml.Element("Rarity")
                };
            return _items;
        }
    }

    /// <summary>
    /// Handles a slash command of the HUD; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        GameConnection c = player.Connection;
        string[] args = parts.Skip(1).SelectMany(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        switch (command)
        {
            case "/itemdetails":
            {
                // /itemdetails <token> <owner object id> <slot> <item type>
                if (args.Length < 4 || !long.TryParse(args[0], out long token) || !int.TryParse(args[1], out int owner)
                    || !int.TryParse(args[2], out int slot) || !ushort.TryParse(args[3], out ushort type))
                {
                    c.Text("Usage: /itemdetails <token> <owner> <slot> <type>");
                    return true;
                }
                ItemInstance instance = FindInstance(player, owner, slot, type);
                c.Text("__item_details__|" + JsonSerializer.Serialize(new
                {
                    Token = token, OwnerId = owner, Slot = slot, ItemType = type, InstanceId = instance?.Id, TypeSerial = instance?.Serial ?? 0,
                    KeyEnchantLevel = 0, KeyEnchantAffix = 0, Quarantined = false, Dropper = instance?.Dropper, DroppedAt = instance?.DroppedAt,
                    Enemy = instance?.Enemy, World = instance?.World
                }));
                Console.WriteLine($"[game] {player.Character.Name}: item details #{owner}/{slot} ({type}): {(instance == null ? "no such item" : $"{instance.Id} serial {instance.Serial}")}");
                return true;
            }
        }
        return false;
    }

    static XElement ItemXml(ushort type) => Items.GetValueOrDefault(type)?.Xml;

    static ItemInstance FindInstance(GamePlayer player, int owner, int slot, ushort type)
    {
        if (owner == player.Id && slot is >= 0 and < 12 + BackpackSlots)
            return SlotItem(player.Character, slot) == type ? CharacterInstance(player.Character, slot, type) : null;
        if (player.World?.Entities.GetValueOrDefault(owner) is GameLootBag bag && slot is >= 0 and < 8 && bag.Items[slot] == type)
            return bag.Instances[slot] ??= NewInstance(type, null, null, player.World.Name);
        return null;
    }

    static ItemInstance NewInstance(ushort type, string dropper, string enemy, string world)
    {
        Serials[type] = Serials.GetValueOrDefault(type) + 1;
        return new ItemInstance { Type = type, Serial = Serials[type], Dropper = dropper, Enemy = enemy, World = world, DroppedAt = dropper == null ? null : DateTime.UtcNow };
    }

    static ItemInstance[] CharacterInstances(GameCharacter c) =>
        Instances.TryGetValue(c.Id, out ItemInstance[] list) ? list : Instances[c.Id] = new ItemInstance[12 + BackpackSlots];

    static ItemInstance CharacterInstance(GameCharacter c, int slot, ushort type)
    {
        ItemInstance[] list = CharacterInstances(c);
        // An item the server saw arrive without one (starting gear, a trade) gets its instance now.
        if (list[slot] == null || list[slot].Type != type) list[slot] = NewInstance(type, null, null, null);
        return list[slot];
    }

    static int[] Backpack(GameCharacter c) =>
        Backpacks.TryGetValue(c.Id, out int[] items) ? items : Backpacks[c.Id] = Enumerable.Repeat(-1, BackpackSlots).ToArray();

    static int SlotItem(GameCharacter c, int slot) => slot < 12 ? c.Equipment[slot] : Backpack(c)[slot - 12];

    static void SetSlotItem(GameCharacter c, int slot, int type)
    {
        if (slot < 12) c.Equipment[slot] = type;
        else Backpack(c)[slot - 12] = type;
    }

    /// <summary>A player's stats kept here: HasBackpack, the backpack's eight slots and the conditions.</summary>
    public static IEnumerable<GameStat> Stats(GamePlayer player)
    {
        yield return new() { Type = StatsType.HasBackpack, Value = 1 };
        int[] items = Backpack(player.Character);
        for (int i = 0; i < items.Length; i++) yield return new() { Type = (StatsType)((int)StatsType.BackPack0 + i), Value = items[i] };
        ulong bits = 0;
        var effects = Conditions.GetValueOrDefault(player.Id) ?? new();
        foreach (ConditionEffectIndex effect in effects.Keys)
            bits |= 1UL << (int)effect;
        yield return new() { Type = StatsType.Condition1, Value = (int)(uint)bits };
        yield return new() { Type = StatsType.Condition2, Value = (int)(uint)(bits >> 32) };
        double now = player.World?.Time ?? 0;
        yield return new() { Type = StatsType.Effects, Text = string.Join(",", effects.Select(e => $"{(int)e.Key}:{Math.Max(0, e.Value.End - now):0}:{e.Value.Total:0}")) };
    }

    /// <summary>
    /// An ability the player used: its ConditionEffectSelf effects go on the player, its
    /// ConditionEffectAura effects on every player within range, each for its duration.
    /// </summary>
    public static void AbilityUsed(GameWorld world, GamePlayer player, ushort type)
    {
        XElement item = ItemXml(type);
        if (item == null) return;
        foreach (XElement activate in item.Elements("Activate"))
        {
            string kind = activate.Value.Trim();
            if (kind is not ("ConditionEffectSelf" or "ConditionEffectAura")
                || !Enum.TryParse((string)activate.Attribute("effect"), out ConditionEffectIndex effect)) continue;
            double seconds = double.TryParse((string)activate.Attribute("duration"), System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
            float range = float.TryParse((string)activate.Attribute("range"), System.Globalization.CultureInfo.InvariantCulture, out float r) ? r : 0;
            foreach (GamePlayer target in kind == "ConditionEffectSelf" ? [player]
                         : world.Players.Where(p => MathF.Abs(p.X - player.X) <= range && MathF.Abs(p.Y - player.Y) <= range).ToArray())
            {
                if (!Conditions.TryGetValue(target.Id, out var effects)) Conditions[target.Id] = effects = new();
                effects[effect] = (world.Time + seconds * 1000, seconds * 1000);
                Console.WriteLine($"[game] {target.Character.Name}: {effect} for {seconds:0.#}s from {player.Character.Name}'s {item.Attribute("id")?.Value}");
            }
        }
    }

    /// <summary>
    /// Follows a swap GameItems made between two of the player's slots, so the instances move with the items.
    /// </summary>
    public static void Moved(GamePlayer player, byte from, byte to)
    {
        ItemInstance[] list = CharacterInstances(player.Character);
        if (from < list.Length && to < list.Length) (list[from], list[to]) = (list[to], list[from]);
    }

    /// <summary>
    /// An InvSwap that involves a loot bag, the backpack (slots 12-19) or a potion put on its
    /// stack; false when it is none of these (GameItems swaps the rest).
    /// </summary>
    public static bool TrySwap(GamePlayer player, int owner1, byte slot1, int owner2, byte slot2)
    {
        GameCharacter c = player.Character;
        GameLootBag bag1 = owner1 == player.Id ? null : player.World?.Entities.GetValueOrDefault(owner1) as GameLootBag;
        GameLootBag bag2 = owner2 == player.Id ? null : player.World?.Entities.GetValueOrDefault(owner2) as GameLootBag;
        bool stack = owner1 == player.Id && owner2 == player.Id && slot2 is GameItems.HealthPotionSlot or GameItems.MagicPotionSlot && slot1 < 12 + BackpackSlots;
        bool backpack = owner1 == player.Id && owner2 == player.Id && (slot1 is >= 12 and < 12 + BackpackSlots || slot2 is >= 12 and < 12 + BackpackSlots);
        if (bag1 == null && bag2 == null && !stack && !backpack) return false;

        int result = 1;
        string what;
        if (stack)
        {
            // A potion dropped on its own stack joins it while the stack has room.
            bool health = slot2 == GameItems.HealthPotionSlot;
            ushort potion = GameData.TypeOf(health ? "Health Potion" : "Magic Potion");
            int count = health ? c.HealthPotions : c.MagicPotions;
            if (potion != 0 && SlotItem(c, slot1) == potion && count < StackLimit)
            {
                SetSlotItem(c, slot1, -1);
                CharacterInstances(c)[slot1] = null;
                if (health) c.HealthPotions++; else c.MagicPotions++;
                result = 0;
            }
            what = $"potion from slot {slot1} onto the {(health ? "HP" : "MP")} stack ({(health ? c.HealthPotions : c.MagicPotions)}/{StackLimit})";
        }
        else if (bag1 == null && bag2 == null && slot1 is GameItems.HealthPotionSlot or GameItems.MagicPotionSlot)
        {
            // One potion out of a stack into an empty backpack slot.
            bool health = slot1 == GameItems.HealthPotionSlot;
            ushort potion = GameData.TypeOf(health ? "Health Potion" : "Magic Potion");
            if (slot2 < 12 + BackpackSlots && SlotItem(c, slot2) == -1 && (health ? c.HealthPotions : c.MagicPotions) > 0 && potion != 0)
            {
                if (health) c.HealthPotions--; else c.MagicPotions--;
                SetSlotItem(c, slot2, potion);
                result = 0;
            }
            what = $"potion from the {(health ? "HP" : "MP")} stack to slot {slot2}";
        }
        else
        {
            // Between the player's slots (0-19) and a bag's (0-7), either way round.
            int[] items1 = bag1?.Items, items2 = bag2?.Items;
            bool Fits(GameLootBag bag, int slot) => bag != null ? slot < 8 : slot < 12 + BackpackSlots && slot != GameItems.HealthPotionSlot;
            if ((bag1 != null || owner1 == player.Id) && (bag2 != null || owner2 == player.Id) && Fits(bag1, slot1) && Fits(bag2, slot2)
                && Near(player, bag1) && Near(player, bag2))
            {
                int a = items1 != null ? items1[slot1] : SlotItem(c, slot1), b = items2 != null ? items2[slot2] : SlotItem(c, slot2);
                ItemInstance ia = bag1 != null ? bag1.Instances[slot1] : CharacterInstances(c)[slot1];
                ItemInstance ib = bag2 != null ? bag2.Instances[slot2] : CharacterInstances(c)[slot2];
                if (items1 != null) { items1[slot1] = b; bag1.Instances[slot1] = ib; } else { SetSlotItem(c, slot1, b); CharacterInstances(c)[slot1] = ib; }
                if (items2 != null) { items2[slot2] = a; bag2.Instances[slot2] = ia; } else { SetSlotItem(c, slot2, a); CharacterInstances(c)[slot2] = ia; }
                result = 0;
                // An emptied bag is gone.
                foreach (GameLootBag bag in new[] { bag1, bag2 })
                    if (bag != null && bag.Items.All(i => i == -1)) player.World.Entities.Remove(bag.Id);
            }
            what = $"#{owner1}/{slot1} <-> #{owner2}/{slot2}";
        }
        Console.WriteLine($"[game] {c.Name}: swap {what}: {(result == 0 ? "done" : "refused")}");
        player.Connection.Send(PacketId.InvResult, (ref SpanWriter w) => w.Write(result));
        return true;
    }

    static bool Near(GamePlayer player, GameLootBag bag) =>
        bag == null || MathF.Abs(bag.X - player.X) <= 1.5f && MathF.Abs(bag.Y - player.Y) <= 1.5f;

    /// <summary>
    /// A hit on an enemy by a player: a training dummy's hits add up to the shooter's DPS
    /// readout (sent each tick while it changes; three idle seconds start a new count).
    /// </summary>
    public static void EnemyHit(GameWorld world, GameEntity target, GamePlayer shooter, int damage)
    {
        if (shooter == null || target.Desc?.Id != "Training Dummy") return;
        var key = (shooter.Id, target.Id);
        if (!Meters.TryGetValue(key, out DpsMeter meter) || world.Time - meter.LastAt > DpsIdleMs)
            Meters[key] = meter = new DpsMeter { FirstAt = world.Time };
        meter.Damage += damage;
        meter.LastAt = world.Time;
        meter.Changed = true;
    }

    /// <summary>
    /// An enemy that died: when a player shot it, a bag with its loot appears where it fell, and
    /// the shooter hears of an item of a known rarity in it.
    /// </summary>
    public static void EnemyDied(GameWorld world, GameEntity enemy, GamePlayer shooter)
    {
        if (shooter == null) return;
        // The best bag type is one per 50 hit points (1 to 4); the bag holds one item of each bag
        // type up to it, best first, each the next of its bag type's items in type order.
        int best = Math.Clamp(enemy.MaxHp / 50, 1, 4);
        var drops = new List<ItemInfo>();
        for (int bagType = best; bagType >= 1 && drops.Count < 8; bagType--)
        {
            ItemInfo[] kinds = Items.Values.Where(i => i.BagType == bagType).OrderBy(i => i.Type).ToArray();
            if (kinds.Length == 0) continue;
            int next = NextDrop.GetValueOrDefault(bagType);
            NextDrop[bagType] = next + 1;
            drops.Add(kinds[next % kinds.Length]);
        }
        if (drops.Count == 0) return;
        int top = drops.Max(d => d.BagType);
        ushort bagObject = GameData.TypeOf(top >= 4 ? "White Loot Bag" : top == 3 ? "Purple Loot Bag" : "Brown Loot Bag");
        if (bagObject == 0) return;
        var bag = new GameLootBag { Id = GameServer.NextObjectId(), Type = bagObject, X = enemy.X, Y = enemy.Y, MaxHp = 1, Hp = 1, Desc = GameData.Find(bagObject), ExpiresAt = world.Time + BagLifetimeMs };
        string source = enemy.Desc?.DisplayName ?? $"#{enemy.Type}";
        for (int i = 0; i < drops.Count; i++)
        {
            bag.Items[i] = drops[i].Type;
            bag.Instances[i] = NewInstance(drops[i].Type, shooter.Character.Name, source, world.Name);
        }
        world.Entities[bag.Id] = bag;
        GameProgress.Dropped(shooter, enemy.Type, drops.Select(d => d.Type));
        Console.WriteLine(FormattableString.Invariant($"[game] {source} dropped {bag.Desc?.Id} #{bag.Id} at {bag.X:0.00},{bag.Y:0.00} for {shooter.Character.Name}: {string.Join(", ", drops.Select(d => d.Id))}"));
        ItemInfo rare = drops.Where(d => ItemRarityCatalog.TryGet(d.Rarity, out _))
            .OrderByDescending(d => ItemRarityCatalog.TryGet(d.Rarity, out ItemRarityDefinition r) ? r.Rank : 0).FirstOrDefault();
        if (rare != null)
        {
            ItemRarityCatalog.TryGet(rare.Rarity, out ItemRarityDefinition rarity);
            shooter.Connection.Text($"__rarity_drop__|{bag.Instances[drops.IndexOf(rare)].Id}|{rarity.Name}|{rare.Type}|{source}");
            Console.WriteLine($"[game] {shooter.Character.Name}: rare drop {rarity.Name} {rare.Id}");
        }
    }

    /// <summary>Each world tick: expired bags vanish and changed DPS counts go out.</summary>
    public static void Tick(GameWorld world)
    {
        foreach (GamePlayer player in world.Players)
            if (Conditions.TryGetValue(player.Id, out var effects))
                foreach (var ended in effects.Where(e => e.Value.End <= world.Time).ToArray()) effects.Remove(ended.Key);
        foreach (GameLootBag bag in world.Entities.Values.OfType<GameLootBag>().Where(b => b.ExpiresAt <= world.Time).ToArray())
        {
            world.Entities.Remove(bag.Id);
            Console.WriteLine($"[game] {bag.Desc?.Id} #{bag.Id} despawned");
        }
        foreach (((int playerId, int targetId), DpsMeter meter) in Meters.Where(m => m.Value.Changed).ToArray())
        {
            // Object ids are unique across worlds: a meter of another world waits for that world's tick.
            if (world.Entities.GetValueOrDefault(playerId) is not GamePlayer player || world.Entities.GetValueOrDefault(targetId) is not { } target)
                continue;
            meter.Changed = false;
            double seconds = (meter.LastAt - meter.FirstAt) / 1000.0;
            player.Connection.Text(FormattableString.Invariant($"__dps2__|{target.Id}|{target.Type}|{meter.Damage}|{seconds:0.###}"));
            Console.WriteLine($"[game] {player.Character.Name}: {meter.Damage} damage to {target.Desc?.Id} #{target.Id} in {seconds:0.0}s");
        }
    }
}
