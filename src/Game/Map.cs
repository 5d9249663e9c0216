/*
 * The world the client is in. MapInfo starts a world (Init), which clears everything of the old
 * one and asks the server for the character (Load, or Create for a new one); CreateSuccess names
 * the local player, Update adds and removes objects and tiles, NewTick moves them and sets their
 * stats. Each frame the game screen calls Update (objects, shots, effects, camera) and Draw (the
 * vertex list the renderers fill; the engine stand-in draws nothing).
 */
using Alloy.Common;
using OpenTK.Mathematics;
using RenlaLio.AppEngine;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Components;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.ParticleEffects;
using RenlaLio.Rendering;
using RenlaLio.Rendering.Types;
using RenlaLio.Rendering.VertexData;
using RenlaLio.State;

namespace RenlaLio.Game;

public static class Map
{
    public static readonly Dictionary<int, Entity> Entities = [];
    /// <summary>
    /// Objects that left the view; one that comes back keeps its state.
    /// </summary>
    public static readonly Dictionary<int, Entity> EntityStorage = [];
    /// <summary>
    /// Loot containers in view, which the loot preview reads.
    /// </summary>
    public static readonly Dictionary<int, Entity> InteractiveObjects = [];
    private static readonly Dictionary<int, Player> PlayerObjects = [];
    public static IReadOnlyDictionary<int, Player> Players => PlayerObjects;
    public static readonly List<Projectile> Projectiles = [];
    private static readonly List<ParticleEffect> ParticleEffects = [];
    /// <summary>
    /// The particles of this frame; effects add them during Update.
    /// </summary>
    public static readonly List<ParticleData> Particles = [];
    public static readonly List<VertexObject> Vertices = [];

    public static readonly PlayerArrivalState PlayerArrival = new();
    public static readonly WorldSceneReadiness SceneReadiness = new();
    public static readonly Signal<Player> OnPlayerUpdate = new();

    public static GameSprite GameSprite;
    public static Player LocalPlayer;
    public static int LocalPlayerId = -1;
    public static string Name = "";
    public static string DisplayName = "";
    public static int Width;
    public static int Height;
    public static bool AllowPlayerTeleport;
    /// <summary>
    /// Ground tile types, Width by Height; 0xFFFF where the server sent none.
    /// </summary>
    public static ushort[] Tiles = [];
    /// <summary>
    /// The ground tiles the server sent, each drawn by its own TypeGroundObject.
    /// </summary>
    private static readonly Dictionary<int, Entity> TileObjects = [];
    /// <summary>
    /// Tiles farther than this from the camera are not drawn.
    /// </summary>
    private const float TileDrawRadius = 20f;
    public static GameTime LastGameTime = new();

    /// <summary>
    /// Starts a world from MapInfo: resets the old world's objects and the encounter, roster and
    /// teleport states, then asks for the character.
    /// </summary>
    public static void Init(string name, string displayName, int width, int height, bool allowPlayerTeleport)
    {
        Clear();
        Name = name ?? "";
        DisplayName = displayName ?? "";
        Width = Math.Max(0, width);
        Height = Math.Max(0, height);
        Tiles = new ushort[Width * Height];
        Array.Fill(Tiles, ushort.MaxValue);
        AllowPlayerTeleport = allowPlayerTeleport;
        Client.PendingWorldName = null;

        if (GlobalData.SelectedCharacterId > 0)
        {
            var load = BasePacket<Load>.CreatePacket();
            load.CharId = GlobalData.SelectedCharacterId;
            Client.QueuePacket(load);
        }
        else
        {
            var create = BasePacket<Create>.CreatePacket();
            create.ClassType = GlobalData.CharacterType;
            create.SkinType = 0;
            Client.QueuePacket(create);
        }
    }

    /// <summary>
    /// From CreateSuccess: the local player's object id and the character's id, which later
    /// worlds load.
    /// </summary>
    public static void SetLocalPlayer(int objectId, int characterId)
    {
        LocalPlayerId = objectId;
        // A character just created joins the account's list, which the HUD's character dropdown shows.
        if (GlobalData.SelectedCharacterId <= 0) _ = AppRequests.GetCharList();
        GlobalData.SelectedCharacterId = characterId;
        Client.IsConnecting = false;
        Client.IsReconnecting = false;
        if (Entities.TryGetValue(objectId, out var entity) && entity is Player player)
            BeginLocalPlayer(player);
    }

    /// <summary>
    /// Drops every object, shot and effect and resets the per-world states.
    /// </summary>
    public static void Clear()
    {
        Entities.Clear();
        EntityStorage.Clear();
        InteractiveObjects.Clear();
        PlayerObjects.Clear();
        TileObjects.Clear();
        Projectiles.Clear();
        ParticleEffects.Clear();
        Particles.Clear();
        Vertices.Clear();
        LocalPlayer = null;
        LocalPlayerId = -1;
        Name = "";
        DisplayName = "";
        AllowPlayerTeleport = false;
        LegionEncounterState.Reset();
        RaidEncounterState.Reset();
        RoutePlayerRoster.Reset();
        PlayerTeleportStatus.Reset();
        PlayerArrival.Reset();
        SceneReadiness.Begin();
    }

    /// <summary>
    /// A new object from Update, or the stored one with that id. The caller applies its stats and
    /// then calls ObjectUpdated.
    /// </summary>
    public static Entity AddObject(ushort type, int objectId, Vector2 position)
    {
        if (Entities.TryGetValue(objectId, out var entity))
            return entity;
        if (!EntityStorage.Remove(objectId, out entity) || entity.Type != type)
            entity = objectId == LocalPlayerId || ObjectLibrary.TypeToClassProps.ContainsKey(type) ||
                     ObjectLibrary.TypeToObjectProps.GetValueOrDefault(type)?.IsPlayer == true
                ? new Player(type, objectId)
                : new Entity(type, objectId);
        entity.SetPosition(position);
        Entities[objectId] = entity;
        if (entity is Player player)
        {
            PlayerObjects[objectId] = player;
            if (objectId == LocalPlayerId)
                BeginLocalPlayer(player);
        }
        if (entity.Properties?.Loot == true)
            InteractiveObjects[objectId] = entity;
        if (entity.Properties?.Effect is { Length: > 0 } effect)
            entity.Effect = ParticleEffect.FromProperties(effect, entity);
        return entity;
    }

    private static void BeginLocalPlayer(Player player)
    {
        LocalPlayer = player;
        PlayerArrival.Begin(player);
        Camera.Position = player.Position;
    }

    /// <summary>
    /// Update's drop list: the object leaves the view and goes to storage.
    /// </summary>
    public static void RemoveObject(int objectId)
    {
        if (!Entities.Remove(objectId, out var entity))
            return;
        PlayerObjects.Remove(objectId);
        InteractiveObjects.Remove(objectId);
        EntityStorage[objectId] = entity;
        if (entity == LocalPlayer)
            LocalPlayer = null;
    }

    /// <summary>
    /// A NewTick position. The local player moves itself (UserInput), so the server's position for
    /// it is not applied; Goto moves it.
    /// </summary>
    public static void MoveObject(int objectId, Vector2 position)
    {
        if (!Entities.TryGetValue(objectId, out var entity))
            return;
        if (entity == LocalPlayer)
            return;
        entity.MoveTo(position, LastGameTime.TotalMs);
    }

    /// <summary>
    /// Moves the local player to a position the server chose (Goto, teleport).
    /// </summary>
    public static void Goto(int objectId, Vector2 position)
    {
        if (Entities.TryGetValue(objectId, out var entity))
            entity.SetPosition(position);
    }

    /// <summary>
    /// Called after an object's stats were applied: tells the views about the local player and
    /// records the update for the loading cover.
    /// </summary>
    public static void ObjectUpdated(Entity entity)
    {
        if (entity == null || entity != LocalPlayer)
            return;
        SceneReadiness.RecordUpdate(entity, LocalPlayer, true);
        OnPlayerUpdate.Dispatch(LocalPlayer);
    }

    public static void SetTile(int x, int y, ushort type)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height)
            return;
        Tiles[y * Width + x] = type;
        var tile = new Entity { Type = type, TextureData = GroundLibrary.TypeToTextureData.GetValueOrDefault(type) };
        tile.SetPosition(new Vector2(x, y));
        tile.RenderBaseType = new TypeGroundObject(tile);
        tile.RenderBaseType.SetAlpha(1f);
        TileObjects[y * Width + x] = tile;
    }

    public static ushort GetTile(float x, float y)
    {
        int tx = (int)x, ty = (int)y;
        return tx >= 0 && ty >= 0 && tx < Width && ty < Height ? Tiles[ty * Width + tx] : ushort.MaxValue;
    }

    public static void AddProjectile(Projectile projectile) => Projectiles.Add(projectile);

    /// <summary>
    /// Removes the enemies' shots in flight, when an encounter ends in a defeat or victory.
    /// </summary>
    public static void ClearEncounterProjectiles() => Projectiles.RemoveAll(projectile => projectile.Hostile);

    public static void AddParticle(ParticleData particle) => Particles.Add(particle);

    public static void AddParticles(ParticleData[] particles, int count)
    {
        for (int i = 0; i < count; i++)
            Particles.Add(particles[i]);
    }

    public static void AddParticleEffect(ParticleEffect effect)
    {
        if (effect != null) ParticleEffects.Add(effect);
    }

    /// <summary>
    /// Whether a world point is on screen and the world is shown (no loading cover).
    /// </summary>
    public static bool IsWorldPositionCurrentlyVisible(float x, float y) =>
        ScreenManager.WorldCover == null && Camera.WorldToScreen(new Vector3(x, y, 0f), out _);

    public static void Update(GameTime time)
    {
        LastGameTime = time;
        double now = time.TotalMs, elapsed = time.ElapsedMs;
        Particles.Clear();
        foreach (var entity in Entities.Values.ToArray())
            entity.Update(now, elapsed);
        Projectiles.RemoveAll(projectile => !projectile.Update(now));
        for (int i = ParticleEffects.Count - 1; i >= 0; i--)
            if (!ParticleEffects[i].Update(now, elapsed))
                ParticleEffects.RemoveAt(i);

        PlayerArrival.Advance(elapsed, ScreenManager.WorldCover == null, EncounterPresentation.IsCinematic);
        if (LocalPlayer != null)
            Camera.Update(LocalPlayer.Position, (int)Settings.ScreenWidth, (int)Settings.ScreenHeight);
    }

    /// <summary>
    /// Fills the frame's vertex list, far objects first, and records the draw for the loading
    /// cover.
    /// </summary>
    public static void Draw()
    {
        Vertices.Clear();
        Render.Clear();
        foreach (var tile in TileObjects.Values)
            if ((tile.Position - Camera.Position).LengthSquared <= TileDrawRadius * TileDrawRadius)
                tile.Draw(Vertices, 1f);
        foreach (var entity in Entities.Values.OrderBy(entity => Depth(entity.Position)))
            entity.Draw(Vertices, Depth(entity.Position));
        foreach (var projectile in Projectiles)
            projectile.Draw(Vertices, Depth(projectile.Position));
        SceneReadiness.RecordDraw(LocalPlayer, LocalPlayer != null);
    }

    /// <summary>
    /// Screen height of a point from 0 (top) to 1 (bottom); lower objects draw over higher ones.
    /// </summary>
    private static float Depth(Vector2 position)
    {
        Camera.WorldToScreen(new Vector3(position.X, position.Y, 0f), out var screen);
        return Camera.Viewport.Y > 0 ? Math.Clamp(screen.Y / Camera.Viewport.Y, 0f, 1f) : 0f;
    }
}
