/*
 * Runs the modal trade window. It is an invitation prompt when no item arrays are given, and
 * otherwise a two-column editor for offering items, Fame and Scrap. Static entry points route
 * server events to the one instance held in _current. Clicks and currency edits change _mine or
 * the currency draft. OfferChanged then clears both acceptances and starts a 2100 lock on
 * Main.GetTime's clock, and SendOffer queues a ChangeTrade packet. A per-frame handler re-reads
 * the inputs, recomputes capacity and currency errors, and enables the accept button. Dismiss and
 * the RemovedFromStage handler release input focus, send any cancellation and unlock the trade UI.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Alloy.Audio;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.Libraries;
using RenlaLio.Display;
using RenlaLio.Game;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.Hud.Chat;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Components.Notifications;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Networking.Structs.DataObjects;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Panels;
using OpenTK.Mathematics;
using OpenTK.Platform;

namespace RenlaLio.Game.Components.Hud.Trade;

public sealed class TradeView : Overlay
{
    const int PanelWidth = 760;
    const int TradeHeight = 760;
    const int InviteHeight = 224;
    const int LeftColumnX = 40;
    const int RightColumnX = 412;
    const int TradeSlotSize = 56;
    const int TradeSlotGap = 8;
    /// <summary>
    /// Only slots FirstTradeSlot through InventoryLength - 1 (4 to 19) are laid out or counted.
    /// Slots 4-11 always count as capacity. Slots 12-19 count only with a backpack, as
    /// FreeAfterTrade shows.
    /// </summary>
    const int InventoryLength = 20;
    const int FirstTradeSlot = 4;
    /// <summary>
    /// Server events act only on this instance. Dismiss and the RemovedFromStage handler clear it
    /// only while it still points at themselves.
    /// </summary>
    static TradeView _current;
    /// <summary>
    /// An invitation view has _items null, so it never counts as an active trade.
    /// </summary>
    public static bool IsActive => _current != null && !_current._closing && _current._items != null;

    public static void Invitation(string name)
    {
        NotificationCenterState.AddNotification(NotificationKind.Trade, "Trade invitation", $"{name} wants to trade.", name);
        ChatBox.AddChatLine.Dispatch(new(Main.GetTime(), "", 0, "", $"{name} wants to trade."));
        Map.GameSprite?.Hud.TradeInvitation.Show(name);
    }

    public static void Begin(string name, TradeItem[] mine, TradeItem[] theirs, bool myHasBackpack, bool theirHasBackpack,
        long myAvailableFame, long myAvailableScrap, string sessionId, int revision)
    {
        // Marking the old view as closing means its RemovedFromStage handler, if it runs later,
        // sends no CancelTrade and does not undo the lock set just below.
        Map.GameSprite?.Hud.TradeInvitation.Hide();
        if (_current != null)
        {
            _current._closing = true;
            _current.ReleaseCurrencyFocus();
        }
        Map.GameSprite?.SetTradeUiLocked(true);
        _current = new(name, mine, theirs, myHasBackpack, theirHasBackpack,
            myAvailableFame: myAvailableFame, myAvailableScrap: myAvailableScrap, sessionId: sessionId,
            revision: revision);
        OverlayManager.Set(_current);
    }

    public static void Changed(bool[] offer, long myFame, long myScrap, long yourFame, long yourScrap,
        long myAvailableFame, long myAvailableScrap, string sessionId, int revision)
    {
        // The update is applied only when all of these hold: a trade editor is open, the offer has
        // exactly 20 flags, and the currency state's Apply returns true for this session and
        // revision.
        if (_current?._items == null || offer == null || offer.Length != 20 ||
            !_current._currency.Apply(sessionId, revision, new(myFame, myScrap), new(yourFame, yourScrap),
                new(myAvailableFame, myAvailableScrap))) return;
        // ToArray copies the packet's flags, so the view keeps its own array.
        _current._theirs = offer.ToArray();
        // A remote change voids both acceptances and restarts the accept lock.
        _current.OfferChanged();
    }

    public static void Accepted(bool[] mine, bool[] theirs, long myFame, long myScrap, long yourFame, long yourScrap,
        string sessionId, int revision)
    {
        // The other player's acceptance is believed only if it matches what this view shows. Both
        // selections must be equal, the current input text must parse to the stored draft, and the
        // currency state must match the session, revision and amounts. Any mismatch leaves
        // _otherAccepted unchanged.
        if (_current?._items == null
            || !_current._mine.SequenceEqual(mine) || !_current._theirs.SequenceEqual(theirs)
            || !TradeCurrencyOffer.TryRead(_current._fameInput.Text, _current._scrapInput.Text, out var applied)
            || applied != _current._currency.Draft
            || !_current._currency.MatchesAcceptance(sessionId, revision, new(myFame, myScrap),
                new(yourFame, yourScrap))) return;
        _current._otherAccepted = true;
    }

    public static void Done(string text)
    {
        Map.GameSprite?.Hud.TradeInvitation.Hide();
        // Passing false closes without queuing CancelTrade, because the server ended the trade.
        _current?.Dismiss(false);
        ChatBox.AddChatLine.Dispatch(new(Main.GetTime(), "", 0, "", text));
    }

    public static void Reset()
    {
        Map.GameSprite?.Hud.TradeInvitation.Hide();
        _current?.Dismiss(false);
    }

    readonly string _name;
    readonly TradeItem[] _items, _theirItems;
    /// <summary>
    /// Both arrays are indexed by inventory slot. Changed replaces _theirs as a whole, while _mine
    /// is toggled in place by slot clicks.
    /// </summary>
    readonly bool[] _mine = new bool[20];
    bool[] _theirs = new bool[20];
    readonly bool _myHasBackpack, _theirHasBackpack;
    /// <summary>
    /// Index 0 is the local column and index 1 the remote column. Entries stay null for slots
    /// BuildItems did not create.
    /// </summary>
    readonly ColorRect[][] _marks = { new ColorRect[20], new ColorRect[20] };
    readonly SimpleText _status;
    readonly SimpleText[] _counts = new SimpleText[2];
    readonly SimpleText[] _capacity = new SimpleText[2];
    readonly TextInput _fameInput;
    readonly TextInput _scrapInput;
    // Click-to-type does not bubble to the parent Stage. The stable input node also
    // owns the canonical focus, grab, and caret state, so never rebuild it here.
    // The confirmed remote offer is intentionally read-only on this device.
    readonly SimpleText[] _currencySummary = new SimpleText[2];
    readonly SimpleText[] _theirCurrency = new SimpleText[2];
    readonly SimpleText[] _availableCurrency = new SimpleText[2];
    /// <summary>
    /// This is null for invitation views. Every path that reads it without a null check runs only
    /// after _items has been checked as non-null.
    /// </summary>
    readonly TradeCurrencyState _currency;
    /// <summary>
    /// Holds the last parse result, so SyncCurrencyInputs can tell when validity flips.
    /// </summary>
    bool _currencyInputValid = true;
    /// <summary>
    /// Kept in step by the inputs' OnFocus and OnUnfocus callbacks, so ReleaseCurrencyFocus blurs
    /// only when needed.
    /// </summary>
    bool _currencyInputFocused;
    readonly GameWindowButton _accept;
    readonly bool _preview;
    bool _accepted, _otherAccepted, _closing;
    /// <summary>
    /// Accept stays blocked while Main.GetTime() is below this value.
    /// </summary>
    double _readyAt;

    public TradeView(string name, TradeItem[] mine = null, TradeItem[] theirs = null, bool myHasBackpack = true,
        bool theirHasBackpack = true, bool preview = false, long myAvailableFame = 0, long myAvailableScrap = 0,
        string sessionId = null, int revision = 0)
    {
        _name = name;
        _items = mine;
        _theirItems = theirs;
        _preview = preview;
        _myHasBackpack = myHasBackpack;
        _theirHasBackpack = theirHasBackpack;
        // Only trade editors get currency state. A preview passed no sessionId supplies a fixed id
        // of its own, while live trades use the id the server sent.
        if (mine != null)
            _currency = new(sessionId ?? (preview ? new string('0', 32) : null),
                new(myAvailableFame, myAvailableScrap), revision);
        SetAnchor(UiAnchor.MiddleCenter);
        int height = mine == null ? InviteHeight : TradeHeight;
        MenuUi.Plate(this, 0, 0, PanelWidth, height, 0xB71C1C, 6);
        MenuUi.Plate(this, 2, 2, PanelWidth - 4, height - 4, 0x1C1C1F, 6);
        AddChild(new IconTitle("Trade", 30, 632) { X = PanelWidth / 2, Y = 20 });
        MenuUi.Rect(this, 24, 66, PanelWidth - 48, 1, 0x5B3835);
        if (mine == null) MenuUi.Text(this, $"{name} wants to trade", PanelWidth / 2, 92, 22, anchor: UiAnchor.TopCenter, maxWidth: PanelWidth - 80);
        else
        {
            MenuUi.Rect(this, 24, 78, 344, 584, 0x242529);
            MenuUi.Rect(this, 392, 78, 344, 584, 0x242529);
            MenuUi.Rect(this, 24, 78, 4, 584, 0xB52D2D);
            MenuUi.Rect(this, 392, 78, 4, 584, 0x4B6C8E);
            MenuUi.Text(this, "Your offer", LeftColumnX, 86, 22);
            MenuUi.Text(this, name, RightColumnX, 86, 22, maxWidth: 276);
            MenuUi.Rect(this, PanelWidth / 2, 88, 1, 554, 0x5B3835);
            MenuUi.Text(this, "Inventory", LeftColumnX, 118, 15, 0xAAAAAA);
            MenuUi.Text(this, "Inventory", RightColumnX, 118, 15, 0xAAAAAA);
            MenuUi.Rect(this, LeftColumnX, 278, 248, 1, 0x492E2C);
            MenuUi.Rect(this, RightColumnX, 278, 248, 1, 0x492E2C);
            MenuUi.Text(this, myHasBackpack ? "Backpack equipped" : "No backpack", LeftColumnX, 290, 15,
                myHasBackpack ? 0xB8D9A8u : 0xD67B7Bu);
            MenuUi.Text(this, theirHasBackpack ? "Backpack equipped" : "No backpack", RightColumnX, 290, 15,
                theirHasBackpack ? 0xB8D9A8u : 0xD67B7Bu);
            BuildItems(mine, 0, LeftColumnX);
            BuildItems(theirs, 1, RightColumnX);
            foreach (int x in new[] { LeftColumnX, RightColumnX })
            {
                MenuUi.Rect(this, x, 447, 288, 1, 0x492E2C);
                MenuUi.Text(this, "Account Fame", x, 460, 14, 0xDFA76A, maxWidth: 120);
                MenuUi.Text(this, "Scrap", x, 508, 14, 0xB8D9A8, maxWidth: 120);
            }
            // A fixed logical row width keeps every glyph inside the glued editor at 175%.
            _fameInput = AddCurrencyInput(168, 452, TradeCurrencyOffer.MaxFame);
            _scrapInput = AddCurrencyInput(168, 500, TradeCurrencyOffer.MaxScrap);
            _availableCurrency[0] = MenuUi.Text(this, "", 168, 482, 11, 0xAEB1B8, maxWidth: 174);
            _availableCurrency[1] = MenuUi.Text(this, "", 168, 530, 11, 0xAEB1B8, maxWidth: 174);
            _theirCurrency[0] = MenuUi.Text(this, "0", RightColumnX + 128, 456, 18, 0xE7C85A, maxWidth: 174);
            _theirCurrency[1] = MenuUi.Text(this, "0", RightColumnX + 128, 504, 18, 0xE7C85A, maxWidth: 174);
            _counts[0] = MenuUi.Text(this, "0 items", LeftColumnX, 557, 16);
            _counts[1] = MenuUi.Text(this, "0 items", RightColumnX, 557, 16);
            _currencySummary[0] = MenuUi.Text(this, "", LeftColumnX, 585, 14, 0xE7C85A, maxWidth: 288);
            _currencySummary[1] = MenuUi.Text(this, "", RightColumnX, 585, 14, 0xE7C85A, maxWidth: 288);
            _capacity[0] = MenuUi.Text(this, "", LeftColumnX, 637, 14, 0xAAAAAA, maxWidth: 288);
            _capacity[1] = MenuUi.Text(this, "", RightColumnX, 637, 14, 0xAAAAAA, maxWidth: 288);
        }
        // The status line sits under the invitation text, or above the buttons in the taller trade
        // layout.
        _status = MenuUi.Text(this, "", PanelWidth / 2, mine == null ? 128 : 672, 16,
            anchor: UiAnchor.TopCenter, maxWidth: PanelWidth - 80);
        // Cancel and Decline both go through Dismiss(true), which tells the server unless this is
        // a preview.
        AddChild(new GameWindowButton(mine == null ? "Decline" : "Cancel", 200, 42,
            () => Dismiss(true), 19, 0x6F1D1D, 0x963030, 0x501515) { X = 32, Y = height - 58 });
        _accept = AddChild(new GameWindowButton(mine == null ? "Accept request" : "Accept trade", 230, 42, Accept, 19)
        { X = PanelWidth - 262, Y = height - 58 });
        // Invitations can be accepted at once. A new trade editor waits 2100 on Main.GetTime's
        // clock first.
        _readyAt = Main.GetTime() + (mine == null ? 0 : 2100);
        AddEventListener(Event.EnterFrame, () =>
        {
            if (Stage == null || _closing) return;
            // Fits the panel into the stage with a 24 margin on each axis, capped at 1.5. Example:
            // on a 1000x700 stage with the 760 trade height, the scale is min(976/760 = 1.28,
            // 676/760 = 0.89) = 0.89.
            Scale = new(MathF.Min(1.5f, MathF.Min((Stage.StageWidth - 24f) / PanelWidth, (Stage.StageHeight - 24f) / height)));
            // A live view closes itself quietly, without CancelTrade, once the connection drops or
            // the local player is gone.
            if (!_preview && (RenlaLio.Networking.Client.State == RenlaLio.Networking.ConnectionState.Disconnected || Map.LocalPlayer == null)) { Dismiss(false); return; }
            if (_items == null) return;
            // The inputs have no change handler, so the frame loop polls their text.
            SyncCurrencyInputs();
            bool fits = OffersFit();
            string currencyIssue = CurrencyError();
            _accept.SetEnabled(fits && currencyIssue == null && HasContent() && !_accepted && Main.GetTime() >= _readyAt);
            bool locked = Main.GetTime() < _readyAt;
            // Status messages follow a fixed priority: currency error, lack of space, empty trade,
            // change lock, own acceptance, other's acceptance, then waiting.
            _status.SetText(currencyIssue ?? (!fits ? "Not enough inventory space" : !HasContent() ? "Add items, Fame or Scrap to trade" : locked
                ? "Offer changed" : _accepted ? "Accepted. Waiting for the other player..."
                : _otherAccepted ? $"{name} accepted" : "Awaiting acceptance"));
            _status.SetColor(!fits || currencyIssue != null ? (uint)0xEB7777 : locked ? 0xE7C85A : _accepted || _otherAccepted ? (uint)0x78C878 : 0xAEB1B8);
        }, false);
        // The listener goes on the Stage with the same flag that the removal call uses, so the two
        // calls pair up.
        AddEventListener(Event.AddedToStage, () => Stage.AddEventListener(KeyboardEvent.KeyDown, OnKeyDown, true), false);
        AddEventListener(Event.RemovedFromStage, () =>
        {
            Stage?.RemoveEventListener(KeyboardEvent.KeyDown, OnKeyDown, true);
            ReleaseCurrencyFocus();
            // Reaching this point with _closing unset means the view left without Dismiss. In that
            // case it cancels with the server and unlocks the UI here instead.
            if (!_closing && !_preview) RenlaLio.Networking.Client.QueuePacket(BasePacket<CancelTrade>.CreatePacket());
            if (!_closing) Map.GameSprite?.SetTradeUiLocked(false);
            if (_current == this) _current = null;
        }, false);
        // Sets the initial counts, capacity text and currency labels before the first frame.
        if (_items != null) RefreshMarks();
    }

    void BuildItems(TradeItem[] items, int side, int startX)
    {
        // Arrays shorter than 20 build fewer slots, and the unbuilt slots keep null marks.
        for (int i = FirstTradeSlot; i < Math.Min(items.Length, InventoryLength); i++)
        {
            // Slots 4-11 fill row 0 and slots 12-19 fill row 1, each as a 4x2 block. Example: i =
            // 13 gives column 9 and gridColumn 1, so x = startX + 64 and y = 144 + 176 + 0 = 320.
            int column = i - 4, row = (i - 4) < 8 ? 0 : 1, gridColumn = column % 8;
            int x = startX + gridColumn % 4 * (TradeSlotSize + TradeSlotGap),
                y = 144 + row * 176 + gridColumn / 4 * (TradeSlotSize + TradeSlotGap);
            // The gold frame behind each slot starts invisible. RefreshMarks shows it while the
            // slot is selected.
            var mark = MenuUi.Rect(this, x - 2, y - 2, TradeSlotSize + 4, TradeSlotSize + 4, 0xE7C85A);
            mark.Alpha = 0;
            _marks[side][i] = mark;
            var slot = AddChild(new ItemTile(null, (byte)i, false, CutEdges.None, false, 0, TradeSlotSize, 0x545454,
                40, 42, 2, 4, 1, 2, 4, 40, 1) { X = x, Y = y });
            bool backpackExists = side == 0 ? _myHasBackpack : _theirHasBackpack;
            // Trade slots 12-15 live on the Libraries' compact frame whose own grey
            // asset replaces DrawUnselectedState. Keeping it at the neutral tint also
            // keeps ordinary disabled slots grey instead of using the gold disabled tint.
            slot.SetFrameStyle(i >= 12 && !backpackExists
                ? CompactInventoryPanel.UnavailableBackpackTint
                : CompactInventoryPanel.PanelAssetDimTint);
            slot.SetTradeDetails(string.IsNullOrEmpty(items[i].QualityCode)
                    ? null
                    : new QualityInfo(items[i].QualityCode, items[i].QualityFails, items[i].QualityStats, items[i].QualityLockMask),
                EnchantInfo.FromId(items[i].EnchantId));
            slot.SetItem(ObjectLibrary.GetItem((ushort)items[i].Item));
            bool tradable = items[i].Tradeable;
            // Non-empty untradeable items are dimmed, and they get no click handler below.
            if (!items[i].Tradeable && items[i].Item != 0) slot.Alpha = 0.4f;
            // A per-iteration copy, so each click closure toggles its own slot.
            int index = i;
            if (side == 0 && tradable)
                slot.AddEventListener(MouseEvent.LeftClick, () =>
                {
                    if (_closing) return;
                    // Only a new selection is checked against capacity; a slot can always be
                    // deselected.
                    if (!_mine[index] && !CanSelect(index))
                    {
                        _status.SetText($"{_name} has no room for another item");
                        return;
                    }
                    // Reads the inputs first so the packet sent below carries the current currency
                    // draft.
                    SyncCurrencyInputs();
                    _mine[index] = !_mine[index];
                    OfferChanged();
                    SendOffer();
                });
        }
    }

    /// <summary>
    /// Tests a selection on a copy of _mine, so _mine itself changes only when the click goes
    /// ahead. Both inventories must still fit with that extra item.
    /// </summary>
    bool CanSelect(int slot)
    {
        if (_items == null || _theirItems == null || slot < FirstTradeSlot || slot >= InventoryLength) return false;
        var mine = _mine.ToArray();
        mine[slot] = true;
        return HasCapacity(_items, mine, _theirs, _myHasBackpack)
               && HasCapacity(_theirItems, _theirs, mine, _theirHasBackpack);
    }

    static bool HasCapacity(TradeItem[] items, bool[] outgoing, bool[] incoming, bool hasBackpack)
        => FreeAfterTrade(items, outgoing, incoming, hasBackpack) >= 0;

    /// <summary>
    /// Returns the free slots left after the swap, negative when short. Without a backpack only
    /// slots 4-11 count. Example: with no backpack, 6 occupied, 1 leaving and 3 entering gives 8 -
    /// 6 + 1 - 3 = 0, which still fits. A fourth incoming item gives -1.
    /// </summary>
    static int FreeAfterTrade(TradeItem[] items, bool[] outgoing, bool[] incoming, bool hasBackpack)
    {
        int capacity = hasBackpack ? InventoryLength : 12, occupied = 0, leavingCount = 0, enteringCount = 0;
        for (int i = FirstTradeSlot; i < capacity; i++)
        {
            if (i < items.Length && items[i].Item != 0) occupied++;
            if (i < outgoing.Length && outgoing[i]) leavingCount++;
        }
        // Incoming flags are counted over every slot from 4, whatever the receiver's capacity.
        for (int i = FirstTradeSlot; i < incoming.Length; i++) if (incoming[i]) enteringCount++;
        return capacity - FirstTradeSlot - occupied + leavingCount - enteringCount;
    }

    bool OffersFit() => HasCapacity(_items, _mine, _theirs, _myHasBackpack) && HasCapacity(_theirItems, _theirs, _mine, _theirHasBackpack);

    void RefreshMarks()
    {
        _counts[0]?.SetText($"{_mine.Count(b => b)} items");
        _counts[1]?.SetText($"{_theirs.Count(b => b)} items");
        int[] free = { FreeAfterTrade(_items, _mine, _theirs, _myHasBackpack), FreeAfterTrade(_theirItems, _theirs, _mine, _theirHasBackpack) };
        for (int grid = 0; grid < 2; grid++)
        {
            // A negative result is shown as its absolute value, labelled as missing space.
            _capacity[grid]?.SetText(free[grid] >= 0 ? $"Free after trade: {free[grid]} slots" : $"Missing space: {-free[grid]} slots");
            _capacity[grid]?.SetColor(free[grid] >= 0 ? (uint)0xAAAAAA : (uint)0xEB7777);
        }
        for (int i = FirstTradeSlot; i < InventoryLength; i++)
        {
            if (_marks[0][i] != null) _marks[0][i].Alpha = _mine[i] ? 1 : 0;
            if (_marks[1][i] != null) _marks[1][i].Alpha = _theirs[i] ? 1 : 0;
        }
        if (_currency != null)
        {
            _currencySummary[0]?.SetText(_currency.Draft.Summary);
            _currencySummary[1]?.SetText(_currency.Theirs.Summary);
            // The invariant culture makes N0 group thousands with commas on every system.
            _theirCurrency[0]?.SetText(_currency.Theirs.Fame.ToString("N0", CultureInfo.InvariantCulture));
            _theirCurrency[1]?.SetText(_currency.Theirs.Scrap.ToString("N0", CultureInfo.InvariantCulture));
            _availableCurrency[0]?.SetText($"Available: {_currency.Available.Fame.ToString("N0", CultureInfo.InvariantCulture)}");
            _availableCurrency[1]?.SetText($"Available: {_currency.Available.Scrap.ToString("N0", CultureInfo.InvariantCulture)}");
        }
    }

    /// <summary>
    /// Adds a numbers-only field with a fixed width. Its value is read back only through
    /// SyncCurrencyInputs.
    /// </summary>
    TextInput AddCurrencyInput(int x, int y, long maximum)
    {
        // No local Confirm or Enter handler: the server is the single validator.
        return AddChild(new TextInput(new InputConfig
        {
            X = x, Y = y, Width = 174, FontSize = 17, FontType = FontType.Title, OutlineThickness = 2,
            DefaultText = "0", MaxCharacters = 10, NumbersOnly = true, MaxNumber = maximum, ShowBox = true,
            // The modal owns Escape/Space. Keep manual gameplay focus released only
            // while the caret is active, then hand Escape back to the menu afterwards.
            OnFocus = () => { _currencyInputFocused = true; Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => { _currencyInputFocused = false; UserInput.SetManualFocus(true); }
        }));
    }

    /// <summary>
    /// Blurs both inputs, but only when one of them holds focus. It is called before closing or
    /// accepting so gameplay focus comes back.
    /// </summary>
    void ReleaseCurrencyFocus()
    {
        if (!_currencyInputFocused) return;
        _fameInput?.UnFocus(false);
        _scrapInput?.UnFocus(false);
        _currencyInputFocused = false;
    }

    /// <summary>
    /// Any change to either side's offer voids both acceptances and restarts the lock. That way
    /// nobody can accept terms that changed just before the click.
    /// </summary>
    void OfferChanged()
    {
        _accepted = _otherAccepted = false;
        _readyAt = Main.GetTime() + 2100;
        RefreshMarks();
    }

    void SyncCurrencyInputs()
    {
        if (_currency == null) return;
        bool valid = TradeCurrencyOffer.TryRead(_fameInput.Text, _scrapInput.Text, out var value);
        bool visual = valid != _currencyInputValid;
        _currencyInputValid = valid;
        // SetDraft runs only for valid text, so unparsable input never overwrites the last good
        // draft.
        bool changed = valid && _currency.SetDraft(value);
        // Example: changing a valid Fame field from 5 to 50 sets a new draft, which resets the
        // offer and sends it once. Later frames read the same text, SetDraft reports no change,
        // and nothing more is sent.
        if (visual || changed) OfferChanged();
        // Network sends occur only after digits or empty text; never retransmit
        // an unchanged consistent draft just because an unrelated input redrawed.
        if (valid && (visual || changed)) SendOffer();
    }

    void SendOffer()
    {
        // Nothing is sent from a preview, while the text does not parse, or after closing.
        if (_preview || !_currencyInputValid || _closing) return;
        var request = BasePacket<ChangeTrade>.CreatePacket();
        // The whole selection is sent each time rather than a single toggled slot.
        request.Offers = _mine.ToArray();
        request.MyFame = _currency.Draft.Fame;
        request.MyScrap = _currency.Draft.Scrap;
        request.SessionId = _currency.SessionId;
        RenlaLio.Networking.Client.QueuePacket(request);
    }

    /// <summary>
    /// Either side's items or currency count as content, so a one-sided gift can still be accepted.
    /// </summary>
    bool HasContent() => _mine.Any(value => value) || _theirs.Any(value => value)
                         || _currency.Draft.HasValue || _currency.Theirs.HasValue;

    /// <summary>
    /// The checks run in this order, so only the first failing one is reported. The wait for server
    /// confirmation applies only outside preview.
    /// </summary>
    string CurrencyError()
    {
        if (!_currencyInputValid) return "Enter whole currency amounts";
        if (!_currency.CanPay) return "Your offer exceeds your available balance";
        if (!_currency.CanReceive) return "Receiving currency would exceed your wallet limit";
        if (!_preview && !_currency.IsConfirmed) return "Waiting for the server to confirm your offer...";
        return null;
    }

    void Accept()
    {
        // Click-to-blur does not invoke UnFocus until the next update (or never,
        // if the modal closes first). Read the committed numbers before any gate
        // so a stale blank/empty input cannot strand an empty, consistent offer.
        if (_items != null) SyncCurrencyInputs();
        if (_closing || _accepted || Main.GetTime() < _readyAt) return;
        if (_items == null)
        {
            if (!_preview)
            {
                // Accepting an invitation asks the server to trade with the named inviter.
                var request = BasePacket<RequestTrade>.CreatePacket(); request.Name = _name;
                RenlaLio.Networking.Client.QueuePacket(request);
            }
            _accept.SetEnabled(false);
            _status.SetText("Waiting for the other player...");
            return;
        }
        // Repeats the frame loop's enable checks, because the sync call above may have just
        // changed the draft.
        if (!OffersFit() || CurrencyError() != null || !HasContent()) return;
        ReleaseCurrencyFocus();
        _accepted = true;
        _accept.SetEnabled(false);
        if (_preview) return;
        var packet = BasePacket<AcceptTrade>.CreatePacket();
        // The packet echoes everything this side agreed to, including both currency amounts and
        // the revision.
        packet.MyOffer = _mine.ToArray(); packet.YourOffer = _theirs.ToArray();
        packet.MyFame = _currency.Draft.Fame; packet.MyScrap = _currency.Draft.Scrap;
        packet.YourFame = _currency.Theirs.Fame; packet.YourScrap = _currency.Theirs.Scrap;
        packet.SessionId = _currency.SessionId; packet.Revision = _currency.Revision;
        RenlaLio.Networking.Client.QueuePacket(packet);
    }

    void OnKeyDown(KeyboardEvent e)
    {
        if (e.Code != Scancode.Escape) return;
        // Stops other key handlers so Escape closes only this trade and triggers nothing else.
        e.StopImmediatePropagation();
        Dismiss(true);
    }

    void Dismiss(bool notify)
    {
        // _closing makes repeat calls do nothing. It is also set before CloseOverlay, so a
        // RemovedFromStage that follows skips its own CancelTrade and unlock.
        if (_closing) return;
        _closing = true;
        ReleaseCurrencyFocus();
        if (notify && !_preview) RenlaLio.Networking.Client.QueuePacket(BasePacket<CancelTrade>.CreatePacket());
        if (_current == this) _current = null;
        Map.GameSprite?.SetTradeUiLocked(false);
        CloseOverlay();
    }
}
