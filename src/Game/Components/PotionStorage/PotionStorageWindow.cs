/*
 * Draws the potion storage panel from PotionStorageState and turns clicks into storage commands.
 * Each frame it runs the state's timeout check and, when the state's Version has moved, either
 * patches existing rows in place or rebuilds the whole content sprite if the set of entry keys
 * changed. Entries split into a left column of regular potions and a right column of greater ones,
 * each row holding a slot, labels and Max and Sell All buttons. Sell All needs a second click on
 * the same entry within seven seconds before it sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Components.Vault;
using RenlaLio.Ui.Components.Elements;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;

namespace RenlaLio.Game.Components.PotionStorage;

public sealed class PotionStorageWindow : Sprite
{
    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    private const int SlotSize = 56;
    private const int SlotGap = 6;
    private const int ColumnY = 128;
    private const int RowGap = 66;
    private const int LeftColumnX = 104;
    private const int RightColumnX = 796;
    private const int ActionButtonWidth = 96;
    private const int ActionButtonHeight = 26;
    private static readonly ColorTransform FrameTint = new(0.22f, 0.72f, 0.26f, 1f);
    private readonly Action _close;
    private readonly Sprite _content = new();
    /// <summary>
    /// Keyed by entry key ignoring case so ApplyStateUpdate can find each row; emptied on every
    /// rebuild.
    /// </summary>
    private readonly Dictionary<string, PotionStorageRow> _rows = new(StringComparer.OrdinalIgnoreCase);
    private readonly SimpleText _resultText;
    /// <summary>
    /// Last Version drawn; -1 only until the constructor's Refresh stamps it.
    /// </summary>
    private int _seenVersion = -1;
    /// <summary>
    /// Pending Sell All confirmation: the key and count at the first click, and the tick deadline
    /// for the second click.
    /// </summary>
    private string? _confirmSellKey;
    private int _confirmSellCount;
    private long _confirmSellUntil;

    public PotionStorageWindow(Action close, Action<string>? navigate = null)
    {
        _close = close;
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, FrameTint);
        IconTitle title = GameWindowStyle.AddWindowTitle(this, "Potion Storage", PanelWidth, true);
        if (navigate != null) title.X = 500;
        _resultText = new SimpleText(new TextConfig
        {
            Text = "",
            X = 28,
            Y = 62,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xBFDDEA,
            MaxWidth = 760
        });
        AddChild(_resultText);
        GameWindowStyle.AddCloseButton(this, _close, PanelWidth);
        StorageNavigation.Add(this, "Potions", navigate);
        // The player's own slots, between the columns, are where potions are dragged from.
        if (Map.LocalPlayer != null) AddChild(new StorageInventoryPanel(Map.LocalPlayer) { X = 542, Y = 392 });
        AddChild(_content);
        // Frame events drive both the state timeout and redraws, while Refresh below draws the
        // current state at once.
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        Refresh();
    }

    public void Layout(int contentWidth, int screenHeight)
        => GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);

    /// <summary>
    /// Calling Tick here means the state's timeout is checked on this window's frames.
    /// </summary>
    private void OnFrameEnter()
    {
        PotionStorageState.Tick();
        if (_seenVersion != PotionStorageState.Version) ApplyStateUpdate();
    }

    /// <summary>
    /// Patches rows in place when the reply has the same key set as the drawn rows, else rebuilds.
    /// Example: with five rows drawn, a reply with six entries fails the count check and calls
    /// Refresh; the same five keys with new counts only rewrite text and button states.
    /// </summary>
    private void ApplyStateUpdate()
    {
        _seenVersion = PotionStorageState.Version;
        _resultText.SetText(ResultMessage(PotionStorageState.Result));
        PotionStorageEntry[] entries = PotionStorageState.Entries;
        // An empty list always rebuilds so the loading or no-data message replaces the columns.
        if (entries.Length == 0
            || _rows.Count != entries.Length
            || entries.Any(entry => !_rows.ContainsKey(entry.Key)))
        {
            Refresh();
            return;
        }
        foreach (PotionStorageEntry entry in entries)
        {
            PotionStorageRow row = _rows[entry.Key];
            row.Slot.UpdateEntry(entry);
            // The stat label and a row's column are not touched here; only a rebuild changes them.
            row.NameText.SetText($"{entry.Name}  {entry.Count}/{entry.Capacity}");
            row.ValueText.SetText(ValueMessage(entry));
            // SendCommand's Version bump disables these on the next frame, and the reply's or
            // timeout's bump re-enables them.
            row.MaxButton.SetEnabled(!PotionStorageState.Pending && entry.Count > 0 && entry.Needed > 0);
            row.SellAllButton.SetEnabled(!PotionStorageState.Pending && entry.Count > 0);
        }
    }

    private void Refresh()
    {
        // Stamped first so the next frame does not rebuild again for the same Version.
        _seenVersion = PotionStorageState.Version;
        _rows.Clear();
        Clear(_content);
        _resultText.SetText(ResultMessage(PotionStorageState.Result));
        PotionStorageEntry[] entries = PotionStorageState.Entries;
        if (entries.Length == 0)
        {
            _content.AddChild(new SimpleText(new TextConfig
            {
                Text = PotionStorageState.Pending ? "Loading..." : "No storage data. Try again.",
                X = PanelWidth / 2,
                Y = 360,
                FontSize = 20,
                FontType = FontType.Bold,
                Color = 0xBFBFBF,
                Anchor = UiAnchor.MiddleCenter
            }));
            // The state drops this request while another is pending.
            _content.AddChild(new PotionStorageButton("Retry", 120, 34, PotionStorageState.RequestStatus, 14)
            {
                X = 580,
                Y = 392
            });
            return;
        }
        // Both columns scan the full list, each placing only entries whose Greater flag matches,
        // in list order.
        AddPotionColumn(entries, false, LeftColumnX, ColumnY);
        AddPotionColumn(entries, true, RightColumnX, ColumnY);
    }

    private void AddPotionColumn(PotionStorageEntry[] entries, bool greater, int x, int y)
    {
        // The header sits 42 above the first row, at y 86 for ColumnY 128.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = greater ? "Greater Potions" : "Potions",
            X = x,
            Y = y - 42,
            FontSize = 26,
            FontType = FontType.Bold,
            Color = greater ? 0xC985FFu : 0x76D7FFu,
            OutlineThickness = 1
        }));
        int row = 0;
        foreach (PotionStorageEntry entry in entries)
        {
            if (entry.Greater != greater) continue;
            // Rows step by RowGap: the third matching entry (row 2) lands at 128 + 2 × 66 = 260.
            AddPotionRow(entry, x, y + row * RowGap);
            row++;
        }
    }

    private void AddPotionRow(PotionStorageEntry entry, int x, int y)
    {
        PotionStorageSlot slot = new(entry) { X = x, Y = y };
        _content.AddChild(slot);
        // Labels start 14 past the slot's right edge, at x + 70.
        SimpleText nameText = new(new TextConfig
        {
            Text = $"{entry.Name}  {entry.Count}/{entry.Capacity}",
            X = x + SlotSize + 14,
            Y = y + 7,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            MaxWidth = 250
        });
        _content.AddChild(nameText);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = entry.Stat,
            X = x + SlotSize + 14,
            Y = y + 31,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = GetStatLabelColor(entry),
            MaxWidth = 250
        }));
        SimpleText valueText = _content.AddChild(new SimpleText(new TextConfig
        {
            Text = ValueMessage(entry),
            X = x + SlotSize + 14,
            Y = y + 46,
            FontSize = 11,
            FontType = FontType.Bold,
            Color = 0xC4CCCF,
            MaxWidth = 250
        }));
        PotionStorageButton maxButton = new("Max", ActionButtonWidth, ActionButtonHeight, () =>
        {
            // Clearing the confirm key makes a later Sell All click start a fresh confirmation.
            _confirmSellKey = null;
            PotionStorageState.Max(entry.Key);
        }, 13)
        {
            X = x + 330,
            Y = y + 1
        };
        maxButton.SetEnabled(!PotionStorageState.Pending && entry.Count > 0 && entry.Needed > 0);
        _content.AddChild(maxButton);
        // The handler looks up the entry's current data by key instead of the captured build-time
        // entry, because in-place updates change counts without rebuilding this button.
        PotionStorageButton sellAllButton = new("Sell All", ActionButtonWidth, ActionButtonHeight,
            () => ConfirmSellAll(PotionStorageState.Entries.First(current => current.Key == entry.Key)), 13, 0xA52F2F, 0xC94343, 0x7D2323)
        {
            X = x + 330,
            Y = y + 29
        };
        sellAllButton.SetEnabled(!PotionStorageState.Pending && entry.Count > 0);
        _content.AddChild(sellAllButton);
        // If two entries share a key ignoring case, the later row overwrites the earlier here, so
        // the count check in ApplyStateUpdate fails and every update rebuilds.
        _rows[entry.Key] = new PotionStorageRow(slot, nameText, valueText, maxButton, sellAllButton);
    }

    /// <summary>
    /// The second click sends only if key and count match the first and it comes within 7000 ms.
    /// Example: a first click at tick 10000 with 12 stored sets the deadline to 17000; a click at
    /// 15000 with 12 still stored sends, while a changed count or a click at 18000 restarts the
    /// prompt.
    /// </summary>
    private void ConfirmSellAll(PotionStorageEntry entry)
    {
        if (PotionStorageState.Pending || entry.Count <= 0) return;
        if (_confirmSellKey == entry.Key && _confirmSellCount == entry.Count
            && Environment.TickCount64 <= _confirmSellUntil)
        {
            _confirmSellKey = null;
            PotionStorageState.SellAll(entry.Key);
            return;
        }
        _confirmSellKey = entry.Key;
        _confirmSellCount = entry.Count;
        _confirmSellUntil = Environment.TickCount64 + 7000;
        // The prompt stays until the next Version change rewrites the result text; 12 potions at
        // 250 Fame each show 3,000.
        _resultText.SetText($"Sell all {entry.Count} {entry.Name} for {entry.Count * entry.SellFame:N0} Fame? Click Sell All again to confirm.");
    }

    private static string ValueMessage(PotionStorageEntry entry)
    {
        int fame = entry.Count * entry.SellFame;
        return $"Max uses {entry.Needed}  |  Sell all +{fame:N0} Fame";
    }

    /// <summary>
    /// Unrecognised codes, including the empty initial result, fall to the usage hint.
    /// </summary>
    private static string ResultMessage(string result) => result switch
    {
        "stored" => "Potion stored.",
        "withdrawn" => "Potion moved to your inventory.",
        "used" => "Potions applied to your character.",
        "sold" => "Potions sold. Fame added.",
        "full" => "This potion track is full.",
        "fullinv" => "Your inventory is full.",
        "empty" => "No potions available.",
        "locked" => "This character cannot use that potion yet.",
        "maxed" => "This stat is already maxed.",
        "nobackpack" => "Backpack is not available.",
        "timeout" => "No response. Check your items and try again.",
        "unknown" or "invalid" or "error" => "Action failed. Check your items and try again.",
        _ => "Drag potions here to store them. Double-click a slot to withdraw."
    };

    /// <summary>
    /// Prefers the dominant texture color of the item whose id equals the entry name; a failed
    /// lookup or a fully transparent color falls back to a fixed color per stat name.
    /// </summary>
    private static uint GetStatLabelColor(PotionStorageEntry entry)
    {
        if (ObjectLibrary.IdToObjectType.TryGetValue(entry.Name, out ushort itemType)
            && ObjectLibrary.TypeToTextureData.TryGetValue(itemType, out TextureData? data)
            && data != null && data.DominantColor.A > 0)
        {
            Alloy.Engine.Common.Color color = data.DominantColor;
            return PackReadableRgb(color.R, color.G, color.B);
        }
        return GetFallbackStatLabelColor(entry.Stat);
    }

    private static uint GetFallbackStatLabelColor(string stat) => stat switch
    {
        "LIFE" => 0xFF6A6A,
        "MANA" => 0x6AA8FF,
        "ATK" => 0xFF9D4D,
        "DEF" => 0xD8D8D8,
        "SPD" => 0xFFD84D,
        "DEX" => 0x75D96A,
        "VIT" => 0xFF77B7,
        "WIS" => 0xB084FF,
        "CRIT" => 0x73E6FF,
        "CDMG" => 0xFF9070,
        _ => 0xD0D0D0
    };

    /// <summary>
    /// Lightens each channel by 58, capped at 255: (200, 40, 10) becomes (255, 98, 68), packed as
    /// 0xFF6244.
    /// </summary>
    private static uint PackReadableRgb(byte red, byte green, byte blue)
    {
        const int brightenBy = 58;
        int brightRed = Math.Clamp(red + brightenBy, 0, 255);
        int brightGreen = Math.Clamp(green + brightenBy, 0, 255);
        int brightBlue = Math.Clamp(blue + brightenBy, 0, 255);
        return (uint)((brightRed << 16) | (brightGreen << 8) | brightBlue);
    }

    /// <summary>
    /// Removes index 0 repeatedly until no children remain.
    /// </summary>
    private static void Clear(Sprite sprite)
    {
        while (sprite.NumChildren > 0)
            sprite.RemoveChildAt(0);
    }

    /// <summary>
    /// Only the controls that ApplyStateUpdate changes in place.
    /// </summary>
    private sealed record PotionStorageRow(PotionStorageSlot Slot, SimpleText NameText, SimpleText ValueText,
        PotionStorageButton MaxButton, PotionStorageButton SellAllButton);
}

/// <summary>
/// Passes its arguments straight to GameWindowButton; the tinted form also passes an empty final
/// string.
/// </summary>
internal sealed class PotionStorageButton : GameWindowButton
{
    public PotionStorageButton(string text, int width, int height, Action action, int fontSize)
        : base(text, width, height, action, fontSize) { }
    public PotionStorageButton(string text, int width, int height, Action action, int fontSize,
        uint tint, uint hoverTint, uint pressedTint)
        : base(text, width, height, action, fontSize, tint, hoverTint, pressedTint, "") { }
}
