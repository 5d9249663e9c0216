/*
 * Builds a market window that lets the player browse an item catalog, page through offers, buy
 * with one of two currencies, list an inventory item for sale, cancel their own offers and read
 * their trade history. The data lives in the static MarketState (query, items, offers, history,
 * wallet, busy and loading flags, a version counter). The window writes its filters into
 * MarketState.Query and calls RequestPage, then polls MarketState every frame. OnFrameEnter calls
 * Refresh when the version, the wallet hash or, on the sell tab, the inventory hash changes.
 * Refresh clears `_content` and rebuilds the catalog, then the tab-specific area, then the page
 * controls. Buying, cancelling and listing all pass through a modal confirmation, which calls its
 * commit action only if MarketState is not busy at that moment.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Display;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using Common.Game;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.Market;

public sealed class MarketWindow : Sprite
{
    private static readonly ColorTransform FrameTint = new(0.18f, 0.40f, 0.78f);
    /// <summary>
    /// Resting tint for every slot and row frame; MouseOut handlers and SetOfferVisualTint return
    /// frames to it when they are neither hovered nor selected.
    /// </summary>
    private static readonly ColorTransform SlotAssetTint = CompactInventoryPanel.PanelAssetTint;
    /// <summary>
    /// Item-slot tints. SetOfferVisualTint picks among plain, hovered, selected and
    /// selected-while-hovered from two flags, so these three plus SlotAssetTint cover all four
    /// states.
    /// </summary>
    private static readonly ColorTransform MarketSlotHoverTint = new(1.18f, 1.18f, 1.18f);
    private static readonly ColorTransform MarketSlotSelectedTint = new(1.45f, 1.20f, 0.75f);
    private static readonly ColorTransform MarketSlotSelectedHoverTint = new(1.62f, 1.34f, 0.86f);
    /// <summary>
    /// Row-frame tints for offer rows and history rows, paired with the slot tints above by the
    /// same selected/hovered rule.
    /// </summary>
    private static readonly ColorTransform OfferRowHoverTint = new(0.84f, 0.84f, 0.84f);
    private static readonly ColorTransform OfferRowSelectedTint = new(0.92f, 0.78f, 0.46f);
    private static readonly ColorTransform OfferRowSelectedHoverTint = new(1.05f, 0.90f, 0.56f);
    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    /// <summary>
    /// Price caps are applied both as the inputs' MaxNumber and by NormalizeNumber's clamp. Both
    /// fit in an int, so int.Parse on normalized text cannot overflow.
    /// </summary>
    private const int MaxFamePrice = 999999999;
    private const int MaxScrapPrice = 9999999;
    /// <summary>
    /// Catalog grid: five 56 px slots with 8 px gaps span 5*56 + 4*8 = 312 px. AddCatalog insets
    /// each cell by 1 px, so the grid fills the 314 px viewport exactly.
    /// </summary>
    private const int CatalogColumns = 5;
    private const int CatalogSlotSize = 56;
    private const int CatalogSlotGap = 8;
    private const int CatalogViewportX = 32;
    private const int CatalogViewportY = 180;
    private const int CatalogViewportWidth = 314;
    private const int CatalogViewportHeight = 464;
    private const int OfferViewportX = 380;
    private const int OfferViewportY = 180;
    private const int OfferViewportWidth = 450;
    private const int OfferViewportHeight = 464;
    /// <summary>
    /// Offer rows share the catalog slot height, so an offer row's item slot matches a catalog
    /// cell. With OfferColumns at 1, OfferColumnGap has no effect on layout.
    /// </summary>
    private const int OfferRowHeight = CatalogSlotSize;
    private const int OfferRowGap = 2;
    private const int OfferColumns = 1;
    private const int OfferColumnGap = CatalogSlotGap;
    private const int OfferListPadding = 1;
    /// <summary>
    /// Card width 438 plus 1 px padding on each side stays inside the 450 px offer viewport.
    /// </summary>
    private const int OfferCardWidth = 438;
    private const int OfferItemSlotSize = CatalogSlotSize;
    /// <summary>
    /// Icons are at most 40 px and are centred in a 56 px slot, then nudged by these offsets:
    /// (56-40)/2 + 1 = 9 across and 8 + 2 = 10 down, before any per-item X offset.
    /// </summary>
    private const int MarketItemIconSize = 40;
    private const int MarketItemOffsetX = 1;
    private const int MarketItemOffsetY = 2;
    private const int MarketPrefixOffsetX = 4;
    private const int MarketRarityAuraSize = 40;
    /// <summary>
    /// Computed once when the type is initialized. It holds the ring offsets and alphas that
    /// AddMarketItemVisual stamps around an icon for rarity glow.
    /// </summary>
    private static readonly (int X, int Y, float Alpha)[] RarityAuraOffsets = BuildRarityAuraOffsets();
    /// <summary>
    /// Preview column starts at 380 + 450 + 34 = 864, so its 400 px width ends at 1264, inside the
    /// 1280 px panel.
    /// </summary>
    private const int PreviewX = OfferViewportX + OfferViewportWidth + 34;
    private const int PreviewY = 180;
    private const int PreviewWidth = 400;
    private const int PreviewHeight = 464;
    /// <summary>
    /// Preview tooltips are drawn at 90 %. Their widths and heights are multiplied by this scale
    /// and rounded up before they are centred or given a scroll range.
    /// </summary>
    private const float PreviewScale = 0.90f;
    private const int PreviewContentOffsetX = 0;
    private const int FilterButtonY = 132;
    private const int FilterButtonGap = 8;
    private const int FilterButtonWidth = 144;
    /// <summary>
    /// The sell grid is 4 columns of 56 px with 5 px gaps, 4*56 + 3*5 = 239 px wide.
    /// </summary>
    private const int SellSlotSize = 56;
    private const int SellSlotGap = 5;
    private const int SellPriceInputWidth = 150;
    private readonly Action _close;

    /// <summary>
    /// Keyed by tab id ("buy", "sell", "mine", "history"); RefreshNavigation walks it to highlight
    /// the current tab and disable all tabs while busy.
    /// </summary>
    private readonly Dictionary<string, MarketButton> _tabs = new();
    private readonly SimpleText _fameAmountText;
    private readonly SimpleText _scrapAmountText;
    private readonly TextInput _fameInput;
    private readonly TextInput _scrapInput;
    private readonly MarketButton _listItemButton;
    private readonly MarketButton _typeButton;
    private readonly MarketButton _rarityButton;
    private readonly MarketButton _sortButton;

    private bool IsHistory => _tab == "history";
    /// <summary>
    /// Created in AddSearch, which the constructor calls before Refresh or the frame handler can
    /// read it.
    /// </summary>
    private TextInput _searchInput = null!;
    /// <summary>
    /// Last trimmed search text seen by UpdateMarket. A change here starts the search debounce
    /// instead of querying at once.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Start time for the window fade-in; UpdateMarket ramps Alpha from 0 to 1 over 180 ms from
    /// this tick.
    /// </summary>
    private long _openedAt = Environment.TickCount64;
    /// <summary>
    /// Created by the sell footer and not reset by Refresh, so UpdateMarket only writes to it while
    /// the sell tab is active.
    /// </summary>
    private SimpleText? _netText;
    private SimpleText _statusText = null!;
    private MarketButton _historyMode = null!;
    /// <summary>
    /// Either "purchases" or "sales"; QueryChanged sends it as the query scope on the history tab,
    /// and it picks the counterparty and amount columns.
    /// </summary>
    private string _historyScope = "purchases";
    private MarketButton _clearFilter = null!;
    private MarketButton _refreshButton = null!;
    /// <summary>
    /// Empty until a history row is shown; AddHistory falls back to the first trade when this id is
    /// not on the current page.
    /// </summary>
    private string _selectedHistoryId = "";
    /// <summary>
    /// Trade id to row frame, so ShowHistoryDetails can retint just the old and new rows without
    /// rebuilding the list. It is cleared at the start of AddHistory.
    /// </summary>
    private readonly Dictionary<string, NineSliceImage> _historyVisuals = new();
    /// <summary>
    /// Holds everything Refresh rebuilds. The header, tabs, filter buttons, search and price inputs
    /// are direct children of the window and survive Clear(_content).
    /// </summary>
    private readonly Sprite _content = new();
    private Sprite? _offerFooter;
    /// <summary>
    /// Non-null while the modal is open. ShowConfirmation refuses a second one, and UpdateMarket
    /// passes false to MarketState.Tick while it is open.
    /// </summary>
    private Sprite? _confirmation;
    /// <summary>
    /// Offer id to its row frame and item-slot frame, filled by AddOfferRow and cleared by Refresh,
    /// so selection and hover change tints in place.
    /// </summary>
    private readonly Dictionary<int, (NineSliceImage Frame, NineSliceImage ItemSlot)> _offerVisuals = new();
    /// <summary>
    /// The shown tooltip and the key it was built from (type, quality data, enchant id, hint flag).
    /// EnsureTooltip compares this key to skip rebuilding on every mouse move.
    /// </summary>
    private EquipmentToolTip? _tooltip;
    private ushort _tooltipType;
    private string _tooltipQualityData = "";
    private string _tooltipEnchantId = "";
    private bool _tooltipUseHint;
    /// <summary>
    /// Snapshots of MarketState.Version and the wallet and inventory hashes as of the last Refresh;
    /// OnFrameEnter rebuilds when any of them differs.
    /// </summary>
    private int _seenVersion = -1;
    private int _seenWalletHash;
    private int _seenInventoryHash;
    /// <summary>
    /// Scroll offsets in pixels. Each pair is clamped to 0..max, where max is content height minus
    /// viewport height, never below 0.
    /// </summary>
    private int _catalogScrollY;
    private int _catalogMaxScroll;
    private int _offerScrollY;
    private int _offerMaxScroll;
    private int _previewScrollY;
    private int _previewMaxScroll;
    /// <summary>
    /// -1 means no offer. Clicks only set the pending id, and OnFrameEnter applies it on the next
    /// frame.
    /// </summary>
    private int _selectedOfferId = -1;
    private int _pendingSelectedOfferId = -1;
    private Sprite? _catalogList;
    private Sprite? _offerList;
    private Sprite? _previewViewport;
    private Sprite? _previewContent;
    /// <summary>
    /// Sell slot token: "1".."8" for the main inventory, or "b1".."b8" for the backpack, stored
    /// lowercase. TryGetSelectedSellItem maps it back to an equipment index.
    /// </summary>
    private string _selectedSellSlot = "";
    private string _tab = "buy";
    private string _typeFilter = "All";
    private string _rarityFilter = "All";
    private string _sort = "Newest";
    /// <summary>
    /// 0 means no catalog item filter. A nonzero type is sent as Query.ItemType and shows the "All
    /// items" button.
    /// </summary>
    private ushort _selectedItemType;
    /// <summary>
    /// 0 means no search is pending. Otherwise it holds the tick of the last text change, and the
    /// query fires once 350 ms pass without another change.
    /// </summary>
    private long _searchChangedAt;
    /// <summary>
    /// Start tick of the preview fade; UpdateMarket takes the preview from .65 to full alpha over
    /// 160 ms from here.
    /// </summary>
    private long _previewAnimationAt;

    /// <summary>
    /// Builds the persistent controls first, then adds `_content` so rebuilt content draws above
    /// them, then the search box. The final Refresh fills the change-detection snapshots, so the
    /// first frame does not rebuild again unless something changed.
    /// </summary>
    public MarketWindow(Action close)
    {
        _close = close;
        MouseEnabled = true;
        GameWindowStyle.AddWindowChrome(this, "Market", _close, FrameTint);

        AddHeaderCurrency("Currency/Fame", 42, 32, out _fameAmountText);
        AddHeaderCurrency("Currency/Scrap", 254, 32, out _scrapAmountText);
        AddChild(new SimpleText(new TextConfig
        {
            Text = "Tax on sale: 5%",
            X = 808,
            Y = 51,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xD8D8D8,
            Anchor = UiAnchor.CenterLeft,
            MaxWidth = 220
        }));
        AddNavigation();

        // The text comes from a function, so RefreshText re-reads the current filter value after a
        // cycle.
        _typeButton = new MarketButton(() => "Type: " + _typeFilter, FilterButtonWidth, 30, CycleType, 13)
        {
            X = OfferViewportX,
            Y = FilterButtonY
        };
        _rarityButton = new MarketButton(() => "Rarity: " + _rarityFilter, FilterButtonWidth, 30, CycleRarity, 13)
        {
            X = OfferViewportX + FilterButtonWidth + FilterButtonGap,
            Y = FilterButtonY
        };
        _sortButton = new MarketButton(() => _sort, FilterButtonWidth, 30, CycleSort, 13)
        {
            X = OfferViewportX + ((FilterButtonWidth + FilterButtonGap) * 2),
            Y = FilterButtonY
        };
        AddChild(_typeButton);
        AddChild(_rarityButton);
        AddChild(_sortButton);

        // The price inputs start off-screen and are hidden by Refresh. AddSellPriceInput moves the
        // same instances into the sell footer on each rebuild, so typed prices survive a refresh.
        _fameInput = AddInput("0", -1000, -1000, SellPriceInputWidth, false, true, true, MaxFamePrice, true);
        _scrapInput = AddInput("0", -1000, -1000, SellPriceInputWidth, false, true, true, MaxScrapPrice, true);
        // Also parked off-screen; AddSellPreviewFooter positions it, shows it and reparents it
        // under the footer.
        _listItemButton = new MarketButton("List item", 356, 34, SellSelected, 14)
        {
            X = -1000,
            Y = -1000
        };
        AddChild(_listItemButton);

        AddChild(_content);
        AddSearch();
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        Refresh();
    }

    public void Layout(int contentWidth, int screenHeight) =>
        GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);

    /// <summary>
    /// Drops focus from the search and both price inputs and removes any floating tooltip, so
    /// neither keyboard focus nor a tooltip outlives the window.
    /// </summary>
    public void DisposeInputs()
    {
        _searchInput?.UnFocus(false);
        HideTooltip();
        _fameInput.UnFocus(false);
        _scrapInput.UnFocus(false);
    }

    /// <summary>
    /// Centred inputs get a 17 pt font, others 15 pt; input is capped at 16 characters. Focusing
    /// clears pending player movement and calls SetManualFocus(false); unfocusing sets it back to
    /// true.
    /// </summary>
    private TextInput AddInput(string placeholder, int x, int y, int width, bool showBox = true,
        bool numbersOnly = false, bool centerText = false, int maxNumber = int.MaxValue, bool groupNumberText = false)
    {
        var input = new TextInput(new InputConfig
        {
            X = x,
            Y = y,
            Width = width,
            FontSize = centerText ? 17 : 15,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 2,
            DefaultText = placeholder,
            ShowBox = showBox,
            NumbersOnly = numbersOnly,
            CenterText = centerText,
            GroupNumberText = groupNumberText,
            MaxNumber = maxNumber,
            MaxCharacters = 16,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        });
        AddChild(input);
        return input;
    }

    /// <summary>
    /// Draws twelve black copies of the currency icon around the real one as a soft shadow. Copies
    /// 2 px away are faintest (.2), diagonals are medium (.32) and the 1 px neighbours are darkest
    /// (.65). The amount text sits 26 + 9 = 35 px to the right.
    /// </summary>
    private void AddHeaderCurrency(string atlasName, int x, int y, out SimpleText amountText)
    {
        var texture = TextureHelper.FromUiAtlas(atlasName);
        foreach (var (offsetX, offsetY, alpha) in new (int X, int Y, float Alpha)[]
                 {
                     (-2, 0, .2f), (2, 0, .2f), (0, -2, .2f), (0, 2, .2f),
                     (-1, -1, .32f), (1, -1, .32f), (-1, 1, .32f), (1, 1, .32f),
                     (-1, 0, .65f), (1, 0, .65f), (0, -1, .65f), (0, 1, .65f)
                 })
        {
            var shadow = new ObjectRect(new ObjectRectConfig
            {
                Texture = texture,
                X = x + offsetX,
                Y = y + offsetY,
                Width = 26,
                Height = 26,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            shadow.ColorTransformation = new ColorTransform(0f, 0f, 0f, alpha, 0, 0, 0, 0);
            shadow.SetColorSecondary(0, 0);
            AddChild(shadow);
        }
        AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = texture,
            X = x,
            Y = y,
            Width = 26,
            Height = 26,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
        amountText = new SimpleText(new TextConfig
        {
            Text = "0",
            X = x + 26 + 9,
            Y = y + 4,
            FontSize = 25,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            OutlineThickness = 3,
            OutlineColor = 0x000000,
            Anchor = UiAnchor.TopLeft
        });
        AddChild(amountText);
    }

    /// <summary>
    /// Tabs are laid out left to right from x = 32, each advancing by its width plus 8: buy 32,
    /// sell 132, mine 232, history 378. That leaves x at 510, so the history-scope toggle sits at
    /// 522.
    /// </summary>
    private void AddNavigation()
    {
        var x = CatalogViewportX;
        foreach ((var id, var text, var width) in new[]
                 {
                     ("buy", "Buy", 92),
                     ("sell", "Sell", 92),
                     ("mine", "My offers", 138),
                     ("history", "History", 124)
                 })
        {
            var tab = id;
            var button = new MarketButton(text, width, 30, () => SetTab(tab), 15) { X = x, Y = 88 };
            AddChild(button);
            _tabs[id] = button;
            x += width + FilterButtonGap;
        }
        // Flips between purchases and sales, refreshes its own label and re-queries, because the
        // scope is part of MarketState.Query.
        _historyMode = new MarketButton(() => _historyScope == "purchases" ? "Purchases" : "Sales",
            150, 30, () => { _historyScope = _historyScope == "purchases" ? "sales" : "purchases"; _historyMode.RefreshText(); QueryChanged(); }, 14) { X = x + 12, Y = 88 };
        AddChild(_historyMode);
        // The click is ignored while a page is loading or a transaction is busy; RefreshNavigation
        // also disables the button in those states.
        _refreshButton = new MarketButton(() => MarketState.Loading ? "Updating..." : "Refresh", 136, 30,
            () => { if (!MarketState.Loading && !MarketState.Busy) MarketState.RequestPage(false); }, 14) { X = 1108, Y = 88 };
        AddChild(_refreshButton);
        // Clears the catalog item filter; RefreshNavigation shows this button only while
        // `_selectedItemType` is nonzero.
        _clearFilter = new MarketButton("All items", 142, 30, () => { _selectedItemType = 0; QueryChanged(); }, 14)
        { X = PreviewX, Y = FilterButtonY };
        AddChild(_clearFilter);
        _statusText = Label("", CatalogViewportX, 697, 12, 0xBEBEBE, 1200);
        AddChild(_statusText);
    }

    /// <summary>
    /// The search box has no change handler. UpdateMarket polls its text each frame and debounces
    /// it into QueryChanged.
    /// </summary>
    private void AddSearch()
    {
        var frame = new Sprite { X = CatalogViewportX, Y = 130 };
        AddSlotFrame(frame, CatalogViewportWidth, 34, SlotAssetTint);
        AddChild(frame);
        _searchInput = new TextInput(new InputConfig
        {
            X = CatalogViewportX + 8,
            Y = 139,
            Width = CatalogViewportWidth - 16,
            FontSize = 16,
            FontType = FontType.Bold,
            DefaultText = "Search items...",
            MaxCharacters = 60,
            OutlineThickness = 1,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        });
        AddChild(_searchInput);
    }

    /// <summary>
    /// Resets all three scroll offsets and copies every filter into MarketState.Query with Page 0,
    /// then requests data and rebuilds at once so loading states show. The scope is the history
    /// scope on the history tab, "mine" on My offers, and "buy" on both the buy and sell tabs.
    /// </summary>
    private void QueryChanged()
    {
        _offerScrollY = _catalogScrollY = _previewScrollY = 0;
        var q = MarketState.Query;
        q.Scope = IsHistory ? _historyScope : _tab == "mine" ? "mine" : "buy";
        q.Search = _searchText; q.Type = _typeFilter; q.Rarity = _rarityFilter;
        q.Sort = _sort; q.ItemType = _selectedItemType; q.Page = 0;
        MarketState.RequestPage(true); Refresh();
    }

    /// <summary>
    /// Only toggles state on existing buttons and never rebuilds them. Every tab and the scope
    /// toggle are disabled while MarketState.Busy, and Refresh is also disabled while loading.
    /// </summary>
    private void RefreshNavigation()
    {
        foreach ((var id, var tab) in _tabs) { tab.SetSelected(id == _tab); tab.SetEnabled(!MarketState.Busy); }
        _historyMode.Visible = IsHistory;
        _historyMode.SetEnabled(!MarketState.Busy);
        _clearFilter.Visible = _selectedItemType != 0;
        _refreshButton.SetEnabled(!MarketState.Busy && !MarketState.Loading);
        _refreshButton.RefreshText();
    }

    /// <summary>
    /// Runs every frame before change detection. It ticks MarketState, debounces search, animates
    /// the window and preview fades, updates the sell net preview and turns MarketState.Result into
    /// the status line.
    /// </summary>
    private void UpdateMarket()
    {
        // The flag is false on the sell tab and while a confirmation is open, and true otherwise.
        MarketState.Tick(_tab != "sell" && _confirmation == null);
        var now = Environment.TickCount64;
        // While the placeholder is showing, the search counts as empty, so the placeholder is
        // never sent as a query.
        var text = _searchInput.IsDefaultText ? "" : _searchInput.Text.Trim();
        // A new search term also drops the catalog item filter and restarts the debounce. Typing
        // at t = 1000 and again at t = 1200 queries on the first frame after t = 1550.
        if (text != _searchText) { _searchText = text; _selectedItemType = 0; _searchChangedAt = now; }
        if (_searchChangedAt > 0 && now - _searchChangedAt > 350) { _searchChangedAt = 0; QueryChanged(); }
        Alpha = Math.Clamp((now - _openedAt) / 180f, 0, 1);
        // The preview fades in from 65 % opacity over 160 ms after a selection.
        if (_previewViewport != null) _previewViewport.Alpha = .65f + .35f * Math.Clamp((now - _previewAnimationAt) / 160f, 0, 1);
        if (_netText != null && _tab == "sell")
        {
            // NormalizeNumber keeps only digits and clamps, so int.Parse cannot throw here;
            // "1,200" becomes 1200. The list button is enabled only when not busy and at least one
            // price is above zero.
            var fame = int.Parse(NormalizeNumber(_fameInput.Text, MaxFamePrice));
            var scrap = int.Parse(NormalizeNumber(_scrapInput.Text, MaxScrapPrice));
            _netText.SetText(NetPreview(fame, scrap)); _listItemButton.SetEnabled(!MarketState.Busy && (fame > 0 || scrap > 0)); }
        // Maps each MarketState.Result code to player-facing text; any other code, including none,
        // falls back to a loading or auto-refresh hint.
        _statusText.SetText(MarketState.Result switch { "processing" => "Processing transaction...", "bought" => "Purchased. Your item is in Gift Chest.",
            "listed" => "Offer listed for 24 hours.", "cancelled" => "Offer cancelled. Your item is in Gift Chest.", "timeout" => "Response delayed. Check My offers / History before retrying.", "offline" => "Market did not respond. Retrying...", "missing" or "expired" => "This offer is no longer available. The list has been updated.", "deliveryfailed" => "Transaction failed. Check your balance and free Gift Chest space.", "blocked" => "This item cannot be traded.", "changed" => "Inventory changed. Select the item again.", "empty" => "That inventory slot is empty. Select another item.", "nobackpack" or "locked" => "This inventory slot is unavailable.", "error" => "Market is unavailable. Please try again.", "own" or "notowner" => "This action is not available for that offer.", "badcurrency" => "This offer does not accept that currency.", "pricelimit" or "invalid" => "Check the item and prices, then try again.", _ => MarketState.Loading ? "Updating market..." : "Offers refresh automatically every 8 seconds." });
        // While busy the status text pulses: sin² runs from 0 to 1, so alpha swings between .72
        // and 1 with a period of π·250 ≈ 785 ms.
        _statusText.Alpha = MarketState.Busy ? .72f +.28f*(float)Math.Sin(now/250.0)*(float)Math.Sin(now/250.0) : 1;
    }

    /// <summary>
    /// The sell tab has no paging. Page count is Total divided by 8, rounded up, with a minimum of
    /// 1; Total 17 gives (17 + 7) / 8 = 3 pages.
    /// </summary>
    private void AddPageControls()
    {
        if (_tab == "sell") return;
        var pages = Math.Max(1, (MarketState.Total + 8 - 1) / 8);
    var previous = new MarketButton("Previous", 100, 28, () => ChangePage(-1), 13) { X = OfferViewportX, Y = 663 };
    var next = new MarketButton("Next", 100, 28, () => ChangePage(1), 13) { X = OfferViewportX + OfferViewportWidth - 100, Y = 663 };
        // Previous needs a page above 0 and Next needs a page below the last; both are off while
        // loading or busy.
        previous.SetEnabled(!MarketState.Loading && !MarketState.Busy && MarketState.Page > 0);
        next.SetEnabled(!MarketState.Loading && !MarketState.Busy && MarketState.Page + 1 < pages);
        _content.AddChild(previous);
        _content.AddChild(next);
        _content.AddChild(Label($"{MarketState.Page + 1} / {pages}  |  {MarketState.Total} results",
            492, 672, 12, 0xD6D6D6, 220));
        // The footer label under the catalog shows the filtered item's name in yellow when a
        // catalog filter is active, and a grey hint otherwise.
        var selected = MarketState.Items.FirstOrDefault(i => i.Type == _selectedItemType);
        _content.AddChild(Label(_selectedItemType == 0 ? "Click an item to filter offers" : selected.Name,
            CatalogViewportX, 668, 13, _selectedItemType == 0 ? 0xAAAAAAu : 0xFFE36A, CatalogViewportWidth));
    }

    /// <summary>
    /// Ignored while loading or busy. The page never goes below 0; the upper bound is kept only by
    /// Next being disabled on the last page.
    /// </summary>
    private void ChangePage(int delta) { if (MarketState.Loading || MarketState.Busy) return; MarketState.Query.Page = Math.Max(0, MarketState.Page + delta); _offerScrollY = 0; MarketState.RequestPage(true); }

    /// <summary>
    /// The footer sits under the 324 px offer preview: 180 + 324 + 8 = 512. Own offers get a cancel
    /// button that needs a free Gift Chest slot; other offers get one buy button per currency.
    /// </summary>
    private void AddPurchaseBar(MarketOfferEntry offer)
    {
        _offerFooter = new Sprite { X = PreviewX, Y = 512 };
        _content.AddChild(_offerFooter);
        AddTooltipPanelBackground(_offerFooter, 0, 0, PreviewWidth, 132);
        _offerFooter.AddChild(Label("OFFERED BY", 16, 11, 11, 0x9DA6AC, 180));
        _offerFooter.AddChild(Label(offer.Seller, 16, 29, 16, 0xFFE36A, 220));
        _offerFooter.AddChild(Label(offer.RemainingMinutes > 0
            ? FormatTimeLong(offer.RemainingMinutes) + " left" : "Expired", 248, 31, 13, 0xBFBFBF, 136));
        _offerFooter.AddChild(new ColorRect(new ColorRectConfig { X = 16, Y = 57, Width = PreviewWidth - 32,
            Height = 1, Color = 0x58616A, Alpha = .7f, MouseEnabled = false }));

        if (offer.Own)
        {
            _offerFooter.AddChild(Label(MarketState.FreeGiftSlots > 0
                ? "Unsold items return to Gift Chest." : "Gift Chest is full. Free a slot to return this item.",
                16, 68, 12, 0xBFBFBF, PreviewWidth - 32));
            var cancel = new MarketButton("Cancel offer", PreviewWidth - 32, 34,
                () => Confirm("Cancel this offer?", offer.ItemName, "The item will return to Gift Chest.",
                    "One free Gift Chest slot is required.", () => MarketState.Cancel(offer.Id)), 15)
            { X = 16, Y = 90 };
            cancel.SetEnabled(!MarketState.Busy && MarketState.FreeGiftSlots > 0);
            _offerFooter.AddChild(cancel);
            return;
        }

        _offerFooter.AddChild(Label(MarketState.FreeGiftSlots > 0
            ? "Choose ONE currency. Delivery: Gift Chest." : "Gift Chest is full. Free a slot first.",
            16, 68, 12, MarketState.FreeGiftSlots > 0 ? 0xBFBFBFu : 0xFF9B80, PreviewWidth - 32));

        // Two buttons share the 400 px footer: (400 - 42) / 2 = 179 px each. The second starts at
        // 16 + 179 + 10 = 205 and ends at 384, leaving a 16 px margin on each side.
        const int buttonWidth = (PreviewWidth - 42) / 2;
        const int buttonGap = 10;
        (string currency, int price, int x)[] options =
        {
            ("Fame", offer.FamePrice, 16),
            ("Scrap", offer.ScrapPrice, 16 + buttonWidth + buttonGap)
        };
        foreach ((var currency, var price, var x) in options)
        {
            // Affordability is checked against the balance in the button's own currency only.
            var owned = currency == "Fame" ? MarketState.Fame >= price : MarketState.Scrap >= price;
            // A price of 0 or less means the seller did not accept that currency; the button reads
            // "Unavailable" and stays disabled. The lowercased currency name is what Buy receives.
            var button = new MarketButton(price > 0 ? $"{price:N0} {currency}" : "Unavailable",
                buttonWidth, 34, () => Confirm("Confirm purchase", offer.ItemName,
                    $"Pay {price:N0} {currency}", "Your item will be delivered to Gift Chest.",
                    () => MarketState.Buy(offer.Id, currency.ToLowerInvariant())), 13)
            { X = x, Y = 90 };
            // A buy button is live only when the price is set, the player can afford it, a Gift
            // Chest slot is free, nothing is busy and the offer's ExpiresAt (Unix seconds) is
            // still in the future.
            button.SetEnabled(price > 0 && owned && MarketState.FreeGiftSlots > 0 && !MarketState.Busy &&
                              offer.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _offerFooter.AddChild(button);
        }
    }

    /// <summary>
    /// Same modal as ShowConfirmation, without the extra detail line.
    /// </summary>
    private void Confirm(string title, string item, string price, string note, Action commit) =>
        ShowConfirmation(title, item, price, note, null, commit);

    /// <summary>
    /// The overlay is a child of the window, not of `_content`, so a Refresh underneath does not
    /// remove it. Inputs lose focus and the tooltip is hidden so nothing behind the modal keeps
    /// input.
    /// </summary>
    private void ShowConfirmation(string title, string item, string price, string note, string? detail, Action commit)
    {
        if (MarketState.Busy || _confirmation != null) return;
        _fameInput.UnFocus(false); _scrapInput.UnFocus(false); _searchInput.UnFocus(false);
        HideTooltip();
        _confirmation = new Sprite { MouseEnabled = true };
        // A 76 % black blocker covers the whole 1280×720 panel and stops clicks, presses and wheel
        // scrolling, so nothing underneath reacts while the modal is open.
        var blocker = new ColorRect(new ColorRectConfig { Width = PanelWidth, Height = PanelHeight,
            Color = 0x000000, Alpha = .76f, MouseEnabled = true });
        foreach (var mouseEvent in new[] { MouseEvent.LeftClick, MouseEvent.LeftDown, MouseEvent.LeftUp, MouseEvent.ScrollVertical })
            blocker.AddEventListener<MouseEvent>(mouseEvent, args => args.StopImmediatePropagation());
        _confirmation.AddChild(blocker);
        // The 600×306 box is centred in the panel at (340, 207).
        var box = new Sprite { X = (PanelWidth - 600) / 2, Y = (PanelHeight - 306) / 2,
            MouseEnabled = true };
        _confirmation.AddChild(box);
        AddTooltipPanelBackground(box, 0, 0, 600, 306);
        box.AddChild(new ColorRect(new ColorRectConfig { X = 24, Y = 17, Width = 4, Height = 30,
            Color = 0xFFE36A, MouseEnabled = false }));
        box.AddChild(Label(title.ToUpperInvariant(), 40, 21, 17, 0xFFE36A, 520));
        box.AddChild(Label(item, 24, 62, 20, 0xFFFFFF, 550));
        box.AddChild(new ColorRect(new ColorRectConfig { X = 24, Y = 102, Width = 552, Height = 1,
            Color = 0x58616A, Alpha = .8f, MouseEnabled = false }));
        box.AddChild(new ColorRect(new ColorRectConfig { X = 24, Y = 118, Width = 552, Height = 50,
            Color = 0x202A26, MouseEnabled = false }));
        box.AddChild(Label(price, 38, 135, 16, 0xD8E8DB, 522));
        box.AddChild(Label(note, 24, 184, 14, 0xC8D0D2, 550));
        if (!string.IsNullOrWhiteSpace(detail)) box.AddChild(Label(detail, 24, 207, 12, 0xA8B0B4, 550));
        box.AddChild(new MarketButton("Back", 264, 38, () =>
        {
            // Back only closes the overlay; the commit is never called.
            _confirmation?.Parent?.RemoveChild(_confirmation!);
            _confirmation = null;
        }, 15, 0x41484D, 0x59636A, 0x30363B) { X = 24, Y = 247 });
        box.AddChild(new MarketButton("Confirm", 264, 38, () =>
        {
            // The overlay is removed before committing and busy is checked again, because a
            // transaction may have started between opening the modal and clicking Confirm.
            _confirmation?.Parent?.RemoveChild(_confirmation!);
            _confirmation = null;
            if (!MarketState.Busy) commit();
        }, 15) { X = 312, Y = 247 });
        AddChild(_confirmation);
    }

    /// <summary>
    /// Rows are placed straight into `_content` at 58 px steps (56 px plus a 2 px gap) with no
    /// scrolling viewport. Eight rows end at 180 + 7*58 + 56 = 642.
    /// </summary>
    private void AddHistory()
    {
        _historyVisuals.Clear();
        if (MarketState.History.Length == 0)
        {
            _content.AddChild(Label(MarketState.Loading ? "Loading history..." : "No transactions found",
                OfferViewportX, 230, 18, 0xBFBFBF, OfferViewportWidth - 10));
            _content.AddChild(Label("History starts with this market update.", OfferViewportX, 267, 13,
                0xAAAAAA, OfferViewportWidth - 10));
            return;
        }
        for (var index = 0; index < MarketState.History.Length; index++)
        {
            var trade = MarketState.History[index];
            var row = new Sprite { X = OfferViewportX, Y = 180 + index * 58, MouseEnabled = true };
            var frame = AddSlotFrame(row, OfferViewportWidth, 56, trade.Id == _selectedHistoryId ? OfferRowSelectedTint : SlotAssetTint);
            _historyVisuals[trade.Id] = frame;
            AddMarketItemVisual(row, trade.ItemType, trade.Rarity, ParseQualityData(trade.QualityData), 56);
            row.AddChild(Label(trade.ItemName, 64, 10, 14, RarityColor(trade.Rarity), 228));
            // Sales list the buyer and show the net amount in green; purchases list the seller and
            // show the price paid.
            var counterparty = _historyScope == "sales" ? trade.Buyer : trade.Seller;
            row.AddChild(Label($"{FormatListedTime(trade.CompletedAt)} | {counterparty}", 64, 34, 11, 0xBFBFBF, 258));
            row.AddChild(Label((_historyScope == "sales" ? trade.Net : trade.Price).ToString("N0"), OfferViewportWidth - 124, 12,
                15, _historyScope == "sales" ? 0x9EDB2Eu : 0xFFFFFF, 115));
            row.AddChild(Label(trade.Currency, OfferViewportWidth - 124, 34, 12, 0xBFBFBF, 110));
            var hover = new ColorRect(new ColorRectConfig { Width = OfferViewportWidth, Height = 56, Alpha = 0, MouseEnabled = true });
            hover.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () => frame.SetTint(OfferRowHoverTint));
            hover.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => frame.SetTint(trade.Id == _selectedHistoryId ? OfferRowSelectedTint : SlotAssetTint));
            hover.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => ShowHistoryDetails(trade));
            row.AddChild(hover);
            _content.AddChild(row);
        }
        // Keeps the previously selected trade if it is still on this page, otherwise selects the
        // first.
        ShowHistoryDetails(MarketState.History.FirstOrDefault(t => t.Id == _selectedHistoryId) ?? MarketState.History[0]);
    }

    /// <summary>
    /// Moves the highlight from the old row to the new one and replaces the preview and footer. The
    /// tooltip viewport is rebuilt with its own scroll range. An item type missing from
    /// ObjectLibrary leaves the preview area empty.
    /// </summary>
    private void ShowHistoryDetails(MarketTrade trade)
    {
        if (_historyVisuals.TryGetValue(_selectedHistoryId, out var old)) old.SetTint(SlotAssetTint);
        _selectedHistoryId = trade.Id;
        if (_historyVisuals.TryGetValue(trade.Id, out var selected)) selected.SetTint(OfferRowSelectedTint);
        _previewViewport?.Parent?.RemoveChild(_previewViewport);
        _offerFooter?.Parent?.RemoveChild(_offerFooter);
        _previewAnimationAt = Environment.TickCount64;
        _previewScrollY = 0;
        if (!ObjectLibrary.TypeToItem.TryGetValue(trade.ItemType, out var item)) return;
        var viewport = new Container(new ContainerConfig { X = PreviewX, Y = PreviewY,
            Width = PreviewWidth, Height = 324, EnableClip = true });
        _previewViewport = viewport;
        _content.AddChild(viewport);
        var tooltip = new EquipmentToolTip(item, ParseQualityData(trade.QualityData),
            EnchantInfo.FromId(trade.EnchantId), false, null, false, false, true)
        { Scale = new(PreviewScale, PreviewScale) };
        tooltip.X = (PreviewWidth - (int)MathF.Ceiling(tooltip.ToolWidth * PreviewScale)) / 2;
        _previewContent = new Sprite();
        viewport.AddChild(_previewContent);
        _previewContent.AddChild(tooltip);
        // Scroll range is the scaled tooltip height minus the 324 px viewport. The handler below
        // captures this local value rather than `_previewMaxScroll`.
        var max = Math.Max(0, (int)MathF.Ceiling(tooltip.ToolHeight * PreviewScale) - 324);
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, args =>
        {
            _previewScrollY = Math.Clamp(_previewScrollY - (int)(args.Delta * 42), 0, max);
            _previewContent.Y = -_previewScrollY; args.StopImmediatePropagation();
        });
        _offerFooter = new Sprite { X = PreviewX, Y = PreviewY + 324 + 8 };
        AddTooltipPanelBackground(_offerFooter, 0, 0, PreviewWidth, 132);
        _offerFooter.AddChild(Label(_historyScope == "sales" ? "Sale completed" : "Purchase completed",
            16, 14, 18, 0x9EDB2E, PreviewWidth - 40));
        _offerFooter.AddChild(Label($"Price: {trade.Price:N0} {trade.Currency}",
            16, 44, 15, 0xFFFFFF, PreviewWidth - 40));
        // Tax is derived as price minus net, so the two lines always add up to the price.
        _offerFooter.AddChild(Label($"Tax: {trade.Price - trade.Net:N0} | Seller receives: {trade.Net:N0}",
            16, 72, 13, 0xBFBFBF, PreviewWidth - 30));
        _offerFooter.AddChild(Label("Delivered to buyer's Gift Chest",
            16, 100, 13, 0xBFBFBF, PreviewWidth - 30));
        _content.AddChild(_offerFooter);
    }

    /// <summary>
    /// Applies MarketProtocol.Net to each positive price. The two results are joined with " OR "
    /// because a buyer pays in only one currency.
    /// </summary>
    private static string NetPreview(int fame, int scrap)
    {
        var values = new List<string>();
        if (fame > 0) values.Add($"{MarketProtocol.Net(fame):N0} Fame");
        if (scrap > 0) values.Add($"{MarketProtocol.Net(scrap):N0} Scrap");
        return values.Count == 0 ? "Set a price to see your proceeds" : "You receive: " + string.Join(" OR ", values);
    }

    private static SimpleText Label(string text, int x, int y, int size, uint color, int maxWidth) =>
        new(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = size,
            FontType = FontType.Bold,
            Color = color,
            MaxWidth = maxWidth
        });

    /// <summary>
    /// A pending offer click is applied first and the frame returns, so change detection waits one
    /// frame. Otherwise a rebuild happens on a new MarketState version, a wallet change, or an
    /// inventory change while on the sell tab.
    /// </summary>
    private void OnFrameEnter()
    {
        UpdateMarket();
        if (_pendingSelectedOfferId >= 0) { ApplySelectedOffer(_pendingSelectedOfferId); _pendingSelectedOfferId = -1; return; }
        var walletHash = GetWalletHash();
        if (_seenVersion != MarketState.Version || _seenWalletHash != walletHash ||
            _tab == "sell" && _seenInventoryHash != InventoryHash())
            Refresh();
    }

    /// <summary>
    /// Snapshots are taken before rebuilding, so this rebuild counts as seen. The offer visual map
    /// and preview references are reset because Clear(_content) removes the sprites they point to.
    /// </summary>
    private void Refresh()
    {
        _seenVersion = MarketState.Version;
        _seenWalletHash = GetWalletHash();
        _seenInventoryHash = InventoryHash();
        HideTooltip();
        Clear(_content);
        _offerVisuals.Clear();
        _previewViewport = null;
        _offerFooter?.Parent?.RemoveChild(_offerFooter);
        _offerFooter = null;
        // Without a market wallet, the header falls back to the player's current fame (clamped at
        // 0) and the forge scrap balance, the same fallback GetWalletHash uses.
        var mainFame = MarketState.HasWallet
            ? MarketState.Fame
            : (uint)Math.Max(0, Map.LocalPlayer?.CurrentFame ?? 0);
        var mainScrap = MarketState.HasWallet ? MarketState.Scrap : ForgeState.Scrap;
        _fameAmountText.SetText(mainFame.ToString("N0"));
        _scrapAmountText.SetText(mainScrap.ToString("N0"));
        var isSell = _tab == "sell";
        _typeButton.Visible = !isSell;
        // The rarity button is hidden when the catalog holds fewer than two distinct rarities,
        // since cycling would have nothing to choose.
        _rarityButton.Visible = !isSell && MarketState.Items.Select(i => i.Rarity).Distinct().Count() > 1;
        _sortButton.Visible = !isSell && !IsHistory;
        _typeButton.SetEnabled(!isSell);
        _rarityButton.SetEnabled(!isSell);
        _sortButton.SetEnabled(!isSell);
        // Inputs and the list button are hidden on every rebuild; AddSellPreviewFooter shows them
        // again only when a valid sell item is selected.
        _fameInput.Visible = false;
        _scrapInput.Visible = false;
        _listItemButton.Visible = false;
        RefreshNavigation();
        AddCatalog();
        if (isSell) { AddSellInventory(); AddSellPreview(); }
        else if (IsHistory) AddHistory();
        else AddOffers();
        AddPageControls();
    }

    /// <summary>
    /// Hashes the object types of equipment slots 4..19, the 16 cells of the sell grid, with empty
    /// slots counted as 0. The value is only compared with earlier values from this session.
    /// </summary>
    private static int InventoryHash()
    {
        var hash = new HashCode();
        var equipment = Map.LocalPlayer?.Equipment;
        if (equipment != null)
            for (var slot = 4; slot < Math.Min(20, equipment.Length); slot++)
                hash.Add(equipment[slot]?.ObjectType ?? 0);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Uses the same wallet-or-fallback rule as Refresh, so a change in either displayed balance
    /// changes the hash.
    /// </summary>
    private static int GetWalletHash()
    {
        var fame = MarketState.HasWallet
            ? (int)MarketState.Fame
            : Math.Max(0, Map.LocalPlayer?.CurrentFame ?? 0);
        var scrap = MarketState.HasWallet ? MarketState.Scrap : ForgeState.Scrap;
        return HashCode.Combine((uint)fame, scrap);
    }

    /// <summary>
    /// Without a local player, only the headings and a loading line are drawn. Otherwise the 239 px
    /// grid is centred in the offer area: 380 + (450 - 239) / 2 = 485, with rows starting at 181 +
    /// 70 = 251 and spaced 61 px.
    /// </summary>
    private void AddSellInventory()
    {
        var player = Map.LocalPlayer;
        const int left = OfferViewportX + 1;
        const int top = CatalogViewportY + 1;
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "Click item to sell",
            X = OfferViewportX + (OfferViewportWidth / 2),
            Y = top + 6,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = 0xFFE36A,
            Anchor = UiAnchor.TopCenter
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "Choose Fame or Scrap prices. Buyers pay with ONE currency.",
            X = OfferViewportX + (OfferViewportWidth / 2),
            Y = top + 28,
            FontSize = 11,
            FontType = FontType.Bold,
            Color = 0xBFBFBF,
            MaxWidth = 430,
            Anchor = UiAnchor.TopCenter
        }));
        if (player == null)
        {
            _content.AddChild(new SimpleText(new TextConfig
            {
                Text = "Loading inventory...",
                X = left,
                Y = top + 74,
                FontSize = 14,
                FontType = FontType.Bold,
                Color = 0xAFAFAF
            }));
            return;
        }

        const int gridWidth = (SellSlotSize * 4) + (SellSlotGap * 3);
        var sideX = OfferViewportX + (OfferViewportWidth - gridWidth) / 2;
        for (var slotNumber = 0; slotNumber < 16; slotNumber++)
        {
            // Cells 0..15 map straight to equipment indices 4..19, the same range InventoryHash
            // watches.
            var inventoryIndex = slotNumber + 4;
            // Tokens are "1".."8" for cells 0..7 and "B1".."B8" for cells 8..15; cell 10 becomes
            // "B3", which TryGetSelectedSellItem maps back to 11 + 3 = 14.
            var token = slotNumber < 8 ? $"{slotNumber + 1}" : $"B{slotNumber - 7}";
            var col = slotNumber % 4;
            var row = slotNumber / 4;
            AddSellSlotCell(inventoryIndex, token, sideX + (col * (SellSlotSize + SellSlotGap)), top + 70 + (row * (SellSlotSize + SellSlotGap)));
        }

    }

    /// <summary>
    /// Nothing is drawn unless the selected slot resolves to an eligible item. The preview viewport
    /// is only 216 px tall so the price footer fits below it at 180 + 216 + 8 = 404, ending at 404
    /// + 240 = 644.
    /// </summary>
    private void AddSellPreview()
    {
        if (!TryGetSelectedSellItem(out _, out var item, out var quality, out var enchant))
        {
            _previewScrollY = 0;
            _previewMaxScroll = 0;
            return;
        }

        var viewport = new Container(new ContainerConfig
        {
            X = PreviewX,
            Y = PreviewY,
            Width = PreviewWidth,
            Height = 216,
            EnableClip = true
        });
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, args =>
        {
            _previewScrollY = Math.Clamp(_previewScrollY - (int)(args.Delta * 42), 0, _previewMaxScroll);
            if (_previewContent != null) _previewContent.Y = -_previewScrollY;
            args.StopImmediatePropagation();
        });
        _content.AddChild(viewport);
        _previewContent = new Sprite { Y = -_previewScrollY };
        viewport.AddChild(_previewContent);
        var preview = new EquipmentToolTip(item, quality, enchant, false, null, false, false, false)
        {
            Scale = new Vector2(PreviewScale, PreviewScale)
        };
        preview.X = (PreviewWidth - (int)MathF.Ceiling(preview.ToolWidth * PreviewScale)) / 2;
        _previewContent.AddChild(preview);
        var tooltipHeight = (int)MathF.Ceiling(preview.ToolHeight * PreviewScale);
        _previewMaxScroll = Math.Max(0, tooltipHeight - 216);
        // The previous scroll offset is kept across rebuilds but re-clamped, since the new tooltip
        // may be shorter.
        _previewScrollY = Math.Clamp(_previewScrollY, 0, _previewMaxScroll);
        _previewContent.Y = -_previewScrollY;
        _offerFooter = new Sprite { X = PreviewX, Y = PreviewY + 216 + 8 };
        _content.AddChild(_offerFooter);
        AddSellPreviewFooter(_offerFooter, 0);
    }

    /// <summary>
    /// Filtering is local (type, rarity, name); the offers come from the server query. Height is
    /// rows × 64 minus the last gap. 23 items make 5 rows, 312 px, no scroll; 42 items make 9 rows,
    /// 568 px, max scroll 104.
    /// </summary>
    private void AddCatalog()
    {
        var shown = FilterItems().ToArray();
        var contentHeight = ((shown.Length + CatalogColumns - 1) / CatalogColumns) * (CatalogSlotSize + CatalogSlotGap) - CatalogSlotGap;
        _catalogMaxScroll = Math.Max(0, contentHeight - CatalogViewportHeight);
        _catalogScrollY = Math.Clamp(_catalogScrollY, 0, _catalogMaxScroll);
        var viewport = new Container(new ContainerConfig
        {
            X = CatalogViewportX,
            Y = CatalogViewportY,
            Width = CatalogViewportWidth,
            Height = CatalogViewportHeight,
            EnableClip = true
        });
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, args =>
        {
            // Each wheel unit scrolls 42 px and is clamped. The event is stopped so the wheel does
            // not also reach controls behind the list.
            _catalogScrollY = Math.Clamp(_catalogScrollY - (int)(args.Delta * 42), 0, _catalogMaxScroll);
            if (_catalogList != null) _catalogList.Y = -_catalogScrollY;
            args.StopImmediatePropagation();
        });
        _content.AddChild(viewport);
        _catalogList = new Sprite { Y = -_catalogScrollY };
        viewport.AddChild(_catalogList);
        for (var index = 0; index < shown.Length; index++)
        {
            var item = shown[index];
            // Cells step 64 px per column and per row, plus the 1 px inset added below.
            var x = (index % CatalogColumns) * CatalogSlotSize + (index % CatalogColumns) * CatalogSlotGap;
            var y = (index / CatalogColumns) * CatalogSlotSize + (index / CatalogColumns) * CatalogSlotGap;
            AddItemCell(_catalogList, item, x + 1, y + 1);
        }
    }

    /// <summary>
    /// Keeps the current selection if that offer is still on the page, otherwise selects the first
    /// offer and resets preview scroll; an empty page clears the selection. Eight offers make 8 ×
    /// 58 - 2 + 2 = 464 px, exactly the viewport, so there is no scrolling.
    /// </summary>
    private void AddOffers()
    {
        var shown = MarketState.Offers;
        if (shown.Length == 0) _selectedOfferId = -1;
        else if (!shown.Any(offer => offer.Id == _selectedOfferId))
        {
            _selectedOfferId = shown[0].Id;
            _previewScrollY = 0;
        }
        var rows = (shown.Length + OfferColumns - 1) / OfferColumns;
        var contentHeight = rows == 0 ? 0 : rows * (OfferRowHeight + OfferRowGap) - OfferRowGap + OfferListPadding * 2;
        _offerMaxScroll = Math.Max(0, contentHeight - OfferViewportHeight);
        _offerScrollY = Math.Clamp(_offerScrollY, 0, _offerMaxScroll);
        var viewport = new Container(new ContainerConfig
        {
            X = OfferViewportX,
            Y = OfferViewportY,
            Width = OfferViewportWidth,
            Height = OfferViewportHeight,
            EnableClip = true
        });
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, args =>
        {
            _offerScrollY = Math.Clamp(_offerScrollY - (int)(args.Delta * 42), 0, _offerMaxScroll);
            if (_offerList != null) _offerList.Y = -_offerScrollY;
            args.StopImmediatePropagation();
        });
        _content.AddChild(viewport);
        _offerList = new Sprite { Y = -_offerScrollY };
        viewport.AddChild(_offerList);

        for (var index = 0; index < shown.Length; index++)
        {
            var offer = shown[index];
            var col = index % OfferColumns;
            var row = index / OfferColumns;
            AddOfferRow(_offerList, offer,
                (OfferListPadding + col * (OfferCardWidth + OfferColumnGap)),
                OfferListPadding + row * (OfferRowHeight + OfferRowGap));
        }

        AddOfferPreview(shown.FirstOrDefault(offer => offer.Id == _selectedOfferId));
    }

    /// <summary>
    /// Clicking toggles the catalog filter on or off for this item type. Clicking from the sell tab
    /// switches to the buy tab, and either way a new query is sent.
    /// </summary>
    private void AddItemCell(Sprite parent, MarketItemEntry item, int x, int y)
    {
        var cell = new Sprite { X = x, Y = y, MouseEnabled = true };
        var frame = AddMarketItemSlot(cell, item.Type, item.Rarity, null, CatalogSlotSize,
            _selectedItemType == item.Type ? MarketSlotSelectedTint : SlotAssetTint);
        var hover = new ColorRect(new ColorRectConfig
        {
            Width = CatalogSlotSize,
            Height = CatalogSlotSize,
            Alpha = 0,
            MouseEnabled = true
        });
        hover.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () => frame.SetTint(MarketSlotHoverTint));
        hover.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () =>
            frame.SetTint(_selectedItemType == item.Type ? MarketSlotSelectedTint : SlotAssetTint));
        hover.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
        {
            _selectedItemType = _selectedItemType == item.Type ? (ushort)0 : item.Type;
            if (_tab == "sell") _tab = "buy"; QueryChanged();
        });
        cell.AddChild(hover);
        AttachTooltip(hover, item.Type);
        parent.AddChild(cell);
    }

    /// <summary>
    /// Four black copies offset 1 px left, right, up and down form an outline. The tinted frame
    /// drawn on top is returned so callers can retint it on hover and selection.
    /// </summary>
    private static NineSliceImage AddSlotFrame(Sprite target, int size, ColorTransform tint)
    {
        foreach (var (x, y) in new (int X, int Y)[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            var shadow = new NineSliceImage("Inventory/Slot", size, size, 64, 20, true, 1, 1, true)
            { X = x, Y = y };
            shadow.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
            target.AddChild(shadow);
        }
        var frame = new NineSliceImage("Inventory/Slot", size, size, 64, 20, true, 1, 1, true);
        frame.SetTint(tint);
        target.AddChild(frame);
        return frame;
    }

    private static NineSliceImage AddSlotFrame(Sprite target, int width, int height, ColorTransform tint)
    {
        foreach (var (x, y) in new (int X, int Y)[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            var shadow = new NineSliceImage("Inventory/Slot", width, height, 64, 20, false, 0, 0)
            { X = x, Y = y };
            shadow.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
            target.AddChild(shadow);
        }
        var frame = new NineSliceImage("Inventory/Slot", width, height, 64, 20, false, 0, 0);
        frame.SetTint(tint);
        target.AddChild(frame);
        return frame;
    }

    /// <summary>
    /// Builds one offer card and registers its two frames in `_offerVisuals`. Prices are
    /// right-aligned at x = 410 with the currency icon 6 px further right. A transparent rect on
    /// top handles hover and click.
    /// </summary>
    private void AddOfferRow(Sprite parent, MarketOfferEntry offer, int x, int y)
    {
        var selected = offer.Id == _selectedOfferId;
        var row = new Sprite { X = x, Y = y, MouseEnabled = true };
        var frame = AddSlotFrame(row, OfferCardWidth, OfferItemSlotSize, selected ? OfferRowSelectedTint : SlotAssetTint);
        parent.AddChild(row);
        var itemSlot = new Sprite { X = 0, Y = 0, MouseEnabled = true };
        var itemFrame = AddMarketItemSlot(itemSlot, offer.ItemType, offer.Rarity,
            ParseQualityData(offer.QualityData), OfferItemSlotSize, selected ? MarketSlotSelectedTint : SlotAssetTint);
        row.AddChild(itemSlot);
        _offerVisuals[offer.Id] = (frame, itemFrame);
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = offer.ItemName,
            X = 64,
            Y = 14,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = RarityColor(offer.Rarity),
            MaxWidth = 205
        }));
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = FormatTimeShort(offer.RemainingMinutes),
            X = 64,
            Y = 34,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            MaxWidth = 84
        }));
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = offer.Seller,
            X = 150,
            Y = 34,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xFFFFFF,
            MaxWidth = 84
        }));
        AddCurrencyAmount(row, offer.FamePrice, "Currency/Fame", 410, 12, 0xFFFFFF, 15);
        AddCurrencyAmount(row, offer.ScrapPrice, "Currency/Scrap", 410, 32, 0xFFFFFF, 15);
        var hover = new ColorRect(new ColorRectConfig
        {
            Width = OfferCardWidth,
            Height = OfferItemSlotSize,
            Alpha = 0,
            MouseEnabled = true
        });
        hover.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () => SetOfferVisualTint(offer.Id, offer.Id == _selectedOfferId, true));
        hover.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => SetOfferVisualTint(offer.Id, offer.Id == _selectedOfferId, false));
        // The click is stopped and only queues the selection; OnFrameEnter applies it on the next
        // frame.
        hover.AddEventListener<MouseEvent>(MouseEvent.LeftClick, args =>
        {
            args.StopImmediatePropagation();
            SelectOffer(offer.Id);
        });
        row.AddChild(hover);
    }

    /// <summary>
    /// Also restarts the preview fade, so the preview dims and fades back in when the queued
    /// selection is applied.
    /// </summary>
    private void SelectOffer(int offerId) { _pendingSelectedOfferId = offerId; _previewAnimationAt = Environment.TickCount64; }

    /// <summary>
    /// Does nothing when the offer is already selected. Otherwise only the old and new rows are
    /// retinted, and only the preview and purchase bar are rebuilt; the list stays as it is.
    /// </summary>
    private void ApplySelectedOffer(int offerId)
    {
        if (_selectedOfferId == offerId) return;
        var oldOfferId = _selectedOfferId;
        _previewScrollY = 0;
        _selectedOfferId = offerId;
        SetOfferVisualTint(oldOfferId, false, false);
        SetOfferVisualTint(_selectedOfferId, true, false);
        AddOfferPreview(MarketState.Offers.FirstOrDefault(offer => offer.Id == _selectedOfferId));
    }

    private void SetOfferVisualTint(int offerId, bool selected, bool hovered)
    {
        if (!_offerVisuals.TryGetValue(offerId, out var visual)) return;
        visual.Frame.SetTint(selected ? hovered ? OfferRowSelectedHoverTint : OfferRowSelectedTint : hovered ? OfferRowHoverTint : SlotAssetTint);
        visual.ItemSlot.SetTint(selected ? hovered ? MarketSlotSelectedHoverTint : MarketSlotSelectedTint : hovered ? MarketSlotHoverTint : SlotAssetTint);
    }

    /// <summary>
    /// The previous preview and footer are removed first, so repeated selections never stack
    /// previews. An offer with an Id of 0 or less counts as none, and an unknown item type shows a
    /// placeholder; both zero the preview scroll range.
    /// </summary>
    private void AddOfferPreview(MarketOfferEntry selectedOffer)
    {
        _previewViewport?.Parent?.RemoveChild(_previewViewport);
        _previewViewport = null;
        _offerFooter?.Parent?.RemoveChild(_offerFooter);
        _offerFooter = null;
        var viewport = new Container(new ContainerConfig
        {
            X = PreviewX,
            Y = PreviewY,
            Width = PreviewWidth,
            Height = 324,
            EnableClip = true
        });
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, args =>
        {
            _previewScrollY = Math.Clamp(_previewScrollY - (int)(args.Delta * 42), 0, _previewMaxScroll);
            if (_previewContent != null) _previewContent.Y = -_previewScrollY;
            args.StopImmediatePropagation();
        });
        _content.AddChild(viewport);
        _previewViewport = viewport;
        _previewContent = new Sprite { Y = -_previewScrollY };
        viewport.AddChild(_previewContent);
        if (selectedOffer.Id <= 0)
        {
            AddTooltipPanelBackground(_previewContent, 0, 0, PreviewWidth, 120);
            _previewContent.AddChild(new SimpleText(new TextConfig
            {
                Text = MarketState.Loading ? "Loading offers..." : "No offers found",
                X = PreviewWidth / 2,
                Y = 58,
                FontSize = 16,
                FontType = FontType.Bold,
                Color = 0xBEBEBE,
                Anchor = UiAnchor.Center
            }));
            _previewScrollY = 0;
            _previewMaxScroll = 0;
            return;
        }
        if (!ObjectLibrary.TypeToItem.TryGetValue(selectedOffer.ItemType, out var item))
        {
            AddTooltipPanelBackground(_previewContent, 0, 0, PreviewWidth, 120);
            _previewContent.AddChild(new SimpleText(new TextConfig
            {
                Text = "Unknown item",
                X = PreviewWidth / 2,
                Y = 58,
                FontSize = 16,
                FontType = FontType.Bold,
                Color = 0xBEBEBE,
                Anchor = UiAnchor.Center
            }));
            _previewScrollY = 0;
            _previewMaxScroll = 0;
            return;
        }

        var preview = new EquipmentToolTip(item, ParseQualityData(selectedOffer.QualityData),
            EnchantInfo.FromId(selectedOffer.EnchantId), false, null, false, false, true)
        {
            Scale = new Vector2(PreviewScale, PreviewScale)
        };
        preview.X = (PreviewWidth - (int)MathF.Ceiling(preview.ToolWidth * PreviewScale)) / 2;
        _previewContent.AddChild(preview);
        var tooltipHeight = (int)MathF.Ceiling(preview.ToolHeight * PreviewScale);
        _previewMaxScroll = Math.Max(0, tooltipHeight - 324);
        _previewScrollY = Math.Clamp(_previewScrollY, 0, _previewMaxScroll);
        _previewContent.Y = -_previewScrollY;
        // The purchase bar is added only for a real offer whose item type is known.
        AddPurchaseBar(selectedOffer);
    }

    /// <summary>
    /// Draws the price-entry footer and returns its height, PreviewHeight - 224 = 240 px. The list
    /// button sits 44 px above the footer's bottom edge, at y + 196.
    /// </summary>
    private int AddSellPreviewFooter(Sprite parent, int y)
    {
        parent.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 3,
            Y = y,
            Width = PreviewWidth - 6,
            Height = PreviewHeight - 224,
            Color = 0x2D2D2D
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = "Set Price",
            X = PreviewWidth / 2,
            Y = y + 14,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = 0xFFE36A,
            Anchor = UiAnchor.TopCenter
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Tax {MarketState.TaxPercent}% on sale",
            X = PreviewWidth / 2,
            Y = y + 42,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xDADADA,
            Anchor = UiAnchor.TopCenter
        }));
        // Input groups are centred 82 px either side of the footer's middle: Fame at 118, Scrap at
        // 282. The 150 px inputs span 43..193 and 207..357.
        AddSellPriceInput(parent, "Currency/Fame", "Fame", _fameInput, (PreviewWidth / 2) - 82, y + 76);
        AddSellPriceInput(parent, "Currency/Scrap", "Scrap", _scrapInput, (PreviewWidth / 2) + 82, y + 76);
        _netText = new SimpleText(new TextConfig
        {
            Text = "",
            X = 22,
            Y = y + 142,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = 0x9EDB2E
        });
        parent.AddChild(_netText);
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = "24 hours | Unsold items return to Gift Chest",
            X = 22,
            Y = y + 168,
            FontSize = 12,
            FontType = FontType.Bold,
            Color = 0xBFBFBF
        }));
        _listItemButton.X = 22;
        _listItemButton.Y = y + (PreviewHeight - 224) - 44;
        _listItemButton.Visible = true;
        _listItemButton.SetEnabled(!MarketState.Busy);
        parent.AddChild(_listItemButton);
        return PreviewHeight - 224;
    }

    /// <summary>
    /// The label width is estimated at 8 px per character. The 20 px icon plus a 7 px gap and the
    /// label are centred on centerX; for "Fame" that is 27 + 32 = 59 px, starting at centerX - 29.
    /// The shared input is moved under the label and shown.
    /// </summary>
    private static void AddSellPriceInput(Sprite parent, string atlasName, string label, TextInput input, int centerX, int y)
    {
        var labelWidth = label.Length * 8;
        var groupStart = centerX - ((27 + labelWidth) / 2);
        AddCurrencyIcon(parent, atlasName, groupStart, y, 20);
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = label,
            X = groupStart + 27,
            Y = y + 1,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xFFFFFF
        }));
        input.X = centerX - (SellPriceInputWidth / 2);
        input.Y = y + 26;
        input.Visible = true;
        parent.AddChild(input);
    }

    /// <summary>
    /// A dark cut-edge rect offset by (3, 4) sits under the nine-slice tooltip background as a drop
    /// shadow.
    /// </summary>
    private static void AddTooltipPanelBackground(Sprite parent, int x, int y, int width, int height)
    {
        parent.AddChild(new CutEdgeRect(new CutEdgeConfig
        {
            X = x + 3,
            Y = y + 4,
            Width = width,
            Height = height,
            CutX = 5,
            CutY = 5,
            Cuts = CutEdges.TopLeft | CutEdges.BottomLeft | CutEdges.TopRight | CutEdges.BottomRight,
            Color = 0x090B0E
        }));
        parent.AddChild(new NineSliceRect(new NineSliceConfig
        {
            SliceData = "tooltipBackgroundSmall",
            X = x,
            Y = y,
            CutX = 5,
            CutY = 5,
            Width = width,
            Height = height
        }));
    }

    private static NineSliceImage AddMarketItemSlot(Sprite parent, ushort type, string rarity, QualityInfo? quality, int size)
    {
        return AddMarketItemSlot(parent, type, rarity, quality, size, SlotAssetTint);
    }

    private static NineSliceImage AddMarketItemSlot(Sprite parent, ushort type, string rarity, QualityInfo? quality, int size, ColorTransform tint)
    {
        var frame = AddSlotFrame(parent, size, tint);
        AddMarketItemVisual(parent, type, rarity, quality, size);
        return frame;
    }

    /// <summary>
    /// The icon is centred and capped at 40 px. A rarity gets a faint tinted base copy and a glow
    /// of ring copies drawn under the outlined icon. Tags follow: quality top right, then "LB" for
    /// loot boost, or else the rarity prefix or a tier tag for non-consumables whose SlotType is
    /// not 10.
    /// </summary>
    private static void AddMarketItemVisual(Sprite parent, ushort type, string rarity, QualityInfo? quality, int size)
    {
        ObjectLibrary.TypeToItem.TryGetValue(type, out var item);
        var iconSize = Math.Min(MarketItemIconSize, Math.Max(1, size));
        var iconX = (size - iconSize) / 2 + MarketItemOffsetX +
                    ItemIconMetrics.GetInventoryIconOffsetX(type, iconSize);
        var iconY = (size - iconSize) / 2 + MarketItemOffsetY;
        var itemRight = iconX + iconSize;
        var itemBottom = iconY + iconSize;
        var texture = GetItemTexture(type);
        var hasRarity = item?.HasCustomRarity == true || ItemRarityVisual.TryGet(rarity, out _);
        if (hasRarity)
        {
            // Glow colour comes from the rarity visual's gradient start if one exists, else the
            // item's own rarity colour, else RarityColor, which returns white for unknown
            // rarities.
            var (r, g, b) = SplitColor(ItemRarityVisual.TryGet(rarity, out var strong)
                ? strong.GradientStart
                : item?.RarityColor ?? RarityColor(rarity));
            var baseIconSize = Math.Min(MarketItemIconSize, Math.Max(1, size));
            var baseIcon = new ObjectRect(new ObjectRectConfig
            {
                Texture = texture,
                X = iconX,
                Y = iconY,
                Width = baseIconSize,
                Height = baseIconSize,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            baseIcon.Alpha = .28f;
            // RGB multipliers are zero and the rarity colour is added as an offset, so this copy
            // becomes a flat silhouette in that colour.
            baseIcon.ColorTransformation = new ColorTransform(0f, 0f, 0f, 1f, r, g, b, 0);
            baseIcon.SetColorSecondary(0, 0);
            parent.AddChild(baseIcon);
            foreach (var (x, y, alpha) in RarityAuraOffsets)
            {
                var aura = new ObjectRect(new ObjectRectConfig
                {
                    Texture = texture,
                    X = iconX + x,
                    Y = iconY + y,
                    Width = baseIconSize,
                    Height = baseIconSize,
                    OutlineEnabled = false,
                    GlowEnabled = false
                });
                aura.Alpha = alpha;
                aura.ColorTransformation = new(0f, 0f, 0f, 1f, r, g, b);
                aura.SetColorSecondary(0, 0);
                parent.AddChild(aura);
            }
        }

        var itemIcon = new ObjectRect(new ObjectRectConfig
        {
            Texture = texture,
            X = iconX,
            Y = iconY,
            Width = iconSize,
            Height = iconSize,
            OutlineEnabled = true,
            OutlineThickness = 1,
            GlowEnabled = false
        });
        if (hasRarity)
            itemIcon.SetColorSecondary(0, 1);
        parent.AddChild(itemIcon);

        if (quality != null)
            AddSlotTag(parent, quality.Display, quality.Color, itemRight - 1 + MarketPrefixOffsetX,
                iconY - 1, 14, UiAnchor.TopRight);
        if (item != null && item.LootBoost > 0)
            AddSlotTag(parent, "LB", 0x54FF52, itemRight - 1 + MarketPrefixOffsetX,
                itemBottom + 1, 14, UiAnchor.BottomRight);
        else if (item != null && !item.Consumable && item.SlotType != 10)
        {
            // When a rarity visual exists, its gradient prefix replaces the tier tag, and the
            // method returns so no tier is drawn as well.
            if (hasRarity && ItemRarityVisual.TryGet(rarity, out var rarityVisual))
            {
                var prefix = new GradientText(rarityVisual.Prefix, rarityVisual.GradientStart,
                    rarityVisual.GradientMiddle, rarityVisual.GradientEnd, 14, FontType.Bold);
                prefix.X = itemRight - prefix.Width - 1 + MarketPrefixOffsetX;
                prefix.Y = itemBottom - prefix.Height + 1;
                parent.AddChild(prefix);
                return;
            }
            var tier = item.Tier >= 0 ? $"T{item.Tier}" : "";
            if (!string.IsNullOrWhiteSpace(tier))
                AddSlotTag(parent, tier, 0xFFFFFF, itemRight - 1 + MarketPrefixOffsetX,
                    itemBottom + 1, 14, UiAnchor.BottomRight);
        }
    }

    private static void AddSlotTag(Sprite parent, string text, uint color, int x, int y,
        int fontSize, UiAnchor anchor)
    {
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = color,
            Anchor = anchor,
            OutlineThickness = 2,
            OutlineColor = 0x000000
        }));
    }

    private static void AddCurrencyIcon(Sprite parent, string atlasName, int x, int y, int size)
    {
        parent.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas(atlasName),
            X = x,
            Y = y,
            Width = size,
            Height = size,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
    }

    /// <summary>
    /// The amount is right-anchored at textRightX with the icon 6 px to its right. Zero or negative
    /// amounts show a grey "-". Text is centred vertically against the icon: with size 15 on both,
    /// the offset is 0.
    /// </summary>
    private static void AddCurrencyAmount(Sprite parent, int amount, string atlasName,
        int textRightX, int y, uint color, int fontSize = 12, int iconSize = 15)
    {
        var iconX = textRightX + 6;
        var iconY = y;
        var textY = y + (iconSize - fontSize) / 2;
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = amount > 0 ? amount.ToString("N0") : "-",
            X = textRightX,
            Y = textY,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = amount > 0 ? color : 0x777777,
            Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
        AddCurrencyIcon(parent, atlasName, iconX, iconY, iconSize);
    }

    private static void AddPreviewSection(Sprite parent, string text, int y)
    {
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = 18,
            Y = y,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = 0xFFE36A
        }));
    }

    /// <summary>
    /// Label and value share a row. The value is right-anchored at x = 380 and limited to 190 px.
    /// </summary>
    private static void AddPreviewLine(Sprite parent, string label, string value, int y,
        uint valueColor = 0xFFFFFF)
    {
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = label,
            X = 18,
            Y = y,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = 0xAFAFAF
        }));
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = value,
            X = OfferViewportX,
            Y = y,
            FontSize = 17,
            FontType = FontType.Bold,
            Color = valueColor,
            Anchor = UiAnchor.TopRight,
            MaxWidth = 190
        }));
    }

    /// <summary>
    /// Uses the item's own icon rect only when its width and height are both nonzero. Otherwise,
    /// including when the type is unknown, it falls back to the game atlas by type.
    /// </summary>
    private static TextureInfo GetItemTexture(ushort type)
    {
        return ObjectLibrary.TypeToItem.TryGetValue(type, out var item) &&
               item.IconTexture.W != 0 && item.IconTexture.H != 0
            ? TextureHelper.Create(item.IconTexture, TextureType.TrimmedRect)
            : TextureHelper.FromGameAtlas(type);
    }

    /// <summary>
    /// Every cell draws the inventory tile. Selected cells get the same warm tint as
    /// MarketSlotSelectedTint; items that are not equipment, or are consumables or potions, are
    /// greyed to 55 %. Empty slots get no hover. Eligible items are selected on LeftUp, which
    /// stores the token lowercase and rebuilds.
    /// </summary>
    private void AddSellSlotCell(int slot, string token, int x, int y)
    {
        var player = Map.LocalPlayer;
        var item = player != null && slot < player.Equipment.Length ? player.Equipment[slot] : null;
        var ineligible = !ActiveItemPool.IsEquipment(item) || item.Consumable || item.Potion;
        var selected = string.Equals(_selectedSellSlot, token, StringComparison.OrdinalIgnoreCase);
        var cell = new Sprite { X = x, Y = y, MouseEnabled = true };
        _content.AddChild(cell);
        var tile = new ItemTile(player, (byte)slot, false,
            CutEdges.TopLeft | CutEdges.BottomLeft | CutEdges.TopRight | CutEdges.BottomRight,
            showQuickTransfer: false)
        { MouseEnabled = false };
        tile.SetFrameStyle(selected ? new(1.45f, 1.20f, 0.75f) :
            ineligible ? new(.55f, .55f, .55f) : Transforms.Default);
        cell.AddChild(tile);
        if (item == null) return;

        var quality = ForgeState.GetPlayerQuality(slot);
        var enchant = ForgeState.GetPlayerEnchant(slot);
        var hover = new ColorRect(new ColorRectConfig
        {
            Width = SellSlotSize,
            Height = SellSlotSize,
            Alpha = 0,
            MouseEnabled = true
        });
        cell.AddChild(hover);
        // The tooltip receives the forge quality serialized with BuildQualityData, so its key
        // compares as a plain string in EnsureTooltip.
        AttachTooltip(hover, item.ObjectType, BuildQualityData(quality), enchant?.Id ?? "");
        if (!ineligible)
            hover.AddEventListener<MouseEvent>(MouseEvent.LeftUp, () =>
            {
                _selectedSellSlot = token.ToLowerInvariant();
                _previewScrollY = 0;
                Refresh();
            });
    }

    /// <summary>
    /// Reverses the sell grid's tokens: "1".."8" maps to slots 4..11 and "b1".."b8" to slots
    /// 12..19. Anything else, an out-of-range slot, or an item that fails the same eligibility test
    /// as the grid returns false with every output reset.
    /// </summary>
    private bool TryGetSelectedSellItem(out int slot, out ItemDesc? item,
        out QualityInfo? quality, out EnchantInfo? enchant)
    {
        slot = -1; item = null; quality = null; enchant = null;
        var player = Map.LocalPlayer;
        if (player == null) return false;
        var token = (_selectedSellSlot ?? "").Trim().ToLowerInvariant();
        if (token.StartsWith("b", StringComparison.Ordinal))
        {
            if (!int.TryParse(token[1..], out var backpackSlot) ||
                backpackSlot is < 1 or > 8) return false;
            slot = 11 + backpackSlot;
        }
        else
        {
            if (!int.TryParse(token, out var mainSlot) || mainSlot is < 1 or > 8) return false;
            slot = 3 + mainSlot;
        }
        if (slot < 0 || slot >= player.Equipment.Length) return false;
        item = player.Equipment[slot];
        if (!ActiveItemPool.IsEquipment(item) || item.Consumable || item.Potion) return false;
        quality = ForgeState.GetPlayerQuality(slot);
        enchant = ForgeState.GetPlayerEnchant(slot);
        return true;
    }

    private void AttachTooltip(Sprite target, ushort type, string qualityData = "",
        string enchantId = "", bool showUseHint = false)
    {
        target.AddEventListener<MouseEvent>(MouseEvent.MouseOver,
            args => ShowTooltip(args, type, qualityData, enchantId, showUseHint));
        target.AddEventListener<MouseEvent>(MouseEvent.MouseMove,
            args => EnsureTooltip(args, type, qualityData, enchantId, showUseHint));
        target.AddEventListener<MouseEvent>(MouseEvent.MouseOut, HideTooltip);
    }

    /// <summary>
    /// Rebuilds the tooltip only when none is shown or it was built for different data. This covers
    /// a tooltip hidden by Refresh while the pointer is still over a target.
    /// </summary>
    private void EnsureTooltip(MouseEvent args, ushort type, string qualityData,
        string enchantId, bool showUseHint)
    {
        if (_tooltip != null && _tooltipType == type &&
            string.Equals(_tooltipQualityData, qualityData, StringComparison.Ordinal) &&
            string.Equals(_tooltipEnchantId, enchantId, StringComparison.Ordinal) &&
            _tooltipUseHint == showUseHint) return;
        ShowTooltip(args, type, qualityData, enchantId, showUseHint);
    }

    /// <summary>
    /// The tooltip sits 16 px below and right of the cursor and flips left or up if it would cross
    /// an 8 px screen margin. On a 1920 px screen with a 300 px tooltip and cursor x 1700, 2016
    /// &gt; 1912, so x becomes 1384. A final clamp keeps it inside the margins.
    /// </summary>
    private void ShowTooltip(MouseEvent args, ushort type, string qualityData,
        string enchantId, bool showUseHint)
    {
        if (!ObjectLibrary.TypeToItem.TryGetValue(type, out var item)) return;
        HideTooltip();
        _tooltipType = type;
        _tooltipQualityData = qualityData ?? "";
        _tooltipEnchantId = enchantId ?? "";
        _tooltipUseHint = showUseHint;
        _tooltip = new EquipmentToolTip(item, ParseQualityData(qualityData),
            EnchantInfo.FromId(enchantId), false, null, true, showUseHint, true);

        var x = args.Coords.X + 16; var y = args.Coords.Y + 16;
        if (x + _tooltip.ToolWidth > (int)State.Settings.ScreenWidth - 8)
            x = args.Coords.X - _tooltip.ToolWidth - 16;
        if (y + _tooltip.ToolHeight > (int)State.Settings.ScreenHeight - 8)
            y = args.Coords.Y - _tooltip.ToolHeight - 16;
        _tooltip.X = Math.Clamp(x, 8, Math.Max(8, (int)State.Settings.ScreenWidth - _tooltip.ToolWidth - 8));
        _tooltip.Y = Math.Clamp(y, 8, Math.Max(8, (int)State.Settings.ScreenHeight - _tooltip.ToolHeight - 8));
        TooltipManager.AddTooltip(_tooltip);
    }

    private void HideTooltip()
    {
        if (_tooltip == null) return;
        TooltipManager.RemoveTooltip(_tooltip);
        _tooltip = null; _tooltipType = 0; _tooltipQualityData = ""; _tooltipEnchantId = ""; _tooltipUseHint = false;
    }

    /// <summary>
    /// An empty search string matches every name, because Contains("") is true.
    /// </summary>
    private MarketItemEntry[] FilterItems()
    {
        return MarketState.Items.Where(item =>
                MatchesType(item.SlotType) &&
                MatchesRarity(item.Rarity) &&
                item.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    private bool MatchesType(int slotType)
    {
        return _typeFilter == "All" || _typeFilter == TypeName(slotType);
    }

    private bool MatchesRarity(string rarity)
    {
        return _rarityFilter == "All" ||
               string.Equals(_rarityFilter, rarity, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Advances to the next option and wraps at the end. An unknown current value gives IndexOf -1,
    /// so the next value is "All". Slot types named "Other" never match a type option and stay
    /// hidden under any filter except All.
    /// </summary>
    private void CycleType()
    {
        string[] options = { "All", "Weapon", "Ability", "Armor", "Ring" };
        _typeFilter = options[(Array.IndexOf(options, _typeFilter) + 1) % options.Length];
        _catalogScrollY = 0;
        _offerScrollY = 0;
        RefreshFilterButtons();
        QueryChanged();
    }

    /// <summary>
    /// Options are "All" plus the catalog's distinct rarities in sorted order. If the current
    /// rarity is no longer present, cycling returns to "All".
    /// </summary>
    private void CycleRarity()
    {
        var options = new[] { "All" }.Concat(MarketState.Items.Select(i => i.Rarity).Distinct()
            .Order()).ToArray();
        _rarityFilter = options[(Array.IndexOf(options, _rarityFilter) + 1) % options.Length];
        _catalogScrollY = 0;
        _offerScrollY = 0;
        Refresh();
        RefreshFilterButtons();
        QueryChanged();
    }

    private void CycleSort()
    {
        string[] options = { "Newest", "Fame Low", "Fame High", "Scrap Low", "Scrap High", "Ending" };
        _sort = options[(Array.IndexOf(options, _sort) + 1) % options.Length];
        _offerScrollY = 0;
        Refresh();
        RefreshFilterButtons();
        QueryChanged();
    }

    private void RefreshFilterButtons()
    {
        _typeButton.RefreshText();
        _rarityButton.RefreshText();
        _sortButton.RefreshText();
    }

    /// <summary>
    /// Ignored while busy. The query is sent before the rebuild, so Refresh draws the new tab's
    /// loading state.
    /// </summary>
    private void SetTab(string tab)
    {
        if (MarketState.Busy) return;
        _tab = tab;
        QueryChanged();
        _offerScrollY = 0;
        _previewScrollY = 0;
        Refresh();
    }

    /// <summary>
    /// Requires a selected slot, a resolvable eligible item, not busy, and at least one nonzero
    /// price. The commit sends the slot token and the fame text, plus the scrap text followed by a
    /// space and the selected item's object type; scrap "500" and type 3000 give "500 3000".
    /// </summary>
    private void SellSelected()
    {
        var slot = _selectedSellSlot.Trim();
        if (string.IsNullOrWhiteSpace(slot)) return;
        var fame = NormalizeNumber(_fameInput.Text, MaxFamePrice);
        var scrap = NormalizeNumber(_scrapInput.Text, MaxScrapPrice);
        if (MarketState.Busy || !TryGetSelectedSellItem(out _, out var selectedItem, out _, out _)) return;
        if (fame == "0" && scrap == "0") return;
        var expectedType = selectedItem!.ObjectType;
        ShowConfirmation("List item", selectedItem.DisplayName,
            $"Fame: {int.Parse(fame):N0}  |  Scrap: {int.Parse(scrap):N0}",
            NetPreview(int.Parse(fame), int.Parse(scrap)),
            "Listed for 24 hours. Unsold items return to Gift Chest.",
            () => MarketState.Sell(slot, fame, scrap + " " + expectedType));
    }

    /// <summary>
    /// Keeps only digits, then parses and clamps to 0..max. "12a3" gives "123"; an empty string
    /// gives "0"; a digit string too long for an int fails to parse and also gives "0".
    /// </summary>
    private static string NormalizeNumber(string text, int max) =>
        int.TryParse(new string((text ?? "").Where(char.IsDigit).ToArray()), out var number)
            ? Math.Clamp(number, 0, max).ToString()
            : "0";

    /// <summary>
    /// Groups numeric slot types into the four filter names; any slot type not listed becomes
    /// "Other".
    /// </summary>
    private static string TypeName(int slotType)
    {
        return slotType switch
        {
            1 or 2 or 3 or 8 or 17 or 24 => "Weapon",
            4 or 5 or 11 or 12 or 13 or 15 or 16 or 18 or 19 or 20 or 21 or 22 or 23 => "Ability",
            6 or 7 or 14 => "Armor",
            9 or 29 => "Ring",
            _ => "Other"
        };
    }

    private static string Prefix(string rarity)
    {
        return ItemRarityVisual.TryGet(rarity, out var visual)
            ? visual.Prefix
            : "";
    }

    private static void AddPrefix(Sprite parent, string rarity, int x, int y, int fontSize)
    {
        var prefix = Prefix(rarity);
        if (string.IsNullOrWhiteSpace(prefix)) return;
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = prefix,
            X = x,
            Y = y,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = RarityColor(rarity),
            Anchor = UiAnchor.BottomRight,
            OutlineThickness = 2,
            OutlineColor = 0x000000
        }));
    }

    /// <summary>
    /// Serializes to 11 comma-separated fields: code, fails, eight stats (missing ones written as
    /// 0) and the lock mask. ParseQualityData reads the same layout back.
    /// </summary>
    private static string BuildQualityData(QualityInfo? quality)
    {
        if (quality == null) return "";
        var stats = quality.Stats ?? Array.Empty<int>();
        return string.Join(',',
            quality.Code,
            quality.Fails,
            stats.ElementAtOrDefault(0),
            stats.ElementAtOrDefault(1),
            stats.ElementAtOrDefault(2),
            stats.ElementAtOrDefault(3),
            stats.ElementAtOrDefault(4),
            stats.ElementAtOrDefault(5),
            stats.ElementAtOrDefault(6),
            stats.ElementAtOrDefault(7),
            quality.LockMask);
    }

    /// <summary>
    /// Empty input gives no quality. With fewer than 11 fields only the code is kept and the
    /// numbers are zero; any field that fails to parse reads as 0.
    /// </summary>
    private static QualityInfo? ParseQualityData(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var parts = raw.Split(',');
        if (parts.Length < 11)
            return new QualityInfo(parts.ElementAtOrDefault(0), 0, new int[8], 0);
        int.TryParse(parts[1], out var fails);
        var stats = new int[8];
        for (var i = 0; i < stats.Length; i++) int.TryParse(parts[i + 2], out stats[i]);
        int.TryParse(parts[10], out var lockMask);
        return new QualityInfo(parts[0], fails, stats, lockMask);
    }

    private static uint RarityColor(string rarity)
    {
        return ItemRarityVisual.TryGet(rarity, out var visual)
            ? visual.Color
            : 0xFFFFFF;
    }

    /// <summary>
    /// Splits 0xRRGGBB into bytes: 0xFFE36A gives (255, 227, 106).
    /// </summary>
    private static (byte R, byte G, byte B) SplitColor(uint color) =>
    ((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)(color & 0xFF));

    /// <summary>
    /// Builds rings for thicknesses 4 down to 1, keeping points whose distance lies in (t-1, t].
    /// Ring 1 keeps only the four orthogonal neighbours (alpha .22). Ring 2 keeps the diagonals at
    /// √2 plus the points at distance 2, eight in all (alpha .16). Outer, fainter rings come first
    /// so brighter inner copies draw on top.
    /// </summary>
    private static (int X, int Y, float Alpha)[] BuildRarityAuraOffsets()
    {
        var offsets = new List<(int X, int Y, float Alpha)>();
        for (var thickness = 4; thickness >= 1; thickness--)
        {
            var alpha = thickness switch { 4 => .08f, 3 => .11f, 2 => .16f, _ => .22f };
            for (var x = -thickness; x <= thickness; x++)
                for (var y = -thickness; y <= thickness; y++)
                {
                    if (x == 0 && y == 0) continue;
                    var distance = Math.Sqrt(x * x + y * y);
                    if (distance > thickness || distance <= thickness - 1) continue;
                    offsets.Add((x, y, alpha));
                }
        }
        return offsets.ToArray();
    }

    /// <summary>
    /// The code is matched case-insensitively; null or any unlisted code gets the default colour.
    /// </summary>
    private static uint QualityColor(string? code)
    {
        return code?.ToUpperInvariant() switch
        {
            "CR" => 0xB8B8B8,
            "FN" or "FI" => 0x66D7FF,
            "RF" => 0xB17DFF,
            "FL" => 0xFF8FD6,
            "MW" => 0xFFF08A,
            _ => 0xFFB55A
        };
    }

    /// <summary>
    /// Under an hour shows minutes, otherwise whole hours with the rest dropped: 90 gives "1h".
    /// </summary>
    private static string FormatTime(int minutes)
    {
        return minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h";
    }

    /// <summary>
    /// 125 gives "2h 05m", 45 gives "45m", and 0 or less gives "Expired".
    /// </summary>
    private static string FormatTimeShort(int minutes)
    {
        if (minutes <= 0) return "Expired";
        var hours = minutes / 60;
        var remainder = minutes % 60;
        return hours > 0 ? $"{hours}h {remainder:D2}m" : $"{remainder}m";
    }

    private static string FormatTimeLong(int minutes)
    {
        if (minutes <= 0) return "Expired";
        var hours = minutes / 60;
        var remainder = minutes % 60;
        return hours > 0 ? $"{hours}h {remainder:D2}m" : $"{remainder}m";
    }

    /// <summary>
    /// 0 or less gives "-". Under a minute, including timestamps in the future, gives "Now". Hours
    /// are truncated, so 2 h 59 min reads "2h ago".
    /// </summary>
    private static string FormatListedTime(long unixSeconds)
    {
        if (unixSeconds <= 0) return "-";
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        if (age.TotalMinutes < 1) return "Now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
        return $"{(int)age.TotalHours}h ago";
    }

    /// <summary>
    /// Returns an empty string for unknown item types. Otherwise it prefers the rarity visual's
    /// name, then any rarity other than "Common", then the item's custom rarity, then its tier.
    /// </summary>
    private static string ItemRarityText(ushort type, string rarity)
    {
        if (!ObjectLibrary.TypeToItem.TryGetValue(type, out var item)) return "";
        if (ItemRarityVisual.TryGet(rarity, out var visual)) return visual.Name;
        if (!string.IsNullOrWhiteSpace(rarity) &&
            !string.Equals(rarity, "Common", StringComparison.OrdinalIgnoreCase))
            return rarity;
        if (item.HasCustomRarity) return item.Rarity;
        return item.Tier >= 0 ? $"T{item.Tier}" : "";
    }

    /// <summary>
    /// 0 or less gives the suffix followed by "-". From 10 000, whole thousands: 12 500 gives
    /// "12k". From 1 000, one decimal: 1 500 gives "1.5k". Smaller amounts are printed as they are.
    /// </summary>
    private static string FormatPrice(int amount, string suffix)
    {
        if (amount <= 0) return suffix + "-";
        if (amount >= 10000) return $"{amount / 1000}k{suffix}";
        if (amount >= 1000) return $"{amount / 1000f:0.#}k{suffix}";
        return $"{amount}{suffix}";
    }

    /// <summary>
    /// Removes children from the front until none remain.
    /// </summary>
    private static void Clear(Sprite sprite)
    {
        while (sprite.NumChildren > 0) sprite.RemoveChildAt(0);
    }
}
