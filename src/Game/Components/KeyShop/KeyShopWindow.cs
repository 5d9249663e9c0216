/*
 * Renders the key shop window and rebuilds all of its changeable content from KeyShopState
 * whenever that state's version changes. Refresh empties _content, then draws the arena carousel,
 * the purchase panel and the enchant panel; button and click handlers update the selection fields
 * and call Refresh again. Every frame, RefreshIfChanged ticks the state, redraws if the version
 * moved, and then calls AnimateRoll. AnimateRoll moves the reel labels, status labels and sparks
 * that DrawRoll created, and _rollName being null tells it those labels do not exist in the
 * current build.
 */
using System;
using System.Linq;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Screens.Components;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using static Common.Game.KeyEnchantCatalog;

namespace RenlaLio.Game.Components.KeyShop;

public sealed class KeyShopWindow : Sprite
{
    /// <summary>
    /// Holds everything Refresh rebuilds; the surface, title and close button are added to the
    /// window itself, so clearing this sprite leaves them in place.
    /// </summary>
    private readonly Sprite _content = new();
    private int _arena = 1;
    /// <summary>
    /// Index into the arena/wave-sorted offer list of the card the strip scrolls to; with five
    /// cards per arena, arena N starts at index (N-1)*5.
    /// </summary>
    private int _carouselIndex;
    /// <summary>
    /// Last KeyShopState.Version drawn; RefreshIfChanged redraws whenever the two differ.
    /// </summary>
    private int _version = -1;
    private string? _offerId;
    private string? _selected;
    /// <summary>
    /// Id of a revealed roll the player moved past by enchanting again, so its "STATS SAVED" banner
    /// is not shown for the next roll.
    /// </summary>
    private string? _dismissedRoll;
    /// <summary>
    /// Location of the key whose reroll is armed, paired with a TickCount64 deadline; a second
    /// click before the deadline performs the reroll.
    /// </summary>
    private string? _rerollConfirmLocation;
    private long _rerollConfirmUntil;
    private SimpleText? _rollName;
    /// <summary>
    /// Reel labels indexed [stat, row]: three stats, five visible rows each.
    /// </summary>
    private readonly SimpleText[,] _reels = new SimpleText[3, 5];
    private readonly SimpleText[] _rollStatuses = new SimpleText[3];
    private readonly Sprite[] _sparks = new Sprite[12];
    private static readonly string[] StatNames = ["ENEMY HP", "PROJECTILE DAMAGE", "LOOT CHANCE"];
    /// <summary>
    /// Per-stat time in ms at which the reel's motion input reaches EnchantReelMotion.Duration, so
    /// the three reels settle one after another.
    /// </summary>
    private static readonly int[] StopTimes = [1250, 2450, 3650];
    private const int CardWidth = 190, CardStep = 202, ArenaGap = 34, CarouselWidth = 1200;
    private const uint Accent = 0xC78DFF, Secondary = 0x83D7E7, Panel = 0x242128;

    public KeyShopWindow(Action close)
    {
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, new ColorTransform(0.38f, 0.24f, 0.72f, 1));
        GameWindowStyle.AddWindowTitle(this, "The Keyper", 1280);
        GameWindowStyle.AddCloseButton(this, close, 1280);
        AddChild(_content);
        AddEventListener(Event.EnterFrame, RefreshIfChanged);
        Refresh();
    }

    private ForgeButton Button(
        string label,
        int x,
        int y,
        int width,
        int height,
        Action action,
        bool enabled = true,
        bool selected = false,
        bool quiet = false)
    {
        // The quiet flag swaps in a darker set of the three button colours.
        var button = new ForgeButton(
            label,
            width,
            height,
            action,
            16,
            quiet ? 0x35313Au : 0x63318Au,
            quiet ? 0x4A4250u : 0x8349AEu,
            quiet ? 0x29252Du : 0x44215Fu)
        { X = x, Y = y };
        button.SetEnabled(enabled);
        button.SetSelected(selected);
        _content.AddChild(button);
        return button;
    }

    /// <summary>
    /// Adds an extra gap after every five cards; for example, index 7 gives 7*202 + 1*34 = 1448.
    /// </summary>
    private static int CardX(int index) => index * CardStep + (index / 5) * ArenaGap;

    /// <summary>
    /// Art counts as missing when the type has no texture data or the dominant colour is fully
    /// transparent.
    /// </summary>
    private static bool MissingKeyArt(ushort type) =>
        !ObjectLibrary.TypeToTextureData.TryGetValue(type, out TextureData? art) || art.DominantColor.A == 0;

    private static TextureInfo KeyTexture(ushort type) => MissingKeyArt(type)
        ? TextureHelper.FromGameAtlas("lostHallsObjects8x8", 28, true)
        : TextureHelper.FromGameAtlas(type);

    /// <summary>
    /// " Expedition Key" is removed before " Key", because removing " Key" first would leave "
    /// Expedition" behind; "X Expedition Key" becomes "X".
    /// </summary>
    private static string ShortName(string name) => name
        .Replace(" Expedition Key", "", StringComparison.Ordinal)
        .Replace(" Key", "", StringComparison.Ordinal);

    private void MoveToArena(int arena)
    {
        // Clamps to arenas 1–10, moves the carousel to that arena's first card, and picks its
        // lowest-wave offer. If the arena has no offers, _offerId becomes null and Refresh falls
        // back to another offer.
        _arena = Math.Clamp(arena, 1, 10);
        _carouselIndex = (_arena - 1) * 5;
        _offerId = KeyShopState.Current.Offers
            .OrderBy(o => o.Arena)
            .ThenBy(o => o.Wave)
            .FirstOrDefault(o => o.Arena == _arena)?.Id;
        Refresh();
    }

    private void MoveCarousel(int steps)
    {
        // With no offers the clamp's upper bound would be -1, below its lower bound of 0, so the
        // method returns early.
        if (KeyShopState.Current.Offers.Length == 0) return;
        _carouselIndex = Math.Clamp(_carouselIndex + steps, 0, KeyShopState.Current.Offers.Length - 1);
        // The arena follows the card index; for example, index 12 maps to arena 3.
        _arena = _carouselIndex / 5 + 1;
        Refresh();
    }

    private void DrawCarousel(KeyShopOffer[] offers)
    {
        MenuUi.Text(_content, "CHOOSE A DUNGEON", 43, 92, 19, 0xF3EFF5u);
        MenuUi.Text(_content, "Five keys per arena  /  scroll to browse", 43, 120, 13, 0xAEB1B8u);

        for (int arena = 1; arena <= 10; arena++)
        {
            // The for-loop variable is shared by every iteration, so each button's lambda captures
            // its own copy.
            int target = arena;
            Button(arena.ToString("00"), 619 + (arena - 1) * 45, 105, 40, 29, () => MoveToArena(target), !KeyShopState.Busy, arena == _arena, true);
        }
        Button("<", 1081, 105, 43, 29, () => MoveToArena(_arena - 1), !KeyShopState.Busy && _arena > 1, false, true);
        Button(">", 1130, 105, 43, 29, () => MoveToArena(_arena + 1), !KeyShopState.Busy && _arena < 10, false, true);
        MenuUi.Text(_content, $"{_arena:00} / 10", 1231, 110, 15, Accent, UiAnchor.Right);

        MenuUi.Rect(_content, 39, 149, CarouselWidth, 169, 0x17151A);
        Container viewport = _content.AddChild(new Container(new ContainerConfig
        {
            X = 39,
            Y = 149,
            Width = CarouselWidth,
            Height = 169,
            EnableClip = true
        }));
        // Scrolling up moves the carousel back one card and scrolling down moves it forward;
        // stopping propagation keeps the scroll from reaching other handlers.
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, (MouseEvent e) =>
        {
            MoveCarousel(e.Delta > 0 ? -1 : 1);
            e.StopImmediatePropagation();
        });
        Sprite strip = viewport.AddChild(new Sprite());
        // Right edge of the last card plus a 10 px margin. Clamping the offset to maxX -
        // CarouselWidth stops scrolling past the end. With 50 offers, maxX is 10404, so the strip
        // offset never goes beyond -9204, even for index 45, whose X is 9396.
        int maxX = CardX(Math.Max(0, offers.Length - 1)) + CardWidth + 10;
        strip.X = -Math.Min(CardX(_carouselIndex), Math.Max(0, maxX - CarouselWidth));

        for (int i = 0; i < offers.Length; i++)
        {
            KeyShopOffer offer = offers[i];
            int x = CardX(i);
            // Cards lying entirely outside the clipped viewport are not built.
            if (x + CardWidth < -strip.X || x > -strip.X + CarouselWidth) continue;
            bool selected = offer.Id == _offerId;
            ColorRect card = strip.AddChild(new ColorRect(new ColorRectConfig
            {
                X = x,
                Y = 10,
                Width = CardWidth,
                Height = 148,
                Color = selected ? 0x40304Fu : 0x302B34u,
                MouseEnabled = true
            }));
            MenuUi.Rect(card, 0, 0, CardWidth, 3, selected ? Accent : 0x655771u);
            MenuUi.Text(card, $"ARENA {offer.Arena:00}  /  {offer.Wave:00}-{offer.Wave + 9:00}", 11, 10, 13, selected ? Accent : 0xAEB1B8u);
            card.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = KeyTexture(offer.Type),
                X = 12,
                Y = 39,
                Width = 50,
                Height = 50,
                OutlineEnabled = true,
                GlowEnabled = false
            }));
            MenuUi.Text(card, ShortName(offer.Name), 68, 48, 16, 0xF4EDF7u, maxWidth: 110);
            MenuUi.Rect(card, 10, 104, 170, 1, 0x55495Du);
            MenuUi.Text(card, $"{offer.Price:N0} FAME", 11, 116, 17, 0xE7C85Au);
            // Clicking a card selects its offer and arena but leaves the carousel position alone.
            card.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
            {
                _offerId = offer.Id;
                _arena = offer.Arena;
                Refresh();
            });
            // A vertical divider is drawn after each fifth card, except after the last card.
            if (i % 5 == 4 && i + 1 < offers.Length)
            {
                MenuUi.Rect(strip, x + CardWidth + 13, 35, 2, 98, 0x7D648Du);
            }
        }
        MenuUi.Rect(_content, 39, 326, CarouselWidth, 1, 0x514556u);
    }

    private ItemTile Slot(ushort type, int size, int x, int y, bool chosen = false, bool enabled = true)
    {
        var tile = new ItemTile(null, 0, false, default(CutEdges), true, 0, size, 0x545454u, size >= 80 ? 58 : 36, size, 0, 0, 0, 0, 0, 40, 0, false, null, true, true, true) { X = x, Y = y };
        tile.SetItem(ObjectLibrary.GetItem(type));
        tile.SetFrameStyle(chosen ? new ColorTransform(0.95f, 0.76f, 0.36f, 1)
            : enabled ? new ColorTransform(0.48f, 0.40f, 0.53f, 1)
            : new ColorTransform(0.28f, 0.27f, 0.30f, 1));
        _content.AddChild(tile);
        // When a nonzero type has no art, a fallback key image is overlaid at half size in the
        // centre of the tile.
        if (type != 0 && MissingKeyArt(type))
            _content.AddChild(new ObjectRect(new ObjectRectConfig { Texture = KeyTexture(type), X = x + size / 4, Y = y + size / 4, Width = size / 2, Height = size / 2, OutlineEnabled = false, GlowEnabled = false }));
        return tile;
    }

    private static void SetKeyDetails(ItemTile tile, OwnedDungeonKey? key)
    {
        // A null key leaves the tile without instance details.
        if (key is null) return;
        tile.SetInstanceDetails(new ItemDetailsState.Details
        {
            ItemType = key.Type,
            KeyEnchantLevel = key.Level,
            KeyEnchantAffix = key.Affix
        });
    }

    private void DrawPurchase(KeyShopOffer? offer, KeyShopState.Status state)
    {
        MenuUi.Rect(_content, 39, 346, 581, 350, Panel);
        MenuUi.Rect(_content, 39, 346, 581, 3, Accent);
        MenuUi.Text(_content, "01  BUY A KEY", 59, 361, 20, 0xFFFFFFu);
        MenuUi.Text(_content, "Select a dungeon above", 59, 391, 14, 0xAEB1B8u);

        if (offer is null)
        {
            MenuUi.Text(_content, KeyShopState.Pending ? "Loading keys..." : "No keys available", 329, 502, 20, 0xAEB1B8u, UiAnchor.Center);
            return;
        }
        Slot(offer.Type, 84, 60, 429);
        MenuUi.Text(_content, offer.Name, 160, 428, 22, 0xFFFFFFu, maxWidth: 437);
        MenuUi.Text(_content, $"Arena {offer.Arena:00}  /  waves {offer.Wave:00}-{offer.Wave + 9:00}", 160, 466, 15, Secondary);
        MenuUi.Text(_content, $"{offer.Price:N0} Fame", 160, 505, 25, 0xE7C85Au);

        // Buying requires that no request is in flight, that the player has shop access, and that
        // they have enough fame.
        bool affordable = state.Fame >= offer.Price;
        Button("Buy key", 160, 549, 229, 43, () => KeyShopState.Buy(offer), !KeyShopState.Busy && state.Access && affordable);
        MenuUi.Text(_content, affordable ? "Ready to purchase" : "Not enough fame", 408, 560, 14, affordable ? 0x91D8ACu : 0xEEA08Cu, maxWidth: 189);

        MenuUi.Rect(_content, 59, 612, 541, 1, 0x514556u);
        MenuUi.Text(_content, "Delivered to an empty inventory slot first.", 59, 624, 15, 0xAEB1B8u);
        MenuUi.Text(_content, "If inventory is full, claim it from Gift Chest.", 59, 647, 15, 0xAEB1B8u);
        MenuUi.Text(_content, KeyShopState.Pending ? "Completing purchase..." : state.Result, 59, 671, 14, 0xE7C85Au, maxWidth: 541);
    }

    private void InventoryStrip(OwnedDungeonKey[] keys, KeyShopState.Status state)
    {
        for (int i = 0; i < 16; i++)
        {
            int slot = i + 4; // 4-11 inventory, 12-19 backpack.
            // Backpack slots 12–19 are locked unless the player has a backpack.
            bool unlocked = slot < 12 || state.HasBackpack;
            // Keys are matched to slots by their "inventory:{slot}" location string.
            OwnedDungeonKey? key = keys.FirstOrDefault(k => k.Location == $"inventory:{slot}");
            ushort type = state.Inventory.FirstOrDefault(s => s.Slot == slot)?.Type ?? (ushort)0;
            // A tile is enabled when it is unlocked and holds either a key or nothing; a slot
            // holding any other item appears disabled.
            var tile = Slot(type, 44, 657 + i % 8 * 72, 592 + i / 8 * 51, key is not null && key.Location == _selected, unlocked && (key is not null || type == 0));
            SetKeyDetails(tile, key);
            // Empty slots are labelled by position: slot 4 shows "1", slot 12 shows "B1", and
            // locked slots show "-".
            if (type == 0) MenuUi.Text(_content, unlocked ? (slot < 12 ? $"{slot - 3}" : $"B{slot - 11}") : "-", tile.X + 22, tile.Y + 22, 13, 0x777079u, UiAnchor.Center);
            tile.AddEventListener<MouseEvent>(MouseEvent.LeftUp, () =>
            {
                if (!unlocked || key is null || KeyShopState.Busy) return;
                // Picking a different key disarms any pending reroll confirmation.
                if (_selected != key.Location) _rerollConfirmLocation = null;
                _selected = key.Location;
                Refresh();
            });
        }
    }

    private void DrawEnchant(KeyShopState.Status state)
    {
        MenuUi.Rect(_content, 637, 346, 602, 350, Panel);
        MenuUi.Rect(_content, 637, 346, 602, 3, Secondary);
        MenuUi.Text(_content, "02  ENCHANT A KEY", 657, 361, 20, 0xFFFFFFu);
        if (!KeyShopState.IsAnimating) MenuUi.Text(_content, "Choose an owned key below", 657, 391, 14, 0xAEB1B8u);
        // Only keys that sit in inventory locations can be chosen for enchanting.
        OwnedDungeonKey[] keys = state.Keys.Where(k => k.Location.StartsWith("inventory:", StringComparison.Ordinal)).ToArray();
        OwnedDungeonKey? selected = keys.FirstOrDefault(k => k.Location == _selected);
        // Clears the selection once the selected key is no longer in the inventory, for example
        // after it has been moved or used.
        if (selected is null) _selected = null;
        InventoryStrip(keys, state);
        if (selected is null)
        {
            Slot(0, 64, 658, 428);
            MenuUi.Text(_content, "Select a key from your inventory", 745, 432, 21, 0xFFFFFFu, maxWidth: 455);
            MenuUi.Text(_content, "Bought keys appear here automatically when there is space.", 745, 466, 14, 0xAEB1B8u, maxWidth: 455);
            MenuUi.Text(_content, "Enemy HP  /  Projectile damage  /  Loot chance", 657, 522, 15, Secondary, maxWidth: 555);
            Button("Enchant key", 963, 539, 245, 39, () => { }, false); return;
        }
        // While a roll is animating, the reel view replaces the stat readout.
        if (KeyShopState.IsAnimating) { DrawRoll(selected); return; }
        SetKeyDetails(Slot(selected.Type, 64, 658, 428, true), selected);
        MenuUi.Text(_content, selected.Name, 745, 428, 21, 0xFFFFFFu, maxWidth: 455);
        KeyRollResult? reveal = KeyShopState.Revealed;
        // The "saved" banner shows only when the latest reveal belongs to this key and has not
        // been dismissed.
        bool saved = reveal is not null && reveal.Location == selected.Location && reveal.Id != _dismissedRoll;
        MenuUi.Text(_content, saved ? "STATS SAVED" : selected.Level > 0 ? "CURRENT MODIFIERS" : "NOT ENCHANTED", 745, 458, 14, saved ? 0x91D8ACu : Secondary);
        int[] values = Values(Effect(selected.Level, selected.Affix));
        for (int s = 0; s < 3; s++)
        {
            int x = 670 + s * 182;
            MenuUi.Text(_content, StatNames[s], x, 491, 12, 0xAEB1B8u, maxWidth: 175);
            // The format prints +5%, -5% or 0%.
            MenuUi.Text(_content, $"{values[s]:+0;-0;0}%", x, 511, 22, StatColor(s, values[s]));
        }
        bool affordable = state.Fame >= selected.Price;
        MenuUi.Text(_content, $"COST  {selected.Price:N0} FAME", 657, 549, 15, affordable ? 0xE7C85Au : 0xEEA08Cu);
        // Confirm mode applies only to already enchanted keys and lasts until the deadline passes.
        bool confirmingReroll = selected.Level > 0 && _rerollConfirmLocation == selected.Location && Environment.TickCount64 <= _rerollConfirmUntil;
        Button(confirmingReroll ? "Confirm reroll" : selected.Level > 0 ? "Reroll enchantment" : "Enchant key", 963, 539, 245, 39, () =>
        {
            // The first click on an enchanted key only arms confirmation for 7000 ms and redraws.
            // A level-0 key skips this step and enchants immediately.
            if (selected.Level > 0 && (_rerollConfirmLocation != selected.Location || Environment.TickCount64 > _rerollConfirmUntil))
            {
                _rerollConfirmLocation = selected.Location;
                _rerollConfirmUntil = Environment.TickCount64 + 7000;
                Refresh();
                return;
            }
            _rerollConfirmLocation = null;
            // Dismisses the current reveal so the banner is not shown again for the new roll.
            _dismissedRoll = reveal?.Id;
            KeyShopState.Enchant(selected);
        }, !KeyShopState.Busy && state.Access && affordable && selected.Price != 0);
        MenuUi.Text(_content, confirmingReroll ? "This replaces all three current stats." : selected.Level > 0 ? "Rerolling replaces all three stats." : "Three stats roll independently.", 657, 575, 13, confirmingReroll ? 0xEEA08Cu : 0xAEB1B8u, maxWidth: 548);
    }

    private void DrawRoll(OwnedDungeonKey key)
    {
        SetKeyDetails(Slot(key.Type, 64, 658, 428, true), key);
        MenuUi.Text(_content, key.Name, 745, 429, 21, 0xFFFFFFu, maxWidth: 455);
        // Every third spark is 4×4 and the rest are 2×2, with accent and secondary colours
        // alternating.
        for (int s = 0; s < _sparks.Length; s++)
            _sparks[s] = MenuUi.Rect(_content, 690, 460, s % 3 == 0 ? 4 : 2, s % 3 == 0 ? 4 : 2, s % 2 == 0 ? Accent : Secondary);
        for (int s = 0; s < 3; s++)
        {
            int x = 729 + s * 192;
            MenuUi.Text(_content, StatNames[s], x, 493, 12, 0xAEB1B8u, UiAnchor.Center, 180);
            // Five rows sit 14 px apart starting at y 505, so row 2 lands on y 533, the centre
            // line that AnimateRoll uses.
            for (int row = 0; row < 5; row++) _reels[s, row] = MenuUi.Text(_content, "0%", x, 505 + row * 14, 18, Secondary, UiAnchor.Center, 145);
            _rollStatuses[s] = MenuUi.Text(_content, "ROLLING", x, 573, 12, 0xAEB1B8u, UiAnchor.Center);
        }
        _rollName = MenuUi.Text(_content, "Rolling enemy HP...", 938, 391, 14, Secondary, UiAnchor.Center, 570);
        AnimateRoll();
    }

    private void AnimateRoll()
    {
        // Does nothing unless DrawRoll built the labels in the current rebuild and a roll is still
        // animating.
        if (_rollName is null || !KeyShopState.IsAnimating) return;
        long elapsed = KeyShopState.RollElapsedMs;
        int revealed = KeyShopState.RevealedStats;
        var final = KeyShopState.Current.Roll;
        // Until a roll result exists, each stat's final value is 0.
        int[] finalValues = final is null ? new int[3] : Values(Effect(final.Level, final.Affix));
        for (int s = 0; s < 3; s++)
        {
            bool done = s < revealed;
            // While the server is pending, reels spin at one row per 70 ms; otherwise the
            // normalised time passes through EnchantReelMotion.Travel.
            float travel = KeyShopState.Pending
                ? elapsed / 70f
                : EnchantReelMotion.Travel(elapsed / (float)StopTimes[s] * EnchantReelMotion.Duration);
            int step = (int)MathF.Floor(travel);
            float phase = travel - step;
            for (int row = 0; row < 5; row++)
            {
                // Offsets the row by the whole steps travelled and wraps the result into the
                // outcome list, keeping it positive for negative indices; with 7 outcomes, index
                // -9 gives ((-9 % 7) + 7) % 7 = 5.
                int index = row - step;
                var outcomes = Outcomes(s);
                int value = outcomes[((index % outcomes.Count) + outcomes.Count) % outcomes.Count].Value;
                // Once the result is known, the strip position at index -26 shows the rolled value
                // instead of a sample outcome.
                if (!KeyShopState.Pending && index == -26) value = finalValues[s];
                var label = _reels[s, row];
                label.Visible = !done || row == 2;
                label.SetText($"{(done ? finalValues[s] : value):+0;-0;0}%");
                // A revealed stat keeps only row 2, pinned to the centre line; other rows scroll
                // down by the fractional phase times 14 px.
                label.Y = done ? 533 : (int)MathF.Round(505 + row * 14 + phase * 14);
                float distance = MathF.Abs(label.Y - 533);
                // Opacity falls linearly to zero at 28 px from the centre line.
                label.Alpha = done ? 1 : Math.Clamp(1 - distance / 28, 0, 1);
                label.SetColor(done ? StatColor(s, finalValues[s]) : distance < 15 ? Secondary : 0xA99DB4u, 1);
            }
            // A revealed value of 0 is labelled UNCHANGED.
            _rollStatuses[s].SetText(done ? (finalValues[s] == 0 ? "UNCHANGED" : "REVEALED") : "ROLLING");
        }
        _rollName.SetText(KeyShopState.Pending ? "Waiting for server..." : revealed switch
        {
            0 => "Rolling enemy HP...",
            1 => "Rolling projectile damage...",
            2 => "Rolling loot chance...",
            _ => "All three stats saved!"
        });
        // The sparks orbit an ellipse around (690, 460). The angle advances one radian every 360
        // ms, the sparks are evenly spaced, and the horizontal radius varies from 39 to 54 with
        // the spark index.
        float t = elapsed / 360f;
        for (int s = 0; s < _sparks.Length; s++)
        {
            float angle = t + s * MathF.Tau / _sparks.Length;
            _sparks[s].X = (int)(690 + MathF.Cos(angle) * (39 + (s % 4) * 5));
            _sparks[s].Y = (int)(460 + MathF.Sin(angle) * 24);
            _sparks[s].Alpha = 0.25f + 0.50f * MathF.Abs(MathF.Sin(angle));
        }
    }

    /// <summary>
    /// Zero is grey. For stat 2 (loot), a positive value uses 0x91D8AC; for stats 0 and 1, a
    /// negative value does. Every other nonzero value uses 0xEEA08C.
    /// </summary>
    private static uint StatColor(int stat, int value) => value == 0
            ? 0xAEB1B8u
            : (stat == 2 ? value > 0 : value < 0) ? 0x91D8ACu : 0xEEA08Cu;

    /// <summary>
    /// The order matches StatNames and StopTimes: HP, damage, loot.
    /// </summary>
    private static int[] Values(Modifiers effect) => [effect.Hp, effect.Damage, effect.Loot];

    public void Layout(int width, int height) => GameWindowStyle.LayoutCentered(this, width, height);

    private void RefreshIfChanged()
    {
        // Ticks before comparing versions, so a change produced by the tick is drawn in the same
        // frame.
        KeyShopState.Tick();
        if (_version != KeyShopState.Version) Refresh();
        // Runs after any refresh, so it drives the labels that the refresh may have just rebuilt.
        AnimateRoll();
    }

    private void Refresh()
    {
        // Computed before _version is overwritten, so the auto-select below reacts only to a new
        // state version.
        bool stateChanged = _version != KeyShopState.Version;
        _version = KeyShopState.Version;
        // Cleared here so AnimateRoll skips until DrawRoll creates fresh labels in this rebuild.
        _rollName = null;
        while (_content.NumChildren > 0) _content.RemoveChildAt(0);
        KeyShopState.Status state = KeyShopState.Current;
        // After a completed purchase, the new key is auto-selected, but only if it already appears
        // among the owned keys.
        if (stateChanged && !KeyShopState.Pending && !string.IsNullOrEmpty(state.PurchasedLocation)
            && state.Keys.Any(key => key.Location == state.PurchasedLocation))
        {
            _selected = state.PurchasedLocation;
        }
        KeyShopOffer[] offers = state.Offers.OrderBy(o => o.Arena).ThenBy(o => o.Wave).ToArray();
        // Keeps the index valid when the offer list shrinks; with no offers it becomes 0.
        _carouselIndex = Math.Clamp(_carouselIndex, 0, Math.Max(0, offers.Length - 1));
        // Prefers the current offer id, then the current arena's first offer, then any offer; the
        // result is null only when there are no offers.
        KeyShopOffer? offer = offers.FirstOrDefault(o => o.Id == _offerId)
            ?? offers.FirstOrDefault(o => o.Arena == _arena)
            ?? offers.FirstOrDefault();
        _offerId = offer?.Id;

        MenuUi.Text(_content, "FAME", 43, 20, 13, 0xAEB1B8u);
        MenuUi.Text(_content, state.Fame.ToString("N0"), 43, 42, 24, 0xFFFFFFu);
        Button("Refresh", 1040, 38, 140, 34, KeyShopState.RequestStatus, !KeyShopState.Busy, quiet: true);
        DrawCarousel(offers);
        DrawPurchase(offer, state);
        DrawEnchant(state);
    }
}
