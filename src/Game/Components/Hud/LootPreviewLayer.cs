/*
 * Each frame, draws a small panel above every loot bag within 16 units of the local player, with a
 * despawn countdown and the icons of the bag's first eight equipment slots. Refresh walks
 * Map.InteractiveObjects, gathers filled slots into a reused list, projects the bag to the screen,
 * and creates or moves a BagPreview keyed by object id. A panel's children are rebuilt only when a
 * hash of its layout, items and ForgeState.Version changes, while the timer text and colour update
 * every frame. _bagSeenAt stores when each bag was first seen, for the fallback countdown, and its
 * keys are the set of tracked bags. Bags that are not shown in a frame, or are gone from the map,
 * lose their panels.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Objects;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Hud;

public sealed class LootPreviewLayer : Sprite
{
    private const int IconSize = 24;
    private const int IconGap = 3;
    private const int MaxItems = 8;
    private const int Columns = 4;
    /// <summary>
    /// Kept squared so the distance check in ShouldShow needs no square root.
    /// </summary>
    private const int MaxDistanceSquared = 16 * 16;

    // Fallback lifetime used when the bag reports no remaining time.
    private const int LootBagLifetimeMs = 59000;
    /// <summary>
    /// Height of the countdown strip; icon rows are placed below it.
    /// </summary>
    private const int TimerHeight = 18;

    /// <summary>
    /// Its keys are the bags tracked for cleanup in RemoveExpiredPreviews, and its values are
    /// first-sighting ticks.
    /// </summary>
    private readonly Dictionary<int, long> _bagSeenAt = new();
    private readonly Dictionary<int, BagPreview> _previews = new();
    private readonly HashSet<int> _visibleBags = new();
    /// <summary>
    /// Reused for every bag to avoid allocating. It holds the slot index together with the item so
    /// icons can be placed by slot.
    /// </summary>
    private readonly List<(int Slot, ItemDesc Item)> _items = new(MaxItems);
    private readonly List<int> _stale = new();

    public LootPreviewLayer()
    {
        MouseEnabled = false;
        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter);
    }

    private void OnFrameEnter()
    {
        // With no local player, every panel is removed and both maps are emptied, so tracking
        // starts fresh.
        if (Map.LocalPlayer is null)
        {
            ClearPreviews();
            _bagSeenAt.Clear();
            _previews.Clear();
            return;
        }

        Refresh();
    }

    private void Refresh()
    {
        // Rebuilt every frame; any bag left out of it is removed at the end of Refresh.
        _visibleBags.Clear();

        foreach (Entity entity in Map.InteractiveObjects.Values)
        {
            if (!ShouldShow(entity))
                continue;

            GetItems(entity, _items);
            if (_items.Count == 0)
                continue;

            Vector3 bagAnchor = new(entity.Position.X, entity.Position.Y, 0.25f);
            // A bag that fails projection is not added to the visible set, so its panel is removed
            // this frame.
            if (!Camera.WorldToScreen(bagAnchor, out Vector2 screen))
                continue;

            _visibleBags.Add(entity.ObjectId);
            // TryAdd keeps the first sighting, so the fallback countdown is not restarted on later
            // frames.
            _bagSeenAt.TryAdd(entity.ObjectId, Environment.TickCount64);
            AddOrUpdatePreview(entity, _items, screen);
        }

        RemoveExpiredPreviews(_visibleBags);
    }

    private static bool ShouldShow(Entity entity)
    {
        // A null entity or null properties count as not loot.
        if (entity?.Properties?.Loot != true)
            return false;

        float dx = entity.Position.X - Map.LocalPlayer.Position.X;
        float dy = entity.Position.Y - Map.LocalPlayer.Position.Y;
        return dx * dx + dy * dy <= MaxDistanceSquared;
    }

    private static void GetItems(Entity entity, List<(int Slot, ItemDesc Item)> items)
    {
        items.Clear();
        // Only the first MaxItems slots are read. Empty slots are skipped but keep their indices,
        // which leaves gaps in the grid.
        for (int i = 0; i < entity.Equipment.Length && i < MaxItems; i++)
        {
            ItemDesc item = entity.Equipment[i];
            if (item is { ObjectType: > 0 })
                items.Add((i, item));
        }
    }

    private void AddOrUpdatePreview(
        Entity entity,
        IReadOnlyList<(int Slot, ItemDesc Item)> items,
        Vector2 screen)
    {
        // The grid is sized by the highest filled slot so icons stay at their slot positions.
        // Example: highest slot 5 gives 4 columns and 2 rows, while slot 1 alone gives 2 columns
        // and 1 row.
        int maxSlot = 0;
        foreach ((int slot, ItemDesc _) in items)
            maxSlot = Math.Max(maxSlot, slot);

        // Keep the dense slot layout; only populated slots render.
        int columns = Math.Min(Columns, maxSlot + 1);
        // Example: slot 5 gives 5 / 4 + 1 = 2 rows.
        int rows = maxSlot / Columns + 1;
        // The 8 adds 4 px of padding on each side. Four columns give 4*24 + 3*3 + 8 = 113 px, and
        // two rows give a height of 18 + 48 + 3 + 8 = 77 px.
        int totalWidth = columns * IconSize + (columns - 1) * IconGap + 8;
        // TimerHeight strip on top holds the despawn countdown; the grid follows below.
        int totalHeight = TimerHeight + rows * IconSize + (rows - 1) * IconGap + 8;
        int x = (int)MathF.Round(screen.X - totalWidth / 2f);
        // Places the panel's bottom edge 34 px above the bag's projected point.
        int y = (int)MathF.Round(screen.Y - totalHeight - 34);

        // Keeps a 4 px margin on the left, right and top; the bottom is not clamped.
        if (x < 4)
            x = 4;
        if (x + totalWidth > (int)Settings.ScreenWidth - 4)
            x = (int)Settings.ScreenWidth - totalWidth - 4;
        if (y < 4)
            y = 4;

        int hash = BuildPreviewHash(entity, items, columns, rows);
        if (!_previews.TryGetValue(entity.ObjectId, out BagPreview preview))
        {
            preview = new BagPreview();
            _previews[entity.ObjectId] = preview;
            AddChild(preview.Group);
        }

        preview.Group.X = x;
        preview.Group.Y = y;
        // A moved panel only repositions; its children are rebuilt only when the hash differs.
        if (preview.Hash != hash)
            RebuildPreview(preview, entity, items, totalWidth, totalHeight, hash);

        // Runs every frame, whether or not the panel was rebuilt, so the countdown keeps ticking.
        preview.Timer.SetText(GetRemainingTime(entity, out uint timerColor));
        preview.Timer.SetColor(timerColor);
    }

    private static int BuildPreviewHash(Entity entity, IReadOnlyList<(int Slot, ItemDesc Item)> items, int columns,
                                        int rows)
    {
        // Include the global forge version so quality changes rebuild the preview tile.
        int hash = HashCode.Combine(columns, rows, ForgeState.Version);
        foreach ((int slot, ItemDesc item) in items)
            hash = HashCode.Combine(hash, slot, item.ObjectType, item.Rarity, item.Tier);
        return hash;
    }

    private void RebuildPreview(BagPreview preview, Entity entity, IReadOnlyList<(int Slot, ItemDesc Item)> items,
                                int totalWidth, int totalHeight, int hash)
    {
        // Removes the old background, timer and icons before they are rebuilt.
        Clear(preview.Group);
        preview.Group.MouseEnabled = false;
        CutEdgeRect background = new(new CutEdgeConfig
        {
            Width = totalWidth,
            Height = totalHeight,
            CutX = 5,
            CutY = 5,
            Color = 0x111111,
            Alpha = 0.72f
        });
        preview.Group.AddChild(background);

        // Colour tracks the despawn tiers (white / amber at <=30s / red at <=10s).
        preview.Timer = new SimpleText(new TextConfig
        {
            Text = GetRemainingTime(entity, out uint initialColor),
            X = totalWidth / 2,
            Y = 10,
            FontSize = 14f,
            FontType = FontType.BoldType,
            Color = initialColor,
            OutlineColor = 0x000000,
            OutlineThickness = 3f,
            Anchor = UiAnchor.MiddleCenter
        });
        preview.Group.AddChild(preview.Timer);

        // Example: slot 5 lands in column 1, row 1, giving x = 4 + 27 = 31 and y = 18 + 4 + 27 =
        // 49.
        foreach ((int slot, ItemDesc item) in items)
            preview.Group.AddChild(CreateItemPreview(
                entity, slot, item, x: 4 + (slot % Columns) * (IconSize + IconGap),
                y: TimerHeight + 4 + (slot / Columns) * (IconSize + IconGap)));

        preview.Hash = hash;
    }

    private static Sprite CreateItemPreview(Entity owner, int slot, ItemDesc item, int x,
                                            int y)
    {
        Sprite container = new()
        {
            X = x,
            Y = y,
            MouseEnabled = false
        };

        ObjectRect frame = new(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(item.ObjectType),
            Width = IconSize,
            Height = IconSize,
            OutlineEnabled = true,
            GlowEnabled = !item.HasCustomRarity,
            OutlineThickness = 1
        });
        // Custom rarities turn off the default glow and zero the secondary colour.
        if (item.HasCustomRarity)
            frame.SetColorSecondary(0); // Let rarity effects define their own outline/glow palette.

        container.AddChild(frame);
        AddRarityPrefix(container, item);
        AddQualityPrefix(container, owner, slot, item);
        return container;
    }

    private static void AddRarityPrefix(Sprite preview, ItemDesc item)
    {
        if (item.HasCustomRarity)
        {
            if (!ItemRarityVisual.TryGet(item.Rarity, out ItemRarityVisual visual))
                return;
            var gradient = new GradientText(visual.Prefix, visual.GradientStart, visual.GradientMiddle,
                                            visual.GradientEnd, 10f, FontType.BoldType, outlineThickness: 4f);
            // Aligns the gradient label to the icon's bottom-right corner using its measured size.
            gradient.X = IconSize - gradient.Width + 1;
            gradient.Y = IconSize - gradient.Height + 2;
            preview.AddChild(gradient);
            return;
        }

        // No tier label is shown for consumables, glyph slots or negative tiers.
        if (item.Consumable || item.SlotType == (int)SlotType.GlyphSlot || item.Tier < 0)
            return;

        var text = new SimpleText(new TextConfig
        {
            Text = $"T{item.Tier}",
            FontSize = 10,
            FontType = FontType.BoldType,
            Color = 0xFFFFFF,
            OutlineColor = 0x000000,
            OutlineThickness = 4f,
            Anchor = UiAnchor.BottomRight,
            X = IconSize + 1,
            Y = IconSize + 1
        });
        preview.AddChild(text);
    }

    private static void AddQualityPrefix(Sprite preview, Entity owner, int slot, ItemDesc item)
    {
        if (item.Consumable || item.Potion || item.SlotType == (int)SlotType.GlyphSlot)
            return;

        // Quality is looked up by bag id and slot, so it stays tied to the slot position. A null
        // result shows no label.
        QualityInfo quality = ForgeState.GetContainerQuality(owner.ObjectId, slot);
        if (quality == null)
            return;

        var text = new SimpleText(new TextConfig
        {
            Text = quality.Code,
            FontSize = 9f,
            FontType = FontType.BoldType,
            Color = quality.Color,
            OutlineColor = 0x000000,
            OutlineThickness = 4f,
            Anchor = UiAnchor.TopRight,
            X = IconSize + 1,
            Y = -1
        });
        preview.AddChild(text);
    }

    // Uses the bag's server-reported remaining lifetime; bags without it fall back to a
    // client-side countdown (59s from first observation).
    private string GetRemainingTime(Entity entity, out uint color)
    {
        int remainingMs = entity.LootBagRemainingMs;
        // A value of zero or less means no server lifetime, so the time since first sighting is
        // used instead.
        if (remainingMs <= 0)
        {
            // A bag not yet recorded is treated as just seen, which gives the full 59 seconds.
            long seenAt = _bagSeenAt.TryGetValue(entity.ObjectId, out long seen)
                              ? seen
                              : Environment.TickCount64;
            long elapsedMs = Math.Max(0L, Environment.TickCount64 - seenAt);
            remainingMs = Math.Max(0, LootBagLifetimeMs - (int)elapsedMs);
        }

        // Rounds up: 10.2 s shows as 11 and is amber, while 10.0 s shows as 10 and is red.
        int seconds = Math.Max(0, (int)Math.Ceiling(remainingMs / 1000.0));
        color = seconds <= 10
                    ? 0xFF5555u
                    : seconds <= 30
                        ? 0xFFD45Au
                        : 0xFFFFFFu;

        // Example: 75 seconds formats as "1:15".
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    private void RemoveExpiredPreviews(HashSet<int> visibleBags)
    {
        _stale.Clear();
        // Ids are collected into _stale first, because removing from a Dictionary while
        // enumerating its keys throws.
        foreach (int objectId in _bagSeenAt.Keys)
        {
            if (!visibleBags.Contains(objectId) || !Map.InteractiveObjects.ContainsKey(objectId))
                _stale.Add(objectId);
        }

        foreach (int objectId in _stale)
        {
            _bagSeenAt.Remove(objectId);
            if (_previews.Remove(objectId, out BagPreview preview))
                RemoveChild(preview.Group);
        }
    }

    private void ClearPreviews()
    {
        // Removes every panel group from the layer; the callers clear the dictionaries themselves.
        while (NumChildren > 0)
            RemoveChildAt(0);
    }

    private static void Clear(Sprite sprite)
    {
        while (sprite.NumChildren > 0)
            sprite.RemoveChildAt(0);
    }

    /// <summary>
    /// Holds one bag's panel group, its current timer text and the hash of the last rebuild.
    /// </summary>
    private sealed class BagPreview
    {
        public readonly Sprite Group = new();
        public SimpleText Timer;
        public int Hash;
    }
}
