/*
 * Turns the keyboard and mouse into the local player's actions. The movement keys from Settings
 * move the player (their speed from the Speed stat and the ground, which may also sink the
 * player), sending Move as the position changes; the left mouse button held over the world shoots
 * toward the pointer with the weapon in slot 0, sending PlayerShoot for each volley; the ability
 * key uses the ability in slot 1 at the pointer (UseItem); Escape with no window open opens the
 * settings. Keys are ignored while a text field has the keyboard (SetManualFocus(false)).
 */
using Alloy.UiLib.Core;
using OpenTK.Mathematics;
using OpenTK.Platform;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Display;
using RenlaLio.Game.Components.Options;
using RenlaLio.Game.Objects;
using RenlaLio.Game.Objects.Util;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Networking.Structs.DataObjects;
using RenlaLio.State;
using RenlaLio.Utils;

namespace RenlaLio.Game;

public sealed class UserInput : Sprite
{
    /// <summary>
    /// Moves are sent at most this often while the player moves.
    /// </summary>
    private const double MoveSendMs = 100;
    private const ushort DiscoveryRadius = 15;

    private static bool _manualFocus = true;

    private readonly HashSet<Scancode> _held = [];
    private bool _shooting;
    private double _lastMoveSent = double.MinValue;
    private Vector2 _lastSentPosition = new(float.NaN);
    private double _lastShot = double.MinValue;
    private ushort _nextBulletId;
    private double _sinkMs;

    public UserInput()
    {
        AddEventListener(Event.AddedToStage, OnStageEnter);
        AddEventListener(Event.RemovedFromStage, OnStageExit);
        AddEventListener(Event.EnterFrame, OnFrame);
    }

    /// <summary>
    /// False while a text field takes the keyboard; movement keys then do nothing.
    /// </summary>
    public static void SetManualFocus(bool focus) => _manualFocus = focus;

    /// <summary>
    /// Forgets held keys and the held mouse button.
    /// </summary>
    public void ClearInput()
    {
        ClearMovement();
        _shooting = false;
    }

    public void ClearMovement() => _held.Clear();

    private Stage _stage;

    private void OnStageEnter()
    {
        _stage = Stage;
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyUp, OnKeyUp);
        _stage.AddEventListener<MouseEvent>(MouseEvent.LeftDown, OnLeftDown);
        _stage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnLeftUp);
    }

    private void OnStageExit()
    {
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyUp, OnKeyUp);
        _stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftDown, OnLeftDown);
        _stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnLeftUp);
        _stage = null;
        ClearInput();
    }

    private void OnKeyDown(KeyboardEvent e)
    {
        if (!_manualFocus) return;
        if (e.Code == Scancode.Escape && !OverlayManager.IsOpen && Map.GameSprite?.IsFullScreenUiOpen != true)
            OverlayManager.Set(new OptionsView("Help"));
        _held.Add(e.Code);
        if (e.Code == Settings.UseAbility.Key && Map.LocalPlayer is { } player && !EncounterPresentation.IsCinematic)
            UseAbility(player, Main.GameTime.TotalMs);
    }

    private void OnKeyUp(KeyboardEvent e) => _held.Remove(e.Code);

    /// <summary>
    /// Only a press on the world shoots: one that no interface element took, so it lands on the
    /// stage or on one of the game sprite's own layers rather than on an element in them.
    /// </summary>
    private void OnLeftDown(MouseEvent e)
    {
        if (e.Target != _stage && e.Target != this && e.Target?.Parent != Parent) return;
        _shooting = true;
        // The press itself fires, so a click shoots once.
        if (Map.LocalPlayer is { } player && Map.GameSprite?.IsFullScreenUiOpen != true && !EncounterPresentation.IsCinematic)
            Shoot(player, Main.GameTime.TotalMs);
    }

    private void OnLeftUp(MouseEvent e) => _shooting = false;

    private void OnFrame()
    {
        var player = Map.LocalPlayer;
        if (player == null || Map.GameSprite?.IsFullScreenUiOpen == true || EncounterPresentation.IsCinematic)
        {
            if (player != null) player.Moving = false;
            return;
        }

        double now = Main.GameTime.TotalMs;
        Move(player, now, Main.GameTime.ElapsedMs);
        if (_shooting) Shoot(player, now);
    }

    private void Move(Player player, double now, double elapsedMs)
    {
        var direction = Vector2.Zero;
        if (_held.Contains(Settings.MoveUp.Key)) direction.Y -= 1;
        if (_held.Contains(Settings.MoveDown.Key)) direction.Y += 1;
        if (_held.Contains(Settings.MoveLeft.Key)) direction.X -= 1;
        if (_held.Contains(Settings.MoveRight.Key)) direction.X += 1;

        bool blocked = player.HasConditionEffect(ConditionEffects.Paralyzed) || player.HasConditionEffect(ConditionEffects.Stasis) ||
                       player.HasConditionEffect(ConditionEffects.Petrified);
        player.Moving = direction != Vector2.Zero && !blocked;
        if (player.Moving) Map.GameSprite?.Hud.NotifyPlayerMovement();
        if (player.Moving)
        {
            // Keys move relative to the screen, so the direction turns back by the camera angle.
            direction = direction.Normalized();
            float sin = MathF.Sin(-Camera.CameraAngle), cos = MathF.Cos(-Camera.CameraAngle);
            direction = new Vector2(direction.X * cos - direction.Y * sin, direction.X * sin + direction.Y * cos);
            var next = player.Position + direction * (MoveSpeed(player) * PlayerGroundEffects.GroundSpeed(Ground(player), false) * (float)elapsedMs / 1000f);
            // The player stays on the map.
            if (Map.Width > 0 && Map.Height > 0)
                next = new Vector2(Math.Clamp(next.X, 0.5f, Map.Width - 0.5f), Math.Clamp(next.Y, 0.5f, Map.Height - 0.5f));
            player.Position = next;
            player.Facing = MathF.Atan2(direction.Y, direction.X);
            if (direction.X != 0) player.Flipped = direction.X < 0;
        }

        // Sinking ground pulls the player down a level every 50 ms; other ground lets go at once.
        player.SinkLevel = PlayerGroundEffects.IsSinking(Ground(player), false)
            ? Math.Min(Player.MaxSinkLevel, (int)(_sinkMs += elapsedMs) / 50)
            : (int)(_sinkMs = 0);

        // A move goes out when the position changed and the last one is old enough, so the stop
        // position is sent too.
        if (player.Position == _lastSentPosition || now - _lastMoveSent < MoveSendMs)
            return;
        var move = BasePacket<Move>.CreatePacket();
        move.NewPosition = new Position(player.Position.X, player.Position.Y);
        move.DiscoveryRadius = DiscoveryRadius;
        Client.QueuePacket(move);
        _lastSentPosition = player.Position;
        _lastMoveSent = now;
    }

    private static GroundProperties Ground(Player player) =>
        GroundLibrary.TypeToGroundProps.GetValueOrDefault(Map.GetTile(player.Position.X, player.Position.Y));

    /// <summary>
    /// World units per second: 4 at speed 0, up to 9.6 at speed 75; halved while slowed, 1.5
    /// times while speedy.
    /// </summary>
    private static float MoveSpeed(Player player)
    {
        float speed = 4f + 5.6f * Math.Clamp(player.Speed, 0, 75) / 75f;
        if (player.HasConditionEffect(ConditionEffects.Slowed)) speed /= 2f;
        if (player.HasConditionEffect(ConditionEffects.Speedy) || player.HasConditionEffect(ConditionEffects.NinjaSpeedy)) speed *= 1.5f;
        return speed;
    }

    /// <summary>
    /// Uses the ability in slot 1 at the pointer, when the player has the mana and the ability is
    /// off cooldown; the server answers with the effect and the cooldown.
    /// </summary>
    private void UseAbility(Player player, double now)
    {
        var ability = player.Equipment[1];
        if (ability == null || player.HasConditionEffect(ConditionEffects.Silenced) ||
            player.Mp < AbilityManaPreview.RequiredMinimum(player, ability) || !player.Cooldowns.Request(0, now))
            return;
        var pointer = MousePosition;
        var target = Camera.ScreenToWorld(new Vector2(pointer.X, pointer.Y));
        var use = BasePacket<UseItem>.CreatePacket();
        use.Time = (int)Map.LastGameTime.TotalMs;
        use.SlotObject = new ObjectSlot { ObjectId = player.ObjectId, SlotId = 1, ObjectType = ability.ObjectType };
        use.ItemUsePos = new Position(target.X, target.Y);
        use.UseType = (byte)RenlaLio.UseType.START_USE;
        Client.QueuePacket(use);
    }

    private void Shoot(Player player, double now)
    {
        var weapon = player.Equipment[0];
        if (weapon?.Projectiles == null || player.HasConditionEffect(ConditionEffects.Stunned) ||
            PlayerTeleportStatus.IsFiringBlocked(player, Main.GetTime()))
            return;

        // Shots per second from dexterity (1.5 at 0, 8 at 75), scaled by the weapon's rate of fire.
        float rate = (1.5f + 6.5f * Math.Clamp(player.Dexterity, 0, 75) / 75f) * Math.Max(0.01f, weapon.RateOfFire);
        if (player.HasConditionEffect(ConditionEffects.Dazed)) rate = 1.5f;
        if (now - _lastShot < 1000f / rate)
            return;
        _lastShot = now;

        var pointer = MousePosition;
        var target = Camera.ScreenToWorld(new Vector2(pointer.X, pointer.Y));
        float angle = MathF.Atan2(target.Y - player.Position.Y, target.X - player.Position.X);
        player.Facing = angle;
        player.LastAttackTime = now;

        var shoot = BasePacket<PlayerShoot>.CreatePacket();
        shoot.Angle = angle;
        shoot.Volleys = 1;
        shoot.FirstBulletId = _nextBulletId;
        Client.QueuePacket(shoot);

        // The shots spread evenly by the weapon's arc gap (degrees) around the aim.
        int count = Math.Max(1, weapon.NumProjectiles);
        float gap = weapon.ArcGap * MathF.PI / 180f;
        float first = angle - gap * (count - 1) / 2f;
        for (int i = 0; i < count; i++)
            Map.AddProjectile(new Projectile(player.ObjectId, _nextBulletId++, weapon.Projectiles, player.Position,
                first + gap * i, now, false));
    }
}
