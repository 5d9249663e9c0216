/*
 * Stand-in game server: TLS over TCP on 127.0.0.1 (port 2050, RENLALIO_GAME_PORT or --game-port).
 * At start it makes a self-signed certificate for localhost and writes its public part (DER) to
 * ./gameserver.cer (RENLALIO_GAME_CERT or --game-cert), the file the client's
 * GameServerCertificate setting names. Each connection is read on its own thread; every packet is
 * handled under one lock against the in-memory worlds, and one line is printed per packet and
 * command. Accounts and characters live in the account server's store (GameAccounts).
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenlaLio.Networking;
using RenlaLio.Networking.Enums;
using RenlaLio.Networking.Packets;

namespace RenlaLio.StandIn;

sealed class GameConnection
{
    public readonly int Id;
    public readonly SslStream Stream;
    readonly object _sendGate = new();
    public string AccountName = "";
    public int AccountId;
    public GamePlayer Player;
    public int PendingWorld;
    public bool Closed;

    public GameConnection(int id, SslStream stream)
    {
        Id = id;
        Stream = stream;
    }

    public void Send(byte[] frame)
    {
        lock (_sendGate)
        {
            if (Closed) return;
            try { Stream.Write(frame); }
            catch (Exception) { Closed = true; }
        }
    }

    public void Send(PacketId id, BodyWriter body) => Send(GameWire.Frame(id, body));

    public void Text(string text) => Send(PacketId.Text, (ref SpanWriter w) =>
    {
        w.WriteUTF(""); w.Write(-1); w.Write(-1); w.Write((byte)0); w.WriteUTF(""); w.WriteUTF(text);
    });

    /// <summary>The sound receipt of a confirmed action, of a kind the client's ActionSoundFeedback plays.</summary>
    public void Receipt(string kind)
    {
        Text($"__action_sfx__|{Guid.NewGuid():N}|{kind}");
        Console.WriteLine($"[game] {AccountName}: receipt {kind}");
    }
}

sealed class GamePlayer : GameEntity
{
    public GameConnection Connection;
    public GameCharacter Character;
    public GameWorld World;
    public readonly HashSet<int> Known = [];
    public bool Dead;
    /// <summary>Set once a Reconnect was sent; the player leaves at the next Hello.</summary>
    public bool Leaving;

    public void GainExperience(int amount)
    {
        Character.Experience += amount;
        while (Character.Level < 20 && Character.Experience >= GameCharacter.NextLevel(Character.Level))
        {
            Character.Experience -= GameCharacter.NextLevel(Character.Level);
            Character.Level++;
            // Each stat grows by the class's LevelIncrease for it.
            int Gain(string stat) => Desc?.LevelIncrease.TryGetValue(stat, out var range) == true ? Random.Shared.Next(range.Min, range.Max + 1) : 0;
            Character.MaxHp += Gain("MaxHitPoints");
            Character.MaxMp += Gain("MaxMagicPoints");
            Character.Attack += Gain("Attack");
            Character.Defense += Gain("Defense");
            Character.Speed += Gain("Speed");
            Character.Dexterity += Gain("Dexterity");
            Character.Vitality += Gain("Vitality");
            Character.Wisdom += Gain("Wisdom");
            MaxHp = Character.MaxHp;
            Hp = Character.Hp = Character.MaxHp;
            Connection.Text($"{Character.Name} reached level {Character.Level}!");
        }
        // Base fame grows by a tenth of the experience earned.
        Character.Fame += Math.Max(1, amount / 10);
    }

    public override List<GameStat> Stats()
    {
        GameCharacter c = Character;
        var stats = new List<GameStat>
        {
            new() { Type = StatsType.MaximumHp, Value = MaxHp },
            new() { Type = StatsType.Hp, Value = Hp },
            new() { Type = StatsType.MaximumMp, Value = c.MaxMp },
            new() { Type = StatsType.Mp, Value = c.Mp },
            new() { Type = StatsType.Level, Value = c.Level },
            new() { Type = StatsType.Experience, Value = c.Experience },
            new() { Type = StatsType.NextLevelXp, Value = GameCharacter.NextLevel(c.Level) },
            new() { Type = StatsType.Name, Text = c.Name },
            new() { Type = StatsType.Attack, Value = c.Attack },
            new() { Type = StatsType.Defense, Value = c.Defense },
            new() { Type = StatsType.Speed, Value = c.Speed },
            new() { Type = StatsType.Dexterity, Value = c.Dexterity },
            new() { Type = StatsType.Vitality, Value = c.Vitality },
            new() { Type = StatsType.Wisdom, Value = c.Wisdom },
            new() { Type = StatsType.AccountId, Value = Connection.AccountId },
            new() { Type = StatsType.Fame, Value = c.AccountFame },
            new() { Type = StatsType.CharFame, Value = c.Fame },
            new() { Type = StatsType.NumStars, Value = c.Stars },
            new() { Type = StatsType.HealthPotionStack, Value = c.HealthPotions },
            new() { Type = StatsType.MagicPotionStack, Value = c.MagicPotions },
            new() { Type = StatsType.Skin, Value = c.Skin },
            new() { Type = StatsType.Guild, Text = c.Guild },
            new() { Type = StatsType.GuildRank, Value = c.GuildRank },
            new() { Type = StatsType.Size, Value = 100 },
        };
        for (int i = 0; i < 12; i++)
            stats.Add(new() { Type = (StatsType)((int)StatsType.Inventory0 + i), Value = i < c.Equipment.Length ? c.Equipment[i] : -1 });
        stats.AddRange(GameHud.Stats(this));
        return stats;
    }
}

static class GameServer
{
    public const int NexusId = -2;
    public const int RealmId = 1;
    public static readonly object Gate = new();
    static readonly Dictionary<int, GameWorld> Worlds = new();
    static readonly List<GameConnection> Connections = [];
    static int _nextObjectId;
    static int _nextConnectionId;
    static int _port;

    public static int NextObjectId() => ++_nextObjectId;

    public static void Start(string[] args)
    {
        int port = _port = int.TryParse(Option(args, "--game-port", "RENLALIO_GAME_PORT"), out int p) ? p : 2050;
        string certPath = Option(args, "--game-cert", "RENLALIO_GAME_CERT") ?? "gameserver.cer";

        GameData.Load();
        // The Nexus has the enemies that are not bosses and they do not shoot; each realm portal of
        // its map leads to a world of its own (or one "Realm" without a map) where enemies that
        // move shoot back.
        GameMapData nexus = GameData.LoadMap("Nexus");
        Worlds[NexusId] = new GameWorld(NexusId, "Nexus", nexus, false, 3, 5, desc => !desc.Quest);
        List<ushort> portals = nexus?.RealmPortals.Count > 0 ? nexus.RealmPortals : [0];
        for (int i = 0; i < portals.Count; i++)
        {
            string name = GameData.Find(portals[i])?.DisplayName ?? "Realm";
            Worlds[RealmId + i] = new GameWorld(RealmId + i, name, null, true, 6, 10, desc => !desc.Static);
            Worlds[NexusId].Portals[portals[i]] = RealmId + i;
            Console.WriteLine($"[game] world {RealmId + i} {name}");
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        X509Certificate2 certificate = CreateCertificate();
        File.WriteAllBytes(certPath, certificate.Export(X509ContentType.Cert));
        Console.WriteLine($"[game] certificate for localhost written to {Path.GetFullPath(certPath)}");
        Console.WriteLine($"[game] listening on 127.0.0.1:{port} (TLS)");
        new Thread(() => AcceptLoop(listener, certificate)) { IsBackground = true, Name = "game-accept" }.Start();
        new Thread(TickLoop) { IsBackground = true, Name = "game-tick" }.Start();
    }

    static string Option(string[] args, string name, string env)
    {
        int index = Array.IndexOf(args, name);
        if (index >= 0 && index + 1 < args.Length) return args[index + 1];
        string value = Environment.GetEnvironmentVariable(env);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    static void AcceptLoop(TcpListener listener, X509Certificate2 certificate)
    {
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            tcp.NoDelay = true;
            new Thread(() => Serve(tcp, certificate)) { IsBackground = true, Name = "game-client" }.Start();
        }
    }

    static void Serve(TcpClient tcp, X509Certificate2 certificate)
    {
        GameConnection connection = null;
        try
        {
            var ssl = new SslStream(tcp.GetStream(), false);
            ssl.AuthenticateAsServer(certificate, false, false);
            lock (Gate)
            {
                connection = new GameConnection(++_nextConnectionId, ssl);
                Connections.Add(connection);
            }
            Console.WriteLine($"[game] connection {connection.Id} from {tcp.Client.RemoteEndPoint}: TLS {ssl.SslProtocol}");
            while (GameWire.ReadFrame(ssl) is { } frame)
            {
                lock (Gate) Handle(connection, frame.Id, frame.Body);
                if (connection.Closed) break;
            }
            Console.WriteLine($"[game] connection {connection.Id} closed by client");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[game] connection {connection?.Id.ToString() ?? "?"} ended: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            lock (Gate)
            {
                if (connection != null)
                {
                    Leave(connection);
                    connection.Closed = true;
                    Connections.Remove(connection);
                }
            }
            tcp.Dispose();
        }
    }

    static void TickLoop()
    {
        while (true)
        {
            Thread.Sleep(GameWorld.TickMs);
            lock (Gate)
                foreach (GameWorld world in Worlds.Values) world.Tick();
        }
    }

    static void Handle(GameConnection c, PacketId id, byte[] body)
    {
        var r = new SpanReader(body);
        string who = c.Player != null ? c.Player.Character.Name : c.AccountName.Length > 0 ? c.AccountName : $"connection {c.Id}";
        switch (id)
        {
            case PacketId.Hello:
            {
                string build = r.ReadUTF(); int gameId = r.ReadInt32(); string user = r.ReadUTF(); string password = r.ReadUTF(); r.ReadUTF();
                Console.WriteLine($"[game] {who}: Hello build {build} game {gameId} user {user}");
                if (!GameAccounts.TryLogin(user, password, out int accountId, out string accountName))
                {
                    Fail(c, 1, "Invalid account name or password.");
                    return;
                }
                c.AccountId = accountId;
                c.AccountName = accountName;
                Leave(c);
                c.PendingWorld = Worlds.ContainsKey(gameId) ? gameId : NexusId;
                GameWorld world = Worlds[c.PendingWorld];
                c.Send(PacketId.MapInfo, (ref SpanWriter w) =>
                {
                    w.Write(world.Width); w.Write(world.Height); w.WriteUTF(world.Name); w.WriteUTF(world.Name); w.Write(world.AllowTeleport);
                });
                return;
            }
            case PacketId.Create:
            {
                ushort classType = r.ReadUInt16(); ushort skin = r.ReadUInt16();
                Console.WriteLine($"[game] {who}: Create class {classType} skin {skin}");
                if (c.AccountId == 0) { Fail(c, 1, "Hello first."); return; }
                if (GameData.Find(classType) is not { Player: true } classDesc) { Fail(c, 2, $"Unknown class {classType}."); return; }
                GameCharacter character = GameAccounts.CreateCharacter(c.AccountId, classDesc, skin, out string error);
                if (character == null) { Fail(c, 3, error); return; }
                Enter(c, character);
                return;
            }
            case PacketId.Load:
            {
                int charId = r.ReadInt32();
                Console.WriteLine($"[game] {who}: Load character {charId}");
                if (c.AccountId == 0) { Fail(c, 1, "Hello first."); return; }
                GameCharacter character = GameAccounts.LoadCharacter(c.AccountId, charId, out string error);
                if (character == null) { Fail(c, 4, error); return; }
                Enter(c, character);
                return;
            }
            case PacketId.Move:
            {
                float x = r.ReadSingle(), y = r.ReadSingle(); ushort radius = r.ReadUInt16();
                if (c.Player?.World is not { } world) return;
                c.Player.X = Math.Clamp(x, 0, world.Width);
                c.Player.Y = Math.Clamp(y, 0, world.Height);
                Console.WriteLine($"[game] {who}: Move to {c.Player.X:0.00},{c.Player.Y:0.00} (radius {radius})");
                // Stepping onto a realm portal goes to its world.
                GameEntity portal = world.Entities.Values.FirstOrDefault(e => world.Portals.ContainsKey(e.Type) && MathF.Abs(e.X - x) < 0.7f && MathF.Abs(e.Y - y) < 0.7f);
                if (portal != null && !c.Player.Dead) ChangeWorld(c.Player, world.Portals[portal.Type]);
                return;
            }
            case PacketId.PlayerShoot:
            {
                float angle = r.ReadSingle(); byte volleys = r.ReadByte(); ushort bullet = r.ReadUInt16();
                Console.WriteLine($"[game] {who}: PlayerShoot angle {angle:0.00} volleys {volleys} bullet {bullet}");
                if (c.Player is { Dead: false, World: { } world }) world.PlayerShoot(c.Player, angle, volleys, bullet);
                return;
            }
            case PacketId.PlayerText:
            {
                string text = r.ReadUTF();
                Console.WriteLine($"[game] {who}: PlayerText \"{text}\"");
                if (c.Player != null && !string.IsNullOrWhiteSpace(text)) GameCommands.Handle(c.Player, text.Trim());
                return;
            }
            case PacketId.Teleport:
            {
                int objectId = r.ReadInt32();
                Console.WriteLine($"[game] {who}: Teleport to #{objectId}");
                if (c.Player?.World?.Entities.GetValueOrDefault(objectId) is GamePlayer target) TeleportTo(c.Player, target);
                else c.Text("That player is not in this world.");
                return;
            }
            case PacketId.UseItem:
            {
                int time = r.ReadInt32(); int owner = r.ReadInt32(); byte slot = r.ReadByte(); ushort type = r.ReadUInt16();
                float x = r.ReadSingle(), y = r.ReadSingle(); byte useType = r.ReadByte();
                Console.WriteLine($"[game] {who}: UseItem slot {slot} type {type} use {useType} at {x:0.0},{y:0.0}");
                if (c.Player is not { World: { } world }) return;
                if (slot == 1) world.UseAbility(c.Player, type, x, y);
                else if (owner == c.Player.Id) GameItems.Use(c.Player, slot, type);
                return;
            }
            case PacketId.InvSwap:
            {
                r.ReadInt32(); r.ReadSingle(); r.ReadSingle();
                int owner1 = r.ReadInt32(); byte slot1 = r.ReadByte(); ushort type1 = r.ReadUInt16();
                int owner2 = r.ReadInt32(); byte slot2 = r.ReadByte(); ushort type2 = r.ReadUInt16();
                Console.WriteLine($"[game] {who}: InvSwap #{owner1}/{slot1} ({type1}) <-> #{owner2}/{slot2} ({type2})");
                if (c.Player != null && !GameSocial.TrySwap(c.Player, owner1, slot1, owner2, slot2)
                    && !GameHud.TrySwap(c.Player, owner1, slot1, owner2, slot2)) GameItems.Swap(c.Player, slot1, slot2);
                return;
            }
            default:
                Console.WriteLine($"[game] {who}: {id} ({body.Length} bytes)");
                GameCommands.Other(c, id, body);
                return;
        }
    }

    static void Fail(GameConnection c, int code, string message)
    {
        Console.WriteLine($"[game] connection {c.Id}: Failure {code} \"{message}\"");
        c.Send(PacketId.Failure, (ref SpanWriter w) => { w.Write(code); w.WriteUTF(message); });
    }

    static void Enter(GameConnection c, GameCharacter character)
    {
        GameWorld world = Worlds[c.PendingWorld];
        var player = new GamePlayer { Connection = c, Character = character, Type = character.ObjectType, MaxHp = character.MaxHp, Hp = character.Hp, Defense = character.Defense };
        player.Desc = GameData.Find(character.ObjectType);
        world.AddPlayer(player);
        c.Player = player;
        c.Send(PacketId.CreateSuccess, (ref SpanWriter w) => { w.Write(player.Id); w.Write(character.Id); });
        Console.WriteLine($"[game] {character.Name} (character {character.Id}) entered {world.Name} as #{player.Id} at {player.X:0.0},{player.Y:0.0}");
        world.SendTick(player);
        GameSocial.SendStorage(player);
        world.SendRoster();
        CountPlayers();
        world.Broadcast(GameWire.Frame(PacketId.Text, (ref SpanWriter w) =>
        {
            w.WriteUTF(""); w.Write(-1); w.Write(-1); w.Write((byte)0); w.WriteUTF(""); w.WriteUTF($"{character.Name} has joined {world.Name}.");
        }));
    }

    /// <summary>Takes the connection's player out of its world and saves the character.</summary>
    static void Leave(GameConnection c)
    {
        if (c.Player == null) return;
        GamePlayer player = c.Player;
        c.Player = null;
        GameWorld world = player.World;
        world?.RemovePlayer(player);
        world?.SendRoster();
        if (!player.Dead) GameAccounts.SaveCharacter(c.AccountId, player.Character);
        CountPlayers();
    }

    static void CountPlayers() => GameAccounts.SetPlayers(_port, Connections.Count(c => c.Player != null));

    public static void TeleportTo(GamePlayer player, GamePlayer target)
    {
        if (player.World != target.World || player == target) return;
        (player.X, player.Y) = (target.X, target.Y);
        player.World.Broadcast(GameWire.Frame(PacketId.Goto, (ref SpanWriter w) => { w.Write(player.Id); w.Write(player.X); w.Write(player.Y); }));
        // The client's PlayerTeleportStatus reads cooldown and firing protection from this line.
        player.Connection.Text($"__player_teleport__|{player.Id}|5000|1500");
        Console.WriteLine($"[game] {player.Character.Name} teleported to {target.Character.Name}");
    }

    /// <summary>Sends the player to another world: the client answers Reconnect with a new Hello.</summary>
    public static void ChangeWorld(GamePlayer player, int worldId)
    {
        if (player.Leaving) return;
        player.Leaving = true;
        Console.WriteLine($"[game] {player.Character.Name}: Reconnect to {Worlds[worldId].Name} ({worldId})");
        player.Connection.Send(PacketId.Reconnect, (ref SpanWriter w) => w.Write(worldId));
    }

    public static GameWorld FindWorld(string name) => Worlds.Values.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<GamePlayer> AllPlayers() => Connections.Select(c => c.Player).Where(p => p != null);

    public static GamePlayer FindPlayer(string name) =>
        Connections.Select(c => c.Player).FirstOrDefault(p => p != null && string.Equals(p.Character.Name, name, StringComparison.OrdinalIgnoreCase));

    public static void Die(GamePlayer player, string killer)
    {
        player.Dead = true;
        GameCharacter c = player.Character;
        string summaryJson = GameAccounts.RecordDeath(player.Connection.AccountId, c, killer);
        Console.WriteLine($"[game] {c.Name} (character {c.Id}) killed by {killer}, base fame {c.Fame}");
        player.Connection.Send(PacketId.Death, (ref SpanWriter w) =>
        {
            w.Write(player.Connection.AccountId); w.Write(c.Id); w.WriteUTF(killer);
            w.Write(c.ObjectType); w.Write((ushort)c.Level); w.Write((uint)c.Fame); w.Write((uint)c.Experience);
            foreach (int stat in new[] { c.MaxHp, c.MaxMp, c.Attack, c.Defense, c.Speed, c.Dexterity, c.Vitality, c.Wisdom }) w.Write((uint)stat);
            w.Write((ulong)c.Shots); w.Write((uint)c.ShotsHit);
            w.WriteUTF(summaryJson);
        });
        GameWorld world = player.World;
        world?.RemovePlayer(player);
        world?.SendRoster();
        player.Connection.Player = null;
        CountPlayers();
    }
}
