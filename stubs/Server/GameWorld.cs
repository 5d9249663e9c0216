/*
 * Stand-in game server: one world instance. It holds the map, its objects, players, enemies and
 * projectiles; every tick it moves enemies, lets them shoot at players in worlds that allow it,
 * moves projectiles, applies hits and deaths, and sends each player the new and removed objects
 * (Update) and the current positions and stats (NewTick). All of it is computed from this state.
 */
using RenlaLio.Networking;
using RenlaLio.Networking.Enums;
using RenlaLio.Networking.Packets;

namespace RenlaLio.StandIn;

class GameEntity
{
    public int Id;
    public ushort Type;
    public float X, Y;
    public int Hp, MaxHp, Defense;
    public GameObjectDesc Desc;

    public virtual List<GameStat> Stats() =>
    [
        new() { Type = StatsType.MaximumHp, Value = MaxHp },
        new() { Type = StatsType.Hp, Value = Hp },
        new() { Type = StatsType.Size, Value = 100 },
    ];
}

sealed class GameEnemy : GameEntity
{
    public float HomeX, HomeY;
    public double NextShotAt, NextTurnAt;
    public int Shots;
    public float Heading;
}

sealed class GameProjectile
{
    public ushort BulletId;
    public int OwnerId;
    public bool Hostile;
    public float X, Y, Angle, Speed;
    public double EndsAt;
    public int Damage;
}

sealed class GameWorld
{
    public const int TickMs = 200;
    public readonly int Id;
    public readonly string Name;
    public readonly int Width, Height;
    public readonly ushort[] Tiles;
    public readonly bool EnemiesShoot;
    public readonly bool AllowTeleport;
    public readonly Dictionary<int, GameEntity> Entities = new();
    public readonly List<GamePlayer> Players = [];
    readonly List<GameProjectile> _projectiles = [];
    readonly List<(int X, int Y)> _spawns;
    readonly List<(ushort Type, float X, float Y, double At)> _respawns = [];
    readonly Random _random;
    int _tickId;
    double _time;
    public double Time => _time;

    /// <summary>Realm portal object types of this world and the world each leads to.</summary>
    public readonly Dictionary<ushort, int> Portals = new();

    public GameWorld(int id, string name, GameMapData map, bool enemiesShoot, int enemyCount, float enemyDistance, Func<GameObjectDesc, bool> enemyFilter)
    {
        Id = id;
        Name = name;
        EnemiesShoot = enemiesShoot;
        AllowTeleport = true;
        _random = new Random(id);
        if (map == null)
        {
            // No bundled map: an open square of the first ground type, walled by nothing.
            map = new GameMapData { Width = 32, Height = 32 };
            ushort ground = GameData.GroundIds.Values.DefaultIfEmpty((ushort)0).Min();
            map.Tiles = Enumerable.Repeat(ground, map.Width * map.Height).ToArray();
        }
        Width = map.Width;
        Height = map.Height;
        Tiles = map.Tiles;
        _spawns = map.Spawns.Count > 0 ? map.Spawns : [(Width / 2, Height / 2)];
        foreach ((int x, int y, ushort type) in map.Objects)
            Add(new GameEntity { Type = type, X = x + 0.5f, Y = y + 0.5f }, GameData.Find(type));

        GameObjectDesc[] kinds = GameData.Objects.Values.Where(o => o.Enemy && enemyFilter(o)).OrderBy(o => o.Type).ToArray();
        for (int i = 0; i < enemyCount && kinds.Length > 0; i++)
        {
            (int sx, int sy) = _spawns[0];
            float angle = i * MathF.Tau / enemyCount;
            SpawnEnemy(kinds[i % kinds.Length].Type, Math.Clamp(sx + 0.5f + MathF.Cos(angle) * enemyDistance, 1, Width - 1), Math.Clamp(sy + 0.5f + MathF.Sin(angle) * enemyDistance, 1, Height - 1));
        }
    }

    public (float X, float Y) Spawn()
    {
        (int x, int y) = _spawns[_random.Next(_spawns.Count)];
        return (x + 0.5f, y + 0.5f);
    }

    void Add(GameEntity entity, GameObjectDesc desc)
    {
        entity.Id = GameServer.NextObjectId();
        entity.Desc = desc;
        if (desc != null && entity.MaxHp == 0)
        {
            entity.MaxHp = entity.Hp = desc.MaxHp;
            entity.Defense = desc.Defense;
        }
        Entities[entity.Id] = entity;
    }

    public GameEnemy SpawnEnemy(ushort type, float x, float y)
    {
        var enemy = new GameEnemy { Type = type, X = x, Y = y, HomeX = x, HomeY = y };
        Add(enemy, GameData.Find(type));
        enemy.NextShotAt = _time + 1000 + _random.Next(1000);
        return enemy;
    }

    public void AddPlayer(GamePlayer player)
    {
        (player.X, player.Y) = Spawn();
        player.World = this;
        player.Id = GameServer.NextObjectId();
        player.Known.Clear();
        Entities[player.Id] = player;
        Players.Add(player);
    }

    public void RemovePlayer(GamePlayer player)
    {
        Entities.Remove(player.Id);
        Players.Remove(player);
        player.World = null;
        GameEncounters.Left(this);
    }

    int _rosterRevision;

    /// <summary>
    /// Tells everyone here who is in the world, in the roster line the client's nearby-players
    /// list reads (its revision grows with each change).
    /// </summary>
    public void SendRoster()
    {
        var roster = new
        {
            WorldName = Name,
            WorldId = Id,
            Revision = ++_rosterRevision,
            Members = Players.Select(p => new
            {
                ObjectId = p.Id, AccountId = p.Connection.AccountId, Name = p.Character.Name, ClassType = p.Character.ObjectType,
                Skin = (ushort)p.Character.Skin, Level = p.Character.Level, Guild = p.Character.Guild, GuildRank = p.Character.GuildRank
            }).ToArray()
        };
        string text = "__route_players__|" + System.Text.Json.JsonSerializer.Serialize(roster);
        foreach (GamePlayer player in Players.ToArray()) player.Connection.Text(text);
    }

    public GamePlayer FindPlayer(string name) =>
        Players.FirstOrDefault(p => string.Equals(p.Character.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Broadcast(byte[] frame)
    {
        foreach (GamePlayer player in Players.ToArray()) player.Connection.Send(frame);
    }

    /// <summary>
    /// A volley from the player's weapon: its NumProjectiles shots spread by ArcGap around the
    /// angle, as the client fires them. The other players are told; the shooter drew its own.
    /// </summary>
    public void PlayerShoot(GamePlayer player, float angle, int volleys, ushort firstBulletId)
    {
        GameObjectDesc weaponDesc = GameData.Find((ushort)player.Character.Weapon);
        // The weapon's first projectile from the XML; without one a plain shot of 12 tiles/s for 750 ms.
        var shot = weaponDesc?.Projectiles.GetValueOrDefault((byte)0) is { Speed: > 0 } weapon
            ? weapon : (Speed: 12f, LifetimeMs: 750, MinDamage: 15, MaxDamage: 25);
        int count = Math.Max(1, weaponDesc?.NumProjectiles ?? 1) * Math.Max(1, volleys);
        float gap = (weaponDesc?.ArcGap ?? 11.25f) * MathF.PI / 180f;
        float first = angle - gap * (count - 1) / 2f;
        for (int i = 0; i < count; i++)
        {
            // Attack scales the weapon's damage: 25 attack adds 50%.
            int damage = _random.Next(shot.MinDamage, shot.MaxDamage + 1) * (50 + player.Character.Attack) / 50;
            var projectile = new GameProjectile
            {
                BulletId = (ushort)(firstBulletId + i), OwnerId = player.Id, X = player.X, Y = player.Y,
                Angle = first + gap * i, Speed = shot.Speed, EndsAt = _time + shot.LifetimeMs, Damage = damage
            };
            _projectiles.Add(projectile);
            byte[] frame = GameWire.Frame(PacketId.ServerPlayerShoot, (ref SpanWriter w) =>
            {
                w.Write(projectile.BulletId); w.Write(player.Id); w.Write((ushort)player.Character.Weapon);
                w.Write(projectile.X); w.Write(projectile.Y); w.Write(projectile.Angle); w.Write((short)damage);
            });
            foreach (GamePlayer other in Players.Where(p => p != player).ToArray()) other.Connection.Send(frame);
        }
        player.Character.Shots += count;
    }

    /// <summary>
    /// The ability in slot 1: costs its MpCost, starts its cooldown (channel 0) and shows everyone
    /// the visual of its activate effect towards the target.
    /// </summary>
    public void UseAbility(GamePlayer player, ushort type, float x, float y)
    {
        GameCharacter c = player.Character;
        GameObjectDesc ability = GameData.Find(type);
        if (ability == null || c.Mp < ability.MpCost) return;
        c.Mp -= ability.MpCost;
        GameHud.AbilityUsed(this, player, type);
        player.Connection.Text($"__cooldown__|0|{ability.CooldownMs}|{ability.CooldownMs}");
        byte kind = VisualKind(ability);
        Console.WriteLine($"[game] {c.Name}: {ability.Id} shows visual kind {kind}");
        Broadcast(GameWire.Frame(PacketId.ShowEffect, (ref SpanWriter w) =>
        {
            w.Write(kind); w.Write(player.Id); w.Write(x); w.Write(y); w.Write(x); w.Write(y); w.Write(0xFFFFFF);
        }));
    }

    /// <summary>
    /// The client's AbilityVisualKind for the item's first activate effect that has one: a heal
    /// nova heals, a shot is a line, a bullet nova bursts and an aura inspires; else a nova.
    /// </summary>
    static byte VisualKind(GameObjectDesc item) => item.Xml.Elements("Activate").Select(activate => activate.Value.Trim() switch
    {
        "HealNova" => (byte)1, "Shoot" => (byte)2, "BulletNova" => (byte)7, "ConditionEffectAura" => (byte)9, _ => (byte)0
    }).FirstOrDefault(kind => kind != 0);

    public void Tick()
    {
        _time += TickMs;
        _tickId++;
        MoveEnemies();
        MoveProjectiles(TickMs);
        foreach ((ushort type, float x, float y, double at) in _respawns.Where(r => r.At <= _time).ToArray())
        {
            _respawns.Remove((type, x, y, at));
            SpawnEnemy(type, x, y);
        }
        foreach (GamePlayer player in Players.ToArray()) SendTick(player);
        GameEncounters.Tick(this);
        GameHud.Tick(this);
    }

    void MoveEnemies()
    {
        foreach (GameEnemy enemy in Entities.Values.OfType<GameEnemy>().ToArray())
        {
            if (enemy.Desc?.Static == true)
            {
                // Static enemies stay put.
            }
            else if (_time >= enemy.NextTurnAt)
            {
                enemy.Heading = (float)(_random.NextDouble() * MathF.Tau);
                enemy.NextTurnAt = _time + 1500;
            }
            float step = enemy.Desc?.Static == true ? 0 : 1.2f * TickMs / 1000f;
            float nx = enemy.X + MathF.Cos(enemy.Heading) * step, ny = enemy.Y + MathF.Sin(enemy.Heading) * step;
            // Enemies wander within three tiles of where they appeared.
            if (MathF.Abs(nx - enemy.HomeX) < 3 && MathF.Abs(ny - enemy.HomeY) < 3) (enemy.X, enemy.Y) = (nx, ny);
            else enemy.Heading += MathF.PI;

            if (!EnemiesShoot || _time < enemy.NextShotAt || enemy.Desc?.Projectiles.Count == 0) continue;
            GamePlayer target = Players.Where(p => !p.Dead && Distance(p, enemy) < 7).OrderBy(p => Distance(p, enemy)).FirstOrDefault();
            if (target == null) continue;
            enemy.NextShotAt = _time + 2000;
            float angle = MathF.Atan2(target.Y - enemy.Y, target.X - enemy.X);
            // The enemy's first projectile from the XML; without one a plain shot of 7 tiles/s for 1.5 s.
            // One of the enemy's projectiles from the XML, in turn; without any a plain shot of 7 tiles/s for 1.5 s.
            byte bulletType = enemy.Desc == null ? (byte)0 : enemy.Desc.Projectiles.Keys.OrderBy(k => k).ElementAtOrDefault(enemy.Shots++ % Math.Max(1, enemy.Desc.Projectiles.Count));
            var shot = enemy.Desc?.Projectiles.GetValueOrDefault(bulletType) is { Speed: > 0 } own
                ? own : (Speed: 7f, LifetimeMs: 1500, MinDamage: 15 + enemy.MaxHp / 50, MaxDamage: 15 + enemy.MaxHp / 50);
            int damage = _random.Next(shot.MinDamage, shot.MaxDamage + 1);
            var projectile = new GameProjectile
            {
                BulletId = (ushort)_random.Next(ushort.MaxValue), OwnerId = enemy.Id, Hostile = true, X = enemy.X, Y = enemy.Y,
                Angle = angle, Speed = shot.Speed, EndsAt = _time + shot.LifetimeMs, Damage = damage
            };
            _projectiles.Add(projectile);
            Broadcast(GameWire.Frame(PacketId.EnemyShoot, (ref SpanWriter w) =>
            {
                w.Write(projectile.BulletId); w.Write(enemy.Id); w.Write(bulletType);
                w.Write(projectile.X); w.Write(projectile.Y); w.Write(angle); w.Write((short)damage);
                w.Write((byte)1); w.Write(0f);
            }));
        }
    }

    static float Distance(GameEntity a, GameEntity b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    void MoveProjectiles(int ms)
    {
        // Projectiles move in small steps so a fast one cannot pass through a target between ticks.
        const int stepMs = 25;
        for (int t = 0; t < ms; t += stepMs)
        {
            foreach (GameProjectile p in _projectiles.ToArray())
            {
                p.X += MathF.Cos(p.Angle) * p.Speed * stepMs / 1000f;
                p.Y += MathF.Sin(p.Angle) * p.Speed * stepMs / 1000f;
                if (_time - ms + t >= p.EndsAt || p.X < 0 || p.Y < 0 || p.X >= Width || p.Y >= Height)
                {
                    _projectiles.Remove(p);
                    continue;
                }
                GameEntity hit = p.Hostile
                    ? Players.FirstOrDefault(pl => !pl.Dead && Near(pl, p))
                    : Entities.Values.OfType<GameEnemy>().FirstOrDefault(e => Near(e, p));
                if (hit == null) continue;
                _projectiles.Remove(p);
                Hit(hit, p);
            }
        }
    }

    static bool Near(GameEntity entity, GameProjectile p) => MathF.Abs(entity.X - p.X) < 0.6f && MathF.Abs(entity.Y - p.Y) < 0.6f;

    void Hit(GameEntity target, GameProjectile p)
    {
        // Defence takes off its value but never more than 85% of the damage.
        int damage = Math.Max(p.Damage - target.Defense, (int)Math.Ceiling(p.Damage * 0.15));
        target.Hp = Math.Max(0, target.Hp - damage);
        bool kill = target.Hp == 0;
        Broadcast(GameWire.Frame(PacketId.Damage, (ref SpanWriter w) =>
        {
            w.Write(target.Id); w.Write(damage); w.Write(kill); w.Write(p.BulletId); w.Write(p.OwnerId);
        }));

        if (target is GamePlayer player)
        {
            player.Character.Hp = target.Hp;
            Console.WriteLine($"[game] {player.Character.Name} hit for {damage} by #{p.OwnerId}, hp {target.Hp}/{target.MaxHp}");
            if (kill)
            {
                string killer = Entities.TryGetValue(p.OwnerId, out GameEntity owner) ? owner.Desc?.DisplayName ?? $"#{owner.Type}" : "Unknown";
                GameServer.Die(player, killer);
            }
            return;
        }

        GamePlayer shooter = Entities.TryGetValue(p.OwnerId, out GameEntity s) ? s as GamePlayer : null;
        if (shooter != null) shooter.Character.ShotsHit++;
        GameHud.EnemyHit(this, target, shooter, damage);
        Console.WriteLine($"[game] {target.Desc?.Id ?? target.Type.ToString()} #{target.Id} hit for {damage}, hp {target.Hp}/{target.MaxHp}");
        if (!kill) return;
        Entities.Remove(target.Id);
        GameHud.EnemyDied(this, target, shooter);
        _respawns.Add((target.Type, ((GameEnemy)target).HomeX, ((GameEnemy)target).HomeY, _time + 15000));
        if (shooter != null)
        {
            shooter.Character.Kills++;
            GameProgress.Defeated(shooter, target);
            shooter.GainExperience(Math.Max(10, target.MaxHp / 10));
        }
        Console.WriteLine($"[game] {target.Desc?.Id ?? target.Type.ToString()} #{target.Id} died");
    }

    /// <summary>
    /// Sends new and removed objects (Update), then every object's position and stats (NewTick).
    /// The first Update after entering also carries the whole map.
    /// </summary>
    public void SendTick(GamePlayer player)
    {
        bool first = player.Known.Count == 0;
        GameEntity[] added = Entities.Values.Where(e => !player.Known.Contains(e.Id)).ToArray();
        int[] removed = player.Known.Where(id => !Entities.ContainsKey(id)).ToArray();
        if (first || added.Length > 0 || removed.Length > 0)
        {
            player.Connection.Send(GameWire.Frame(PacketId.Update, (ref SpanWriter w) =>
            {
                w.Write(first ? Width * Height : 0);
                if (first)
                    for (int i = 0; i < Tiles.Length; i++) { w.Write((short)(i % Width)); w.Write((short)(i / Width)); w.Write(Tiles[i]); }
                w.Write(added.Length);
                foreach (GameEntity e in added) { w.Write(e.Type); GameWire.WriteStatus(ref w, e.Id, e.X, e.Y, e.Stats()); }
                w.Write(removed.Length);
                foreach (int id in removed) w.Write(id);
            }));
            foreach (GameEntity e in added) player.Known.Add(e.Id);
            foreach (int id in removed) player.Known.Remove(id);
        }

        GameEntity[] moving = Entities.Values.Where(e => e is GameEnemy or GamePlayer or GameLootBag).ToArray();
        player.Connection.Send(GameWire.Frame(PacketId.NewTick, (ref SpanWriter w) =>
        {
            w.Write(_tickId); w.Write(TickMs);
            w.Write(moving.Length);
            foreach (GameEntity e in moving) GameWire.WriteStatus(ref w, e.Id, e.X, e.Y, e.Stats());
        }));
    }
}
