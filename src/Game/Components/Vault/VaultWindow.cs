/*
 * Shows a vault's or gift chest's stored items in a clipped, scrollable grid beside the player's
 * own inventory. A category dropdown filters the grid, and an ordinary vault also gets a button
 * that buys two more rows for Fame. Any change of category, row count or grid-requested refresh
 * tears down the viewport and locked section and rebuilds them from the current _scrollOffset,
 * _category and row count; plain scrolling only clamps the offset and passes it to the existing
 * grid. An EnterFrame handler, attached only while on stage, polls the row count, finishes or
 * times out a pending unlock, starts the grid's entrance once and runs deferred refreshes.
 */
using System;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using Alloy.UiLib;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Vault;

public sealed class VaultWindow : Sprite {
    /// <summary>
    /// All stands for no filter at all; each other value narrows the grid to matching items.
    /// </summary>
    private enum VaultCategory {
        All,
        Weapon,
        Ability,
        Armor,
        Ring,
        Usable
    }

    /// <summary>
    /// A null IconAtlasName marks an option with no icon, which hides the icon and shifts the label
    /// left in both the header and the menu rows.
    /// </summary>
    private readonly record struct VaultFilterOption(VaultCategory Category, string Label, string? IconAtlasName);

    /// <summary>
    /// A header button plus a pop-up list of options. The menu Sprite exists only while open, and
    /// ToggleMenu treats a null _menu as closed.
    /// </summary>
    private sealed class VaultFilterDropdown : Sprite
    {
        private const int DropdownWidth = 172;
        private const int DropdownHeight = 36;
        private const int RowHeight = 34;
        private const int IconSize = 22;

        private readonly VaultFilterOption[] _options;
        private readonly Action<VaultCategory> _select;
        private readonly ColorRect _background;
        private readonly SimpleText _label;
        private readonly ObjectRect _selectedIcon;
        private Sprite? _menu;
        private VaultCategory _selected;

        /// <summary>
        /// options must be non-empty, since GetSelectedOption falls back to its first element. A
        /// pick leaves this class only through the select callback; the shown selection changes
        /// only through SetSelected.
        /// </summary>
        public VaultFilterDropdown(VaultFilterOption[] options, VaultCategory selected, Action<VaultCategory> select) {
            _options = options;
            _selected = selected;
            _select = select;
            MouseEnabled = true;

            // Alpha 0 keeps the header background invisible but still there for the pointer until
            // hover lights it.
            _background = new ColorRect(new ColorRectConfig {
                Width = DropdownWidth,
                Height = DropdownHeight,
                Color = 0x252525,
                Alpha = 0f,
                MouseEnabled = true
            });
            AddChild(_background);

            _selectedIcon = new ObjectRect(new ObjectRectConfig {
                Texture = TextureHelper.FromUiAtlas("Inventory/FilterPlaceholderWeapon", 0),
                X = 10f,
                Y = (DropdownHeight - IconSize) / 2f,
                Width = IconSize,
                Height = IconSize,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            _selectedIcon.ColorTransformation = new ColorTransform(0f, 0f, 0f, 1f, 72, 74, 78, 0);
            _selectedIcon.SetColorSecondary();
            AddChild(_selectedIcon);

            _label = new SimpleText(new TextConfig {
                Text = GetDisplayText(),
                X = 38,
                Y = DropdownHeight / 2f,
                FontSize = 18,
                FontType = FontType.MyriadProSemiBold,
                Color = 0xFFFFFF,
                Anchor = UiAnchor.CenterLeft,
                OutlineThickness = 1,
                MaxWidth = 106
            });
            AddChild(_label);
            // Runs after _label exists, because RefreshSelectedIcon moves the label as well as the
            // icon.
            RefreshSelectedIcon();

            AddEventListener(MouseEvent.MouseOver, () => _background.SetColor(0xFFFFFF, 0.06f));
            AddEventListener(MouseEvent.MouseOut, () => _background.SetColor(0x252525, 0f));
            AddEventListener<MouseEvent>(MouseEvent.LeftClick, ToggleMenu);
        }

        /// <summary>
        /// Closing the menu here discards any open list built with the old highlight; the next
        /// ShowMenu rebuilds rows that mark the new selection.
        /// </summary>
        public void SetSelected(VaultCategory selected)
        {
            _selected = selected;
            _label.SetText(GetDisplayText());
            RefreshSelectedIcon();
            HideMenu();
        }

        /// <summary>
        /// Returns the label of the first option matching _selected, or the literal "All" when none
        /// matches.
        /// </summary>
        private string GetDisplayText()
        {
            foreach (var option in _options)
                if (option.Category == _selected)
                    return option.Label;

            return "All";
        }

        private void RefreshSelectedIcon()
        {
            // Options without an icon (All) hide the icon and move the label left to 12 px in place
            // of 38.
            var option = GetSelectedOption();
            if (option.IconAtlasName == null)
            {
                _selectedIcon.Visible = false;
                _label.X = 12;
                return;
            }

            _selectedIcon.Visible = true;
            _selectedIcon.ChangeTexture(GetFilterIcon(option));
            // The header icon sits at 10 px plus a per-slot-type offset from ItemIconMetrics; menu
            // rows use 8 px plus the same offset.
            _selectedIcon.X = 10 + ItemIconMetrics.GetSlotPlaceholderOffsetX(GetFilterSlotType(option.Category), IconSize);
            _label.X = 38;
        }

        /// <summary>
        /// Falls back to the first option when none matches, so it needs at least one option.
        /// </summary>
        private VaultFilterOption GetSelectedOption()
        {
            foreach (var option in _options)
                if (option.Category == _selected)
                    return option;

            return _options[0];
        }

        private void ToggleMenu(MouseEvent args) {
            // Stopping immediate propagation keeps this click from reaching any other listener
            // after the toggle.
            args.StopImmediatePropagation();
            if (_menu != null)
                HideMenu();
            else
                ShowMenu();
        }

        /// <summary>
        /// Rows are rebuilt on every open and sit 40 px below the header (36 + 4), stacked every 34
        /// px, so the fourth option is at Y 102 within the menu.
        /// </summary>
        private void ShowMenu() {
            _menu = new Sprite { Y = DropdownHeight + 4, MouseEnabled = true };
            for (var i = 0; i < _options.Length; i++)
            {
                var option = _options[i];
                var row = CreateOptionRow(option);
                row.Y = i * RowHeight;
                _menu.AddChild(row);
            }

            AddChild(_menu);
        }

        private Sprite CreateOptionRow(VaultFilterOption option) {
            var row = new Sprite { MouseEnabled = true };
            // Captured once, so MouseOut restores the colour the row had when the menu opened.
            var selected = option.Category == _selected;
            var background = new ColorRect(new ColorRectConfig {
                Width = DropdownWidth,
                Height = RowHeight,
                Color = selected ? 0x3A3A3Au : 0x202020u,
                Alpha = 0.97f,
                MouseEnabled = true
            });
            row.AddChild(background);

            if (option.IconAtlasName != null)
            {
                var iconRect = new ObjectRect(new ObjectRectConfig
                {
                    Texture = GetFilterIcon(option),
                    X = 8 + ItemIconMetrics.GetSlotPlaceholderOffsetX(GetFilterSlotType(option.Category), IconSize),
                    Y = (RowHeight - IconSize) / 2f,
                    Width = IconSize,
                    Height = IconSize,
                    OutlineEnabled = false,
                    GlowEnabled = false
                });
                iconRect.ColorTransformation = new ColorTransform(0f, 0f, 0f, 1f, 72, 74, 78, 0);
                iconRect.SetColorSecondary();
                row.AddChild(iconRect);
            }

            row.AddChild(new SimpleText(new TextConfig {
                Text = option.Label,
                X = option.IconAtlasName == null ? 12 : 38,
                Y = RowHeight / 2f,
                FontSize = 16,
                FontType = FontType.MyriadProSemiBold,
                Color = selected ? 0xFFFF8Fu : 0xFFFFFFu,
                Anchor = UiAnchor.CenterLeft,
                OutlineThickness = 1,
                MaxWidth = 128
            }));

            row.AddEventListener(MouseEvent.MouseOver, () => background.SetColor(0x343434, 0.97f));
            row.AddEventListener(MouseEvent.MouseOut, () => background.SetColor(selected ? 0x3A3A3Au : 0x202020u, 0.97f));
            // In VaultWindow _select is SelectCategory, which returns early for the category
            // already chosen, so clicking the current option leaves the menu open.
            row.AddEventListener(MouseEvent.LeftClick, (Event args) =>
            {
                args.StopImmediatePropagation();
                _select(option.Category);
            });

            return row;
        }

        /// <summary>
        /// Returns at once when no menu is open, so SetSelected can call it whatever the menu's
        /// state.
        /// </summary>
        private void HideMenu() {
            if (_menu == null)
                return;
            RemoveChild(_menu);
            _menu = null;
        }
    }

    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    private const int GridX = 24;
    private const int GridY = 82;
    private const int FilterDropdownWidth = 172;
    private const int FilterDropdownHeight = 36;
    private const int FilterRightPadding = 24;
    private const int FilterAreaGap = 24;
    /// <summary>
    /// With PanelWidth 1280, FilterAreaLeft is 1034 and FilterAreaRight is 1256, so the centre is
    /// 2290 / 2 = 1145 and the dropdown starts at 1145 - 86 = 1059.
    /// </summary>
    private const int FilterAreaLeft = PanelWidth - 246;
    private const int FilterAreaRight = PanelWidth - FilterRightPadding;
    private const int FilterAreaCenterX = (FilterAreaLeft + FilterAreaRight) / 2;
    private const int FilterLabelY = 104;
    private const int FilterDropdownY = 136;
    private const int VaultMaxRows = 32;
    private const int SlotsPerUnlock = 16;
    /// <summary>
    /// 16 / 8 = 2 rows of eight slots are added per purchase.
    /// </summary>
    private const int RowsPerUnlock = SlotsPerUnlock / 8;
    private const int RowCost = 2000;
    /// <summary>
    /// Frames a pending purchase waits for the row count to grow before the request is dropped and
    /// the button may enable again.
    /// </summary>
    private const int UnlockTimeoutFrames = 90;
    private const int ScrollStep = 12;
    private const int UnlockGap = 8;
    private const int UnlockButtonHeight = 28;
    private const int BottomPadding = 24;
    private static readonly ColorTransform VaultFrameTint = new(0.78f, 0.18f, 0.18f, 1f);
    private static readonly ColorTransform GiftFrameTint = new(0.82f, 0.64f, 0.12f, 1f);
    private readonly Entity _vault;
    private readonly Action _close;
    private readonly bool _giftChest;
    private VaultGrid? _grid;
    private Container? _gridViewport;
    private StorageInventoryPanel? _playerSlots;
    private VaultFilterDropdown? _filterDropdown;
    private Sprite? _lockedSection;
    private VaultButton? _unlock;
    private VaultCategory _category;
    private int _scrollOffset;
    /// <summary>
    /// Last row count seen by OnFrameEnter; a difference from GetRows triggers a rebuild.
    /// </summary>
    private int _knownRows;
    /// <summary>
    /// Target row count of a pending purchase; 0 means no purchase is pending.
    /// </summary>
    private int _requestedRows;
    private int _unlockWaitFrames;
    /// <summary>
    /// Set by the grid's callback and handled on the next EnterFrame, so the rebuild does not run
    /// inside the grid's own callback.
    /// </summary>
    private bool _refreshRequested;
    /// <summary>
    /// Once true, the entrance is not retried and later rebuilt grids are created without it.
    /// </summary>
    private bool _entranceStarted;

    /// <summary>
    /// Gift chest mode is chosen by the object id string alone and switches the tint, title,
    /// navigation key, compacted layout, empty-state hint and absence of the unlock button.
    /// _knownRows is seeded before the first build so the first frame rebuilds only if the row
    /// count has changed.
    /// </summary>
    public VaultWindow(Entity vault, Action close, Action<string>? navigate = null) {
        _vault = vault;
        _close = close;
        _giftChest = vault.Properties.ObjectId == "Gift Chest";
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, _giftChest ? GiftFrameTint : VaultFrameTint);
        var title = GameWindowStyle.AddWindowTitle(this, _giftChest ? "Gift Chest" : "Vault", PanelWidth);
        if (navigate != null)
            title.X = 500;
        GameWindowStyle.AddCloseButton(this, _close, PanelWidth);
        StorageNavigation.Add(this, _giftChest ? "Gift" : "Vault", navigate);
        AddCategories();
        _knownRows = GetRows();
        RefreshContent();
        AddPlayerSlots();
        AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        AddEventListener<Event>(Event.AddedToStage, OnAdded);
        AddEventListener<Event>(Event.RemovedFromStage, OnRemoved);
    }

    public void Layout(int contentWidth, int screenHeight) =>
        GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);

    /// <summary>
    /// _category is reset to All before the dropdown is built, so both start with the same
    /// selection.
    /// </summary>
    private void AddCategories() {
        var options = new[] {
            new VaultFilterOption(VaultCategory.All, "All", null),
            new VaultFilterOption(VaultCategory.Weapon, "Weapon", "Inventory/FilterPlaceholderWeapon"),
            new VaultFilterOption(VaultCategory.Ability, "Ability", "Inventory/FilterPlaceholderAbility"),
            new VaultFilterOption(VaultCategory.Armor, "Armor", "Inventory/FilterPlaceholderArmor"),
            new VaultFilterOption(VaultCategory.Ring, "Ring", "Inventory/FilterPlaceholderRing"),
            new VaultFilterOption(VaultCategory.Usable, "Usable", "Inventory/FilterPlaceholderUsable")
        };

        _category = VaultCategory.All;
        AddChild(new SimpleText(new TextConfig
        {
            Text = "Item filter",
            X = FilterAreaCenterX,
            Y = FilterLabelY,
            FontSize = 20,
            FontType = FontType.MyriadProSemiBold,
            Color = 0xFFFFFF,
            Anchor = UiAnchor.CenterTop,
            OutlineThickness = 1
        }));
        _filterDropdown = new VaultFilterDropdown(options, _category, SelectCategory)
        {
            X = FilterAreaCenterX - FilterDropdownWidth / 2,
            Y = FilterDropdownY
        };
        AddChild(_filterDropdown);
    }

    /// <summary>
    /// The per-frame handler lives only while the window is on stage; OnRemoved detaches it again.
    /// </summary>
    private void OnAdded() =>
        AddEventListener<Event>(Event.EnterFrame, OnFrameEnter);

    private void OnRemoved()
    {
        RemoveEventListener<Event>(Event.EnterFrame, OnFrameEnter);
        // After leaving the stage, every compact inventory panel for the local player is
        // refreshed.
        CompactInventoryPanel.RefreshAllFor(Map.LocalPlayer);
    }

    private void OnFrameEnter()
    {
        // StartEntrance is retried on each visible frame until it reports true, then never again.
        if (Visible && !_entranceStarted && _grid?.StartEntrance() == true)
            _entranceStarted = true;

        var rows = GetRows();
        if (rows != _knownRows)
        {
            _knownRows = rows;
            // When the count reaches the pending target, the offset jumps to the bottom of the
            // unfiltered content so new rows are in view, and the request clears before
            // RefreshContent so the rebuilt button can enable again.
            if (_requestedRows > 0 && rows >= _requestedRows)
            {
                _scrollOffset = GetMaxScrollOffset(rows, null);
                _requestedRows = 0;
                _unlockWaitFrames = 0;
            }
            RefreshContent();
        }

        // The short-circuit decrements only while frames remain: 90 frames after a purchase
        // without growth, the request is dropped.
        if (_requestedRows > 0 && _unlockWaitFrames > 0 && --_unlockWaitFrames == 0)
        {
            _requestedRows = 0;
            UpdateUnlockState();
        }

        // Runs every frame so the button follows Fame changes and the pending state.
        UpdateUnlockState();
        if (_refreshRequested)
        {
            _refreshRequested = false;
            RefreshContent();
        }
    }

    /// <summary>
    /// The vault's row count is kept between 2 and 32: VaultRows 0 gives 2, 40 gives 32.
    /// </summary>
    private int GetRows() =>
        Math.Clamp(_vault.VaultRows, 2, GetMaxRows());

    private int GetMaxRows() =>
        VaultMaxRows;

    /// <summary>
    /// Picking the current category is a no-op; a new one resets scrolling to the top before the
    /// rebuild.
    /// </summary>
    private void SelectCategory(VaultCategory category) {
        if (_category == category)
            return;
        _category = category;
        _filterDropdown?.SetSelected(_category);
        _scrollOffset = 0;
        RefreshContent();
    }

    /// <summary>
    /// Returns null for All, which callers read as no filtering. Usable first excludes ability
    /// items, so an item that is both appears only under Ability.
    /// </summary>
    private Func<ItemDesc, bool>? GetFilter() => _category switch {
        VaultCategory.Weapon => item => item.SlotType is 1 or 2 or 3 or 8 or 17 or 24 or 26,
        VaultCategory.Ability => IsAbilityItem,
        VaultCategory.Armor => item => item.SlotType is >= 6 and <= 7 or 14,
        VaultCategory.Ring => item => item.SlotType == 9,
        VaultCategory.Usable => item => !IsAbilityItem(item) && (item.Consumable || item.Potion || item.Usable || item.InvUse || item.SlotType == 10),
        _ => null
    };

    /// <summary>
    /// Shared by the Ability filter and the exclusion inside the Usable filter.
    /// </summary>
    private static bool IsAbilityItem(ItemDesc item) =>
        item.SlotType is 4 or 5 or 11 or 12 or 13 or 15 or 16 or 18 or 19 or 20 or 21 or 22 or 23 or 25 or 27 or 28;

    /// <summary>
    /// The Enabled check keeps repeated clicks from sending a second request. The result is seen
    /// only when the vault's row count grows, which OnFrameEnter watches against _requestedRows.
    /// </summary>
    private void UnlockRow() {
        if (_unlock is not { Enabled: true })
            return;

        _requestedRows = GetRows() + RowsPerUnlock;
        _unlockWaitFrames = UnlockTimeoutFrames;
        _unlock.SetEnabled(false);
        var packet = BasePacket<BuyVaultRow>.CreatePacket();
        packet.ObjectId = _vault.ObjectId;
        Client.QueuePacket(packet);
    }

    /// <summary>
    /// Both branches differ only in compactOccupied, which is true for the gift chest.
    /// </summary>
    private void RefreshContent()
    {
        var rows = GetRows();
        var filter = GetFilter();
        if (_giftChest)
            RefreshScrolledContent(rows, filter, compactOccupied: true);
        else
            RefreshScrolledContent(rows, filter, compactOccupied: false);
    }

    private void RefreshScrolledContent(int rows, Func<ItemDesc, bool>? filter, bool compactOccupied)
    {
        // Offset is clamped before the grid is built, so a shrinking content height never leaves
        // the grid scrolled past its end.
        var showUnlock = ShouldShowUnlock(rows, filter);
        var maxOffset = GetMaxScrollOffset(rows, filter, compactOccupied);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, maxOffset);

        if (_gridViewport != null)
            RemoveChild(_gridViewport);
        _gridViewport = null;
        _grid = null;
        if (_lockedSection != null)
            RemoveChild(_lockedSection);
        _lockedSection = null;
        _unlock = null;

        var viewportHeight = GetViewportHeight(showUnlock);
        var visibleRows = GetVisibleRows(viewportHeight);
        _gridViewport = new Container(new ContainerConfig
        {
            X = GridX,
            Y = GridY,
            Width = VaultGrid.GridWidth,
            Height = viewportHeight,
            EnableClip = true
        });
        // The grid gets its entrance flag only while no entrance has started, and flags a refresh
        // through _refreshRequested instead of rebuilding directly.
        _grid = new VaultGrid(_vault, _scrollOffset, rows, filter, () => _refreshRequested = true, compactOccupied, visibleRows, !_entranceStarted);
        _gridViewport.AddChild(_grid);

        // If no items match the filter (or no gifts at all), show an empty state hint
        if (_giftChest && GetItemCount(rows, filter, compactOccupied: true) == 0)
        {
            var emptyText = filter == null ? "Gift Chest is empty." : "No items match this filter.";
            _gridViewport.AddChild(new SimpleText(new TextConfig
            {
                Text = emptyText,
                X = VaultGrid.GridWidth / 2,
                Y = 32 + 64,
                FontSize = 18,
                FontType = FontType.MyriadProSemiBold,
                Color = 0xAEB1B8,
                Anchor = UiAnchor.CenterTop
            }));
        }

        AddChild(_gridViewport);
        UpdatePageText();

        if (showUnlock)
            AddLockedRow(rows);
        UpdateUnlockState();
    }

    private void AddPlayerSlots() {
        var player = Map.LocalPlayer;
        if (player == null)
            return;

        _playerSlots = new StorageInventoryPanel(player)
        {
            X = 1014,
            Y = 392
        };
        AddChild(_playerSlots);
    }
    /// <summary>
    /// Scans the first rows * 8 slots, capped by the Equipment length, and counts non-null items
    /// that pass the filter.
    /// </summary>
    private int CountFilteredSlots(int rows, Func<ItemDesc, bool> filter) {
        var count = 0;
        for (var index = 0; index < rows * 8 && index < _vault.Equipment.Length; index++) {
            var item = _vault.Equipment[index];
            if (item != null && filter(item))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Like CountFilteredSlots, but a null filter counts every occupied slot.
    /// </summary>
    private int CountGiftSlots(int rows, Func<ItemDesc, bool>? filter)
    {
        var count = 0;
        for (var index = 0; index < rows * 8 && index < _vault.Equipment.Length; index++)
        {
            var item = _vault.Equipment[index];
            if (item != null && (filter == null || filter(item)))
                count++;
        }

        return count;
    }

    /// <summary>
    /// An unfiltered ordinary vault counts every slot, empty ones included: 4 rows give min(32,
    /// Equipment length). Filtered or gift views count only matching items.
    /// </summary>
    private int GetItemCount(int rows, Func<ItemDesc, bool>? filter, bool compactOccupied)
    {
        if (compactOccupied)
            return CountGiftSlots(rows, filter);

        return filter == null
            ? Math.Min(rows * 8, _vault.Equipment.Length)
            : CountFilteredSlots(rows, filter);
    }

    /// <summary>
    /// Rounds the item count up to blocks of 16 with a minimum of 1: 0 items give 1, 17 give (17 +
    /// 15) / 16 = 2.
    /// </summary>
    private static int GetContentRows(int itemCount) =>
        Math.Max(1, (itemCount + SlotsPerUnlock - 1) / SlotsPerUnlock);

    /// <summary>
    /// Content height minus viewport height, never below 0; the viewport is shorter whenever the
    /// unlock row is shown.
    /// </summary>
    private int GetMaxScrollOffset(int rows, Func<ItemDesc, bool>? filter, bool compactOccupied = false)
    {
        var contentRows = GetContentRows(GetItemCount(rows, filter, compactOccupied));
        return Math.Max(0, GetContentHeight(contentRows) - GetViewportHeight(ShouldShowUnlock(rows, filter)));
    }

    /// <summary>
    /// n tiles plus n - 1 gaps, so one content row is exactly one TileSize tall.
    /// </summary>
    private static int GetContentHeight(int contentRows) =>
        contentRows * VaultGrid.TileSize + Math.Max(0, contentRows - 1) * VaultGrid.Gap;

    /// <summary>
    /// 720 - 82 - 24 = 614 px, or 614 - 36 = 578 px when the unlock row (28 px plus an 8 px gap) is
    /// shown.
    /// </summary>
    private static int GetViewportHeight(bool showUnlock) =>
        PanelHeight - GridY - BottomPadding - (showUnlock ? UnlockButtonHeight + UnlockGap : 0);

    /// <summary>
    /// Only an ordinary vault, unfiltered and below 32 rows, shows the unlock row.
    /// </summary>
    private bool ShouldShowUnlock(int rows, Func<ItemDesc, bool>? filter) =>
        !_giftChest && filter == null && rows < GetMaxRows();

    /// <summary>
    /// Divides the viewport by RowStride rounding up, adds one more row, and never returns less
    /// than 1.
    /// </summary>
    private static int GetVisibleRows(int viewportHeight) =>
        Math.Max(1, (viewportHeight + VaultGrid.RowStride - 1) / VaultGrid.RowStride + 1);

    private void UpdatePageText() {
    }

    /// <summary>
    /// Only the sign of Delta is used, so any positive wheel delta moves the offset 12 px towards
    /// the top.
    /// </summary>
    private void OnScroll(MouseEvent args) {
        var nextOffset = _scrollOffset - Math.Sign(args.Delta) * ScrollStep;
        SetScrollOffset(nextOffset);
        args.StopImmediatePropagation();
    }

    /// <summary>
    /// Clamps the offset and, if it changed, hands it to the existing grid without a rebuild.
    /// </summary>
    private void SetScrollOffset(int offset) {
        var maxOffset = GetMaxScrollOffset(GetRows(), GetFilter(), _giftChest);
        offset = Math.Clamp(offset, 0, maxOffset);

        if (offset == _scrollOffset)
            return;
        _scrollOffset = offset;
        _grid?.SetScrollOffset(_scrollOffset);
        UpdatePageText();
    }

    private void AddLockedRow(int rows) {
        // 82 + 578 + 8 = 668, so the 28 px button ends at 696, 24 px above the panel's bottom
        // edge.
        var sectionY = GridY + GetViewportHeight(showUnlock: true) + UnlockGap;
        _lockedSection = new Sprite {
            X = GridX,
            Y = sectionY
        };

        // N0 formats 2000 with the current culture's group separator, such as "2,000".
        _unlock = new VaultButton($"Unlock {SlotsPerUnlock} slots   |   {RowCost:N0} Fame", VaultGrid.GridWidth, UnlockButtonHeight, UnlockRow, 14);
        _lockedSection.AddChild(_unlock);
        AddChild(_lockedSection);
        UpdateUnlockState();
    }

    private void UpdateUnlockState() {
        var fame = Map.LocalPlayer?.Fame ?? 0;
        // With no local player the cost is treated as affordable.
        var canAfford = Map.LocalPlayer == null || fame >= RowCost;
        // At 31 rows the unlock row is shown but disabled, since 31 + 2 exceeds 32.
        _unlock?.SetEnabled(_requestedRows == 0 && canAfford && GetRows() + RowsPerUnlock <= GetMaxRows());
    }

    /// <summary>
    /// Maps a category to an index into the local player's SlotTypes; All, Usable, a missing player
    /// or a too-short list give 0.
    /// </summary>
    private static int GetFilterSlotType(VaultCategory category) {
        var index = category switch {
            VaultCategory.Weapon => 0,
            VaultCategory.Ability => 1,
            VaultCategory.Armor => 2,
            VaultCategory.Ring => 3,
            _ => -1
        };

        var slots = Map.LocalPlayer?.Properties?.SlotTypes;
        return slots == null || index < 0 || index >= slots.Count ? 0 : slots[index];
    }

    /// <summary>
    /// Callers check IconAtlasName first, so All never gets here; Usable always maps to slot type 0
    /// and uses its atlas icon.
    /// </summary>
    private static Alloy.UiLib.Data.TextureInfo GetFilterIcon(VaultFilterOption option) {
        var slotType = GetFilterSlotType(option.Category);
        return slotType > 0
            ? ItemConstants.GetSlot(slotType)
            : RenlaLio.Utils.TextureHelper.FromUiAtlas(option.IconAtlasName!, 0);
    }
}
