/*
 * Builds the in-game display tree: an input child, an interface sprite holding the HUD, chat,
 * toasts, popups and the full-screen window layers, then the cinematic, raid and chat layers
 * outside it. The toggle and open methods keep the full-screen windows apart by closing the others
 * first, and treat wardrobe, fortune wheel, crates, battle pass and calendar as one hub group.
 * Each frame the HUD's player-dependent assets are rebuilt when the local player changes, and the
 * interface is hidden during cinematics. Stage resizes are passed on to every layer through
 * SetPosition.
 */
using System;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Extra;
using RenlaLio.Game.Components.BattlePass;
using RenlaLio.Game.Components.Bestiary;
using RenlaLio.Game.Components.Daily;
using RenlaLio.Game.Components.Ascendency;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Crates;
using RenlaLio.Game.Components.Exaltations;
using RenlaLio.Game.Components.Forge;
using RenlaLio.Game.Components.FortuneWheel;
using RenlaLio.Game.Components.Guild;
using RenlaLio.Game.Components.Hud;
using RenlaLio.Game.Components.Hud.Chat;
using RenlaLio.Game.Components.KeyShop;
using RenlaLio.Game.Components.Market;
using RenlaLio.Game.Components.Notifications;
using RenlaLio.Game.Components.PotionStorage;
using RenlaLio.Game.Components.SkillTree;
using RenlaLio.Game.Components.Vault;
using RenlaLio.Game.Components.Wardrobe;
using RenlaLio.Game.Components.Wiki;
using RenlaLio.State;
using RenlaLio.Ui.Chat;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components;

public sealed class GameSprite : Sprite
{
	public readonly UserInput UserInput;
	public readonly HudView Hud;
	public readonly VaultWindowLayer VaultWindow;
	public readonly WikiWindowLayer WikiWindow;
	public readonly DailyCalendarWindowLayer DailyCalendarWindow;
	public readonly SkillTreeWindowLayer SkillTreeWindow;
	public readonly ForgeWindowLayer ForgeWindow;
	public readonly BattlePassWindowLayer BattlePassWindow;
	public readonly FortuneWheelWindowLayer FortuneWheelWindow;
	public readonly WardrobeWindowLayer WardrobeWindow;
	public readonly ExaltationWindowLayer ExaltationWindow;
	public readonly GuildWindowLayer GuildWindow;
	public readonly MarketWindowLayer MarketWindow;
	public readonly KeyShopWindowLayer KeyShopWindow;
	public readonly PotionStorageWindowLayer PotionStorageWindow;
	public readonly AscendencyWindowLayer AscendencyWindow;
	public readonly CrateWindowLayer CrateWindow;
	public readonly BestiaryWindowLayer BestiaryWindow;
	public readonly NotificationCenterWindowLayer NotificationCenterWindow;
	public readonly NotificationToastLayer NotificationToasts;
	public readonly LegendaryDropPopup LegendaryDropPopup;
	private readonly LootPreviewLayer _lootPreview;
	private readonly ChatBox _chat;
	private readonly LegionCinematicLayer _legionCinematic;
	private readonly RaidEncounterLayer _raidEncounter;
	private readonly Sprite _interface;
	/// <summary>
	/// Set by the first PlayIntro call so the intro runs once per instance.
	/// </summary>
	private bool _introPlayed;
	/// <summary>
	/// The local player the HUD assets were last built for, compared by reference each frame.
	/// </summary>
	private Objects.Player _hudPlayer;

	/// <summary>
	/// True when any of the seventeen window layers is open; the HUD, toasts, legendary popup and
	/// chat are not counted.
	/// </summary>
	public bool IsFullScreenUiOpen => VaultWindow.IsOpen || WikiWindow.IsOpen || DailyCalendarWindow.IsOpen ||
	                                  SkillTreeWindow.IsOpen || ForgeWindow.IsOpen || BattlePassWindow.IsOpen ||
	                                  FortuneWheelWindow.IsOpen || WardrobeWindow.IsOpen || ExaltationWindow.IsOpen ||
	                                  GuildWindow.IsOpen || MarketWindow.IsOpen || KeyShopWindow.IsOpen ||
	                                  PotionStorageWindow.IsOpen || AscendencyWindow.IsOpen || CrateWindow.IsOpen ||
	                                  BestiaryWindow.IsOpen || NotificationCenterWindow.IsOpen;

	/// <summary>
	/// Closes the non-hub windows, and the fortune wheel and wardrobe unless one of them is the
	/// target, before opening the requested tab. For example, Crates closes both at the top, opens
	/// the catalog, then closes battle pass and calendar. An unlisted tab only closes windows.
	/// </summary>
	public void OpenSystemHub(SystemHubTab tab)
	{
		if (tab != SystemHubTab.FortuneWheel) FortuneWheelWindow.Close();

		if (tab != SystemHubTab.Wardrobe) WardrobeWindow.Close();

		WikiWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		BestiaryWindow.Close();
		NotificationCenterWindow.Close();

		switch (tab)
		{
			default:
				break;
			case SystemHubTab.Wardrobe:
				// A tab that is already open is left as it is, so opening it again does not reset
				// it.
				if (WardrobeWindow.IsOpen) return;
				WardrobeWindow.Open();
				FortuneWheelWindow.Close();
				CrateWindow.Close();
				BattlePassWindow.Close();
				DailyCalendarWindow.Close();
				break;
			case SystemHubTab.FortuneWheel:
				if (FortuneWheelWindow.IsOpen) return;
				FortuneWheelWindow.Open();
				CrateWindow.Close();
				BattlePassWindow.Close();
				DailyCalendarWindow.Close();
				break;
			case SystemHubTab.Crates:
				if (CrateWindow.IsOpen) return;
				CrateWindow.OpenCatalog();
				// The catalog is requested after the window opens in catalog mode.
				CrateState.RequestCatalog();
				BattlePassWindow.Close();
				DailyCalendarWindow.Close();
				break;
			case SystemHubTab.BattlePass:
				if (BattlePassWindow.IsOpen) return;
				BattlePassWindow.Open();
				CrateWindow.Close();
				DailyCalendarWindow.Close();
				break;
			case SystemHubTab.Calendar:
				if (DailyCalendarWindow.IsOpen) return;
				DailyCalendarWindow.Open();
				CrateWindow.Close();
				BattlePassWindow.Close();
				break;
		}
	}

	/// <summary>
	/// Only the five hub windows are closed; vault, forge, guild, market and the other non-hub
	/// layers are left open.
	/// </summary>
	public void CloseSystemHub()
	{
		WardrobeWindow.Close();
		FortuneWheelWindow.Close();
		CrateWindow.Close();
		BattlePassWindow.Close();
		DailyCalendarWindow.Close();
	}

	public void ToggleWiki()
	{
		// Taken before closing, because Close clears IsOpen. If the bestiary was open on any
		// section other than Achievements, everything is closed and nothing reopens; otherwise the
		// Bestiary section opens. The wiki layer itself is only ever closed here.
		var openBestiary = BestiaryWindow.IsOpen && BestiaryWindow.Section != BestiarySection.Achievements;
		WikiWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		BestiaryWindow.Close();
		NotificationCenterWindow.Close();
		CloseSystemHub();
		if (!openBestiary) BestiaryWindow.Open(BestiarySection.Bestiary);
	}

	public void OpenWikiForFamily(string family)
	{
		WikiWindow.Close();
		BestiaryWindow.Close();
		NotificationCenterWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		CloseSystemHub();
		BestiaryWindow.OpenForFamily(family);
	}

	public void ToggleTechTree()
	{
		// Read before closing so a second press closes the tree; opening only happens in the
		// Nexus, elsewhere the call just closes windows.
		var openSame = SkillTreeWindow.IsOpen;
		SkillTreeWindow.Close();
		WikiWindow.Close();
		ExaltationWindow.Close();
		BestiaryWindow.Close();
		NotificationCenterWindow.Close();
		CloseSystemHub();
		if (!openSame && IsNexus()) SkillTreeWindow.Open();
	}

	public void ToggleExaltations()
	{
		var openSame = ExaltationWindow.IsOpen;
		ExaltationWindow.Close();
		WikiWindow.Close();
		SkillTreeWindow.Close();
		BestiaryWindow.Close();
		NotificationCenterWindow.Close();
		CloseSystemHub();
		if (!openSame && IsNexus()) ExaltationWindow.Open();
	}

	public void ToggleBestiary()
	{
		// Counts as the same only on the Bestiary section; if the window shows another section it
		// is reopened on Bestiary instead of closed.
		var openSame = BestiaryWindow.IsOpen && BestiaryWindow.Section == BestiarySection.Bestiary;
		BestiaryWindow.Close();
		WikiWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		NotificationCenterWindow.Close();
		CloseSystemHub();
		if (!openSame) BestiaryWindow.Open(BestiarySection.Bestiary);
	}

	public void ToggleItemAlbum()
	{
		// Unlike the other toggles the bestiary is not closed first, so Open switches an open
		// window to the item album in place.
		var openSame = BestiaryWindow.IsOpen && BestiaryWindow.Section == BestiarySection.ItemAlbum;
		WikiWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		NotificationCenterWindow.Close();
		CloseSystemHub();
		if (openSame)
		{
			BestiaryWindow.Close();
			return;
		}

		BestiaryWindow.Open(BestiarySection.ItemAlbum);
	}

	public void ToggleAchievements()
	{
		var openSame = BestiaryWindow.IsOpen && BestiaryWindow.Section == BestiarySection.Achievements;
		WikiWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		BestiaryWindow.Close();
		NotificationCenterWindow.Close();
		CloseSystemHub();
		if (!openSame) BestiaryWindow.Open(BestiarySection.Achievements);
	}

	/// <summary>
	/// The player and notifications arguments are used only when the window is being opened.
	/// </summary>
	public void ToggleNotificationCenter(string player = null, bool notifications = false)
	{
		var openSame = NotificationCenterWindow.IsOpen;
		NotificationCenterWindow.Close();
		WikiWindow.Close();
		SkillTreeWindow.Close();
		ExaltationWindow.Close();
		BestiaryWindow.Close();
		CloseSystemHub();
		if (!openSame) NotificationCenterWindow.Open(player, notifications);
	}

	/// <summary>
	/// Shows or hides the window layers through Visible only, leaving each layer's open state as it
	/// was, so unlocking shows the same windows again.
	/// </summary>
	public void SetTradeUiLocked(bool locked)
	{
		var visible = !locked;
		VaultWindow.Visible = visible;
		WikiWindow.Visible = visible;
		DailyCalendarWindow.Visible = visible;
		SkillTreeWindow.Visible = visible;
		ForgeWindow.Visible = visible;
		BattlePassWindow.Visible = visible;
		WardrobeWindow.Visible = visible;
		ExaltationWindow.Visible = visible;
		GuildWindow.Visible = visible;
		MarketWindow.Visible = visible;
		KeyShopWindow.Visible = visible;
		PotionStorageWindow.Visible = visible;
		AscendencyWindow.Visible = visible;
		CrateWindow.Visible = visible;
		BestiaryWindow.Visible = visible;
		NotificationCenterWindow.Visible = visible;
	}

	/// <summary>
	/// The cinematic, raid and chat layers sit outside _interface, so they stay visible when the
	/// interface is hidden during cinematics.
	/// </summary>
	public GameSprite()
	{
		AddChild(UserInput = new UserInput());
		_interface = AddChild(new Sprite());
		_interface.AddChild(new NotificationLayer());
		_interface.AddChild(_lootPreview = new LootPreviewLayer());
		_interface.AddChild(Hud = new HudView());
		_interface.AddChild(NotificationToasts = new NotificationToastLayer());
		_interface.AddChild(_chat = new ChatBox());
		_interface.AddChild(LegendaryDropPopup = new LegendaryDropPopup());
		_interface.AddChild(new DebugStats());
		_interface.AddChild(VaultWindow = new VaultWindowLayer());
		_interface.AddChild(WikiWindow = new WikiWindowLayer(false));
		_interface.AddChild(DailyCalendarWindow = new DailyCalendarWindowLayer(false));
		_interface.AddChild(SkillTreeWindow = new SkillTreeWindowLayer(false));
		_interface.AddChild(ForgeWindow = new ForgeWindowLayer());
		_interface.AddChild(BattlePassWindow = new BattlePassWindowLayer(false));
		_interface.AddChild(FortuneWheelWindow = new FortuneWheelWindowLayer());
		_interface.AddChild(WardrobeWindow = new WardrobeWindowLayer());
		_interface.AddChild(ExaltationWindow = new ExaltationWindowLayer(false));
		_interface.AddChild(GuildWindow = new GuildWindowLayer());
		_interface.AddChild(MarketWindow = new MarketWindowLayer());
		_interface.AddChild(KeyShopWindow = new KeyShopWindowLayer());
		_interface.AddChild(PotionStorageWindow = new PotionStorageWindowLayer());
		_interface.AddChild(AscendencyWindow = new AscendencyWindowLayer());
		_interface.AddChild(CrateWindow = new CrateWindowLayer());
		_interface.AddChild(BestiaryWindow = new BestiaryWindowLayer());
		_interface.AddChild(NotificationCenterWindow = new NotificationCenterWindowLayer());
		AddChild(_legionCinematic = new LegionCinematicLayer());
		AddChild(_raidEncounter = new RaidEncounterLayer());
		AddChild(new ChatLayer());

		AddEventListener(Event.EnterFrame, () =>
		{
			// The inventory and interaction panel are built from the local player, so they are
			// built again whenever a new local player is set.
			if (Map.LocalPlayer != null && Map.LocalPlayer != _hudPlayer)
			{
				_hudPlayer = Map.LocalPlayer;
				Hud.CreatePlayerDependentAssets();
			}

			// Mouse input follows visibility so hidden panels cannot be clicked, and tooltips are
			// cleared so none stay on screen while hidden.
			_interface.Visible = !EncounterPresentation.IsCinematic;
			_interface.MouseEnabled = _interface.Visible;
			if (!_interface.Visible)
				Display.TooltipManager.Clear();
		});
		// Exposes this instance through Map and lays the layers out at the configured size before
		// a stage size is known.
		Map.GameSprite = this;
		SetPosition((int)Settings.ScreenWidth, (int)Settings.ScreenHeight);

		// The resize listener lives only while on stage and is removed on exit, so a detached
		// sprite gets no further layout calls.
		AddEventListener(Event.AddedToStage, OnStageEnter);
		AddEventListener(Event.RemovedFromStage, OnStageExit);
	}

	private void OnStageEnter()
	{
		Stage.AddEventListener<ResizeEvent>(ResizeEvent.Resize, OnResize);
		// Called at once so the layout matches the current stage size without waiting for a resize
		// event.
		OnResize(new ResizeEvent("", Stage.StageWidth, Stage.StageHeight));
	}

	private void OnStageExit()
	{
		Stage.RemoveEventListener<ResizeEvent>(ResizeEvent.Resize, OnResize);
	}

	private void OnResize(ResizeEvent args)
	{
		SetPosition(args.Width, args.Height);
	}

	/// <summary>
	/// The HUD is pinned to the top-left and the chat to the bottom-left (Y is the full height),
	/// both scaled by the stage scale; the window layers, toasts, popup and overlays get the full
	/// size.
	/// </summary>
	private void SetPosition(int width, int height)
	{
		Hud.X = 0;
		Hud.Y = 0;
		Hud.Scale = Stage.ScreenScale;

		_chat.X = 0;
		_chat.Y = height;
		_chat.Scale = Stage.ScreenScale;

		VaultWindow.Resize(width, height);
		WikiWindow.Resize(width, height);
		DailyCalendarWindow.Resize(width, height);
		SkillTreeWindow.Resize(width, height);
		ForgeWindow.Resize(width, height);
		BattlePassWindow.Resize(width, height);
		FortuneWheelWindow.Resize(width, height);
		WardrobeWindow.Resize(width, height);
		ExaltationWindow.Resize(width, height);
		GuildWindow.Resize(width, height);
		MarketWindow.Resize(width, height);
		KeyShopWindow.Resize(width, height);
		PotionStorageWindow.Resize(width, height);
		AscendencyWindow.Resize(width, height);
		CrateWindow.Resize(width, height);
		BestiaryWindow.Resize(width, height);
		NotificationCenterWindow.Resize(width, height);
		NotificationToasts.Resize(width, height);
		LegendaryDropPopup.Resize(width, height);
		_legionCinematic.Resize(width, height);
		_raidEncounter.Resize(width, height);
	}

	/// <summary>
	/// Matches the map name or display name "Nexus" ignoring case, or a display name starting with
	/// "Nexus/"; for example "nexus/East" is true. A null display name fails only the prefix test.
	/// </summary>
	public static bool IsNexus()
	{
		return string.Equals(Map.Name, "Nexus", StringComparison.OrdinalIgnoreCase) ||
		       string.Equals(Map.DisplayName, "Nexus", StringComparison.OrdinalIgnoreCase) ||
		       (Map.DisplayName?.StartsWith("Nexus/", StringComparison.OrdinalIgnoreCase) ?? false);
	}

	public void PlayIntro()
	{
		// Later calls do nothing, even after the layout changes.
		if (_introPlayed) return;

		_introPlayed = true;

		Hud.AddAlphaTween(0, 1, 360, Easing.Linear, 80);
		_chat.AddAlphaTween(0, 1, 360, Easing.Linear, 150);

		// Both start 18 units lower and tween back to 0 and the stage height, the positions
		// SetPosition gives them, with the same 80 and 150 delays as their fades.
		Hud.Y += 18;
		_chat.Y += 18;
		GTween.Add(Tween.New(Hud, Easing.Linear, 360, 0, EaseType.Out, 80));
		GTween.Add(Tween.New(_chat, Easing.Linear, 360, Stage.StageHeight, EaseType.Out, 150));
	}
}

/// <summary>
/// Draws black letterbox bars at the top and bottom while a legion encounter is active, fading them
/// by the stronger of the legion and raid cinematic blends.
/// </summary>
public sealed class LegionCinematicLayer : Sprite
{
	private readonly ColorRect _top;
	private readonly ColorRect _bottom;
	private readonly Sprite _cinema = new() { MouseEnabled = false };
	/// <summary>
	/// Defaults used until the first real Resize call.
	/// </summary>
	private int _width = 1280;
	private int _height = 720;

	public LegionCinematicLayer()
	{
		MouseEnabled = false;
		AddChild(_cinema);
		_top = _cinema.AddChild(new ColorRect(new ColorRectConfig { Width = 1280, Height = 90, Color = 0x000000 }));
		_bottom = _cinema.AddChild(new ColorRect(new ColorRectConfig { Width = 1280, Height = 90, Color = 0x000000 }));
		Resize(_width, _height);
		AddEventListener(Event.EnterFrame, OnFrame);
	}

	public void Resize(int width, int height)
	{
		_width = width;
		_height = height;
		// Each bar is an eighth of the height, at least 1; 720 gives 90, matching the initial
		// config, and a height of 5 gives 1.
		var bar = Math.Max(1, height / 8);
		_top.Resize(width, bar);
		_bottom.Resize(width, bar);
		_bottom.Y = height - bar;
	}

	private void OnFrame()
	{
		var active = LegionEncounterState.Active;
		Visible = active;
		// The whole layer is hidden while no legion encounter is active, even if the raid blend is
		// above zero.
		if (!active) return;
		_cinema.Visible = EncounterPresentation.IsCinematic;
		_cinema.Alpha = Math.Max(LegionEncounterState.CinematicBlend, RaidEncounterState.CinematicBlend);
	}
}
