/*
 * The interaction near the local player. Each frame it finds the nearest object in reach that can
 * be used: a loot bag opens its slots in the fixed HUD panel at the bottom centre; a station (vault,
 * gift chest, market, guild hall, forge, anvil, enchanting table, key shop, potion storage,
 * ascendency altar) gets a prompt over it in the world layer, or in the fixed panel when the HUD
 * covers that spot. The interact key or a click on the prompt opens the station's window, and
 * walking away closes a window opened from an object.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using OpenTK.Mathematics;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.Guild;
using RenlaLio.Game.Components.Hud.Chat;
using RenlaLio.Game.Objects;
using RenlaLio.State;

namespace RenlaLio.Game.Components.Hud.Panels;

/// <summary>
/// Update recomputes everything from scratch: it picks the nearest bag and station in reach, swaps
/// the bag panel, closes a window the player walked away from, then places one prompt. The key
/// handler and both prompts' clicks all go through TryHandleInteraction, which records what it
/// opened so a later Update can close it.
/// </summary>
public sealed class InteractPanel : Sprite, IWorldInteractionPanel
{
    /// <summary>
    /// Squared reach, compared with dx*dx+dy*dy so no square root is taken: an offset of (1, 1)
    /// gives 2 and is in reach, while (1.2, 1) gives 2.44 and is not.
    /// </summary>
    private const float ReachSqr = 2.25f;

    /// <summary>
    /// None marks an object that cannot be used; Forge stands for every object that
    /// ForgeWindowLayer.StationModeFor gives a mode for.
    /// </summary>
    private enum StationKind { None, Vault, GiftChest, Market, Guild, Forge, KeyShop, PotionStorage, Ascendency }

    /// <summary>
    /// The world prompt is moved into this layer when first shown rather than living under this
    /// panel, so its coordinates are screen pixels scaled by Stage.ScreenScale.
    /// </summary>
    private readonly Sprite _worldLayer;
    private readonly InteractionPrompt _worldPrompt = new();
    private readonly InteractionPrompt _fixedPrompt = new() { X = 0, Y = 0 };
    private readonly Sprite _bagPanel = new();
    private readonly SimpleText _bagTitle;
    private Entity? _bag;
    private ContainerPanel? _bagContents;
    /// <summary>
    /// Kind is cached with the target so ActionText and TryHandleInteraction do not call KindOf
    /// again.
    /// </summary>
    private Entity? _target;
    private StationKind _targetKind;
    /// <summary>
    /// Kept apart from _target, which changes every frame while a window stays open; CloseOpened
    /// needs the kind and the entity that opened it.
    /// </summary>
    private Entity? _opened;
    private StationKind _openedKind;
    /// <summary>
    /// The key listener is removed from the same stage it was added to.
    /// </summary>
    private Stage? _stage;

    /// <summary>
    /// True while the fixed panel at the bottom centre shows something, so the HUD counts it in its
    /// hit tests.
    /// </summary>
    public static bool HasFixedHudPanel { get; private set; }

    public Entity? InteractionTarget => _target;

    /// <summary>
    /// GameSprite is needed because every window is opened through it.
    /// </summary>
    public bool CanHandleInteraction => _target != null && Map.GameSprite != null;

    public InteractPanel(Sprite worldLayer)
    {
        _worldLayer = worldLayer;
        AddChild(_bagPanel);
        _bagPanel.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = HudView.InteractPanelWidth, Height = HudView.InteractPanelHeight - 8, Color = 0x1D1D1D, Alpha = 0.85f, MouseEnabled = true
        }));
        _bagTitle = _bagPanel.AddChild(new SimpleText(new TextConfig
        {
            Text = "", X = 12, Y = 6, FontSize = 15, FontType = FontType.Bold, Color = 0xF1ECE4, OutlineThickness = 1
        }));
        _bagPanel.Visible = false;
        AddChild(_fixedPrompt);
        _fixedPrompt.Visible = false;
        _worldPrompt.Visible = false;
        // Both prompts run the same action; the bool result is dropped here.
        _worldPrompt.Clicked += () => TryHandleInteraction();
        _fixedPrompt.Clicked += () => TryHandleInteraction();

        AddEventListener(Event.AddedToStage, OnStageEnter);
        AddEventListener(Event.RemovedFromStage, OnStageExit);
    }

    /// <summary>
    /// A match on either the class or the object id is enough; a null entity or null properties
    /// give false.
    /// </summary>
    public static bool IsKeyShop(Entity entity) =>
        entity?.Properties != null && (entity.Properties.Class == "KeyShop" || entity.Properties.ObjectId == "The Keyper");

    /// <summary>
    /// The screen point just above the object's sprite.
    /// </summary>
    public static bool TryGetSpriteHead(Entity entity, out Vector2 head)
    {
        head = default;
        if (entity?.Properties == null) return false;
        // The height above ground is max(0.5, scale * Size / 100) plus DrawOffsetY: Size 100 at
        // scale 1 gives 1 unit, Size 40 gives 0.4, raised to 0.5.
        float scale = entity.RenderBaseType != null ? entity.RenderBaseType.Scale.Y : 1f;
        float height = MathF.Max(.5f, scale * entity.Size / 100f) + entity.Properties.DrawOffsetY;
        // The result of WorldToScreen is returned as is; on false PlacePrompt falls back to the
        // fixed panel.
        return Camera.WorldToScreen(new Vector3(entity.Position.X, entity.Position.Y, height), out head);
    }

    private static StationKind KindOf(Entity entity)
    {
        var properties = entity.Properties;
        if (properties == null) return StationKind.None;
        // Order matters: the key shop and forge checks win over the class table, and ObjectId is
        // only consulted when Class matches no entry.
        if (IsKeyShop(entity)) return StationKind.KeyShop;
        if (ForgeWindowLayer.StationModeFor(properties.Class, properties.ObjectId) != null) return StationKind.Forge;
        return properties.Class switch
        {
            "VaultChest" => StationKind.Vault,
            "GiftChest" => StationKind.GiftChest,
            "Market" => StationKind.Market,
            "GuildHallPortal" => StationKind.Guild,
            "PotionStorage" => StationKind.PotionStorage,
            "Ascendency" => StationKind.Ascendency,
            _ => properties.ObjectId switch
            {
                "Vault Chest" => StationKind.Vault,
                "Gift Chest" => StationKind.GiftChest,
                "Market Chest" or "Market Portal" => StationKind.Market,
                "Guild Hall Portal" => StationKind.Guild,
                "Potion Storage" => StationKind.PotionStorage,
                "Ascendency Altar" => StationKind.Ascendency,
                _ => StationKind.None
            }
        };
    }

    private static string ActionText(StationKind kind, Entity entity) => kind switch
    {
        StationKind.Vault => "Open Vault",
        StationKind.GiftChest => "Open Gift Chest",
        StationKind.Market => "Open Market",
        StationKind.Guild => "Open Guild",
        StationKind.KeyShop => "Talk to The Keyper",
        StationKind.PotionStorage => "Open Potion Storage",
        StationKind.Ascendency => "Open Ascendency",
        _ => "Use " + entity.Properties.DisplayName
    };

    public void Update()
    {
        var player = Map.LocalPlayer;
        Entity? station = null, bag = null;
        float stationDistance = float.MaxValue, bagDistance = float.MaxValue;
        if (player != null)
        {
            // Players are skipped, and ties keep the first object found since both comparisons are
            // strict.
            foreach (var entity in Map.Entities.Values)
            {
                if (entity == player || entity.Properties == null || entity is Player) continue;
                float dx = entity.Position.X - player.Position.X, dy = entity.Position.Y - player.Position.Y;
                float distance = dx * dx + dy * dy;
                if (distance > ReachSqr) continue;
                // Loot is checked first, so a loot object is never a station candidate whatever
                // its class.
                if (entity.Properties.Loot)
                {
                    if (distance < bagDistance) { bag = entity; bagDistance = distance; }
                }
                else if (distance < stationDistance && KindOf(entity) != StationKind.None)
                {
                    station = entity;
                    stationDistance = distance;
                }
            }
        }

        // The bag goes first because PlacePrompt reads _bagPanel.Visible to place the fixed
        // prompt.
        ShowBag(bag);
        _target = station;
        _targetKind = station != null ? KindOf(station) : StationKind.None;
        // The opened window closes when the nearest station is now another object or none, or when
        // its object has left the map.
        if (_opened != null && (_opened != station || !Map.Entities.ContainsKey(_opened.ObjectId))) CloseOpened();
        PlacePrompt();
        // Read after both visibilities are final for this frame.
        HasFixedHudPanel = _bagPanel.Visible || _fixedPrompt.Visible;
    }

    private void ShowBag(Entity? bag)
    {
        // Contents are rebuilt only when the nearest bag changes; the same bag keeps its
        // ContainerPanel across frames.
        if (bag != _bag)
        {
            if (_bagContents != null) _bagPanel.RemoveChild(_bagContents);
            _bagContents = null;
            _bag = bag;
            if (bag != null)
            {
                _bagTitle.SetText(bag.Properties.DisplayName);
                _bagContents = _bagPanel.AddChild(new ContainerPanel(bag, false) { X = 32, Y = 30 });
            }
        }

        _bagPanel.Visible = bag != null;
    }

    private void PlacePrompt()
    {
        var gameSprite = Map.GameSprite;
        bool show = _target != null && gameSprite != null && !gameSprite.IsFullScreenUiOpen && !EncounterPresentation.IsCinematic;
        // Both are hidden first so at most one prompt is ever shown, and none during a full-screen
        // window or a cinematic.
        _worldPrompt.Visible = _fixedPrompt.Visible = false;
        if (!show) return;

        string text = $"[{Settings.Interact.Key}] {ActionText(_targetKind, _target)}";
        if (TryGetSpriteHead(_target, out var head))
        {
            _worldPrompt.SetText(text);
            var scale = Stage.ScreenScale;
            int width = (int)(_worldPrompt.PromptWidth * scale.X), height = (int)(_worldPrompt.PromptHeight * scale.Y);
            // Centred on the head with its bottom 8 px above it: a head at (640, 300) with a
            // 200×34 prompt gives (540, 258).
            var placement = new InteractionPromptPlacement((int)head.X - width / 2, (int)head.Y - height - 8, width, height);
            if (!gameSprite.Hud.IsWorldPromptAreaBlocked(placement))
            {
                // The prompt is moved into the world layer only once, on its first use there.
                if (_worldPrompt.Parent != _worldLayer) _worldLayer.AddChild(_worldPrompt);
                _worldPrompt.Scale = scale;
                _worldPrompt.X = placement.X;
                _worldPrompt.Y = placement.Y;
                _worldPrompt.Visible = true;
                return;
            }
        }

        // The spot over the object is covered by the HUD, so the prompt takes the fixed panel, above
        // any open bag.
        _fixedPrompt.SetText(text);
        _fixedPrompt.X = (HudView.InteractPanelWidth - _fixedPrompt.PromptWidth) / 2;
        // With a bag open the prompt sits above the panel at negative Y; otherwise its bottom
        // lines up with the bottom of the background, which is also 8 px short of the panel
        // height.
        _fixedPrompt.Y = _bagPanel.Visible ? -_fixedPrompt.PromptHeight - 4 : HudView.InteractPanelHeight - 8 - _fixedPrompt.PromptHeight;
        _fixedPrompt.Visible = true;
    }

    /// <summary>
    /// Returns false when nothing opened, so the key event keeps propagating.
    /// </summary>
    public bool TryHandleInteraction()
    {
        var gameSprite = Map.GameSprite;
        if (!CanHandleInteraction || gameSprite.IsFullScreenUiOpen) return false;
        var target = _target;
        switch (_targetKind)
        {
            case StationKind.Vault:
            case StationKind.GiftChest:
                gameSprite.VaultWindow.Open(target);
                break;
            case StationKind.Market:
                gameSprite.MarketWindow.Open(target);
                break;
            case StationKind.Guild:
                gameSprite.GuildWindow.Open(GuildWindowMode.Overview);
                break;
            case StationKind.Forge:
                // Value relies on KindOf having classed the object as Forge only when
                // StationModeFor gave a mode.
                gameSprite.ForgeWindow.Open(ForgeWindowLayer.StationModeFor(target.Properties.Class, target.Properties.ObjectId).Value);
                break;
            case StationKind.KeyShop:
                gameSprite.KeyShopWindow.Open();
                break;
            case StationKind.PotionStorage:
                gameSprite.PotionStorageWindow.Open();
                break;
            case StationKind.Ascendency:
                gameSprite.AscendencyWindow.Open(target);
                break;
            default:
                return false;
        }

        // Recorded for every kind, even those whose window takes no entity, so walking away still
        // closes it.
        _opened = target;
        _openedKind = _targetKind;
        // Movement is cleared so a held key does not keep walking the player while the window is
        // open.
        gameSprite.UserInput.ClearMovement();
        return true;
    }

    private void CloseOpened()
    {
        var gameSprite = Map.GameSprite;
        var opened = _opened;
        // Cleared before the GameSprite check so the old reference is dropped even when no window
        // can be closed.
        _opened = null;
        if (gameSprite == null) return;
        switch (_openedKind)
        {
            case StationKind.Vault:
            case StationKind.GiftChest:
                gameSprite.VaultWindow.Close(opened);
                break;
            case StationKind.Market:
                gameSprite.MarketWindow.Close(opened);
                break;
            case StationKind.Guild:
                gameSprite.GuildWindow.Close();
                break;
            case StationKind.Forge:
                gameSprite.ForgeWindow.Close();
                break;
            case StationKind.KeyShop:
                gameSprite.KeyShopWindow.Close();
                break;
            case StationKind.PotionStorage:
                gameSprite.PotionStorageWindow.Close();
                break;
            case StationKind.Ascendency:
                gameSprite.AscendencyWindow.Close(opened);
                break;
        }
    }

    public void CancelPointer()
    {
        // Hidden only until the next Update, whose PlacePrompt decides again.
        _worldPrompt.Visible = false;
        _fixedPrompt.Visible = false;
    }

    private void OnStageEnter()
    {
        _stage = Stage;
        // Listening on the stage lets the key work whatever has focus.
        _stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
    }

    private void OnStageExit()
    {
        _stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        _stage = null;
        // The world prompt lives under another layer, so it is taken out there, and the static
        // flag is reset so the HUD stops counting the panel.
        _worldPrompt.Parent?.RemoveChild(_worldPrompt);
        HasFixedHudPanel = false;
    }

    private void OnKeyDown(KeyboardEvent e)
    {
        // Ignored while chat is being typed; propagation stops only when an interaction actually
        // ran.
        if (e.Code != Settings.Interact.Key || ChatBox.Typing) return;
        if (TryHandleInteraction()) e.StopImmediatePropagation();
    }
}
