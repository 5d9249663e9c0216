/*
 * Builds a forge-station window that runs in one of three modes: anvil crafting with a quality
 * tab, enchanting, or dismantling. It works over the local player's item slots 0 to 19 and the
 * shared ForgeState. Refresh tears down and rebuilds every panel from current state, and
 * OnFrameEnter calls it whenever ForgeState.Version or an inventory hash changes, so click
 * handlers mostly set a field and call Refresh. Actions go through BeginStationAction, which
 * stores the request as a pending delegate and starts a timed animation. UpdateActionAnimation
 * invokes that delegate partway through, remembers the version at send time, and ends once a newer
 * version reports a result or eight seconds pass.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Components.Bestiary;
using RenlaLio.Game.Components.Common;
using RenlaLio.Game.Components.Hud.Inventory;
using RenlaLio.Game.Objects;
using RenlaLio.Utils;
using Common.Game;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using System.Globalization;
using System.Linq;

namespace RenlaLio.Game.Components.Forge;

public sealed class ForgeWindow : Sprite
{
    /// <summary>
    /// Fixed for the window's lifetime. It picks the title, frame tint, accent colours, particle
    /// motion, which left list and center panel Refresh builds, and which animation
    /// BeginStationAction plays. Only Craft has the second, quality tab, switched by _qualityTab.
    /// </summary>
    public enum ForgeMode
    {
        Craft,
        Enchant,
        Dismantle
    }

    /// <summary>
    /// Frame tints passed to CreateItemSlot: a neutral one, one for slots that cannot be chosen in
    /// the current mode, and one for the focused or batch-selected slot.
    /// </summary>
    private static readonly ColorTransform SlotTint = CompactInventoryPanel.PanelAssetTint;
    private static readonly ColorTransform SlotBlockedTint = new(0.50f, 0.24f, 0.24f, 1f);
    private static readonly ColorTransform SlotSelectedTint = new(0.95f, 0.76f, 0.36f, 1f);
    /// <summary>
    /// Pixel layout in window coordinates for a 1280x720 panel: the left list column starts at
    /// LeftX and the right slot grid ends 38 px from the right edge. Slots are 56 px square with 8
    /// px gaps.
    /// </summary>
    private const int PanelWidth = 1280, PanelHeight = 720, SlotSize = 56, SlotGap = 8, LeftX = 38, TopY = 144;
    private const int LeftWidth = 300, RecipeListHeight = 536, RecipeRowHeight = 82, EnchantRowHeight = 116, RecipeScrollStep = 34;
    private const int CraftRecipeTopY = 174, CraftRecipeListHeight = 506;
    private const int QualityGradeRowHeight = 28, QualityGradeListHeight = 424;
    /// <summary>
    /// RightX resolves to 1280 - 38 - 248 = 994 and CenterX to 38 + 300 + 20 = 358, so CenterWidth
    /// is 994 - 24 - 358 = 612. The center column's midpoint, written throughout as CenterX +
    /// CenterWidth / 2, is therefore 664.
    /// </summary>
    private const int PlayerGridWidth = 248, RightX = PanelWidth - 38 - PlayerGridWidth;
    private int CenterX => LeftX + LeftWidth + 20; private int CenterWidth => RightX - 24 - CenterX;
    /// <summary>
    /// Name lists that the enchant and quality reels cycle through, built once from the catalogs
    /// when the class is first used.
    /// </summary>
    private static readonly string[] EnchantRollNames = EnchantCatalog.All.Select(enchant => enchant.Name).ToArray();
    private static readonly string[] QualityRollNames = QualityCatalog.All.ToArray().Select(grade => grade.Name).ToArray();
    private static readonly ForgeRecipe[] Recipes = ForgeRecipeCatalog.Recipes;
    public ForgeMode Mode => _mode;
    /// <summary>
    /// The Craft mode is split by _qualityTab: IsCrafting is the recipe tab and IsQuality the
    /// quality tab. Both are false in Enchant and Dismantle modes, which several checks below rely
    /// on.
    /// </summary>
    private bool IsCrafting => _mode == ForgeMode.Craft && !_qualityTab;
    private bool IsQuality => _mode == ForgeMode.Craft && _qualityTab;

    private readonly System.Action _close;
    /// <summary>
    /// _stationContent holds the center panel and is hidden while an action animation plays.
    /// _actionAnimationLayer holds that animation and _effectLayer the ambient particles.
    /// _recipeLayer holds the left list and is re-added to _content by the list builders after
    /// Clear(_content) has removed it.
    /// </summary>
    private readonly Sprite _content = new(), _stationContent = new(), _effectLayer = new(), _actionAnimationLayer = new(), _recipeLayer = new();
    private readonly List<ActivityParticle> _activityParticles = [];
    private readonly List<AnimatedIcon> _animationIcons = [];
    private readonly List<SimpleText> _enchantRows = [];
    private readonly List<BurstParticle> _burstParticles = [];
    private Sprite _recipeContent;
    private ColorRect _recipeScrollThumb;
    /// <summary>
    /// _selectedSlot is an Equipment index, or -1 for none. _selectedToken is the lowercase slot
    /// token, such as e1, 3 or b2, that the ForgeState calls take.
    /// </summary>
    private string _selectedToken = ""; private int _selectedSlot = -1;
    /// <summary>
    /// The dismantle batch, keyed by slot index. The first map holds the object type seen when the
    /// slot was picked, the second the item instance id ForgeState reported then. Refresh and the
    /// Destroy button drop or refuse entries whose current item no longer matches.
    /// </summary>
    private readonly Dictionary<int, ushort> _salvageSelection = []; private readonly Dictionary<int, string> _salvageInstanceIds = [];
    private string _salvageNotice = "";
    /// <summary>
    /// Starts on the first catalog recipe, or null if there is none. _recipeSelected records
    /// whether it is actually among the visible recipes.
    /// </summary>
    private ForgeRecipe _selectedRecipe = Recipes.FirstOrDefault();
    private string _recipeGroup = "All";
    /// <summary>
    /// 1 or 5 for fixed amounts; 0 means Max and is resolved in AddCraftPanel against
    /// GetMaxCraftCount.
    /// </summary>
    private int _craftQuantity = 1;
    /// <summary>
    /// Arming state for the quality reroll confirmation: the slot and percent the first click saw,
    /// and the Main.GetTime deadline for the second click, 6000 ms later.
    /// </summary>
    private int _qualityConfirmSlot = -1, _qualityConfirmPercent;
    private double _qualityConfirmUntil;
    private bool _qualityConfirmationPending;
    private string _qualityComparison = "";
    private uint _qualityComparisonColor = 0x9ee0b8;
    /// <summary>
    /// The quantity of the last Create press, read later by the craft animation badge and by the
    /// crafted result text.
    /// </summary>
    private int _lastCraftQuantity = 1;
    private readonly SimpleText _scrapAmountText, _materialAmountText, _resultText;
    /// <summary>
    /// The ForgeState.Version last rendered. OnFrameEnter rebuilds when the live version differs
    /// from it, and Refresh uses the same comparison to clear stale notices.
    /// </summary>
    private int _seenVersion = -1;
    /// <summary>
    /// Time origin for the ambient particle motion, so t in UpdateActivityEffects counts seconds
    /// since the window was created.
    /// </summary>
    private readonly double _effectEpoch = Main.GetTime();
    /// <summary>
    /// _confirmSalvage switches the dismantle panel between its Review step and its Cancel /
    /// Destroy step.
    /// </summary>
    private bool _confirmSalvage; private readonly ForgeMode _mode;
    private readonly uint _accent, _secondaryAccent;
    private string _enchantFilter = "All";
    private bool _recipeSelected, _qualityTab, _craftableOnly, _showQualityGrades;
    private string _localStatus;
    private int _lastEnchantSlot = -1;
    private bool _craftConfirmed;
    /// <summary>
    /// Main.GetTime at which a craft was confirmed; the result icon fades in over the 450 ms after
    /// it.
    /// </summary>
    private double _craftConfirmAt;
    private int _seenInventoryHash;
    private int _recipeScrollOffset;
    private double _effectBoostUntil;
    private ActionAnimationKind _actionAnimation = ActionAnimationKind.None;
    private double _actionAnimationStart;
    /// <summary>
    /// _pendingAction is the ForgeState request to fire mid-animation. _actionSent guards it to a
    /// single send, and _actionVersion is the version read just before that send, so any later
    /// version counts as the response. _actionItemType matches that response through
    /// ForgeState.LastItemType.
    /// </summary>
    private System.Action _pendingAction;
    private bool _actionSent;
    private int _actionVersion;
    private ushort _actionItemType;
    /// <summary>
    /// The item's quality percent before a quality roll, or null if it had none; it is used to
    /// build the old &gt; new comparison text.
    /// </summary>
    private int? _qualityBeforePercent;
    private EnchantInfo _rollResult;
    private QualityInfo _qualityRollResult;
    private ObjectRect _animationResultIcon, _animationItemIcon, _animationScrapIcon, _animationMaterialIcon;
    private SimpleText _animationTitle, _animationStatus;
    private CodexScrollList _enchantList;
    /// <summary>
    /// _enchantBefore is captured when an enchant action starts. The _lastEnchant fields keep the
    /// before and after pair, slot and item type, so the comparison view can outlive the animation.
    /// </summary>
    private EnchantInfo _enchantBefore, _lastEnchantBefore, _lastEnchantAfter;
    private ushort _lastEnchantType;
    private double _enchantRevealAt;
    private ColorRect _enchantResultGlow;

    /// <summary>
    /// Children are added in draw order, so the ambient effect layer and the action animation layer
    /// sit above the content and the result text. Refresh runs last to build the first view from
    /// current ForgeState.
    /// </summary>
    public ForgeWindow(System.Action close, ForgeMode mode)
    {
        _close = close;
        _mode = mode;
        _accent = AccentFor(mode);
        _secondaryAccent = SecondaryAccentFor(mode);
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, FrameTintFor(mode));
        GameWindowStyle.AddWindowTitle(this, mode switch { ForgeMode.Craft => "Anvil", ForgeMode.Enchant => "Enchanting Table", _ => "Forge" }, PanelWidth);
        // The two amount texts are rewritten by each Refresh from ForgeState.Scrap and
        // ForgeState.Material; x offsets 42 and 208 place the counters side by side in the header.
        AddHeaderCurrency("Currency/Scrap", 42, 31, out _scrapAmountText);
        AddHeaderCurrency("Currency/Material", 208, 31, out _materialAmountText);
        _resultText = new SimpleText(new TextConfig
        {
            Text = "",
            X = CenterX + 24,
            Y = PanelHeight - 68,
            FontSize = 14,
            FontType = FontType.Bold,
            Color = 0xd8d8d8,
            MaxWidth = CenterWidth - 48
        });
        GameWindowStyle.AddCloseButton(this, _close, PanelWidth);
        AddChild(_content);
        AddChild(_resultText);
        AddChild(_effectLayer);
        AddChild(_actionAnimationLayer);
        BuildActivityEffects();
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnScroll);
        Refresh();
    }

    /// <summary>
    /// The label text is picked by whether the atlas name ends in Scrap. Twelve copies of the icon,
    /// offset by 1 or 2 px and given lower alpha the further out they sit, are added before the
    /// icon itself. They therefore render underneath it as a soft dark edge around the 26 px icon.
    /// </summary>
    private void AddHeaderCurrency(string atlasName, int x, int y, out SimpleText amountText)
    {
        AddHeader(this, atlasName.EndsWith("Scrap") ? "SCRAP" : "MATERIAL", x + 35, 20, 13, UiAnchor.TopLeft, 0xaba8b5);
        var icon = TextureHelper.FromUiAtlas(atlasName);
        (int dx, int dy, float alpha)[] outlineSamples =
        [
            (-2, 0, 0.20f), (2, 0, 0.20f), (0, -2, 0.20f), (0, 2, 0.20f),
            (-1, -1, 0.32f), (1, -1, 0.32f), (-1, 1, 0.32f), (1, 1, 0.32f),
            (-1, 0, 0.65f), (1, 0, 0.65f), (0, -1, 0.65f), (0, 1, 0.65f)
        ];
        foreach (var (dx, dy, alpha) in outlineSamples)
        {
            var outlineIcon = new ObjectRect(new ObjectRectConfig { Texture = icon, X = x + dx, Y = y + dy, Width = 26, Height = 26, OutlineEnabled = false, GlowEnabled = false }) { ColorTransformation = new ColorTransform(0, 0, 0, alpha, 0, 0, 0, 0) };
            outlineIcon.SetColorSecondary(0x000000, 0);
            AddChild(outlineIcon);
        }
        AddChild(new ObjectRect(new ObjectRectConfig { Texture = icon, X = x, Y = y, Width = 26, Height = 26, OutlineEnabled = false, GlowEnabled = false }));
        // The amount starts at 0 and is overwritten on the first Refresh. It sits 9 px right of
        // the icon and is limited to 102 px wide.
        amountText = new SimpleText(new TextConfig
        {
            Text = "0",
            X = x + 26 + 9,
            Y = y + 5,
            FontSize = 22,
            MaxWidth = 102,
            FontType = FontType.Bold,
            Color = 0xffffff,
            OutlineThickness = 1,
            OutlineColor = 0x000000,
            Anchor = UiAnchor.TopLeft
        });
        AddChild(amountText);
    }

    /// <summary>
    /// Centers the fixed 1280x720 panel in the given space; the window's internal coordinates stay
    /// fixed regardless of screen size.
    /// </summary>
    public void Layout(int contentWidth, int screenHeight) => GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);

    /// <summary>
    /// Runs every frame. It advances the ambient, action and enchant-highlight animations and
    /// expires an armed quality confirmation once its deadline passes. It also watches for change
    /// made outside this window.
    /// </summary>
    private void OnFrameEnter()
    {
        UpdateActivityEffects();
        UpdateActionAnimation();
        UpdateEnchantResultHighlight();
        if (_qualityConfirmationPending && Main.GetTime() >= _qualityConfirmUntil)
        {
            _qualityConfirmationPending = false;
            Refresh();
        }
        // The hash is taken before any Refresh records a new one, so both checks below see the
        // same change in the same frame.
        int inventoryHash = GetInventoryHash();
        // In Dismantle mode an inventory change cancels a pending destroy confirmation and asks
        // ForgeState for fresh status, so protection flags and instance ids are re-read before the
        // batch is checked again.
        if (_seenInventoryHash != inventoryHash && _mode == ForgeMode.Dismantle)
        {
            _confirmSalvage = false;
            ForgeState.RequestStatus();
        }
        // Any version or inventory change drops the local status line, such as a timeout message,
        // and rebuilds, so the view follows the newest ForgeState result.
        if (_seenVersion != ForgeState.Version || _seenInventoryHash != inventoryHash)
        {
            _localStatus = null;
            Refresh();
        }
    }

    private static ColorTransform FrameTintFor(ForgeMode mode) => mode switch
    {
        ForgeMode.Craft => new ColorTransform(0.66f, 0.43f, 0.16f, 1f),
        ForgeMode.Enchant => new ColorTransform(0.38f, 0.24f, 0.72f, 1f),
        _ => new ColorTransform(0.58f, 0.20f, 0.14f, 1f)
    };

    /// <summary>
    /// Primary and secondary accents per mode, used for highlights, particle colours, headers and
    /// selection bars.
    /// </summary>
    private static uint AccentFor(ForgeMode mode) => mode switch { ForgeMode.Craft => 0xe4a84c, ForgeMode.Enchant => 0xc06cff, _ => 0xf06a45 };
    private static uint SecondaryAccentFor(ForgeMode mode) => mode switch { ForgeMode.Craft => 0xfff0a1, ForgeMode.Enchant => 0x69dbff, _ => 0xffc067 };

    /// <summary>
    /// Creates the 22 ambient particles once. Every fifth particle is 5 px, other even ones 3 px
    /// and odd ones 2 px; in Dismantle every third is 3 px taller. Phase spreads the starts evenly
    /// as i / 22, and Track reorders them by i * 7 mod 22 so neighbours get different widths. Speed
    /// cycles from 0.70 to 1.35 in steps of 0.13.
    /// </summary>
    private void BuildActivityEffects()
    {
        _effectLayer.Visible = false;
        for (int i = 0; i < 22; i++)
        {
            int size = i % 5 == 0 ? 5 : i % 2 == 0 ? 3 : 2;
            var particle = new ColorRect(new ColorRectConfig
            {
                Width = size,
                Height = _mode == ForgeMode.Dismantle && i % 3 == 0 ? size + 3 : size,
                Color = i % 3 == 0 ? _secondaryAccent : _accent,
                Alpha = 0.20f,
                MouseEnabled = false
            });
            _effectLayer.AddChild(particle);
            _activityParticles.Add(new ActivityParticle(particle, i / 22f, (i * 7 % 22) / 21f, 0.70f + (i % 6) * 0.13f));
        }
    }

    /// <summary>
    /// The particles are only visible while an action plays or the station holds something usable.
    /// Each particle's vertical value is a 0 to 1 sawtooth driven by time, speed and phase, and the
    /// mode then decides the path.
    /// </summary>
    private void UpdateActivityEffects()
    {
        _effectLayer.Visible = _actionAnimation != ActionAnimationKind.None || HasStationItem();
        if (!_effectLayer.Visible) return;
        double now = Main.GetTime();
        float t = (float)((now - _effectEpoch) / 1000.0);
        bool boosted = now < _effectBoostUntil;
        float center = CenterX + CenterWidth / 2f;
        for (int i = 0; i < _activityParticles.Count; i++)
        {
            var particle = _activityParticles[i];
            float phase = particle.Phase;
            float vertical = (t * particle.Speed * 0.22f + phase) % 1f;
            float x, y, alpha;
            switch (_mode)
            {
                case ForgeMode.Craft:
                    // Craft sparks rise 235 px from y 438 while swaying sideways by a sine whose
                    // width grows with Track, from 45 to 225 px. Their alpha peaks halfway up
                    // through sin(vertical * pi).
                    x = center + MathF.Sin(t * (1.8f + particle.Track) + phase * 19f) * (45f + particle.Track * 180f);
                    y = 438f - vertical * 235f;
                    alpha = MathF.Sin(vertical * MathF.PI) * 0.46f;
                    break;
                case ForgeMode.Enchant:
                    // Enchant particles orbit the center on an ellipse whose vertical radius is
                    // 0.42 of its horizontal radius of 72 to 160 px, centered at y 214, with a
                    // twinkling alpha between 0.22 and 0.46.
                    float angle = t * (0.8f + particle.Speed * 0.35f) + phase * MathF.PI * 2;
                    float radius = 72f + particle.Track * 88f;
                    x = center + MathF.Cos(angle) * radius;
                    y = 214f + MathF.Sin(angle) * radius * 0.42f;
                    alpha = 0.22f + 0.24f * (MathF.Sin(angle * 2 + phase * 7) + 1f) * 0.5f;
                    break;
                default:
                    // Dismantle embers rise 270 px from y 474 with a faster, narrower sway than
                    // Craft.
                    x = center + MathF.Sin(t * 2.5f + phase * 23f) * (36f + particle.Track * 150f);
                    y = 474f - vertical * 270f;
                    alpha = MathF.Sin(vertical * MathF.PI) * 0.52f;
                    break;
            }
            particle.Visual.X = (int)MathF.Round(x);
            particle.Visual.Y = (int)MathF.Round(y);
            // During _effectBoostUntil the alpha is multiplied by 1.75, and the clamp keeps every
            // particle between 0.08 and 0.88. For example, a boosted 0.46 peak becomes 0.805,
            // while a boosted 0.52 peak is capped at 0.88.
            particle.Visual.Alpha = Math.Clamp(alpha * (boosted ? 1.75f : 1f), 0.08f, 0.88f);
        }
    }

    /// <summary>
    /// Null unless _selectedSlot lies inside Equipment. Slots 12 and up count only while the player
    /// has a backpack, so a focused backpack slot reads as empty once the backpack is unavailable.
    /// </summary>
    private ItemDesc SelectedItem => Map.LocalPlayer is { } player && _selectedSlot >= 0 && _selectedSlot < player.Equipment.Length && (_selectedSlot < 12 || player.HasBackPack) ? player.Equipment[_selectedSlot] : null;

    /// <summary>
    /// Drives the ambient effect. In Dismantle it needs any selection, in Enchant or on the quality
    /// tab a forgeable focused item. On the recipe tab it needs an allowed selected recipe whose
    /// item inputs are all held; currency is not checked here.
    /// </summary>
    private bool HasStationItem()
    {
        if (_mode == ForgeMode.Dismantle) return _salvageSelection.Count > 0;
        if (!IsCrafting) return CanForgeItem(SelectedItem);
        return _recipeSelected && ActiveItemPool.IsRecipeAllowed(_selectedRecipe) && _selectedRecipe.Inputs.All(input => CountPlayerItems(input.ItemName) >= input.Count);
    }

    /// <summary>
    /// Ignored while another animation runs, or on the recipe tab without an allowed selected
    /// recipe. It captures the before state, resets result fields, hides the station panel and
    /// builds the matching animation. The action itself is only stored here; UpdateActionAnimation
    /// sends it at the animation's impact point.
    /// </summary>
    private void BeginStationAction(System.Action action)
    {
        if (_actionAnimation != ActionAnimationKind.None || IsCrafting && (!_recipeSelected || !ActiveItemPool.IsRecipeAllowed(_selectedRecipe))) return;
        if (_mode == ForgeMode.Enchant)
        {
            // The enchant before the roll is read now, because the response will overwrite
            // ForgeState's value for this slot.
            _enchantBefore = ForgeState.GetPlayerEnchant(_selectedSlot);
            ClearEnchantComparison();
        }
        _pendingAction = action;
        _actionSent = false;
        _craftConfirmed = false;
        _localStatus = null;
        _rollResult = null;
        _qualityRollResult = null;
        _qualityBeforePercent = IsQuality ? ForgeState.GetPlayerQuality(_selectedSlot)?.Percent : null;
        _qualityComparison = "";
        // The expected item type is the recipe's output when crafting and the focused item
        // otherwise, falling back to 0 when either is missing. Response checks compare it with
        // ForgeState.LastItemType.
        _actionItemType = IsCrafting ? TryGetItem(_selectedRecipe.OutputName)?.ObjectType ?? ushort.MinValue : SelectedItem?.ObjectType ?? ushort.MinValue;
        _actionAnimationStart = Main.GetTime();
        // The particle boost lasts 4.9 s for enchant and quality rolls, the same time their
        // animation waits before finishing, and 1.6 s for the others.
        _effectBoostUntil = _actionAnimationStart + (_mode == ForgeMode.Enchant || IsQuality ? 4900 : 1600);
        _stationContent.Visible = false;
        _resultText.Visible = false;
        _actionAnimation = _mode switch
        {
            ForgeMode.Craft => IsQuality ? ActionAnimationKind.Quality : ActionAnimationKind.Craft,
            ForgeMode.Enchant => ActionAnimationKind.Enchant,
            _ => ActionAnimationKind.Dismantle
        };
        switch (_actionAnimation)
        {
            case ActionAnimationKind.Craft: BuildCraftAnimation(); break;
            case ActionAnimationKind.Enchant: case ActionAnimationKind.Quality: BuildEnchantAnimation(); break;
            case ActionAnimationKind.Dismantle: BuildDismantleAnimation(); break;
        }
    }

    /// <summary>
    /// Adds the title and status texts shared by every animation and keeps references to them, so
    /// the Update methods can rewrite the status. FinishActionAnimation drops both references when
    /// it clears the layer.
    /// </summary>
    private void BuildAnimationBackdrop(string title)
    {
        int centerX = CenterX + CenterWidth / 2;
        _animationTitle = _actionAnimationLayer.AddChild(new SimpleText(new TextConfig
        {
            Text = title,
            X = centerX,
            Y = CraftRecipeTopY,
            FontSize = 24,
            FontType = FontType.Bold,
            Color = _secondaryAccent,
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
        _animationStatus = _actionAnimationLayer.AddChild(new SimpleText(new TextConfig
        {
            Text = "",
            X = centerX,
            Y = 446,
            FontSize = 16,
            FontType = FontType.Bold,
            Color = 0xd8d8de,
            MaxWidth = Math.Min(520, CenterWidth - 96),
            Anchor = UiAnchor.TopCenter,
            OutlineThickness = 1
        }));
    }

    /// <summary>
    /// Lays out one icon per ingredient unit (see ExpandInputs) in a row above the center. Each
    /// icon records its start point and the common target it flies to. The output icon and an
    /// optional quantity badge are added hidden, together with 18 burst sparks.
    /// </summary>
    private void BuildCraftAnimation()
    {
        BuildAnimationBackdrop("FORGING ITEM");
        int centerX = CenterX + CenterWidth / 2;
        var ingredients = ExpandInputs(_selectedRecipe);
        // 420 px is split across the unit icons and capped at 90 px. Three icons get 90 px,
        // starting 90 px left of center; six icons get 70 px, starting 175 px left. The -28 shift
        // centers each 56 px icon on its position.
        int spacing = Math.Min(90, 420 / Math.Max(1, ingredients.Length));
        int startX = centerX - (ingredients.Length - 1) * spacing / 2;
        for (int i = 0; i < ingredients.Length; i++)
        {
            var item = TryGetItem(ingredients[i].ItemName);
            if (item == null) continue;
            int sourceX = startX + i * spacing - 28;
            // Every other icon starts 18 px lower so the row reads as a staggered pile; all of
            // them converge on (centerX - 28, 264).
            int sourceY = 230 + (i % 2) * 18;
            var icon = CreateAnimationItem(item, sourceX, sourceY, SlotSize);
            _animationIcons.Add(new AnimatedIcon(icon, sourceX, sourceY, centerX - 28, 264));
        }
        var output = TryGetItem(_selectedRecipe.OutputName);
        if (output != null)
        {
            _animationResultIcon = CreateAnimationItem(output, centerX - 42, 250, 84);
            // The result icon starts invisible, and UpdateCraftAnimation only fades it in after
            // the craft is confirmed.
            _animationResultIcon.Alpha = 0;
            if (_lastCraftQuantity > 1)
                AddHeader(_actionAnimationLayer, $"x{_lastCraftQuantity}", centerX + 48, 336, 18, UiAnchor.TopLeft, _secondaryAccent);
        }
        for (int i = 0; i < 18; i++)
        {
            var particle = _actionAnimationLayer.AddChild(new ColorRect(new ColorRectConfig
            {
                X = centerX,
                Y = 292,
                Width = i % 3 == 0 ? 5 : 3,
                Height = i % 3 == 0 ? 5 : 3,
                Color = i % 3 == 0 ? _secondaryAccent : _accent,
                Alpha = 0,
                MouseEnabled = false
            }));
            // Angles spread the sparks evenly around a full circle. Distance cycles from 38 to 78
            // px and Lift from 12 to 30 px, so the burst is uneven and drifts upward.
            _burstParticles.Add(new BurstParticle(particle, i / 18f * MathF.PI * 2, 38 + i % 5 * 10, 12 + i % 4 * 6));
        }
        _animationStatus.SetText("COMBINING COMPONENTS");
    }

    /// <summary>
    /// Used for both enchant rolls and quality rolls. Enchant mode adds the table and a BEFORE
    /// line, and the title depends on whether the item already had an enchant. Five reel rows start
    /// on the first five names of the active list; the middle row, index 2, is coloured with the
    /// accent and sits between the &gt; and &lt; markers at y 302.
    /// </summary>
    private void BuildEnchantAnimation()
    {
        BuildAnimationBackdrop(IsQuality ? "Roll Quality" : _enchantBefore is null ? "Enchanting Item" : "Rerolling Enchantment");
        if (_mode == ForgeMode.Enchant)
        {
            DrawEnchantTable(_actionAnimationLayer, CenterX + CenterWidth / 2, 391, true);
            AddHeader(_actionAnimationLayer, "BEFORE: " + (_enchantBefore?.Name ?? "Unenchanted"), CenterX + CenterWidth / 2, 490, 16, UiAnchor.TopCenter, 0xb9a5cb);
            AddHeader(_actionAnimationLayer, EnchantPresentation.RollChance + " per effect / " + EnchantCatalog.All.Count + " possible results", CenterX + CenterWidth / 2, 519, 15, UiAnchor.TopCenter, 0xb9a5cb);
        }
        string[] rolls = IsQuality ? QualityRollNames : EnchantRollNames;
        int centerX = CenterX + CenterWidth / 2;
        // The title moves up to y 126 here because the reel occupies the space it takes in the
        // other animations.
        _animationTitle.Y = 126;
        var currentItem = CreateItemSlot(SelectedItem, SlotSize);
        currentItem.X = centerX - 28;
        currentItem.Y = 188;
        _actionAnimationLayer.AddChild(currentItem);
        AddHeader(_actionAnimationLayer, ">", centerX - 190, 302, 22, UiAnchor.TopCenter, _secondaryAccent);
        AddHeader(_actionAnimationLayer, "<", centerX + 190, 302, 22, UiAnchor.TopCenter, _secondaryAccent);
        for (int i = 0; i < 5; i++)
        {
            _enchantRows.Add(_actionAnimationLayer.AddChild(new SimpleText(new TextConfig
            {
                Text = rolls[i],
                X = centerX,
                Y = 220 + i * 42,
                FontSize = 22,
                FontType = FontType.Bold,
                Color = i == 2 ? _secondaryAccent : 0xa99db4,
                Anchor = UiAnchor.TopCenter,
                OutlineThickness = 1
            })));
        }
        _animationStatus.SetText("");
    }

    /// <summary>
    /// Shows the focused item at 84 px, 24 burst shards and hidden Scrap and Material icons that
    /// fade in as the reward. The item icon is only created when a slot is focused.
    /// </summary>
    private void BuildDismantleAnimation()
    {
        BuildAnimationBackdrop("DISMANTLING ITEM");
        var item = SelectedItem;
        int centerX = CenterX + CenterWidth / 2;
        if (item != null) _animationItemIcon = CreateAnimationItem(item, centerX - 42, 250, 84);
        for (int i = 0; i < 24; i++)
        {
            var particle = _actionAnimationLayer.AddChild(new ColorRect(new ColorRectConfig
            {
                X = centerX,
                Y = 292,
                Width = i % 4 == 0 ? 5 : 3,
                Height = (i % 4 == 0 ? 5 : 3) + i % 3,
                Color = i % 3 == 0 ? _secondaryAccent : _accent,
                Alpha = 0,
                MouseEnabled = false
            }));
            _burstParticles.Add(new BurstParticle(particle, i / 24f * MathF.PI * 2, 55 + i % 7 * 12, 18 + i % 5 * 7));
        }
        _animationScrapIcon = CreateCurrencyIcon("Currency/Scrap", centerX - 94, 350);
        _animationMaterialIcon = CreateCurrencyIcon("Currency/Material", centerX + 54, 350);
        // Both reward icons start transparent; UpdateDismantleAnimation raises their alpha from
        // 0.68 s.
        _animationScrapIcon.Alpha = _animationMaterialIcon.Alpha = 0;
        _animationStatus.SetText("BREAKING ITEM DOWN");
    }

    private ObjectRect CreateAnimationItem(ItemDesc item, int x, int y, int size) =>
        _actionAnimationLayer.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromGameAtlas(item.ObjectType),
            X = x,
            Y = y,
            Width = size,
            Height = size,
            OutlineEnabled = true,
            GlowEnabled = true,
            OutlineThickness = 2
        }));

    private ObjectRect CreateCurrencyIcon(string atlasName, int x, int y) =>
        _actionAnimationLayer.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas(atlasName),
            X = x,
            Y = y,
            Width = 40,
            Height = 40,
            OutlineEnabled = false,
            GlowEnabled = true
        }));

    /// <summary>
    /// The per-frame state machine for the running action, keyed on seconds since
    /// BeginStationAction. A response means ForgeState.Version has passed _actionVersion after the
    /// send. Each branch sends at its own impact time, reacts to success or rejection, and ends no
    /// later than 8 s.
    /// </summary>
    private void UpdateActionAnimation()
    {
        if (_actionAnimation == ActionAnimationKind.None) return;
        float elapsed = (float)((Main.GetTime() - _actionAnimationStart) / 1000.0);
        switch (_actionAnimation)
        {
            case ActionAnimationKind.Craft:
                // The craft request goes out when the ingredient icons reach the center at 0.68 s.
                if (elapsed >= 0.68f) SendPendingAction();
                if (_actionSent && ForgeState.Version > _actionVersion)
                {
                    // Success needs the crafted result together with the expected output type. The
                    // _craftConfirmed flag keeps later frames from resetting the reveal time.
                    if (ForgeState.Result == "crafted" && ForgeState.LastItemType == _actionItemType && !_craftConfirmed)
                    {
                        _craftConfirmed = true;
                        _craftConfirmAt = Main.GetTime();
                    }
                    else if (ForgeState.Result is "invalid" or "blocked" or "error" or "empty" or "missingrecipe" or "missingcurrency" or "missingingredients")
                    {
                        FinishActionAnimation();
                        return;
                    }
                }
                UpdateCraftAnimation(elapsed);
                // After confirmation the animation ends once the burst has played (1.28 s) and the
                // result has faded in for 450 ms. For example, a craft confirmed at 0.9 s ends at
                // about 1.35 s.
                if (_craftConfirmed && elapsed >= 1.28f && Main.GetTime() - _craftConfirmAt >= 450) { FinishActionAnimation(); return; }
                // The timeout message survives the Refresh inside FinishActionAnimation as long as
                // the version did not change, because Refresh only clears _localStatus on a new
                // version.
                if (elapsed >= 8) { _localStatus = "No server response. Check your inventory before trying again."; FinishActionAnimation(); }
                break;
            case ActionAnimationKind.Enchant:
            case ActionAnimationKind.Quality:
                // Rolls send earlier, at 0.30 s, so the response can arrive while the reel is
                // still spinning.
                if (elapsed >= 0.30f) SendPendingAction();
                // Any of these results cancels the reel immediately; the rejection text then comes
                // from GetResultText.
                bool rejected = _actionSent && ForgeState.Version > _actionVersion
                    && ForgeState.Result is "invalid" or "blocked" or "noscrap" or "empty" or "error" or "nobackpack" or "nomaterial" or "qualityexists" or "noquality";
                if (rejected)
                {
                    FinishActionAnimation();
                    return;
                }
                // The rolled enchant is read back from ForgeState for the focused slot once an
                // enchantroll response for the same item type arrives.
                if (_actionSent && ForgeState.Version > _actionVersion && ForgeState.Result == "enchantroll" && ForgeState.LastItemType == _actionItemType)
                    _rollResult = ForgeState.GetPlayerEnchant(_selectedSlot);
                // For quality, both the first purchase (qualitybuy) and a reroll (roll) count as
                // results.
                if (IsQuality && _actionSent && ForgeState.Version > _actionVersion && ForgeState.Result is "qualitybuy" or "roll" && ForgeState.LastItemType == _actionItemType)
                {
                    _qualityRollResult = ForgeState.GetPlayerQuality(_selectedSlot);
                    // The comparison string is built only once per action, guarded by its empty
                    // length. For example, 42% before and 57% after gives the two displays joined
                    // by > and then (+15 pts) in green. With no prior quality, the delta is simply
                    // the new percent.
                    if (_qualityRollResult is not null && _qualityComparison.Length == 0)
                    {
                        string oldQuality = _qualityBeforePercent.HasValue ? QualityCatalog.Display(_qualityBeforePercent.Value) : "None";
                        string newQuality = _qualityRollResult!.Display;
                        int delta = _qualityBeforePercent is int oldPercent ? _qualityRollResult!.Percent - oldPercent : _qualityRollResult!.Percent;
                        _qualityComparison = $"{oldQuality} > {newQuality} ({delta:+0;-0;0} pts)";
                        _qualityComparisonColor = delta < 0 ? 0xeea08cU : delta > 0 ? 0x91d8acU : 0xd8d8deU;
                    }
                }
                UpdateEnchantAnimation(elapsed);
                // The no-response message is set only if no result at all arrived by 8 s.
                if (elapsed >= 8 && _rollResult is null && _qualityRollResult is null) _localStatus = "No server response. Check your item before trying again.";
                // With a result the animation closes at 4.9 s, after the reel has settled; without
                // one it stays until the 8 s cutoff.
                if (elapsed >= 4.9f && (_rollResult is not null || _qualityRollResult is not null) || elapsed >= 8) FinishActionAnimation();
                break;
            case ActionAnimationKind.Dismantle:
                UpdateDismantleAnimation(elapsed);
                if (elapsed >= 0.58f) SendPendingAction();
                // At the cutoff without any response, a pending notice is shown and a status
                // request is sent. The check below then ends the animation in the same frame.
                if (elapsed >= 8 && ForgeState.Version <= _actionVersion)
                {
                    _salvageNotice = "Result pending. Checking the forge status...";
                    ForgeState.RequestStatus();
                }
                // A response ends the animation no earlier than 1.30 s, so the burst and the
                // reward fade have played out.
                if (_actionSent && ForgeState.Version > _actionVersion && elapsed >= 1.30f || elapsed >= 8) FinishActionAnimation();
                break;
        }
    }

    /// <summary>
    /// movement is a smoothstepped 0 to 1 over the first 0.68 s. Each icon lerps to the center
    /// while lifted by a sine arc 28 px high (40 px for odd icons), and fades during the last 18%
    /// of its travel.
    /// </summary>
    private void UpdateCraftAnimation(float elapsed)
    {
        float movement = SmoothStep(Math.Clamp(elapsed / 0.68f, 0, 1));
        for (int i = 0; i < _animationIcons.Count; i++)
        {
            var icon = _animationIcons[i];
            icon.Visual.X = (int)MathF.Round(Lerp(icon.StartX, icon.TargetX, movement));
            icon.Visual.Y = (int)MathF.Round(Lerp(icon.StartY, icon.TargetY, movement) - MathF.Sin(movement * MathF.PI) * (28 + i % 2 * 12));
            // Full opacity until 82% of the travel, then a linear fade; for example, at movement
            // 0.91 the alpha is (1 - 0.91) / 0.18 = 0.5.
            icon.Visual.Alpha = movement < 0.82f ? 1 : Math.Clamp((1 - movement) / 0.18f, 0, 1);
        }
        // The burst starts at 0.66 s, just before the icons land, and expands over 0.54 s from
        // (centerX, 292). Its alpha peaks halfway through sin(burst * pi).
        float burst = SmoothStep(Math.Clamp((elapsed - 0.66f) / 0.54f, 0, 1));
        int centerX = CenterX + CenterWidth / 2;
        for (int i = 0; i < _burstParticles.Count; i++)
        {
            var particle = _burstParticles[i];
            particle.Visual.X = (int)MathF.Round(centerX + MathF.Cos(particle.Angle) * particle.Distance * burst);
            particle.Visual.Y = (int)MathF.Round(292 + MathF.Sin(particle.Angle) * particle.Distance * burst - particle.Lift * burst);
            particle.Visual.Alpha = MathF.Sin(burst * MathF.PI) * 0.80f;
        }
        if (_animationResultIcon is not null)
        {
            // The reveal is driven by the time since confirmation rather than by elapsed time, so
            // a late response still fades the result in over the full 450 ms.
            float reveal = _craftConfirmed ? SmoothStep(Math.Clamp((float)(Main.GetTime() - _craftConfirmAt) / 450f, 0, 1)) : 0;
            _animationResultIcon.Alpha = reveal;
        }
        if (elapsed >= 0.68f) _animationStatus.SetText(_craftConfirmed ? "ITEM CREATED" : "WAITING FOR RESULT");
    }

    /// <summary>
    /// Scrolls the five reel rows by EnchantReelMotion.Travel. block is the number of whole 42 px
    /// rows passed and offset the fraction inside the current one. Each row's label is picked by
    /// its cyclic position, so the names keep advancing as rows wrap.
    /// </summary>
    private void UpdateEnchantAnimation(float elapsed)
    {
        string[] rolls = IsQuality ? QualityRollNames : EnchantRollNames;
        // For quality the result label combines the grade name and its display value; for enchant
        // it is the rolled name. Both are null until a response has been read.
        string result = IsQuality ? _qualityRollResult is null ? null : _qualityRollResult.Name + " (" + _qualityRollResult.Display + ")" : _rollResult?.Name;
        float travel = EnchantReelMotion.Travel(elapsed);
        int block = (int)MathF.Floor(travel);
        float offset = travel - block;
        for (int i = 0; i < _enchantRows.Count; i++)
        {
            float targetY = 218 + i * 42 + offset * 42;
            int cyclicIndex = i - block;
            // Wraps the cyclic index into the name list even when it is negative. For example, -3
            // with 10 names gives ((-3 % 10) + 10) % 10 = 7.
            int rollIndex = ((cyclicIndex % rolls.Length) + rolls.Length) % rolls.Length;
            // Only the row whose cyclic index is -26 shows the actual result once it is known;
            // every other row keeps showing cycling names.
            bool isWinningRow = cyclicIndex == -26;
            _enchantRows[i].SetText(isWinningRow && result is not null ? result : rolls[rollIndex]);
            _enchantRows[i].Y = (int)MathF.Round(targetY);
            // Rows fade linearly with their distance from the y 302 marker line: a row 42 px away
            // has alpha 0.5, and one 84 px or more away is hidden.
            float distance = MathF.Abs(targetY - 302);
            _enchantRows[i].Alpha = Math.Clamp(1 - distance / 84, 0, 1);
            // The row within 21 px of the marker gets the highlight colour. On the winning quality
            // row that is the grade's own colour.
            _enchantRows[i].SetColor(distance < 21 ? (IsQuality && isWinningRow && _qualityRollResult is not null ? _qualityRollResult.Color : _secondaryAccent) : 0xa99db4);
            // After the reel's Duration only row 2 stays visible, and only if a result exists.
            _enchantRows[i].Visible = elapsed < EnchantReelMotion.Duration || result is not null && i == 2;
        }
        // The status stays empty while the reel spins. Afterwards it shows the quality comparison
        // or the enchant description, or a waiting line if the result is still missing.
        _animationStatus.SetText(elapsed < EnchantReelMotion.Duration ? "" : IsQuality ? _qualityRollResult is null ? "Waiting for result..." : _qualityComparison : _rollResult?.Description ?? "Waiting for result...");
        _animationStatus.SetColor(IsQuality && _qualityRollResult is not null ? _qualityComparisonColor : 0xd8d8de);
    }

    /// <summary>
    /// For 0.45 s the item icon shakes sideways at 58 rad/s with an amplitude growing from 2 px by
    /// 13 px per second. It then fades out over 0.24 s, gone by 0.69 s.
    /// </summary>
    private void UpdateDismantleAnimation(float elapsed)
    {
        int centerX = CenterX + CenterWidth / 2;
        if (_animationItemIcon is not null)
        {
            if (elapsed < 0.45f)
            {
                _animationItemIcon.X = centerX - 42 + (int)MathF.Round(MathF.Sin(elapsed * 58) * (2 + elapsed * 13));
                _animationItemIcon.Y = 250;
            }
            else _animationItemIcon.Alpha = Math.Clamp(1 - (elapsed - 0.45f) / 0.24f, 0, 1);
        }
        // The shards burst from 0.38 s over 0.55 s and peak at 0.90 alpha halfway through.
        float burst = SmoothStep(Math.Clamp((elapsed - 0.38f) / 0.55f, 0, 1));
        for (int i = 0; i < _burstParticles.Count; i++)
        {
            var particle = _burstParticles[i];
            particle.Visual.X = (int)MathF.Round(centerX + MathF.Cos(particle.Angle) * particle.Distance * burst);
            particle.Visual.Y = (int)MathF.Round(292 + MathF.Sin(particle.Angle) * particle.Distance * burst - particle.Lift * burst);
            particle.Visual.Alpha = MathF.Sin(burst * MathF.PI) * 0.90f;
        }
        // The reward icons fade in from 0.68 s to 1.00 s, whether or not a result has arrived yet.
        float reward = SmoothStep(Math.Clamp((elapsed - 0.68f) / 0.32f, 0, 1));
        if (_animationScrapIcon is not null) _animationScrapIcon.Alpha = reward;
        if (_animationMaterialIcon is not null) _animationMaterialIcon.Alpha = reward;
        // The status only reports success once a newer version carries the dismantled result.
        if (elapsed >= 0.68f) _animationStatus.SetText(ForgeState.Version > _actionVersion && ForgeState.Result == "dismantled" ? "MATERIALS RECOVERED" : "AWAITING FORGE RESULT");
    }

    /// <summary>
    /// Sends the stored action at most once per animation. The version is read before the call, so
    /// only versions after the send count as its response.
    /// </summary>
    private void SendPendingAction()
    {
        if (_actionSent) return;
        _actionSent = true;
        _actionVersion = ForgeState.Version;
        _pendingAction?.Invoke();
    }

    /// <summary>
    /// Makes sure the pending action has been sent before it is discarded. It stores the enchant
    /// before/after pair while _rollResult is still set, then tears down every animation object and
    /// restores the station panel. Refresh rebuilds the view with the outcome.
    /// </summary>
    private void FinishActionAnimation()
    {
        SendPendingAction();
        RememberEnchantResult();
        Clear(_actionAnimationLayer);
        _animationIcons.Clear();
        _enchantRows.Clear();
        _burstParticles.Clear();
        _animationResultIcon = _animationItemIcon = _animationScrapIcon = _animationMaterialIcon = null;
        _animationTitle = _animationStatus = null;
        _pendingAction = null;
        _actionAnimation = ActionAnimationKind.None;
        _actionSent = false;
        _stationContent.Visible = true;
        _resultText.Visible = true;
        Refresh();
    }

    /// <summary>
    /// Linear interpolation; amount 0 gives from and 1 gives to.
    /// </summary>
    private static float Lerp(float from, float to, float amount) => from + (to - from) * amount;
    /// <summary>
    /// An ease curve on 0 to 1 with flat ends: 0.5 maps to 0.5, and 0.25 maps to 0.0625 * 2.5 =
    /// 0.15625.
    /// </summary>
    private static float SmoothStep(float value) => value * value * (3 - 2 * value);

    /// <summary>
    /// Rebuilds the whole view. A new version first clears the salvage notice and the local status.
    /// In Dismantle mode the batch is then pruned and, after a fresh dismantled result, emptied.
    /// Only after that are the seen version and hash recorded and every column rebuilt.
    /// </summary>
    private void Refresh()
    {
        if (ForgeState.Version != _seenVersion)
        {
            _salvageNotice = "";
            _localStatus = null;
        }
        if (_mode == ForgeMode.Dismantle)
        {
            var player = Map.LocalPlayer;
            // ToArray takes a snapshot, so entries can be removed from the dictionaries inside the
            // loop.
            foreach (var pair in _salvageSelection.ToArray())
            {
                var item = player != null && pair.Key < player.Equipment.Length ? player.Equipment[pair.Key] : null;
                // An entry is dropped when its slot now holds another type, an item that cannot be
                // dismantled, or a protected item. It is also dropped when a non-empty recorded
                // instance id differs from the current one; an empty recorded id skips that check.
                if (item?.ObjectType != pair.Value || !CanDismantle(item) || ForgeState.IsProtected(pair.Key) ||
                    (_salvageInstanceIds.TryGetValue(pair.Key, out string expectedInstance) && expectedInstance.Length > 0 && expectedInstance != ForgeState.GetItemInstanceId(pair.Key)))
                {
                    _salvageSelection.Remove(pair.Key);
                    _salvageInstanceIds.Remove(pair.Key);
                    _confirmSalvage = false;
                }
            }
            // A new version reporting dismantled means the batch was consumed, so the selection,
            // the focus and the confirmation step are all reset.
            if (ForgeState.Version != _seenVersion && ForgeState.Result == "dismantled")
            {
                _salvageSelection.Clear();
                _salvageInstanceIds.Clear();
                _selectedSlot = -1;
                _confirmSalvage = false;
            }
        }
        _seenVersion = ForgeState.Version;
        _seenInventoryHash = GetInventoryHash();
        Clear(_content);
        Clear(_stationContent);
        // The station panel stays hidden while an animation plays, even though its contents are
        // rebuilt here.
        _stationContent.Visible = _actionAnimation == ActionAnimationKind.None;
        _content.AddChild(_stationContent);
        _scrapAmountText.SetText(ForgeState.Scrap.ToString());
        _materialAmountText.SetText(ForgeState.Material.ToString());
        // A remembered enchant comparison is dropped as soon as it no longer applies to the
        // focused slot and item.
        if (_lastEnchantAfter is not null && !HasEnchantComparison) ClearEnchantComparison();
        _resultText.SetText(_localStatus ?? GetResultText());
        // A local status is shown in red. A roll or qualitybuy result with a comparison uses the
        // comparison's colour. The listed success results are green and everything else is red,
        // including the empty default text.
        _resultText.SetColor(_localStatus is not null ? 0xeea08cU : ForgeState.Result is "roll" or "qualitybuy" && _qualityComparison.Length > 0 ? _qualityComparisonColor : ForgeState.Result is "dismantled" or "crafted" or "qualitybuy" or "upgradesuccess" or "roll" or "lock" ? 0x9ee0b8U : 0xeea08cU);
        if (_mode == ForgeMode.Craft) AddAnvilTabs();
        // The anvil tabs were already added above, so they remain usable while the player is still
        // loading.
        if (Map.LocalPlayer == null) { _content.AddChild(new SimpleText(new TextConfig { Text = "Loading...", X = PanelWidth / 2, Y = PanelHeight / 2, FontSize = 20, FontType = FontType.Bold, Color = 0xbfbfbf, Anchor = UiAnchor.Center })); return; }
        if (IsQuality) AddQualityTiers(); else if (IsCrafting) AddRecipeList(); else if (_mode == ForgeMode.Enchant) AddEnchantList();
        else AddSalvageSelectionList();
        AddCenterPanel();
        AddPlayerSlots();
        UpdateActivityEffects();
    }

    /// <summary>
    /// Maps ForgeState.Result to the status line. A pending salvage notice wins over any result
    /// through the first arm, and unknown results give an empty line. For example, dismantling 3
    /// items for 1200 Scrap and 0 Material reads 3 items: +1200 Scrap, with N0 grouping and no
    /// Material part.
    /// </summary>
    private string GetResultText() => ForgeState.Result switch
    {
        _ when !string.IsNullOrEmpty(_salvageNotice) => _salvageNotice,
        "dismantled" => $"{ForgeState.LastDismantledCount} {(ForgeState.LastDismantledCount == 1 ? "item" : "items")}: +{ForgeState.LastGained:N0} Scrap{(ForgeState.LastMaterialGained > 0 ? $", +{ForgeState.LastMaterialGained:N0} Material" : "")}",
        "itemprotected" => "Item protected from dismantling.",
        "itemunprotected" => "Item protection removed.",
        "protected" => "A protected item was not dismantled.",
        "equippedblocked" => "Equipped items cannot be dismantled.",
        "changed" => "Inventory changed. No items were dismantled.",
        "rarityblocked" => "This item is not eligible for dismantling.",
        "balancefull" => "Scrap or Material balance is full.",
        "crafted" => _lastCraftQuantity == 1 ? "Crafted " + ForgeState.LastItem + "." : $"Crafted {_lastCraftQuantity}x {ForgeState.LastItem}.",
        "qualitybuy" or "roll" when _qualityComparison.Length > 0 => _qualityComparison,
        "qualitybuy" => "Quality added to " + ForgeState.LastItem + ".",
        "roll" => "Quality rerolled: " + ForgeState.LastItem + ".",
        "noquality" => "This item has no quality.",
        "qualityexists" => "This item already has quality.",
        "qualitysystemchanged" => "Quality is rolled as one percentage at the Anvil.",
        "nomaterial" => "Not enough Material.",
        "missingcurrency" or "noscrap" => "Not enough currency.",
        "missingingredients" => "Missing ingredients.",
        "empty" => "The selected item is no longer available.",
        "nobackpack" => "Backpack is locked.",
        "invalid" or "blocked" or "error" => "This item cannot be processed.",
        _ => ""
    };

    /// <summary>
    /// Rebuilds the recipe column: the title, the Craftable toggle, four group buttons and a
    /// clipped, scrollable list of rows. The scroll offset is clamped to the new content height, so
    /// filtering never leaves the list scrolled past its end.
    /// </summary>
    private void AddRecipeList()
    {
        Clear(_recipeLayer);
        _recipeContent = null;
        _recipeScrollThumb = null;
        if (!ReferenceEquals(_recipeLayer.Parent, _content)) _content.AddChild(_recipeLayer);
        var recipes = GetVisibleRecipes();
        // The current recipe is kept if it is still visible; otherwise the first visible recipe is
        // selected and the quantity is reset to 1.
        if (recipes.Length > 0 && !recipes.Contains(_selectedRecipe)) { _selectedRecipe = recipes[0]; _recipeSelected = true; _craftQuantity = 1; }
        else _recipeSelected = recipes.Length > 0;
        AddHeader(_recipeLayer, "Recipes", LeftX + 12, TopY - 43, 22, UiAnchor.TopLeft);
        var craftableButton = new ForgeButton("Craftable", 120, 28, () => { _craftableOnly = !_craftableOnly; ApplyRecipeFilter(); }, 14, _craftableOnly ? 0x87551fu : 0x454545, 0xb8792d, 0x5c3815) { X = LeftX + LeftWidth - 122, Y = TopY - 43 };
        _recipeLayer.AddChild(craftableButton);
        string[] groups = ["All", "Potions", "Raid", "Items"];
        for (int i = 0; i < groups.Length; i++)
        {
            string group = groups[i];
            var groupButton = new ForgeButton(group, 72, 26, () => { _recipeGroup = group; ApplyRecipeFilter(); }, 13, group == _recipeGroup ? 0x87551fu : 0x454545, 0xb8792d, 0x5c3815) { X = LeftX + i * 75, Y = TopY - 7 };
            _recipeLayer.AddChild(groupButton);
        }
        // The list starts at y 174 and is 506 px tall. For example, 8 recipes take 10 + 8 * 82 =
        // 666 px, so the maximum scroll is 160.
        int maxRecipeScroll = GetRecipeMaxScroll(recipes.Length, RecipeRowHeight, CraftRecipeListHeight);
        _recipeScrollOffset = Math.Clamp(_recipeScrollOffset, 0, maxRecipeScroll);
        var clip = new Container(new ContainerConfig
        {
            X = LeftX,
            Y = CraftRecipeTopY,
            Width = LeftWidth,
            Height = CraftRecipeListHeight,
            EnableClip = true
        });
        _recipeLayer.AddChild(clip);
        _recipeContent = new Sprite();
        clip.AddChild(_recipeContent);
        for (int i = 0; i < recipes.Length; i++)
        {
            int y = 10 + i * RecipeRowHeight;
            AddRecipeListRow(_recipeContent, recipes[i], i, 10, y);
        }
        if (recipes.Length == 0) AddHeader(_recipeLayer, "No craftable recipes", LeftX + 12, TopY + 54, 17, UiAnchor.TopLeft, 0xb9b4c2);
        if (maxRecipeScroll > 0)
        {
            AddLine(_recipeLayer, LeftX + LeftWidth - 6, CraftRecipeTopY + 8, 3, CraftRecipeListHeight - 16, 0xffffff, 0.08f);
            // The thumb's length is proportional to the visible share of the content, with a 28 px
            // minimum. With a maximum scroll of 160 it is 490 * 506 / 666 = 372 px.
            _recipeScrollThumb = _recipeLayer.AddChild(new ColorRect(new ColorRectConfig { X = LeftX + LeftWidth - 6, Y = CraftRecipeTopY + 8, Width = 3, Height = Math.Max(28, (CraftRecipeListHeight - 16) * CraftRecipeListHeight / (CraftRecipeListHeight + maxRecipeScroll)), Color = _accent, Alpha = 0.80f, MouseEnabled = false }));
        }
        UpdateRecipeScrollPosition(maxRecipeScroll);
    }

    private void AddEnchantList() { BuildEnchantCatalog(); }

    /// <summary>
    /// Scrolling only applies to the recipe list and to the quality tab's grade view. The maximum
    /// is recomputed on each event from the current list, so no cached value can go stale.
    /// </summary>
    private void OnScroll(MouseEvent args)
    {
        if (!IsCrafting && !(IsQuality && _showQualityGrades)) return;
        int maxScroll = IsQuality
            ? GetRecipeMaxScroll(QualityCatalog.All.Length, QualityGradeRowHeight, QualityGradeListHeight)
            : GetRecipeMaxScroll(GetVisibleRecipes().Length, RecipeRowHeight, CraftRecipeListHeight);
        if (maxScroll <= 0) return;
        // A positive Delta lowers the offset by one 34 px step, scrolling toward the top; a
        // negative Delta raises it. The clamp holds it between 0 and the maximum.
        int next = Math.Clamp(_recipeScrollOffset - Math.Sign(args.Delta) * RecipeScrollStep, 0, maxScroll);
        if (next != _recipeScrollOffset)
        {
            _recipeScrollOffset = next;
            UpdateRecipeScrollPosition(maxScroll);
        }
        // The event is only consumed when the list can scroll, so other handlers still receive
        // wheel input otherwise.
        args.StopImmediatePropagation();
    }

    /// <summary>
    /// Moves the list content up by the offset and slides the thumb along its track. For the
    /// 8-recipe example, an offset of 160 puts the thumb at 174 + 8 + (490 - 372) = 300.
    /// </summary>
    private void UpdateRecipeScrollPosition(int maxScroll)
    {
        if (_recipeContent is not null) _recipeContent.Y = -_recipeScrollOffset;
        if (_recipeScrollThumb is not null && maxScroll > 0)
        {
            // The track position follows the active list: the recipe list at 174, the grade list
            // at 222, or the default list top.
            int trackTop = IsCrafting ? CraftRecipeTopY : IsQuality ? 222 : TopY;
            int visibleHeight = IsCrafting ? CraftRecipeListHeight : IsQuality ? QualityGradeListHeight : RecipeListHeight;
            _recipeScrollThumb.Y = trackTop + 8 + (visibleHeight - 16 - _recipeScrollThumb.Height) * _recipeScrollOffset / maxScroll;
        }
    }

    /// <summary>
    /// The content height includes a 10 px top padding. The result is how far the content extends
    /// past the viewport, or 0 when everything fits.
    /// </summary>
    private static int GetRecipeMaxScroll(int recipeCount, int rowHeight = RecipeRowHeight, int viewportHeight = RecipeListHeight)
    {
        int contentHeight = 10 + recipeCount * rowHeight;
        return Math.Max(0, contentHeight - viewportHeight);
    }

    /// <summary>
    /// Only recipes in the craft category are listed, then filtered by the active group and, when
    /// Craftable is on, by HasIngredients, which also checks currency.
    /// </summary>
    private ForgeRecipe[] GetVisibleRecipes() => ActiveItemPool.VisibleRecipes(Recipes)
        .Where(recipe => recipe.Category == "craft"
                   && (_recipeGroup == "All" || RecipeGroup(recipe) == _recipeGroup)
                   && (!_craftableOnly || HasIngredients(recipe)))
        .ToArray();

    /// <summary>
    /// Groups are derived from the recipe id prefix; every other recipe falls into Items.
    /// </summary>
    private static string RecipeGroup(ForgeRecipe recipe) => recipe?.Id.StartsWith("greater_potion_", StringComparison.Ordinal) == true
        ? "Potions"
        : recipe?.Id.StartsWith("raid_", StringComparison.Ordinal) == true ? "Raid" : "Items";

    /// <summary>
    /// A filter change resets the scroll and reselects the first match if the current recipe was
    /// filtered out. That can leave no selection at all.
    /// </summary>
    private void ApplyRecipeFilter()
    {
        _recipeScrollOffset = 0;
        var recipes = GetVisibleRecipes();
        if (!recipes.Contains(_selectedRecipe)) { _selectedRecipe = recipes.FirstOrDefault(); _recipeSelected = recipes.Length > 0; _craftQuantity = 1; }
        Refresh();
    }

    /// <summary>
    /// One 82 px list row: a background, the output icon, the name and a readiness line. The
    /// readiness comes from HasIngredients, so it also reflects Scrap and Material.
    /// </summary>
    private void AddRecipeListRow(Sprite parent, ForgeRecipe recipe, int index, int x, int y)
    {
        bool selected = recipe == _selectedRecipe;
        bool ready = HasIngredients(recipe);
        var row = new Sprite { X = x, Y = y, MouseEnabled = true };
        var background = row.AddChild(new ColorRect(new ColorRectConfig { Width = 276, Height = 74, Color = _accent, Alpha = selected ? 0.1f : 0f, MouseEnabled = true }));
        if (selected) AddLine(row, 0, 0, 3, 74, _accent, 1f);
        var icon = CreateItemSlot(TryGetItem(recipe.OutputName), SlotSize);
        icon.X = 10;
        icon.Y = 9;
        row.AddChild(icon);
        row.AddChild(new SimpleText(new TextConfig
        {
            Text = recipe.Name,
            X = 78,
            Y = 10,
            FontSize = 18,
            FontType = FontType.Bold,
            Color = selected ? _secondaryAccent : 0xe5e3eb,
            MaxWidth = 184
        }));
        AddHeader(row, ready ? "Ready" : "Missing ingredients", 78, 53, 14, UiAnchor.TopLeft, ready ? 0x91d8acU : 0xb2a7a0U);
        // Hover only changes the background alpha; the selected row keeps a stronger base tint.
        row.AddEventListener<MouseEvent>(MouseEvent.MouseOver, () => background.Alpha = selected ? 0.16f : 0.06f);
        row.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => background.Alpha = selected ? 0.1f : 0f);
        // Clicks are ignored during an animation. Otherwise the clicked recipe is selected with
        // quantity 1 and the view is rebuilt.
        row.AddEventListener<MouseEvent>(MouseEvent.LeftClick, args => { args.StopImmediatePropagation(); if (_actionAnimation != ActionAnimationKind.None) return; _selectedRecipe = recipe; _recipeSelected = true; _craftQuantity = 1; Refresh(); });
        parent.AddChild(row);
    }

    /// <summary>
    /// Chooses the center panel. The order matters: the Dismantle check comes first, then the
    /// quality tab, then recipes, and anything else is the enchant workbench.
    /// </summary>
    private void AddCenterPanel()
    {
        if (_mode == ForgeMode.Dismantle) { AddSalvagePanel(); return; }
        if (IsQuality) { AddQualityPanel(); return; }
        if (IsCrafting) { AddCraftPanel(); return; }
        AddSelectedItemPanel();
    }
    /// <summary>
    /// Adds the Crafting and Quality tab buttons. Switching tabs cancels an armed quality
    /// confirmation and resets the shared scroll offset, because both tabs use the same offset
    /// field.
    /// </summary>
    private void AddAnvilTabs()
    {
        bool[] values = [false, true];
        for (int i = 0; i < values.Length; i++)
        {
            bool quality = values[i]; bool selected = quality == _qualityTab;
            var tab = new ForgeButton(quality ? "Quality" : "Crafting", 140, 28, () =>
            {
                if (_actionAnimation != ActionAnimationKind.None) return;
                _qualityTab = quality; _qualityConfirmationPending = false; _recipeScrollOffset = 0; Refresh();
            }, 15, selected ? 0x87551fu : 0x454545, 0xb8792d, 0x5c3815)
            { X = LeftX + (quality ? 140 + 8 : 0), Y = TopY - 75 };
            tab.SetEnabled(_actionAnimation == ActionAnimationKind.None);
            _content.AddChild(tab);
        }
    }

    /// <summary>
    /// The quality tab's left column. The overview shows the current grade and roll odds for
    /// several percent spans; the All Grades view lists every grade in a clipped list that scrolls
    /// with the shared offset.
    /// </summary>
    private void AddQualityTiers()
    {
        Clear(_recipeLayer);
        _recipeContent = null;
        _recipeScrollThumb = null;
        if (!ReferenceEquals(_recipeLayer.Parent, _content)) _content.AddChild(_recipeLayer);
        AddHeader(_recipeLayer, "Quality", LeftX + 12, TopY - 43, 22, UiAnchor.TopLeft);
        var currentQuality = ForgeState.GetPlayerQuality(_selectedSlot);
        if (!_showQualityGrades)
        {
            AddHeader(_recipeLayer, "CURRENT", LeftX + 12, TopY + 12, 15, UiAnchor.TopLeft, 0xb9b4c2);
            AddHeader(_recipeLayer, currentQuality is null ? "No Quality" : currentQuality.Name, LeftX + 12, TopY + 42, 23, UiAnchor.TopLeft, currentQuality?.Color ?? 0xc0c0c0);
            if (currentQuality is not null)
            {
                // The current percent is shown with the bounds of the grade that contains it.
                var currentGrade = QualityCatalog.Grade(currentQuality.Percent);
                AddHeader(_recipeLayer, $"{currentQuality.Display}  /  {currentGrade.Minimum}% to {currentGrade.Maximum}%", LeftX + 12, TopY + 77, 16, UiAnchor.TopLeft, 0xd8d5df);
            }
            AddHeader(_recipeLayer, "ROLL CHANCES", LeftX + 12, TopY + 146, 17, UiAnchor.TopLeft, _accent);
            // Each chance covers the grades lying completely inside the span.
            AddQualityChance("Below base", QualityChanceText(-25, -1), TopY + 183, 0xeea08c);
            AddQualityChance("0% to 49%", QualityChanceText(0, 49), TopY + 220, 0xb9d8c5);
            AddQualityChance("50% and above", QualityChanceText(50, 100), TopY + 257, 0xffe270);
            AddQualityChance("80% and above", QualityChanceText(80, 100), TopY + 305, 0xffe270);
            AddQualityChance("95% and above", QualityChanceText(95, 100), TopY + 342, 0xffffff);
            AddHeader(_recipeLayer, "Each roll replaces the previous value.", LeftX + 12, TopY + 405, 15, UiAnchor.TopLeft, 0xc8ada3);
        }
        else
        {
            var grades = QualityCatalog.All;
            int listY = 222;
            int maxGradeScroll = GetRecipeMaxScroll(grades.Length, QualityGradeRowHeight, QualityGradeListHeight);
            _recipeScrollOffset = Math.Clamp(_recipeScrollOffset, 0, maxGradeScroll);
            var clip = _recipeLayer.AddChild(new Container(new ContainerConfig
            {
                X = LeftX,
                Y = listY,
                Width = LeftWidth,
                Height = QualityGradeListHeight,
                EnableClip = true
            }));
            _recipeContent = clip.AddChild(new Sprite());
            for (int i = 0; i < grades.Length; i++)
            {
                var grade = grades[i];
                int rowY = 10 + i * QualityGradeRowHeight;
                // The grade containing the current percent is marked with an accent bar at the
                // row's left edge.
                if (currentQuality is not null && currentQuality.Percent >= grade.Minimum && currentQuality.Percent <= grade.Maximum)
                    AddLine(_recipeContent, 8, rowY, 3, 24, _accent, 1);
                AddHeader(_recipeContent, grade.Name, 16, rowY, 17, UiAnchor.TopLeft, grade.Color);
                AddHeader(_recipeContent, $"{grade.Minimum}% to {grade.Maximum}%", 285, rowY + 2, 14, UiAnchor.TopRight, 0xb9b4c2);
            }
            if (maxGradeScroll > 0)
            {
                AddLine(_recipeLayer, LeftX + LeftWidth - 6, listY + 8, 3, QualityGradeListHeight - 16, 0xffffff, 0.08f);
                _recipeScrollThumb = _recipeLayer.AddChild(new ColorRect(new ColorRectConfig { X = LeftX + LeftWidth - 6, Y = listY + 8, Width = 3, Height = Math.Max(28, (QualityGradeListHeight - 16) * QualityGradeListHeight / (QualityGradeListHeight + maxGradeScroll)), Color = _accent, Alpha = 0.80f, MouseEnabled = false }));
                UpdateRecipeScrollPosition(maxGradeScroll);
            }
        }
        // Toggles between the overview and the grade list. When opening the list it scrolls so
        // that the current grade sits about 212 px below the list top.
        var viewButton = new ForgeButton(_showQualityGrades ? "Overview" : "All Grades", 116, 28, () =>
        {
            _showQualityGrades = !_showQualityGrades;
            var quality = ForgeState.GetPlayerQuality(_selectedSlot);
            // The index assumes grade rows advance in 5-point steps from -25. For example, 60%
            // gives (60 + 25) / 5 = 17 and an offset of 10 + 17 * 28 - 212 = 274, before clamping
            // to the list's maximum scroll.
            int visibleIndex = quality is null ? 0 : (Math.Clamp(quality.Percent, -25, 100) - -25) / 5;
            _recipeScrollOffset = _showQualityGrades ? Math.Clamp(10 + visibleIndex * QualityGradeRowHeight - 212, 0, GetRecipeMaxScroll(QualityCatalog.All.Length, QualityGradeRowHeight, QualityGradeListHeight)) : 0;
            Refresh();
        }, 14, 0x454545, 0xb8792d, 0x5c3815)
        { X = LeftX + LeftWidth - 118, Y = TopY - 43 };
        _recipeLayer.AddChild(viewButton);
    }

    private void AddQualityChance(string label, string chance, int y, uint color)
    {
        AddHeader(_recipeLayer, label, LeftX + 12, y, 17, UiAnchor.TopLeft, color);
        AddHeader(_recipeLayer, chance, LeftX + LeftWidth - 12, y, 17, UiAnchor.TopRight, color);
    }

    /// <summary>
    /// Adds the weights of the grades whose whole range lies within minimum to maximum, as a
    /// percentage of the total weight with up to three decimals. A grade that straddles a bound is
    /// left out entirely.
    /// </summary>
    private static string QualityChanceText(int minimum, int maximum)
    {
        int matching = 0;
        foreach (var grade in QualityCatalog.All)
            if (grade.Minimum >= minimum && grade.Maximum <= maximum) matching += grade.Weight;
        return (100.0 * matching / QualityCatalog.TotalWeight).ToString("0.###", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Estimates the chance that a reroll beats the current percent. It treats each grade's weight
    /// as spread evenly over its integer percents and counts those above the current value. For a
    /// grade spanning 50 to 54 and a current 52, 54 - max(52, 49) = 2 of its 5 values count; at a
    /// current 40 all 5 count, and at 60 none do.
    /// </summary>
    private static string QualityImprovementChanceText(int currentPercent)
    {
        double improving = 0;
        foreach (var grade in QualityCatalog.All)
        {
            int improvedPercentages = Math.Max(0, grade.Maximum - Math.Max(currentPercent, grade.Minimum - 1));
            improving += grade.Weight * improvedPercentages / (double)(grade.Maximum - grade.Minimum + 1);
        }
        return (100.0 * improving / QualityCatalog.TotalWeight).ToString("0.####", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// The center panel of the quality tab. It shows the focused item, its grade, and up to eight
    /// stats with their values scaled by the current quality. Below them come the odds, the cost
    /// and the roll button with its two-click confirmation.
    /// </summary>
    private void AddQualityPanel()
    {
        var item = SelectedItem; bool ready = CanForgeItem(item);
        var quality = ready ? ForgeState.GetPlayerQuality(_selectedSlot) : null;
        int centerX = CenterX + CenterWidth / 2;
        var slot = CreateItemSlot(ready ? item : null, SlotSize, ready ? SlotSelectedTint : SlotTint);
        slot.X = centerX - SlotSize / 2; slot.Y = CraftRecipeTopY;
        slot.SetTradeDetails(quality, ready ? ForgeState.GetPlayerEnchant(_selectedSlot) : null);
        _stationContent.AddChild(slot);
        AddCenteredInfoText(ready ? item.DisplayName : "Select equipment", CraftRecipeTopY + 75, ready && item.HasCustomRarity ? item.RarityColor : 0xffffff, 22);
        AddCenteredInfoText(quality is null ? "No Quality" : quality.Name + " (" + quality.Display + ")", CraftRecipeTopY + 111, quality?.Color ?? 0xb9b4c2, 24);
        var rows = new List<(string Name, int Value)>();
        // Damage rows come from the projectile data; stat rows only for stats that QualityCatalog
        // indexes.
        if (ready && item!.Projectiles is not null) { rows.Add(("Min Damage", item.Projectiles.MinDamage)); rows.Add(("Max Damage", item.Projectiles.MaxDamage)); }
        if (ready) foreach (var boost in item.StatBoosts ?? [])
        {
            int index = QualityCatalog.StatIndex(boost.Stat);
            if (index >= 0) rows.Add((StatCode(index), boost.Amount));
        }
        int columnWidth = (CenterWidth - 48) / 2;
        // Up to eight rows in two columns of four: i / 4 picks the column and i % 4 the row, 30 px
        // apart.
        for (int i = 0; i < Math.Min(8, rows.Count); i++)
        {
            var row = rows[i];
            // With no quality the value is unchanged; the colour shows whether scaling lowers or
            // raises it.
            int value = quality?.Scale(row.Value) ?? row.Value;
            AddHeader($"{row.Name}   {row.Value} > {value}", CenterX + 24 + i / 4 * columnWidth, CraftRecipeTopY + 165 + i % 4 * 30, 16, UiAnchor.TopLeft, value < row.Value ? 0xeea08cU : value > row.Value ? 0x91d8acU : 0xb9b4c2U);
        }
        string token = _selectedToken;
        // The first quality costs 1 Material; every reroll costs EnchantInfo.RollCost Scrap.
        bool enough = quality is null ? ForgeState.Material >= 1 : ForgeState.Scrap >= EnchantInfo.RollCost;
        // The confirm state only counts for the same slot and the same percent and before its
        // deadline; a change to any of them silently disarms it.
        bool capping = _qualityConfirmationPending && quality is not null && _qualityConfirmSlot == _selectedSlot && _qualityConfirmPercent == quality.Percent && Main.GetTime() < _qualityConfirmUntil;
        AddCenteredInfoText(quality is null ? QualityChanceText(-25, -1) + " of rolls are below base stats" : "Chance to improve: " + QualityImprovementChanceText(quality.Percent), CraftRecipeTopY + 295, 0xc8ada3, 15);
        AddCenteredInfoText(quality is null ? $"{1} Material" : $"{EnchantInfo.RollCost} Scrap", CraftRecipeTopY + 327, enough ? 0x91d8acU : 0xeea08cU, 18);
        var button = new ForgeButton(capping ? "Confirm Reroll" : quality is null ? "Roll Quality" : "Reroll Quality", 260, 46, () =>
        {
            bool confirm = _qualityConfirmationPending && quality is not null && _qualityConfirmSlot == _selectedSlot && _qualityConfirmPercent == quality.Percent && Main.GetTime() < _qualityConfirmUntil;
            // Rerolling a value of 50% or more needs two clicks. The first arms a 6 s window and
            // shows the warning; the second, if still valid, sends the roll.
            if (quality is not null && quality.Percent >= 50 && !confirm)
            {
                _qualityConfirmationPending = true;
                _qualityConfirmSlot = _selectedSlot;
                _qualityConfirmPercent = quality.Percent;
                _qualityConfirmUntil = Main.GetTime() + 6000;
                Refresh();
                return;
            }
            _qualityConfirmationPending = false;
            // The token is captured when the panel is built, so the request names the slot that
            // was focused then.
            BeginQualityAction(() => { if (quality is null) ForgeState.BuyQuality(token); else ForgeState.RollQuality(token); });
        }, 16, 0x87551f, 0xb8792d, 0x5c3815)
        { X = centerX - 130, Y = PanelHeight - 162 };
        button.SetEnabled(ready && enough && _actionAnimation == ActionAnimationKind.None);
        _stationContent.AddChild(button);
        if (capping) AddCenteredInfoText("Current " + quality!.Display + " will be replaced", PanelHeight - 109, 0xeea08c, 15);
    }

    /// <summary>
    /// Re-checks the tab and item at click time, because the panel's closure may outlive the state
    /// it was built from.
    /// </summary>
    private void BeginQualityAction(System.Action action)
    {
        if (!IsQuality || !CanForgeItem(SelectedItem)) return;
        BeginStationAction(action);
    }

    /// <summary>
    /// The center panel of the recipe tab: name, summary, formula, requirements scaled by quantity,
    /// potion quantity buttons and the Create button. Nothing is shown when the selected recipe is
    /// filtered out.
    /// </summary>
    private void AddCraftPanel()
    {
        int centerX = CenterX + CenterWidth / 2;
        if (_selectedRecipe is null || !GetVisibleRecipes().Contains(_selectedRecipe))
        {
            AddCenteredInfoText("No recipes match this filter", CraftRecipeTopY + 90, 0xb9b4c2, 20);
            return;
        }
        bool potionRecipe = RecipeGroup(_selectedRecipe) == "Potions";
        int maximum = GetMaxCraftCount(_selectedRecipe);
        // Max resolves to the craftable maximum but never below 1. With nothing craftable the
        // quantity is 1, and canCraft below is false.
        int quantity = Math.Max(1, _craftQuantity == 0 ? maximum : _craftQuantity);
        AddCenteredInfoText(_selectedRecipe.Name, CraftRecipeTopY - 20, _secondaryAccent, 24);
        AddCenteredInfoText(_selectedRecipe.Summary, CraftRecipeTopY + 17, 0xb9b4c2, 15);
        AddRecipeFormula(_selectedRecipe, CenterX + 24, CraftRecipeTopY + 63, quantity);
        int y = CraftRecipeTopY + 165; AddHeader("REQUIREMENTS", CenterX + 50, y, 18, UiAnchor.TopLeft, _accent); y += 30;
        // Requirements are multiplied by the quantity; for example, 5 potions needing 2 of an item
        // each need 10.
        foreach (var input in _selectedRecipe.Inputs) { AddRequirement(input.ItemName, CountPlayerItems(input.ItemName), input.Count * quantity, y); y += 32; }
        if (_selectedRecipe.ScrapCost > 0) { AddRequirement("Scrap", ForgeState.Scrap, _selectedRecipe.ScrapCost * quantity, y); y += 32; }
        if (_selectedRecipe.MaterialCost > 0) AddRequirement("Material", ForgeState.Material, _selectedRecipe.MaterialCost * quantity, y);
        if (potionRecipe)
        {
            // Each tuple is a label, the quantity it sets (0 for Max) and its column position, 84
            // px apart.
            var quantities = new[] { ("1", 1, 0), ("5", 5, 1), ("Max", 0, 2) };
            int buttonsTop = CraftRecipeTopY + 296;
            int resultY = CraftRecipeTopY + 342;
            foreach (var (label, value, order) in quantities)
            {
                var quantityButton = new ForgeButton(label, 72, 30, () => { _craftQuantity = value; Refresh(); }, 15, _craftQuantity == value ? 0x87551fu : 0x454545, 0xb8792d, 0x5c3815)
                { X = centerX - 120 + order * 84, Y = buttonsTop };
                // Max is disabled when not even one craft is affordable.
                quantityButton.SetEnabled(value != 0 || maximum > 0);
                _stationContent.AddChild(quantityButton);
            }
            AddCenteredInfoText($"Total: {_selectedRecipe.ScrapCost * quantity} Scrap  /  {quantity} potions", resultY, 0xb9b4c2, 15);
        }
        bool canCraft = maximum >= quantity;
        string recipeId = _selectedRecipe.Id;
        int actionY = potionRecipe ? PanelHeight - 162 : PanelHeight - 241;
        // The recipe id and quantity are captured now, and _lastCraftQuantity is stored before the
        // animation, which reads it for its badge.
        var button = new ForgeButton(quantity == 1 ? "Create Item" : $"Create {quantity} Items", 230, 46, () => { _lastCraftQuantity = quantity; BeginStationAction(() => ForgeState.Craft(recipeId, quantity)); }, 17, 0x87551f, 0xb8792d, 0x5c3815)
        { X = centerX - 115, Y = actionY };
        button.SetEnabled(canCraft);
        _stationContent.AddChild(button);
        if (!canCraft) AddCenteredInfoText("Missing ingredients or currency", actionY + 58, 0xc8ada3, 16);
    }

    /// <summary>
    /// One requirement line, with the name on the left and owned / required on the right, green
    /// once owned covers required.
    /// </summary>
    private void AddRequirement(string name, int owned, int required, int y)
    {
        _stationContent.AddChild(new SimpleText(new TextConfig { Text = name, X = CenterX + 50, Y = y, FontSize = 18, FontType = FontType.Bold, Color = 0xd8d5df, MaxWidth = CenterWidth - 215 }));
        AddHeader($"{owned:N0} / {required:N0}", CenterX + CenterWidth - 50, y, 18, UiAnchor.TopRight, owned >= required ? 0x91d8acU : 0xeea08cU);
    }

    /// <summary>
    /// The dismantle mode's left column: a three-step guide while nothing is selected, otherwise
    /// the selected items in slot order and a Clear button. Below that sits a protect toggle for
    /// the focused slot.
    /// </summary>
    private void AddSalvageSelectionList()
    {
        AddHeader(_content, "Selected Items", LeftX + 12, TopY - 43, 22, UiAnchor.TopLeft);
        AddHeader(_content, $"{_salvageSelection.Count} / 16", LeftX + LeftWidth - 12, TopY - 35, 16, UiAnchor.TopRight, _accent);
        if (_salvageSelection.Count == 0)
        {
            AddGuideStep("01", "Choose equipment", "Select inventory items on the right.\nEquipped items stay safe.", TopY + 20);
            AddGuideStep("02", "Review and confirm", "The forge shows the total return\nbefore anything is destroyed.", TopY + 120);
            AddGuideStep("03", "Protect favorites", "Select an item, then lock it\nagainst accidental salvage.", TopY + 220);
        }
        else
        {
            var inventory = Map.LocalPlayer?.Equipment;
            int row = 0;
            foreach (int slot in _salvageSelection.Keys.Order())
            {
                // A slot whose item vanished before the next prune shows a placeholder instead of
                // a name.
                string name = inventory?[slot]?.DisplayName ?? "Item changed";
                _content.AddChild(new SimpleText(new TextConfig { Text = TokenForSlot(slot).ToUpperInvariant() + "  " + name, X = LeftX + 12, Y = TopY + 12 + row++ * 27, FontSize = 14, FontType = FontType.Bold, Color = 0xe5d4cc, MaxWidth = 268 }));
            }
            var clearButton = new ForgeButton("Clear selection", 260, 38, () => { _salvageSelection.Clear(); _salvageInstanceIds.Clear(); _confirmSalvage = false; Refresh(); }, 14, 0x414141, 0x5a5a5a, 0x292929)
            { X = LeftX + 18, Y = TopY + 455 };
            _content.AddChild(clearButton);
        }
        // Protection is offered only for inventory and backpack slots 4 to 19 holding an item;
        // equipped slots are never dismantled anyway.
        if (_selectedSlot >= 4 && _selectedSlot < 20 && SelectedItem is not null)
        {
            bool protectedItem = ForgeState.IsProtected(_selectedSlot);
            string token = TokenForSlot(_selectedSlot);
            var protectButton = new ForgeButton(protectedItem ? "Unprotect focused item" : "Protect focused item", 260, 38, () => ForgeState.ToggleProtection(token), 14, protectedItem ? 0x6a3a24u : 0x404552, 0x786352, 0x30343d)
            { X = LeftX + 18, Y = TopY + 505 };
            protectButton.SetEnabled(_actionAnimation == ActionAnimationKind.None);
            _content.AddChild(protectButton);
        }
    }

    /// <summary>
    /// The dismantle center panel. It shows the focused item, the summed Scrap and Material
    /// recovery ranges of the batch, and either a Review button or the Cancel / Destroy pair once
    /// confirmation is active.
    /// </summary>
    private void AddSalvagePanel()
    {
        int centerX = CenterX + CenterWidth / 2;
        var item = SelectedItem;
        bool protectedItem = _selectedSlot >= 0 && ForgeState.IsProtected(_selectedSlot);
        var selected = _salvageSelection.OrderBy(pair => pair.Key).ToArray();
        // Items that no longer yield salvage contribute a default range of zeros to the totals.
        ForgeSalvageRange[] ranges = selected.Select(pair => TryGetSalvage(Map.LocalPlayer?.Equipment[pair.Key], out var range) ? range : default).ToArray();
        AddCenteredInfoText(_confirmSalvage ? "CONFIRM DISMANTLING" : "FORGE / SALVAGE", TopY - 43, _accent, 18);
        var slot = CreateItemSlot(item, 96, item != null ? SlotSelectedTint : SlotTint);
        slot.X = centerX - 48; slot.Y = TopY + 50;
        _stationContent.AddChild(slot);
        if (_confirmSalvage)
        {
            AddCenteredInfoText($"Destroy {selected.Length} selected {(selected.Length == 1 ? "item" : "items")}?", TopY + 191, 0xffffff, 24);
            AddCenteredInfoText("This cannot be undone. Check the items on the left.", TopY + 230, 0xe6a296, 16);
        }
        else if (item == null) { AddCenteredInfoText("Choose equipment from your inventory", TopY + 191, 0xffffff, 23); AddCenteredInfoText("Click more slots to dismantle several items together.", TopY + 230, 0xb9b4c2, 16); }
        else { AddCenteredInfoText(item.DisplayName, TopY + 191, 0xffffff, 23); AddCenteredInfoText(protectedItem ? "PROTECTED / click Unprotect on the left" : !CanDismantle(item) ? "This item cannot be dismantled" : $"{selected.Length} selected / {GetRarity(item)}", TopY + 230, protectedItem || !CanDismantle(item) ? 0xeea08c : _secondaryAccent, 15); }
        int totalScrapMin = ranges.Sum(range => range.ScrapMin), totalScrapMax = ranges.Sum(range => range.ScrapMax);
        int totalMaterialMin = ranges.Sum(range => range.MaterialMin), totalMaterialMax = ranges.Sum(range => range.MaterialMax);
        if (selected.Length > 0)
        {
            AddRewardCard("Scrap", $"{totalScrapMin:N0}-{totalScrapMax:N0}", centerX - 150, TopY + 306);
            AddRewardCard("Material", $"{totalMaterialMin:N0}-{totalMaterialMax:N0}", centerX + 18, TopY + 306);
            AddCenteredInfoText("Base recovery shown; bonuses may increase Scrap.", TopY + 370, 0xb9b4c2, 14);
        }
        else AddCenteredInfoText("Select an item to preview recovery.", TopY + 320, 0xb9b4c2, 16);
        if (_confirmSalvage)
        {
            var cancelButton = new ForgeButton("Cancel", 148, 44, () => { _confirmSalvage = false; Refresh(); }, 16, 0x484848, 0x606060, 0x303030)
            { X = centerX - 157, Y = PanelHeight - 162 };
            // The Destroy button checks the snapshot taken when the panel was built against the
            // live inventory, protection flags and instance ids. Any mismatch leaves confirmation
            // and rebuilds instead of sending.
            var destroyButton = new ForgeButton("Destroy items", 148, 44, () =>
            {
                var inventory = Map.LocalPlayer?.Equipment;
                if (inventory == null || selected.Any(pair =>
                    inventory[pair.Key]?.ObjectType != pair.Value || ForgeState.IsProtected(pair.Key) ||
                    (_salvageInstanceIds.TryGetValue(pair.Key, out string expectedInstance) && expectedInstance.Length > 0 && expectedInstance != ForgeState.GetItemInstanceId(pair.Key))))
                {
                    _confirmSalvage = false;
                    Refresh();
                    return;
                }
                // Each entry is encoded as token:type, plus :instance when an id was recorded,
                // with the id URI-escaped; entries are joined by commas. For example, slot 5
                // holding type 100 without an id becomes 2:100.
                string payload = string.Join(',', selected.Select(pair =>
                {
                    string instanceId = _salvageInstanceIds.TryGetValue(pair.Key, out string selectedInstance) ? selectedInstance : "";
                    return $"{TokenForSlot(pair.Key)}:{pair.Value}" + (instanceId.Length > 0 ? ":" + Uri.EscapeDataString(instanceId) : "");
                }));
                _confirmSalvage = false;
                BeginStationAction(() => ForgeState.DismantleBatch(payload));
            }, 16, 0x782c22, 0xa94130, 0x501d17)
            { X = centerX + 9, Y = PanelHeight - 162 };
            _stationContent.AddChild(cancelButton);
            _stationContent.AddChild(destroyButton);
        }
        else
        {
            var reviewButton = new ForgeButton($"Review {selected.Length} {(selected.Length == 1 ? "item" : "items")}", 230, 46, () => { _confirmSalvage = true; Refresh(); }, 17, 0x782c22, 0xa94130, 0x501d17)
            { X = centerX - 115, Y = PanelHeight - 162 };
            reviewButton.SetEnabled(selected.Length > 0 && _actionAnimation == ActionAnimationKind.None);
            _stationContent.AddChild(reviewButton);
        }
    }

    /// <summary>
    /// Maps a slot index to the token the forge calls take: slots 0 to 3 become e1 to e4, 4 to 11
    /// become 1 to 8, and 12 and up become b1 and onward. Slot 13 gives b2, the same as the grid's
    /// lowercased B2 label.
    /// </summary>
    private static string TokenForSlot(int slot) => slot < 12 ? (slot < 4 ? "e" + (slot + 1) : (slot - 3).ToString()) : "b" + (slot - 11);

    private void AddGuideStep(string number, string title, string description, int y)
    {
        AddHeader(_content, number, LeftX + 12, y, 20, UiAnchor.TopLeft, _accent);
        AddHeader(_content, title, LeftX + 50, y, 18, UiAnchor.TopLeft, 0xffffff);
        _content.AddChild(new SimpleText(new TextConfig { Text = description, X = LeftX + 50, Y = y + 30, FontSize = 15, FontType = FontType.Bold, Color = 0xaaa5b2, MaxWidth = 240 }));
    }

    private void AddSelectedItemPanel()
    {
        AddEnchantWorkbench();
    }

    /// <summary>
    /// The right column: four equipped slots, eight inventory slots and eight backpack slots, the
    /// last group drawn disabled when the player has no backpack.
    /// </summary>
    private void AddPlayerSlots()
    {
        bool hasBackPack = Map.LocalPlayer?.HasBackPack ?? false;
        AddHeader(_content, "Your Items", RightX + PlayerGridWidth / 2, TopY - 43, 22, UiAnchor.TopCenter);
        AddHeader(_content, "EQUIPPED", RightX + 2, TopY + 18, 15, UiAnchor.TopLeft, 0xb6b2c0);
        AddSlotGrid(0, 4, "E", RightX, TopY + 43, true);
        AddHeader(_content, "INVENTORY", RightX + 2, TopY + 116, 15, UiAnchor.TopLeft, 0xb6b2c0);
        AddSlotGrid(4, 8, "", RightX, 285, true);
        AddHeader(_content, hasBackPack ? "BACKPACK" : "BACKPACK  /  LOCKED", RightX + 2, TopY + 282, 15, UiAnchor.TopLeft, hasBackPack ? 0xb6b2c0U : 0x807d8aU);
        AddSlotGrid(12, 8, "B", RightX, 451, hasBackPack);
    }

    /// <summary>
    /// Lays out count slots four per row with a 64 px step. The label token restarts at 1 for each
    /// group and gets an E or B prefix for equipped or backpack slots.
    /// </summary>
    private void AddSlotGrid(int firstSlot, int count, string tokenPrefix, int x, int y, bool enabled)
    {
        for (int i = 0; i < count; i++)
        {
            int slot = firstSlot + i;
            string token = tokenPrefix switch { "E" => $"E{i + 1}", "B" => $"B{i + 1}", _ => $"{i + 1}" };
            AddForgeSlot(slot, token, x + i % 4 * (SlotSize + SlotGap), y + i / 4 * (SlotSize + SlotGap), enabled);
        }
    }

    /// <summary>
    /// Draws one slot, with its tint reflecting selection and eligibility in the current mode. It
    /// also draws the quality and enchant details, a LOCK label for protected items in Dismantle,
    /// and the token when the slot is empty. The click handler carries the selection logic.
    /// </summary>
    private void AddForgeSlot(int slot, string token, int x, int y, bool enabled)
    {
        var player = Map.LocalPlayer; var item = player != null && slot < player.Equipment.Length ? player.Equipment[slot] : null;
        // In Dismantle, selected means being in the batch; elsewhere it means being the single
        // focused slot. On the recipe tab no slot is ever selected.
        bool selected = _mode == ForgeMode.Dismantle ? _salvageSelection.ContainsKey(slot) : !IsCrafting && enabled && item != null && slot == _selectedSlot;
        // Blocked covers a disabled group. In Dismantle it also covers every equipped slot and
        // items that cannot be salvaged or are protected; in the other non-recipe views it covers
        // items CanForgeItem rejects.
        bool blocked = !enabled || _mode == ForgeMode.Dismantle && (slot < 4 || item != null && (!CanDismantle(item) || ForgeState.IsProtected(slot)))
            || _mode != ForgeMode.Dismantle && !IsCrafting && item != null && !CanForgeItem(item);
        var icon = CreateItemSlot(item, SlotSize, selected ? SlotSelectedTint : blocked ? SlotBlockedTint : SlotTint);
        icon.X = x; icon.Y = y;
        icon.SetTradeDetails(ForgeState.GetPlayerQuality(slot), ForgeState.GetPlayerEnchant(slot));
        _content.AddChild(icon);
        if (_mode == ForgeMode.Dismantle && item != null && ForgeState.IsProtected(slot))
            AddHeader(_content, "LOCK", x + SlotSize / 2, y + SlotSize - 15, 10, UiAnchor.TopCenter, 0xffe270);
        if (item == null) _content.AddChild(new SimpleText(new TextConfig { Text = token, X = x + SlotSize / 2, Y = y + SlotSize / 2, FontSize = 18, FontType = FontType.Bold, Color = enabled ? 0x4b4b4bU : 0x303030U, Anchor = UiAnchor.Center }));
        icon.AddEventListener<MouseEvent>(MouseEvent.LeftUp, () =>
        {
            // Clicks do nothing on empty or disabled slots, on the recipe tab and during an
            // animation.
            if (!enabled || item == null || IsCrafting || _actionAnimation != ActionAnimationKind.None) return;
            if (_mode == ForgeMode.Dismantle)
            {
                // A protected item can still be focused, so its Unprotect button appears, but
                // Remove fails and the protection check keeps it out of the batch.
                if (slot < 4 || !CanDismantle(item)) return;
                _selectedSlot = slot; _selectedToken = token.ToLowerInvariant(); _confirmSalvage = false;
                // A second click removes the slot from the batch. Otherwise the type and current
                // instance id are recorded for the later checks.
                if (!_salvageSelection.Remove(slot) && CanDismantle(item) && !ForgeState.IsProtected(slot))
                {
                    _salvageSelection[slot] = item.ObjectType;
                    _salvageInstanceIds[slot] = ForgeState.GetItemInstanceId(slot);
                }
                else _salvageInstanceIds.Remove(slot);
                Refresh();
            }
            else
            {
                if (blocked) return;
                if (_mode == ForgeMode.Enchant) ClearEnchantComparison();
                // Clicking the focused slot again clears the focus; any other eligible slot takes
                // it.
                _selectedToken = selected ? "" : token.ToLowerInvariant(); _selectedSlot = selected ? -1 : slot; Refresh();
            }
        });
    }

    /// <summary>
    /// Draws ingredients, + signs, = and the output in one centered row. At quantity 1 each unit
    /// gets its own icon if the row fits; otherwise one icon per input shows the scaled count.
    /// </summary>
    private void AddRecipeFormula(ForgeRecipe recipe, int x, int y, int quantity = 1)
    {
        var ingredients = quantity == 1 ? ExpandInputs(recipe) : [];
        // The available width is 612 - 48 = 564 px. Five unit icons need 5 * 90 + 56 = 506 px and
        // fit; six need 596 px and collapse to counted inputs.
        if (ingredients.Length == 0 || ingredients.Length * 90 + SlotSize > CenterWidth - 48)
            ingredients = recipe.Inputs.Select(input => new CraftIngredient(input.ItemName, input.Count * quantity)).ToArray();
        int spacing = 34;
        // Each ingredient takes a slot plus a 34 px gap, and the output takes one more slot. For
        // example, two ingredients need 236 px and start (564 - 236) / 2 = 164 px in.
        int formulaWidth = ingredients.Length * SlotSize + ingredients.Length * spacing + SlotSize;
        int formulaX = x + Math.Max(0, (CenterWidth - 48 - formulaWidth) / 2);
        for (int i = 0; i < ingredients.Length; i++)
        {
            AddRecipeSlot(ingredients[i], formulaX, y, SlotSize, 40);
            formulaX += SlotSize;
            AddFormulaSign(_stationContent, i < ingredients.Length - 1 ? "+" : "=", formulaX + 17, y + SlotSize / 2, 26);
            formulaX += spacing;
        }
        AddRecipeSlot(new CraftIngredient(recipe.OutputName, quantity), formulaX, y, SlotSize, 40);
    }

    private void AddRecipeSlot(CraftIngredient ingredient, int x, int y, int slotSize,
        int iconSize) => AddRecipeSlot(_stationContent, ingredient, x, y, slotSize, iconSize);

    /// <summary>
    /// The count badge under a slot only appears for counts above 1.
    /// </summary>
    private static void AddRecipeSlot(Sprite parent, CraftIngredient ingredient, int x, int y, int slotSize, int iconSize)
    {
        var icon = CreateItemSlot(TryGetItem(ingredient.ItemName), slotSize);
        icon.X = x;
        icon.Y = y;
        parent.AddChild(icon);
        if (ingredient.Count > 1)
            AddHeader(parent, $"x{ingredient.Count}", x + slotSize / 2, y + slotSize + 8,
                15, UiAnchor.TopCenter, 0xd8d5df);
    }

    private static void AddFormulaSign(Sprite parent, string text, int x, int y, int fontSize) =>
        parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = 0xffff8f,
            Anchor = UiAnchor.Center
        }));

    /// <summary>
    /// The icon texture is taken from the Currency folder of the UI atlas by the label, so the
    /// label must match an atlas name such as Scrap or Material.
    /// </summary>
    private void AddRewardCard(string label, string value, int x, int y)
    {
        _stationContent.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = TextureHelper.FromUiAtlas("Currency/" + label),
            X = x,
            Y = y + 10,
            Width = 32,
            Height = 32,
            OutlineEnabled = false,
            GlowEnabled = false
        }));
        AddHeader(label, x + 44, y + 4, 13, UiAnchor.TopLeft, 0xb9a7a1);
        AddHeader(value, x + 44, y + 24, 21, UiAnchor.TopLeft, _secondaryAccent);
    }

    private static void AddLine(Sprite parent, int x, int y, int width, int height, uint color, float alpha)
    {
        parent.AddChild(new ColorRect(new ColorRectConfig { X = x, Y = y, Width = width, Height = height, Color = color, Alpha = alpha, MouseEnabled = false }));
    }

    private void AddHeader(string text, int x, int y, int size, UiAnchor anchor = UiAnchor.TopLeft, uint color = 0xffffff) => AddHeader(_stationContent, text, x, y, size, anchor, color);
    private static void AddHeader(Sprite parent, string text, int x, int y, int size, UiAnchor anchor = UiAnchor.TopLeft, uint color = 0xffffff)
    { parent.AddChild(new SimpleText(new TextConfig { Text = text, X = x, Y = y, FontSize = size, FontType = FontType.Bold, Color = color, OutlineThickness = 1, Anchor = anchor })); }
    private void AddCenteredInfoText(string text, int y, uint color, int fontSize = 16)
    {
        _stationContent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = CenterX + CenterWidth / 2,
            Y = y,
            FontSize = fontSize,
            FontType = FontType.Bold,
            Color = color,
            MaxWidth = CenterWidth - 96,
            Anchor = UiAnchor.TopCenter
        }));
    }

    /// <summary>
    /// Returns null unless the name is non-blank, maps to an object type, passes the base item pool
    /// check and has item data.
    /// </summary>
    private static ItemDesc TryGetItem(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName) || !ObjectLibrary.IdToObjectType.TryGetValue(itemName, out var objectType) || !global::Common.Game.BaseItemPoolCatalog.IsAllowed(objectType) || !ObjectLibrary.TypeToItem.TryGetValue(objectType, out var item)) return null;
        return item;
    }

    /// <summary>
    /// Turns counted inputs into one entry per unit, or an empty array for a disallowed recipe. For
    /// example, 2 of A and 1 of B give A, A, B.
    /// </summary>
    private static CraftIngredient[] ExpandInputs(ForgeRecipe recipe)
    {
        if (!ActiveItemPool.IsRecipeAllowed(recipe)) return [];
        var expanded = new CraftIngredient[recipe.Inputs.Sum(input => Math.Max(0, input.Count))];
        int index = 0;
        foreach (var input in recipe.Inputs)
            for (int i = 0; i < input.Count; i++) expanded[index++] = new CraftIngredient(input.ItemName, 1);
        return expanded;
    }

    /// <summary>
    /// True only for an allowed recipe whose item inputs are all held and whose Scrap and Material
    /// costs are covered, for a single craft.
    /// </summary>
    private static bool HasIngredients(ForgeRecipe recipe)
    {
        if (!ActiveItemPool.IsRecipeAllowed(recipe)) return false;
        foreach (var input in recipe.Inputs)
            if (CountPlayerItems(input.ItemName) < input.Count)
                return false;
        return ForgeState.Scrap >= recipe.ScrapCost && ForgeState.Material >= recipe.MaterialCost;
    }

    /// <summary>
    /// The number of crafts affordable at once, capped at 16: the lowest of held items divided by
    /// the per-craft need and of each currency divided by its cost. For example, 7 held against 2
    /// needed gives 3, and 500 Scrap against a cost of 200 gives 2, so the result is 2.
    /// </summary>
    private static int GetMaxCraftCount(ForgeRecipe recipe)
    {
        if (!ActiveItemPool.IsRecipeAllowed(recipe) || recipe.Inputs.Length == 0) return 0;
        int maximum = 16;
        foreach (var input in recipe.Inputs)
            maximum = Math.Min(maximum, CountPlayerItems(input.ItemName) / input.Count);
        if (recipe.ScrapCost > 0) maximum = Math.Min(maximum, ForgeState.Scrap / recipe.ScrapCost);
        if (recipe.MaterialCost > 0) maximum = Math.Min(maximum, ForgeState.Material / recipe.MaterialCost);
        return maximum;
    }

    /// <summary>
    /// Counts matching items in the inventory slots 4 to 11, plus 12 to 19 with a backpack,
    /// comparing ObjectId without regard to case; equipped slots are never counted.
    /// </summary>
    private static int CountPlayerItems(string itemName)
    {
        var player = Map.LocalPlayer;
        if (player == null) return 0;
        int count = 0;
        int itemSlots = Math.Min(player.Equipment.Length, player.HasBackPack ? 20 : 12);
        for (int i = 4; i < itemSlots; i++)
            if (string.Equals(player.Equipment[i]?.ObjectId, itemName, StringComparison.OrdinalIgnoreCase)) count++;
        return count;
    }

    /// <summary>
    /// Blank or missing rarity is shown as Common.
    /// </summary>
    private static string GetRarity(ItemDesc item) => !string.IsNullOrWhiteSpace(item?.Rarity) ? item.Rarity : "Common";
    private static bool CanDismantle(ItemDesc item) => TryGetSalvage(item, out _);
    /// <summary>
    /// An item can be dismantled when it is pool equipment and the salvage catalog has a range for
    /// its type, slot, tier, rarity and consumable and potion flags. The range is default when it
    /// cannot.
    /// </summary>
    private static bool TryGetSalvage(ItemDesc item, out ForgeSalvageRange range)
    {
        range = default;
        return ActiveItemPool.IsEquipment(item) && ForgeSalvageCatalog.TryGet(item.ObjectType, item.SlotType, item.Tier, item.Rarity, item.Consumable, item.Potion, out range);
    }
    /// <summary>
    /// Enchanting and quality require pool equipment that is neither consumable nor a potion, with
    /// a positive slot type other than 10.
    /// </summary>
    private static bool CanForgeItem(ItemDesc item) => ActiveItemPool.IsEquipment(item) && !item.Consumable && !item.Potion && item.SlotType > 0 && item.SlotType != 10;
    /// <summary>
    /// Short labels for the stat indexes used in the quality preview; unknown indexes read STAT.
    /// </summary>
    private static string StatCode(int index) => index switch { 0 => "HP", 1 => "MP", 2 => "ATK", 3 => "DEF", 4 => "SPD", 5 => "VIT", 6 => "WIS", 7 => "DEX", _ => "STAT" };
    /// <summary>
    /// A change detector over the first 20 slot types and the backpack flag. It is not unique, only
    /// a cheap way to notice change.
    /// </summary>
    private static int GetInventoryHash()
    {
        var player = Map.LocalPlayer;
        if (player == null) return 0;
        int hash = 17;
        for (int i = 0; i < Math.Min(player.Equipment.Length, 20); i++) hash = hash * 31 + (player.Equipment[i]?.ObjectType ?? 0);
        hash = hash * 31 + (player.HasBackPack ? 1 : 0);
        return hash;
    }
    /// <summary>
    /// Removes children from the front until none remain.
    /// </summary>
    private static void Clear(Sprite sprite) { while (sprite.NumChildren > 0) sprite.RemoveChildAt(0); }

    /// <summary>
    /// Builds an item tile of the given size with a 40 px icon, or 64 px for tiles larger than a
    /// standard slot. A missing tint falls back to the neutral frame.
    /// </summary>
    private static ItemTile CreateItemSlot(ItemDesc item, int size, ColorTransform? tint = null)
    {
        var tile = new ItemTile(null, 0, false, default, true, 0, size, 0x545454, size > SlotSize ? 64 : 40, size, 0, 0, 0, 0, 0, 40, 0, false, null, true, true, true);
        tile.SetItem(item);
        tile.SetFrameStyle(tint ?? SlotTint);
        return tile;
    }

    /// <summary>
    /// Resetting the offset on the existing list first makes BuildEnchantCatalog read 0 and start
    /// the new filter at the top.
    /// </summary>
    private void SelectEnchantFilter(string filter)
    {
        _enchantFilter = filter;
        _enchantList?.SetOffset(0);
        AddEnchantList();
    }
    /// <summary>
    /// Rebuilds the enchant column with the filter buttons, the roll odds and a scroll list of
    /// enchant cards. The old list's offset is read before it is replaced, so ordinary refreshes
    /// keep their scroll position.
    /// </summary>
    private void BuildEnchantCatalog()
    {
        int offset = _enchantList?.Offset ?? 0;
        Clear(_recipeLayer);
        if (!ReferenceEquals(_recipeLayer.Parent, _content)) _content.AddChild(_recipeLayer);
        AddHeader(_recipeLayer, "Enchantments", LeftX + 4, TopY - 43, 24, UiAnchor.TopLeft);
        string[] filters = ["All", "Offense", "Defense", "Utility"];
        for (int i = 0; i < filters.Length; i++)
        {
            string filter = filters[i];
            var button = new ForgeButton(filter, 70, 30, () => SelectEnchantFilter(filter), 15, 0x65547c, 0x9974b5, 0x493a5d) { X = LeftX + i * 74, Y = TopY - 5 };
            button.SetSelected(filter == _enchantFilter);
            _recipeLayer.AddChild(button);
        }
        AddHeader(_recipeLayer, $"Roll: {EnchantPresentation.RollChance} each / {EnchantCatalog.All.Count} effects", LeftX + 4, TopY + 39, 16, UiAnchor.TopLeft, _secondaryAccent);
        AddHeader(_recipeLayer, "Filters only change this list, not the roll.", LeftX + 4, TopY + 61, 13, UiAnchor.TopLeft, 0xaaa5b2);
        // The filter only narrows the displayed cards; the reel and the roll odds always cover the
        // whole catalog.
        var entries = EnchantCatalog.All.Where(e => _enchantFilter == "All" || EnchantPresentation.Category(e) == _enchantFilter).ToArray();
        // The focused item's enchant id marks its card as CURRENT.
        string active = ForgeState.GetPlayerEnchant(_selectedSlot)?.Id;
        _enchantList = new CodexScrollList(LeftX, TopY + 88, LeftWidth, RecipeListHeight - 100);
        _recipeLayer.AddChild(_enchantList);
        // Each card is 160 px tall, with the glyph, name, chance, trigger, effect and activation
        // texts and a separator line, which is brighter on the current enchant.
        _enchantList.SetRows(entries.Length, 1, 160, (parent, row, width) =>
        {
            var enchant = entries[row]; uint color = EnchantPresentation.Color(enchant);
            AddEnchantGlyph(parent, EnchantPresentation.Category(enchant), 4, 9, color, 3);
            AddHeader(parent, enchant.Name, 35, 6, 20, UiAnchor.TopLeft, enchant.Id == active ? _secondaryAccent : 0xeeeaf3);
            AddHeader(parent, enchant.Id == active ? "CURRENT  /  " + EnchantPresentation.RollChance + " roll" : EnchantPresentation.RollChance + " roll", 35, 31, 14, UiAnchor.TopLeft, enchant.Id == active ? _secondaryAccent : 0xbfa8d4);
            EnchantText(parent, EnchantPresentation.Trigger(enchant), 4, 57, width - 10, 15, color);
            EnchantText(parent, EnchantPresentation.Effect(enchant), 4, 79, width - 10, 16, 0xddd7e5);
            EnchantText(parent, EnchantPresentation.Activation(enchant), 4, 127, width - 10, 14, 0xaaa5b2);
            AddLine(parent, 4, 152, width - 10, 1, _accent, enchant.Id == active ? 0.65f : 0.16f);
        });
        _enchantList.SetOffset(offset);
    }
    private static SimpleText EnchantText(Sprite parent, string text, int x, int y, int width, int size, uint color)
    {
        return parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text,
            X = x,
            Y = y,
            MaxWidth = width,
            FontSize = size,
            FontType = FontType.Bold,
            Color = color,
            OutlineThickness = 1
        }));
    }
    /// <summary>
    /// Draws a 7 by 7 glyph from strings, adding one square of the given pixel size for each
    /// character that is '1'; with pixel 3 the glyph spans 21 px.
    /// </summary>
    private static void AddEnchantGlyph(Sprite parent, string category, int x, int y, uint color, int pixel)
    {
        string[] rows = category switch
        {
            "Offense" => ["0000011", "0000111", "0001110", "1011100", "0111000", "1110100", "1000000"],
            "Defense" => ["1111111", "1001001", "1001001", "1001001", "0101010", "0011100", "0001000"],
            _ => ["0001000", "0001000", "0011100", "1111111", "0011100", "0001000", "0001000"]
        };
        for (int row = 0; row < rows.Length; row++)
            for (int column = 0; column < rows[row].Length; column++)
                if (rows[row][column] == '1') parent.AddChild(new ColorRect(new ColorRectConfig { X = x + column * pixel, Y = y + row * pixel, Width = pixel, Height = pixel, Color = color }));
    }
    /// <summary>
    /// Draws the table from stacked rectangles and five glyphs spaced 36 px apart on its top. When
    /// active, the glyphs and the top edge take the accent colours.
    /// </summary>
    private void DrawEnchantTable(Sprite parent, int center, int top, bool active)
    {
        AddLine(parent, center - 116, top, 232, 6, 0x746181, 1);
        AddLine(parent, center - 126, top + 6, 252, 8, 0x56445f, 1);
        AddLine(parent, center - 116, top + 14, 232, 12, 0x29232f, 1);
        AddLine(parent, center - 91, top + 26, 182, 7, 0x46384f, 1);
        AddLine(parent, center - 76, top + 33, 16, 14, 0x27212d, 1);
        AddLine(parent, center + 60, top + 33, 16, 14, 0x27212d, 1);
        AddLine(parent, center - 98, top + 47, 196, 3, 0x4d3b59, 0.8f);
        for (int x = -2; x <= 2; x++)
            AddEnchantGlyph(parent, "Utility", center + x * 36 - 7, top + 7, active ? _secondaryAccent : 0x786488, 2);
        AddLine(parent, center - 116, top - 2, 232, 2, active ? _accent : 0x776186, active ? 0.8f : 0.3f);
    }

    /// <summary>
    /// The comparison stays valid only while the same slot holds the same item type and ForgeState
    /// still reports the rolled enchant there; any later change falls back to the plain view.
    /// </summary>
    private bool HasEnchantComparison => _lastEnchantAfter is not null && _lastEnchantSlot == _selectedSlot && SelectedItem?.ObjectType == _lastEnchantType && ForgeState.GetPlayerEnchant(_selectedSlot)?.Id == _lastEnchantAfter.Id;

    /// <summary>
    /// Resetting _enchantRevealAt to 0 clears the reveal timer together with the remembered pair.
    /// </summary>
    private void ClearEnchantComparison() { _lastEnchantBefore = _lastEnchantAfter = null; _lastEnchantSlot = -1; _enchantRevealAt = 0; }

    /// <summary>
    /// Only enchant rolls with a result are remembered, together with the slot and item type used
    /// by HasEnchantComparison. The reveal timer starts now.
    /// </summary>
    private void RememberEnchantResult()
    {
        if (_mode != ForgeMode.Enchant || _rollResult is null) return;
        _lastEnchantBefore = _enchantBefore; _lastEnchantAfter = _rollResult; _lastEnchantSlot = _selectedSlot; _lastEnchantType = _actionItemType; _enchantRevealAt = Main.GetTime();
    }

    /// <summary>
    /// The enchant center panel. It shows a prompt when no forgeable item is focused, a
    /// before/after comparison right after a roll, and otherwise the current enchant's details.
    /// Cost and the roll button follow below.
    /// </summary>
    private void AddEnchantWorkbench()
    {
        var item = SelectedItem; bool ready = CanForgeItem(item); int centerX = CenterX + CenterWidth / 2;
        var enchant = ready ? ForgeState.GetPlayerEnchant(_selectedSlot) : null;
        AddCenteredInfoText(ready ? "YOUR EQUIPMENT" : "SELECT EQUIPMENT", TopY - 43, _accent, 18);
        DrawEnchantTable(_stationContent, centerX, 251, ready);
        var slot = CreateItemSlot(ready ? item : null, 80, ready ? SlotSelectedTint : SlotTint);
        slot.X = centerX - 40; slot.Y = 153;
        if (ready) slot.SetTradeDetails(ForgeState.GetPlayerQuality(_selectedSlot), enchant);
        _stationContent.AddChild(slot);
        if (!ready) AddHeader(_stationContent, "+", centerX, 193, 36, UiAnchor.Center, _accent);
        // direction takes -1 and 1 only, mirroring the decoration on both sides of the item.
        for (int direction = -1; direction <= 1; direction += 2)
        {
            AddEnchantGlyph(_stationContent, "Utility", centerX + direction * 116 - 10, 187, ready ? _secondaryAccent : 0x7c648f, 3);
            AddLine(_stationContent, centerX + direction * 88, 178, 2, 38, _accent, 0.25f);
        }
        AddCenteredInfoText(ready ? item.DisplayName : "Give your equipment a new power", CraftRecipeTopY + 141, ready && item.HasCustomRarity ? item.RarityColor : 0xeeeaf3, 24);
        // The glow reference is reset on every rebuild, so UpdateEnchantResultHighlight stops when
        // the comparison is gone.
        _enchantResultGlow = null;
        if (!ready)
        {
            AddCenteredInfoText("Select equipment from the slots on the right.", CraftRecipeTopY + 195, 0xbdb3ca, 18);
            AddCenteredInfoText("One random enchant. Its effect stays on the item.", CraftRecipeTopY + 228, 0xbdb3ca, 17);
            AddRewardCard("Material", "1 for the first enchant", centerX - 205, TopY + 306);
            AddRewardCard("Scrap", $"{EnchantInfo.RollCost} per reroll", centerX + 30, TopY + 306);
        }
        else if (HasEnchantComparison)
        {
            // Rolling the same enchant again is reported separately from a replacement or a first
            // enchant.
            bool same = _lastEnchantBefore?.Id == _lastEnchantAfter!.Id;
            AddCenteredInfoText(same ? "SAME ENCHANT ROLLED" : _lastEnchantBefore is null ? "ENCHANT APPLIED" : "ENCHANT REPLACED", CraftRecipeTopY + 174, same ? 0xe1c581U : _secondaryAccent, 16);
            int columnWidth = (CenterWidth - 72) / 2;
            int beforeX = CenterX + 20, afterX = centerX + 20;
            _enchantResultGlow = _stationContent.AddChild(new ColorRect(new ColorRectConfig { X = afterX - 8, Y = TopY + 229, Width = 2, Height = 107, Color = _secondaryAccent, Alpha = 1 }));
            AddComparisonColumn(_lastEnchantBefore, "BEFORE", beforeX, TopY + 230, columnWidth, false);
            AddComparisonColumn(_lastEnchantAfter, "NOW / APPLIED", afterX, TopY + 230, columnWidth, true);
            AddHeader(_stationContent, ">", centerX, TopY + 266, 22, UiAnchor.TopCenter, _accent);
        }
        else
        {
            AddCenteredInfoText(enchant is null ? "UNENCHANTED" : "CURRENT ENCHANT", CraftRecipeTopY + 175, 0xb9a5cb, 14);
            if (enchant is null)
            {
                AddCenteredInfoText("Roll to discover your item's first enchant.", CraftRecipeTopY + 214, 0xccc3d5, 19);
                AddCenteredInfoText($"All {EnchantCatalog.All.Count} effects have a {EnchantPresentation.RollChance} roll chance.", CraftRecipeTopY + 250, _secondaryAccent, 17);
            }
            else
            {
                AddHeader(_stationContent, enchant.Name, centerX, CraftRecipeTopY + 203, 24, UiAnchor.TopCenter, _secondaryAccent);
                var definition = EnchantCatalog.Find(enchant.Id);
                AddCenteredInfoText(EnchantPresentation.Trigger(definition), CraftRecipeTopY + 237, 0xc7afde, 16);
                AddCenteredInfoText(EnchantPresentation.Effect(definition), CraftRecipeTopY + 263, 0xe8dcf2, 18);
                AddCenteredInfoText(EnchantPresentation.Activation(definition), CraftRecipeTopY + 304, 0xb8aec4, 16);
            }
        }
        // The first enchant costs 1 Material and a reroll costs RollCost Scrap; the button stays
        // disabled until the focused item is forgeable.
        bool enough = ready && (enchant is null ? ForgeState.Material >= 1 : ForgeState.Scrap >= EnchantInfo.RollCost);
        if (ready) AddCenteredInfoText(enchant is null ? $"Cost: 1 Material  /  You have {ForgeState.Material:N0}" : $"Cost: {EnchantInfo.RollCost} Scrap  /  You have {ForgeState.Scrap:N0}", PanelHeight - 202, enough ? 0x91d8acU : 0xeea08cU, 18);
        string token = _selectedToken;
        // The token is captured when the panel is built; BeginStationAction stores the roll
        // request for the animation to send.
        var button = new ForgeButton(enchant is null ? "Enchant Item" : "Reroll Enchantment", 244, 44, () => BeginStationAction(() => ForgeState.RollEnchant(token)), 20, 0x75499b, 0xa071c2, 0x512f70)
        { X = centerX - 122, Y = PanelHeight - 171 };
        button.SetEnabled(enough);
        _stationContent.AddChild(button);
        AddCenteredInfoText(!ready ? "Choose equipment to begin" : !enough ? "Not enough currency" : enchant is null ? "The result is applied to this item." : "Replaces the current enchant. The same effect can roll again.", PanelHeight - 110, !ready ? 0xafa5b2U : !enough ? 0xeea08cU : 0xbdb3caU, 16);
    }

    /// <summary>
    /// One column of the enchant comparison. A null info shows Unenchanted, and the applied column
    /// is drawn brighter.
    /// </summary>
    private void AddComparisonColumn(EnchantInfo info, string label, int x, int y, int width, bool applied)
    {
        AddHeader(_stationContent, label, x, y, 13, UiAnchor.TopLeft, applied ? _secondaryAccent : 0xa49baeu);
        EnchantText(_stationContent, info?.Name ?? "Unenchanted", x, y + 22, width, 20, applied ? 0xe8d6faU : 0xb9b1c2U);
        if (info is null) { EnchantText(_stationContent, "No enchant effect", x, y + 51, width, 16, 0xa49bae); return; }
        var enchant = EnchantCatalog.Find(info.Id);
        EnchantText(_stationContent, EnchantPresentation.Trigger(enchant), x, y + 48, width, 13, 0xbba6cb);
        EnchantText(_stationContent, EnchantPresentation.Effect(enchant), x, y + 67, width, 15, applied ? 0xe8dcf2U : 0xb9b1c2U);
        EnchantText(_stationContent, EnchantPresentation.Activation(enchant), x, y + 114, width, 12, 0xb8aec4);
    }

    /// <summary>
    /// After a reveal the glow fades from alpha 1.0 to 0.45 over 1.2 s and then holds. For example,
    /// 0.6 s gives 0.45 + 0.55 * 0.5 = 0.725.
    /// </summary>
    private void UpdateEnchantResultHighlight()
    {
        if (_enchantResultGlow is null) return;
        var elapsed = (float)((Main.GetTime() - _enchantRevealAt) / 1000.0);
        _enchantResultGlow.Alpha = elapsed < 1.2f ? 0.45f + 0.55f * (1 - Math.Clamp(elapsed / 1.2f, 0, 1)) : 0.45f;
    }

    /// <summary>
    /// None means no action is running; Quality reuses the enchant reel.
    /// </summary>
    private enum ActionAnimationKind { None, Craft, Enchant, Quality, Dismantle }

    /// <summary>
    /// One ingredient with its count, used both for unit icons (count 1) and for counted slots.
    /// </summary>
    private sealed record CraftIngredient(string ItemName, int Count);
    /// <summary>
    /// An ambient particle with its phase offset, orbit or sway width and speed factor.
    /// </summary>
    private sealed record ActivityParticle(ColorRect Visual, float Phase, float Track, float Speed);
    /// <summary>
    /// A craft ingredient icon with its start point and its landing point at the center.
    /// </summary>
    private sealed record AnimatedIcon(ObjectRect Visual, int StartX, int StartY, int TargetX, int TargetY);
    /// <summary>
    /// A burst shard with its direction angle, travel distance and upward drift.
    /// </summary>
    private sealed record BurstParticle(ColorRect Visual, float Angle, float Distance, float Lift);
}
