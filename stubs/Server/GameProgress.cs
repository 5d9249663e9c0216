/*
 * Stand-in game server: the progress windows: battle pass, calendar, crates, fortune wheel, wardrobe, bestiary, achievements, item album, skill tree and exaltations. Each command answers from
 * the player's state, in the format the client's window parses.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Common.Game;

namespace RenlaLio.StandIn;

/// <summary>What the progress windows keep for one character (battle pass, crates, wardrobe, skills, defeats).</summary>
sealed class CharacterProgress
{
    public readonly HashSet<int> ClaimedFree = [], ClaimedPremium = [];
    public bool Premium;
    public int MissionXp;
    public string MissionDay = "";
    public readonly HashSet<int> ClaimedMissions = [];
    public int DayKills, DayBossKills;
    public string LastReward = "";
    public readonly Dictionary<ushort, (long Defeated, long KillingBlows)> Defeats = [];
    public readonly Dictionary<ushort, string> DefeatedIn = [];
    public readonly Dictionary<string, int> Skills = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (string CrateId, int Slot)> CrateTokens = [];
    public readonly Dictionary<string, int> HighestWaves = [];
    public readonly HashSet<string> Rewarded = [];
    public int Tex1, Tex2;
}

/// <summary>What the progress windows keep for one account (calendar, wheel, account skills, items seen, creatures' drops).</summary>
sealed class AccountProgress
{
    public string Month = "";
    public int ClaimedMask, MilestoneMask;
    public readonly Dictionary<string, FortuneWheelResult> Spins = [];
    public readonly Dictionary<string, int> Skills = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<ushort> ItemsSeen = [];
    public readonly Dictionary<ushort, HashSet<ushort>> Drops = [];
}

static class GameProgress
{
    const int XpPerLevel = 25, PremiumCost = 500;
    static readonly int[] MissionXp = [100, 200, 300];
    static readonly Dictionary<int, CharacterProgress> Characters = [];
    static readonly Dictionary<int, AccountProgress> Accounts = [];
    static readonly Random Random = new();
    static readonly object Gate = new();

    sealed record Crate(string Id, string Name, string Item, string Accent, (string Name, int Weight, string[] Items)[] Pools);
    static readonly Crate[] Crates =
    [
        new("potion", "Potion Crate", "Health Potion", "8A66B8",
        [
            ("Rare", 80, ["Potion of Attack", "Potion of Defense", "Potion of Speed", "Potion of Dexterity", "Potion of Vitality", "Potion of Wisdom"]),
            ("Epic", 20, ["Potion of Life", "Potion of Mana"]),
        ]),
        new("greater", "Greater Potion Crate", "Greater Health Potion", "C89725",
        [
            ("Epic", 75, ["Greater Potion of Attack", "Greater Potion of Defense", "Greater Potion of Speed", "Greater Potion of Dexterity", "Greater Potion of Vitality", "Greater Potion of Wisdom"]),
            ("Legendary", 25, ["Greater Potion of Life", "Greater Potion of Mana"]),
        ]),
    ];

    static readonly (string Item, int Weight)[] Wheel =
    [
        ("Potion of Attack", 20), ("Potion of Defense", 20), ("Potion of Speed", 20), ("Potion of Dexterity", 20),
        ("Potion of Vitality", 20), ("Potion of Wisdom", 20), ("Potion of Life", 6), ("Lucky Clover", 4),
    ];

    sealed record Skill(string Id, string Name, int MaxLevel, int BaseCost, string Currency, string ShortStat, string Description, string Category, string Icon, string Parent);
    static readonly Skill[] CharacterSkills =
    [
        new("vigor", "Vigor", 5, 10, "fame", "+5 HP", "Raises maximum HP by 5 per level.", "Defense", "Hp", ""),
        new("focus", "Focus", 5, 10, "fame", "+5 MP", "Raises maximum MP by 5 per level.", "Magic", "Mp", ""),
        new("might", "Might", 3, 25, "fame", "+1 ATK", "Raises attack by 1 per level.", "Offense", "Attack", "vigor"),
        new("guard", "Guard", 3, 25, "fame", "+1 DEF", "Raises defense by 1 per level.", "Defense", "Defense", "vigor"),
        new("insight", "Insight", 3, 25, "fame", "+1 WIS", "Raises wisdom by 1 per level.", "Magic", "Wisdom", "focus"),
    ];
    static readonly Skill[] AccountSkills =
    [
        new("haste", "Haste", 3, 50, "scrap", "+1 SPD", "Raises speed by 1 per level on every character.", "Utility", "Speed", ""),
        new("grit", "Grit", 3, 50, "scrap", "+1 VIT", "Raises vitality by 1 per level on every character.", "Defense", "Vitality", "haste"),
    ];

    static readonly string[] ArenaStats = ["HP", "MP", "ATK", "DEF", "SPD", "DEX", "VIT", "WIS"];

    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        string[] args = parts.Length > 1 ? string.Join(' ', parts.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
        string reply;
        lock (Gate)
        {
            CharacterProgress cp = For(player);
            AccountProgress ap = ForAccount(player);
            foreach (int type in player.Character.Equipment) if (type > 0) ap.ItemsSeen.Add((ushort)type);
            switch (command)
            {
                case "/bpstatus": reply = BattlePass(player, cp, ""); break;
                case "/bppremium":
                    reply = BattlePass(player, cp, cp.Premium ? "Premium is already active."
                        : $"Premium costs {PremiumCost} gold and you have {Gold}: no purchase was made.");
                    break;
                case "/bpclaim": reply = BattlePass(player, cp, ClaimLevel(player, cp, args)); break;
                case "/bpclaimall": reply = BattlePass(player, cp, ClaimAll(player, cp)); break;
                case "/bpmission": reply = BattlePass(player, cp, ClaimMission(player, cp, args)); break;
                case "/calendarstatus": reply = Calendar(ap, ""); break;
                case "/claimdaily": reply = Calendar(ap, ClaimDaily(player, ap)); break;
                case "/claimdailymilestone": reply = Calendar(ap, ClaimMilestone(player, ap, args)); break;
                case "/crates": reply = CrateCatalog(player); break;
                case "/cratepreview": reply = CratePreview(player, cp, args); break;
                case "/crateopen": reply = CrateOpen(player, cp, ap, args); break;
                case "/fortunestatus": reply = FortuneWheel(player, ap, "status", "ready", null); break;
                case "/fortunespin": reply = Spin(player, ap, args); break;
                case "/wardrobestatus": reply = Wardrobe(player, cp, "status", args.FirstOrDefault() ?? "", ""); break;
                case "/wardrobeapply": reply = WardrobeApply(player, cp, args); break;
                case "/bestiary": Bestiary(player, cp, ap, args); return true;
                case "/itemalbum": reply = ItemAlbum(player, ap, args); break;
                case "/skillstatus": reply = SkillTree(player, cp, ap, ""); break;
                case "/buyskill": reply = SkillTree(player, cp, ap, BuySkill(player, cp, ap, args)); break;
                case "/exaltations": reply = Exaltations(player, cp); break;
                default: return false;
            }
        }
        player.Connection.Text(reply);
        Console.WriteLine($"[game] {player.Character.Name}: {command} {string.Join(' ', args)} -> {reply[..Math.Min(reply.Length, 160)]}");
        return true;
    }

    /// <summary>Counts a defeat for the bestiary and the daily missions.</summary>
    public static void Defeated(GamePlayer shooter, GameEntity target)
    {
        lock (Gate)
        {
            CharacterProgress cp = For(shooter);
            NewDay(cp);
            cp.DayKills++;
            if (target.Desc?.Quest == true) cp.DayBossKills++;
            cp.Defeats.TryGetValue(target.Type, out var count);
            cp.Defeats[target.Type] = (count.Defeated + 1, count.KillingBlows + 1);
            cp.DefeatedIn.TryAdd(target.Type, shooter.World?.Name ?? "");
            // An achievement's fame is paid once, when it completes.
            foreach (AchievementRow done in Achievements(cp).Where(a => a.Completed && cp.Rewarded.Add(a.Id)))
            {
                shooter.Character.Fame += done.RewardFame;
                Console.WriteLine($"[game] {shooter.Character.Name}: achievement {done.Name}, +{done.RewardFame} fame");
            }
        }
    }

    /// <summary>Keeps the items a creature dropped for the shooter's account, for the journal.</summary>
    public static void Dropped(GamePlayer shooter, ushort creature, IEnumerable<ushort> items)
    {
        lock (Gate)
        {
            AccountProgress ap = ForAccount(shooter);
            if (!ap.Drops.TryGetValue(creature, out HashSet<ushort> found)) ap.Drops[creature] = found = [];
            found.UnionWith(items);
        }
    }

    static CharacterProgress For(GamePlayer player)
    {
        if (!Characters.TryGetValue(player.Character.Id, out CharacterProgress cp)) Characters[player.Character.Id] = cp = new CharacterProgress();
        return cp;
    }

    static AccountProgress ForAccount(GamePlayer player)
    {
        if (!Accounts.TryGetValue(player.Connection.AccountId, out AccountProgress ap)) Accounts[player.Connection.AccountId] = ap = new AccountProgress();
        return ap;
    }

    static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The stand-in keeps no gold: nothing can be bought with it.</summary>
    const int Gold = 0;

    /// <summary>Puts an item into the first empty inventory slot; false when the item is unknown or the inventory is full.</summary>
    static bool Give(GamePlayer player, string item, out int slot)
    {
        int[] equipment = player.Character.Equipment;
        ushort type = GameData.TypeOf(item);
        slot = Array.FindIndex(equipment, 4, s => s == -1);
        if (type == 0 || slot < 0) return false;
        equipment[slot] = type;
        GameAccounts.SaveCharacter(player.Connection.AccountId, player.Character);
        ForAccount(player).ItemsSeen.Add(type);
        return true;
    }

    // ---- battle pass: "__battlepass__|xp|level|levelXp|perLevel|premium|premiumCost|gold|claimedFree|claimedPremium|result|lastReward|claimedMissions|completedMissions"

    static void NewDay(CharacterProgress cp)
    {
        if (cp.MissionDay == Today) return;
        cp.MissionDay = Today;
        cp.ClaimedMissions.Clear();
        cp.DayKills = cp.DayBossKills = 0;
    }

    static int Xp(GamePlayer player, CharacterProgress cp) => player.Character.Fame + cp.MissionXp;
    static int Level(GamePlayer player, CharacterProgress cp) => Math.Min(100, 1 + Xp(player, cp) / XpPerLevel);

    static IEnumerable<int> CompletedMissions(CharacterProgress cp)
    {
        NewDay(cp);
        if (cp.DayKills > 0) yield return 1;
        // Mission 2 (arena wave 100) is never reached here: the stand-in's arenas keep no waves that high.
        if (cp.HighestWaves.Values.Any(wave => wave >= 100)) yield return 2;
        if (cp.DayBossKills > 0) yield return 3;
    }

    static string BattlePass(GamePlayer player, CharacterProgress cp, string result)
    {
        int xp = Xp(player, cp), level = Level(player, cp);
        int levelXp = level >= 100 ? XpPerLevel : xp % XpPerLevel;
        return $"__battlepass__|{xp}|{level}|{levelXp}|{XpPerLevel}|{cp.Premium.ToString().ToLowerInvariant()}|{PremiumCost}|{Gold}|"
            + $"{string.Join(',', cp.ClaimedFree.Order())}|{string.Join(',', cp.ClaimedPremium.Order())}|{result}|{cp.LastReward}|"
            + $"{string.Join(',', cp.ClaimedMissions.Order())}|{string.Join(',', CompletedMissions(cp))}";
    }

    static string ClaimLevel(GamePlayer player, CharacterProgress cp, string[] args)
    {
        if (args.Length < 2 || args[0] is not ("free" or "premium") || !int.TryParse(args[1], out int level))
            return "Usage: /bpclaim free|premium <level>";
        bool premium = args[0] == "premium";
        string reward = premium ? BaseItemRewardCatalog.GetPremiumBattlePassReward(level) : BaseItemRewardCatalog.GetFreeBattlePassReward(level);
        if (reward == "") return $"Level {level} has no {args[0]} reward.";
        if (level > Level(player, cp)) return $"Level {level} is not reached yet.";
        if (premium && !cp.Premium) return "Premium rewards need the premium pass.";
        if ((premium ? cp.ClaimedPremium : cp.ClaimedFree).Contains(level)) return $"Level {level} is already claimed.";
        if (!Give(player, reward, out _)) return $"No room for {reward}: free an inventory slot first.";
        (premium ? cp.ClaimedPremium : cp.ClaimedFree).Add(level);
        cp.LastReward = reward;
        return $"Claimed {reward}.";
    }

    static string ClaimAll(GamePlayer player, CharacterProgress cp)
    {
        int claimed = 0;
        for (int level = 1; level <= Level(player, cp); level++)
        {
            foreach (bool premium in new[] { false, true })
            {
                if (premium && !cp.Premium) continue;
                HashSet<int> set = premium ? cp.ClaimedPremium : cp.ClaimedFree;
                string reward = premium ? BaseItemRewardCatalog.GetPremiumBattlePassReward(level) : BaseItemRewardCatalog.GetFreeBattlePassReward(level);
                if (reward == "" || set.Contains(level)) continue;
                if (!Give(player, reward, out _)) return $"Claimed {claimed} rewards; no room for more.";
                set.Add(level);
                cp.LastReward = reward;
                claimed++;
            }
        }
        return claimed == 0 ? "Nothing is ready to claim." : $"Claimed {claimed} rewards.";
    }

    static string ClaimMission(GamePlayer player, CharacterProgress cp, string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int mission) || mission is < 1 or > 3) return "Usage: /bpmission 1|2|3";
        if (!CompletedMissions(cp).Contains(mission)) return $"Daily mission {mission} is not completed yet.";
        if (!cp.ClaimedMissions.Add(mission)) return $"Daily mission {mission} is already claimed today.";
        cp.MissionXp += MissionXp[mission - 1];
        return $"Daily mission {mission}: +{MissionXp[mission - 1]} XP.";
    }

    // ---- calendar: "__daily_calendar__|weekStart|claimedMask|todayIndex|result|reward;...|milestoneMask|milestoneReward;..."

    static string Calendar(AccountProgress ap, string result)
    {
        DateTime now = DateTime.UtcNow;
        NewMonth(ap, now);
        int days = DateTime.DaysInMonth(now.Year, now.Month);
        DateTime weekStart = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
        return $"__daily_calendar__|{weekStart:yyyy-MM-dd}|{ap.ClaimedMask}|{now.Day - 1}|{result}|"
            + $"{string.Join(';', Enumerable.Range(0, days).Select(DailyReward))}|{ap.MilestoneMask}|{string.Join(';', BaseItemRewardCatalog.DailyMilestoneRewardNames)}";
    }

    static void NewMonth(AccountProgress ap, DateTime now)
    {
        string month = now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        if (ap.Month == month) return;
        ap.Month = month;
        ap.ClaimedMask = ap.MilestoneMask = 0;
    }

    static string DailyReward(int day) => BaseItemRewardCatalog.DailyRewardNames[day % BaseItemRewardCatalog.DailyRewardNames.Count];

    static string ClaimDaily(GamePlayer player, AccountProgress ap)
    {
        DateTime now = DateTime.UtcNow;
        NewMonth(ap, now);
        int today = now.Day - 1;
        if ((ap.ClaimedMask & (1 << today)) != 0) return "Today's reward is already claimed. Come back tomorrow.";
        string reward = DailyReward(today);
        if (!Give(player, reward, out _)) return $"No room for {reward}: free an inventory slot first.";
        ap.ClaimedMask |= 1 << today;
        return $"Claimed {reward}.";
    }

    static string ClaimMilestone(GamePlayer player, AccountProgress ap, string[] args)
    {
        DateTime now = DateTime.UtcNow;
        NewMonth(ap, now);
        int days = DateTime.DaysInMonth(now.Year, now.Month);
        if (args.Length < 1 || !int.TryParse(args[0], out int index) || index is < 0 or > 4) return "Usage: /claimdailymilestone 0-4";
        int first = index == 4 ? 0 : index * 7, count = index == 4 ? days : 7;
        bool complete = Enumerable.Range(first, count).All(day => (ap.ClaimedMask & (1 << day)) != 0);
        if (!complete) return index == 4 ? "The monthly bonus needs every day of the month claimed." : $"Week {index + 1} needs all seven days claimed.";
        if ((ap.MilestoneMask & (1 << index)) != 0) return "That milestone is already claimed.";
        string reward = BaseItemRewardCatalog.DailyMilestoneRewardNames[index];
        if (!Give(player, reward, out _)) return $"No room for {reward}: free an inventory slot first.";
        ap.MilestoneMask |= 1 << index;
        return $"Claimed {reward}.";
    }

    // ---- crates: "__crate__|" + JSON; a crate is the crate's item carried in the inventory

    static int[] CrateSlots(GamePlayer player, Crate crate)
    {
        ushort type = GameData.TypeOf(crate.Item);
        int[] equipment = player.Character.Equipment;
        return Enumerable.Range(4, Math.Max(0, equipment.Length - 4)).Where(i => type != 0 && equipment[i] == type).ToArray();
    }

    sealed record PoolRow(string Name, double Chance, int ItemCount);
    sealed record CrateInfo(string Id, string Name, ushort CrateType, string Accent, ushort[] Rewards, string[] RewardRarities, PoolRow[] Pools);

    static CrateInfo CrateFields(Crate crate) => new(crate.Id, crate.Name, GameData.TypeOf(crate.Item), crate.Accent,
        crate.Pools.SelectMany(p => p.Items).Select(GameData.TypeOf).ToArray(),
        crate.Pools.SelectMany(p => p.Items.Select(_ => p.Name)).ToArray(),
        crate.Pools.Select(p => new PoolRow(p.Name, p.Weight * 100.0 / crate.Pools.Sum(q => q.Weight), p.Items.Length)).ToArray());

    static string CrateReply(object message) => "__crate__|" + JsonSerializer.Serialize(message);

    static string CrateCatalog(GamePlayer player) => CrateReply(new
    {
        Kind = "catalog",
        Crates = Crates.Select(crate =>
        {
            CrateInfo f = CrateFields(crate);
            return new { f.Id, f.Name, f.CrateType, f.Accent, Count = CrateSlots(player, crate).Length, f.Rewards, f.RewardRarities, f.Pools };
        }).ToArray(),
    });

    static string CratePreview(GamePlayer player, CharacterProgress cp, string[] args)
    {
        Crate crate = Crates.FirstOrDefault(c => c.Id == args.FirstOrDefault());
        if (crate == null) return CrateReply(new { Kind = "error", Error = "No such crate." });
        int[] slots = CrateSlots(player, crate);
        if (slots.Length == 0) return CrateReply(new { Kind = "error", Error = $"You have no {crate.Name}." });
        string token = Guid.NewGuid().ToString("N");
        cp.CrateTokens[token] = (crate.Id, slots[0]);
        CrateInfo f = CrateFields(crate);
        return CrateReply(new { Kind = "preview", Token = token, CrateId = crate.Id, f.Name, f.CrateType, f.Accent, f.Rewards, f.RewardRarities, f.Pools });
    }

    static string CrateOpen(GamePlayer player, CharacterProgress cp, AccountProgress ap, string[] args)
    {
        string token = args.FirstOrDefault() ?? "";
        if (!cp.CrateTokens.Remove(token, out var held)) return CrateReply(new { Kind = "error", Error = "That crate preview has expired. Open the crate again." });
        Crate crate = Crates.First(c => c.Id == held.CrateId);
        int[] equipment = player.Character.Equipment;
        int slot = equipment[held.Slot] == GameData.TypeOf(crate.Item) ? held.Slot : CrateSlots(player, crate).DefaultIfEmpty(-1).First();
        if (slot < 0) return CrateReply(new { Kind = "error", Error = $"You have no {crate.Name}." });

        (string Name, string Item) Pick()
        {
            int roll = Random.Next(crate.Pools.Sum(p => p.Weight));
            var pool = crate.Pools.First(p => (roll -= p.Weight) < 0);
            return (pool.Name, pool.Items[Random.Next(pool.Items.Length)]);
        }
        var reward = Pick();
        var roll = Enumerable.Range(0, 40).Select(_ => Pick()).ToArray();
        const int finalIndex = 34;
        roll[finalIndex] = reward;
        equipment[slot] = GameData.TypeOf(reward.Item);
        GameAccounts.SaveCharacter(player.Connection.AccountId, player.Character);
        ap.ItemsSeen.Add(GameData.TypeOf(reward.Item));
        return CrateReply(new
        {
            Kind = "result", Token = token, RewardType = GameData.TypeOf(reward.Item), RewardRarity = reward.Name,
            Roll = roll.Select(r => GameData.TypeOf(r.Item)).ToArray(), RollRarities = roll.Select(r => r.Name).ToArray(),
            FinalIndex = finalIndex, Remaining = CrateSlots(player, crate).Length, Destination = $"Inventory slot {slot - 3}",
        });
    }

    // ---- fortune wheel: "__fortune_wheel__|" + JSON FortuneWheelMessage, one free spin per account and UTC day

    static string FortuneWheel(GamePlayer player, AccountProgress ap, string kind, string result, FortuneWheelResult last)
    {
        DateTime now = DateTime.UtcNow;
        ap.Spins.TryGetValue(Today, out FortuneWheelResult today);
        var message = new FortuneWheelMessage
        {
            Kind = kind, Result = result, AccountId = player.Connection.AccountId, UtcDay = Today,
            ServerNowUtc = new DateTimeOffset(now).ToUnixTimeMilliseconds(),
            ResetAtUtc = new DateTimeOffset(now.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeMilliseconds(),
            CanSpin = today == null,
            Rewards = Wheel.Select((w, i) => new FortuneWheelReward(i, w.Item, GameData.TypeOf(w.Item), 1, w.Weight)).ToArray(),
            LastResult = last ?? today,
        };
        return FortuneWheelMessage.Prefix + JsonSerializer.Serialize(message);
    }

    static string Spin(GamePlayer player, AccountProgress ap, string[] args)
    {
        string day = args.ElementAtOrDefault(0) ?? "", requestId = args.ElementAtOrDefault(1) ?? "";
        if (!WardrobeRules.IsToken(requestId)) return FortuneWheel(player, ap, "error", "invalid", null);
        if (day != Today) return FortuneWheel(player, ap, "error", "stale", null);
        // A retry of the spin already settled today (same request id) gets the same receipt again.
        if (ap.Spins.TryGetValue(Today, out FortuneWheelResult done))
            return FortuneWheel(player, ap, "result", done.RequestId == requestId ? "reward" : "already", done);
        int roll = Random.Next(Wheel.Sum(w => w.Weight)), index = 0;
        while ((roll -= Wheel[index].Weight) >= 0) index++;
        // The wheel's reward goes to the account's Gift Chest.
        GameSocial.GiftChest(player.Connection.AccountId).Add(GameData.TypeOf(Wheel[index].Item));
        ap.ItemsSeen.Add(GameData.TypeOf(Wheel[index].Item));
        var result = new FortuneWheelResult(Guid.NewGuid().ToString("N"), requestId, Today, index, GameData.TypeOf(Wheel[index].Item), 1);
        ap.Spins[Today] = result;
        return FortuneWheel(player, ap, "result", "reward", result);
    }

    // ---- wardrobe: "__wardrobe__|" + JSON WardrobeMessage echoing the request's token

    static IEnumerable<WardrobeSkin> Skins(GamePlayer player)
    {
        ushort classType = player.Character.ObjectType;
        GameObjectDesc cls = GameData.Find(classType);
        yield return new WardrobeSkin(0, $"Classic {cls?.DisplayName ?? "Look"}", classType, true, "", false);
        string file = Path.Combine(GameData.ResourceDir ?? "", "Xml", "Players.xml");
        if (!File.Exists(file)) yield break;
        foreach (XElement obj in XElement.Load(file).Elements("Object").Where(o => o.Element("Skin") != null))
        {
            string id = (string)obj.Attribute("id") ?? "";
            ushort type = GameData.TypeOf(id);
            // A skin belongs to the class its name ends with ("Frost Wizard" is a Wizard skin).
            if (type != 0 && cls != null && id.EndsWith(" " + cls.Id, StringComparison.Ordinal) && !AscendencyCatalog.IsAscendencySkin(type))
                yield return new WardrobeSkin(type, (string)obj.Element("DisplayId") ?? id, classType, true, "", false);
        }
    }

    static string Wardrobe(GamePlayer player, CharacterProgress cp, string kind, string token, string text)
    {
        var message = new WardrobeMessage
        {
            Kind = kind, Token = token, AccountId = player.Connection.AccountId, CharacterId = player.Character.Id,
            Skins = Skins(player).ToArray(), ClassType = player.Character.ObjectType, SkinType = (ushort)player.Character.Skin,
            Tex1 = cp.Tex1, Tex2 = cp.Tex2, CanApply = player.World?.Id == GameServer.NexusId,
            Result = kind == "error" ? "error" : "ok",
            Message = text != "" ? text : player.World?.Id == GameServer.NexusId ? "Your saved appearance is shown." : "Appearance can only be changed in the Nexus.",
        };
        return WardrobeMessage.Prefix + JsonSerializer.Serialize(message);
    }

    static string WardrobeApply(GamePlayer player, CharacterProgress cp, string[] args)
    {
        string token = args.ElementAtOrDefault(0) ?? "";
        if (!WardrobeRules.IsToken(token) || args.Length < 4 || !ushort.TryParse(args[1], out ushort skin))
            return Wardrobe(player, cp, "error", token, "The appearance request was malformed.");
        if (player.World?.Id != GameServer.NexusId) return Wardrobe(player, cp, "error", token, "Appearance can only be changed in the Nexus.");
        if (!Skins(player).Any(s => s.Type == skin && s.Available)) return Wardrobe(player, cp, "error", token, "That skin is not available to this character.");
        int tex1 = cp.Tex1, tex2 = cp.Tex2;
        if (args[2] != "keep" && !WardrobeRules.TryColor(args[2], out tex1) || args[3] != "keep" && !WardrobeRules.TryColor(args[3], out tex2))
            return Wardrobe(player, cp, "error", token, "Colours must be six hex digits (RRGGBB) or none.");
        player.Character.Skin = skin;
        cp.Tex1 = tex1;
        cp.Tex2 = tex2;
        if (player.Character.Stored != null) player.Character.Stored.Skin = skin;
        return Wardrobe(player, cp, "applied", token, "Appearance saved.");
    }

    // ---- bestiary and achievements: "__bestiary__|" + JSON, streamed two creatures a page

    static void Bestiary(GamePlayer player, CharacterProgress cp, AccountProgress ap, string[] args)
    {
        int requestId = int.TryParse(args.ElementAtOrDefault(1), out int id) ? id : 0;
        GameObjectDesc[] enemies = GameData.Objects.Values.Where(o => o.Enemy).OrderBy(o => o.Type).ToArray();
        var creatures = enemies.Select(e =>
        {
            cp.Defeats.TryGetValue(e.Type, out var count);
            return new
            {
                ObjectType = e.Type, Discovered = count.Defeated > 0, Defeated = count.Defeated, KillingBlows = count.KillingBlows, Boss = e.Quest,
                Name = e.DisplayName, Family = e.Quest ? "Bosses" : e.Static ? "Training" : "Wildlife", Location = cp.DefeatedIn.GetValueOrDefault(e.Type, "Unknown"),
                Level = Math.Max(1, e.Exp), MaxHp = e.MaxHp, Defense = e.Defense, BaseXp = Math.Max(10, e.MaxHp / 10),
                MaxDamage = e.Projectiles.Values.Select(p => p.MaxDamage).DefaultIfEmpty(0).Max(), Drops = ap.Drops.GetValueOrDefault(e.Type)?.Order().ToArray() ?? Array.Empty<ushort>(),
            };
        }).ToArray();
        long total = cp.Defeats.Values.Sum(c => c.Defeated), blows = cp.Defeats.Values.Sum(c => c.KillingBlows);
        long bosses = cp.Defeats.Where(d => GameData.Find(d.Key)?.Quest == true).Sum(d => d.Value.Defeated);
        int discovered = creatures.Count(c => c.Discovered);
        AchievementRow[] achievements = Achievements(cp);
        const int pageSize = 2;
        int pages = Math.Max(1, (creatures.Length + pageSize - 1) / pageSize);
        for (int page = 0; page < pages; page++)
        {
            string reply = "__bestiary__|" + JsonSerializer.Serialize(new
            {
                Streamed = true, RequestId = requestId, TotalDefeats = total, KillingBlows = blows, Assists = 0, BossDefeats = bosses, GodDefeats = 0, OryxDefeats = 0,
                DiscoveredSpecies = discovered, TotalSpecies = creatures.Length, CatalogPages = pages, CatalogPage = page,
                AchievementPoints = achievements.Where(a => a.Completed).Sum(a => a.Points), Error = "",
                Creatures = creatures.Skip(page * pageSize).Take(pageSize).ToArray(), Achievements = achievements,
            });
            player.Connection.Text(reply);
        }
        Console.WriteLine($"[game] {player.Character.Name}: /bestiary {string.Join(' ', args)} -> {pages} pages, {discovered}/{creatures.Length} discovered");
    }

    sealed record AchievementRow(string Id, string Name, string Description, long Progress, long Target, int Points, bool Completed, int RewardFame, bool RewardClaimed);

    static AchievementRow[] Achievements(CharacterProgress cp)
    {
        long total = cp.Defeats.Values.Sum(c => c.Defeated);
        long bosses = cp.Defeats.Where(d => GameData.Find(d.Key)?.Quest == true).Sum(d => d.Value.Defeated);
        int species = GameData.Objects.Values.Count(o => o.Enemy), discovered = cp.Defeats.Count(d => d.Value.Defeated > 0);
        AchievementRow Row(string id, string name, string description, long progress, long target, int points, int fame) =>
            new(id, name, description, Math.Min(progress, target), target, points, progress >= target, fame, cp.Rewarded.Contains(id));
        return
        [
            Row("first-blood", "First Blood", "Defeat a creature.", total, 1, 5, 10),
            Row("hunter", "Hunter", "Defeat 25 creatures.", total, 25, 10, 50),
            Row("naturalist", "Naturalist", "Discover every creature species.", discovered, species, 15, 100),
            Row("boss-slayer", "Boss Slayer", "Defeat a boss.", bosses, 1, 20, 100),
        ];
    }

    // ---- item album: "__item_album__|" + JSON; an item is discovered once the account has held it

    static string ItemAlbum(GamePlayer player, AccountProgress ap, string[] args)
    {
        int requestId = int.TryParse(args.FirstOrDefault(), out int id) ? id : 0;
        string file = Path.Combine(GameData.ResourceDir ?? "", "Xml", "Items.xml");
        var items = (File.Exists(file) ? XElement.Load(file).Elements("Object") : []).Where(o => o.Element("Item") != null)
            .Select(o =>
            {
                ushort type = GameData.TypeOf((string)o.Attribute("id") ?? "");
                bool untiered = !int.TryParse((string)o.Element("Tier"), out int tier);
                return new
                {
                    ObjectType = type, Discovered = ap.ItemsSeen.Contains(type), Name = (string)o.Element("DisplayId") ?? (string)o.Attribute("id"),
                    Description = (string)o.Element("Description") ?? "", Rarity = (string)o.Element("Rarity") ?? "",
                    SlotType = int.TryParse((string)o.Element("SlotType"), out int slot) ? slot : 0, Tier = untiered ? -1 : tier,
                    Soulbound = o.Element("Soulbound") != null,
                };
            }).Where(i => i.ObjectType != 0).ToArray();
        return "__item_album__|" + JsonSerializer.Serialize(new
        {
            RequestId = requestId, DiscoveredItems = items.Count(i => i.Discovered), TotalItems = items.Length, Error = "", Items = items,
        });
    }

    // ---- skill tree: "__skill_tree__|fame|scrap|result|accountSkills|characterSkills"

    static int Cost(Skill skill, int level) => skill.BaseCost * (level + 1);

    static string SkillList(Skill[] skills, Dictionary<string, int> levels) => string.Join(';', skills.Select(s =>
    {
        int level = levels.GetValueOrDefault(s.Id);
        return string.Join('^', s.Id, Uri.EscapeDataString(s.Name), level, s.MaxLevel, level >= s.MaxLevel ? 0 : Cost(s, level), s.Currency,
            Uri.EscapeDataString(s.ShortStat), Uri.EscapeDataString(s.Description), Uri.EscapeDataString(s.Category), Uri.EscapeDataString(s.Icon), Uri.EscapeDataString(s.Parent));
    }));

    /// <summary>The account's one scrap wallet, which the forge, trade and market use too.</summary>
    static long Scrap(GamePlayer player) => GameSocial.Scrap(player.Connection.AccountId);

    static string SkillTree(GamePlayer player, CharacterProgress cp, AccountProgress ap, string result) =>
        $"__skill_tree__|{player.Character.Fame}|{Scrap(player)}|{Uri.EscapeDataString(result)}|{SkillList(AccountSkills, ap.Skills)}|{SkillList(CharacterSkills, cp.Skills)}";

    static string BuySkill(GamePlayer player, CharacterProgress cp, AccountProgress ap, string[] args)
    {
        bool account = args.ElementAtOrDefault(0) == "account";
        Skill[] skills = account ? AccountSkills : CharacterSkills;
        Dictionary<string, int> levels = account ? ap.Skills : cp.Skills;
        Skill skill = skills.FirstOrDefault(s => string.Equals(s.Id, args.ElementAtOrDefault(1), StringComparison.OrdinalIgnoreCase));
        if (skill == null) return "No such passive.";
        int level = levels.GetValueOrDefault(skill.Id), cost = Cost(skill, level);
        if (level >= skill.MaxLevel) return $"{skill.Name} is fully allocated.";
        if (skill.Parent != "" && levels.GetValueOrDefault(skill.Parent) == 0) return $"{skill.Name} needs {skills.First(s => s.Id == skill.Parent).Name} first.";
        if (skill.Currency == "scrap" ? Scrap(player) < cost : player.Character.Fame < cost) return $"{skill.Name} costs {cost} {skill.Currency}.";
        if (skill.Currency == "scrap") GameSocial.AddScrap(player.Connection.AccountId, -cost);
        else
        {
            player.Character.Fame -= cost;
            GameAccounts.SaveCharacter(player.Connection.AccountId, player.Character);
        }
        levels[skill.Id] = level + 1;
        player.Connection.Receipt("purchase");
        return $"{skill.Name} is now level {level + 1}.";
    }

    // ---- exaltations: "__exaltations__|v3|result|classType|className|voidKills|id^name^stat^highestWave^percent^thresholds;..."

    static string Exaltations(GamePlayer player, CharacterProgress cp)
    {
        int[] thresholds = [5, 10, 15, 20, 25];
        var arenas = GameData.Objects.Values.Where(o => o.Id.EndsWith("Arena Portal", StringComparison.Ordinal)).OrderBy(o => o.Type).ToArray();
        string rows = string.Join(';', arenas.Select((a, i) =>
        {
            string name = a.Id[..^" Portal".Length].Replace("Realm - ", "");
            int wave = cp.HighestWaves.GetValueOrDefault(name);
            // Each threshold reached adds its own wave number as a percent, as the window shows it.
            return $"{i + 1}^{name}^{ArenaStats[i % ArenaStats.Length]}^{wave}^{thresholds.Where(t => wave >= t).Sum()}^{string.Join(',', thresholds)}";
        }));
        GameObjectDesc cls = GameData.Find(player.Character.ObjectType);
        return $"__exaltations__|v3|{(arenas.Length == 0 ? "No arenas are open." : "ok")}|{player.Character.ObjectType}|{cls?.DisplayName ?? ""}|0|{rows}";
    }
}
