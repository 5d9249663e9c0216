/*
 * Stand-in game server: the game data it needs, read from the client's own data files. Object and
 * ground type ids come from the XML under src/Resources (found by walking up from the working and
 * program folders, or RENLALIO_DATA), and the Nexus from its bundled .jm map (zlib tile indexes
 * into a dictionary of ground and object ids). Nothing here is a fixed id.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;

namespace RenlaLio.StandIn;

sealed class GameObjectDesc
{
    public XElement Xml;
    public ushort Type;
    public string Id = "";
    public string DisplayName = "";
    public bool Enemy, Player, Static, Quest;
    public int MaxHp = 100, Defense, MaxMp = 100, Attack = 10, Speed = 10, Dexterity = 10, Vitality = 10, Wisdom = 10, Exp;
    public ushort[] Equipment = [];
    public int NumProjectiles = 1, MpCost, CooldownMs = 500;
    /// <summary>A class's gain per level for each stat element name (MaxHitPoints, Attack, ...).</summary>
    public Dictionary<string, (int Min, int Max)> LevelIncrease = new();
    public float ArcGap = 11.25f;
    /// <summary>Projectiles by id: speed in tiles per second (the XML gives tenths), lifetime, damage range.</summary>
    public Dictionary<byte, (float Speed, int LifetimeMs, int MinDamage, int MaxDamage)> Projectiles = new();
}

sealed class GameMapData
{
    public int Width, Height;
    public ushort[] Tiles = [];
    public List<(int X, int Y, ushort Type)> Objects = [];
    public List<(int X, int Y)> Spawns = [];
    /// <summary>Objects standing in a "Realm Portals" region: each leads to a world of its own.</summary>
    public List<ushort> RealmPortals = [];
}

static class GameData
{
    public static readonly Dictionary<ushort, GameObjectDesc> Objects = new();
    public static readonly Dictionary<string, ushort> ObjectIds = new(StringComparer.Ordinal);
    public static readonly Dictionary<string, ushort> GroundIds = new(StringComparer.Ordinal);
    public static string ResourceDir = "";

    public static void Load()
    {
        ResourceDir = FindResourceDir();
        if (ResourceDir == null)
        {
            Console.WriteLine("[game] no src/Resources found: no object or ground types known");
            return;
        }

        foreach (string file in Directory.EnumerateFiles(ResourceDir, "*.xml", SearchOption.AllDirectories))
        {
            XElement root;
            try { root = XElement.Load(file); }
            catch (Exception ex) { Console.WriteLine($"[game] skip {file}: {ex.Message}"); continue; }
            foreach (XElement obj in root.DescendantsAndSelf("Object")) AddObject(obj);
            foreach (XElement ground in root.DescendantsAndSelf("Ground"))
                if (TryType(ground, out ushort type)) GroundIds[(string)ground.Attribute("id") ?? ""] = type;
        }
        Console.WriteLine($"[game] data {ResourceDir}: {Objects.Count} objects, {GroundIds.Count} grounds");
    }

    static void AddObject(XElement obj)
    {
        if (!TryType(obj, out ushort type)) return;
        var desc = new GameObjectDesc
        {
            Xml = obj,
            Type = type,
            Id = (string)obj.Attribute("id") ?? "",
            Enemy = obj.Element("Enemy") != null,
            Player = (string)obj.Element("Class") == "Player",
            Static = obj.Element("Static") != null,
            Quest = obj.Element("Quest") != null,
        };
        desc.DisplayName = (string)obj.Element("DisplayId") ?? desc.Id;
        desc.MaxHp = Int(obj, "MaxHitPoints", desc.MaxHp);
        desc.Defense = Int(obj, "Defense", 0);
        desc.MaxMp = Int(obj, "MaxMagicPoints", desc.MaxMp);
        desc.Attack = Int(obj, "Attack", desc.Attack);
        desc.Speed = Int(obj, "Speed", desc.Speed);
        desc.Dexterity = Int(obj, "Dexterity", desc.Dexterity);
        desc.Vitality = Int(obj, "Vitality", desc.Vitality);
        desc.Wisdom = Int(obj, "Wisdom", desc.Wisdom);
        foreach (XElement increase in obj.Elements("LevelIncrease"))
            desc.LevelIncrease[increase.Value.Trim()] = ((int?)increase.Attribute("min") ?? 0, (int?)increase.Attribute("max") ?? 0);
        desc.Exp = Int(obj, "XpMult", 0);
        string equipment = (string)obj.Element("Equipment");
        if (!string.IsNullOrWhiteSpace(equipment))
            desc.Equipment = equipment.Split(',').Select(s => ParseUShort(s.Trim(), out ushort v) ? v : (ushort)0xFFFF).ToArray();
        desc.NumProjectiles = Int(obj, "NumProjectiles", 1);
        desc.ArcGap = float.TryParse((string)obj.Element("ArcGap"), System.Globalization.CultureInfo.InvariantCulture, out float gap) ? gap : 11.25f;
        desc.MpCost = Int(obj, "MpCost", 0);
        desc.CooldownMs = float.TryParse((string)obj.Element("Cooldown"), System.Globalization.CultureInfo.InvariantCulture, out float cooldown) ? (int)(cooldown * 1000) : 500;
        foreach (XElement projectile in obj.Elements("Projectile"))
        {
            byte id = byte.TryParse((string)projectile.Attribute("id"), out byte b) ? b : (byte)0;
            int damage = Int(projectile, "Damage", 0);
            desc.Projectiles[id] = (Int(projectile, "Speed", 100) / 10f, Int(projectile, "LifetimeMS", 500),
                damage > 0 ? damage : Int(projectile, "MinDamage", 10), damage > 0 ? damage : Int(projectile, "MaxDamage", 10));
        }
        Objects[type] = desc;
        ObjectIds[desc.Id] = type;
    }

    static int Int(XElement obj, string name, int fallback)
    {
        XElement element = obj.Element(name);
        // A class stat's text is its level-1 value (its cap is in the max attribute).
        return int.TryParse(element?.Value.Trim(), out int value) ? value : fallback;
    }

    static bool TryType(XElement element, out ushort type)
    {
        type = 0;
        return ParseUShort((string)element.Attribute("type"), out type);
    }

    static bool ParseUShort(string text, out ushort value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ushort.TryParse(text[2..], System.Globalization.NumberStyles.HexNumber, null, out value)
            : ushort.TryParse(text, out value);
    }

    static string FindResourceDir()
    {
        string env = Environment.GetEnvironmentVariable("RENLALIO_DATA");
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (DirectoryInfo dir = new(start); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "src", "Resources");
                if (Directory.Exists(candidate)) return candidate;
                // A build output folder holds a copy of the data as Resources beside the program.
                if (Directory.Exists(Path.Combine(dir.FullName, "Resources", "Xml"))) return Path.Combine(dir.FullName, "Resources");
            }
        }
        return null;
    }

    public static GameObjectDesc Find(ushort type) => Objects.TryGetValue(type, out GameObjectDesc desc) ? desc : null;

    /// <summary>The objects that are items, with their XML.</summary>
    public static IEnumerable<GameObjectDesc> Items => Objects.Values.Where(o => o.Xml.Element("Item") != null);

    public static ushort TypeOf(string id) => ObjectIds.TryGetValue(id, out ushort type) ? type : (ushort)0;

    /// <summary>
    /// Reads the map a world config names (Config/World.json "Maps"), else World.jm.
    /// </summary>
    public static GameMapData LoadMap(string world)
    {
        if (ResourceDir == null) return null;
        string file = Directory.EnumerateFiles(ResourceDir, world + ".jm", SearchOption.AllDirectories).FirstOrDefault();
        string config = Directory.EnumerateFiles(ResourceDir, world + ".json", SearchOption.AllDirectories)
            .FirstOrDefault(path => Path.GetFileName(Path.GetDirectoryName(path)) == "Config");
        if (config != null)
        {
            try
            {
                using JsonDocument json = JsonDocument.Parse(File.ReadAllText(config));
                string named = json.RootElement.GetProperty("Maps").EnumerateArray().Select(e => e.GetString()).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                string path = named == null ? null : Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(config)), named);
                if (path != null && File.Exists(path)) file = path;
            }
            catch (Exception ex) { Console.WriteLine($"[game] bad config {config}: {ex.Message}"); }
        }
        if (file == null) return null;

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
        JsonElement root = doc.RootElement;
        var map = new GameMapData
        {
            Width = root.GetProperty("width").GetInt32(),
            Height = root.GetProperty("height").GetInt32(),
        };
        using var input = new MemoryStream(root.GetProperty("data").GetBytesFromBase64());
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        byte[] data = output.ToArray();
        JsonElement[] dict = root.GetProperty("dict").EnumerateArray().ToArray();
        map.Tiles = new ushort[map.Width * map.Height];
        for (int i = 0; i < map.Tiles.Length; i++)
        {
            JsonElement entry = dict[(data[i * 2] << 8) | data[i * 2 + 1]];
            int x = i % map.Width, y = i / map.Width;
            map.Tiles[i] = entry.TryGetProperty("ground", out JsonElement ground) && ground.ValueKind == JsonValueKind.String
                && GroundIds.TryGetValue(ground.GetString(), out ushort tile) ? tile : (ushort)0xFF;
            if (entry.TryGetProperty("objs", out JsonElement objs) && objs.ValueKind == JsonValueKind.Array)
                foreach (JsonElement obj in objs.EnumerateArray())
                    if (ObjectIds.TryGetValue(obj.GetProperty("id").GetString() ?? "", out ushort type))
                        map.Objects.Add((x, y, type));
            string[] regionIds = entry.TryGetProperty("regions", out JsonElement regions) && regions.ValueKind == JsonValueKind.Array
                ? regions.EnumerateArray().Select(r => r.GetProperty("id").GetString()).ToArray() : [];
            if (regionIds.Contains("Spawn"))
                map.Spawns.Add((x, y));
            if (regionIds.Contains("Realm Portals") && map.Objects.Count > 0 && map.Objects[^1].X == x && map.Objects[^1].Y == y)
                map.RealmPortals.Add(map.Objects[^1].Type);
        }
        Console.WriteLine($"[game] map {world} from {file}: {map.Width}x{map.Height}, {map.Objects.Count} objects, {map.Spawns.Count} spawns, {map.RealmPortals.Count} realm portals");
        return map;
    }
}
