/*
 * Builds and animates the guild panel. With no guild, it shows a searchable guild browser with a
 * create popup. For a joined or previewed guild, it shows upgrade cards, a sortable member list,
 * an activity log, rank and management actions, and confirmation popups. Refresh rebuilds the
 * content from GuildState whenever the EnterFrame handler sees GuildState.Version move, and player
 * actions are handed to GuildState methods whose results show up after such a rebuild. Fields on
 * the window keep view state across rebuilds, such as sort order, scroll offsets, open popups and
 * typed text. Before each rebuild, the previous snapshot is compared with the new state to start
 * count-up, bar, highlight and floating-text effects, which UpdateEffects advances every frame.
 */
using Alloy.UiLib.Core;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Game.Components.Common;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.Guild;

/// <summary>
/// All coordinates here are relative to a PanelWidth by PanelHeight surface that
/// GameWindowStyle.LayoutCentered places on screen. Rebuilt controls go into _content, which is
/// emptied on every Refresh. The header currency sprite, the status line and the _effects layer are
/// created once in the constructor and survive rebuilds.
/// </summary>
public sealed class GuildWindow : Sprite
{
    /// <summary>
    /// Shared by the window surface and every popup frame, so popups carry the same tint as the
    /// window.
    /// </summary>
    private static readonly ColorTransform GuildFrameTint = new(0.22f, 0.72f, 0.26f, 1f);
    private static readonly ColorTransform InventorySlotTint = new(0.56f, 0.56f, 0.56f, 1f);
    private const int PanelWidth = 1280;
    private const int PanelHeight = 720;
    private const int CreateGuildCost = 1000;
    private const int MemberListIconSize = 16;
    private const int MemberListStarWidth = 19;
    private const int MemberListStarHeight = 15;
    private const int MemberListIconTextGap = 7;
    private const int MemberStarX = 16;
    private const int MemberNickX = 92;
    private const int MemberOnlineX = 370;
    private const int MemberFameX = 500;
    private const int MemberDepositedX = 660;
    private const int MemberRankX = 824;
    private const int PopupWidth = 500;
    private const int PopupHeight = 182;
    /// <summary>
    /// Centres popups horizontally: (1280 - 500) / 2 = 390.
    /// </summary>
    private const int PopupX = (PanelWidth - PopupWidth) / 2;
    private const int PopupY = 246;
    private const int PopupButtonWidth = 122;
    private const int PopupButtonHeight = 34;
    private const int PopupButtonGap = 18;

    private readonly Action _close;
    private readonly IconTitle _title;
    /// <summary>
    /// Holds the Guild Fame icon, its outline copies and the amount text; Refresh shows it only for
    /// a joined guild that is not a preview.
    /// </summary>
    private readonly Sprite _headerCurrencies = new();
    /// <summary>
    /// Refresh sets this from GuildState, but UpdateEffects overwrites it every frame with the
    /// animated, N0-formatted value.
    /// </summary>
    private readonly SimpleText _guildFameText;
    /// <summary>
    /// The single status line at the bottom of the panel; SetHint writes hover hints into it and
    /// clears it on mouse-out.
    /// </summary>
    private readonly SimpleText _statusText;
    private readonly Sprite _content = new();
    /// <summary>
    /// The GuildState.Version last drawn; OnFrameEnter rebuilds whenever GuildState.Version
    /// differs. The constructor's Refresh replaces the initial -1.
    /// </summary>
    private int _seenVersion = -1;
    private TextInput? _searchInput;
    /// <summary>
    /// The search text with the placeholder treated as empty. It outlives rebuilds and is written
    /// back into each new search input.
    /// </summary>
    private string _searchQuery = "";
    private bool _vacanciesOnly;
    private bool _showHistory;
    /// <summary>
    /// Scroll offsets are handed to each new GuildScrollView along with a setter, so a rebuild
    /// reopens the list at the same position.
    /// </summary>
    private int _browserScroll;
    private int _historyScroll;
    /// <summary>
    /// The GuildState.HistoryVersion last seen. Only a change while the activity tab is open forces
    /// a rebuild.
    /// </summary>
    private int _historyVersion = -1;
    /// <summary>
    /// The Y of the member toolbar row, recorded by AddMemberSection so AddMemberActions can put
    /// its action bar on that row.
    /// </summary>
    private int _memberToolbarY;
    private GuildMemberSort _memberSort;
    /// <summary>
    /// Descending by default; AddSortHeading flips it or resets it when a column is clicked.
    /// </summary>
    private bool _sortDescending = true;
    private Sprite? _browserRowsHost;
    private SimpleText? _browserCount;
    private TextInput? _createInput;
    private TextInput? _descriptionInput;
    /// <summary>
    /// The description text the input was prefilled with. Refresh compares against it so an
    /// unedited prefill is not saved as typed text.
    /// </summary>
    private string _descriptionPrefill = "";
    private TextInput? _inviteInput;
    private TextInput? _depositInput;
    /// <summary>
    /// Name of the member whose action bar is open, compared case-insensitively; empty means no bar
    /// is open.
    /// </summary>
    private string _memberActionName = "";
    /// <summary>
    /// A non-empty name here or in _confirmKickName makes the Overview rebuild show the matching
    /// confirmation popup for that member.
    /// </summary>
    private string _confirmFounderTransferName = "";
    private string _confirmKickName = "";
    private int _memberScrollY;
    private Sprite? _memberList;
    private bool _showInvitePanel;
    private bool _showDepositPanel;
    private bool _showCreatePanel;
    private bool _confirmDeleteGuild;
    /// <summary>
    /// Member name to rank from the last snapshot, used to spot promotions and demotions between
    /// versions.
    /// </summary>
    private Dictionary<string, int> _previousRanks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty when the last snapshot had no joined guild, which CaptureConfirmedChanges treats as a
    /// different guild so no effects play.
    /// </summary>
    private string _previousGuild = "";
    private uint _previousFame;
    /// <summary>
    /// Upgrade levels in a fixed order: loot boost, fame drop, member capacity. This matches the
    /// order in which the Overview draws its three progress bars.
    /// </summary>
    private int[] _previousLevels = new int[3];
    /// <summary>
    /// Start levels for the bar animation, read by AddProgressBar in draw order through _barIndex.
    /// </summary>
    private int[] _barFromLevels = new int[3];
    /// <summary>
    /// Counts progress bars drawn during the current rebuild so each bar picks up its own entry in
    /// _barFromLevels; Refresh resets it to 0.
    /// </summary>
    private int _barIndex;
    /// <summary>
    /// The Guild Fame count-up animates from _moneyFrom to _moneyTo; _displayedMoney is the value
    /// shown in the last frame.
    /// </summary>
    private double _moneyFrom;
    private double _moneyTo;
    private double _displayedMoney;
    /// <summary>
    /// Far in the past, so for any clock value of zero or more the count-up and bar animations are
    /// already finished and show final values.
    /// </summary>
    private double _moneyStarted = -10_000;
    private double _barStarted = -10_000;
    /// <summary>
    /// When the current popup was created; UpdateEffects fades the popup frame in from this time.
    /// </summary>
    private double _popupStarted;
    private readonly Sprite _effects = new () { MouseEnabled = false };
    /// <summary>
    /// Each entry is a sprite, its start position, its start time and whether it is a reward icon.
    /// The Reward flag selects the flying-icon path and the shorter lifetime in UpdateEffects.
    /// </summary>
    private readonly List<(Sprite Sprite, int X, int Y, double Started, bool Reward)> _floating = [];
    /// <summary>
    /// Case-insensitive map of member name to the time their rank change was detected;
    /// AddMemberList draws a fading highlight for recent entries.
    /// </summary>
    private readonly Dictionary<string, double> _changedMembers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Highlights and bars are rebuilt with the content, so Refresh clears both lists and
    /// UpdateEffects animates only current controls.
    /// </summary>
    private readonly List<(ColorRect Rect, double Started)> _highlights = [];
    private readonly List<(ThreeSliceBarImage Bar, int Width, int Height, float From, float To)> _bars = [];
    /// <summary>
    /// Only the popup's backing panel sprite; its texts and buttons are separate _content children
    /// and do not take part in the fade.
    /// </summary>
    private Sprite? _popupFrame;

    /// <summary>
    /// Fixed for the window's lifetime: Overview shows cards and management, Members shows the
    /// description panel with the member list.
    /// </summary>
    public GuildWindowMode Mode { get; }

    /// <summary>
    /// Stacking follows add order: surface and title, header currencies, status line, rebuilt
    /// content, then the effects layer on top. The content is filled only after the snapshot is
    /// taken, so the first draw has nothing to animate.
    /// </summary>
    public GuildWindow(Action close, GuildWindowMode mode)
    {
        _close = close;
        Mode = mode;
        MouseEnabled = true;

        GameWindowStyle.AddWindowSurface(this, GuildFrameTint);
        _title = GameWindowStyle.AddWindowTitle(this, "Guild", PanelWidth, true);

        AddChild(_headerCurrencies);

        // Header currency: current guild Fame.
        AddHeaderCurrency("Currency/GuildFame", 82, 32, out _guildFameText);

        // Placed 24 above the bottom edge and limited to the panel width minus 28 on each side.
        _statusText = new SimpleText(new TextConfig { Text = "", X = 28, Y = PanelHeight - 24, FontSize = 12, FontType = FontType.Bold, Color = 0xFFE36A, MaxWidth = PanelWidth - 56 });
        AddChild(_statusText);
        AddChild(_content);
        // Added after _content so floating texts and reward icons draw over whatever a rebuild
        // puts in _content.
        AddChild(_effects);
        AddEventListener(Event.EnterFrame, OnFrameEnter);

        // Initial display starts at the real values so entering a frame does not
        // incorrectly play reward/upgrade effects for existing state.
        RememberSnapshot();
        // Copies the current levels as bar start levels, so the first bars start and end at the
        // same level.
        _barFromLevels = (int[])_previousLevels.Clone();

        Refresh();
    }

    /// <summary>
    /// Centres the panel for the given screen size through GameWindowStyle.
    /// </summary>
    public void Layout(int contentWidth, int screenHeight) => GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);

    /// <summary>
    /// Per-frame driver. It checks for new state, then history, then search text, and finally
    /// advances the animations.
    /// </summary>
    private void OnFrameEnter()
    {
        if (_seenVersion != GuildState.Version)
        {
            // Must run before Refresh: it sets _barFromLevels, _changedMembers and the count-up
            // targets that the rebuilt bars and rows read.
            CaptureConfirmedChanges();
            Refresh();
        }

        if (_historyVersion != GuildState.HistoryVersion)
        {
            // The version is recorded even when the activity tab is hidden, so switching to it
            // later does not trigger an extra rebuild.
            _historyVersion = GuildState.HistoryVersion;
            if (_showHistory)
            {
                Refresh();
            }
        }

        if (_searchInput is not null)
        {
            // The placeholder counts as an empty query. Any change resets the scroll and rebuilds
            // only the rows, which keeps the search input and its focus in place.
            string normalized = _searchInput.IsDefaultText ? "" : _searchInput.Text;
            if (normalized != _searchQuery)
            {
                _searchQuery = normalized;
                _browserScroll = 0;
                RebuildGuildRows();
            }
        }

        UpdateEffects();
    }

    private void Refresh()
    {
        // Recorded first, so a rebuild caused by a button inside this method is not repeated on
        // the next frame.
        _seenVersion = GuildState.Version;
        // Refresh recreates every input, so text the user has typed into a popup or the
        // description field is saved here and put back at the end. Placeholder text and an
        // unedited prefilled description are not saved.
        string currentDeposit = _depositInput?.IsDefaultText == false ? _depositInput.Text : "";
        string currentInvite = _inviteInput?.IsDefaultText == false ? _inviteInput.Text : "";
        // The description is saved only when it differs from the prefill. Otherwise the prefill
        // from before the rebuild would hide a new description coming from GuildState.
        string currentDescription = _descriptionInput?.IsDefaultText == false && _descriptionInput.Text != _descriptionPrefill ? _descriptionInput.Text : "";
        // Inputs are unfocused before their controls are removed so the focus handlers restore
        // normal game input handling.
        DisposeInputs();
        _searchInput = null;
        _createInput = null;
        _descriptionInput = null;
        _inviteInput = null;
        _depositInput = null;
        // Removes every rebuilt control. Bars, highlights and the popup reference point into that
        // content, so they are dropped too.
        Clear(_content);
        _bars.Clear();
        // Bars drawn in this rebuild start again at the first entry of _barFromLevels.
        _barIndex = 0;
        _highlights.Clear();
        _popupFrame = null;

        bool hasGuild = GuildState.InGuild;
        bool preview = GuildState.IsPreview;

        // Without a guild or a preview only the browser is drawn, and popups that need a guild are
        // closed so they do not come back after joining.
        if (!hasGuild && !preview)
        {
            _showInvitePanel = false;
            _showDepositPanel = false;
            _confirmFounderTransferName = "";
            _confirmKickName = "";
            _confirmDeleteGuild = false;
            _title.SetText("Guild");
            _headerCurrencies.Visible = false;
            _guildFameText.SetText("0");
            _statusText.SetText("");

            GameWindowStyle.AddCloseButton(_content, _close, PanelWidth);

            AddGuildBrowser();
            return;
        }

        // The Members mode title adds " Members" to the guild name.
        _title.SetText(Mode == GuildWindowMode.Members ? GuildState.GuildName + " Members" : GuildState.GuildName);
        // A preview hides the header Guild Fame, since that count belongs to another guild.
        _headerCurrencies.Visible = !preview;
        // The create popup is reachable only from the browser, so it is closed once a guild or
        // preview is shown.
        _showCreatePanel = false;
        _guildFameText.SetText(GuildState.CurrentFame.ToString());
        _statusText.SetText("");

        if (Mode == GuildWindowMode.Overview)
        {
            // Non-preview layout: actions at 78, cards at 118, toolbar at 274, member area 720 -
            // 274 - 40 = 406. A preview has no header currency, so everything moves up by 40: 16,
            // 78, 234 and a member area of 446.
            int actionsY = preview ? 16 : 78;
            int upgradesY = preview ? 78 : 118;
            int toolbarY = preview ? 234 : 274;
            int memberHeight = PanelHeight - toolbarY - 40;
            if (preview)
            {
                // In a preview, Back calls GuildState.RequestStatus in place of the close button.
                _content.AddChild(new GuildButton("Back", 96, 30, GuildState.RequestStatus, 12)
                {
                    X = PanelWidth - 160,
                    Y = actionsY
                });
            }
            else
            {
                GameWindowStyle.AddCloseButton(_content, _close, PanelWidth);
                // The "+" beside the header Guild Fame opens the deposit popup and clears every
                // other popup flag, so only one popup is drawn.
                _content.AddChild(new GuildButton("+", 28, 26, () => { _showDepositPanel = true; _showInvitePanel = false; _confirmFounderTransferName = ""; _confirmKickName = ""; _confirmDeleteGuild = false; Refresh(); }, 16) { X = 42, Y = 33 });
                AddManagementControls(actionsY);
            }
            // The cards sit 420 apart at x 28, 448 and 868; CaptureConfirmedChanges places
            // level-up texts at 80 + i * 420 to line up with them.
            AddUpgradeCard("Bonus Loot Boost", "Increases loot boost for every guild member.", "Guild/LootBoost", GuildState.LootBoostLevel, GuildState.LootBoostNextCost,
                28, upgradesY, 384, 0x55C83D, GuildState.BuyLootBoost);
            AddUpgradeCard("Bonus Fame Drop", "Increases fame drop earned by guild members.", "Currency/Fame", GuildState.FameDropLevel, GuildState.FameDropNextCost,
                448, upgradesY, 384, 0xD56B00, GuildState.BuyFameDrop);
            AddMemberCapacityCard(868, upgradesY, 384);
            AddMemberSection(toolbarY, memberHeight);

            // Popups are added after the member section so their dimming layer lies over it. Every
            // handler that opens one also clears the others.
            if (_showDepositPanel)
            {
                AddDepositPanel();
            }

            if (_showInvitePanel)
            {
                AddInvitePanel();
            }

            if (!string.IsNullOrWhiteSpace(_confirmFounderTransferName))
            {
                AddFounderTransferConfirmPanel();
            }

            if (!string.IsNullOrWhiteSpace(_confirmKickName))
            {
                AddKickConfirmPanel();
            }

            if (_confirmDeleteGuild)
            {
                AddDeleteGuildConfirmPanel();
            }
        }
        else
        {
            // The popups belong to the Overview, so Members mode clears their flags and no popup
            // reopens when switching back.
            _showInvitePanel = false;
            _showDepositPanel = false;
            _confirmFounderTransferName = "";
            _confirmKickName = "";
            _confirmDeleteGuild = false;
            GameWindowStyle.AddCloseButton(_content, _close, PanelWidth);
            AddDescriptionPanel(116);
            // The member area starts on the same row as in the Overview and is 720 - 314 = 406
            // high.
            AddMemberSection(274, PanelHeight - 314);
        }

        // Typed text is put back only when the matching input was recreated. If its popup was
        // closed, the text is dropped.
        if (_depositInput is not null && currentDeposit.Length > 0)
        {
            _depositInput.SetText(currentDeposit);
        }

        if (_inviteInput is not null && currentInvite.Length > 0)
        {
            _inviteInput.SetText(currentInvite);
        }

        if (_descriptionInput is not null && currentDescription.Length > 0)
        {
            _descriptionInput.SetText(currentDescription);
        }
    }

    /// <summary>
    /// Unfocuses whatever inputs currently exist without removing them. Refresh calls it before
    /// clearing, and outside callers can use it too.
    /// </summary>
    public void DisposeInputs()
    {
        _searchInput?.UnFocus(false);
        _createInput?.UnFocus(false);
        _descriptionInput?.UnFocus(false);
        _inviteInput?.UnFocus(false);
        _depositInput?.UnFocus(false);
    }

    /// <summary>
    /// Draws the browser: search field, free-places toggle, result count, create button and column
    /// headers, then the rows through RebuildGuildRows.
    /// </summary>
    private void AddGuildBrowser()
    {
        _searchInput = _content.AddChild(new TextInput(new InputConfig
        {
            X = 32,
            Y = 100,
            Width = 330,
            FontSize = 17,
            FontType = FontType.Bold,
            DefaultText = "Search guilds",
            MaxCharacters = 40,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        }));
        // Restores the query kept from the previous rebuild, so toggling the filter or opening the
        // create popup keeps the search.
        if (_searchQuery.Length > 0)
        {
            _searchInput.SetText(_searchQuery);
        }

        // Toggling rebuilds the whole view and returns the list to the top, because the result set
        // changes.
        GuildButton vacant = new(_vacanciesOnly ? "Free places: ON" : "Free places: OFF", 182, 32,
            () =>
            {
                _vacanciesOnly = !_vacanciesOnly;
                _browserScroll = 0;
                Refresh();
            }, 13) { X = 392, Y = 92 };
        vacant.SetSelected(_vacanciesOnly);
        _content.AddChild(vacant);
        _browserCount = _content.AddChild(new SimpleText(new TextConfig { X = 594, Y = 103, FontSize = 14, Color = 0xBFBFBF }));
        _content.AddChild(new GuildButton("Create Guild", 144, 32, () => { _showCreatePanel = true; Refresh(); }, 13) { X = 1104, Y = 92 });
        _content.AddChild(new ColorRect(new ColorRectConfig { X = 28, Y = 142, Width = PanelWidth - 56, Height = 30, Color = 0x303030 }));
        AddHeader("Name", 44, 151, 0xD8D8D8);
        AddHeader("Members", 418, 151, 0xD8D8D8);
        AddHeader("Level", 538, 151, 0xD8D8D8);
        AddHeader("Recruitment", 628, 151, 0xD8D8D8);
        AddHeader("Invitation", 786, 151, 0xD8D8D8);
        // The rows live in their own host sprite so a search change can replace them without
        // rebuilding the search input.
        _browserRowsHost = _content.AddChild(new Sprite());
        RebuildGuildRows();

        // The create popup is added last so its dimming layer covers the browser.
        if (_showCreatePanel)
        {
            AddCreateGuildPanel();
        }
    }

    /// <summary>
    /// Replaces the browser rows with the guilds that GuildViewData.FilterGuilds returns for the
    /// current query and free-places filter.
    /// </summary>
    private void RebuildGuildRows()
    {
        // The host exists only after AddGuildBrowser has run in browser mode; otherwise a search
        // change has nothing to rebuild.
        if (_browserRowsHost is null)
        {
            return;
        }

        Clear(_browserRowsHost);
        GuildListEntry[] results = GuildViewData.FilterGuilds(GuildState.Guilds, _searchQuery, _vacanciesOnly);
        // Shows matches against all guilds, for example "3 / 12 guilds".
        _browserCount!.SetText($"{results.Length} / {GuildState.Guilds.Length} guilds");
        // Each row takes 36 px, so 10 results give a scrollable height of 360 inside a 504 px
        // view.
        GuildScrollView browser = _browserRowsHost.AddChild(new GuildScrollView(PanelWidth - 56, 504, results.Length * 36, _browserScroll, value => _browserScroll = value) { X = 28, Y = 174 });
        for (int i = 0; i < results.Length; i++)
        {
            GuildListEntry guild = results[i];
            int rowY = i * 36;
            // Rows alternate between two background shades by even and odd index.
            browser.Rows.AddChild(new ColorRect(new ColorRectConfig { Y = rowY, Width = PanelWidth - 76, Height = 34, Color = (i % 2 == 0) ? 0x232323u : 0x292929U }));
            AddRowText(browser.Rows, guild.Name, 16, rowY + 10, 350, 0xFFFFFF);
            // The member count turns red once Members reaches Capacity.
            AddRowText(browser.Rows, $"{guild.Members}/{guild.Capacity}", 390, rowY + 10, 110, guild.Members >= guild.Capacity ? 0xFF7272u : 0xD8D8D8U);
            AddRowText(browser.Rows, guild.Level.ToString(), 510, rowY + 10, 80, 0xFFE36A);
            AddRowText(browser.Rows, guild.IsOpen ? "Open" : "Invite only", 600, rowY + 10, 145, guild.IsOpen ? 0x78D86Au : 0xBFBFBF);
            AddRowText(browser.Rows, guild.IsInvited ? "Invited" : "-", 758, rowY + 10, 112, 0xFFE36A);
            browser.Rows.AddChild(new GuildButton("Preview", 90, 28, () => GuildState.PreviewGuild(guild.Name), 12)
            {
                X = 962,
                Y = rowY + 3
            });
            // An invited player sees "Accept Invite" only for invite-only guilds; open guilds
            // always show "Join".
            GuildButton join = browser.Rows.AddChild(new GuildButton(guild.IsInvited && !guild.IsOpen ? "Accept Invite" : "Join",
                128, 28, () => GuildState.JoinGuild(guild.Name), 12)
            { X = 1060, Y = rowY + 3 });
            // Joining needs an open guild or an invitation, and a free place. A full guild stays
            // disabled even with an invitation.
            join.SetEnabled((guild.IsOpen || guild.IsInvited) && guild.Members < guild.Capacity);
            // The hint follows the same priority: a full guild first, then a missing invitation,
            // else the join prompt.
            SetHint(join, guild.Members >= guild.Capacity
                ? "This guild is full."
                : !guild.IsOpen && !guild.IsInvited
                    ? "An invitation is required."
                    : $"Join {guild.Name}.");
        }

        if (results.Length == 0)
        {
            // The empty message tells an empty server apart from a filter that matched nothing.
            AddRowText(browser.Rows, GuildState.Guilds.Length == 0 ? "No guilds yet. Create the first one." : "No matching guilds. Change the search or the free places filter.", 16, 24, PanelWidth - 120, 0xBFBFBF);
        }
    }

    private void AddMemberSection(int y, int height)
    {
        // Stored for AddMemberActions, which places the member action bar on this toolbar row.
        _memberToolbarY = y;
        // A previewed guild only shows its members.
        if (GuildState.IsPreview)
        {
            _showHistory = false;
        }
        // Returning to the member tab also closes any open member action bar.
        _content.AddChild(new GuildButton($"Members ({GuildState.Members.Length})", 160, 30, () => { _showHistory = false; _memberActionName = ""; Refresh(); }, 13)
        {
            X = 28,
            Y = y
        }).SetSelected(!_showHistory);
        if (!GuildState.IsPreview)
        {
            // The activity tab exists only for the player's own guild.
            _content.AddChild(new GuildButton("Activity", 120, 30, () => { _showHistory = true; _memberActionName = ""; Refresh(); }, 13) { X = 200, Y = y })
                .SetSelected(_showHistory);
        }
        if (_showHistory)
        {
            AddHeader("Latest activity · visible to guild members", 348, y + 9, 0xBFBFBF);
            AddHistoryList(y + 38, height - 38);
            return;
        }
        // The sort hint sits where the member action bar would appear, so it is drawn only while
        // no bar is open.
        if (string.IsNullOrEmpty(_memberActionName))
        {
            AddHeader("Click a column to sort", 348, y + 9, 0xBFBFBF);
        }
        AddMemberList(y + 38, height - 38);
    }

    /// <summary>
    /// Builds one clickable column heading: an invisible hit area, a label with a direction mark
    /// when selected, an optional icon and an underline that shows when selected or hovered.
    /// </summary>
    private void AddSortHeading(Sprite heading, string title, int x, int width,
        GuildMemberSort sort, string? icon = null)
    {
        // Captured at build time; the mouse-out handler uses it to return to this state, which
        // stays correct because any sort change rebuilds the headings.
        bool selected = _memberSort == sort;
        Sprite sorter = heading.AddChild(new Sprite { X = x, Y = 0, MouseEnabled = true });
        ColorRect hit = sorter.AddChild(new ColorRect(new ColorRectConfig
        {
            Width = width,
            Height = 30,
            Alpha = 0,
            MouseEnabled = true
        }));
        // Without an icon the label is centred in the column; with one it starts at 24 to leave
        // room for the 16 px icon at 1.
        SimpleText label = sorter.AddChild(new SimpleText(new TextConfig
        {
            Text = title + (selected ? (_sortDescending ? " v" : " ^") : ""),
            X = icon is null ? width / 2 : 24,
            Y = 9,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = selected ? 0xFFE36Au : 0xD8D8D8u,
            Anchor = icon is null ? UiAnchor.Middle : UiAnchor.MiddleLeft,
            MaxWidth = icon is null ? width - 8 : width - 28
        }));
        label.MouseEnabled = false;
        if (icon is not null)
        {
            AddSmallIcon(sorter, icon, 1, 7, 16);
        }
        ColorRect underline = sorter.AddChild(new ColorRect(new ColorRectConfig
        {
            X = 1,
            Y = 28,
            Width = width - 2,
            Height = 2,
            Color = 0xFFE36A,
            Alpha = selected ? 0.8f : 0,
            MouseEnabled = false
        }));
        // Clicking the current column reverses it. A new column starts descending except Name,
        // which starts ascending. Example: from Name, clicking Fame gives Fame descending;
        // clicking Fame again gives ascending. Scroll and any open action bar are reset.
        hit.AddEventListener(MouseEvent.LeftClick, () =>
        {
            _sortDescending = _memberSort == sort ? !_sortDescending : sort != GuildMemberSort.Name;
            _memberSort = sort;
            _memberScrollY = 0;
            _memberActionName = "";
            Refresh();
        });
        hit.AddEventListener(MouseEvent.MouseOver, () =>
        {
            label.SetColor(0xFFE36A);
            underline.Alpha = 0.8f;
        });
        hit.AddEventListener(MouseEvent.MouseOut, () =>
        {
            label.SetColor(selected ? 0xFFE36Au : 0xD8D8D8u);
            underline.Alpha = selected ? 0.8f : 0;
        });
        SetHint(hit, $"Sort by {title.ToLowerInvariant()}; click again to reverse.");
    }

    /// <summary>
    /// Draws the activity log: a header strip, then one 42 px row per GuildState.History entry
    /// inside a scroll view that keeps _historyScroll.
    /// </summary>
    private void AddHistoryList(int y, int height)
    {
        Sprite header = _content.AddChild(new Sprite { X = 28, Y = y });
        header.AddChild(new ColorRect(new ColorRectConfig { Width = PanelWidth - 56, Height = 30, Color = 0x303030 }));
        AddHeader(header, "Time", 16, 10, 0xD8D8D8);
        AddHeader(header, "Player", 196, 10, 0xD8D8D8);
        AddHeader(header, "Action", 410, 10, 0xD8D8D8);
        GuildActivityEntry[] entries = GuildState.History;
        GuildScrollView scroller = _content.AddChild(new GuildScrollView(PanelWidth - 56, height - 30, entries.Length * 42, _historyScroll,
            value => _historyScroll = value) { X = 28, Y = y + 30 });
        for (int i = 0; i < entries.Length; i++)
        {
            GuildActivityEntry entry = entries[i];
            Sprite rows = scroller.Rows;
            int rowY = i * 42;
            rows.AddChild(new ColorRect(new ColorRectConfig { Y = rowY, Width = PanelWidth - 76, Height = 40, Color = (i % 2 == 0) ? 0x232323u : 0x292929U }));
            // Deposits and kicks or demotions get their own colours; every other kind uses the
            // default colour. The colour is used for both the side stripe and the actor name.
            uint color = entry.Kind switch
            {
                "deposit" => 0x78D86A,
                "kick" or "demote" => 0xFF9999,
                _ => 0xFFE36A
            };
            scroller.Rows.AddChild(new ColorRect(new ColorRectConfig { X = 0, Y = rowY + 5, Width = 3, Height = 30, Color = color }));
            // The entry time is in Unix seconds and is shown in local time as day.month
            // hours:minutes.
            AddRowText(scroller.Rows, DateTimeOffset.FromUnixTimeSeconds(entry.At).ToLocalTime().ToString("dd.MM HH:mm"), 16, rowY + 14, 172, 0xBFBFBF);
            AddRowText(scroller.Rows, entry.Actor, 196, rowY + 14, 200, color);
            var detail = AddRowText(scroller.Rows, entry.Detail, 410, rowY + 14, PanelWidth - 500, 0xFFFFFF);
            // Hovering the detail repeats actor and detail in the status line.
            SetHint(detail, $"{entry.Actor}: {entry.Detail}");
        }

        if (entries.Length == 0)
        {
            AddRowText(scroller.Rows, "No recorded activity yet. New guild actions will appear here.", 16, 24, PanelWidth - 120, 0xBFBFBF);
        }
    }

    /// <summary>
    /// Adds a bold 14 pt label capped at the given width; returns it so callers can attach hints.
    /// </summary>
    private static SimpleText AddRowText(Sprite parent, string text, int x, int y, int width, uint color = 0xFFFFFF)
        => parent.AddChild(new SimpleText(new TextConfig { Text = text, X = x, Y = y, MaxWidth = width, FontSize = 14, FontType = FontType.Bold, Color = color }));

    /// <summary>
    /// Turns on mouse input so even passive labels and disabled buttons show their hint in the
    /// status line, and clear it on mouse-out.
    /// </summary>
    private void SetHint(Sprite control, string text)
    {
        control.MouseEnabled = true;
        control.AddEventListener(MouseEvent.MouseOver, () => _statusText.SetText(text));
        control.AddEventListener(MouseEvent.MouseOut, () => _statusText.SetText(""));
    }

    /// <summary>
    /// Picks the first matching reason: preview, rank below Leader (30), maxed (level 100 or a
    /// negative cost), then affordability. Example: cost 5000 with 3200 Guild Fame gives "Requires
    /// 5,000 Guild Fame; missing 1,800."
    /// </summary>
    private static string UpgradeHint(int level, int cost)
    {
        if (GuildState.IsPreview) return "Join this guild to contribute to its upgrades.";
        if (GuildState.MyRank < 30) return "Only Leaders and the Founder can spend Guild Fame on upgrades.";
        if (level >= 100 || cost < 0) return "This upgrade is at its maximum level.";
        return GuildState.CurrentFame >= cost
            ? $"Upgrade to level {level + 1} for {cost:N0} Guild Fame."
            : $"Requires {cost:N0} Guild Fame; missing {cost - GuildState.CurrentFame:N0}.";
    }

    /// <summary>
    /// Adds a 26 px currency icon with a soft outline and a large outlined amount label to the
    /// header sprite, and returns the label through the out parameter.
    /// </summary>
    private void AddHeaderCurrency(string atlasName, int x, int y, out SimpleText amountText)
    {
        TextureInfo icon = TextureHelper.FromUiAtlas(atlasName);
        // Dark outline plus fill, leaving the icon art unchanged.
        foreach ((int dx, int dy, float alpha) in new (int X, int Y, float Alpha)[]
        {
            (-2,0,.2f),(2,0,.2f),(0,-2,.2f),(0,2,.2f),
            (-1,-1,.32f),(1,-1,.32f),(-1,1,.32f),(1,1,.32f),
            (-1,0,.65f),(1,0,.65f),(0,-1,.65f),(0,1,.65f)
        })
        {
            // Each copy is the icon tinted black at the tuple's alpha. The nearest four are
            // darkest (.65), then the diagonals (.32), then the distance-2 copies (.2), so the
            // outline fades outward; the real icon is added afterwards and draws over them.
            ObjectRect outline = new(new ObjectRectConfig
            {
                Texture = icon,
                X = x + dx,
                Y = y + dy,
                Width = 26,
                Height = 26,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            outline.ColorTransformation = new ColorTransform(0, 0, 0, alpha);
            outline.SetColorSecondary(0, 0);
            _headerCurrencies.AddChild(outline);
        }
        _headerCurrencies.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = icon,
            X = x,
            Y = y,
            Width = 26,
            Height = 26,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
        // The amount sits 9 px to the right of the 26 px icon.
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
            Anchor = UiAnchor.MiddleLeft
        });
        _headerCurrencies.AddChild(amountText);
    }

    /// <summary>
    /// Lays out the management row leftward from a right edge of 1140. Thresholds: invite needs 20,
    /// recruitment 30, delete 40. For a non-Founder, right is 888: Leave at 1036, Invite 888,
    /// Invite only 756, Open 662, Description 534. For the Founder, who has no Leave button,
    /// everything shifts right by 104.
    /// </summary>
    private void AddManagementControls(int y)
    {
        bool canInvite = GuildState.MyRank >= 20;
        bool canSetRecruitment = GuildState.MyRank >= 30;
        bool canDelete = GuildState.MyRank >= 40;
        const int rightEdge = 1140;
        if (GuildState.MyRank < 40)
        {
            _content.AddChild(new GuildButton("Leave", 96, 30, GuildState.LeaveGuild, 12, 0x6E6E6Eu, 0x838383u, 0x555555u)
            { X = rightEdge - 104, Y = y });
        }
        // Delete is always shown but only enabled for rank 40. It opens a confirmation popup and
        // does not delete directly.
        GuildButton delete = AddIconButton("Delete", "Guild/Block", rightEdge, y, 112, 30,
            () => { _confirmDeleteGuild = true; _confirmFounderTransferName = ""; _confirmKickName = ""; _showInvitePanel = false; _showDepositPanel = false; Refresh(); },
            12, 0x9E2E2Eu, 0xC43A3Au, 0x782020u);
        delete.SetEnabled(canDelete);
        SetHint(delete, canDelete ? "Permanently delete this guild (confirmation required)." : "Only the Founder can delete the guild.");

        int right = GuildState.MyRank < 40 ? rightEdge - 252 : rightEdge - 148;
        GuildButton invite = AddIconButton("Invite Player", "Guild/Search", right, y, 140, 30,
            () => { _showInvitePanel = true; _showDepositPanel = false; _confirmFounderTransferName = ""; _confirmKickName = ""; _confirmDeleteGuild = false; Refresh(); },
            12);
        invite.SetEnabled(canInvite);
        SetHint(invite, canInvite ? "Invite an online player." : "Officer rank or higher is required to invite players.");
        // Each recruitment button is enabled only when it would change the state, so the current
        // setting shows as disabled.
        GuildButton closed = AddIconButton("Invite only", "Guild/Lock", right - 132, y, 124, 30, () => GuildState.SetOpen(false), 12);
        closed.SetEnabled(canSetRecruitment && GuildState.IsOpen);
        SetHint(closed, canSetRecruitment ? "Only invited players may join." : "Leader rank or higher is required to change recruitment.");
        GuildButton opened = AddIconButton("Open", "Guild/Unlock", right - 226, y, 86, 30, () => GuildState.SetOpen(true), 12);
        opened.SetEnabled(canSetRecruitment && !GuildState.IsOpen);
        SetHint(opened, canSetRecruitment ? "Players may join while places are available." : "Leader rank or higher is required to change recruitment.");
        // Asks the game sprite's guild window to open in Members mode, where the description can
        // be edited.
        _content.AddChild(new GuildButton("Description", 120, 30, () => Map.GameSprite?.GuildWindow.Open(GuildWindowMode.Members), 12) { X = right - 354, Y = y });
    }

    /// <summary>
    /// Adds a full-panel dimming layer that accepts mouse input and lies over everything added
    /// before it, then the centred popup panel. It stamps _popupStarted so UpdateEffects fades the
    /// panel in over 160.
    /// </summary>
    private void AddPopupFrame()
    {
        _popupStarted = Main.GetTime();
        _content.AddChild(new ColorRect(new ColorRectConfig { Width = PanelWidth, Height = PanelHeight, Color = 0x000000, Alpha = 0.45f, MouseEnabled = true }));
        Sprite panel = new() { X = PopupX, Y = PopupY, MouseEnabled = true };
        panel.AddChild(new ColorRect(new ColorRectConfig { Width = PopupWidth, Height = PopupHeight, Color = 0x363636, MouseEnabled = true }));
        NineSliceImage frame = new("Window/Frame", PopupWidth, PopupHeight, 48, 16, 16, 16, 16, 16, 16, false, 0, 0, false, 1, 2.5f)
        { MouseEnabled = true };
        frame.SetTint(GuildFrameTint);
        panel.AddChild(frame);

        _content.AddChild(panel);
        // Lets UpdateEffects fade this panel. Texts and buttons added later to _content are not
        // children of it and appear at full opacity.
        _popupFrame = panel;
    }

    /// <summary>
    /// Centres two buttons with a gap: with PopupX 390, (500 - (122 * 2 + 18)) / 2 = 119, so Cancel
    /// starts at 509 and the confirm button at 509 + 140 = 649.
    /// </summary>
    private static int GetPopupButtonStartX(int popupX)
    {
        return popupX + ((PopupWidth - (PopupButtonWidth * 2 + PopupButtonGap)) / 2);
    }

    private void AddCreateGuildPanel()
    {
        int buttonStartX = GetPopupButtonStartX(PopupX);
        AddPopupFrame();
        _content.AddChild(new SimpleText(new TextConfig { Text = "Create Guild", X = PanelWidth / 2, Y = PopupY + 18, FontSize = 20, FontType = FontType.Bold, Color = 0xFFE36A, Anchor = UiAnchor.Middle }));
        // The cost is right-aligned 12 px left of centre and the fame icon starts 4 px left of
        // centre, so the number and icon meet in the middle.
        _content.AddChild(new SimpleText(new TextConfig { Text = CreateGuildCost.ToString(), X = PopupX + PopupWidth / 2 - 12, Y = PopupY + 54, FontSize = 15, FontType = FontType.Bold, Color = 0xFFFFFF, Anchor = UiAnchor.MiddleRight, MaxWidth = PopupWidth - 48 }));
        AddSmallIcon(_content, "Currency/Fame", PopupX + PopupWidth / 2 - 4, PopupY + 51, 20);
        _createInput = new TextInput(new InputConfig
        {
            X = PopupX + 24,
            Y = PopupY + 76,
            Width = PopupWidth - 48,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xffffff,
            OutlineThickness = 2,
            DefaultText = "guild name",
            MaxCharacters = 20,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        });
        _content.AddChild(_createInput);
        _content.AddChild(new GuildButton("Cancel", PopupButtonWidth, PopupButtonHeight, () => { _showCreatePanel = false; Refresh(); }, 13, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = buttonStartX, Y = PopupY + 128 });
        // Placeholder text becomes an empty name. The popup flag is cleared before the call, so
        // the rebuild closes the popup whatever CreateGuild does.
        _content.AddChild(new GuildButton("Create", PopupButtonWidth, PopupButtonHeight, () =>
        {
            string name = _createInput.Text;
            if (_createInput.IsDefaultText)
            {
                name = "";
            }
            _showCreatePanel = false;
            GuildState.CreateGuild(name);
            Refresh();
        }, 13, 0x34A52F, 0x48C940, 0x267D23)
        { X = buttonStartX + PopupButtonWidth + PopupButtonGap, Y = PopupY + 128 });
    }

    private void AddDepositPanel()
    {
        int buttonStartX = GetPopupButtonStartX(PopupX);
        AddPopupFrame();
        _content.AddChild(new SimpleText(new TextConfig { Text = "Deposit Fame", X = PanelWidth / 2, Y = PopupY + 18, FontSize = 20, FontType = FontType.Bold, Color = 0xffffff, Anchor = UiAnchor.Middle }));
        // Numeric input of at most ten characters, which AdjustDeposit can always parse as a long.
        _depositInput = new TextInput(new InputConfig
        {
            X = PopupX + 140,
            Y = PopupY + 76,
            Width = 220,
            FontSize = 20,
            FontType = FontType.Bold,
            Color = 0xffffff,
            OutlineThickness = 2,
            DefaultText = "0",
            NumbersOnly = true,
            CenterText = true,
            GroupNumberText = true,
            MaxCharacters = 10,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        });
        _content.AddChild(_depositInput);
        AddSmallIcon(_content, "Currency/Fame", PopupX + 338, PopupY + 74, 22);
        AddHeader("Choose an amount of Fame to contribute", PopupX + 70, PopupY + 51, 0xBFBFBF);
        // The buttons step the typed amount by 1000 through AdjustDeposit, which keeps it between
        // 0 and int.MaxValue.
        GuildButton minus = _content.AddChild(new GuildButton("-", 42, 30, () => AdjustDeposit(-1000), 20) { X = PopupX + 78, Y = PopupY + 71 });
        GuildButton plus = _content.AddChild(new GuildButton("+", 42, 30, () => AdjustDeposit(1000), 20) { X = PopupX + 380, Y = PopupY + 71 });
        SetHint(minus, "Decrease contribution by 1,000 Fame.");
        SetHint(plus, "Increase contribution by 1,000 Fame.");
        _content.AddChild(new GuildButton("Cancel", PopupButtonWidth, PopupButtonHeight, () => { _showDepositPanel = false; _confirmFounderTransferName = ""; _confirmKickName = ""; _confirmDeleteGuild = false; Refresh(); }, 13, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = buttonStartX, Y = PopupY + 128 });
        // The amount is passed as text, with the placeholder sent as an empty string;
        // GuildState.DepositFame receives it unparsed.
        _content.AddChild(new GuildButton("Deposit", PopupButtonWidth, PopupButtonHeight, () =>
        {
            string amount = _depositInput.Text;
            if (_depositInput.IsDefaultText)
            {
                amount = "";
            }
            _showDepositPanel = false;
            _confirmFounderTransferName = "";
            _confirmKickName = "";
            _confirmDeleteGuild = false;
            GuildState.DepositFame(amount);
            Refresh();
        }, 13, 0x34A52F, 0x48C940, 0x267D23)
        { X = buttonStartX + PopupButtonWidth + PopupButtonGap, Y = PopupY + 128 });
    }

    /// <summary>
    /// Same layout as the deposit popup, with a centred nickname field of at most 20 characters.
    /// </summary>
    private void AddInvitePanel()
    {
        int buttonStartX = GetPopupButtonStartX(PopupX);
        AddPopupFrame();
        _content.AddChild(new SimpleText(new TextConfig { Text = "Invite Player", X = PanelWidth / 2, Y = PopupY + 18, FontSize = 20, FontType = FontType.Bold, Color = 0xffffff, Anchor = UiAnchor.Middle }));
        _inviteInput = new TextInput(new InputConfig
        {
            X = PopupX + 24,
            Y = PopupY + 76,
            Width = PopupWidth - 48,
            FontSize = 19,
            FontType = FontType.Bold,
            Color = 0xffffff,
            OutlineThickness = 2,
            DefaultText = "nickname",
            CenterText = true,
            MaxCharacters = 20,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        });
        _content.AddChild(_inviteInput);
        _content.AddChild(new GuildButton("Cancel", PopupButtonWidth, PopupButtonHeight, () => { _showInvitePanel = false; _confirmFounderTransferName = ""; _confirmKickName = ""; _confirmDeleteGuild = false; Refresh(); }, 13, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = buttonStartX, Y = PopupY + 128 });
        _content.AddChild(new GuildButton("Invite", PopupButtonWidth, PopupButtonHeight, () =>
        {
            string invitee = _inviteInput.Text;
            if (_inviteInput.IsDefaultText)
            {
                invitee = "";
            }
            _showInvitePanel = false;
            _confirmFounderTransferName = "";
            _confirmKickName = "";
            _confirmDeleteGuild = false;
            // The popup closes before GuildState.Invite runs, so the rebuild does not restore the
            // submitted nickname.
            GuildState.Invite(invitee);
            Refresh();
        }, 13, 0x34A52F, 0x48C940, 0x267D23)
        { X = buttonStartX + PopupButtonWidth + PopupButtonGap, Y = PopupY + 128 });
    }

    private void AddFounderTransferConfirmPanel()
    {
        // The target is captured when the popup is built, so Confirm acts on the name shown even
        // if the field changes before the click.
        string targetName = _confirmFounderTransferName;
        int buttonStartX = GetPopupButtonStartX(PopupX);
        AddPopupFrame();
        _content.AddChild(new SimpleText(new TextConfig { Text = "Transfer Founder", X = PanelWidth / 2, Y = PopupY + 18, FontSize = 20, FontType = FontType.Bold, Color = 0xFFE36A, Anchor = UiAnchor.Middle }));
        _content.AddChild(new SimpleText(new TextConfig { Text = $"Are you sure you want to give Founder to {targetName}?", X = PanelWidth / 2, Y = PopupY + 58, FontSize = 15, FontType = FontType.Bold, Color = 0xFFFFFF, Anchor = UiAnchor.Middle, MaxWidth = PopupWidth - 48 }));
        _content.AddChild(new SimpleText(new TextConfig { Text = "You will become Leader and lose Founder-only controls.", X = PanelWidth / 2, Y = PopupY + 86, FontSize = 13, FontType = FontType.Bold, Color = 0xBFBFBF, Anchor = UiAnchor.Middle, MaxWidth = PopupWidth - 48 }));
        _content.AddChild(new GuildButton("Cancel", PopupButtonWidth, PopupButtonHeight, () => { _confirmFounderTransferName = ""; Refresh(); }, 13, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = buttonStartX, Y = PopupY + 128 });
        // The flag is cleared before the transfer call so the rebuild does not reopen this popup.
        _content.AddChild(new GuildButton("Confirm", PopupButtonWidth, PopupButtonHeight, () => { _confirmFounderTransferName = ""; GuildState.TransferFounder(targetName); Refresh(); }, 13, 0x34A52F, 0x48C940, 0x267D23)
        { X = buttonStartX + PopupButtonWidth + PopupButtonGap, Y = PopupY + 128 });
    }

    private void AddKickConfirmPanel()
    {
        // Captured for the same reason as in the transfer popup; Kick passes this exact name to
        // GuildState.Discharge.
        string targetName = _confirmKickName;
        int buttonStartX = GetPopupButtonStartX(PopupX);
        AddPopupFrame();
        _content.AddChild(new SimpleText(new TextConfig { Text = "Kick Member", X = PanelWidth / 2, Y = PopupY + 18, FontSize = 20, FontType = FontType.Bold, Color = 0xFFE36A, Anchor = UiAnchor.Middle }));
        _content.AddChild(new SimpleText(new TextConfig { Text = $"Are you sure you want to kick {targetName} from the guild?", X = PanelWidth / 2, Y = PopupY + 60, FontSize = 15, FontType = FontType.Bold, Color = 0xFFFFFF, Anchor = UiAnchor.Middle, MaxWidth = PopupWidth - 48 }));
        _content.AddChild(new GuildButton("Cancel", PopupButtonWidth, PopupButtonHeight, () => { _confirmKickName = ""; Refresh(); }, 13, 0x6E6E6Eu, 0x838383u, 0x555555u)
        { X = buttonStartX, Y = PopupY + 128 });
        _content.AddChild(new GuildButton("Kick", PopupButtonWidth, PopupButtonHeight, () => { _confirmKickName = ""; GuildState.Discharge(targetName); Refresh(); }, 13, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = buttonStartX + PopupButtonWidth + PopupButtonGap, Y = PopupY + 128 });
    }

    /// <summary>
    /// Confirms deletion of the current guild; Delete clears the flag and then calls
    /// GuildState.DeleteGuild.
    /// </summary>
    private void AddDeleteGuildConfirmPanel()
    {
        int buttonStartX = GetPopupButtonStartX(PopupX);
        AddPopupFrame();
        _content.AddChild(new SimpleText(new TextConfig { Text = "Delete Guild", X = PanelWidth / 2, Y = PopupY + 18, FontSize = 20, FontType = FontType.Bold, Color = 0xFFFFFF, Anchor = UiAnchor.Middle }));
        _content.AddChild(new SimpleText(new TextConfig { Text = $"Are you sure you want to delete {GuildState.GuildName}?", X = PanelWidth / 2, Y = PopupY + 58, FontSize = 16, FontType = FontType.Bold, Color = 0xFFFFFF, Anchor = UiAnchor.Middle, MaxWidth = PopupWidth - 48 }));
        _content.AddChild(new SimpleText(new TextConfig { Text = "This removes the guild and cannot be undone.", X = PanelWidth / 2, Y = PopupY + 86, FontSize = 14, FontType = FontType.Bold, Color = 0xFF8A8A, Anchor = UiAnchor.Middle, MaxWidth = PopupWidth - 48 }));
        _content.AddChild(new GuildButton("Cancel", PopupButtonWidth, PopupButtonHeight, () => { _confirmDeleteGuild = false; Refresh(); }, 13, 0xA5892Fu, 0xC9AA43u, 0x7D6723u)
        { X = buttonStartX, Y = PopupY + 128 });
        _content.AddChild(new GuildButton("Delete", PopupButtonWidth, PopupButtonHeight, () => { _confirmDeleteGuild = false; GuildState.DeleteGuild(); Refresh(); }, 13, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = buttonStartX + PopupButtonWidth + PopupButtonGap, Y = PopupY + 128 });
    }

    /// <summary>
    /// Draws a 144 px upgrade card: icon, title, description, a progress bar for level / 100, a
    /// level line and an upgrade button with a Guild Fame icon.
    /// </summary>
    private void AddUpgradeCard(string title, string description, string iconAtlasName, int level, int nextCost, int x, int y, int width, uint barColor, Action buy)
    {
        // The same maxed rule as in UpgradeHint: level 100 or a negative next cost.
        bool maxed = level >= 100 || nextCost < 0;
        AddGuildCardFrame(x, y, width, 144);
        AddCardIcon(iconAtlasName, x + 18, y + 12);
        _content.AddChild(new SimpleText(new TextConfig { Text = title, X = x + 58, Y = y + 14, FontSize = 18, FontType = FontType.Bold, Color = 0xffffff }));
        _content.AddChild(new SimpleText(new TextConfig { Text = description, X = x + 18, Y = y + 45, FontSize = 13, FontType = FontType.Bold, Color = 0xBFBFBF, MaxWidth = width - 36 }));
        // The bar is 36 px narrower than the card, so 384-wide cards give 348-wide bars; level 25
        // fills 87 px.
        AddProgressBar(x + 18, y + 74, width - 36, 18, level / 100f, barColor);

        // The button sits 148 px from the card's right edge, and the level line is capped so it
        // stops 14 px before the button.
        int buttonX = x + width - 148;
        int buttonY = y + 101;
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Level {level}/100   +{level}%",
            X = x + 18,
            Y = y + 106,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xffffff,
            MaxWidth = buttonX - x - 32
        }));
        string upgradeText = maxed ? "MAX" : $"Upgrade {nextCost}";
        // The leading spaces leave room for the 16 px icon drawn at buttonX + 9 over the button.
        GuildButton button = new("  " + upgradeText, 132, 30, buy, 12)
        {
            X = buttonX,
            Y = buttonY
        };
        // GuildViewData.CanUpgrade decides whether the button is enabled; UpgradeHint explains the
        // state on hover.
        button.SetEnabled(GuildViewData.CanUpgrade(GuildState.IsPreview, GuildState.MyRank, level, nextCost, GuildState.CurrentFame));
        SetHint(button, UpgradeHint(level, nextCost));
        _content.AddChild(button);
        AddSmallIcon(_content, "Currency/GuildFame", buttonX + 9, buttonY + 7, 16);
    }

    /// <summary>
    /// Same layout as AddUpgradeCard, fed from the member capacity fields and showing used slots in
    /// place of a percentage.
    /// </summary>
    private void AddMemberCapacityCard(int x, int y, int width)
    {
        bool maxed = GuildState.MemberCapacityLevel >= 100 || GuildState.MemberCapacityNextCost < 0;
        AddGuildCardFrame(x, y, width, 144);
        AddCardIcon("Guild/People", x + 18, y + 12);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "Guild Members",
            X = x + 58,
            Y = y + 14,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = 0xffffff
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "Increases guild member slots by +2 per upgrade.",
            X = x + 18,
            Y = y + 45,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = 0xBFBFBF,
            MaxWidth = width - 36
        }));
        AddProgressBar(x + 18, y + 74, width - 36, 18, GuildState.MemberCapacityLevel / 100f, 0x4AA3FF);

        int buttonX = x + width - 148;
        int buttonY = y + 101;
        // The slot text turns red once the member count reaches capacity, matching the full
        // colouring in the browser.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"Level {GuildState.MemberCapacityLevel}/100   {GuildState.Members.Length}/{GuildState.MemberCapacity} slots",
            X = x + 18,
            Y = y + 106,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = GuildState.Members.Length >= GuildState.MemberCapacity ? 0xFF7272u : 0xffffffu,
            MaxWidth = buttonX - x - 32
        }));
        string upgradeText = maxed ? "MAX" : $"Upgrade {GuildState.MemberCapacityNextCost}";
        GuildButton button = new("  " + upgradeText, 132, 30, GuildState.BuyMemberCapacity, 12)
        {
            X = buttonX,
            Y = buttonY
        };
        button.SetEnabled(GuildViewData.CanUpgrade(GuildState.IsPreview, GuildState.MyRank, GuildState.MemberCapacityLevel, GuildState.MemberCapacityNextCost, GuildState.CurrentFame));
        SetHint(button, UpgradeHint(GuildState.MemberCapacityLevel, GuildState.MemberCapacityNextCost));
        _content.AddChild(button);
        AddSmallIcon(_content, "Currency/GuildFame", buttonX + 9, buttonY + 7, 16);
    }

    /// <summary>
    /// Four black copies of the slot image, shifted 1 px left, right, up and down, lie under the
    /// tinted slot and form a 1 px outline.
    /// </summary>
    private void AddGuildCardFrame(int x, int y, int width, int height)
    {
        for (int i = 0; i < 4; i++)
        {
            (int dx, int dy) = i switch
            {
                0 => (-1, 0),
                1 => (1, 0),
                2 => (0, -1),
                _ => (0, 1)
            };
            NineSliceImage outline = new("Inventory/Slot", width, height, 64, 20)
            {
                X = x + dx,
                Y = y + dy
            };
            outline.SetTint(new ColorTransform(0, 0, 0, 1));
            _content.AddChild(outline);
        }
        NineSliceImage slot = new("Inventory/Slot", width, height, 64, 20)
        {
            X = x,
            Y = y
        };
        slot.SetTint(InventorySlotTint);
        _content.AddChild(slot);
    }

    /// <summary>
    /// Adds a black copy at .55 alpha shifted 2 px down and right, then the 30 px icon over it as a
    /// drop shadow.
    /// </summary>
    private void AddCardIcon(string atlasName, int x, int y)
    {
        TextureInfo icon = TextureHelper.FromUiAtlas(atlasName);
        ObjectRect shadow = new(new ObjectRectConfig
        {
            Texture = icon,
            X = x + 2,
            Y = y + 2,
            Width = 30,
            Height = 30,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        shadow.ColorTransformation = new ColorTransform(0, 0, 0, .55f);
        shadow.SetColorSecondary(0, 0);
        _content.AddChild(shadow);
        _content.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = icon,
            X = x,
            Y = y,
            Width = 30,
            Height = 30,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
    }

    /// <summary>
    /// Draws sortable headings and one 34 px row per member sorted by GuildViewData.SortMembers.
    /// The list gets an Actions column unless previewing.
    /// </summary>
    private void AddMemberList(int y, int height)
    {
        GuildMemberEntry[] members = GuildViewData.SortMembers(GuildState.Members, _memberSort, _sortDescending);
        Sprite headers = _content.AddChild(new Sprite { X = 28, Y = y });
        const int headerHeight = 30;
        headers.AddChild(new ColorRect(new ColorRectConfig { Width = PanelWidth - 56, Height = headerHeight, Color = 0x303030 }));
        AddSortHeading(headers, "Star", MemberStarX, 76, GuildMemberSort.Stars, "CharacterList/StarLightBlue");
        AddSortHeading(headers, "Nick", MemberNickX, 278, GuildMemberSort.Name);
        AddSortHeading(headers, "Active", MemberOnlineX, 130, GuildMemberSort.Activity);
        AddSortHeading(headers, "Fame", MemberFameX, 160, GuildMemberSort.Fame, "Currency/Fame");
        AddSortHeading(headers, "Deposited", MemberDepositedX, 164, GuildMemberSort.Deposited);
        AddSortHeading(headers, "Rank", MemberRankX, 166, GuildMemberSort.Rank);
        if (!GuildState.IsPreview)
        {
            AddHeader(headers, "Actions", 1108, 10, 0xD8D8D8);
        }

        // The rows area is what is left below the 30 px heading, and the scrollable height is
        // members * 34.
        int rowsHeight = height - headerHeight;
        int contentHeight = members.Length * 34;
        GuildScrollView memberScroller = _content.AddChild(new GuildScrollView(PanelWidth - 56, rowsHeight, contentHeight, _memberScrollY,
            value => _memberScrollY = value) { X = 28, Y = y + headerHeight });
        // Kept in a field because AddMemberActions adds its toggle buttons to these rows.
        _memberList = memberScroller.Rows;

        for (int i = 0; i < members.Length; i++)
        {
            GuildMemberEntry member = members[i];
            int rowY = i * 34;
            const int centerOffset = 12;
            const int metadataOffset = 8;
            _memberList.AddChild(new ColorRect(new ColorRectConfig { Y = rowY, Width = PanelWidth - 56, Height = 32, Color = (i % 2 == 0) ? 0x232323u : 0x292929U }));
            // Only members whose rank changed get a highlight, and AddMemberHighlight skips ones
            // detected 1000 or more ago.
            if (_changedMembers.ContainsKey(member.Name))
            {
                AddMemberHighlight(_memberList, PanelWidth - 76, rowY, member.Name);
            }
            int metadataY = rowY + metadataOffset;
            int cellTextY = rowY + centerOffset;

            // The star icon sits 9 px below the row top; its count starts after the 19 px icon
            // plus a 7 px gap.
            AddIcon(_memberList, FameUtils.StarsToTextureLookup(member.Stars), MemberStarX, rowY + 9, MemberListStarWidth, MemberListStarHeight);
            _memberList.AddChild(new SimpleText(new TextConfig
            {
                Text = member.Stars.ToString(),
                X = MemberStarX + MemberListStarWidth + MemberListIconTextGap,
                Y = cellTextY,
                FontSize = 14,
                FontType = FontType.Bold,
                Color = 0xffffff,
                MaxWidth = 42
            }));
            _memberList.AddChild(new SimpleText(new TextConfig
            {
                Text = member.Name,
                X = MemberNickX,
                Y = cellTextY,
                FontSize = 15,
                FontType = FontType.Bold,
                Color = 0xffffff,
                MaxWidth = 254
            }));
            // The online icon is always drawn; for offline members it is greyed and faded to .45.
            var onlineIcon = AddSmallIcon(_memberList, "Guild/Online", MemberOnlineX, metadataY, MemberListIconSize);
            if (!member.IsOnline)
            {
                onlineIcon.SetColor(0x8A8A8A, .45f);
            }
            _memberList.AddChild(new SimpleText(new TextConfig
            {
                Text = member.IsOnline ? "Online" : FormatLastActive(member.LastSeenUnix),
                X = MemberOnlineX + MemberListIconSize + MemberListIconTextGap,
                Y = cellTextY,
                FontSize = 14,
                FontType = FontType.Bold,
                Color = member.IsOnline ? 0x78D86Au : 0x8A8A8Au,
                MaxWidth = 91
            }));
            AddSmallIcon(_memberList, "Currency/Fame", MemberFameX, metadataY, 16);
            // Text width is capped at the gap to the next column minus 41: 660 - 500 - 41 = 119
            // for Fame and 824 - 660 - 41 = 123 for Deposited.
            _memberList.AddChild(new SimpleText(new TextConfig
            {
                Text = member.CurrentFame.ToString(),
                X = MemberFameX + MemberListIconSize + MemberListIconTextGap,
                Y = cellTextY,
                FontSize = 14,
                FontType = FontType.Bold,
                Color = 0xffffff,
                MaxWidth = MemberDepositedX - MemberFameX - 41
            }));
            AddSmallIcon(_memberList, "Currency/GuildFame", MemberDepositedX, metadataY, 16);
            _memberList.AddChild(new SimpleText(new TextConfig
            {
                Text = member.FameContributed.ToString(),
                X = MemberDepositedX + MemberListIconSize + MemberListIconTextGap,
                Y = cellTextY,
                FontSize = 14,
                FontType = FontType.Bold,
                Color = 0xffffff,
                MaxWidth = MemberRankX - MemberDepositedX - 41
            }));
            AddRankIcon(_memberList, member.Rank, MemberRankX, metadataY);
            _memberList.AddChild(new SimpleText(new TextConfig
            {
                Text = FormatRank(member.Rank),
                X = MemberRankX + MemberListIconSize + MemberListIconTextGap,
                Y = cellTextY,
                FontSize = 14,
                FontType = FontType.Bold,
                Color = GetRankColor(member.Rank),
                MaxWidth = 210
            }));

            // Previews get no management controls.
            if (!GuildState.IsPreview)
            {
                AddMemberActions(member, PanelWidth - 56, rowY);
            }
        }
    }

    /// <summary>
    /// Adds the "..." toggle to a member row and, when that member is selected, an action bar with
    /// promote or transfer, demote and kick on the toolbar row.
    /// </summary>
    private void AddMemberActions(GuildMemberEntry member, int width, int rowY)
    {
        // Officers (20) and above can manage members strictly below their own rank, so a Leader
        // cannot manage another Leader.
        bool canManage = CanManageMember(member);
        bool isSelected = string.Equals(_memberActionName, member.Name, StringComparison.OrdinalIgnoreCase);

        // A second click on the selected member closes the bar; clicking another member moves it
        // to that member.
        GuildButton toggle = new("...", 40, 24, () => {
            _memberActionName = isSelected ? "" : member.Name;
            Refresh();
        }, 14, 0x4B4B4Bu, 0x626262u, 0x383838u)
        {
            X = width - 74,
            Y = rowY + 4
        };
        toggle.SetEnabled(canManage);
        SetHint(toggle, canManage ? $"Manage {member.Name}." : "Officers and higher can manage members below their own rank.");
        _memberList!.AddChild(toggle);

        // Disabled toggles can still be clicked through by a stale selection, so the bar also
        // requires canManage.
        if (!canManage || !isSelected)
        {
            return;
        }

        // For the Founder looking at a Leader or higher, the promote slot opens the transfer
        // confirmation; otherwise it calls GuildState.Promote.
        Action transfer = member.Rank >= 30 && GuildState.MyRank >= 40 ? () =>
        {
            _confirmFounderTransferName = member.Name;
            _confirmKickName = "";
            _confirmDeleteGuild = false;
            _showInvitePanel = false;
            _showDepositPanel = false;
            Refresh();
        } : () => GuildState.Promote(member.Name);
        // Added to _content, not the scrolled rows, so it stays on the toolbar row at x 520
        // whatever the scroll position.
        Sprite panel = _content.AddChild(new Sprite { X = 520, Y = _memberToolbarY });
        panel.AddChild(new ColorRect(new ColorRectConfig { Width = 550, Height = 30, Color = 0x232323 }));
        AddHeader(panel, member.Name, 8, 8, 0xffffff);
        GuildButton promote = new(member.Rank >= 30 ? "Founder" : "+ Rank", 102, 28, transfer, 12) { X = 205, Y = 0 };
        SetHint(promote, member.Rank >= 30 ? "Transfer ownership to this member (confirmation required)."
            : $"Promote to {FormatRank(GetNextRank(member.Rank))}.");
        // Enabled only when the next rank stays below the viewer's. Example: a Leader (30) can
        // raise a Member (10) to 20 but not an Officer (20) to 30. The Founder (40) passes for a
        // Leader, since GetNextRank(30) is 30.
        promote.SetEnabled(GetNextRank(member.Rank) < GuildState.MyRank);
        panel.AddChild(promote);
        GuildButton demote = new("- Rank", 96, 28, () => GuildState.Demote(member.Name), 12) { X = 315, Y = 0 };
        // Rank 0 is the floor, so demote is disabled there.
        demote.SetEnabled(member.Rank > 0);
        SetHint(demote, member.Rank > 0 ? "Demote this member by one rank." : "This member already has the lowest rank.");
        panel.AddChild(demote);
        // Kick only opens the confirmation popup and clears the other popup flags.
        panel.AddChild(new GuildButton("Kick", 96, 28, () => { _confirmKickName = member.Name; _confirmFounderTransferName = ""; _confirmDeleteGuild = false; _showInvitePanel = false; _showDepositPanel = false; Refresh(); }, 11, 0x9E2E2Eu, 0xC43A3Au, 0x782020u)
        { X = 419, Y = 0 });
    }

    /// <summary>
    /// Shows the guild description in a box. Officers and above also get an input prefilled with
    /// the current text and a Save button.
    /// </summary>
    private void AddDescriptionPanel(int y)
    {
        bool canEdit = GuildState.MyRank >= 20;
        string description = string.IsNullOrWhiteSpace(GuildState.Description) ? "No guild description yet." : GuildState.Description;
        _content.AddChild(new SimpleText(new TextConfig { Text = "Guild Description", X = 28, Y = y - 28, FontSize = 18, FontType = FontType.Bold, Color = 0xFFE36A }));
        _content.AddChild(new CutEdgeRect(new CutEdgeConfig { X = 28, Y = y, Width = PanelWidth - 56, Height = 138, CutX = 6, CutY = 6, Cuts = CutEdges.All & ~CutEdges.LeftTop, Color = 0x232323, MouseEnabled = true }));
        _content.AddChild(new SimpleText(new TextConfig { Text = description, X = 46, Y = y + 16, FontSize = 15, FontType = FontType.Bold, Color = string.IsNullOrWhiteSpace(GuildState.Description) ? 0x8A8A8Au : 0xD8D8D8u, MaxWidth = PanelWidth - 92 }));
        if (!canEdit)
        {
            _content.AddChild(new SimpleText(new TextConfig { Text = "Only Officers, Leaders and Founders can edit this.", X = 46, Y = y + 138 - 28, FontSize = 12, FontType = FontType.Bold, Color = 0x8A8A8A }));
            return;
        }

        _descriptionInput = new TextInput(new InputConfig
        {
            X = 46,
            Y = y + 76,
            Width = PanelWidth - 206,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xffffff,
            OutlineThickness = 2,
            DefaultText = "description",
            MaxCharacters = 180,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true)
        });
        // Remembered so Refresh can tell an untouched prefill from edited text.
        _descriptionPrefill = GuildState.Description ?? "";
        if (!string.IsNullOrWhiteSpace(GuildState.Description))
        {
            _descriptionInput.SetText(GuildState.Description);
        }
        _content.AddChild(_descriptionInput);
        // Save does not rebuild; the new text is drawn once GuildState reports a new version.
        _content.AddChild(new GuildButton("Save", 104, PopupButtonHeight, () =>
        {
            string description = _descriptionInput.Text;
            if (_descriptionInput.IsDefaultText)
            {
                description = "";
            }
            GuildState.SaveDescription(description);
        }, 14) { X = PanelWidth - 150, Y = y + 77 });
    }

    /// <summary>
    /// Two overloads: one adds a 13 pt bold label to _content, the other to a given parent sprite.
    /// </summary>
    private void AddHeader(string text, int x, int y, uint color)
    {
        _content.AddChild(new SimpleText(new TextConfig { Text = text, X = x, Y = y, FontSize = 13, FontType = FontType.Bold, Color = color }));
    }

    private static void AddHeader(Sprite parent, string text, int x, int y, uint color)
    {
        parent.AddChild(new SimpleText(new TextConfig { Text = text, X = x, Y = y, FontSize = 13, FontType = FontType.Bold, Color = color }));
    }

    /// <summary>
    /// Label heading with a 16 px icon in front; the text starts after the icon plus the shared 7
    /// px gap and sits 3 px lower.
    /// </summary>
    private static void AddHeaderIcon(Sprite parent, string atlasName, string text, int x, int y, uint color)
    {
        AddSmallIcon(parent, atlasName, x, y, 16);
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x + 16 + MemberListIconTextGap,
            Y = y + 3,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = color
        }));
    }

    /// <summary>
    /// Same as AddHeaderIcon but with the 19 by 15 star icon, and the text 2 px lower.
    /// </summary>
    private static void AddHeaderStar(Sprite parent, string text, int x, int y, uint color)
    {
        AddIcon(parent, "CharacterList/StarLightBlue", x, y, MemberListStarWidth, MemberListStarHeight);
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x + MemberListStarWidth + MemberListIconTextGap,
            Y = y + 2,
            FontSize = 13,
            FontType = FontType.Bold,
            Color = color
        }));
    }

    private static void AddHeaderOnline(Sprite parent, string text, int x, int y, uint color)
    {
        AddHeaderIcon(parent, "Guild/Online", text, x, y, color);
    }

    /// <summary>
    /// Square icon shortcut for AddIcon.
    /// </summary>
    private static ObjectRect AddSmallIcon(Sprite parent, string atlasName, int x, int y, int size)
    {
        return AddIcon(parent, atlasName, x, y, size, size);
    }

    private static ObjectRect AddIcon(Sprite parent, string atlasName, int x, int y, int width, int height)
    {
        ObjectRect icon = new(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas(atlasName),
            X = x,
            Y = y,
            Width = width,
            Height = height,
            OutlineEnabled = false,
            GlowEnabled = false
        });
        // Icons ignore the mouse so clicks and hovers reach the button or hit area underneath.
        icon.MouseEnabled = false;
        parent.AddChild(icon);
        return icon;
    }

    /// <summary>
    /// Prepends two spaces to the label and overlays a 16 px icon 9 px from the left, centred
    /// vertically: for a 30 px button the icon sits at y + 7.
    /// </summary>
    private GuildButton AddIconButton(string text, string atlasName, int x, int y, int width, int height,
        Action action, int fontSize)
    {
        GuildButton button = new("  " + text, width, height, action, fontSize)
        {
            X = x,
            Y = y
        };
        _content.AddChild(button);
        AddSmallIcon(_content, atlasName, x + 9, y + (height - 16) / 2, 16);
        return button;
    }

    /// <summary>
    /// Same as the other overload, but passes the three button tints through.
    /// </summary>
    private GuildButton AddIconButton(string text, string atlasName, int x, int y, int width, int height,
        Action action, int fontSize, uint tint, uint hoverTint, uint pressedTint)
    {
        GuildButton button = new("  " + text, width, height, action, fontSize, tint, hoverTint, pressedTint)
        {
            X = x,
            Y = y
        };
        _content.AddChild(button);
        AddSmallIcon(_content, atlasName, x + 9, y + (height - 16) / 2, 16);
        return button;
    }

    /// <summary>
    /// Only exact ranks 40, 30, 20 and 10 get their own icons; any other value, including 0, uses
    /// the Initiate icon.
    /// </summary>
    private static void AddRankIcon(Sprite parent, int rank, int x, int y)
    {
        string atlasName = rank switch
        {
            40 => "Guild/Rank/Founder",
            30 => "Guild/Rank/Leader",
            20 => "Guild/Rank/Officer",
            10 => "Guild/Rank/Member",
            _ => "Guild/Rank/Initiate"
        };
        parent.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas(atlasName),
            X = x,
            Y = y,
            Width = 16,
            Height = 16,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
    }

    /// <summary>
    /// Draws a bar with a 1 px black outline, an empty background and a tinted fill clipped to the
    /// progress, then registers the fill for animation.
    /// </summary>
    private void AddProgressBar(int x, int y, int width, int height, float progress, uint fillColor)
    {
        for (int i = 0; i < 4; i++)
        {
            (int dx, int dy) = i switch { 0 => (-1,0), 1 => (1,0), 2 => (0,-1), _ => (0,1) };
            var outline = new ThreeSliceBarImage("Hud/BarBackground", width, height)
            {
                X = x + dx,
                Y = y + dy
            };
            outline.SetTint(0x000000, 1f, 1f, 0);
            _content.AddChild(outline);
        }
        ThreeSliceBarImage empty = new("Hud/BarBackground", width, height) { X = x, Y = y };
        _content.AddChild(empty);
        ThreeSliceBarImage fill = new("Hud/BarBackground", width, height) { X = x, Y = y };
        fill.SetTint(fillColor, 1f, 3.35f, 0x161600);
        // Progress is clamped to 0..1 before scaling; width 348 at 0.25 shows 87 px.
        fill.ResizeClipped(Math.Max(0, (int)(width * Math.Clamp(progress, 0, 1))), width, height);
        _content.AddChild(fill);
        // Each animated bar starts from its remembered level.
        float from = _barIndex < _barFromLevels.Length ? _barFromLevels[_barIndex++] / 100f : progress;
        // UpdateEffects moves this fill from the stored start level to progress.
        _bars.Add((fill, width, height, from, progress));
    }

    /// <summary>
    /// Only exact known ranks have names; any other value is shown as "Rank n".
    /// </summary>
    private static string FormatRank(int rank) => rank switch
    {
        40 => "Founder",
        30 => "Leader",
        20 => "Officer",
        10 => "Member",
        0 => "Initiate",
        _ => $"Rank {rank}"
    };

    /// <summary>
    /// Colours follow the same exact rank values as FormatRank, with a fallback for any other rank.
    /// </summary>
    private static uint GetRankColor(int rank) => rank switch
    {
        40 => 0xFFD84A,
        30 => 0xD8D8D8,
        20 => 0x9EDBFF,
        10 => 0xFFFFFF,
        0 => 0x78D86A,
        _ => 0xBFBFBF
    };

    /// <summary>
    /// Formats time since a Unix-seconds timestamp in its largest unit and one smaller unit.
    /// Examples: 26.5 hours gives "1d 2h", 90 minutes "1h 30m", 45 seconds "now". Zero or negative
    /// timestamps show "-", and future times count as zero.
    /// </summary>
    private static string FormatLastActive(long lastSeenUnix)
    {
        if (lastSeenUnix <= 0) return "-";
        TimeSpan elapsed = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(lastSeenUnix);
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        if (elapsed.TotalDays >= 1)
        {
            return $"{(int)elapsed.TotalDays}d {elapsed.Hours}h";
        }
        if (elapsed.TotalHours >= 1)
        {
            return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
        }
        if (elapsed.TotalMinutes >= 1)
        {
            return $"{(int)elapsed.TotalMinutes}m";
        }
        return "now";
    }

    /// <summary>
    /// The viewer must be at least Officer and strictly above the target's rank.
    /// </summary>
    private static bool CanManageMember(GuildMemberEntry member)
        => GuildState.MyRank >= 20 && GuildState.MyRank > member.Rank;

    /// <summary>
    /// Rounds up to the next named rank: 0 to 10, 15 to 20, 25 to 30. Anything at 30 or above
    /// returns itself.
    /// </summary>
    private static int GetNextRank(int rank) => rank switch
    {
        < 10 => 10,
        < 20 => 20,
        < 30 => 30,
        _ => rank
    };

    /// <summary>
    /// Removes children from the front until none remain.
    /// </summary>
    private static void Clear(Sprite sprite)
    {
        while (sprite.NumChildren > 0)
        {
            sprite.RemoveChildAt(0);
        }
    }

    /// <summary>
    /// Parses the typed amount, with the placeholder or unparsable text counting as 0, adds delta
    /// and clamps to 0..int.MaxValue. Example: "500" with -1000 gives "0"; "2500" with +1000 gives
    /// "3500".
    /// </summary>
    private void AdjustDeposit(int delta)
    {
        if (_depositInput is null)
        {
            return;
        }
        long current = long.TryParse(_depositInput.IsDefaultText ? "0" : _depositInput.Text, out long parsed) ? parsed : 0;
        long next = Math.Clamp(current + delta, 0, int.MaxValue);
        _depositInput.SetText(next.ToString());
    }

    /// <summary>
    /// Records guild, Guild Fame, upgrade levels and member ranks as the baseline for the next
    /// comparison. A preview or no guild records an empty guild name.
    /// </summary>
    private void RememberSnapshot()
    {
        _previousGuild = GuildState.InGuild && !GuildState.IsPreview ? GuildState.GuildName : "";
        _previousFame = GuildState.CurrentFame;
        _previousLevels = [GuildState.LootBoostLevel, GuildState.FameDropLevel, GuildState.MemberCapacityLevel];
        // Grouping by name first keeps a duplicate name from making ToDictionary throw; the first
        // entry's rank is kept.
        _previousRanks = GuildState.Members.GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Rank, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the new GuildState with the snapshot and starts effects only when it is still the
    /// same joined guild. It then takes a new snapshot.
    /// </summary>
    private void CaptureConfirmedChanges()
    {
        // An empty previous name never counts as the same guild, so joining, leaving, switching or
        // previewing plays no gain or level effects.
        bool sameGuild = GuildState.InGuild && !GuildState.IsPreview && _previousGuild.Length > 0 && _previousGuild == GuildState.GuildName;
        if (sameGuild)
        {
            double now = Main.GetTime();
            // Widened to long so a drop in the unsigned fame gives a negative delta: 1200 to 900
            // gives -300.
            long delta = (long)GuildState.CurrentFame - _previousFame;
            if (delta != 0)
            {
                // Start from the value currently displayed, so a new server
                // update during an earlier count cannot make it jump.
                _moneyFrom = _displayedMoney;
                _moneyTo = GuildState.CurrentFame;
                _moneyStarted = now;
                // Gains show with a plus sign and losses with the minus from N0, near the header
                // amount.
                AddFloatingText($"{(delta > 0 ? "+" : "")}{delta:N0}", 126, 70, delta > 0 ? 0x78D86Au : 0xFFE36Au);
                if (delta > 0)
                {
                    // For gains, seven Guild Fame icons start at staggered times, i * 45 apart;
                    // UpdateEffects flies them to the header icon at (82, 32).
                    for (int i = 0; i < 7; i++)
                    {
                        ObjectRect icon = AddSmallIcon(_effects, "Currency/GuildFame", 585 + i * 16, 340 + i % 3 * 12, 22);
                        _floating.Add((icon, icon.X, icon.Y, now + i * 45d, true));
                    }
                }
            }

            int[] levels = [GuildState.LootBoostLevel, GuildState.FameDropLevel, GuildState.MemberCapacityLevel];
            // Bars in the rebuild that follows animate from the old levels; unchanged levels have
            // equal start and end, so they stay still.
            _barFromLevels = (int[])_previousLevels.Clone();
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i] != _previousLevels[i])
                {
                    // The shared bar clock restarts only when some level changed. Each change also
                    // gets a "Level n!" text over its card.
                    _barStarted = now;
                    AddFloatingText($"Level {levels[i]}!", 80 + i * 420, 158, 0xFFE36A);
                }
            }

            foreach (GuildMemberEntry member in GuildState.Members)
            {
                // Members missing from the old snapshot, such as new joiners, are skipped; only
                // rank changes are highlighted and announced.
                if (_previousRanks.TryGetValue(member.Name, out int oldRank) && oldRank != member.Rank)
                {
                    _changedMembers[member.Name] = now;
                    AddFloatingText($"{member.Name}: {(member.Rank > oldRank ? "+" : "-")} {FormatRank(member.Rank)}", 510, 300, member.Rank > oldRank ? 0x78D86Au : 0xFF9999u);
                }
            }
        }
        else
        {
            // A different guild starts a new snapshot; old animations
            // must not carry over into it.
            Clear(_effects);
            _floating.Clear();
            _changedMembers.Clear();
            // Pushing both clocks into the past makes the count-up and bars show final values
            // immediately in the new guild.
            _moneyStarted = -10_000;
            _barStarted = -10_000;
        }

        // The snapshot is always renewed, so each change is announced once.
        RememberSnapshot();
        if (!sameGuild)
        {
            // After a guild change the bars start at the new levels, so the first draw does not
            // animate.
            _barFromLevels = (int[])_previousLevels.Clone();
        }
    }

    /// <summary>
    /// Adds a 20 pt outlined label to the effects layer; as a non-reward entry it rises 30 px and
    /// fades out over 1400.
    /// </summary>
    private void AddFloatingText(string text, int x, int y, uint color)
    {
        SimpleText label = _effects.AddChild(new SimpleText(new TextConfig { Text = text, X = x, Y = y, FontSize = 20, FontType = FontType.Bold, Color = color, OutlineThickness = 3, MaxWidth = 650 }));
        _floating.Add((label, x, y, Main.GetTime(), false));
    }

    /// <summary>
    /// Adds a .20 alpha overlay to a changed member's row when the change is under 1000 old;
    /// UpdateEffects then sets its alpha each frame.
    /// </summary>
    private void AddMemberHighlight(Sprite parent, int width, int y, string name)
    {
        double started = _changedMembers[name];
        if (Main.GetTime() - started >= 1000)
            return;
        ColorRect rect = parent.AddChild(new ColorRect(new ColorRectConfig { Y = y, Width = width, Height = 32, Color = 0x78D86A, Alpha = .20f }));
        _highlights.Add((rect, started));
    }

    /// <summary>
    /// Advances every time-based effect from Main.GetTime: the Guild Fame count-up, bar fills, row
    /// highlights, the popup fade-in and floating items.
    /// </summary>
    private void UpdateEffects()
    {
        double now = Main.GetTime();
        // Progress runs 0 to 1 over 650 and is eased with a cubic ease-out. Counting 1000 to 2000,
        // halfway gives 1 - 0.5^3 = 0.875, so 1875 is shown.
        double moneyProgress = Math.Clamp((now - _moneyStarted) / 650d, 0, 1);
        double eased = 1 - Math.Pow(1 - moneyProgress, 3);
        // Once finished, the label shows GuildState.CurrentFame directly.
        _displayedMoney = moneyProgress < 1 ? _moneyFrom + (_moneyTo - _moneyFrom) * eased : GuildState.CurrentFame;
        _guildFameText.SetText(Math.Round(_displayedMoney).ToString("N0"));

        // All bars share one eased progress from _barStarted, so they finish together.
        double barProgress = 1 - Math.Pow(1 - Math.Clamp((now - _barStarted) / 650d, 0, 1), 3);
        foreach ((ThreeSliceBarImage bar, int width, int height, float from, float to) in _bars)
        {
            double displayed = from + (to - from) * barProgress;
            bar.ResizeClipped((int)(width * Math.Clamp(displayed, 0, 1)), width, height);
        }

        foreach ((ColorRect rect, double started) in _highlights)
        {
            // Highlights fade linearly from .25 to 0 over 1000 after the change.
            rect.Alpha = (float)(.25 * Math.Max(0, 1 - ((now - started) / 1000d)));
        }

        if (_popupFrame is not null)
        {
            // The popup panel reaches full opacity 160 after it was created.
            _popupFrame.Alpha = (float)Math.Clamp((now - _popupStarted) / 160d, 0, 1);
        }

        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = _floating.Count - 1; i >= 0; i--)
        {
            (Sprite sprite, int startX, int startY, double started, bool reward) = _floating[i];
            // Reward icons last 750 and texts 1400. Finished items are detached from their parent
            // and dropped from the list.
            double duration = reward ? 750 : 1400;
            double progress = (now - started) / duration;
            if (progress >= 1)
            {
                ((DisplayContainer?)sprite.Parent)?.RemoveChild(sprite);
                _floating.RemoveAt(i);
                continue;
            }
            if (progress < 0)
            {
                // Staggered reward icons stay invisible until their start time arrives.
                sprite.Alpha = 0;
                continue;
            }
            if (reward)
            {
                // Smoothstep carries the icon from its start to (82, 32) while a sine arc lifts it
                // up to 70 px mid-flight. It stays opaque until 80 % of the way and then fades.
                double ease = progress * progress * (3 - 2 * progress);
                sprite.X = (int)(startX + (82 - startX) * ease);
                sprite.Y = (int)(startY + (32 - startY) * ease - Math.Sin(progress * Math.PI) * 70);
                sprite.Alpha = (float)Math.Min(1, (1 - progress) * 5);
            }
            else
            {
                // Texts drift up 30 px over their lifetime and begin fading after two thirds of
                // it.
                sprite.Y = startY - (int)(progress * 30);
                sprite.Alpha = (float)Math.Min(1, (1 - progress) * 3);
            }
        }
    }
}
