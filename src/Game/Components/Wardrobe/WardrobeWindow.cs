/*
 * Builds a wardrobe screen where the player picks a skin from paged, searchable cards and sets two
 * hex colors, previewing the result on an animated portrait. Each frame the window ticks
 * WardrobeState, and when the session version changes it may replace the local draft with the
 * server's values, then redraws cards, preview and status. Two revision counters record whether
 * the draft was edited since the last accepted Apply, and WardrobeDraftPolicy uses that to decide
 * whether an incoming snapshot overwrites it. WardrobeWindowLayer creates the window on Open and
 * releases its inputs before removing it on Close.
 */
using System;
using System.Linq;
using Alloy.Common.Structs;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Assets.Libraries;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Game.Objects.Enums;
using RenlaLio.Screens.Components;
using RenlaLio.Utils;
using Common.Game;
using OpenTK.Mathematics;
using Alloy;

namespace RenlaLio.Game.Components.Wardrobe;

/// <summary>Fills the game area with the wardrobe and keeps its snapshots current while open.</summary>
public sealed class WardrobeWindow : Sprite
{
    private readonly Sprite _cards = new();
    private readonly CharacterPortraitRect _preview;
    private readonly SimpleText _status, _selectedName, _pageText, _colorStatus;
    private readonly GameWindowButton[] _channelButtons = new GameWindowButton[2];
    private readonly GameWindowButton _apply;
    private readonly TextInput _search, _primaryInput, _secondaryInput;
    private readonly RgbColorPicker _picker;
    /// <summary>
    /// Starts at -1 so that, unless the session also reports -1, the first Frame call runs a full
    /// refresh.
    /// </summary>
    private int _version = -1;
    /// <summary>
    /// _editRevision grows with each local edit and _submittedRevision copies it on a successful
    /// Apply, so they differ exactly while the draft has unsent edits; a color of 0 is what the
    /// Original buttons set.
    /// </summary>
    private int _editChannel, _editRevision, _submittedRevision, _page, _primary, _secondary;
    private ushort _skin;
    /// <summary>
    /// False while either hex field fails to parse, which keeps the apply button disabled.
    /// </summary>
    private bool _colorsValid = true;
    public WardrobeWindow(Action close)
    {
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, new ColorTransform(0.66f, 0.59f, 0.76f, 1f));
        Text(this, "WARDROBE", 48, 90, 28);
        Text(this, "Choose your skin and colors. Apply changes in Nexus.", 48, 126, 16);
        // Any change to the search text returns to the first page before the cards are rebuilt.
        _search = AddChild(Input(48, 156, 690, "Search skins", 64, () => { _page = 0; RefreshCards(); }));
        AddChild(_cards);
        _preview = AddChild(new CharacterPortraitRect(84, 84) { X = 888, Y = 206 });
        _picker = AddChild(new RgbColorPicker(color => SetColor(_editChannel, color)) { X = 1036, Y = 190 });
        _selectedName = MenuUi.Text(this, "Choose a skin", 864, 330, 18, 0xFFFFFF, maxWidth: 350);
        for(int i = 0; i < 2; i++)
        {
            // Copies the loop variable so each button's lambda keeps its own channel instead of
            // sharing the final value of i.
            int index = i;
            _channelButtons[i] = Button(i == 0 ? "Clothing" : "Accessory", 864 + i * 122, 374, 114, () => SelectChannel(index));
        }
        Text(this, "CLOTHING HEX", 864, WardrobeAppearanceLayout.LabelY(0), 13);
        _primaryInput = AddChild(Input(864, WardrobeAppearanceLayout.InputY(0), 208, "RRGGBB", 7, UpdateColors));
        Button("Original", 1086, WardrobeAppearanceLayout.ResetY(0), 136, () => ClearColor(0));
        Text(this, "ACCESSORY HEX", 864, WardrobeAppearanceLayout.LabelY(1), 13);
        _secondaryInput = AddChild(Input(864, WardrobeAppearanceLayout.InputY(1), 208, "RRGGBB", 7, UpdateColors));
        Button("Original", 1086, WardrobeAppearanceLayout.ResetY(1), 136, () => ClearColor(1));
        _colorStatus = Text(this, "Preview only. Apply changes in Nexus.", 864, 610, 13, 358);
        _apply = Button("APPLY APPEARANCE", 864, 648, 260, Apply);
        Button("Refresh", 1132, 648, 90, WardrobeState.RequestStatus);
        Button("Previous", 48, 648, 130, () => { _page = Math.Max(0, _page - 1); RefreshCards(); });
        Button("Next", 620, 648, 130, () => { _page++; RefreshCards(); });
        _pageText = Text(this, "", 212, 660, 16, 390);
        _status = Text(this, "Checking saved appearance...", 48, 616, 15, 730);
        SystemHubNavigation.Add(this, SystemHubTab.Wardrobe, close);
        SelectChannel(0);
        // The listener keeps the window current every frame; the direct call fills status, cards
        // and preview right away instead of waiting for the next frame.
        AddEventListener(Event.EnterFrame, Frame);
        Frame();
    }
    public void Layout(int width, int height) => GameWindowStyle.LayoutCentered(this, width, height);
    /// <summary>
    /// Stops the picker and unfocuses all three text inputs; the layer calls this before removing
    /// the window so no input stays active afterwards.
    /// </summary>
    public void ReleaseInputs()
    {
        _picker.Stop();
        _search.UnFocus(false);
        _primaryInput.UnFocus(false);
        _secondaryInput.UnFocus(false);
    }
    /// <summary>
    /// Focusing any field clears the game sprite's user input, when a game sprite exists.
    /// </summary>
    private TextInput Input(int x, int y, int width, string hint, byte limit, Action changed) =>
        new(new InputConfig { X = x, Y = y, Width = width, FontSize = 18, DefaultText = hint, MaxCharacters = limit, OnChange = changed,
            OnFocus = () => Map.GameSprite?.UserInput.ClearInput() });
    private static SimpleText Text(Sprite parent, string value, int x, int y, int size, int max = -1) =>
        parent.AddChild(new SimpleText(new TextConfig { Text = value, X = x, Y = y, FontSize = size, FontType = FontType.Bold,
            Color = 0xE5DEEBu, MaxWidth = max, OutlineThickness = 1f }));
    private GameWindowButton Button(string label, int x, int y, int width, Action action) =>
        AddChild(new GameWindowButton(label, width, 38, action, 15) { X = x, Y = y });
    private void Frame()
    {
        WardrobeState.Tick(Main.GetTime());
        WardrobeSession session = WardrobeState.Session;
        // Work below runs only when the session reports a new version, not on every frame.
        if(_version != session.Version)
        {
            _version = session.Version;
            // A status snapshot is always adopted; an applied snapshot only when the draft is
            // unchanged since the last Apply, so a confirmation cannot wipe newer edits. After
            // adopting, both revisions get the same new value, marking the draft as unedited.
            if(session.Fresh && session.Message != null &&
               WardrobeDraftPolicy.AcceptAuthoritative(session.Message.Kind, _editRevision != _submittedRevision))
            {
                _skin = session.Message.SkinType;
                _primary = session.Message.Tex1;
                _secondary = session.Message.Tex2;
                _primaryInput.SetText(WardrobeDraftPolicy.ColorInputText(_primary));
                _secondaryInput.SetText(WardrobeDraftPolicy.ColorInputText(_secondary));
                _editRevision = _submittedRevision = _editRevision + 1;
                SyncPicker();
                _colorsValid = true;
            }
            // Priority is busy, then a non-empty error, then the server message, then the fallback
            // hint.
            _status.SetText(session.Busy ? "Waiting for server confirmation..." :
                session.Error.Length > 0 ? session.Error : session.Message?.Message ?? "Open the wardrobe on a living character in Nexus.");
            RefreshCards(); RefreshPreview();
        }
        bool applyReady = _colorsValid && session.CanApply(_skin);
        // SetEnabled is called only when readiness flips, not every frame.
        if(_apply.Enabled != applyReady) _apply.SetEnabled(applyReady);
        AnimatePreview(Main.GetTime());
    }
    private void RefreshCards()
    {
        _cards.RemoveChildren();
        // Returns early when the search field or page label is still unassigned, which can happen
        // if a callback fires during construction.
        if(_search == null || _pageText == null) return;
        string query = _search.IsDefaultText ? "" : _search.Text.Trim();
        var skins = (WardrobeState.Session.Message?.Skins ?? Array.Empty<WardrobeSkin>())
            .Where(s => !AscendencyCatalog.IsAscendencySkin(s.Type) &&
                (query.Length == 0 || s.Name.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
        // Twelve cards per page, rounded up with a minimum of one: 25 skins give (25 + 11) / 12 =
        // 3 pages, and 0 skins give 1.
        int pages = Math.Max(1, (skins.Length + 11) / 12);
        // Pulls the page back into range after Next goes past the end or a search shrinks the
        // list.
        _page = Math.Clamp(_page, 0, pages - 1);
        _pageText.SetText($"{skins.Length} skins  /  Page {_page + 1} of {pages}");
        foreach(var item in skins.Skip(_page * 12).Take(12).Select((skin, i) => (skin, i)))
        {
            WardrobeSkin skin = item.skin;
            int i = item.i;
            // Four columns 184 pixels apart and rows 132 apart: card 5 lands at x = 48 + 1 * 184 =
            // 232, y = 204 + 1 * 132 = 336.
            int x = 48 + i % 4 * 184, y = 204 + i / 4 * 132;
            Sprite card = _cards.AddChild(new Sprite { X = x, Y = y, MouseEnabled = true });
            card.AddChild(new ColorRect(new ColorRectConfig { Width = 176, Height = 122, MouseEnabled = true,
                Color = skin.Type == _skin ? 0x4C4258u : 0x25232Bu }));
            card.AddChild(new CharacterPortraitRect(68, 68) { X = 54, Y = 3 })
                .SetAppearance(WardrobeState.Session.ClassType, skin.Type, _primary, _secondary);
            MenuUi.Text(card, skin.Name, 8, 78, 13, 0xFFFFFF, maxWidth: 160);
            if(!skin.Available) MenuUi.Text(card, skin.Reason ?? "Locked", 8, 103, 10, 0xFFFFFF, maxWidth: 160);
            card.AddEventListener(MouseEvent.LeftClick, (Event args) => {
                // Stops the click here; clicking the skin already selected leaves the edit
                // revision unchanged.
                args.StopImmediatePropagation();
                if(_skin != skin.Type) _editRevision++;
                _skin = skin.Type;
                RefreshCards(); RefreshPreview();
            });
        }
    }
    private bool ValidColors(out int first, out int second)
    {
        first = second = 0;
        // A field still showing its hint counts as empty, which TryColorInput accepts as 0.
        return WardrobeDraftPolicy.TryColorInput(_primaryInput.IsDefaultText ? "" : _primaryInput.Text, _primary, out first) &&
               WardrobeDraftPolicy.TryColorInput(_secondaryInput.IsDefaultText ? "" : _secondaryInput.Text, _secondary, out second);
    }
    private void UpdateColors()
    {
        // Returns early while any of these fields is unassigned, as when an input's change
        // callback fires during construction.
        if(_primaryInput == null || _secondaryInput == null || _colorStatus == null) return;
        _editRevision++;
        _colorsValid = ValidColors(out int first, out int second);
        // An invalid field leaves the previous draft colors in place and only shows the hint.
        if(!_colorsValid) { _colorStatus.SetText("Enter exactly six HEX digits, optionally starting with #."); return; }
        bool colorsChanged = _primary != first || _secondary != second;
        _primary = first;
        _secondary = second;
        RefreshPreview();
        // Cards are rebuilt only when a color really changed, because every card portrait uses the
        // draft colors.
        if(colorsChanged) RefreshCards();
        SyncPicker();
    }
    private void RefreshPreview()
    {
        _preview.SetAppearance(WardrobeState.Session.ClassType, _skin, _primary, _secondary);
        WardrobeSkin skin = Array.Find(WardrobeState.Session.Message?.Skins ?? Array.Empty<WardrobeSkin>(), entry => entry.Type == _skin);
        _selectedName.Scale = Vector2.One;
        _selectedName.SetText(skin?.Name ?? "Default appearance");
        // Shrinks a long name to fit 350 pixels: a name 700 wide gets scale 0.5.
        if(_selectedName.Width > 350) _selectedName.Scale = new Vector2(350f / _selectedName.Width);
        // No mask channels, or a portrait whose mask has zero width or height, means nothing is
        // colorable; 1 or 2 channels mean only one color applies.
        if(CharacterAppearance.MaskChannels(WardrobeState.Session.ClassType, _skin) == 0 || (CharacterAppearance.TryGetPortrait(WardrobeState.Session.ClassType, _skin, out AtlasData atlas, out AtlasData mask) && (mask.W == 0 || mask.H == 0)))
            _colorStatus.SetText("This skin has no colorable areas. Its original colors are kept.");
        else if(CharacterAppearance.MaskChannels(WardrobeState.Session.ClassType, _skin) is 1 or 2)
            _colorStatus.SetText("Only one color can change this skin. Other areas keep their original colors.");
        else _colorStatus.SetText("Preview only. Apply saves your choice after confirmation.");
    }
    private void SelectChannel(int channel)
    {
        _editChannel = Math.Clamp(channel, 0, 1);
        for(int i = 0; i < _channelButtons.Length; i++) _channelButtons[i].SetSelected(i == channel);
        SyncPicker();
    }
    private void SyncPicker()
    {
        int value = _editChannel == 0 ? _primary : _secondary;
        // A color of 0 or a legacy value has no RGB to show, so the picker falls back to 0xFFFFFF;
        // otherwise only the low 24 bits are used.
        _picker.SetColor(value == 0 || WardrobeDraftPolicy.IsLegacyColor(value) ? 0xFFFFFFu : (uint)(value & 0xFFFFFF));
    }
    private void AnimatePreview(double now)
    {
        ushort type = TextureHelper.CharacterTextureType(WardrobeState.Session.ClassType, _skin);
        if(!ObjectLibrary.TypeToTextureData.TryGetValue(type, out var texture) || !texture.HasAnimationData) return;
        float walk = MathF.PI / 2f - Camera.CameraAngle;
        // The period comes from the facing derived from the camera angle; with now 1500 and period
        // 1000 the phase is 0.5. Skins without native animation stay at phase 0.
        double period = TextureHelper.GetNativeIdlePeriodMs(texture.AnimatedTextures, walk);
        float phase = texture.HasNativeSkinAnimation ? (float)(now % period / period) : 0f;
        AtlasData frame = TextureHelper.TextureFromFacing(texture.AnimatedTextures, walk,
            AnimationType.Stand, phase, out _, out bool flipped);
        _preview.SetFrame(frame, CharacterAppearance.MatchingMask(texture, frame), flipped, _primary, _secondary);
    }
    private TextInput ColorInput(int channel) => channel == 0 ? _primaryInput : _secondaryInput;
    /// <summary>
    /// Writes the picker's color as six hex digits, for example 0x1A2B3C becomes "1A2B3C", then
    /// parses it back through UpdateColors like typed text.
    /// </summary>
    private void SetColor(int channel, uint rgb) { ColorInput(channel).SetText(rgb.ToString("X6")); UpdateColors(); }
    /// <summary>
    /// Emptying the field makes UpdateColors store 0 for that channel.
    /// </summary>
    private void ClearColor(int channel) { ColorInput(channel).SetText(""); UpdateColors(); }
    private void Apply()
    {
        // The submitted revision advances only when the colors parse and WardrobeState.Apply
        // returns true, so a failed Apply keeps counting the draft as edited.
        if(ValidColors(out int primary, out int secondary) && WardrobeState.Apply(_skin, primary, secondary))
            _submittedRevision = _editRevision;
    }
}

public static class WardrobeDraftPolicy
{
    public static bool AcceptAuthoritative(string kind, bool editedSinceSubmit) =>
        kind == "status" || kind == "applied" && !editedSinceSubmit;
    /// <summary>
    /// A nonzero value whose top byte is anything other than 0x01 counts as legacy.
    /// </summary>
    public static bool IsLegacyColor(int value) => value != 0 && (value & unchecked((int)0xFF000000)) != 0x01000000;
    /// <summary>
    /// Legacy values show as "keep" instead of hex text.
    /// </summary>
    public static string ColorInputText(int value) => IsLegacyColor(value) ? "keep" : CharacterAppearance.Hex(value);
    public static bool TryColorInput(string text, int current, out int value)
    {
        value = 0;
        // "keep" is valid only while the current value is legacy, and then keeps it unchanged.
        if(text == "keep") { if(!IsLegacyColor(current)) return false; value = current; return true; }
        // Empty text yields 0; any other text must parse as hex.
        return text == "" || CharacterAppearance.TryParseHex(text, out value);
    }
}

/// <summary>Owns the modal lifecycle so pressing the hub forgets every transient input.</summary>
public sealed class WardrobeWindowLayer : Sprite
{
    private WardrobeWindow? _window;
    public bool IsOpen => _window != null;
    /// <summary>
    /// Last known size, so a window opened later is laid out at it.
    /// </summary>
    private int _width = 1280, _height = 720;
    /// <summary>
    /// Leaving the stage closes any open window and releases its inputs.
    /// </summary>
    public WardrobeWindowLayer() => AddEventListener(Event.RemovedFromStage, Close);

    /// <summary>
    /// False whenever no window is open.
    /// </summary>
    public bool ContainsScreenPoint(Vector2i point) => _window?.IsInBounds(point) == true;

    public void Open()
    {
        // Opening twice keeps the existing window; a status request is sent before the new window
        // is built.
        if(_window != null) return;
        Map.GameSprite?.UserInput.ClearInput();
        WardrobeState.RequestStatus();
        _window = AddChild(new WardrobeWindow(Close));
        _window.Layout(_width, _height);
    }
    public void Close()
    {
        // Close on an already closed layer does nothing, so repeated calls from the button and the
        // stage event do no harm.
        if(_window == null) return;
        _window.ReleaseInputs();
        RemoveChild(_window);
        _window = null;
    }
    public void Resize(int width, int height)
    {
        _width = width; _height = height;
        _window?.Layout(width, height);
    }
}
