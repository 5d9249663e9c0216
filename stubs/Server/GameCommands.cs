/*
 * Stand-in game server: chat, slash commands, items and the packets without a world effect of
 * their own. Chat goes to everyone in the sender's world, /tell to one player; each command
 * answers in a server line (empty sender) computed from the current state.
 */
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;

namespace RenlaLio.StandIn;

static class GameCommands
{
    public static void Handle(GamePlayer player, string text)
    {
        GameConnection c = player.Connection;
        if (!text.StartsWith('/'))
        {
            player.World?.Broadcast(GameWire.Frame(PacketId.Text, (ref SpanWriter w) =>
            {
                w.WriteUTF(player.Character.Name); w.Write(player.Id); w.Write(player.Character.Stars); w.Write((byte)5); w.WriteUTF(""); w.WriteUTF(text);
            }));
            return;
        }

        string[] parts = text.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string command = parts[0].ToLowerInvariant();
        Console.WriteLine($"[game] {player.Character.Name}: command {command}");
        switch (command)
        {
            case "/tell":
            {
                if (parts.Length < 3) { c.Text("Usage: /tell <player> <message>"); return; }
                GamePlayer target = GameServer.FindPlayer(parts[1]);
                if (target == null) { c.Text($"{parts[1]} is not online."); return; }
                byte[] frame = GameWire.Frame(PacketId.Text, (ref SpanWriter w) =>
                {
                    w.WriteUTF(player.Character.Name); w.Write(player.Id); w.Write(player.Character.Stars); w.Write((byte)0);
                    w.WriteUTF(target.Character.Name); w.WriteUTF(parts[2]);
                });
                target.Connection.Send(frame);
                if (target != player) c.Send(frame);
                Console.WriteLine($"[game] tell {player.Character.Name} -> {target.Character.Name}");
                return;
            }
            case "/nexus":
                GameServer.ChangeWorld(player, GameServer.NexusId);
                return;
            case "/realm":
                GameServer.ChangeWorld(player, GameServer.RealmId);
                return;
            case "/world":
            {
                GameWorld world = parts.Length > 1 ? GameServer.FindWorld(parts[1]) : null;
                if (world == null) c.Text($"No world named {(parts.Length > 1 ? parts[1] : "")}.");
                else GameServer.ChangeWorld(player, world.Id);
                return;
            }
            case "/who":
                c.Text($"Players in {player.World?.Name}: {string.Join(", ", player.World?.Players.Select(p => p.Character.Name) ?? [])}");
                return;
            case "/switchchar":
            {
                if (parts.Length < 2 || !int.TryParse(parts[1], out int charId) || !GameAccounts.OwnsLivingCharacter(c.AccountId, charId))
                {
                    c.Text("No such living character.");
                    return;
                }
                // The client has already selected the character; a reconnect to this world loads it.
                GameServer.ChangeWorld(player, player.World?.Id ?? GameServer.NexusId);
                return;
            }
            default:
                if (GameHud.TryCommand(player, command, parts) || GameSocial.TryCommand(player, command, parts) || GameStations.TryCommand(player, command, parts)
                    || GameProgress.TryCommand(player, command, parts) || GameEncounters.TryCommand(player, command, parts))
                    return;
                c.Text($"Unknown command: {command}");
                return;
        }
    }

    /// <summary>
    /// Trade, guild and vault requests: GameSocial keeps the trades, guilds and vaults.
    /// </summary>
    public static void Other(GameConnection c, PacketId id, byte[] body)
    {
        if (!GameSocial.TryPacket(c, id, body)) Console.WriteLine($"[game] connection {c.Id}: {id} not handled");
    }
}

static class GameItems
{
    public const byte HealthPotionSlot = 255, MagicPotionSlot = 254;

    public static void Use(GamePlayer player, byte slot, ushort type)
    {
        GameCharacter c = player.Character;
        if (slot == HealthPotionSlot && c.HealthPotions > 0)
        {
            c.HealthPotions--;
            player.Hp = c.Hp = Math.Min(c.MaxHp, c.Hp + 100);
            player.Connection.Text("__cooldown__|1|500|500");
        }
        else if (slot == MagicPotionSlot && c.MagicPotions > 0)
        {
            c.MagicPotions--;
            c.Mp = Math.Min(c.MaxMp, c.Mp + 100);
            player.Connection.Text("__cooldown__|2|500|500");
        }
        else if (slot < c.Equipment.Length && c.Equipment[slot] == type && GameData.Find(type)?.Xml is { } xml && xml.Element("Consumable") != null)
        {
            // A consumable in an inventory slot is used up; its Heal or Magic amount restores HP or MP, a stat potion raises its stat.
            c.Equipment[slot] = -1;
            foreach (var activate in xml.Elements("Activate"))
            {
                int amount = (int?)activate.Attribute("amount") ?? 0;
                if (activate.Value == "Heal") player.Hp = c.Hp = Math.Min(c.MaxHp, c.Hp + amount);
                else if (activate.Value == "Magic") c.Mp = Math.Min(c.MaxMp, c.Mp + amount);
                else if (activate.Value == "IncrementStat") GameStations.Drink(player, (string)activate.Attribute("stat"), amount);
            }
        }
        player.Connection.Send(PacketId.InvResult, (ref SpanWriter w) => w.Write(0));
    }

    public static void Swap(GamePlayer player, byte from, byte to)
    {
        GameCharacter c = player.Character;
        int result = 0;
        if (from is HealthPotionSlot or MagicPotionSlot && to < c.Equipment.Length && c.Equipment[to] == -1)
        {
            // Withdrawing one potion from a stack into an empty slot.
            bool health = from == HealthPotionSlot;
            if ((health ? c.HealthPotions : c.MagicPotions) > 0)
            {
                if (health) c.HealthPotions--; else c.MagicPotions--;
                c.Equipment[to] = health ? 2594 : 2595;
            }
            else result = 1;
        }
        else if (from < c.Equipment.Length && to < c.Equipment.Length)
        {
            (c.Equipment[from], c.Equipment[to]) = (c.Equipment[to], c.Equipment[from]);
            GameHud.Moved(player, from, to);
            GameStations.Swap(player, from, to);
        }
        else result = 1;
        player.Connection.Send(PacketId.InvResult, (ref SpanWriter w) => w.Write(result));
    }
}
