/*
 * Shows a toggle button that expands a clipped, scrollable, two-column list of nearby players
 * above it, and a per-player action menu that overlays the list. On every EnterFrame, Refresh runs
 * at most once per 250 of Main.GetTime. It builds a signature string of the roster and rebuilds
 * the rows only when that string changes. Menu actions queue packets or call PartyData, but in
 * preview mode they only flip local flags. Preview mode is toggled by right-clicking the button
 * and uses generated players. Capture-phase stage listeners, attached while on stage, close the
 * menu on outside clicks or Escape.
 */
using System;
using System.Linq;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.Libraries;
using RenlaLio.Display;
using RenlaLio.Game.Components.Hud.Chat;
using RenlaLio.Game.Components.Hud.Trade;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Ui.Components.Tooltips;
using OpenTK.Platform;

namespace RenlaLio.Game.Components.Hud;

public sealed class NearbyPlayersPanel : Container
{
	public const int ToggleWidth = 76, ToggleHeight = 36;
	const int ListWidth = 320, RowHeight = 40;
	readonly Container _viewport, _rows, _toggle;
	PlayerDetailsTooltip _tooltip;
	Player _tooltipPlayer, _menuPlayer;
	Sprite _menu;
	/// <summary>
	/// _nextRefresh gates Refresh; _teleportMenuReadyAt is the time the teleport cooldown ends
	/// while the menu is open, or 0 when there is nothing to wait for.
	/// </summary>
	double _nextRefresh, _teleportMenuReadyAt;
	/// <summary>
	/// Last roster signature built by Refresh; setting it to null forces the next Refresh to
	/// rebuild the rows.
	/// </summary>
	string _rowContent;
	/// <summary>
	/// Non-null means preview mode: this array replaces the live roster and actions only edit these
	/// objects.
	/// </summary>
	Player[] _previewPlayers;
	bool _collapsed = true;
	/// <summary>
	/// _scrollOffset counts pixels scrolled up from the bottom of the content, which is the end
	/// nearest the toggle.
	/// </summary>
	int _viewportHeight = 120, _contentHeight, _scrollOffset;

	public NearbyPlayersPanel() : base(new()
	{
		Width = ToggleWidth,
		Height = ToggleHeight,
	})
	{
		var toggle = AddChild(new Container(new()
		{
			Width = ToggleWidth,
			Height = ToggleHeight,
		}));
		toggle.MouseEnabled = true;
		PlayerDetailsTooltip.Icon(toggle, "Guild/People", 15, 7, 22, 20);
		_toggle = toggle.AddChild(new Container(new()
		{
			X = 53,
			Y = 15,
			Width = 12,
			Height = 8,
		}));
		DrawToggle();
		toggle.AddEventListener<MouseEvent>(MouseEvent.RightClick, args =>
		{
			args.StopImmediatePropagation();
			// Right-click flips preview mode on or off but always expands the list.
			_previewPlayers = _previewPlayers is null ? CreatePreviewPlayers() : null;
			_collapsed = false;
			_viewport.Visible = true;
			// Zeroing the time gate and the signature makes the Refresh call below bypass both
			// early returns and rebuild at once.
			_nextRefresh = 0;
			_rowContent = null;
			HideTooltip();
			CloseMenu();
			DrawToggle();
			Refresh();
		});
		toggle.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
		{
			_collapsed = !_collapsed;
			_viewport.Visible = !_collapsed;
			DrawToggle();
			HideTooltip();
			CloseMenu();
		});
		// The list is right-aligned with the toggle and sits 4 px above it: X = 76 - 320 = -244,
		// and Y is minus the height minus 4.
		_viewport = AddChild(new Container(new()
		{
			X = ToggleWidth - ListWidth,
			Y = -_viewportHeight - 4,
			Width = ListWidth,
			Height = _viewportHeight,
			EnableClip = true,
		}));
		_rows = _viewport.AddChild(new Container(new() { Width = ListWidth }));
		_viewport.Visible = false;
		_viewport.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
		AddEventListener<Event>(Event.EnterFrame, Refresh);
		AddEventListener<Event>(Event.AddedToStage, () =>
		{
			// Capture phase (true) lets the panel see clicks and keys before other targets handle
			// them.
			Stage.AddEventListener<MouseEvent>(MouseEvent.LeftDown, OnStageDown, true);
			Stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown, true);
		});
		AddEventListener<Event>(Event.RemovedFromStage, () =>
		{
			Stage?.RemoveEventListener<MouseEvent>(MouseEvent.LeftDown, OnStageDown, true);
			Stage?.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown, true);
			HideTooltip();
			CloseMenu();
		});
	}

	/// <summary>
	/// Takes coordinates in the parent's space. This hit test mirrors three layouts: the toggle,
	/// the expanded list, and the 260-tall menu from Y-264 to Y-4. It must change whenever those
	/// positions change.
	/// </summary>
	public bool ContainsPoint(float x, float y) =>
		Visible && ((x >= X && x <= X + ToggleWidth && y >= Y && y <= Y + ToggleHeight)
			|| (!_collapsed && x >= X + ToggleWidth - ListWidth && x <= X + ToggleWidth && y >= Y - _viewportHeight - 4 && y <= Y - 4)
			|| (_menu is not null && x >= X + ToggleWidth - ListWidth && x <= X + ToggleWidth && y >= Y - 264 && y <= Y - 4));

	public void SetAvailableHeight(int height)
	{
		// The height never goes below 80, and an unchanged value skips the resize and re-clamp.
		var available = Math.Max(80, height);
		if (_viewportHeight == available) return;
		_viewportHeight = available;
		_viewport.Y = -_viewportHeight - 4;
		_viewport.Resize(ListWidth, _viewportHeight);
		ClampScroll();
	}

	void DrawToggle()
	{
		_toggle.RemoveChildren();
		for (var i = 0; i < 3; i++)
		{
			// Draws three centred bars 2, 6 and 10 px wide at x 4, 2 and 0. When collapsed, the
			// narrow bar is on top, forming an upward chevron; when expanded, the order is
			// reversed.
			MenuUi.Rect(_toggle, 4 - i * 2, ((_collapsed ? i : 2 - i) * 2), 2 + i * 4, 2, 0xD5CAD0);
		}
	}

	void Refresh()
	{
		var now = Main.GetTime();
		if (now < _nextRefresh) return;
		_nextRefresh = now + 250;
		// Closes the menu if its player has left the roster or the preview set.
		if (_menuPlayer is not null && !IsAvailable(_menuPlayer)) CloseMenu();
		// Once the teleport cooldown has passed, reopening rebuilds the menu so Teleport becomes
		// enabled. OpenMenu then stores 0, so this fires once.
		if (_menuPlayer is not null && _teleportMenuReadyAt > 0 && now >= _teleportMenuReadyAt) OpenMenu(_menuPlayer);
		var players = _previewPlayers ?? RoutePlayerRoster.Players();
		var rows = players.Length;
		// The signature joins the roster revision with each player's id, name, lock, ignore, skin
		// and presentation flag, so any change to these triggers a rebuild.
		var content = RoutePlayerRoster.Revision + "|" + string.Join("|", players.Select(p => $"{p.ObjectId}:{p.Name}:{p.Locked}:{p.Ignored}:{p.Skin}:{RoutePlayerRoster.IsPresentation(p)}"));
		// The NumChildren check makes sure the first call still builds even if the signature
		// matches.
		if (_rowContent == content && _rows.NumChildren > 0) return;
		_rowContent = content;
		HideTooltip();
		_rows.RemoveChildren();
		// Two players per row, rounded up, with at least one row for the placeholder: 5 players
		// give 3 rows, or 120 px, and 0 players give 40 px.
		_contentHeight = Math.Max(1, (rows + 1) / 2) * RowHeight;
		ClampScroll();
		if (rows == 0)
		{
			MenuUi.Text(MenuUi.PanelBox(_rows, 0, 0, ListWidth, RowHeight, 0x464950), "No players nearby", 160, 20, 15, 0xAEB1B8, UiAnchor.CENTER);
			return;
		}
		for (var i = 0; i < players.Length; i++)
		{
			var player = players[i];
			if (player is null) continue;
			// Even indices go in the right column (X 162) and odd ones in the left. Rows fill from
			// the bottom, so players 0 and 1 sit nearest the toggle.
			var row = i / 2;
			var item = _rows.AddChild(new Container(new()
			{
				X = (1 - i % 2) * 162,
				Y = _contentHeight - (row + 1) * RowHeight,
				Width = 158,
				Height = 38,
			}));
			item.MouseEnabled = true;
			var bg = MenuUi.Rect(item, 0, 0, 158, 38, 0x202226);
			bg.Alpha = 0.94f;
			if (player.Locked || player.Ignored) MenuUi.Rect(item, 0, 0, 3, 38, (uint)(player.Locked ? 0xE7C85A : 0x77777D));
			PlayerDetailsTooltip.Portrait(item, player, 5, 4, 30);
			MenuUi.Text(item, player.Name, 39, 12, 16, (uint)(player.Ignored ? 0x77777D : player.Locked ? 0xE7C85A : 0xD8D8DC), UiAnchor.LEFT_TOP, 98);
			if (player.Locked) PlayerDetailsTooltip.Icon(item, "Guild/Lock", 139, 11, 14, 14);
			item.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
			{
				bg.SetColor(0x34383F);
				// No tooltip is shown while the menu is open.
				if (_menu is null) ShowTooltip(player);
			});
			item.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () =>
			{
				bg.SetColor(0x202226);
				// Passing the owner means only this row's tooltip is removed, not one another row
				// has just opened.
				HideTooltip(player);
			});
			item.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () => OpenMenu(player));
		}
	}

	private void OpenMenu(Player player)
	{
		HideTooltip();
		CloseMenu();
		_menuPlayer = player;
		// The menu covers the list's column, 260 px tall, ending 4 px above the toggle.
		_menu = AddChild(new Container(new() { X = ToggleWidth - ListWidth, Y = -264, Width = ListWidth, Height = 260 }));
		MenuUi.Plate(_menu, 0, 0, ListWidth, 260, 0x464950, 4);
		MenuUi.Plate(_menu, 1, 1, 318, 258, 0x202226, 3);
		MenuUi.Rect(_menu, 1, 1, 4, 50, (uint)(player.Locked ? 0xE7C85A : 0xB52D2D));
		PlayerDetailsTooltip.Portrait(_menu, player, 12, 9, 32);
		MenuUi.Text(_menu, player.Name, 52, 8, 18, (uint)(player.Locked ? 0xE7C85A : 0xFFFFFF), UiAnchor.LEFT_TOP, 220);
		MenuUi.Text(_menu, $"{PlayerDetailsTooltip.ClassName(player)}  Lv {player.Level}", 52, 29, 13, 0xB8B8BE, UiAnchor.LEFT_TOP, 220);
		AddAction(0, player.Locked ? "Unlock" : "Lock", player.Locked ? "Guild/Unlock" : "Guild/Lock", () =>
		{
			if (_previewPlayers is not null) player.Locked = !player.Locked;
			else if (player.Locked) PartyData.UnlockPlayer(player);
			else PartyData.LockPlayer(player);
		});
		AddAction(1, "Whisper", "Players/Whisper", () => ChatBox.OnChatOpen.Dispatch("/tell " + player.Name + " "));
		// A null action renders the row disabled with the given reason.
		AddAction(2, "Trade", "Players/Trade", _previewPlayers is null ? () => { var trade = BasePacket<RequestTrade>.CreatePacket(); trade.Name = player.Name; Client.QueuePacket(trade); } : null, "Preview player");
		var cooldownLeft = PlayerTeleportStatus.Remaining(Map.LocalPlayer, Main.GetTime());
		// Records when the cooldown ends so Refresh can reopen the menu then.
		_teleportMenuReadyAt = cooldownLeft > 0 ? Main.GetTime() + cooldownLeft : 0;
		// The first matching reason wins, in this order: preview, map disallows teleport, trade
		// open, cooldown.
		var teleportReason = _previewPlayers is not null ? "Preview player" : !Map.AllowPlayerTeleport ? "Disabled here" : TradeView.IsActive ? "Finish trade" : cooldownLeft > 0 ? "5s cooldown" : null;
		AddAction(3, "Teleport", "Guild/People", teleportReason is not null ? null : () =>
		{
			// Conditions are checked again at click time because they can change while the menu
			// stays open.
			if (!Map.AllowPlayerTeleport || TradeView.IsActive || Map.LocalPlayer is null || PlayerTeleportStatus.Remaining(Map.LocalPlayer, Main.GetTime()) > 0) return;
			var teleport = BasePacket<Teleport>.CreatePacket();
			teleport.ObjectId = player.ObjectId;
			Client.QueuePacket(teleport);
		}, teleportReason);
		// The invite row appears only for guildless targets, so the Ignore row lands at index 4 or
		// 5.
		var guildAction = 4;
		if (string.IsNullOrWhiteSpace(player.Guild))
		{
			var localPlayer = Map.LocalPlayer;
			// Local players with a guild rank below 20 see the invite disabled as "Officer
			// required".
			var guildReason = _previewPlayers is not null ? "Preview player" : localPlayer is null || string.IsNullOrWhiteSpace(localPlayer.Guild) ? "No guild" : localPlayer.GuildRank < 20 ? "Officer required" : null;
			AddAction(guildAction++, "Invite to guild", "Guild/People", guildReason is not null ? null : () => { if (!string.IsNullOrWhiteSpace(player.Guild) || Map.LocalPlayer is null || string.IsNullOrWhiteSpace(Map.LocalPlayer.Guild) || Map.LocalPlayer.GuildRank < 20) return; var invite = BasePacket<GuildInvite>.CreatePacket(); invite.Name = player.Name; Client.QueuePacket(invite); }, guildReason);
		}
		AddAction(guildAction, player.Ignored ? "Unignore" : "Ignore", "Guild/Block", () =>
		{
			if (_previewPlayers is not null) player.Ignored = !player.Ignored;
			else if (player.Ignored) PartyData.UnignorePlayer(player);
			else PartyData.IgnorePlayer(player);
		});
		_menu.AddChild(new WindowCloseButton(CloseMenu, 32) { X = 280, Y = 8 });
	}

	private void AddAction(int index, string title, string icon, Action action, string disabledReason = "Unavailable")
	{
		// Rows are spaced 33 px apart from y 52; index 5 sits at y 217 and ends at 248, inside the
		// 260 px plate.
		var row = _menu.AddChild(new Container(new() { X = 8, Y = 52 + index * 33, Width = 304, Height = 31 }));
		var bg = MenuUi.Rect(row, 0, 0, 304, 31, 0x34383F);
		bg.Alpha = 0;
		PlayerDetailsTooltip.Icon(row, icon, 6, 5, 20, 20);
		MenuUi.Text(row, title, 36, 7, 18, (uint)(action is null ? 0x79797F : 0xECECEF), UiAnchor.LEFT_TOP, 0);
		if (action is null) MenuUi.Text(row, disabledReason, 188, 9, 13, 0x79797F, UiAnchor.LEFT_TOP, 108);
		row.MouseEnabled = true;
		row.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () => bg.Alpha = action is null ? 0 : 1);
		row.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => bg.Alpha = 0);
		row.AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
		{
			// Clicks on disabled rows, or after the target became unavailable, do nothing. After
			// an action runs, clearing the signature makes the next Refresh redraw changed lock or
			// ignore state.
			if (action is null || _menuPlayer is null || !IsAvailable(_menuPlayer)) return;
			action();
			CloseMenu();
			_rowContent = null;
		});
	}

	/// <summary>
	/// Converts stage coordinates by ScreenScale before hit testing, and closes the menu on any
	/// click outside the panel.
	/// </summary>
	private void OnStageDown(MouseEvent args)
	{ if (_menu is not null && !ContainsPoint(args.Coords.X / Stage.ScreenScale.X, args.Coords.Y / Stage.ScreenScale.Y)) CloseMenu(); }

	/// <summary>
	/// In preview mode, availability means membership in the preview array.
	/// </summary>
	private bool IsAvailable(Player player) => _previewPlayers is null ? RoutePlayerRoster.IsAvailable(player) : _previewPlayers.Contains(player);

	private static Player[] CreatePreviewPlayers()
	{
		// Uses up to 18 object types that have class, object and texture data, in ascending type
		// order.
		var types = ObjectLibrary.TypeToClassProps.Keys.Where(t => ObjectLibrary.TypeToObjectProps.ContainsKey(t) && ObjectLibrary.TypeToTextureData.ContainsKey(t)).OrderBy(t => t).Take(18).ToArray();
		var players = new Player[types.Length];
		string[] names = ["TestAlpha", "TestBravo", "TestCharlie", "TestRogue", "TestKnight", "TestMage"];
		for (var i = 0; i < types.Length; i++)
		{
			var props = ObjectLibrary.TypeToObjectProps[types[i]];
			var player = new Player
			{
				Type = types[i],
				Properties = props,
				TextureData = ObjectLibrary.TypeToTextureData[types[i]],
				ObjectId = -100 - i,
				AccountId = -100 - i,
				Name = i < names.Length ? names[i] : $"TestPlayer{i + 1}",
				Level = 15 + i,
				CurrentFame = i * 1033,
				Stars = 14 + i,
				SupporterRank = i % 3,
				Guild = i % 2 == 0 ? "Test Guild" : "",
				GuildRank = 40,
				Hp = 450 + i * 50,
				MaxHp = 900,
				Mp = 150 + i * 30,
				MaxMp = 400,
			};
			// Fills the first four equipment slots from the type's defaults, using item 0 where a
			// default is null.
			for (var j = 0; j < 4; j++) player.Equipment[j] = ObjectLibrary.GetItem(props.Equipment[j] ?? 0);
			players[i] = player;
		}
		return players;
	}

	/// <summary>
	/// Escape is consumed only when a menu is open.
	/// </summary>
	private void OnKeyDown(KeyboardEvent args) { if (_menu is not null && args.Code == Scancode.Escape) { CloseMenu(); args.StopImmediatePropagation(); } }

	private void ShowTooltip(Player player)
	{
		HideTooltip();
		// Live players without details get no tooltip.
		if (_previewPlayers is null && !RoutePlayerRoster.HasLiveDetails(player)) return;
		_tooltipPlayer = player;
		_tooltip = new(player);
		TooltipManager.AddTooltip(_tooltip);
	}

	private void HideTooltip(Player owner = null)
	{
		// With an owner given, the call returns unless that player owns the current tooltip.
		if (owner is not null && !ReferenceEquals(_tooltipPlayer, owner)) return;
		if (_tooltip is not null) TooltipManager.RemoveTooltip(_tooltip);
		_tooltip = null;
		_tooltipPlayer = null;
	}

	private void OnScroll(MouseEvent args)
	{
		if (_collapsed || _contentHeight <= _viewportHeight) return;
		// Each wheel step moves one row, clamped between 0 and contentHeight minus viewportHeight.
		// For example, content 200 and viewport 120 allow offsets 0 to 80.
		_scrollOffset = Math.Clamp(_scrollOffset + (int)args.Delta * RowHeight, 0, _contentHeight - _viewportHeight);
		PositionRows();
		args.StopImmediatePropagation();
	}

	private void ClampScroll()
	{
		_scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, _contentHeight - _viewportHeight));
		PositionRows();
	}

	/// <summary>
	/// Offset 0 aligns the content bottom with the viewport bottom: 120 - 200 + 0 gives -80. Larger
	/// offsets move the rows down to reveal upper rows.
	/// </summary>
	private void PositionRows() => _rows.Y = _viewportHeight - _contentHeight + _scrollOffset;

	private void CloseMenu()
	{
		if (_menu is not null) RemoveChild(_menu);
		_menu = null;
		_menuPlayer = null;
		// Resetting the cooldown time stops Refresh from reopening a closed menu.
		_teleportMenuReadyAt = 0;
	}
}
