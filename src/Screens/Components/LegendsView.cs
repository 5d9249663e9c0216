/*
 * Loads the legends list for a chosen period through AppRequests.GetLegends and draws it under a
 * row of period tabs. The top three entries become podium cards and the rest ranked rows, all
 * inside a clipped, scrollable viewport. Render always rebuilds every child from the current
 * fields, so Load, the response callback, the tab buttons and ResizePanel only change state and
 * call it. A request counter ties each response to the load that asked for it, and stage add and
 * remove events start or cancel loads.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.AppEngine;
using RenlaLio.Assets.Libraries;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Screens.Components.Containers;
using RenlaLio.Ui.Components.Scrollbars;
using RenlaLio.Utils;

namespace RenlaLio.Screens.Components;

/// <summary>
/// Legends panel listing the top characters by fame for a selected period.
/// </summary>
public sealed class LegendsView : Container
{
    private int _viewHeight;
    private readonly Action<LegendEntry> _entrySelected;
    private LegendEntry[] _entries = [];
    private string _error;
    private bool _loading;
    /// <summary>
    /// Bumped for each load and on removal from stage; a response whose captured number no longer
    /// matches is dropped.
    /// </summary>
    private int _request;
    /// <summary>
    /// True once a load has started for _period, so adding the view to the stage again does not
    /// fetch again.
    /// </summary>
    private bool _loaded;
    private string _period = "week";

    public LegendsView(int height, Action<LegendEntry> entrySelected = null) : base(new ContainerConfig { Width = 1160, Height = height })
    {
        _viewHeight = height;
        _entrySelected = entrySelected;
        AddEventListener<Event>(Event.AddedToStage, () =>
        {
            if (!_loaded) Load(_period);
        });
        AddEventListener<Event>(Event.RemovedFromStage, () =>
        {
            // Invalidates any response still on the way; if one was pending, _loaded is cleared so
            // the next AddedToStage fetches again instead of showing a list that never arrived.
            ++_request;
            if (_loading) _loaded = false;
            _loading = false;
        });
    }

    public void ResizePanel(int height)
    {
        _viewHeight = height;
        Render();
    }

    private void Load(string period, bool force = false)
    {
        // Skips a reload of the loaded period unless forced, and skips even a forced one while a
        // fetch is running. A different period always loads, and the older response is then
        // dropped by the request check.
        if (_loaded && _period == period && !(force && !_loading)) return;
        GlobalData.Remove<AppRequestFailedFlag>();
        _period = period;
        _loaded = true;
        _loading = true;
        _error = null;
        _entries = [];
        var request = ++_request;
        Render();

        AddEventListener(AppRequests.GetLegends(period), result =>
        {
            // A response from a superseded or cancelled load is ignored.
            if (request != _request) return;
            _loading = false;
            _error = result.Item1.Success ? null : result.Item1.Message;
            _entries = result.Item2;
            Render();
        });
    }

    private void Render()
    {
        RemoveChildren();
        // Tabs are 180 wide starting at X 310, so the three span 310 to 850, centred in the 1160
        // wide panel.
        var periods = new[] { "week", "month", "all" };
        var labels = new[] { "Week", "Month", "All Time" };
        for (var i = 0; i < periods.Length; i++)
        {
            var period = periods[i];
            var tab = AddChild(new MenuTabButton(labels[i], 180, () => Load(period), true)
            {
                X = 310 + i * 180, Y = 0
            });
            tab.SetSelected(_period == period);
        }

        // The viewport starts below the tab row at Y 62 and is never shorter than 120.
        var viewportHeight = Math.Max(120, _viewHeight - 62);
        var viewport = AddChild(new Container(new ContainerConfig
        {
            Y = 62, Width = 1160, Height = viewportHeight, EnableClip = true
        }));
        var list = viewport.AddChild(new Container());
        for (var i = 0; i < Math.Min(3, _entries.Length); i++) list.AddChild(CreatePodiumPlace(_entries[i], i + 1));
        for (var i = 3; i < _entries.Length; i++) list.AddChild(CreateRow(_entries[i], i + 1, 258 + (i - 3) * 76));

        var rowCount = Math.Max(0, _entries.Length - 3);
        // Content height is 0 for an empty list and 246, the podium card height, for one to three
        // entries; otherwise it is 258 plus 76 per row. For 10 entries that gives 258 + 7 * 76 =
        // 790, so a 500 high viewport gets a scrollbar.
        var totalHeight = _entries.Length == 0 ? 0 : rowCount == 0 ? 246 : 258 + rowCount * 76;
        if (totalHeight > viewportHeight)
        {
            viewport.AddChild(new VerticalScrollBar(viewport, new VerticalScrollBarConfig
            {
                ShowChrome = false, X = 1148, Width = 14, Height = viewportHeight,
                TotalContentHeight = totalHeight, VisibleContentHeight = viewportHeight, ScrollStep = 76,
                OnValueChanged = value => list.Y = -value
            }));
        }

        // The message and button appear only while loading, after an error, or when the list came
        // back empty.
        if (!_loading && _error == null && _entries.Length != 0) return;
        var message = _loading ? "Loading legends..." : _error ?? "No legends for this period yet.";
        MenuUi.Text(viewport, message, 575, 90, 26, anchor: UiAnchor.Center, maxWidth: 1080);
        if (_error == null) return;
        // Retry forces a reload of the same period, which the guard in Load allows because the
        // failed load is no longer running.
        viewport.AddChild(new TitleMenuButton("Retry", 160, 48, 24, () => Load(_period, true), true, UiAnchor.Center) { X = 495, Y = 146 });
    }

    /// <summary>
    /// Builds one clickable row for rank 4 and below, with rank, portrait, name, up to four
    /// equipment icons and fame, and hover highlighting of its edges and fill.
    /// </summary>
    private Sprite CreateRow(LegendEntry entry, int rank, int y)
    {
        const int width = 1115, height = 68;
        var row = new Container(new ContainerConfig { X = 15, Y = y, Width = width, Height = height });
        row.MouseEnabled = true;
        row.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => OpenDetails(entry));
        var edges = AddCardEdges(row, 0, 0, width, height);
        var background = MenuUi.Rect(row, 1, 1, width - 2, height - 2, 0);
        background.Alpha = MenuUi.TranslucentSurfaceAlpha;
        MenuUi.Rect(row, 1, 1, width - 2, 3, MenuUi.Accent);
        MenuUi.Rect(row, 78, 12, 1, 44, 0x3B3D43);
        MenuUi.Rect(row, width - 170, 12, 1, 44, 0x3B3D43);
        row.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
        {
            foreach (var edge in edges) edge.SetColor(0xD13B35);
            background.SetColor(0x151515);
        });
        row.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () =>
        {
            foreach (var edge in edges) edge.SetColor(0x3A3C42);
            background.SetColor(0);
        });
        MenuUi.Text(row, rank.ToString(), 41, 34, 27, 0xD2D4DA, UiAnchor.Center, 60);
        row.AddChild(CharacterPortraits.Create(entry.Character, 50, 112, 34, UiAnchor.Center));
        MenuUi.Text(row, entry.Name, 154, 34, 25, anchor: UiAnchor.LeftCenter, maxWidth: 330);
        for (var i = 0; i < 4; ++i)
        {
            // Missing slots and item types of 0 or below are skipped, leaving their 62 wide column
            // empty.
            var item = i < entry.Character.Equipment.Length ? entry.Character.Equipment[i] : -1;
            if (item <= 0) continue;
            var x = 610 + i * 62;
            row.AddChild(new ObjectRect(new ObjectRectConfig
            {
                Texture = TextureHelper.FromGameAtlas((ushort)item), X = x, Y = 31,
                Width = 38, Height = 38, Anchor = UiAnchor.Center,
                OutlineEnabled = true, GlowEnabled = false
            }));
            if (!ObjectLibrary.TypeToItem.TryGetValue((ushort)item, out var itemDesc)) continue;
            var tier = itemDesc.Tier;
            MenuUi.Text(row, tier >= 0 ? $"T{tier}" : "UT", x + 10, 54, 12, anchor: UiAnchor.Center);
        }
        MenuUi.Text(row, entry.Character.CurrentFame.ToString("N0"), width - 33, 21, 27, anchor: UiAnchor.RightCenter, maxWidth: 190);
        MenuUi.Text(row, "FAME", width - 33, 48, 13, 0xF2B233, UiAnchor.RightCenter);
        return row;
    }

    /// <summary>
    /// A selection callback passed to the constructor takes precedence. Otherwise the graveyard
    /// details overlay opens, labelled with the object's ObjectId, or with the word Character when
    /// its type is not in the library.
    /// </summary>
    private void OpenDetails(LegendEntry entry)
    {
        if (_entrySelected != null)
        {
            _entrySelected(entry);
            return;
        }

        var displayId = ObjectLibrary.TypeToObjectProps.TryGetValue(entry.Character.ObjectType, out var props)
            ? props.ObjectId : "Character";
        OverlayManager.Set(new GraveyardDetailsContainer(entry.Character, displayId, entry.Name));
    }

    /// <summary>
    /// Rank 1 is drawn tallest in the middle, rank 2 on the left and any other rank on the right.
    /// Each card is 246 high, and the body offsets give bottoms of 100 + 140, 118 + 122 and 134 +
    /// 106, all 240, so the bodies line up at their base.
    /// </summary>
    private Sprite CreatePodiumPlace(LegendEntry entry, int rank)
    {
        var (accent, x, y, height) = rank switch
        {
            1 => (0xE7C85Au, 420, 100, 140),
            2 => (0xC7CDD6u, 80, 118, 122),
            _ => (0xC17A45u, 760, 134, 106)
        };
        const int width = 320;
        var card = new Container(new ContainerConfig { X = x, Y = 0, Width = width, Height = 246 });
        card.MouseEnabled = true;
        var edges = AddCardEdges(card, 0, y, width, height);
        var background = MenuUi.Rect(card, 1, y + 1, width - 2, height - 2, 0);
        background.Alpha = MenuUi.TranslucentSurfaceAlpha;
        MenuUi.Rect(card, 1, y + 1, width - 2, 3, accent);
        MenuUi.Rect(card, width / 2, y + 18, 1, height - 36, 0x3B3D43);
        // A small plinth sits 12 above the body, with the portrait and name stacked above it.
        var plinthY = y - 12;
        AddCardEdges(card, 108, plinthY, 104, 12);
        MenuUi.Rect(card, 109, plinthY + 1, 102, 10, 0).Alpha = MenuUi.TranslucentSurfaceAlpha;
        MenuUi.Rect(card, 109, plinthY + 1, 102, 3, accent);
        const int portraitX = width / 2;
        MenuUi.Text(card, entry.Name, portraitX, plinthY - 70, 21, anchor: UiAnchor.Center, maxWidth: width - 70);
        card.AddChild(CharacterPortraits.Create(entry.Character, 60, portraitX, plinthY - 30, UiAnchor.Center));
        // The body is split at its centre line, with rank on the left half at X 80 and fame on the
        // right at X 240.
        MenuUi.Text(card, rank.ToString(), 80, y + height / 2, 50, accent, UiAnchor.Center, 118);
        MenuUi.Text(card, entry.Character.CurrentFame.ToString("N0"), 240, y + height / 2 - 10, 24, anchor: UiAnchor.Center, maxWidth: 142);
        MenuUi.Text(card, "FAME", 240, y + height / 2 + 22, 13, 0xF2B233, UiAnchor.Center);
        card.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
        {
            foreach (var edge in edges) edge.SetColor(0xD13B35);
            background.SetColor(0x151515);
        });
        card.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () =>
        {
            foreach (var edge in edges) edge.SetColor(0x3A3C42);
            background.SetColor(0);
        });
        card.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => OpenDetails(entry));
        return card;
    }

    /// <summary>
    /// Draws four 1 px edges: top, bottom, left and right. The sides are 2 shorter so the corners
    /// are not drawn twice, and the array is returned so hover handlers can recolour the edges.
    /// </summary>
    private static ColorRect[] AddCardEdges(Sprite parent, int x, int y, int width, int height) => new[]
    {
        MenuUi.Rect(parent, x, y, width, 1, 0x3A3C42), MenuUi.Rect(parent, x, y + height - 1, width, 1, 0x3A3C42),
        MenuUi.Rect(parent, x, y + 1, 1, height - 2, 0x3A3C42), MenuUi.Rect(parent, x + width - 1, y + 1, 1, height - 2, 0x3A3C42)
    };
}
