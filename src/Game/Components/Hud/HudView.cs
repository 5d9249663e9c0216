/*
 * Builds the in-game HUD as a top-left anchored sprite. It holds the minimap, the currency and
 * condition-effect displays, the character panel and bars, the trade and guild invitations, the
 * boss bar, world labels and overlays, and lays them out in a visible-HUD space equal to stage
 * size divided by screen scale. Each frame, OnFrameEnter updates the children and, while a local
 * player exists, re-runs layout only when stage size or scale changed. The static bounds and toast
 * flag are shared with the static hit-test helpers, so those only reflect the latest layout.
 * CreatePlayerDependentAssets adds the inventory and interaction panels once Map.LocalPlayer is
 * set.
 */
using Alloy.Common.Structs;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Assets;
using Alloy.UiLib.Extra;
using Alloy.Common.Enums;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Components.Hud.Panels;
using RenlaLio.Game.Components.Hud.Trade;
using RenlaLio.Game.Components.Guild;
using RenlaLio.Utils;
using OpenTK.Mathematics;
using System;
using Elements = RenlaLio.Ui.Components.Elements;

namespace RenlaLio.Game.Components.Hud
{
    public sealed class HudView : Sprite
    {
        public const int Width = 0;
        public const int Padding = 12;
        public const int CharacterPanelWidth = 378;
        public const int CharacterInfoPanelWidth = 214;
        public const int CharacterPanelHeight = 48;
        public const int BarsPanelWidth = 236;
        public const int BarsPanelHeight = 119;
        private const int EffectsPanelHeight = 56;
        public const int LeftPanelGap = 8;
        public const int InteractPanelWidth = 300;
        public const int InteractPanelHeight = 159;
        private const int InventoryContentEdgePadding = 12;
        private const int MinimapInnerPadding = 4;
        /// <summary>
        /// Unscaled side of the minimap frame; the whole minimap panel is scaled from this size
        /// down to GetMinimapSize.
        /// </summary>
        private const int MinimapFrameSize = 236;
        private const int MinimapEdgePadding = Padding;
        private const int MinimapTopPadding = Padding;

        public NearbyPlayersPanel NearbyPlayers { get; }
        public TradeInvitationPanel TradeInvitation { get; }
        public RenlaLio.Game.Components.Guild.GuildInvitationPanel GuildInvitation { get; }

        private Minimap _minimap;
        private CharacterDetails _details;
        private CharacterBars _bars;
        private CurrencyDisplay _currencyDisplay;
        private ConditionEffectsDisplay _conditionEffectsDisplay;
        private BossBar _bossBar;
        private WorldObjectLabels _worldObjectLabels;
        private ArenaWaveOverlay _arenaWaveOverlay;
        private DpsMeterOverlay _dpsMeterOverlay;
        private readonly GettingStartedCard _gettingStarted;
        private CompactInventoryPanel _compactInventoryPanel;
        /// <summary>
        /// Not a child of the HUD: it is inserted into the HUD's parent when the HUD reaches the
        /// stage. It is handed to InteractPanel, and its visibility and alpha copy the HUD's every
        /// frame.
        /// </summary>
        private readonly Sprite _worldInteractionLayer = new();
        private InteractPanel _interactPanel;
        private Sprite _characterPanel;
        private Sprite _barsPanel;
        private Sprite _inventoryPanel;
        private Sprite _interactPanelContainer;
        private Sprite _minimapPanel;
        private CharacterPortraitRect _localMinimapMarker;
        /// <summary>
        /// Static so that OverlapsHudRectangle and the other static helpers see the same toast
        /// state as the instance layout.
        /// </summary>
        private static bool _notificationToastVisible;
        /// <summary>
        /// Static visible-HUD size in unscaled units, read by static hit tests; 1280×720 stands
        /// until UpdateVisibleHudBounds first runs.
        /// </summary>
        private static int _visibleHudWidth = 1280;
        private static int _visibleHudHeight = 720;
        /// <summary>
        /// The -1 values never match a real stage size, so the first RefreshHudLayout always lays
        /// everything out.
        /// </summary>
        private int _lastLayoutWidth = -1;
        private int _lastLayoutHeight = -1;
        private float _lastLayoutScaleX = -1f;
        private float _lastLayoutScaleY = -1f;

        public HudView()
        {
            SetAnchor(UiAnchor.TopLeft);

            _minimapPanel = new Sprite();
            // If Stage is still null here, the fallback 1280×720 bounds are used, and the first
            // layout refresh moves the panel to its real place.
            PositionMinimapPanel();
            AddChild(_minimapPanel);
            _minimap = new Minimap()
            {
                X = 4,
                Y = 4,
            };
            _minimapPanel.AddChild(_minimap);
            _minimapPanel.AddChild(CreateMinimapFrame());
            _localMinimapMarker = CreateLocalMinimapMarker();
            // 109 plus half of the 18-unit marker gives 118, the centre of the 236-unit frame.
            _localMinimapMarker.X = 109;
            _localMinimapMarker.Y = 109;
            _minimapPanel.AddChild(_localMinimapMarker);

            _currencyDisplay = new CurrencyDisplay();
            PositionCurrencyDisplay();
            AddChild(_currencyDisplay);

            _conditionEffectsDisplay = new ConditionEffectsDisplay();
            PositionConditionEffectsDisplay();
            AddChild(_conditionEffectsDisplay);

            // Positioned only in RefreshHudLayout, since its place depends on the inventory panel.
            NearbyPlayers = AddChild(new NearbyPlayersPanel());

            _characterPanel = CreateCharacterInfoPanel();
            PositionCharacterPanel();
            AddChild(_characterPanel);
            _details = new CharacterDetails
            {
                X = 0,
                Y = 0,
            };
            _characterPanel.AddChild(_details);

            _barsPanel = new Sprite();
            PositionBarsPanel();
            AddChild(_barsPanel);
            _bars = new CharacterBars
            {
                X = 0,
                Y = 2,
            };
            _barsPanel.AddChild(_bars);

            TradeInvitation = AddChild(new TradeInvitationPanel());
            GuildInvitation = AddChild(new RenlaLio.Game.Components.Guild.GuildInvitationPanel());
            // Runs after both invitation panels exist, because it checks only TradeInvitation for
            // null before moving GuildInvitation too.
            PositionTradeInvitation();

            _bossBar = new BossBar
            {
                X = 380,
                Y = Padding,
            };
            AddChild(_bossBar);

            _worldObjectLabels = new WorldObjectLabels();
            // Index 0 draws the labels beneath every other HUD child.
            AddChildAt(_worldObjectLabels, 0);

            _arenaWaveOverlay = new ArenaWaveOverlay();
            PositionArenaWaveOverlay();
            AddChild(_arenaWaveOverlay);
            _dpsMeterOverlay = new DpsMeterOverlay();
            AddChild(_dpsMeterOverlay);
            _gettingStarted = AddChild(new GettingStartedCard { X = Padding, Y = 72 });

            AddEventListener(Event.EnterFrame, OnFrameEnter);
            AddEventListener(Event.AddedToStage, () => 
            {
                // Inserting at the HUD's own index puts the interaction layer directly below the
                // HUD in the parent's draw order.
                Parent?.AddChildAt(_worldInteractionLayer, Parent.GetChildIndex(this));
            });
            AddEventListener(Event.RemovedFromStage, () => 
            {
                _worldInteractionLayer.Parent?.RemoveChild(_worldInteractionLayer);
            });
        }

        /// <summary>
        /// Can be called again, for example for a new local player. The old inventory and
        /// interaction containers are removed first so their replacements do not stack; the new
        /// panels bind to Map.LocalPlayer as it is now.
        /// </summary>
        public void CreatePlayerDependentAssets()
        {
            RemoveChild(_inventoryPanel);
            RemoveChild(_interactPanelContainer);

            _inventoryPanel = new Sprite();
            PositionInventoryPanel();
            AddChild(_inventoryPanel);
            _compactInventoryPanel = new CompactInventoryPanel(Map.LocalPlayer, false, false);
            _inventoryPanel.AddChild(_compactInventoryPanel);

            _interactPanelContainer = new Sprite();
            PositionInteractPanel();
            AddChild(_interactPanelContainer);
            // The interaction panel draws world-space content into the layer beneath the HUD
            // rather than into its own container.
            _interactPanel = new InteractPanel(_worldInteractionLayer)
            {
                X = 0,
                Y = 8,
            };
            _interactPanelContainer.AddChild(_interactPanel);
        }

        public void NotifyPlayerMovement()
        {
            _gettingStarted.NotifyMovement();
        }

        public bool ContainsGettingStartedPoint(float x, float y)
        {
            return _gettingStarted.ContainsPoint(x, y);
        }

        public void ToggleInventoryBackpack()
        {
            _compactInventoryPanel?.ToggleInventoryBackpack();
        }

        /// <summary>
        /// With no local player, only the getting-started card, DPS meter and interaction panel
        /// update, and layout is not refreshed.
        /// </summary>
        private void OnFrameEnter()
        {
            // Cinematic encounters hide the world interaction layer even while the HUD itself
            // stays visible.
            _worldInteractionLayer.Visible = Visible && !EncounterPresentation.IsCinematic;
            _worldInteractionLayer.Alpha = Alpha;

            _localMinimapMarker.Visible = Map.LocalPlayer != null;
            _gettingStarted.Update();
            if (Map.LocalPlayer == null)
            {
                _dpsMeterOverlay.Update();
                _interactPanel?.Update();
                return;
            }

            RefreshLocalMinimapMarker();
            _bars.Update();
            _bossBar.Update();
            _worldObjectLabels.Update();
            _arenaWaveOverlay.Update();
            _dpsMeterOverlay.Update();
            _conditionEffectsDisplay.Update();
            // Arena waves, active raids and the map named "PirateFlagship" hide the character
            // panel and its details.
            bool suppressHud = ArenaWaveOverlay.IsArenaActive
                || RaidEncounterState.Active
                || Map.Name == "PirateFlagship";
            _currencyDisplay.Visible = EncounterPresentation.ShowCurrencies(Map.Name, Map.DisplayName);
            _characterPanel.Visible = !suppressHud;
            _details.Visible = !suppressHud;

            // Runs before PositionBossBar, which reads the refreshed _visibleHudWidth and the
            // character panel visibility set just above.
            RefreshHudLayout();
            PositionBossBar();
            _compactInventoryPanel?.UpdateAbilitySlot();

            _interactPanel?.Update();
        }

        /// <summary>
        /// Fits the 520-unit boss bar between the character panel and the right bars column,
        /// shrinking it if needed and centring it where space allows. At width 1280 with the
        /// character panel shown: left = 398 and right = 1024, so the span of 626 gives scale 1.
        /// The centred X of 380 is clamped to [398, 504], giving 398.
        /// </summary>
        private void PositionBossBar()
        {
            int left = _characterPanel.Visible ? CharacterPanelWidth + Padding + LeftPanelGap : Padding;
            int right = _visibleHudWidth - BarsPanelWidth - Padding - LeftPanelGap;
            // Math.Max(1, …) keeps the scale positive when the columns meet or cross.
            float scale = Math.Min(1f, Math.Max(1, right - left) / 520f);
            _bossBar.Scale = new Vector2(scale);
            float scaledWidth = 520f * scale;
            _bossBar.X = (int)Math.Clamp((_visibleHudWidth - scaledWidth) / 2f, left, Math.Max(left, right - scaledWidth));
            _bossBar.Y = Padding;
        }

        /// <summary>
        /// Stage size falls back to 1280×720 when there is no stage. The scale is compared with a
        /// 0.0001 tolerance so float noise does not force a relayout every frame.
        /// </summary>
        private void RefreshHudLayout()
        {
            var scale = Stage.ScreenScale;
            int width = Stage?.StageWidth ?? 1280;
            int height = Stage?.StageHeight ?? 720;
            if (width == _lastLayoutWidth && height == _lastLayoutHeight
                && Math.Abs(scale.X - _lastLayoutScaleX) < 0.0001f && Math.Abs(scale.Y - _lastLayoutScaleY) < 0.0001f)
                return;
            _lastLayoutWidth = width;
            _lastLayoutHeight = height;
            _lastLayoutScaleX = scale.X;
            _lastLayoutScaleY = scale.Y;
            PositionMinimapPanel();
            PositionCurrencyDisplay();
            PositionConditionEffectsDisplay();
            PositionCharacterPanel();
            PositionArenaWaveOverlay();
            PositionBarsPanel();
            PositionTradeInvitation();
            PositionInventoryPanel();

            // contentX and contentY match the inventory panel origin. At 1280×720 they are 1007
            // and 432, so the nearby-players panel sits at (923, 672) with 660 units of available
            // height above it.
            int contentX = _visibleHudWidth - 286 + 25 - Padding;
            int contentY = _visibleHudHeight - 302 + 26 - Padding;
            int x = contentX - 76 - LeftPanelGap;
            int y = contentY + 240;
            SetPositionIfChanged(NearbyPlayers, x, y);
            NearbyPlayers.SetAvailableHeight(y - Padding);
            PositionInteractPanel();
        }

        /// <summary>
        /// Reduces to height - 472 clamped to [96, 236]. A height of 720 gives 248, clamped to 236;
        /// 600 gives 128; any height at or below 568 gives 96.
        /// </summary>
        public static int GetMinimapSize(int height)
        {
            int panelHeight = height - 302 + 26 - Padding;
            return Math.Clamp(panelHeight + 20 - LeftPanelGap - 80 - Padding - LeftPanelGap - 96, 96, MinimapFrameSize);
        }

        private void PositionMinimapPanel()
        {
            if (_minimapPanel == null)
                return;

            UpdateVisibleHudBounds(Stage);
            int minimapSize = GetMinimapSize(_visibleHudHeight);
            // Scaling the panel shrinks the minimap, frame and marker together. A size of 128
            // gives a scale of about 0.542.
            _minimapPanel.Scale = new Vector2(minimapSize / (float)MinimapFrameSize);
            // Right-aligned by the scaled size, so a smaller minimap stays against the right edge.
            SetPositionIfChanged(_minimapPanel, _visibleHudWidth - minimapSize - MinimapEdgePadding, MinimapTopPadding);
        }

        /// <summary>
        /// Placed left of the full 236-unit frame width whatever the minimap's scaled size. At
        /// width 1280, X is 884. OverlapsHudRectangle uses the same 138×128 box.
        /// </summary>
        private void PositionCurrencyDisplay()
        {
            if (_currencyDisplay == null)
                return;

            UpdateVisibleHudBounds(Stage);
            SetPositionIfChanged(
                _currencyDisplay,
                _visibleHudWidth - MinimapFrameSize - MinimapEdgePadding - 10 - 138,
                MinimapTopPadding + 10);
        }

        /// <summary>
        /// Repositions only on a real change. The flag shifts the effects display 244 units left
        /// and widens the static hit test.
        /// </summary>
        public void SetNotificationToastVisible(bool visible)
        {
            if (_notificationToastVisible == visible)
                return;

            _notificationToastVisible = visible;
            PositionConditionEffectsDisplay();
        }

        /// <summary>
        /// Centres a toast vertically between the effects row top and just above the inventory
        /// panel. The parameters are used instead of the cached bounds. At 1280×720 with
        /// toastHeight 74: the band runs from 352 to 444, available height is 92, and the result is
        /// (1032, 361). Available height is at least 1 even when the band collapses.
        /// </summary>
        public static (int X, int Y, int AvailableHeight) GetNotificationAnchor(int width, int height, int toastHeight)
        {
            int minimapBottom = MinimapTopPadding + GetMinimapSize(height) + LeftPanelGap + 96;
            int topBarBottom = height - 302 + 26 - Padding + 20 - LeftPanelGap;
            int availableHeight = Math.Max(1, topBarBottom - minimapBottom);
            return (
                width - MinimapFrameSize - MinimapEdgePadding,
                minimapBottom + Math.Max(0, (topBarBottom - minimapBottom - toastHeight) / 2),
                availableHeight
            );
        }

        /// <summary>
        /// Y sits 96 below the bars top, the same row OverlapsHudRectangle uses as effectsY.
        /// </summary>
        private void PositionConditionEffectsDisplay()
        {
            if (_conditionEffectsDisplay == null)
                return;

            UpdateVisibleHudBounds(Stage);
            SetPositionIfChanged(
                _conditionEffectsDisplay,
                _visibleHudWidth - MinimapFrameSize - MinimapEdgePadding - (_notificationToastVisible ? 244 : 0),
                MinimapTopPadding + GetMinimapSize(_visibleHudHeight) + LeftPanelGap + 96);
        }

        private void PositionCharacterPanel()
        {
            if (_characterPanel == null)
                return;

            UpdateVisibleHudBounds(Stage);
            SetPositionIfChanged(_characterPanel, Padding, MinimapTopPadding);
        }

        private void PositionArenaWaveOverlay()
        {
            if (_arenaWaveOverlay == null)
                return;

            UpdateVisibleHudBounds(Stage);
            SetPositionIfChanged(_arenaWaveOverlay, Padding, MinimapTopPadding);
        }

        private void PositionBarsPanel()
        {
            if (_barsPanel == null)
                return;

            UpdateVisibleHudBounds(Stage);
            // Directly below the scaled minimap plus the 8-unit gap. With a 236 minimap this is Y
            // = 256.
            SetPositionIfChanged(_barsPanel, _visibleHudWidth - BarsPanelWidth - Padding, MinimapTopPadding + GetMinimapSize(_visibleHudHeight) + LeftPanelGap);
        }

        private void PositionInventoryPanel()
        {
            if (_inventoryPanel == null)
                return;

            UpdateVisibleHudBounds(Stage);
            // Both offsets match the inventory box in OverlapsHudRectangle, which assumes a
            // 286×302 panel.
            SetPositionIfChanged(
                _inventoryPanel,
                _visibleHudWidth - 286 + 25 - Padding,
                _visibleHudHeight - 302 + 26 - Padding);
        }

        /// <summary>
        /// Both invitations share one spot, centring a 74-unit block between the minimap stack and
        /// the inventory top. At height 720 the band runs from 348 to 452, giving Y = 363. Y never
        /// goes above topReserved.
        /// </summary>
        private void PositionTradeInvitation()
        {
            if (TradeInvitation == null)
                return;

            UpdateVisibleHudBounds(Stage);
            int x = _visibleHudWidth - BarsPanelWidth - Padding;
            int topReserved = MinimapTopPadding + GetMinimapSize(_visibleHudHeight) + LeftPanelGap + 92;
            int bottomReserved = _visibleHudHeight - 302 + 26 - Padding + 20;
            int y = topReserved + Math.Max(0, (bottomReserved - topReserved - 74) / 2);
            SetPositionIfChanged(TradeInvitation, x, y);
            SetPositionIfChanged(GuildInvitation, x, y);
        }

        /// <summary>
        /// Centred horizontally at the bottom edge. At 1280×720 the container sits at (490, 549).
        /// </summary>
        private void PositionInteractPanel()
        {
            if (_interactPanelContainer == null)
                return;

            UpdateVisibleHudBounds(Stage);
            SetPositionIfChanged(_interactPanelContainer, (_visibleHudWidth - InteractPanelWidth) / 2, _visibleHudHeight - InteractPanelHeight - Padding);
        }

        /// <summary>
        /// Returns a translucent dark backing rectangle of the given size.
        /// </summary>
        private static Sprite CreatePanel(int width, int height)
        {
            Sprite panel = new();
            panel.AddChild(new ColorRect(new ColorRectConfig
            {
                Width = width,
                Height = height,
                Color = 0x1D1D1Du,
                Alpha = 0.72f,
            }));

            return panel;
        }

        private static Sprite CreateCharacterInfoPanel()
        {
            Sprite panel = new();
            Elements.NineSliceImage surface = new("Inventory/Slot", CharacterInfoPanelWidth, CharacterPanelHeight,
                64, 20, true, 0, 0, false, 2, 1f);
            surface.SetTint(CompactInventoryPanel.PanelAssetTint);
            panel.AddChild(surface);
            return panel;
        }

        /// <summary>
        /// Four black copies, each offset one unit left, right, up or down, are added before the
        /// tinted border. They draw beneath it and form a one-unit dark outline.
        /// </summary>
        private static Sprite CreateMinimapFrame()
        {
            Sprite frame = new();
            ReadOnlySpan<(int X, int Y)> offsets = [(-1, 0), (1, 0), (0, -1), (0, 1)];
            foreach ((int x, int y) in offsets)
            {
                var shadow = new Elements.NineSliceImage("Map/Frame", MinimapFrameSize, MinimapFrameSize, 64, 16, false, 0, 0, false, 1, 1f)
                {
                    X = x,
                    Y = y,
                };
                shadow.SetTint(new ColorTransform(0f, 0f, 0f, 1f));
                frame.AddChild(shadow);
            }

            Elements.NineSliceImage border = new("Map/Frame", MinimapFrameSize, MinimapFrameSize, 64, 16, false, 0, 0, false, 1, 1f);
            border.SetTint(CompactInventoryPanel.PanelAssetTint);
            frame.AddChild(border);
            return frame;
        }

        private static CharacterPortraitRect CreateLocalMinimapMarker()
        {
            return new CharacterPortraitRect(18, 18);
        }

        /// <summary>
        /// Falls back from the animated frame to the static texture, then to a default frame when
        /// both have zero size. The marker is therefore never fed a zero-sized frame.
        /// </summary>
        private void RefreshLocalMinimapMarker()
        {
            var player = Map.LocalPlayer;
            if (player == null)
                return;

            AtlasData frame = player.GetTexture(Main.GameTime.TotalMs, out _, out var flip, false);
            if (frame.W == 0 || frame.H == 0)
                frame = player.Texture;
            if (frame.W == 0 || frame.H == 0)
                frame = default;

            _localMinimapMarker.SetFrame(frame, CharacterAppearance.MatchingMask(player.TextureData, frame),
                flip, player.Texture1Id, player.Texture2Id);
        }

        /// <summary>
        /// A zero-size rectangle turns the overlap test into a point test. Since the edges are
        /// inclusive, a point exactly on a panel edge counts as inside.
        /// </summary>
        public static bool ContainsHudPoint(float x, float y)
        {
            return OverlapsHudRectangle(x, y, 0, 0);
        }

        /// <summary>
        /// Converts the label's local bounds to screen space using the HUD position plus the
        /// labels' offset times the HUD scale. A non-positive scale yields false and default
        /// bounds.
        /// </summary>
        public bool TryGetWorldObjectLabelBounds(Objects.Entity entity, out InteractionPromptPlacement bounds)
        {
            bounds = default;
            if (_worldObjectLabels == null || ScaleX <= 0 || ScaleY <= 0
                || !_worldObjectLabels.TryGetLabelBounds(entity, out var localBounds))
                return false;

            bounds = WorldObjectLabels.LabelBoundsInScreen(localBounds,
                new Vector2(X + _worldObjectLabels.X * ScaleX, Y + _worldObjectLabels.Y * ScaleY), Scale);
            return true;
        }

        /// <summary>
        /// Maps the screen-space placement into HUD-local units by removing the HUD offset and
        /// dividing by the scale. A non-finite or non-positive scale counts as blocked, so no
        /// prompt is placed through a degenerate transform. The fixed interaction panel is excluded
        /// from the static test here. Label bounds are tested in the labels' own local space.
        /// </summary>
        public bool IsWorldPromptAreaBlocked(InteractionPromptPlacement placement)
        {
            if (!float.IsFinite(ScaleX) || !float.IsFinite(ScaleY) || ScaleX <= 0 || ScaleY <= 0)
                return true;

            float x = (placement.X - X) / ScaleX;
            float y = (placement.Y - Y) / ScaleY;
            float width = placement.Width / ScaleX;
            float height = placement.Height / ScaleY;

            return OverlapsHudRectangle(x, y, width, height, false)
                || (_worldObjectLabels?.OverlapsLabelBounds(x - _worldObjectLabels.X, y - _worldObjectLabels.Y, width, height) ?? false)
                || VisibleSpriteOverlaps(_gettingStarted, x, y, width, height)
                || VisibleSpriteOverlaps(_bossBar, x, y, width, height)
                || VisibleSpriteOverlaps(TradeInvitation, x, y, width, height)
                || VisibleSpriteOverlaps(GuildInvitation, x, y, width, height)
                || VisibleSpriteOverlaps(NearbyPlayers, x, y, width, height);
        }

        /// <summary>
        /// Uses each sprite's live position and size in HUD space, and only when its whole parent
        /// chain is visible.
        /// </summary>
        private static bool VisibleSpriteOverlaps(Sprite sprite, float x, float y, float w, float h)
        {
            return sprite != null && InteractionPrompt.IsHierarchyVisible(sprite)
                && Overlaps(x, y, w, h, sprite.X, sprite.Y, sprite.Width, sprite.Height);
        }

        /// <summary>
        /// Tests against fixed rectangles built from the cached static bounds rather than live
        /// sprites, so it can be called without an instance. When the toast is shown, an extra
        /// column blocks everything from the effects row down to 20 units below the inventory top.
        /// The currency and fixed interaction boxes count only while those panels are shown.
        /// </summary>
        public static bool OverlapsHudRectangle(float x, float y, float width, float height, bool includeFixedInteraction = true)
        {
            int panelWidth = MinimapFrameSize;
            int panelX = _visibleHudWidth - panelWidth - MinimapEdgePadding;
            int panelY = MinimapTopPadding;
            int currencyWidth = 138;
            int currencyHeight = 128;
            int currencyX = panelX - 10 - currencyWidth;
            int currencyY = panelY + 10;
            int minimapSize = GetMinimapSize(_visibleHudHeight);
            int barsY = panelY + minimapSize + LeftPanelGap;
            int effectsX = panelX - (_notificationToastVisible ? 244 : 0);
            int effectsY = barsY + 96;
            int inventoryWidth = 286;
            int inventoryHeight = 302;
            int inventoryX = _visibleHudWidth - inventoryWidth + 25 - Padding;
            int inventoryY = _visibleHudHeight - inventoryHeight + 26 - Padding;
            int fixedInteractionX = (_visibleHudWidth - InteractPanelWidth) / 2;
            int fixedInteractionY = _visibleHudHeight - InteractPanelHeight - Padding;

            return Overlaps(x, y, width, height, Padding, MinimapTopPadding, CharacterPanelWidth, CharacterPanelHeight)
                || Overlaps(x, y, width, height, panelX, barsY, BarsPanelWidth, BarsPanelHeight)
                || Overlaps(x, y, width, height, effectsX, effectsY, panelWidth, EffectsPanelHeight)
                || (_notificationToastVisible
                    && Overlaps(x, y, width, height, panelX, effectsY, panelWidth,
                        Math.Max(0, inventoryY + 20 - effectsY)))
                || Overlaps(x, y, width, height, _visibleHudWidth - minimapSize - MinimapEdgePadding, panelY,
                    minimapSize, minimapSize)
                || (EncounterPresentation.ShowCurrencies(Map.Name, Map.DisplayName)
                    && Overlaps(x, y, width, height,
                        currencyX, currencyY,
                        currencyWidth, currencyHeight))
                || Overlaps(x, y, width, height,
                    inventoryX, inventoryY, inventoryWidth, inventoryHeight)
                || (includeFixedInteraction && InteractPanel.HasFixedHudPanel
                    && Overlaps(x, y, width, height,
                        fixedInteractionX, fixedInteractionY,
                        InteractPanelWidth, InteractPanelHeight));
        }

        /// <summary>
        /// Edges are inclusive, so touching rectangles overlap. A target with zero width or height
        /// never matches, while a zero-size query rectangle still can.
        /// </summary>
        private static bool Overlaps(float x, float y, float width, float height, float left, float top,
            float otherWidth, float otherHeight)
        {
            return otherWidth > 0 && otherHeight > 0
                && x <= left + otherWidth && x + width >= left
                && y <= top + otherHeight && y + height >= top;
        }

        private static void SetPositionIfChanged(Sprite sprite, int x, int y)
        {
            if (sprite.X == x && sprite.Y == y)
                return;
            sprite.X = x;
            sprite.Y = y;
        }

        /// <summary>
        /// Converts physical stage pixels into HUD units. A 2560×1440 stage at scale 2 gives
        /// 1280×720. A missing stage or non-positive scale resets to 1280×720, which also avoids
        /// dividing by zero.
        /// </summary>
        private static void UpdateVisibleHudBounds(Stage stage)
        {
            var scale = Stage.ScreenScale;
            if (stage == null || scale.X <= 0 || scale.Y <= 0)
            {
                _visibleHudWidth = 1280;
                _visibleHudHeight = 720;
                return;
            }

            _visibleHudWidth = (int)MathF.Round(stage.StageWidth / scale.X);
            _visibleHudHeight = (int)MathF.Round(stage.StageHeight / scale.Y);
        }
    }
}
