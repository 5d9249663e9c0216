/*
 * Shows a crate-opening window that reads the shared CrateState messages, draws one of six views
 * and walks the player through catalog, preview, rolling animation and reward. ApplyMessage turns
 * each message into field updates and a view choice, and OnFrame re-applies CrateState.Message
 * whenever CrateState.Version moves. Each Render call throws away the whole body sprite and
 * rebuilds it for the current view, so per-view child references are reset first and then set by
 * the matching render method. Opening a crate goes through a request flag and a token: Preview is
 * requested first, Open is sent with the returned token, and only a result carrying that token
 * starts the roll.
 */
using System.Globalization;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Common;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;

namespace RenlaLio.Game.Components.Crates;

public sealed class CrateWindow : Sprite
{
    /// <summary>
    /// Outer panel size; PanelWidth also sets the horizontal center for centered text (640) and for
    /// the rarity legend.
    /// </summary>
    private const int PanelWidth = 1280, PanelHeight = 720;
    /// <summary>
    /// Roller slots are RollSlotSize wide and spaced RollStride apart, which leaves a 10 px gap, so
    /// slot i starts at i * 94 inside a 1100 px clipped viewport.
    /// </summary>
    private const int RollerX = 90, RollerY = 244, RollerWidth = 1100, RollerHeight = 138, RollSlotSize = 84, RollStride = 94;
    /// <summary>
    /// A normal roll runs 5.6 s; a skip covers whatever progress remains in 0.5 s.
    /// </summary>
    private const double NormalDurationMs = 5600, SkipDurationMs = 500;
    private static readonly ColorTransform PurpleFrame = new(0.78f, 0.34f, 1f);
    private static readonly ColorTransform PanelTint = new(0.52f, 0.52f, 0.56f);
    private static readonly ColorTransform DimPanelTint = new(0.34f, 0.34f, 0.38f);
    /// <summary>
    /// Render maps each value to exactly one render method.
    /// </summary>
    private enum CrateView { Loading, Catalog, Preview, Rolling, Reward, Error }
    private readonly Action _close;
    private Sprite _body, _showcaseContent, _rewardContent, _roller;
    private readonly List<CrateRewardSlot> _rollSlots = [];
    private GameWindowButton _skipButton, _openButton;
    private ColorRect _openHitArea;
    /// <summary>
    /// All times are Main.GameTime.TotalMs. _skipFrom holds the linear progress reached at the
    /// moment Skip was pressed.
    /// </summary>
    private double _animationStart, _skipStart, _skipFrom;
    private bool _skipping;
    /// <summary>
    /// Index into the roll array of the slot that must stop under the center marker.
    /// </summary>
    private int _finalIndex;
    private ushort _rewardType;
    private int _rewardPage;
    private int _selectedCrate;
    /// <summary>
    /// _catalogOpening marks a preview requested from the catalog that should be opened at once,
    /// and _requestPending blocks a second open or preview until a reply arrives.
    /// </summary>
    private bool _catalogMode, _catalogOpening, _requestPending;
    private double _lastRollTickAt;
    /// <summary>
    /// Starts at -1. On the loading path the constructor does not call ApplyMessage, so the first
    /// frame compares this with CrateState.Version and applies the current message unless Version
    /// is also -1.
    /// </summary>
    private int _seenVersion = -1;
    private string _token = "", _name = "Crate";
    /// <summary>
    /// Fallback accent, replaced whenever a message or the selected crate carries an accent that
    /// parses as hex.
    /// </summary>
    private uint _accent = 0x8A66B8;
    private CrateView _view = CrateView.Preview;
    private string _rewardRarity = "Common", _destination = "Inventory";
    private CrateCatalogEntry[] _crates = [];
    /// <summary>
    /// The roll tick sound fires when the slot under the marker changes, and _lastRollTickAt limits
    /// it to one tick per 72 ms.
    /// </summary>
    private int _lastRollTick = -1;

    /// <summary>
    /// In catalog mode a cached catalog message is shown right away, otherwise a loading skeleton.
    /// In single-crate mode the current message is applied, and a null message ends in the error
    /// view.
    /// </summary>
    public CrateWindow(Action close, bool catalogMode)
    {
        _close = close;
        _catalogMode = catalogMode;
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, PanelWidth, PanelHeight, PurpleFrame);
        AddEventListener<Event>(Event.EnterFrame, OnFrame);
        AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        if (catalogMode)
        {
            _name = "Crates";
            if (CrateState.CatalogMessage != null)
                ApplyMessage(CrateState.CatalogMessage);
            else
            {
                _view = CrateView.Loading;
                Render();
            }
        }
        else
            ApplyMessage(CrateState.Message);
    }

    /// <summary>
    /// Switches an existing window into catalog mode. If no catalog is cached it applies the plain
    /// message, and that message's kind then decides the view.
    /// </summary>
    public void UseCatalogMode()
    {
        _catalogMode = true;
        _catalogOpening = false;
        _name = "Crates";
        ApplyMessage(CrateState.CatalogMessage ?? CrateState.Message);
    }

    public void Layout(int width, int height) =>
        GameWindowStyle.LayoutCentered(this, width, height);

    /// <summary>
    /// Runs every frame. It first syncs with CrateState, and then only the Rolling view does more
    /// work.
    /// </summary>
    private void OnFrame()
    {
        // This always applies CrateState.Message, not CatalogMessage, whenever the version has
        // changed since the last ApplyMessage.
        if (_seenVersion != CrateState.Version) ApplyMessage(CrateState.Message);
        if (_view != CrateView.Rolling) return;
        var now = Main.GameTime.TotalMs;
        var linear = AnimationProgress(now);
        // Quartic ease-out: linear 0.5 gives 1 - 0.5^4 = 0.9375, so most of the strip travel
        // happens early and the last part slows down.
        var eased = 1d - Math.Pow(1d - linear, 4);
        const double center = RollerWidth / 2d;
        // The total shift that puts the final slot's center on the roller center. With _finalIndex
        // 40 it is 40*94 + 42 - 550 = 3252 px.
        var end = _finalIndex * RollStride + RollSlotSize / 2d - center;
        for (var i = 0; i < _rollSlots.Count; i++)
        {
            var x = i * RollStride - end * eased;
            _rollSlots[i].X = (int)Math.Round(x);
            // Slots wholly outside the 0..1100 viewport are hidden.
            _rollSlots[i].Visible = x + RollSlotSize >= 0 && x <= RollerWidth;
        }
        // Reverses the position formula to find which slot sits under the center. At eased 1 with
        // the numbers above, (3252 + 550 - 42) / 94 = 40, which equals _finalIndex.
        var currentIndex = (int)Math.Round((end * eased + center - RollSlotSize / 2d) / RollStride);
        currentIndex = Math.Clamp(currentIndex, 0, Math.Max(0, _rollSlots.Count - 1));
        if (currentIndex != _lastRollTick && now - _lastRollTickAt >= 72)
        {
            _lastRollTick = currentIndex;
            _lastRollTickAt = now;
            Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("inventory_move_item"));
        }
        // The skip button turns on after 1 s, the same threshold Skip checks. The _skipping check
        // keeps it off after a skip has been used.
        if (_skipButton != null && !_skipping && !_skipButton.Enabled && now - _animationStart >= 1000)
            _skipButton.SetEnabled(true);
        // Once progress reaches 1 the view switches to Reward. The re-render drops the roll slots,
        // and later frames return early.
        if (linear >= 1)
        {
            Audio.SfxChannel?.Play(SoundUtils.NormalizeEffectPath("loot_appears"));
            _view = CrateView.Reward;
            Render();
        }
    }

    /// <summary>
    /// On a skip, progress moves linearly from _skipFrom to 1 over 500 ms. Skipping at 0.3, after
    /// 250 ms it is 0.3 + 0.7 * 0.5 = 0.65. Both branches are clamped to 0..1.
    /// </summary>
    private double AnimationProgress(double now) => _skipping
        ? Math.Clamp(_skipFrom + (1 - _skipFrom) * ((now - _skipStart) / SkipDurationMs), 0, 1)
        : Math.Clamp((now - _animationStart) / NormalDurationMs, 0, 1);

    /// <summary>
    /// Applies one CrateState message: name and accent first, then a case per kind. A null, unknown
    /// or missing kind only updates name and accent and does not re-render.
    /// </summary>
    private void ApplyMessage(CrateMessage message)
    {
        // Records the version so OnFrame does not apply the same message again.
        _seenVersion = CrateState.Version;
        // A null message shows Loading in catalog mode, because the data may still arrive.
        // Otherwise it shows an error.
        if (message == null) { _view = _catalogMode ? CrateView.Loading : CrateView.Error; Render(_catalogMode ? null : "No crate data was received."); return; }
        if (!string.IsNullOrWhiteSpace(message.Name)) _name = message.Name;
        // Accent is read as bare hex, so "8A66B8" becomes 0x8A66B8. If parsing fails, the previous
        // accent stays.
        if (uint.TryParse(message.Accent, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var accent)) _accent = accent;
        switch (message.Kind?.ToLowerInvariant())
        {
            case "catalog":
                _catalogMode = true;
                _catalogOpening = false;
                _requestPending = false;
                _crates = message.Crates ?? [];
                // Keeps the selection inside a catalog that may have shrunk. An empty catalog
                // gives 0.
                _selectedCrate = Math.Clamp(_selectedCrate, 0, Math.Max(0, _crates.Length - 1));
                _name = "Crates";
                _rewardPage = 0;
                _view = CrateView.Catalog;
                Render();
                break;
            case "preview":
                _token = message.Token;
                _rewardPage = 0;
                // A preview that follows a catalog open is not shown. Its token is sent straight
                // to Open, so the next message should be the result.
                if (_catalogMode && _catalogOpening)
                    CrateState.Open(_token);
                else
                {
                    _view = CrateView.Preview;
                    Render();
                }
                break;
            case "result":
                // Drops results whose token differs from the one in use. An empty _token accepts
                // any result.
                if (!string.IsNullOrWhiteSpace(_token) && message.Token != _token)
                    break;
                _rewardType = message.RewardType;
                _rewardRarity = string.IsNullOrWhiteSpace(message.RewardRarity) ? "Common" : message.RewardRarity;
                // Writes the server's remaining count back into the catalog entry, so OWNED is
                // current on return.
                if (_catalogMode && _selectedCrate >= 0 && _selectedCrate < _crates.Length)
                    _crates[_selectedCrate].Count = Math.Max(0, message.Remaining);
                _destination = string.IsNullOrWhiteSpace(message.Destination) ? "Inventory" : message.Destination;
                // Clamps the final index into the roll. An empty roll gives 0.
                _finalIndex = Math.Clamp(message.FinalIndex, 0, Math.Max(0, message.Roll.Length - 1));
                _view = CrateView.Rolling;
                _animationStart = Main.GameTime.TotalMs;
                _skipping = false;
                // Resets the tick state so the first slot crossing plays a sound immediately.
                _lastRollTick = -1;
                _lastRollTickAt = 0;
                _requestPending = false;
                // Passes the roll directly. Without it, RenderRoll would fall back to
                // CrateState.Message's roll.
                Render(null, message.Roll, message.RollRarities);
                break;
            case "error":
                _requestPending = false;
                _view = CrateView.Error;
                Render(message.Error);
                break;
        }
    }

    /// <summary>
    /// Rebuilds the window body from scratch. Callers set _view first. message is used only by
    /// Error, and roll and rarities only by Rolling.
    /// </summary>
    private void Render(string message = null, ushort[] roll = null, string[] rollRarities = null)
    {
        if (_body != null) RemoveChild(_body);
        _body = new Sprite { MouseEnabled = true };
        AddChild(_body);
        // Clears every per-view reference so later code never touches controls from a body that
        // was removed. Each render method sets only the ones it creates.
        _rollSlots.Clear();
        _showcaseContent = null;
        _rewardContent = null;
        _roller = null;
        _skipButton = null;
        _openButton = null;
        _openHitArea = null;
        switch (_view)
        {
            case CrateView.Loading: RenderLoading(); break;
            case CrateView.Catalog: RenderCatalog(); break;
            case CrateView.Preview: RenderPreview(); break;
            case CrateView.Rolling:
                RenderRoll(roll ?? CrateState.Message?.Roll ?? [], rollRarities ?? CrateState.Message?.RollRarities ?? []);
                break;
            case CrateView.Reward: RenderReward(); break;
            case CrateView.Error: RenderError(message); break;
        }
        // Hub navigation is added last, so it is part of every view and sits above the content.
        SystemHubNavigation.Add(_body, SystemHubTab.Crates, _close);
    }

    private void RenderLoading()
    {
        AddText("CRATE VAULT", 32, 78, 28, 0xFFFFFF);
        AddText("Open crates and inspect their exact reward odds.", 32, 112, 14, 0xAEB2BC);
        GameWindowStyle.AddPanelFrame(_body, 28, 140, 752, 376, PanelTint);
        GameWindowStyle.AddPanelFrame(_body, 796, 140, 456, 376, DimPanelTint);
        GameWindowStyle.AddPanelFrame(_body, 28, 534, 1224, 158, DimPanelTint);
    }

    /// <summary>
    /// An empty catalog gets a placeholder panel. Otherwise the selected crate's accent is used and
    /// the showcase is built.
    /// </summary>
    private void RenderCatalog()
    {
        if (_crates.Length == 0)
        {
            AddText("CRATE VAULT", 32, 80, 28, 0xFFFFFF);
            AddText("Open crates and inspect their exact reward odds.", 32, 114, 14, 0xAEB2BC);
            GameWindowStyle.AddPanelFrame(_body, 180, 180, 920, 320, DimPanelTint);
            AddCenteredText("NO CRATES ARE CONFIGURED", 304, 22, 0xB8B8BE);
            return;
        }
        if (uint.TryParse(_crates[_selectedCrate].Accent, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var accent))
            _accent = accent;
        AddText("CRATE VAULT", 32, 78, 28, 0xFFFFFF);
        AddText("Open crates and inspect their exact reward odds.", 32, 112, 14, 0xAEB2BC);
        RefreshCatalogSelection();
    }

    /// <summary>
    /// Rebuilds only the showcase subtree under the persistent body, which is enough when switching
    /// crates or after a selection change.
    /// </summary>
    private void RefreshCatalogSelection()
    {
        if (_showcaseContent != null) _body.RemoveChild(_showcaseContent);
        _showcaseContent = new Sprite { MouseEnabled = true };
        _body.AddChild(_showcaseContent);
        _rewardContent = null;
        var crate = _crates[_selectedCrate];
        RenderShowcase(crate, OpenSelectedCrate, crate.Count > 0, true);
    }

    /// <summary>
    /// Builds the three panels shared by catalog and preview: a crate display, drop odds with the
    /// open button, and a paged reward strip. canOpen sets the button label and whether it is
    /// enabled; allowSelection adds arrows only when there are at least two crates.
    /// </summary>
    private void RenderShowcase(CrateCatalogEntry crate, Action openAction, bool canOpen, bool allowSelection)
    {
        AddText(_showcaseContent, $"OWNED  {crate.Count}", 1238, 90, 16, _accent, UiAnchor.Right, 180);
        GameWindowStyle.AddPanelFrame(_showcaseContent, 28, 140, 752, 376, PanelTint);
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig { X = 30, Y = 142, Width = 748, Height = 4, Color = _accent }));
        const int centerX = 404;
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig { X = centerX - 148, Y = 410, Width = 296, Height = 12, Color = 0x111116, Alpha = .92f }));
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig { X = centerX - 116, Y = 398, Width = 232, Height = 12, Color = _accent, Alpha = .42f }));
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig { X = centerX - 82, Y = 390, Width = 164, Height = 8, Color = 0xE7E7EF, Alpha = .16f }));
        // CrateType 0 has no atlas texture, so a "?" placeholder is drawn instead.
        if (crate.CrateType != 0)
            _showcaseContent.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas(crate.CrateType),
                X = centerX - 76,
                Y = 208,
                Width = 152,
                Height = 152,
                OutlineEnabled = true,
                OutlineThickness = 2,
                GlowEnabled = false
            }));
        else
            AddText(_showcaseContent, "?", centerX, 244, 58, 0x8D929C, UiAnchor.Top, 100);
        AddText(_showcaseContent, crate.Name.ToUpperInvariant(), centerX, 436, 25, 0xFFFFFF, UiAnchor.Top, 572);
        AddText(_showcaseContent, "One opening grants one weighted reward.", centerX, 473, 13, 0xB8BBC4, UiAnchor.Top, 572);
        if (allowSelection && _crates.Length > 1)
        {
            _showcaseContent.AddChild(new GameWindowButton("<", 48, 48, SelectPreviousCrate, 25, 0x292832, 0x44414F, 0x1E1D25) { X = 56, Y = 304 });
            _showcaseContent.AddChild(new GameWindowButton(">", 48, 48, SelectNextCrate, 25, 0x292832, 0x44414F, 0x1E1D25) { X = 704, Y = 304 });
            AddText(_showcaseContent, $"{_selectedCrate + 1} / {_crates.Length}", centerX, 162, 12, 0x91959E, UiAnchor.Top, 120);
        }

        GameWindowStyle.AddPanelFrame(_showcaseContent, 796, 140, 456, 376, DimPanelTint);
        AddText(_showcaseContent, "DROP ODDS", 820, 160, 20, 0xFFFFFF);
        AddText(_showcaseContent, "Calculated from the live server weights", 820, 188, 12, 0x999DA7);
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig { X = 820, Y = 212, Width = 408, Height = 1, Color = 0x4D4F58 }));
        // At most five pools are shown, 47 px apart, so the fifth row's bar ends just above the
        // button at y 452. Without pools, one 100% Common pool is made up with the count of
        // rewards.
        var pools = crate.Pools?.Length > 0 ? crate.Pools.Take(5).ToArray() : [new CratePoolEntry { Name = "Common", Chance = 100, ItemCount = crate.Rewards?.Length ?? 0 }];
        for (var i = 0; i < pools.Length; i++)
            RenderOddsRow(pools[i], 820, 220 + i * 47, 408);
        _openButton = new GameWindowButton(canOpen ? "OPEN CRATE" : "NO CRATE AVAILABLE", 408, 46, openAction, 19, 0x9C7318, 0xC89725, 0x715211) { X = 820, Y = 452 };
        // Disabled while a request is pending, even when the crate can be opened.
        _openButton.SetEnabled(canOpen && !_requestPending);
        _showcaseContent.AddChild(_openButton);

        GameWindowStyle.AddPanelFrame(_showcaseContent, 28, 534, 1224, 158, DimPanelTint);
        AddText(_showcaseContent, "POSSIBLE REWARDS", 48, 548, 16, 0xFFFFFF);
        AddText(_showcaseContent, "Hover to inspect", 230, 550, 12, 0x8F939D);
        RenderRewardStrip(crate.Rewards ?? [], crate.RewardRarities ?? []);

        if (canOpen && !_requestPending)
        {
            // A nearly invisible rectangle with exactly the button's bounds, added after the
            // button so it sits on top and takes the click.
            _openHitArea = new ColorRect(new ColorRectConfig
            {
                X = 820, Y = 452, Width = 408, Height = 46, Color = 0xFFFFFF, Alpha = .01f, MouseEnabled = true
            });
            _openHitArea.AddEventListener<MouseEvent>(MouseEvent.LeftClick, (MouseEvent args) =>
            {
                // Stops further handling of this click. _requestPending is checked again because
                // the rectangle lives until the next render.
                args.StopImmediatePropagation();
                if (_requestPending) return;
                SoundUtils.PlayButtonClick();
                openAction();
            });
            _showcaseContent.AddChild(_openHitArea);
        }
    }

    /// <summary>
    /// One odds row: name and percentage on the first line, item count below, and a bar in the
    /// rarity color.
    /// </summary>
    private void RenderOddsRow(CratePoolEntry pool, int x, int y, int width)
    {
        var barColor = OddsColor(pool.Name);
        AddText(_showcaseContent, pool.Name.ToUpperInvariant(), x, y, 14, barColor);
        AddText(_showcaseContent, $"{pool.Chance:0.##}%", x + width, y, 14, 0xFFFFFF, UiAnchor.Right, 100);
        AddText(_showcaseContent, $"{pool.ItemCount} possible item{(pool.ItemCount == 1 ? "" : "s")}", x, y + 19, 11, 0x9DA1AA);
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig { X = x, Y = y + 38, Width = width, Height = 7, Color = 0x111218 }));
        // Bar width follows the chance clamped to 0..100, with a 3 px minimum. 25% of 408 gives
        // 102 px, and 0.1% rounds to 0 and is shown as 3 px.
        _showcaseContent.AddChild(new ColorRect(new ColorRectConfig
        {
            X = x, Y = y + 38, Width = Math.Max(3, (int)Math.Round(width * Math.Clamp(pool.Chance, 0, 100) / 100)),
            Height = 7, Color = barColor
        }));
    }

    /// <summary>
    /// Shows one page of up to 16 rewards, centered in a 1184 px clipped strip. A full page is
    /// 16*58 + 15*13 = 1123 px, so it starts at (1184 - 1123) / 2 = 30.
    /// </summary>
    private void RenderRewardStrip(ushort[] rewards, string[] rarities)
    {
        const int perPage = 16, size = 58, gap = 13;
        // Twenty rewards give two pages, and an empty list still counts as one page. The stored
        // page is clamped to this range.
        var pageCount = Math.Max(1, (int)Math.Ceiling(rewards.Length / (double)perPage));
        _rewardPage = Math.Clamp(_rewardPage, 0, pageCount - 1);
        var visible = rewards.Skip(_rewardPage * perPage).Take(perPage).ToArray();
        _rewardContent = new Sprite { MouseEnabled = true };
        _showcaseContent.AddChild(_rewardContent);
        var viewport = new Container(new ContainerConfig { X = 48, Y = 578, Width = 1184, Height = 64, EnableClip = true });
        // Scroll is also handled over the strip itself; OnScroll stops the event once it has
        // turned a page.
        viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        _rewardContent.AddChild(viewport);
        var width = visible.Length * size + Math.Max(0, visible.Length - 1) * gap;
        var first = Math.Max(0, (1184 - width) / 2);
        var globalStart = _rewardPage * perPage;
        // Rarities are indexed by position in the full list, so item 3 on page 2 uses
        // rarities[19]. Items past the end of rarities show as Common.
        for (var i = 0; i < visible.Length; i++)
            viewport.AddChild(new CrateRewardSlot(visible[i], size, false,
                globalStart + i < rarities.Length ? rarities[globalStart + i] : "Common")
            { X = first + i * (size + gap), Y = 2 });
        AddText(_rewardContent, rewards.Length == 0 ? "No rewards configured" : $"{_rewardPage + 1} / {pageCount}", 1230, 652, 11, 0x999DA7, UiAnchor.Right, 180);
    }

    /// <summary>
    /// Swaps only the reward strip and leaves the rest of the showcase alone. It does nothing if no
    /// showcase exists.
    /// </summary>
    private void RefreshRewardStrip(ushort[] rewards, string[] rarities)
    {
        if (_showcaseContent == null) return;
        if (_rewardContent != null) _showcaseContent.RemoveChild(_rewardContent);
        RenderRewardStrip(rewards, rarities);
    }

    private void SelectCrate(int index)
    {
        // Ignores indices out of range and reselection of the current crate, so there are no
        // needless rebuilds.
        if (index < 0 || index >= _crates.Length || index == _selectedCrate) return;
        _selectedCrate = index;
        _rewardPage = 0;
        if (uint.TryParse(_crates[index].Accent, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var accent))
            _accent = accent;
        RefreshCatalogSelection();
    }
    /// <summary>
    /// Wraps around. With three crates, going back from 0 gives (0 - 1 + 3) % 3 = 2.
    /// </summary>
    private void SelectPreviousCrate() => SelectCrate((_selectedCrate - 1 + _crates.Length) % _crates.Length);
    private void SelectNextCrate() => SelectCrate((_selectedCrate + 1) % _crates.Length);

    /// <summary>
    /// Opens the selected crate in two steps. It sets _catalogOpening and asks for a preview, and
    /// ApplyMessage then sends Open with the returned token.
    /// </summary>
    private void OpenSelectedCrate()
    {
        if (_view != CrateView.Catalog || _selectedCrate < 0 || _selectedCrate >= _crates.Length ||
            _crates[_selectedCrate].Count <= 0 || _requestPending) return;
        _catalogOpening = true;
        _requestPending = true;
        // Title for the roll view. A non-blank name in a later message replaces it.
        _name = _crates[_selectedCrate].Name;
        _openButton?.SetEnabled(false);
        if (_openHitArea != null) _openHitArea.MouseEnabled = false;
        CrateState.Preview(_crates[_selectedCrate].Id);
    }

    /// <summary>
    /// Builds a catalog-like entry from the current message so the showcase layout can be reused.
    /// Count is fixed at 1, opening needs a token, and no selection arrows are shown.
    /// </summary>
    private void RenderPreview()
    {
        var message = CrateState.Message;
        var crate = new CrateCatalogEntry
        {
            Id = message?.CrateId ?? "", Name = string.IsNullOrWhiteSpace(message?.Name) ? _name : message.Name,
            CrateType = message?.CrateType ?? 0, Accent = message?.Accent ?? _accent.ToString("X6", CultureInfo.InvariantCulture), Count = 1,
            Rewards = message?.Rewards ?? [], RewardRarities = message?.RewardRarities ?? [],
            Pools = message?.Pools ?? []
        };
        AddText("CRATE VAULT", 32, 78, 28, 0xFFFFFF);
        AddText("Open crates and inspect their exact reward odds.", 32, 112, 14, 0xAEB2BC);
        _showcaseContent = new Sprite { MouseEnabled = true };
        _body.AddChild(_showcaseContent);
        RenderShowcase(crate, BeginOpen, !string.IsNullOrWhiteSpace(_token), false);
    }

    /// <summary>
    /// Sends Open with the stored token and locks both click paths until a result or error clears
    /// _requestPending.
    /// </summary>
    private void BeginOpen()
    {
        if (string.IsNullOrWhiteSpace(_token) || _requestPending)
            return;
        _requestPending = true;
        _openButton?.SetEnabled(false);
        if (_openHitArea != null) _openHitArea.MouseEnabled = false;
        CrateState.Open(_token);
    }

    /// <summary>
    /// Lays out the full roll strip at rest, with only slots that start inside the viewport
    /// visible. OnFrame then moves them.
    /// </summary>
    private void RenderRoll(ushort[] roll, string[] rarities)
    {
        AddText("OPENING " + _name.ToUpperInvariant(), 32, 82, 27, 0xFFFFFF);
        AddText("The center marker reveals the secured reward.", 32, 116, 14, 0xAEB2BC);

        GameWindowStyle.AddPanelFrame(_body, 74, 224, 1132, 178, DimPanelTint);
        _body.AddChild(new ColorRect(new ColorRectConfig { X = 76, Y = 226, Width = 1128, Height = 4, Color = _accent }));
        var viewport = new Container(new ContainerConfig
        {
            X = RollerX, Y = RollerY,
            Width = RollerWidth, Height = RollerHeight, EnableClip = true
        });
        _roller = new Sprite();
        viewport.AddChild(_roller);
        _body.AddChild(viewport);

        for (var i = 0; i < roll.Length; i++)
        {
            var rarity = i < rarities.Length ? rarities[i] : "Common";
            var slot = new CrateRewardSlot(roll[i], RollSlotSize, false, rarity)
            {
                X = i * RollStride, Y = 27, Visible = i * RollStride <= RollerWidth
            };
            _rollSlots.Add(slot);
            _roller.AddChild(slot);
        }
        // Dark overlays on both 78 px edges fade the slots out as they enter and leave the
        // viewport.
        _body.AddChild(new ColorRect(new ColorRectConfig { X = RollerX, Y = RollerY, Width = 78, Height = RollerHeight, Color = 0x101116, Alpha = .78f }));
        _body.AddChild(new ColorRect(new ColorRectConfig { X = RollerX + RollerWidth - 78, Y = RollerY, Width = 78, Height = RollerHeight, Color = 0x101116, Alpha = .78f }));
        // A 94 px square centered on the roller: x = 90 + 550 - 47 = 593, top at y 266, drawn as
        // four 3 px edges.
        const int slotX = RollerX + (RollerWidth / 2) - (RollStride / 2);
        const int slotY = RollerY + 22;
        _body.AddChild(new ColorRect(new ColorRectConfig { X = slotX, Y = slotY, Width = RollStride, Height = 3, Color = 0xFFFFFF }));
        _body.AddChild(new ColorRect(new ColorRectConfig { X = slotX, Y = slotY + RollStride - 3, Width = RollStride, Height = 3, Color = 0xFFFFFF }));
        _body.AddChild(new ColorRect(new ColorRectConfig { X = slotX, Y = slotY, Width = 3, Height = RollStride, Color = 0xFFFFFF }));
        _body.AddChild(new ColorRect(new ColorRectConfig { X = slotX + RollStride - 3, Y = slotY, Width = 3, Height = RollStride, Color = 0xFFFFFF }));
        // The 3 px line starts at x 639, so it is centered on x 640, where the final slot's center
        // lands.
        const int centerX = RollerX + (RollerWidth / 2) - 1;
        _body.AddChild(new ColorRect(new ColorRectConfig { X = centerX, Y = RollerY - 14, Width = 3, Height = RollerHeight + 28, Color = _accent, Alpha = .95f }));
        _body.AddChild(new ColorRect(new ColorRectConfig { X = centerX - 5, Y = RollerY - 14, Width = 13, Height = 4, Color = _accent }));
        _body.AddChild(new ColorRect(new ColorRectConfig { X = centerX - 5, Y = RollerY + RollerHeight + 10, Width = 13, Height = 4, Color = _accent }));
        RenderRarityLegend(420);
        _skipButton = new GameWindowButton("SKIP", 150, 42, Skip, 19, 0x4B3B5B, 0x69527F, 0x34283F) { X = 565, Y = 530 };
        // Starts disabled; OnFrame turns it on after one second.
        _skipButton.SetEnabled(false);
        _body.AddChild(_skipButton);
    }

    /// <summary>
    /// Ignores presses outside Rolling, a second skip, and presses within the first second. It
    /// keeps the current progress so the strip speeds up from where it is instead of jumping.
    /// </summary>
    private void Skip()
    {
        if (_view != CrateView.Rolling || _skipping || Main.GameTime.TotalMs - _animationStart < 1000) return;
        _skipFrom = AnimationProgress(Main.GameTime.TotalMs);
        _skipStart = Main.GameTime.TotalMs;
        _skipping = true;
        _skipButton?.SetEnabled(false);
    }

    /// <summary>
    /// Turns reward pages in Preview and Catalog. The rewards come from the same source the strip
    /// shows: the selected crate, or the current message.
    /// </summary>
    private void OnScroll(MouseEvent args)
    {
        if (_view is not (CrateView.Preview or CrateView.Catalog)) return;
        var rewards = _view == CrateView.Catalog && _crates.Length > 0 ? _crates[_selectedCrate].Rewards ?? [] : CrateState.Message?.Rewards ?? [];
        var rarities = _view == CrateView.Catalog && _crates.Length > 0 ? _crates[_selectedCrate].RewardRarities ?? [] : CrateState.Message?.RewardRarities ?? [];
        var pageCount = Math.Max(1, (int)Math.Ceiling(rewards.Length / 16d));
        // A positive delta goes back a page and a negative one goes forward. At either end nothing
        // changes and the event is left to propagate.
        var page = Math.Clamp(_rewardPage - Math.Sign(args.Delta), 0, pageCount - 1);
        if (page == _rewardPage) return;
        _rewardPage = page;
        RefreshRewardStrip(rewards, rarities);
        args.StopImmediatePropagation();
    }

    /// <summary>
    /// The final reward card. Its rarity color is used for the item name and the rarity label.
    /// </summary>
    private void RenderReward()
    {
        AddText("CRATE OPENED", 32, 82, 28, 0xFFFFFF);
        AddText("Your reward has already been stored safely.", 32, 116, 14, 0xAEB2BC);
        GameWindowStyle.AddPanelFrame(_body, 320, 158, 640, 430, DimPanelTint);
        _body.AddChild(new ColorRect(new ColorRectConfig { X = 322, Y = 160, Width = 636, Height = 4, Color = _accent }));
        AddCenteredText("ITEM OBTAINED", 194, 24, _accent);
        GameWindowStyle.AddPanelFrame(_body, 544, 246, 192, 192, PanelTint);
        _body.AddChild(new CrateRewardSlot(_rewardType, 148, true, _rewardRarity) { X = 566, Y = 268 });
        // Item types missing from the library are shown as UNKNOWN ITEM.
        ObjectLibrary.TypeToItem.TryGetValue(_rewardType, out ItemDesc item);
        AddCenteredText(
            item?.DisplayName?.ToUpperInvariant() ?? "UNKNOWN ITEM",
            460, 24, CrateDropRarityVisual.Color(_rewardRarity));
        AddCenteredText(_rewardRarity.ToUpperInvariant(), 496, 16, CrateDropRarityVisual.Color(_rewardRarity));
        AddCenteredText("Stored in " + _destination, 523, 14, 0xAFAFB6);
        _body.AddChild(new GameWindowButton("CONTINUE", 208, 44, Continue, 18, 0x58406F, 0x755596, 0x3B2B4C)
        {
            X = 536, Y = 614
        });
    }

    /// <summary>
    /// A single-crate window closes; a catalog window goes back to the list.
    /// </summary>
    private void Continue()
    {
        if (!_catalogMode) _close();
        else ReturnToCatalog();
    }

    /// <summary>
    /// Shows a fallback text for a blank error. Only catalog mode gets a BACK button; otherwise hub
    /// navigation is the way out.
    /// </summary>
    private void RenderError(string message)
    {
        GameWindowStyle.AddPanelFrame(_body, 180, 180, 920, 320, DimPanelTint);
        AddCenteredText("CRATE COULD NOT BE OPENED", 272, 26, 0xFF7777);
        AddCenteredText(string.IsNullOrWhiteSpace(message) ? "Unknown crate error." : message, 338, 19, 0xE4E4E7, 820);
        if (_catalogMode)
            _body.AddChild(new GameWindowButton("BACK", 160, 42, ReturnToCatalog, 18, 0x6F1D1D, 0x963030, 0x501515) { X = 560, Y = 540 });
    }

    /// <summary>
    /// Clears the open state and token so the next result is not filtered against an old token.
    /// With no crate data it shows Loading and asks for the catalog again.
    /// </summary>
    private void ReturnToCatalog()
    {
        _catalogOpening = false;
        _requestPending = false;
        _token = "";
        _name = "Crates";
        if (_crates.Length != 0)
        {
            _view = CrateView.Catalog;
            Render();
        }
        else
        {
            _view = CrateView.Loading;
            Render();
            CrateState.RequestCatalog();
        }
    }

    private static uint OddsColor(string name) => CrateDropRarityVisual.Color(name);

    /// <summary>
    /// Five 132 px entries with 12 px gaps: total 5*132 + 4*12 = 708 px, starting at (1280 - 708) /
    /// 2 = 286, each 144 px after the last.
    /// </summary>
    private void RenderRarityLegend(int y)
    {
        string[] rarities =
        [
            "Common", "Uncommon", "Rare",
            "Epic", "Legendary"
        ];
        var totalWidth = rarities.Length * 132 + (rarities.Length - 1) * 12;
        var legendX = (PanelWidth - totalWidth) / 2;
        for (var i = 0; i < rarities.Length; i++)
        {
            var x = legendX + i * 144;
            _body.AddChild(new ColorRect(new ColorRectConfig
            {
                X = x, Y = y + 5, Width = 12, Height = 12, Color = CrateDropRarityVisual.Color(rarities[i])
            }));
            AddText(rarities[i].ToUpperInvariant(), x + 20, y, 12, CrateDropRarityVisual.Color(rarities[i]), UiAnchor.Left, 112);
        }
    }

    /// <summary>
    /// Draws on the body; the static overload below takes any target sprite.
    /// </summary>
    private void AddText(string text, int x, int y, int size, uint color,
        UiAnchor anchor = UiAnchor.Left, int maxWidth = 1216) =>
        AddText(_body, text, x, y, size, color, anchor, maxWidth);

    private static void AddText(Sprite target, string text, int x, int y, int size, uint color,
        UiAnchor anchor = UiAnchor.Left, int maxWidth = 1216) =>
        target.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = size,
            FontType = FontType.Bold,
            Color = color,
            Anchor = anchor,
            MaxWidth = maxWidth,
            OutlineThickness = 1
        }));

    /// <summary>
    /// Centers text horizontally on the panel by anchoring its top at x 640.
    /// </summary>
    private void AddCenteredText(string text, int y, int size, uint color, int maxWidth = 1200) =>
        _body.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = PanelWidth / 2,
            Y = y,
            FontSize = size,
            FontType = FontType.Bold,
            Color = color,
            Anchor = UiAnchor.Top,
            MaxWidth = maxWidth,
            OutlineThickness = 1
        }));
}
