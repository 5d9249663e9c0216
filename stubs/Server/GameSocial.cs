/*
 * Stand-in game server: trades, guilds, vaults, the gift chest and the market. Each command answers from
 * the player's state, in the format the client's window parses.
 * Account fame here is the fame of the account's dead characters plus what this file added or took
 * (trades, deposits, vault rows, market), starting from --start-fame N (RENLALIO_START_FAME, default 0);
 * scrap is the account's one wallet, which the forge and skill tree use too, starting at --start-scrap N
 * (RENLALIO_START_SCRAP, default 0).
 */
using System.Text.Json;
using System.Xml.Linq;
using Common.Game;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Structs.DataObjects;

namespace RenlaLio.StandIn;

static class GameSocial
{
    static readonly long StartFame = long.TryParse(Program.Option(Environment.GetCommandLineArgs(), "--start-fame", "RENLALIO_START_FAME"), out long f) ? f : 0;
    static readonly long StartScrap = long.TryParse(Program.Option(Environment.GetCommandLineArgs(), "--start-scrap", "RENLALIO_START_SCRAP"), out long s) ? s : 0;
    static readonly Dictionary<int, long> FameChanges = new();
    static readonly Dictionary<int, long> ScrapWallets = new();

    /// <summary>The account fame this file adds to the dead characters' fame.</summary>
    public static int AccountFameBonus(int accountId) => (int)(StartFame + FameChanges.GetValueOrDefault(accountId));

    static long Fame(GamePlayer p) => p.Character.AccountFame;

    public static long Scrap(int accountId) => ScrapWallets.TryGetValue(accountId, out long v) ? v : StartScrap;

    static void AddFame(int accountId, long amount)
    {
        FameChanges[accountId] = FameChanges.GetValueOrDefault(accountId) + amount;
        foreach (GamePlayer p in OnlinePlayers().Where(p => p.Connection.AccountId == accountId)) p.Character.AccountFame += (int)amount;
    }

    /// <summary>
    /// Changes the account's scrap; its players in the game are sent the forge's status, which the
    /// HUD shows it from, except where the forge answers with its own.
    /// </summary>
    public static void AddScrap(int accountId, long amount, bool tell = true)
    {
        ScrapWallets[accountId] = Scrap(accountId) + amount;
        if (tell && amount != 0) GameStations.ScrapChanged(accountId);
    }

    static IEnumerable<GamePlayer> OnlinePlayers() => GameServer.AllPlayers();

    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        string rest = parts.Length > 1 ? string.Join(' ', parts[1..]) : "";
        if (command == "/market")
        {
            Market(player, rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return true;
        }
        if (!command.StartsWith("/guild")) return false;
        Guild(player, command[6..], rest.Trim());
        return true;
    }

    /// <summary>Trade, guild-invite and vault packets; false when the packet is not one of them.</summary>
    public static bool TryPacket(GameConnection c, PacketId id, byte[] body)
    {
        if (c.Player == null) return false;
        var r = new SpanReader(body);
        switch (id)
        {
            case PacketId.TradeRequest: RequestTrade(c.Player, r.ReadUTF()); return true;
            case PacketId.ChangeTrade:
            {
                bool[] offer = ReadFlags(ref r);
                long fame = r.ReadInt64(), scrap = r.ReadInt64();
                ChangeTrade(c.Player, offer, fame, scrap, r.ReadUTF());
                return true;
            }
            case PacketId.AcceptTrade:
            {
                bool[] mine = ReadFlags(ref r), yours = ReadFlags(ref r);
                long myFame = r.ReadInt64(), myScrap = r.ReadInt64(), yourFame = r.ReadInt64(), yourScrap = r.ReadInt64();
                string session = r.ReadUTF();
                AcceptTrade(c.Player, mine, yours, myFame, myScrap, yourFame, yourScrap, session, r.ReadInt32());
                return true;
            }
            case PacketId.CancelTrade: CancelTrade(c.Player); return true;
            case PacketId.GuildInvite: Guild(c.Player, "invite", r.ReadUTF()); return true;
            case PacketId.BuyVaultRow: BuyVaultRow(c.Player, r.ReadInt32()); return true;
        }
        return false;
    }

    static bool[] ReadFlags(ref SpanReader r)
    {
        var flags = new bool[r.ReadInt16()];
        for (int i = 0; i < flags.Length; i++) flags[i] = r.ReadBoolean();
        return flags;
    }

    static void Log(string line) => Console.WriteLine($"[game] {line}");

    // ---------------------------------------------------------------- items

    sealed record ItemInfo(string Name, int SlotType, string Rarity, bool Soulbound, bool Equipment);
    static Dictionary<ushort, ItemInfo> _items;

    static ItemInfo Item(int type)
    {
        if (_items == null)
        {
            _items = new();
            foreach (GameObjectDesc desc in GameData.Items)
            {
                XElement e = desc.Xml;
                _items[desc.Type] = new ItemInfo((string)e.Element("DisplayId") ?? desc.Id, (int?)e.Element("SlotType") ?? 0, (string)e.Element("Rarity") ?? "",
                    e.Element("Soulbound") != null, (string)e.Element("Class") == "Equipment" && e.Element("Consumable") == null && e.Element("Potion") == null);
            }
        }
        return type < 0 ? null : _items.GetValueOrDefault((ushort)type);
    }

    static string ItemName(int type) => Item(type)?.Name ?? $"#{type}";

    /// <summary>The first empty inventory slot (4..11) of the character, or -1.</summary>
    static int FreeSlot(GameCharacter c)
    {
        for (int i = 4; i < c.Equipment.Length; i++) if (c.Equipment[i] == -1) return i;
        return -1;
    }

    // ---------------------------------------------------------------- trade

    sealed class Trade
    {
        public GamePlayer[] Players = new GamePlayer[2];
        public bool[][] Offers = [new bool[20], new bool[20]];
        public long[] Fame = new long[2], Scrap = new long[2];
        public bool[] Accepted = new bool[2];
        public string Session = Guid.NewGuid().ToString("N");
        public int Revision;
        public int Side(GamePlayer p) => Players[0] == p ? 0 : 1;
    }

    static readonly Dictionary<GamePlayer, GamePlayer> TradeRequests = new();
    static readonly Dictionary<GamePlayer, Trade> Trades = new();

    static void RequestTrade(GamePlayer player, string name)
    {
        // A trade or request of a player who left (disconnected or changed world) is over.
        foreach (Trade stale in Trades.Values.Distinct().Where(t => t.Players.Any(Gone)).ToArray())
            EndTrade(stale, 1, "Trade canceled: the other player left.");
        foreach (GamePlayer asker in TradeRequests.Where(e => Gone(e.Key) || Gone(e.Value)).Select(e => e.Key).ToArray())
            TradeRequests.Remove(asker);
        GamePlayer target = player.World?.FindPlayer(name);
        if (target == null || target == player) { player.Connection.Text($"{name} is not in this world."); return; }
        if (Trades.ContainsKey(player) || Trades.ContainsKey(target)) { player.Connection.Text($"{target.Character.Name} is already trading."); return; }
        if (TradeRequests.GetValueOrDefault(target) == player)
        {
            TradeRequests.Remove(target);
            StartTrade(target, player);
            return;
        }
        TradeRequests[player] = target;
        target.Connection.Send(PacketId.TradeRequested, (ref SpanWriter w) => w.WriteUTF(player.Character.Name));
        player.Connection.Text($"Trade request sent to {target.Character.Name}.");
        Log($"trade request {player.Character.Name} -> {target.Character.Name}");
    }

    static bool Gone(GamePlayer p) => p.Connection.Closed || p.Connection.Player != p;

    static void StartTrade(GamePlayer a, GamePlayer b)
    {
        var trade = new Trade { Players = [a, b] };
        Trades[a] = Trades[b] = trade;
        for (int side = 0; side < 2; side++)
        {
            GamePlayer me = trade.Players[side], you = trade.Players[1 - side];
            me.Connection.Send(PacketId.TradeStart, (ref SpanWriter w) =>
            {
                WriteTradeItems(ref w, me.Character);
                w.WriteUTF(you.Character.Name);
                WriteTradeItems(ref w, you.Character);
                w.Write(false); w.Write(false);
                w.Write(Fame(me)); w.Write(Scrap(me.Connection.AccountId));
                w.WriteUTF(trade.Session); w.Write(trade.Revision);
            });
        }
        Log($"trade {trade.Session} started: {a.Character.Name} <-> {b.Character.Name}");
    }

    static void WriteTradeItems(ref SpanWriter w, GameCharacter c)
    {
        w.Write((short)20);
        for (int i = 0; i < 20; i++)
        {
            int type = i < c.Equipment.Length ? c.Equipment[i] : -1;
            new TradeItem { Item = Math.Max(0, type), Tradeable = i >= 4 && type >= 0 && Item(type)?.Soulbound != true }.Write(ref w);
        }
    }

    static void ChangeTrade(GamePlayer player, bool[] offer, long fame, long scrap, string session)
    {
        if (!Trades.TryGetValue(player, out Trade trade) || trade.Session != session) return;
        int side = trade.Side(player);
        GameCharacter c = player.Character;
        // Only occupied inventory slots can be offered, and no more currency than the player has.
        trade.Offers[side] = Enumerable.Range(0, 20).Select(i => i < offer.Length && offer[i] && i >= 4 && i < c.Equipment.Length && c.Equipment[i] >= 0).ToArray();
        trade.Fame[side] = Math.Clamp(fame, 0, Fame(player));
        trade.Scrap[side] = Math.Clamp(scrap, 0, Scrap(player.Connection.AccountId));
        trade.Accepted[0] = trade.Accepted[1] = false;
        trade.Revision++;
        Log($"trade {trade.Session} r{trade.Revision}: {c.Name} offers {trade.Offers[side].Count(o => o)} items, {trade.Fame[side]} fame, {trade.Scrap[side]} scrap");
        for (int s = 0; s < 2; s++)
        {
            GamePlayer me = trade.Players[s];
            int mine = s;
            me.Connection.Send(PacketId.TradeChanged, (ref SpanWriter w) =>
            {
                w.Write((short)20);
                foreach (bool o in trade.Offers[1 - mine]) w.Write(o);
                w.Write(trade.Fame[mine]); w.Write(trade.Scrap[mine]);
                w.Write(trade.Fame[1 - mine]); w.Write(trade.Scrap[1 - mine]);
                w.Write(Fame(me)); w.Write(Scrap(me.Connection.AccountId));
                w.WriteUTF(trade.Session); w.Write(trade.Revision);
            });
        }
    }

    static void AcceptTrade(GamePlayer player, bool[] mine, bool[] yours, long myFame, long myScrap, long yourFame, long yourScrap, string session, int revision)
    {
        if (!Trades.TryGetValue(player, out Trade trade) || trade.Session != session) return;
        int side = trade.Side(player);
        // An acceptance of anything but the current terms is stale and ignored.
        if (revision != trade.Revision || !mine.SequenceEqual(trade.Offers[side]) || !yours.SequenceEqual(trade.Offers[1 - side])
            || myFame != trade.Fame[side] || myScrap != trade.Scrap[side] || yourFame != trade.Fame[1 - side] || yourScrap != trade.Scrap[1 - side])
        {
            Log($"trade {trade.Session}: stale acceptance by {player.Character.Name}");
            return;
        }
        trade.Accepted[side] = true;
        Log($"trade {trade.Session}: {player.Character.Name} accepted r{revision}");
        GamePlayer other = trade.Players[1 - side];
        if (!trade.Accepted[1 - side])
        {
            other.Connection.Send(PacketId.TradeAccepted, (ref SpanWriter w) =>
            {
                w.Write((short)20); foreach (bool o in yours) w.Write(o);
                w.Write((short)20); foreach (bool o in mine) w.Write(o);
                w.Write(yourFame); w.Write(yourScrap); w.Write(myFame); w.Write(myScrap);
                w.WriteUTF(session); w.Write(revision);
            });
            return;
        }
        CompleteTrade(trade);
    }

    static void CompleteTrade(Trade trade)
    {
        GameCharacter[] chars = [trade.Players[0].Character, trade.Players[1].Character];
        int[][] moving = [.. Enumerable.Range(0, 2).Select(s => Enumerable.Range(0, 20).Where(i => trade.Offers[s][i]).Select(i => chars[s].Equipment[i]).ToArray())];
        for (int s = 0; s < 2; s++)
        {
            // Room: own empty inventory slots plus the slots this side gives away.
            int free = Enumerable.Range(4, chars[s].Equipment.Length - 4).Count(i => chars[s].Equipment[i] == -1) + moving[s].Length;
            if (free < moving[1 - s].Length || trade.Fame[s] > Fame(trade.Players[s]) || trade.Scrap[s] > Scrap(trade.Players[s].Connection.AccountId))
            {
                EndTrade(trade, 1, "Trade failed: not enough room or currency.");
                return;
            }
        }
        for (int s = 0; s < 2; s++)
            for (int i = 0; i < 20; i++)
                if (trade.Offers[s][i]) chars[s].Equipment[i] = -1;
        for (int s = 0; s < 2; s++)
        {
            foreach (int type in moving[1 - s]) chars[s].Equipment[FreeSlot(chars[s])] = type;
            int account = trade.Players[s].Connection.AccountId;
            AddFame(account, trade.Fame[1 - s] - trade.Fame[s]);
            AddScrap(account, trade.Scrap[1 - s] - trade.Scrap[s]);
        }
        Log($"trade {trade.Session} done: {chars[0].Name} gave {moving[0].Length} items, {trade.Fame[0]} fame, {trade.Scrap[0]} scrap; {chars[1].Name} gave {moving[1].Length} items, {trade.Fame[1]} fame, {trade.Scrap[1]} scrap");
        EndTrade(trade, 0, "Trade done!");
    }

    static void EndTrade(Trade trade, int code, string text)
    {
        foreach (GamePlayer p in trade.Players)
        {
            Trades.Remove(p);
            p.Connection.Send(PacketId.TradeDone, (ref SpanWriter w) => { w.Write(code); w.WriteUTF(text); });
        }
    }

    static void CancelTrade(GamePlayer player)
    {
        if (Trades.TryGetValue(player, out Trade trade))
        {
            Log($"trade {trade.Session} canceled by {player.Character.Name}");
            EndTrade(trade, 1, $"Trade canceled by {player.Character.Name}.");
            return;
        }
        // Declining an invitation: the one who asked is told.
        foreach (GamePlayer asker in TradeRequests.Where(e => e.Value == player).Select(e => e.Key).ToArray())
        {
            TradeRequests.Remove(asker);
            asker.Connection.Text($"{player.Character.Name} declined the trade.");
            Log($"trade request {asker.Character.Name} -> {player.Character.Name} declined");
        }
        TradeRequests.Remove(player);
    }

    // ---------------------------------------------------------------- guild

    sealed class GuildMember
    {
        public int AccountId;
        public string Name = "";
        public int Rank;
        public long Deposited;
        public long LastSeen;
    }

    sealed class GuildData
    {
        public string Name = "";
        public long Fame, TotalFame;
        public int LootLevel, FameLevel, MemberLevel;
        public string Description = "";
        public bool Open = true;
        public readonly List<GuildMember> Members = [];
        public readonly HashSet<string> Invited = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(long Id, long At, string Kind, string Actor, string Detail)> History = [];
        public int Capacity => 5 + 2 * MemberLevel;
        public int Level => 1 + LootLevel + FameLevel + MemberLevel;
    }

    public const int GuildCreateCost = 1000;
    public const int Founder = 40, Leader = 30, Officer = 20, Member = 10, Initiate = 0;
    static readonly List<GuildData> Guilds = [];
    static long _historyId;

    static string RankName(int rank) => rank switch { Founder => "Founder", Leader => "Leader", Officer => "Officer", Member => "Member", _ => "Initiate" };

    static int UpgradeCost(int level) => level >= 100 ? -1 : 500 * (level + 1);

    static GuildData GuildOf(GamePlayer p) => Guilds.FirstOrDefault(g => g.Members.Any(m => m.AccountId == p.Connection.AccountId));
    static GuildData FindGuild(string name) => Guilds.FirstOrDefault(g => string.Equals(g.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    static string Esc(string text) => Uri.EscapeDataString(text ?? "");

    static void AddHistory(GuildData g, string kind, string actor, string detail) =>
        g.History.Add((++_historyId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), kind, actor, detail));

    static void Guild(GamePlayer player, string action, string arg)
    {
        GameConnection c = player.Connection;
        GuildData g = GuildOf(player);
        GuildMember me = g?.Members.First(m => m.AccountId == c.AccountId);
        string name = player.Character.Name;
        Log($"{name}: guild {action} \"{arg}\"");
        GuildMember target = g == null || arg.Length == 0 ? null : g.Members.FirstOrDefault(m => string.Equals(m.Name, arg, StringComparison.OrdinalIgnoreCase));
        string error = null;
        switch (action)
        {
            case "status":
                SendStatus(player);
                return;
            case "":
                // Plain /guild shows the guild window.
                SendStatus(player);
                c.Text("__guild_open__");
                return;
            case "preview":
            {
                GuildData other = FindGuild(arg);
                if (other == null) { c.Text($"No guild named {arg}."); return; }
                c.Text("__guild__|preview|" + StatusFields(other, 0, player));
                return;
            }
            case "create":
                if (g != null) error = "You are already in a guild.";
                else if (arg.Length is < 3 or > 20 || !arg.All(ch => char.IsLetterOrDigit(ch) || ch == ' ')) error = "A guild name has 3 to 20 letters, digits or spaces.";
                else if (FindGuild(arg) != null) error = $"A guild named {arg} already exists.";
                else if (Fame(player) < GuildCreateCost) error = $"Creating a guild costs {GuildCreateCost} Fame; you have {Fame(player)}.";
                else
                {
                    AddFame(c.AccountId, -GuildCreateCost);
                    g = new GuildData { Name = arg };
                    g.Members.Add(new GuildMember { AccountId = c.AccountId, Name = name, Rank = Founder });
                    Guilds.Add(g);
                    AddHistory(g, "create", name, $"founded {g.Name}");
                    c.Text($"You founded {g.Name}.");
                }
                break;
            case "join":
            {
                GuildData other = FindGuild(arg);
                if (g != null) error = "You are already in a guild.";
                else if (other == null) error = $"No guild named {arg}.";
                else if (!other.Open && !other.Invited.Contains(name)) error = $"{other.Name} is invite only.";
                else if (other.Members.Count >= other.Capacity) error = $"{other.Name} is full.";
                else
                {
                    g = other;
                    g.Invited.Remove(name);
                    g.Members.Add(new GuildMember { AccountId = c.AccountId, Name = name, Rank = Initiate });
                    AddHistory(g, "join", name, "joined the guild");
                    c.Text($"You joined {g.Name}.");
                }
                break;
            }
            case "decline":
            {
                GuildData other = FindGuild(arg);
                if (other == null || !other.Invited.Remove(name)) error = $"No invitation from {arg}.";
                else
                {
                    c.Text($"You declined the invitation to {other.Name}.");
                    foreach (GamePlayer p in Online(other).Where(p => GuildOf(p).Members.First(m => m.AccountId == p.Connection.AccountId).Rank >= Officer))
                        p.Connection.Text($"{name} declined the invitation to {other.Name}.");
                    return;
                }
                break;
            }
            default:
                if (g == null) { error = "You are not in a guild."; break; }
                error = GuildMemberAction(player, g, me, target, action, arg);
                break;
        }
        if (error != null)
        {
            c.Text(error);
            Log($"{name}: guild {action} refused: {error}");
            if (action is "create" or "join") SendStatus(player);
            return;
        }
        // Everyone concerned sees the new state: the guild's online members and the player.
        GuildData currentGuild = GuildOf(player);
        SendStatus(player);
        foreach (GamePlayer p in Online(currentGuild ?? g).Where(p => p != player)) SendStatus(p);
    }

    /// <summary>A guild action of a member; the refusal text, or null when done.</summary>
    static string GuildMemberAction(GamePlayer player, GuildData g, GuildMember me, GuildMember target, string action, string arg)
    {
        GameConnection c = player.Connection;
        string name = player.Character.Name;
        switch (action)
        {
            case "upgrade":
            {
                if (me.Rank < Leader) return "Only Leaders and the Founder can buy upgrades.";
                int level = arg switch { "lootboost" => g.LootLevel, "famedrop" => g.FameLevel, "members" => g.MemberLevel, _ => -1 };
                if (level < 0) return $"No upgrade named {arg}.";
                int cost = UpgradeCost(level);
                if (cost < 0) return "That upgrade is at its highest level.";
                if (g.Fame < cost) return $"The upgrade needs {cost} Guild Fame; the guild has {g.Fame}.";
                g.Fame -= cost;
                if (arg == "lootboost") g.LootLevel++; else if (arg == "famedrop") g.FameLevel++; else g.MemberLevel++;
                AddHistory(g, "upgrade", name, $"upgraded {arg} to level {level + 1}");
                c.Text($"Upgraded {arg} to level {level + 1} for {cost} Guild Fame.");
                c.Receipt("guild-upgrade");
                return null;
            }
            case "deposit":
            {
                if (!long.TryParse(arg, out long amount) || amount <= 0) return "Enter an amount of Fame to deposit.";
                if (amount > Fame(player)) return $"You have only {Fame(player)} Fame.";
                AddFame(c.AccountId, -amount);
                g.Fame += amount;
                g.TotalFame += amount;
                me.Deposited += amount;
                AddHistory(g, "deposit", name, $"deposited {amount} Fame");
                c.Text($"You deposited {amount} Fame into {g.Name}.");
                c.Receipt("guild-deposit");
                return null;
            }
            case "desc":
                if (me.Rank < Officer) return "Only Officers and above can change the description.";
                g.Description = arg.Length > 200 ? arg[..200] : arg;
                AddHistory(g, "description", name, "changed the description");
                return null;
            case "open":
                if (me.Rank < Leader) return "Only Leaders and the Founder can change recruitment.";
                if (arg is not ("open" or "invite")) return "Use /guildopen open or /guildopen invite.";
                g.Open = arg == "open";
                AddHistory(g, "recruitment", name, g.Open ? "opened recruitment" : "made the guild invite only");
                return null;
            case "invite":
            {
                if (me.Rank < Officer) return "Only Officers and above can invite.";
                GamePlayer invitee = GameServer.FindPlayer(arg);
                if (invitee == null) return $"{arg} is not online.";
                if (GuildOf(invitee) != null) return $"{invitee.Character.Name} is already in a guild.";
                g.Invited.Add(invitee.Character.Name);
                invitee.Connection.Text($"__guild_invite__|{Esc(g.Name)}|{Esc(name)}");
                AddHistory(g, "invite", name, $"invited {invitee.Character.Name}");
                c.Text($"You invited {invitee.Character.Name} to {g.Name}.");
                return null;
            }
            case "leave":
                if (me.Rank == Founder && g.Members.Count > 1) return "The Founder must transfer the guild or delete it before leaving.";
                g.Members.Remove(me);
                AddHistory(g, "leave", name, "left the guild");
                if (g.Members.Count == 0) Guilds.Remove(g);
                SetGuild(player, null, 0);
                c.Text($"You left {g.Name}.");
                return null;
            case "delete":
                if (me.Rank < Founder) return "Only the Founder can delete the guild.";
                Guilds.Remove(g);
                foreach (GamePlayer p in Online(g)) { SetGuild(p, null, 0); p.Connection.Text($"{g.Name} was deleted."); SendStatus(p); }
                g.Members.Clear();
                return null;
            case "promote" or "demote" or "discharge" or "transferfounder":
            {
                if (target == null) return $"{arg} is not in {g.Name}.";
                if (target == me) return "You cannot do that to yourself.";
                if (action == "transferfounder")
                {
                    if (me.Rank < Founder) return "Only the Founder can transfer the guild.";
                    target.Rank = Founder;
                    me.Rank = Leader;
                }
                else if (target.Rank >= me.Rank || me.Rank < Officer) return $"You cannot change {target.Name}'s rank.";
                else if (action == "promote")
                {
                    if (target.Rank + 10 >= me.Rank) return $"{target.Name} cannot be promoted above your rank.";
                    target.Rank += 10;
                }
                else if (action == "demote")
                {
                    if (target.Rank == Initiate) return $"{target.Name} is already an Initiate.";
                    target.Rank -= 10;
                }
                else
                {
                    g.Members.Remove(target);
                    if (GameServer.FindPlayer(target.Name) is { } kicked) { SetGuild(kicked, null, 0); kicked.Connection.Text($"You were removed from {g.Name}."); SendStatus(kicked); }
                }
                AddHistory(g, action == "discharge" ? "kick" : action, name, action switch
                {
                    "promote" => $"promoted {target.Name} to {RankName(target.Rank)}",
                    "demote" => $"demoted {target.Name} to {RankName(target.Rank)}",
                    "discharge" => $"kicked {target.Name}",
                    _ => $"made {target.Name} Founder",
                });
                c.Text(g.History[^1].Detail + ".");
                return null;
            }
        }
        return $"Unknown guild command: {action}.";
    }

    static IEnumerable<GamePlayer> Online(GuildData g) =>
        g == null ? [] : OnlinePlayers().Where(p => g.Members.Any(m => m.AccountId == p.Connection.AccountId)).ToArray();

    static void SetGuild(GamePlayer p, string guild, int rank)
    {
        p.Character.Guild = guild ?? "";
        p.Character.GuildRank = rank;
    }

    static string StatusFields(GuildData g, int myRank, GamePlayer viewer)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string members = string.Join(";", g.Members.Select(m =>
        {
            GamePlayer online = OnlinePlayers().FirstOrDefault(p => p.Connection.AccountId == m.AccountId);
            if (online != null) m.LastSeen = now;
            return $"{Esc(m.Name)}^{m.Rank}^{m.Deposited}^{online?.Character.Stars ?? 0}^{online?.Character.AccountFame ?? 0}^{(online != null ? 1 : 0)}^{m.LastSeen}";
        }));
        return string.Join("|", Esc(g.Name), g.Fame, g.TotalFame, g.LootLevel, g.FameLevel, UpgradeCost(g.LootLevel), UpgradeCost(g.FameLevel),
            members, Esc(g.Description), myRank, g.MemberLevel, UpgradeCost(g.MemberLevel), g.Capacity, GuildList(viewer), g.Open ? 1 : 0);
    }

    static string GuildList(GamePlayer viewer) => string.Join(";", Guilds.Select(g =>
        $"{Esc(g.Name)}^{g.Members.Count}^{g.Level}^{g.Capacity}^{(g.Open ? 1 : 0)}^{(g.Invited.Contains(viewer.Character.Name) ? 1 : 0)}"));

    static void SendStatus(GamePlayer player)
    {
        GuildData g = GuildOf(player);
        if (g == null)
        {
            SetGuild(player, null, 0);
            player.Connection.Text($"__guild__|none|{GuildList(player)}");
            return;
        }
        GuildMember me = g.Members.First(m => m.AccountId == player.Connection.AccountId);
        SetGuild(player, g.Name, me.Rank);
        player.Connection.Text("__guild__|ok|" + StatusFields(g, me.Rank, player));
        player.Connection.Text($"__guild_history__|{Esc(g.Name)}|" + string.Join(";", g.History.AsEnumerable().Reverse().Select(h =>
            $"{h.Id}^{h.At}^{Esc(h.Kind)}^{Esc(h.Actor)}^{Esc(h.Detail)}")));
    }

    // ---------------------------------------------------------------- vault and gift chest

    static readonly Dictionary<int, int[]> Vaults = new();
    static readonly Dictionary<int, List<int>> GiftChests = new();
    const int VaultMaxRows = 32;

    static int[] Vault(int accountId)
    {
        if (!Vaults.TryGetValue(accountId, out int[] items)) Vaults[accountId] = items = Enumerable.Repeat(-1, VaultRules.UnlockSlots).ToArray();
        return items;
    }

    public static List<int> GiftChest(int accountId)
    {
        if (!GiftChests.TryGetValue(accountId, out List<int> items)) GiftChests[accountId] = items = [];
        return items;
    }

    static string StorageKind(GamePlayer player, int objectId) =>
        player.World?.Entities.GetValueOrDefault(objectId)?.Desc?.Id is { } id && id is "Vault Chest" or "Gift Chest" ? id : null;

    /// <summary>Sends the contents of every vault and gift chest of the player's world (after entering).</summary>
    public static void SendStorage(GamePlayer player)
    {
        foreach (GameEntity e in player.World?.Entities.Values.Where(e => StorageKind(player, e.Id) != null).ToArray() ?? [])
            SendStorage(player, e.Id);
    }

    static void SendStorage(GamePlayer player, int objectId)
    {
        int account = player.Connection.AccountId;
        bool gift = StorageKind(player, objectId) == "Gift Chest";
        int[] items = gift ? [.. GiftChest(account)] : Vault(account);
        int rows = gift ? Math.Max(2, (items.Length + VaultRules.SlotsPerRow - 1) / VaultRules.SlotsPerRow) : items.Length / VaultRules.SlotsPerRow;
        player.Connection.Send(PacketId.VaultUpdate, (ref SpanWriter w) =>
        {
            w.Write(objectId); w.Write(rows); w.Write((short)items.Length);
            foreach (int item in items) w.Write(item);
        });
    }

    static void BuyVaultRow(GamePlayer player, int objectId)
    {
        int account = player.Connection.AccountId;
        int[] vault = Vault(account);
        string refusal = StorageKind(player, objectId) != "Vault Chest" ? "That is not a vault."
            : vault.Length / VaultRules.SlotsPerRow + VaultRules.UnlockRows > VaultMaxRows ? "The vault has all its rows."
            : Fame(player) < VaultRules.UnlockFameCost ? $"Unlocking {VaultRules.UnlockSlots} vault slots costs {VaultRules.UnlockFameCost} Fame; you have {Fame(player)}."
            : null;
        Log($"{player.Character.Name}: BuyVaultRow #{objectId}: {refusal ?? "bought"}");
        if (refusal != null)
        {
            player.Connection.Send(PacketId.BuyResult, (ref SpanWriter w) => { w.Write(1); w.WriteUTF(refusal); });
            return;
        }
        AddFame(account, -VaultRules.UnlockFameCost);
        Vaults[account] = [.. vault, .. Enumerable.Repeat(-1, VaultRules.UnlockSlots)];
        player.Connection.Receipt("purchase");
        player.Connection.Send(PacketId.BuyResult, (ref SpanWriter w) => { w.Write(0); w.WriteUTF($"Unlocked {VaultRules.UnlockSlots} vault slots for {VaultRules.UnlockFameCost} Fame."); });
        SendStorage(player, objectId);
    }

    /// <summary>An InvSwap that involves a vault or gift chest; false when neither side is one.</summary>
    public static bool TrySwap(GamePlayer player, int owner1, byte slot1, int owner2, byte slot2)
    {
        string kind1 = StorageKind(player, owner1), kind2 = StorageKind(player, owner2);
        if (kind1 == null && kind2 == null) return false;
        int account = player.Connection.AccountId;
        int[] equipment = player.Character.Equipment;
        int result = 1;
        // Items leave the gift chest but never go into it.
        if (kind1 == "Gift Chest" && owner2 == player.Id && slot2 is >= 4 and < 12 && equipment[slot2] == -1 && slot1 < GiftChest(account).Count)
        {
            equipment[slot2] = GiftChest(account)[slot1];
            GiftChest(account).RemoveAt(slot1);
            result = 0;
        }
        else if (kind1 != "Gift Chest" && kind2 != "Gift Chest")
        {
            int[] a = kind1 != null ? Vault(account) : equipment, b = kind2 != null ? Vault(account) : equipment;
            // Only the inventory part (4..11) of the player's slots trades places with the vault.
            bool Fits(int[] items, int slot) => slot < items.Length && (items != equipment || slot >= 4);
            if (Fits(a, slot1) && Fits(b, slot2))
            {
                (a[slot1], b[slot2]) = (b[slot2], a[slot1]);
                result = 0;
            }
        }
        Log($"{player.Character.Name}: storage swap #{owner1}/{slot1} <-> #{owner2}/{slot2}: {(result == 0 ? "done" : "refused")}");
        player.Connection.Send(PacketId.InvResult, (ref SpanWriter w) => w.Write(result));
        SendStorage(player, kind1 != null ? owner1 : owner2);
        return true;
    }

    // ---------------------------------------------------------------- market

    sealed class Offer
    {
        public int Id, SellerAccountId, ItemType, FamePrice, ScrapPrice;
        public string Seller = "";
        public long CreatedAt, ExpiresAt;
    }

    static readonly List<Offer> Offers = [];
    static readonly List<MarketTrade> MarketHistory = [];
    static int _nextOfferId;
    const int GiftChestSlots = 64;

    static void Market(GamePlayer player, string[] args)
    {
        GameConnection c = player.Connection;
        int account = c.AccountId;
        ExpireOffers();
        string sub = args.Length > 0 ? args[0] : "";
        int requestId = args.Length > 1 && int.TryParse(args[^1], out int id) ? id : 0;
        MarketPage page;
        switch (sub)
        {
            case "status":
                page = new MarketPage { Kind = "status" };
                break;
            case "query":
            {
                MarketQuery query = null;
                try { query = args.Length > 2 ? JsonSerializer.Deserialize<MarketQuery>(string.Join(' ', args[2..])) : null; }
                catch (JsonException) { }
                query ??= new MarketQuery();
                query.RequestId = args.Length > 1 && int.TryParse(args[1], out int rid) ? rid : 0;
                query.Normalize();
                if (query.Scope is "purchases" or "sales")
                {
                    MarketTrade[] rows = MarketHistory.Where(t => query.Scope == "purchases" ? t.BuyerAccountId == account : t.SellerAccountId == account)
                        .OrderByDescending(t => t.CompletedAt).ToArray();
                    page = MarketProtocol.Slice(rows, query, (p, slice) => p.History = slice);
                }
                else
                {
                    MarketListing[] rows = MarketProtocol.Filter(Offers.Select(o => Listing(o, account)), query).ToArray();
                    page = MarketProtocol.Slice(rows, query, (p, slice) => p.Offers = slice);
                }
                Log($"{player.Character.Name}: market query {query.Scope} \"{query.Search}\" page {page.Page}: {page.Total} rows");
                break;
            }
            case "buy":
                page = Result(requestId, MarketBuy(player, args));
                break;
            case "cancel":
                page = Result(requestId, MarketCancel(player, args));
                break;
            case "sell":
                page = Result(requestId, MarketSell(player, args));
                break;
            case "":
                // Plain /market shows the market window.
                page = new MarketPage { Kind = "open" };
                break;
            default:
                c.Text("Usage: /market status|query|buy|cancel|sell");
                return;
        }
        if (page.Kind == "result") Log($"{player.Character.Name}: market {sub} -> {page.Result}");
        page.Fame = (uint)Math.Max(0, Fame(player));
        page.Scrap = (int)Math.Min(int.MaxValue, Scrap(account));
        page.FreeGiftSlots = GiftChestSlots - GiftChest(account).Count;
        c.Text(MarketProtocol.Prefix + JsonSerializer.Serialize(page));
    }

    static MarketPage Result(int requestId, string result) => new() { Kind = "result", RequestId = requestId, Result = result };

    static MarketListing Listing(Offer o, int account)
    {
        ItemInfo item = Item(o.ItemType);
        return new MarketListing
        {
            Id = o.Id, ItemType = (ushort)o.ItemType, ItemName = item?.Name ?? $"#{o.ItemType}", Rarity = item?.Rarity ?? "", SlotType = item?.SlotType ?? 0,
            FamePrice = o.FamePrice, ScrapPrice = o.ScrapPrice, Seller = o.Seller, Own = o.SellerAccountId == account, ExpiresAt = o.ExpiresAt, CreatedAt = o.CreatedAt
        };
    }

    /// <summary>Offers past their 24 hours go back to the seller's gift chest.</summary>
    static void ExpireOffers()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (Offer o in Offers.Where(o => o.ExpiresAt <= now).ToArray())
        {
            Offers.Remove(o);
            GiftChest(o.SellerAccountId).Add(o.ItemType);
            Log($"market offer {o.Id} expired: {ItemName(o.ItemType)} back to {o.Seller}'s Gift Chest");
        }
    }

    static string MarketBuy(GamePlayer player, string[] args)
    {
        int account = player.Connection.AccountId;
        Offer o = args.Length > 1 && int.TryParse(args[1], out int id) ? Offers.FirstOrDefault(x => x.Id == id) : null;
        if (o == null) return "missing";
        if (o.SellerAccountId == account) return "own";
        string currency = args.Length > 2 ? args[2] : "";
        int price = currency == "fame" ? o.FamePrice : currency == "scrap" ? o.ScrapPrice : 0;
        if (price <= 0) return "badcurrency";
        if ((currency == "fame" ? Fame(player) : Scrap(account)) < price || GiftChest(account).Count >= GiftChestSlots) return "deliveryfailed";
        int net = MarketProtocol.Net(price);
        if (currency == "fame") { AddFame(account, -price); AddFame(o.SellerAccountId, net); }
        else { AddScrap(account, -price); AddScrap(o.SellerAccountId, net); }
        Offers.Remove(o);
        GiftChest(account).Add(o.ItemType);
        ItemInfo item = Item(o.ItemType);
        MarketHistory.Add(new MarketTrade
        {
            Id = Guid.NewGuid().ToString("N"), OfferId = o.Id, BuyerAccountId = account, SellerAccountId = o.SellerAccountId,
            Buyer = player.Character.Name, Seller = o.Seller, ItemType = (ushort)o.ItemType, SlotType = item?.SlotType ?? 0,
            ItemName = item?.Name ?? "", Rarity = item?.Rarity ?? "", Price = price, Currency = currency, Net = net,
            CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
        player.Connection.Text($"{ItemName(o.ItemType)} was sent to your Gift Chest.");
        player.Connection.Receipt("purchase");
        foreach (GamePlayer seller in OnlinePlayers().Where(p => p.Connection.AccountId == o.SellerAccountId))
        {
            seller.Connection.Text($"Market sale: {ItemName(o.ItemType)} sold to {player.Character.Name} for {price} {currency} ({net} after tax).");
            seller.Connection.Receipt("sale");
        }
        SendStorage(player);
        return "bought";
    }

    static string MarketCancel(GamePlayer player, string[] args)
    {
        int account = player.Connection.AccountId;
        Offer o = args.Length > 1 && int.TryParse(args[1], out int id) ? Offers.FirstOrDefault(x => x.Id == id) : null;
        if (o == null) return "missing";
        if (o.SellerAccountId != account) return "notowner";
        Offers.Remove(o);
        GiftChest(account).Add(o.ItemType);
        SendStorage(player);
        return "cancelled";
    }

    static string MarketSell(GamePlayer player, string[] args)
    {
        // /market sell <token> <fame> <scrap> <item type> <requestId>
        if (args.Length < 6 || !int.TryParse(args[2], out int fame) || !int.TryParse(args[3], out int scrap) || !int.TryParse(args[4], out int expected)) return "invalid";
        string token = args[1].ToLowerInvariant();
        int slot = token.StartsWith('b') ? (int.TryParse(token[1..], out int b) && b is >= 1 and <= 8 ? 11 + b : -1)
            : int.TryParse(token, out int m) && m is >= 1 and <= 8 ? 3 + m : -1;
        GameCharacter c = player.Character;
        if (slot < 0) return "invalid";
        if (slot >= c.Equipment.Length) return "nobackpack";
        if (c.Equipment[slot] == -1) return "empty";
        if (c.Equipment[slot] != expected) return "changed";
        ItemInfo item = Item(expected);
        if (item == null || item.Soulbound || !item.Equipment) return "blocked";
        if (fame < 0 || scrap < 0 || fame > 999999999 || scrap > 9999999) return "pricelimit";
        if (fame == 0 && scrap == 0) return "invalid";
        c.Equipment[slot] = -1;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Offers.Add(new Offer
        {
            Id = ++_nextOfferId, SellerAccountId = player.Connection.AccountId, Seller = c.Name, ItemType = expected,
            FamePrice = fame, ScrapPrice = scrap, CreatedAt = now, ExpiresAt = now + MarketProtocol.OfferHours * 3600
        });
        player.Connection.Receipt("listing");
        return "listed";
    }
}
