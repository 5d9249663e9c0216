/*
 * Stand-in game server: raid and legion encounters. /raid opens a raid room in the player's world
 * (a lobby with a departure countdown; /raid normal, /raid hard and /raid start as the client's
 * hint names them) and /legion starts a legion assault. Each spawns a quest boss beside the
 * player; every world tick the encounter moves on from its own clock and the boss's state (intro,
 * boss fight with hazards and falling oxygen, the boss's death, victory) and everyone in the world
 * gets the snapshot line (#RAID| or #LEGION|) the client's encounter states parse. A ring of
 * sparks marks the boss as the fight begins, and each hazard strikes with a lightning bolt.
 */
using System.Text.Json;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;

namespace RenlaLio.StandIn;

static class GameEncounters
{
    sealed class Encounter
    {
        public bool Legion;
        public GameEnemy Boss;
        public string Stage = "";
        public double StageAt;
        public bool Hard;
        public bool StartNow;
    }

    const int RaidLobbyMs = 15000, RaidIntroMs = 4000, DeathMs = 3200, VictoryMs = 8000;
    const int LegionIntroMs = 14000, LegionAssaultMs = 8000, LegionAssaults = 3;
    static readonly Dictionary<int, Encounter> Encounters = new();

    /// <summary>
    /// Handles a slash command of this area; false when the command is not one of them.
    /// </summary>
    public static bool TryCommand(GamePlayer player, string command, string[] parts)
    {
        if (command is not ("/raid" or "/legion")) return false;
        GameWorld world = player.World;
        if (world == null) return true;
        string option = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
        Encounters.TryGetValue(world.Id, out Encounter running);
        if (command == "/raid" && running is { Legion: false } && option is "normal" or "hard" or "start")
        {
            if (running.Stage != "Lobby") { player.Connection.Text("The raid has already departed."); return true; }
            if (option == "start") running.StartNow = true;
            else running.Hard = option == "hard";
            player.Connection.Text(option == "start" ? "The raid departs." : $"Raid difficulty: {option.ToUpperInvariant()}.");
            Console.WriteLine($"[game] {world.Name}: raid {option}");
            return true;
        }
        if (running != null) { player.Connection.Text("An encounter is already running here."); return true; }

        // The boss is the first quest enemy of the data (any enemy without one), three tiles east.
        GameObjectDesc desc = GameData.Objects.Values.Where(o => o.Enemy).OrderBy(o => o.Quest ? 0 : 1).ThenBy(o => o.Type).FirstOrDefault();
        if (desc == null) { player.Connection.Text("No boss is known."); return true; }
        GameEnemy boss = world.SpawnEnemy(desc.Type, Math.Clamp(player.X + 3, 1, world.Width - 1), Math.Clamp(player.Y, 1, world.Height - 1));
        var encounter = new Encounter { Legion = command == "/legion", Boss = boss, Stage = command == "/legion" ? "Intro" : "Lobby", StageAt = world.Time };
        Encounters[world.Id] = encounter;
        Console.WriteLine($"[game] {world.Name}: {(encounter.Legion ? "legion" : "raid")} started by {player.Character.Name}, boss {desc.Id} #{boss.Id}");
        // Opening the room is a confirmed action: its sound receipt goes to the opener.
        player.Connection.Receipt("portal-open");
        Tick(world);
        return true;
    }

    /// <summary>
    /// Moves the world's encounter on and sends its snapshot to everyone in the world.
    /// </summary>
    public static void Tick(GameWorld world)
    {
        if (!Encounters.TryGetValue(world.Id, out Encounter e)) return;
        double now = world.Time;
        bool bossAlive = world.Entities.ContainsKey(e.Boss.Id);
        string before = e.Stage;
        if (e.Legion)
        {
            if (e.Stage == "Intro" && now - e.StageAt >= LegionIntroMs) Next(e, "Fight", now);
            if (e.Stage == "Fight" && (now - e.StageAt >= LegionAssaultMs * LegionAssaults || e.Boss.Hp * 2 <= e.Boss.MaxHp)) Next(e, "Duel", now);
            if (e.Stage is "Fight" or "Duel" && !bossAlive) Next(e, "Death", now);
        }
        else
        {
            if (e.Stage == "Lobby" && (e.StartNow || now - e.StageAt >= RaidLobbyMs)) Next(e, "Intro", now);
            if (e.Stage == "Intro" && now - e.StageAt >= RaidIntroMs) Next(e, "Boss", now);
            if (e.Stage == "Boss" && !bossAlive) Next(e, "Death", now);
        }
        if (e.Stage == "Death" && now - e.StageAt >= DeathMs) Next(e, "Victory", now);
        if (e.Stage != before) Console.WriteLine($"[game] {world.Name}: {(e.Legion ? "legion" : "raid")} {before} -> {e.Stage}");
        if (e.Stage != before && e.Stage is "Boss" or "Duel")
            Effect(world, RingEffectType, e.Boss.Id, e.Boss.X, e.Boss.Y, 3, 0, 0xFFD060);
        if (e.Stage == "Boss")
            for (int i = 0; i < 3; i++)
                if (Hazard(world, e, i, (int)(now - e.StageAt)) is { StartsInMs: >= 0 and < GameWorld.TickMs } strike)
                    Effect(world, LightningEffectType, e.Boss.Id, e.Boss.X, e.Boss.Y, strike.X, strike.Y, 0xB9E7FF);
        if (e.Stage == "Victory" && now - e.StageAt >= VictoryMs)
        {
            Encounters.Remove(world.Id);
            Console.WriteLine($"[game] {world.Name}: {(e.Legion ? "legion" : "raid")} ended");
            return;
        }

        string text = e.Legion ? "#LEGION|" + JsonSerializer.Serialize(LegionSnapshot(e, now)) : "#RAID|" + JsonSerializer.Serialize(RaidSnapshot(world, e, now));
        foreach (GamePlayer player in world.Players.ToArray()) player.Connection.Text(text);
    }

    /// <summary>The world's encounter ends when it empties.</summary>
    public static void Left(GameWorld world)
    {
        if (world.Players.Count == 0 && Encounters.Remove(world.Id)) Console.WriteLine($"[game] {world.Name}: encounter ended, nobody left");
    }

    // The client's ShowEffect kinds after its ability visuals.
    const byte LightningEffectType = 11, RingEffectType = 12;

    static void Effect(GameWorld world, byte type, int targetId, float x1, float y1, float x2, float y2, int color) =>
        world.Broadcast(GameWire.Frame(PacketId.ShowEffect, (ref SpanWriter w) =>
        {
            w.Write(type); w.Write(targetId); w.Write(x1); w.Write(y1); w.Write(x2); w.Write(y2); w.Write(color);
        }));

    /// <summary>
    /// In the fight three circles take turns round the boss, each warned 1 s before it strikes
    /// for 1.5 s; a circle keeps the place of its turn until its strike ends.
    /// </summary>
    static (float X, float Y, float Angle, int StartsInMs) Hazard(GameWorld world, Encounter e, int i, int inStage)
    {
        const int cycle = 4500, strike = 1500;
        // Time to the circle's next strike, or since the start of the strike under way (negative).
        int starts = (i * strike - inStage % cycle + cycle) % cycle;
        if (starts > cycle - strike) starts -= cycle;
        float angle = i * MathF.Tau / 3 + (inStage + starts) / 4000f;
        return (Math.Clamp(e.Boss.X + MathF.Cos(angle) * 3, 0, world.Width), Math.Clamp(e.Boss.Y + MathF.Sin(angle) * 3, 0, world.Height), angle, starts);
    }

    static void Next(Encounter e, string stage, double now)
    {
        e.Stage = stage;
        e.StageAt = now;
    }

    static object RaidSnapshot(GameWorld world, Encounter e, double now)
    {
        int inStage = (int)(now - e.StageAt);
        GameEnemy boss = e.Boss;
        string bossName = boss.Desc?.DisplayName is { Length: > 0 } name ? name : boss.Desc?.Id ?? "Boss";
        // In the fight oxygen falls by 2% a second (3% in hard mode).
        var hazards = new List<object>();
        int oxygen = -1;
        if (e.Stage == "Boss")
        {
            for (int i = 0; i < 3; i++)
            {
                var (x, y, angle, starts) = Hazard(world, e, i, inStage);
                hazards.Add(new
                {
                    X = x, Y = y, Angle = angle, AngularSpeed = 0f, Shape = 0, Radius = 1.5f, InnerRadius = 0f,
                    StartsInMs = starts, EndsInMs = starts + 1500, WarningDurationMs = 1000, DrawingMs = 500, Harmless = false
                });
            }
            oxygen = Math.Max(0, 100 - inStage / 1000 * (e.Hard ? 3 : 2));
        }
        return new
        {
            Chapter = "Chapter 1", Room = 1, Rooms = 3, Act = 1,
            Mechanic = e.Stage == "Boss" ? "Step out of the marked circles." : "Defeat the guardian of the room.",
            Name = $"{world.Name} Vault", Stage = e.Stage,
            IntroElapsedMs = e.Stage == "Intro" ? inStage : 0, IntroDurationMs = RaidIntroMs,
            Standalone = false, Campaign = true, SilkThread = false, SpiderSilk = false,
            CampaignCue = 0, TrioPose = 0, TrioPhaseMs = 0L, PhaseIndex = e.Stage == "Boss" && boss.Hp * 2 <= boss.MaxHp ? 1 : 0,
            DeathElapsedMs = e.Stage == "Death" ? inStage : 0,
            DepartureInMs = e.Stage == "Lobby" ? Math.Max(0, RaidLobbyMs - inStage) : 0,
            BossX = boss.X, BossY = boss.Y, BossId = boss.Id, Boss = bossName,
            Dialogue = $"{bossName}: Who disturbs my vault?", BossLift = 0f,
            CenterX = boss.HomeX, CenterY = boss.HomeY, ArenaRadius = 12f,
            Hp = Math.Max(0, boss.Hp), MaxHp = boss.MaxHp, Oxygen = oxygen,
            Objective = e.Stage switch
            {
                "Lobby" => "Gather at the vault gate.",
                "Victory" => $"Room cleared: {bossName} is defeated.",
                _ => $"Defeat {bossName}."
            },
            Phase = e.Stage == "Victory" ? "Victory" : boss.Hp * 2 <= boss.MaxHp ? "Phase 2" : "Phase 1",
            Seals = 0, HardMode = e.Hard, Wards = 0, Wing = 0,
            Hazards = hazards, Actors = Array.Empty<object>()
        };
    }

    static object LegionSnapshot(Encounter e, double now)
    {
        int inStage = (int)(now - e.StageAt);
        GameEnemy boss = e.Boss;
        int assault = e.Stage == "Fight" ? Math.Min(LegionAssaults, inStage / LegionAssaultMs + 1) : e.Stage == "Intro" ? 0 : LegionAssaults;
        return new
        {
            e.Stage, Phase = e.Stage == "Duel" ? "Duel" : $"Assault {assault}",
            ElapsedMs = e.Stage == "Fight" ? inStage : 0,
            IntroElapsedMs = e.Stage == "Intro" ? inStage : LegionIntroMs,
            DeathElapsedMs = e.Stage == "Death" ? Math.Min(DeathMs, inStage) : 0,
            BossId = boss.Id, GateMask = e.Stage is "Fight" or "Duel" ? 0xF : 0,
            // The warning circle sits on the boss while it fights.
            WarningX = Math.Clamp(boss.X, 0, 64), WarningY = Math.Clamp(boss.Y, 0, 64), WarningRadius = e.Stage is "Fight" or "Duel" ? 2.5f : 0f,
            BossX = Math.Clamp(boss.X, 0, 64), BossY = Math.Clamp(boss.Y, 0, 64),
            Assault = assault, Assaults = LegionAssaults,
            Remaining = e.Stage == "Fight" ? Math.Max(0, LegionAssaultMs - inStage % LegionAssaultMs) : 0,
            Swords = Array.Empty<object>(), Spears = Array.Empty<object>()
        };
    }
}
