/*
 * Renders a journal window that lists discovered creatures and discovered items, or achievements,
 * in a scrolling two-column card list with a sidebar of dropdown filters. Each BestiarySection
 * keeps its own Filters record, so switching tabs stores the outgoing search text and scroll
 * offset and restores the incoming ones. Data comes from BestiaryState and ItemAlbumState. OnFrame
 * runs every frame: it debounces the search box and rebuilds the view when either state's Version
 * changes. Cards are built lazily by list row callbacks through the shared _content target.
 * Clicking cards opens a creature detail panel in _details or an item dialog in _overlay, which
 * also holds the filter dropdowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Components.ItemAlbum;
using RenlaLio.Game.Components.Wiki;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Tooltips;
using RenlaLio.Utils;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Assets;
using Alloy.UiLib.Extra;

namespace RenlaLio.Game.Components.Bestiary;

public sealed class BestiaryWindow : Sprite
{
    /// <summary>
    /// The summary strip with the counts and progress bars; Refresh clears and redraws it.
    /// </summary>
    private readonly Sprite _summary = new();
    /// <summary>
    /// The sidebar of labels and filter buttons; RefreshSidebar clears and redraws it whenever a
    /// filter or the section changes.
    /// </summary>
    private readonly Sprite _filters = new();
    private readonly Sprite _tabs = new();
    /// <summary>
    /// Search box whose text feeds Filter.Search only after the debounce in OnFrame, not on every
    /// keystroke.
    /// </summary>
    private readonly TextInput _search;
    private readonly SimpleText _count;
    private readonly Sprite _details = new();
    private readonly Sprite _overlay = new();
    /// <summary>
    /// The row a card method draws into. Each SetRows callback points it at its row parent just
    /// before calling AddCreatureCard, AddAchievementCard or AddItemAlbumCard, so those methods are
    /// only valid inside such a callback.
    /// </summary>
    private Sprite _content = new();
    /// <summary>
    /// The main virtualized card list; every section reuses it, replacing its rows through SetRows.
    /// </summary>
    private readonly CodexScrollList _list = new(278, 224, 978, 450);
    /// <summary>
    /// When set, EnsureData never asks the server for bestiary or album status.
    /// </summary>
    private readonly bool _offline;
    private BestiarySection _section;
    /// <summary>
    /// Versions of the data last drawn. Refresh copies the current ones here, so OnFrame redraws
    /// once per data change rather than every frame.
    /// </summary>
    private int _bestiaryVersion = -1;
    private int _albumVersion = -1;
    /// <summary>
    /// Starts at -1 so the first frame always refreshes the auto-dismantle label, if one exists.
    /// </summary>
    private int _autoDismantleVersion = -1;
    private GameWindowButton? _autoDismantle;
    /// <summary>
    /// Tick deadline for applying the pending search; 0 means nothing is pending.
    /// </summary>
    private long _searchAt;
    private bool _bestiaryRequested;
    private bool _albumRequested;
    /// <summary>
    /// Creature shown in the detail panel; RefreshDetails looks it up again on each redraw.
    /// </summary>
    private ushort? _selected;
    /// <summary>
    /// Drop list of the open detail panel, or null when no panel is open; DiscoveredEquipmentCount
    /// reads it.
    /// </summary>
    private CodexScrollList? _drops;
    /// <summary>
    /// Last search text seen by OnFrame, used to detect edits that arrive without OnChange.
    /// </summary>
    private string _observedSearch = "";
    private static readonly ColorTransform PanelTint = CompactInventoryPanel.PanelAssetTint;
    /// <summary>
    /// Display name and slot type value for the item type filter and card labels. Value 0 ("All")
    /// disables the type filter. Slot values absent from the table, such as 10 or 26, are labelled
    /// "Equipment" by TypeName.
    /// </summary>
    private static readonly (string Name, int Value)[] Types =
    [
        ("All", 0), ("Sword", 1), ("Dagger", 2), ("Bow", 3), ("Tome", 4),
        ("Shield", 5), ("Leather armor", 6), ("Heavy armor", 7), ("Wand", 8),
        ("Ring", 9), ("Spell", 11), ("Seal", 12), ("Cloak", 13), ("Robe", 14),
        ("Quiver", 15), ("Helm", 16), ("Staff", 17), ("Poison", 18), ("Skull", 19),
        ("Trap", 20), ("Orb", 21), ("Prism", 22), ("Scepter", 23), ("Katana", 24),
        ("Shuriken", 25), ("Wakizashi", 27), ("Lute", 28)
    ];
    /// <summary>
    /// Bestiary rows after filtering and sorting. The row callback reads this field when a row is
    /// built, so it must be replaced before SetRows is called.
    /// </summary>
    private BestiaryCreature[] _entries = [];
    /// <summary>
    /// Per-section filter state; Offset is the list scroll position saved when the section is left.
    /// </summary>
    private sealed class Filters
    {
        public int Offset;
        public string Search = "";
        public string Status = "All";
        public string Family = "All";
        public string Type = "All";
        public string Rarity = "All";
        public string Sort = "Name";
    }
    /// <summary>
    /// Holds one Filters per section, filled for every enum value in the constructor, so Filter
    /// never misses.
    /// </summary>
    private readonly Dictionary<BestiarySection, Filters> _settings = new();
    private Filters Filter => _settings[_section];
    public BestiarySection Section => _section;

    /// <summary>
    /// Builds the fixed layers, wires the search box and frame handler, then draws the tabs,
    /// sidebar and list once.
    /// </summary>
    public BestiaryWindow(Action close, BestiarySection initialSection = BestiarySection.Bestiary,
        bool offline = false)
    {
        _offline = offline;
        _section = initialSection;
        // Every section gets its own Filters, so a bestiary family choice never leaks into the
        // item album.
        foreach (var section in Enum.GetValues<BestiarySection>())
            _settings[section] = new Filters();
        MouseEnabled = true;
        GameWindowStyle.AddWindowChrome(this,
            initialSection == BestiarySection.Achievements ? "Achievements" : "Discovery Journal",
            close, new ColorTransform(0.42f, 0.58f, 0.76f));
        AddChild(_tabs);
        AddChild(_summary);
        AddChild(_filters);
        AddChild(_list);
        AddChild(_details);

        // OnChange and OnFrame both push the debounce deadline 180 ms ahead; the typed text is
        // applied only once typing pauses that long.
        _search = new TextInput(new InputConfig
        {
            X = 32, Y = 224, Width = 218, FontSize = 20,
            FontType = FontType.Bold,
            DefaultText = "Search...", MaxCharacters = 60, OutlineThickness = 1,
            OnFocus = () => { Map.GameSprite?.UserInput.ClearMovement(); UserInput.SetManualFocus(false); },
            OnUnfocus = () => UserInput.SetManualFocus(true),
            OnChange = () => _searchAt = Environment.TickCount64 + 180
        });
        AddChild(_search);
        _count = MenuUi.Text(this, "", 278, 196, 18, 0xAEB1B8, UiAnchor.TopLeft,
            970);
        // Achievements has no tab row, so the summary, filters, list, search box and counter are
        // moved up to close the gap.
        if (initialSection == BestiarySection.Achievements)
        {
            // The window is opened directly at Achievements, not switched from Bestiary.
            _summary.Y = -56;
            _filters.Y = -56;
            _list.Y = _search.Y = 168;
            _count.Y = 140;
        }
        // The overlay is the last child added, after the list and details.
        AddChild(_overlay);
        AddEventListener(Event.EnterFrame, OnFrame);
        AddEventListener(Event.RemovedFromStage, DisposeInputs);
        // Marked as already requested, so EnsureData will not request bestiary status again for
        // this window; the album is likewise marked unless the window opened on Achievements,
        // leaving it for EnsureData to request when it is first needed.
        _bestiaryRequested = true;
        _albumRequested = initialSection != BestiarySection.Achievements;
        RefreshTabs();
        RefreshSidebar();
        Refresh();
    }

    /// <summary>
    /// Runs when the window leaves the stage: unfocusing restores manual focus through the box's
    /// OnUnfocus, and any open dropdown or item dialog is dropped.
    /// </summary>
    public void DisposeInputs()
    {
        _search.UnFocus();
        Clear(_overlay);
    }
    public void Layout(int width, int height) =>
        GameWindowStyle.LayoutCentered(this, width, height);

    /// <summary>
    /// Requests each status at most once per window, skipped while offline; the album is only
    /// needed outside Achievements.
    /// </summary>
    private void EnsureData()
    {
        if (_offline) return;
        if (!_bestiaryRequested)
        {
            _bestiaryRequested = true;
            BestiaryState.RequestStatus();
        }
        if (_section != BestiarySection.Achievements && !_albumRequested)
        {
            _albumRequested = true;
            ItemAlbumState.RequestStatus();
        }
    }

    /// <summary>
    /// Switching is refused into or out of Achievements, so a window opened there stays there and
    /// vice versa.
    /// </summary>
    public void SelectTab(BestiarySection section)
    {
        if (section == BestiarySection.Achievements ||
            _section == BestiarySection.Achievements) return;
        if (_section == section) return;
        // Saves the outgoing section's scroll offset and live search text; the default placeholder
        // counts as an empty search.
        Filter.Offset = _list.Offset;
        Filter.Search = _search.IsDefaultText ? "" : _search.Text;
        _search.UnFocus();
        _section = section;
        // Loads the incoming section's saved search and marks it observed, so OnFrame does not
        // treat it as a new edit.
        _search.SetText(Filter.Search);
        _observedSearch = Filter.Search;
        _searchAt = 0;
        EnsureData();
        // Closes any open dropdown or item dialog, since it belonged to the previous section.
        Clear(_overlay);
        RefreshTabs();
        RefreshSidebar();
        Refresh(true);
        // Applied after Refresh(true) has rebuilt the rows, so the restored scroll position lands
        // on the new row set.
        _list.SetOffset(Filter.Offset);
    }

    /// <summary>
    /// Redraws the Creatures and Items tab buttons at 230-pixel spacing and highlights the active
    /// one; Achievements shows no tabs.
    /// </summary>
    private void RefreshTabs()
    {
        // The journal is scoped to where it was opened (Bestiary or Achievements).
        Clear(_tabs);
        if (_section == BestiarySection.Achievements) return;
        BestiarySection[] tabs =
        [
            BestiarySection.Bestiary,
            BestiarySection.ItemAlbum
        ];
        for (var i = 0; i < tabs.Length; i++)
        {
            var tabSection = tabs[i];
            var tab = new CodexButton(tabSection == BestiarySection.ItemAlbum ? "Items" : "Creatures",
                220, 40, () => SelectTab(tabSection), 20) { X = 32 + i * 230, Y = 88 };
            tab.SetSelected(_section == tabSection);
            _tabs.AddChild(tab);
        }
    }

    // Debounces search input and refreshes when the underlying data changes.
    private void OnFrame()
    {
        // The placeholder text counts as an empty search.
        var search = _search.IsDefaultText ? "" : _search.Text;
        // Also catches text changes made without OnChange, such as SetText in SelectTab and the
        // reset button.
        if (search != _observedSearch)
        {
            _observedSearch = search;
            _searchAt = Environment.TickCount64 + 180;
        }
        // Example: a keystroke at tick 1000 sets the deadline to 1180, another at 1100 moves it to
        // 1280, and the filter applies on the first frame at or after 1280.
        if (_searchAt > 0 && Environment.TickCount64 >= _searchAt)
        {
            _searchAt = 0;
            Filter.Search = search;
            Refresh(true);
        }
        // A data change redraws without reset, so the list keeps its scroll position; Refresh then
        // records the new versions.
        if (_bestiaryVersion != BestiaryState.Version ||
            _albumVersion != ItemAlbumState.Version)
        {
            RefreshSidebar();
            Refresh();
        }
        // The auto-dismantle label's text is a callback, so RefreshText re-reads the current
        // blocked state after a server reply.
        if (_autoDismantleVersion != AutoDismantleState.Version)
        {
            _autoDismantleVersion = AutoDismantleState.Version;
            _autoDismantle?.RefreshText();
        }
    }

    /// <summary>
    /// Adds a label plus a button showing the current value; clicking the button opens a dropdown
    /// placed just below it.
    /// </summary>
    private void FilterButton(string title, string value, int y, IEnumerable<string> options,
        Action<string> set)
    {
        MenuUi.Text(_filters, title, 32, y, 17, 0xAEB1B8);
        // The options are enumerated only when clicked, so a lazy query such as the rarity list
        // reflects the entries present at that moment.
        _filters.AddChild(new CodexButton(value + "  v", 218, 32,
            () => OpenChoices(options.ToArray(), y + 22, value, set), 19) { X = 32, Y = y + 20 });
    }

    /// <summary>
    /// Builds a dropdown in _overlay, replacing any open one, with a click-away blocker behind a
    /// scrollable list of choices.
    /// </summary>
    private void OpenChoices(string[] options, int y, string current, Action<string> set)
    {
        Clear(_overlay);
        var blocker = MenuUi.Rect(_overlay, 0, 76, 1280, 644, 0);
        blocker.Alpha = 0.12f;
        blocker.MouseEnabled = true;
        // Clicking away from an open menu closes it without changing any filter.
        blocker.AddEventListener(MouseEvent.LeftDown, () => Clear(_overlay));
        // Caps the top at 432 so the 248-pixel menu ends by 680, inside the window.
        y = Math.Min(y, 432);
        MenuUi.Rect(_overlay, 30, y, 240, 248, 0x1C2026);
        var list = new CodexScrollList(34, y + 4, 234, 240);
        _overlay.AddChild(list);
        // One column of 32-pixel rows; choosing a value stores it through set, closes the menu,
        // redraws the sidebar so the button shows the new value, and resets the list.
        list.SetRows(options.Length, 1, 32, (parent, index, width) =>
        {
            var value = options[index];
            var button = new CodexButton(value, width, 30, () =>
            {
                set(value);
                Clear(_overlay);
                RefreshSidebar();
                Refresh(true);
            }, 14);
            button.SetSelected(current == value);
            parent.AddChild(button);
        }, false);
    }

    /// <summary>
    /// Rebuilds the sidebar for the current section; it must run after any change to Filter so the
    /// button labels match.
    /// </summary>
    private void RefreshSidebar()
    {
        Clear(_filters);
        MenuUi.Text(_filters, "FIND AN ENTRY", 32, 190, 18, 0x92BEDD);
        if (_section == BestiarySection.Achievements)
        {
            FilterButton("PROGRESS", Filter.Status, 276,
                ["All", "Completed", "In progress"], v => Filter.Status = v);
            FilterButton("SORT BY", Filter.Sort, 345, ["Name", "Progress"],
                v => Filter.Sort = v);
        }
        else if (_section == BestiarySection.ItemAlbum)
        {
            FilterButton("ITEM TYPE", Filter.Type, 276, Types.Select(t => t.Name), v => Filter.Type = v);
            // Rarity choices come from discovered entries only, blank values dropped,
            // de-duplicated and sorted, always led by "All".
            FilterButton("RARITY", Filter.Rarity, 345,
                new[] { "All" }.Concat(ItemAlbumState.Entries.Where(i => i.Discovered).Select(i => i.Rarity)
                    .Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().OrderBy(r => r)), v => Filter.Rarity = v);
            FilterButton("SORT BY", Filter.Sort, 414, ["Name", "Tier", "Rarity"], v => Filter.Sort = v);
        }
        else
        {
            // Family choices are the distinct families of discovered creatures, sorted, led by
            // "All".
            FilterButton("FAMILY", Filter.Family, 276,
                new[] { "All" }.Concat(BestiaryState.Entries.Where(c => c.Discovered).Select(c => c.Family)
                    .Distinct().OrderBy(f => f)), v => Filter.Family = v);
            FilterButton("ENEMY TYPE", Filter.Type, 345, ["All", "Bosses", "Regular enemies"],
                v => Filter.Type = v);
            FilterButton("SORT BY", Filter.Sort, 414, ["Name", "Defeats", "HP"], v => Filter.Sort = v);
        }
        // Reset swaps in a fresh Filters for this section only, clears the search box and cancels
        // any pending debounce.
        _filters.AddChild(new CodexButton("Reset filters", 218, 32, () =>
        {
            _settings[_section] = new Filters();
            _search.SetText("");
            _searchAt = 0;
            RefreshSidebar();
            Refresh(true);
        }, 18) { X = 32, Y = 522 });
    }

    /// <summary>
    /// An empty or whitespace filter matches everything; otherwise it is a case-insensitive
    /// substring test on null-safe text.
    /// </summary>
    private bool Search(string? text) => string.IsNullOrWhiteSpace(Filter.Search) ||
                                         (text ?? "").Contains(Filter.Search, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Redraws the summary, filters and sorts the current section's source, and hands the rows to
    /// the list; reset is passed to SetRows and is true after user filter changes but false for
    /// data updates.
    /// </summary>
    private void Refresh(bool reset = false)
    {
        // Recording the versions here stops OnFrame from calling Refresh again for the same data.
        _bestiaryVersion = BestiaryState.Version;
        _albumVersion = ItemAlbumState.Version;
        Clear(_summary);
        MenuUi.Rect(_summary, 32, 146, 1216, 1, 0x505862);
        var status = BestiaryState.Status;
        var itemStatus = ItemAlbumState.Status;
        if (_section == BestiarySection.Achievements)
        {
            MenuUi.Text(_summary,
                $"ACHIEVEMENT POINTS   {status.AchievementPoints:N0}     |     " +
                $"{status.Achievements.Count(a => a.Completed):N0} / {status.Achievements.Length:N0} complete",
                32, 156, 18, 0xA7BECC, UiAnchor.TopLeft, 1216);
        }
        else
        {
            MenuUi.Text(_summary,
                $"CREATURES   {status.DiscoveredSpecies:N0} / {status.TotalSpecies:N0}     |     " +
                $"ITEMS   {itemStatus.DiscoveredItems:N0} / {itemStatus.TotalItems:N0}", 32, 154, 18, 0xA7BECC, UiAnchor.TopLeft, 1216);
            MenuUi.Rect(_summary, 32, 184, 584, 5, 0x303842);
            // Example: 3 of 8 species gives round(584 * 3 / 8) = 219 pixels; a zero total draws
            // width 0 and counts above the total are clamped to the full bar.
            MenuUi.Rect(_summary, 32, 184, ProgressWidth(status.DiscoveredSpecies, status.TotalSpecies), 5, 0x72B8A2);
            MenuUi.Rect(_summary, 632, 184, 616, 5, 0x303842);
            MenuUi.Rect(_summary, 632, 184, ProgressWidth(itemStatus.DiscoveredItems, itemStatus.TotalItems, 616), 5, 0xD8AE68);
        }
        var count = 0;
        bool loading;
        string? error;
        if (_section is BestiarySection.Bestiary)
        {
            // The search runs over name, family and location joined by spaces; both family values
            // pass through Family, so a filter of "Pirates" matches a creature listed as
            // "Corsair".
            var matches = BestiaryState.Entries.Where(c => c.Discovered && Search(c.Name + " " + c.Family +
                     " " + c.Location) && (Filter.Family == "All" || Family(c.Family) == Family(Filter.Family)) &&
                     (Filter.Type == "All" || (Filter.Type == "Bosses" ? c.Boss : !c.Boss)));
            // Defeats and HP sort high to low, Name sorts A to Z; any other Sort value falls back
            // to Name.
            _entries = (Filter.Sort == "Defeats" ? matches.OrderByDescending(c => c.Defeated)
                : Filter.Sort == "HP" ? matches.OrderByDescending(c => c.MaxHp)
                : matches.OrderBy(c => c.Name)).ToArray();
            count = _entries.Length;
            loading = BestiaryState.Loading;
            error = status.Error;
            // Two columns of 144-pixel rows, each drawing a 132-pixel card.
            _list.SetRows(count, 2, 144, (parent, index, width) =>
            {
                _content = parent;
                AddCreatureCard(_entries[index], 0, 0, width, 132);
            }, reset);
            // An open detail panel is redrawn from the fresh data so it does not show stale
            // numbers.
            if (_details.NumChildren > 0 && _selected.HasValue)
                RefreshDetails();
        }
        else if (_section == BestiarySection.Achievements)
        {
            var matches = status.Achievements.Where(c => Search(c.Name + " " + c.Description) &&
                (Filter.Status == "All" || (Filter.Status == "Completed" ? c.Completed : !c.Completed)));
            // Progress sorts by the share of the target reached, capped at 1, with a zero target
            // counting as 0. Example: 5 of 10 ranks after 12 of 10, which ties with any other
            // finished one.
            var entries = (Filter.Sort == "Progress"
                ? matches.OrderByDescending(c => c.Target == 0 ? 0 : Math.Min(1, (double)c.Progress / c.Target))
                : matches.OrderBy(c => c.Name)).ToArray();
            count = entries.Length;
            loading = BestiaryState.Loading;
            error = status.Error;
            _list.SetRows(count, 2, 144, (parent, index, width) =>
            {
                _content = parent;
                AddAchievementCard(entries[index], 0, 0, width, 132);
            }, reset);
        }
        else
        {
            // A type name missing from the table yields the default tuple, value 0, which disables
            // the type filter.
            var type = Types.FirstOrDefault(t => t.Name == Filter.Type).Value;
            // Items must be discovered and visible to the active item pool; rarity compares
            // ignoring case.
            var matches = ItemAlbumState.Entries.Where(i =>
                    i.Discovered && ActiveItemPool.IsVisible(i.ObjectType) &&
                    Search(i.Name + " " + i.Description) && (type == 0 || i.SlotType == type) &&
                    (Filter.Rarity == "All" || string.Equals(i.Rarity, Filter.Rarity, StringComparison.OrdinalIgnoreCase)));
            // Tier sorts low to high, Rarity sorts by its text alphabetically, everything else by
            // name.
            var discovered = (Filter.Sort == "Tier" ? matches.OrderBy(i => i.Tier)
                : Filter.Sort == "Rarity" ? matches.OrderBy(i => i.Rarity)
                : matches.OrderBy(i => i.Name)).ToArray();
            count = discovered.Length;
            loading = ItemAlbumState.Loading;
            error = itemStatus.Error;
            _list.SetRows(count, 2, 144, (parent, index, width) =>
            {
                _content = parent;
                AddItemAlbumCard(discovered[index], 0, 0, width, 132);
            }, reset);
        }
        // The counter shows, in priority order, an error, a loading notice, the match count, then
        // an empty-state message.
        _count.SetText(!string.IsNullOrEmpty(error) ? error
            : loading ? "Loading discoveries..."
            : count > 0 ? $"{count:N0} {(_section == BestiarySection.Achievements ? "achievements" : "discovered entries")}"
            : _section == BestiarySection.Achievements ? "No matching achievements." : "Nothing discovered here yet.");
    }

    /// <summary>
    /// Opens the creature list filtered to one family with every other filter and the search
    /// cleared.
    /// </summary>
    public void OpenForFamily(string family)
    {
        SelectTab(BestiarySection.Bestiary);
        // Replaces the Filters object, so the offset SelectTab restored is discarded and
        // Refresh(true) starts from a reset list.
        _settings[_section] = new Filters { Family = family };
        _search.SetText("");
        RefreshSidebar();
        Refresh(true);
    }

    /// <summary>
    /// Maps some family names to other display names before comparison; unknown names pass through,
    /// so the family filter matches through the same mapping on both sides.
    /// </summary>
    private static string Family(string f) => f switch
    {
        "Pirates" => "Corsair",
        "Undead" => "Necrotic",
        "Sprites" => "Wildbound",
        "Dragons" => "Draconic",
        "Tiered" => "Realm",
        _ => f
    };

    // Full-width discovery progress represents 100% of the selected total.
    private static int ProgressWidth(int discovered, int total, int width = 584) =>
        total > 0 ? Math.Clamp((int)Math.Round(width * discovered / (double)total), 0, width) : 0;

    /// <summary>
    /// Album cards open the dialog through this overload using the entry's object type.
    /// </summary>
    private void ShowItem(ItemAlbumEntry entry)
        => ShowItem(entry.ObjectType);

    /// <summary>
    /// Shows the item's tooltip centered in _overlay with a dimmed backdrop that closes on click,
    /// plus Close and auto-dismantle buttons. Items the active pool does not allow open nothing.
    /// </summary>
    private void ShowItem(ushort type)
    {
        var item = ObjectLibrary.GetItem(type);
        if (!ActiveItemPool.IsAllowed(item)) return;
        Clear(_overlay);
        var dim = MenuUi.Rect(_overlay, 12, 76, 1256, 628, 0);
        dim.Alpha = 0.8f;
        dim.MouseEnabled = true;
        dim.AddEventListener(MouseEvent.LeftDown, () => Clear(_overlay));
        var tooltip = new EquipmentToolTip(item, null, null, false, null, false, false,
            true);
        // Keep the centered dialog within the window; taller tooltips scroll
        // within the same backing panel.
        var height = Math.Min(500, tooltip.ToolHeight + 8);
        // Example: a 200-pixel dialog starts at (720 - 252) / 2 = 234; at the 500-pixel cap the
        // formula gives 84, raised to the 146 minimum.
        var top = Math.Max(146, (720 - height - 52) / 2);
        var panel = new CodexScrollList(420, top, 438, height);
        _overlay.AddChild(panel);
        // A single row as tall as the tooltip, so content taller than the 500-pixel panel scrolls
        // inside it.
        panel.SetRows(1, 1, tooltip.ToolHeight + 8, (parent, _, _) =>
        {
            // The one tooltip instance is detached before being added, in case the row is built
            // again.
            tooltip.Parent?.RemoveChild(tooltip);
            parent.AddChild(tooltip);
        }, false);
        _overlay.AddChild(new CodexButton("Close details", 220, 36, () => Clear(_overlay), 18)
        {
            X = 530,
            Y = top + height + 12
        });
        // The server keeps the auto-dismantle list; the label follows its replies.
        AutoDismantleState.RequestStatusOnce();
        // The button's label is read from AutoDismantleState each time it refreshes, and clicking
        // toggles the item's state.
        _autoDismantle = new GameWindowButton(() => AutoDismantleState.IsBlocked(item.ObjectId)
            ? "Auto-dismantle: ON" : "Auto-dismantle: OFF", 220, 36, () => AutoDismantleState.Toggle(item.ObjectId), 18,
            0x849DB7, 0xA1C4E6, 0x627A91) { X = 760, Y = top + height + 12 };
        _overlay.AddChild(_autoDismantle);
    }

    /// <summary>Test-only: apply an equipment filter without depending on layout-dependent menu clicks.</summary>
    public void PreviewFilter(string type, string rarity)
    {
        // Sets the filters directly, then rebuilds the sidebar and list as a menu choice would.
        Filter.Type = type;
        Filter.Rarity = rarity;
        RefreshSidebar();
        Refresh(true);
    }

    public void PreviewSearch(string search)
    {
        // Marking the text as observed and clearing the deadline applies the search at once, with
        // no debounce.
        Filter.Search = _observedSearch = search;
        _search.SetText(search);
        _searchAt = 0;
        Refresh(true);
    }

    /// <summary>Test-only: page through the filtered album without pointer interaction.</summary>
    public void PreviewBottom()
    {
        // Scrolls the main list to its maximum offset.
        _list.SetOffset(_list.MaxOffset);
    }

    /// <summary>Test-only: open the existing bestiary details view for a discovered creature.</summary>
    public void PreviewCreature(ushort type) => SelectCreature(type);

    /// <summary>Test-only: the number of currently virtualized rows.</summary>
    public int VisibleEntryCount => _list.RenderedCount;

    /// <summary>Test-only: rows matching the filters before virtualization.</summary>
    public int MatchingEntryCount => _list.EntryCount;

    /// <summary>Test-only: equipment drops in the currently selected creature.</summary>
    public int DiscoveredEquipmentCount => _drops?.EntryCount ?? 0;

    /// <summary>
    /// A slot missing from Types gives a default tuple whose Name is null, so the fallback label is
    /// used.
    /// </summary>
    private static string TypeName(int slot) => Types.FirstOrDefault(t => t.Value == slot).Name ?? "Equipment";

    /// <summary>
    /// Draws a creature card into _content: icon, name, family, stat lines, location and kill
    /// counts; bosses get a side accent and different text colors. A near-transparent full-card
    /// rectangle on top takes the click that opens the details.
    /// </summary>
    private void AddCreatureCard(BestiaryCreature creature, int x, int y, int width, int height)
    {
        GameWindowStyle.AddPanelFrame(_content, x, y, width, height, PanelTint);
        if (creature.Boss) MenuUi.Rect(_content, x + 2, y + 2, 3, height - 4, 0xD8AE68);
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(creature.ObjectType), X = x + 12, Y = y + 18,
            Width = 68, Height = 68, OutlineEnabled = true, GlowEnabled = false,
            OutlineThickness = 1, OutlineColor = 0
        });
        _content.AddChild(icon);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = creature.Name, X = x + 92, Y = y + 12, FontSize = 20,
            FontType = FontType.Bold, Color = creature.Boss ? 0xFFE36AU : 0xFFFFFF, OutlineThickness = 1,
            MaxWidth = width - 106
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = creature.Boss ? creature.Family + "  |  BOSS" : creature.Family,
            X = x + 92, Y = y + 35, FontSize = 14, FontType = FontType.Bold,
            Color = creature.Boss ? 0xFFB477U : 0x91C99A, OutlineThickness = 1,
            MaxWidth = width - 106
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"HP {Format((ulong)creature.MaxHp)}   DEF {creature.Defense}   XP {Format((ulong)creature.BaseXp)}",
            X = x + 92, Y = y + 56, FontSize = 14, FontType = FontType.Bold,
            Color = 0xD8DADF, OutlineThickness = 1, MaxWidth = width - 106
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"DMG {creature.MaxDamage}   LV {creature.Level}",
            X = x + 92, Y = y + 75, FontSize = 14, FontType = FontType.Bold, Color = 0xBFC3CA, OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = creature.Location, X = x + 14, Y = y + 96, FontSize = 14, FontType = FontType.Bold, Color = 0x8FA9C4, OutlineThickness = 1, MaxWidth = width - 28
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = "Defeated " + Format(creature.Defeated) + "  |  Final blows " + Format(creature.KillingBlows),
            X = x + 14, Y = y + 115, FontSize = 14, FontType = FontType.Bold,
            Color = 0xAEB2B9, OutlineThickness = 1, MaxWidth = width - 28
        }));
        // Alpha 0.001 keeps the hit area effectively invisible while it still receives mouse
        // events.
        var hit = MenuUi.Rect(_content, x, y, width, height, 0xFFFFFF);
        hit.Alpha = 0.001f;
        hit.MouseEnabled = true;
        hit.AddEventListener(MouseEvent.LeftClick, () => SelectCreature(creature.ObjectType));
    }

    /// <summary>
    /// Only discovered creatures can be selected; any open item dialog or menu is closed first.
    /// </summary>
    private void SelectCreature(ushort type)
    {
        if (!BestiaryState.Entries.Any(c => c.Discovered && c.ObjectType == type))
            return;
        _selected = type;
        Clear(_overlay);
        RefreshDetails();
    }

    /// <summary>
    /// Rebuilds the detail panel for _selected from current data; if the creature is no longer
    /// discovered, the panel stays empty.
    /// </summary>
    private void RefreshDetails()
    {
        Clear(_details);
        _drops = null;
        // The lambda compares against _selected as it is now, so a redraw follows the latest
        // selection.
        var c = BestiaryState.Entries.FirstOrDefault(e => e.Discovered && e.ObjectType == _selected);
        if (c == null) return;
        var dim = MenuUi.Rect(_details, 12, 76, 1256, 628, 0);
        dim.Alpha = 0.72f;
        dim.MouseEnabled = true;
        dim.AddEventListener(MouseEvent.LeftDown, ClearDetails);
        GameWindowStyle.AddPanelFrame(_details, 174, 92, 932, 592, PanelTint);
        MenuUi.Rect(_details, 198, 116, 124, 124, 0x141B20);
        AddIcon(_details, c.ObjectType, 212, 130, 96);
        var family = MenuUi.Text(_details, c.Boss
            ? c.Family.ToUpperInvariant() + " / BOSS"
            : c.Family.ToUpperInvariant(), 348, 118, 16,
            c.Boss ? 0xD8AE68U : 0x8FBBCD, UiAnchor.TopLeft, 724);
        // The family label opens the journal on that family.
        family.MouseEnabled = true;
        family.AddEventListener(MouseEvent.LeftClick, () => Map.GameSprite?.OpenWikiForFamily(c.Family));
        MenuUi.Text(_details, c.Name, 348, 151, 32, 0xF1E7CD, UiAnchor.TopLeft, 724);
        MenuUi.Text(_details, c.Location, 348, 197, 18, 0x9CAEB8, UiAnchor.TopLeft, 724);
        MenuUi.Rect(_details, 198, 262, 884, 1, 0x3E4A52);
        DetailStat("HEALTH", Format((ulong)c.MaxHp), 198, 280);
        DetailStat("DEFENSE", c.Defense.ToString(), 418, 280);
        DetailStat("DAMAGE", c.MaxDamage.ToString(), 638, 280);
        DetailStat("EXPERIENCE", Format((ulong)c.BaseXp), 858, 280);
        MenuUi.Text(_details, "Defeated  " + Format(c.Defeated) + "     /     Final blows  " +
            Format(c.KillingBlows), 198, 343, 17, 0x9CAEB8, UiAnchor.TopLeft, 884);
        MenuUi.Rect(_details, 198, 380, 884, 1, 0x3E4A52);
        MenuUi.Text(_details, "EQUIPMENT FOUND FROM THIS CREATURE", 198, 396, 17, 0xD8C396);
        // Drops are de-duplicated by object type, kept only when they are visible, non-consumable
        // equipment, and sorted by display name; a null drop list counts as empty.
        var items = (c.Drops ?? [])
            .Distinct()
            .Select(ObjectLibrary.GetItem)
            .Where(i => ActiveItemPool.IsEquipment(i) && ActiveItemPool.IsVisible(i.ObjectType) && !i.Consumable)
            .OrderBy(i => i.DisplayName).ToArray();
        // Stored in _drops so DiscoveredEquipmentCount reports its entry count.
        _drops = new CodexScrollList(198, 430, 884, 184);
        _details.AddChild(_drops);
        // Three columns of 78-pixel rows; each row highlights on hover and opens the item dialog
        // on click.
        _drops.SetRows(items.Length, 3, 78, (parent, index, width) =>
        {
            var item = items[index];
            var itemHit = MenuUi.Rect(parent, 0, 0, width, 68, 0x273138);
            itemHit.MouseEnabled = true;
            AddIcon(parent, item.ObjectType, 10, 10, 44);
            MenuUi.Text(parent, item.DisplayName, 62, 12, 17, ItemRarityColor(item.Rarity), UiAnchor.TopLeft, width - 72);
            // Non-negative tiers read as "T" plus the number; negative ones read "UT".
            MenuUi.Text(parent, item.Tier >= 0 ? "T" + item.Tier : "UT", 62, 38, 15, 0x9CAEB8);
            itemHit.AddEventListener(MouseEvent.MouseOver, () => itemHit.Alpha = 0.75f);
            itemHit.AddEventListener(MouseEvent.MouseOut, () => itemHit.Alpha = 1);
            itemHit.AddEventListener(MouseEvent.LeftClick, () => ShowItem(item.ObjectType));
        }, false);
        // The empty message is drawn beside the empty list rather than as a row.
        if (items.Length == 0)
            MenuUi.Text(_details, "No equipment found from this creature yet.", 198, 458, 19, 0x83949E, UiAnchor.TopLeft, 860);
        _details.AddChild(new CodexButton("Close", 150, 34, ClearDetails, 17) { X = 932, Y = 632 });
    }
    /// <summary>
    /// Closes the panel and clears _drops, so DiscoveredEquipmentCount drops to 0.
    /// </summary>
    private void ClearDetails() { Clear(_details); _drops = null; }

    /// <summary>
    /// Draws a stat title with its value 23 pixels below.
    /// </summary>
    private void DetailStat(string title, string value, int x, int y)
    {
        MenuUi.Text(_details, title, x, y, 14, 0x829BA9);
        MenuUi.Text(_details, value, x, y + 23, 23, 0xE0E7EC);
    }

    /// <summary>
    /// Adds a square object icon from the game atlas at the given position and size.
    /// </summary>
    private static void AddIcon(Sprite parent, ushort type, int x, int y, int size)
        => parent.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(type), X = x, Y = y, Width = size,
            Height = size, OutlineEnabled = true, GlowEnabled = false,
            OutlineThickness = 1, OutlineColor = 0
        }));

    /// <summary>
    /// Draws an achievement card into _content: status tag, name, description, a progress bar, the
    /// progress numbers, and the points and fame line.
    /// </summary>
    private void AddAchievementCard(BestiaryAchievement achievement, int x, int y, int width, int height)
    {
        GameWindowStyle.AddPanelFrame(_content, x, y, width, height, PanelTint);
        // A green accent marks the achievement as complete at a glance.
        if (achievement.Completed) MenuUi.Rect(_content, x + 2, y + 2, 3, height - 4, 0x83CE8D);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = achievement.Completed ? "COMPLETE" : "IN PROGRESS",
            X = x + width - 12, Y = y + 12, FontSize = 14, FontType = FontType.Bold,
            Color = achievement.Completed ? 0x8CFF93U : 0xA8ABB2, Anchor = UiAnchor.TopRight,
            OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = achievement.Name, X = x + 14, Y = y + 12, FontSize = 19,
            FontType = FontType.Bold, Color = achievement.Completed ? 0xFFE36AU : 0xFFFFFF,
            OutlineThickness = 1, MaxWidth = width - 112
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = achievement.Description, X = x + 14, Y = y + 42, FontSize = 16,
            FontType = FontType.Bold, Color = 0xC8CBD1, OutlineThickness = 1,
            MaxWidth = width - 28
        }));

        // Progress is drawn as the share of the target reached, capped at a full bar.
        var ratio = achievement.Target == 0 ? 0f : (float)achievement.Progress / achievement.Target;
        // Example: 3 of 4 gives 0.75; progress past the target clamps to 1, and a zero target is
        // treated as 0.
        var fill = Math.Clamp(ratio, 0f, 1f);
        // The inner fill is two pixels narrower than the 12-pixel track and offset by one, leaving
        // a one-pixel border. Example: a 600-pixel card gives a 572-pixel track, so 0.5 fills 285
        // pixels.
        var barInnerWidth = width - 28;
        _content.AddChild(new ColorRect(new ColorRectConfig
        {
            X = x + 14, Y = y + 91, Width = barInnerWidth, Height = 12, Color = 0x17181B
        }));
        _content.AddChild(new ColorRect(new ColorRectConfig
        {
            X = x + 15, Y = y + 92, Width = Math.Max(0, (int)((barInnerWidth - 2) * fill)), Height = 10,
            Color = achievement.Completed ? 0x4FC85AU : 0x5B7DAE
        }));
        // Shown progress is capped at the target, so 12 of 10 reads "10 / 10".
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = $"{Format(Math.Min(achievement.Progress, achievement.Target))} / {Format(achievement.Target)}",
            X = x + 14, Y = y + 109, FontSize = 14, FontType = FontType.Bold,
            Color = 0xE0E2E6, OutlineThickness = 1
        }));
        // The reward line reads as received or pending depending on RewardClaimed.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = achievement.RewardClaimed
                ? $"{achievement.Points} pts  |  +{achievement.RewardFame} Fame received"
                : $"{achievement.Points} pts  |  Reward +{achievement.RewardFame} Fame",
            X = x + width - 14, Y = y + 109, FontSize = 14, FontType = FontType.Bold,
            Color = achievement.RewardClaimed ? 0x8CFF93U : 0xC9A0FF,
            Anchor = UiAnchor.TopRight, OutlineThickness = 1, MaxWidth = width - 100
        }));
    }

    /// <summary>
    /// Draws an item card into _content: rarity-colored name, slot type, tier line, a shortened
    /// description and a DETAILS button that opens the item dialog.
    /// </summary>
    private void AddItemAlbumCard(ItemAlbumEntry item, int x, int y, int width, int height)
    {
        GameWindowStyle.AddPanelFrame(_content, x, y, width, height, PanelTint);
        var icon = new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(item.ObjectType), X = x + 12, Y = y + 18,
            Width = 64, Height = 64, OutlineEnabled = true, GlowEnabled = false,
            OutlineThickness = 1, OutlineColor = 0
        });
        _content.AddChild(icon);
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = item.Name, X = x + 88, Y = y + 12, FontSize = 20,
            FontType = FontType.Bold, Color = ItemRarityColor(item.Rarity), OutlineThickness = 1,
            MaxWidth = width - 102
        }));
        // Slot labels come from the Types table, with unknown slots labelled "Equipment".
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = TypeName(item.SlotType), X = x + 88, Y = y + 37, FontSize = 14,
            FontType = FontType.Bold, Color = 0x86C9EE, OutlineThickness = 1
        }));
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = ItemTierText(item), X = x + 88, Y = y + 58, FontSize = 14,
            FontType = FontType.Bold, Color = 0xD8DADF, OutlineThickness = 1,
            MaxWidth = width - 102
        }));
        // Descriptions are cut to at most 92 characters for the card.
        _content.AddChild(new SimpleText(new TextConfig
        {
            Text = Shorten(item.Description, 92), X = x + 14, Y = y + 91, FontSize = 14,
            FontType = FontType.Bold, Color = 0xBFC3CA, OutlineThickness = 1,
            MaxWidth = width - 120
        }));
        _content.AddChild(new CodexButton("DETAILS", 82, 28, () => ShowItem(item), 16)
        {
            X = x + width - 96,
            Y = y + 97
        });
    }

    /// <summary>
    /// Formats with group separators and no decimals, e.g. 12345 becomes "12,345" under an English
    /// culture.
    /// </summary>
    private static string Format(ulong value) => value.ToString("N0");

    /// <summary>
    /// Builds the tier line: tier, rarity, and "Soulbound" when set. Example: tier 5 rare gives "T5
    /// |  rare"; a negative tier shows "UT".
    /// </summary>
    private static string ItemTierText(ItemAlbumEntry item)
    {
        var tier = item.Tier >= 0 ? $"T{item.Tier}" : "UT";
        return item.Soulbound ? $"{tier}  |  {item.Rarity}  |  Soulbound" : $"{tier}  |  {item.Rarity}";
    }

    /// <summary>
    /// Rarity names unknown to ItemRarityVisual fall back to 0xFFFFFF.
    /// </summary>
    private static uint ItemRarityColor(string rarity)
        => ItemRarityVisual.TryGet(rarity, out var visual) ? visual.Color : 0xFFFFFF;

    /// <summary>
    /// Joins line breaks into spaces and trims before measuring the length. Text longer than the
    /// limit keeps length - 3 characters plus "...", so a 92 limit yields exactly 92 characters;
    /// null or blank text gets a placeholder sentence.
    /// </summary>
    private static string Shorten(string? value, int length)
    {
        if (string.IsNullOrWhiteSpace(value)) return "No description available.";
        value = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return value.Length > length ? value[..(length - 3)] + "..." : value;
    }

    /// <summary>
    /// A GameWindowButton with this window's default tint, hover and pressed colors, so callers
    /// only pass text, size, action and font size.
    /// </summary>
    private sealed class CodexButton(
        string text, int width, int height, Action action,
        int size, uint tint = 0x849DB7, uint hover = 0xA1C4E6,
        uint pressed = 0x627A91) : GameWindowButton(
        text, width, height, action, size, tint, hover, pressed);

    /// <summary>
    /// Removes children from the front until none remain, emptying a layer before it is redrawn.
    /// </summary>
    private static void Clear(Sprite sprite)
    {
        while (sprite.NumChildren > 0) sprite.RemoveChildAt(0);
    }
}
