/*
 * Lists game servers and lets the user pick one, saving its port in Settings. It starts from any
 * cached ServerListData, then refreshes it from the server. LayoutMenu rebuilds the whole surface
 * from _loading, _error, _servers and the saved port, and it is called when a refresh starts, when
 * it finishes and after each selection. CanSelect decides both which rows are enabled and which
 * servers the Best Server button can choose.
 */
using System;
using System.Linq;
using RenlaLio.AppEngine;
using RenlaLio.Data;
using RenlaLio.Display;
using RenlaLio.Screens.Components;
using RenlaLio.State;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Scrollbars;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;

namespace RenlaLio.Screens;

public sealed class ServersTitleScreen : ResponsiveTitleScreen
{
    /// <summary>
    /// While set, Refresh returns early and the Refresh and Best Server buttons are disabled, so
    /// refreshes never overlap.
    /// </summary>
    private bool _loading;
    private string? _error;
    /// <summary>
    /// Set once the screen leaves the stage, so a response that arrives later does not rebuild a
    /// screen that is no longer shown.
    /// </summary>
    private bool _closed;
    private ServerItem[] _servers = Array.Empty<ServerItem>();

    public ServersTitleScreen() : base(ScreenType.Other)
    {
        AddEventListener<Event>(Event.RemovedFromStage, () => _closed = true, useCapture: false);
        _servers = GlobalData.Get<ServerListData>()?.ServerList ?? Array.Empty<ServerItem>();
        Refresh();
    }

    private void Refresh()
    {
        if (_loading) return;
        GlobalData.Remove<AppRequestFailedFlag>();
        _loading = true;
        _error = null;
        LayoutMenu();
        AddEventListener(AppRequests.GetServers(), (AppResponse response) =>
        {
            if (_closed) return;
            _loading = false;
            // If the request fails, the previous list is kept and the error message is shown under
            // it.
            _error = response.Success ? null : response.Message;
            if (response.Success)
                _servers = GlobalData.Get<ServerListData>()?.ServerList ?? Array.Empty<ServerItem>();
            LayoutMenu();
        });
    }

    protected override void LayoutMenu()
    {
        Surface.RemoveChildren();
        // Centres a 1160-wide column, so a layout width of 1280 gives left = 60.
        int left = (LayoutWidth - 1160) / 2;

        Surface.AddChild(new IconTitle("Select Server", 32, LayoutWidth - 420) { X = LayoutWidth / 2, Y = 82 });
        MenuUi.Rect(Surface, 0, 136, LayoutWidth, 3, 0x565656);
        Surface.AddChild(new TitleMenuButton(_loading ? "Loading..." : "Refresh", 164, 46, 22, Refresh, anchor: UiAnchor.Center)
        {
            X = left + 996,
            Y = 78
        }).SetEnabled(!_loading);

        // The least-full servers come first, so 30/100 (0.3) sorts before 10/20 (0.5). CanSelect
        // guarantees MaxPlayers > 0, so the ratio never divides by zero.
        var available = _servers.Where(CanSelect).OrderBy(s => (double)s.Players / s.MaxPlayers).ToArray();
        // The selection is matched by port alone, and the first server with that port wins.
        var selected = _servers.FirstOrDefault(s => s.Port == (ushort)Settings.SelectedGameServerPort);
        var best = Surface.AddChild(new TitleMenuButton("Best Server", 630, 62, 29, () =>
        {
            // The lambda captures the array built for this layout, so a click uses the ordering
            // that was current when the menu was last laid out.
            if (available.Length != 0) Select(available[0]);
        }, anchor: UiAnchor.Center)
        {
            X = (LayoutWidth - 630) / 2,
            Y = 164
        });
        best.SetEnabled(available.Length != 0 && !_loading);

        MenuUi.Text(Surface, selected == null ? "No server selected" : "Selected: " + selected.Name,
            LayoutWidth / 2, 242, 20, 0xE7EDA3, UiAnchor.N, 1000);

        // The list viewport fills the space between the header and the footer but never drops
        // below 120, so a layout height of 720 gives 304.
        int viewHeight = Math.Max(120, LayoutHeight - 416);
        var viewport = Surface.AddChild(new Container(new ContainerConfig { X = left, Y = 286, Width = 1160, Height = viewHeight, EnableClip = true }));
        var list = viewport.AddChild(new Container());
        for (var i = 0; i < _servers.Length; i++)
        {
            var server = _servers[i];
            // Rows are 74 tall on an 86-unit pitch, which leaves a 12-unit gap between them.
            var row = list.AddChild(new TitleMenuButton("", 1130, 74, 24, () => Select(server), anchor: UiAnchor.Center)
            {
                Y = i * 86
            });
            row.SetSelected(selected?.Port == server.Port);
            row.SetEnabled(CanSelect(server));
            MenuUi.Text(row, server.Name, 26, 34, 26, 0xFFFFFF, UiAnchor.W, 570);
            // The checks run in order, so an offline server reads "Offline" even when it is full.
            // For example, 80/100 gives 0.8, which is at least 0.75, so it shows "Crowded".
            var state = !server.Online || server.MaxPlayers <= 0 ? "Offline"
                : server.Players >= server.MaxPlayers ? "Full"
                : server.AdminOnly ? "Admin only"
                : server.Players / (double)server.MaxPlayers >= .75 ? "Crowded" : "Normal";
            // Any row CanSelect rejects is red, and that includes admin-only rows for non-admins.
            // An admin-only row that an admin can select keeps the label "Admin only" but shows in
            // green.
            var color = (uint)(!CanSelect(server) ? 0xDF7979 : state == "Crowded" ? 0xF1CF68 : 0x7EE369);
            MenuUi.Text(row, $"{state}  {server.Players}/{server.MaxPlayers}", 1098, 34, 25, color, UiAnchor.E, 480);
        }

        int content = _servers.Length * 86;
        // A scrollbar is added only when the rows overflow; for example, 5 servers give 430, which
        // is more than a viewport of 304.
        if (content > viewHeight)
        {
            viewport.AddChild(new VerticalScrollBar(viewport, new VerticalScrollBarConfig
            {
                X = 1148,
                Width = 14,
                Height = viewHeight,
                TotalContentHeight = content,
                VisibleContentHeight = viewHeight,
                ScrollStep = 86,
                OnValueChanged = value => list.Y = -value
            }));
        }
        if (_servers.Length == 0)
            MenuUi.Text(viewport, _loading ? "Loading servers..." : "No servers available.", 580, 60, 26, 0xCFCFCF, UiAnchor.Center);
        if (_error != null)
            MenuUi.Text(Surface, _error, LayoutWidth / 2, LayoutHeight - 112, 20, 0xF1A29A, UiAnchor.Center, 1100);

        MenuUi.Rect(Surface, 0, LayoutHeight - 88, LayoutWidth, 88, 0x292B29);
        Surface.AddChild(new TitleMenuButton("Done", 222, 58, 30, () => ScreenManager.FadeTo(new TitleScreen()), anchor: UiAnchor.Center)
        {
            X = (LayoutWidth - 222) / 2,
            Y = LayoutHeight - 73
        });
    }

    /// <summary>
    /// A server is selectable only when it is online, has capacity and is not full; admin-only
    /// servers also need the current account to be an admin.
    /// </summary>
    private static bool CanSelect(ServerItem server) =>
        server.Online && server.MaxPlayers > 0 && server.Players < server.MaxPlayers &&
        (!server.AdminOnly || GlobalData.Get<AccountData>()?.Admin == true);

    private void Select(ServerItem server)
    {
        // The check is repeated here because rows and the Best Server button were built from data
        // that may have changed since.
        if (!CanSelect(server)) return;
        Settings.SelectedGameServerPort.SetValue((ushort)server.Port);
        Settings.SaveSettings();
        // The menu is rebuilt so the highlighted row and the "Selected:" text reflect the newly
        // saved port.
        LayoutMenu();
    }
}
