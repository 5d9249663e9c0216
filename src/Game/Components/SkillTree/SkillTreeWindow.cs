/*
 * Draws an interactive skill tree window that the user can pan and zoom. It shows allocated,
 * reachable and locked passives for the character tree or the account tree, with a detail panel
 * for buying the selected passive. Refresh rebuilds every layer from SkillTreeState whenever its
 * Version changes. UpdateScale redraws the connection strokes only when the zoom changes.
 * UpdateHighlights redraws the route overlay only when the hovered or selected route changes. Each
 * frame, OnFrameEnter watches for state changes and a stalled purchase, then animates the flow
 * particles, halos and unlock bursts. The per-tree zoom, pan and selection are kept in _views, so
 * switching trees and switching back restores them.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Extra;
using RenlaLio.Game.Components.Common;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.SkillTree;

public sealed class SkillTreeWindow : Sprite
{
    private const int DetailWidth = 292;
    private const float MinZoom = 0.1f, MaxZoom = 1.65f;
    /// <summary>
    /// Colour constants shared by the detail panel, the level labels and the core caption.
    /// </summary>
    private const uint Gold = 0xC6A768, LightGold = 0xECD6A2, Muted = 0x918A7C;
    private readonly Container _viewport;
    private readonly GameWindowButton _characterButton, _accountButton;
    private readonly IconTitle _title;
    /// <summary>
    /// Child sprites of _treeLayer share its zoom and pan. The order Refresh adds them in sets the
    /// drawing order: connections, route, flows, route flows, nodes, then bursts.
    /// </summary>
    private readonly Sprite _treeLayer = new(), _connectionLayer = new(), _routeLayer = new(), _nodeLayer = new(),
        _detailLayer = new(), _flowLayer = new(), _routeFlowLayer = new(), _burstLayer = new();
    private readonly List<PathFlow> _flows = [], _routeFlows = [];
    private readonly List<UnlockBurst> _bursts = [];
    /// <summary>
    /// Skill levels from the previous Refresh, keyed case-insensitively. Refresh compares new
    /// levels against them to find just-unlocked skills to animate.
    /// </summary>
    private readonly Dictionary<string, int> _levels = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Sprite> _sectorLabels = [];
    /// <summary>
    /// Id of the route currently drawn in _routeLayer. UpdateHighlights uses it to skip rebuilding
    /// when the route is unchanged.
    /// </summary>
    private string _highlightedRoute = "";
    private readonly SimpleText _fameText, _scrapText;
    private readonly Sprite _scrapCurrency;
    private readonly ColorRect _canvasBackground;
    private readonly Dictionary<string, NodeView> _nodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Saved view for each tree kind: zoom, tree-layer pan and selected skill id. It is written
    /// when leaving a tree and read when returning to it.
    /// </summary>
    private readonly Dictionary<SkillTreeKind, (float Zoom, int X, int Y, string SelectedId)> _views = new();
    private SkillTreeLayout? _layout;
    private readonly Sprite _header = new(), _wallet = new();
    private readonly List<Sprite> _levelLabels = [];
    /// <summary>
    /// Stays -1 until the first Refresh copies SkillTreeState.Version. A later mismatch triggers a
    /// rebuild on the next frame.
    /// </summary>
    private int _seenVersion = -1;
    private SkillTreeKind _seenTree = SkillTreeState.CurrentTree;
    private string _selectedSkillId = "", _hoveredSkillId = "";
    /// <summary>
    /// _pathZoom is the zoom the connection strokes were last built for. NaN forces a rebuild,
    /// because NaN never equals _zoom.
    /// </summary>
    private float _zoom = 0.48f, _pathZoom = float.NaN;
    /// <summary>
    /// _dragged becomes true once a press has moved past the dead zone. The click handlers read it
    /// so that a pan never also selects or deselects a skill.
    /// </summary>
    private bool _isPanning, _dragged, _purchasePending;
    private Stage? _dragStage;
    private Vector2i _panStartCoords;
    private int _panStartX, _panStartY;
    private double _requestedAt;
    /// <summary>
    /// The detail panel is pinned 14 units inside the viewport's top-right corner, so it follows
    /// the viewport when Layout resizes it.
    /// </summary>
    private int DetailX => ViewportX + ViewportWidth - DetailWidth - 14;
    private int DetailY => ViewportY + 14;
    private int ViewportX = 18;
    private int ViewportY = 76;
    private int ViewportWidth = 1244;
    private int ViewportHeight = 626;

    public SkillTreeWindow(Action close)
    {
        MouseEnabled = true;
        GameWindowStyle.AddWindowSurface(this, new ColorTransform(0.57f, 0.47f, 0.32f, 1));
        // Child index 1 is taken from the surface added on the previous line. Its mouse input is
        // turned off here, and it is added again after the header further down.
        var body = GetChildAt(1);
        body.MouseEnabled = false;
        _viewport = AddChild(new Container(new ContainerConfig
        {
            X = ViewportX, Y = ViewportY, Width = ViewportWidth, Height = ViewportHeight, EnableClip = true
        }));
        _canvasBackground = Rect(_viewport, 0, 0, ViewportWidth, ViewportHeight, 0x0B0F13, true);
        _viewport.AddChild(_treeLayer);
        _viewport.AddEventListener(MouseEvent.LeftDown, BeginPan);
        _viewport.AddEventListener(MouseEvent.ScrollVertical, OnTreeScroll);
        // Clicking empty canvas clears the selection. Node hitboxes stop propagation of their own
        // clicks, so a node click does not reach this handler.
        _viewport.AddEventListener(MouseEvent.LeftClick, () => { if (!_dragged) SelectSkill(""); });
        AddChild(_detailLayer);
        AddChild(_header);
        _title = GameWindowStyle.AddWindowTitle(_header, "Skill Tree", 1280);
        _header.AddChild(_wallet);
        _fameText = AddHeaderCurrency(_wallet, "Currency/Fame");
        _scrapCurrency = _wallet.AddChild(new Sprite { X = 126 });
        _scrapText = AddHeaderCurrency(_scrapCurrency, "Currency/Scrap");
        _characterButton = _header.AddChild(new GameWindowButton("Character", 136, 32,
            () => SkillTreeState.SetTree(SkillTreeKind.Character), 16));
        _accountButton = _header.AddChild(new GameWindowButton("Account", 120, 32,
            () => SkillTreeState.SetTree(SkillTreeKind.Account), 16));
        AddChild(body);
        GameWindowStyle.AddCloseButton(this, close, 1280);
        AddEventListener(Event.EnterFrame, OnFrameEnter);
        AddEventListener(Event.RemovedFromStage, OnRemoved);
        // Refresh must run before CenterTree, because centering clamps against the layout that
        // Refresh creates.
        Refresh();
        CenterTree();
    }

    public void Layout(int contentWidth, int screenHeight)
    {
        GameWindowStyle.LayoutCentered(this, contentWidth, screenHeight);
        var (x, y, width, height) = GameWindowStyle.CalculateViewportSurface(contentWidth, screenHeight,
            GameWindowStyle.CalculateCenteredLayout(contentWidth, screenHeight));
        // The viewport is inset 18 units on the left, right and bottom and 76 units at the top,
        // leaving room for the header.
        int newX = x + 18, newY = y + 76, newWidth = width - 36, newHeight = height - 76 - 18;
        _header.X = x; _header.Y = y;
        _title.X = width / 2;
        _wallet.X = 42;
        _wallet.Y = 32;
        // The scrap currency sits 22 units after the fame text, and never closer than 126, so long
        // fame values push it right instead of overlapping.
        _scrapCurrency.X = Math.Max(126, _fameText.X + _fameText.Width + 22);
        _characterButton.X = width - 372; _characterButton.Y = 30;
        _accountButton.X = width - 228; _accountButton.Y = 30;
        // Header placement always runs, but the viewport and pan work below is skipped when the
        // viewport rectangle is unchanged.
        if (ViewportX == newX && ViewportY == newY && ViewportWidth == newWidth && ViewportHeight == newHeight)
            return;
        // Saved views and the current pan move by half the size change, so the content stays
        // centred. For example, widening from 1244 to 1344 shifts every stored X by 50.
        int deltaX = (newWidth - ViewportWidth) / 2, deltaY = (newHeight - ViewportHeight) / 2;
        foreach (var tree in _views.Keys.ToArray())
        {
            var view = _views[tree];
            _views[tree] = (view.Zoom, view.X + deltaX, view.Y + deltaY, view.SelectedId);
        }
        ViewportX = newX; ViewportY = newY; ViewportWidth = newWidth; ViewportHeight = newHeight;
        _viewport.X = newX; _viewport.Y = newY; _viewport.Resize(newWidth, newHeight);
        _canvasBackground.Resize(newWidth, newHeight);
        ApplyPan(_treeLayer.X + deltaX, _treeLayer.Y + deltaY);
        RefreshDetail();
    }

    private static SimpleText AddHeaderCurrency(Sprite parent, string atlasName)
    {
        var texture = TextureHelper.FromUiAtlas(atlasName);
        // Twelve shadow copies of the icon sit around it. Copies two units out are faint (0.2),
        // diagonal ones are 0.32, and one-unit neighbours are 0.65, which gives a soft dark
        // outline before the real icon is drawn on top.
        ReadOnlySpan<(int X, int Y, float Alpha)> offsets =
        [
            (-2, 0, 0.2f), (2, 0, 0.2f), (0, -2, 0.2f), (0, 2, 0.2f),
            (-1, -1, 0.32f), (1, -1, 0.32f), (-1, 1, 0.32f), (1, 1, 0.32f),
            (-1, 0, 0.65f), (1, 0, 0.65f), (0, -1, 0.65f), (0, 1, 0.65f)
        ];
        foreach (var (x, y, alpha) in offsets)
        {
            var shadow = new ObjectRect(new ObjectRectConfig
            {
                Texture = texture, X = x, Y = y, Width = 26, Height = 26,
                OutlineEnabled = false, GlowEnabled = false
            })
            {
                ColorTransformation = new ColorTransform(0, 0, 0, alpha)
            };
            shadow.SetColorSecondary(0, 0);
            parent.AddChild(shadow);
        }
        parent.AddChild(new ObjectRect(new ObjectRectConfig
        {
            Texture = texture, X = 0, Y = 0, Width = 26, Height = 26,
            OutlineEnabled = false, GlowEnabled = false
        }));
        var text = new SimpleText(new TextConfig
        {
            Text = "0", X = 35, Y = 4, FontSize = 25, FontType = FontType.Heading,
            Color = 0xFFFFFF, OutlineThickness = 3, OutlineColor = 0, Anchor = UiAnchor.None
        });
        parent.AddChild(text);
        return text;
    }

    /// <summary>
    /// Removes any stage-level pan listeners so they do not outlive the window's time on the stage.
    /// </summary>
    private void OnRemoved() => StopPanDrag();

    private void OnFrameEnter()
    {
        if (Stage is null) return;
        if (_seenVersion != SkillTreeState.Version) Refresh();
        // Main.GetTime is compared in milliseconds here. If no Version change has cleared the
        // pending purchase after 5000 ms, the flag is dropped so the button becomes usable again.
        if (_purchasePending && Main.GetTime() - _requestedAt > 5000)
        {
            _purchasePending = false;
            RefreshDetail();
        }
        // The same clock is passed in seconds to drive every animation.
        AnimateEffects(Main.GetTime() / 1000.0);
    }

    private void Refresh()
    {
        // Rebuilding destroys the sprites under the pointer, so any pan in progress is ended
        // first.
        StopPanDrag();
        bool changedTree = _seenTree != SkillTreeState.CurrentTree;
        if (changedTree)
        {
            // The outgoing tree's zoom, pan and selection are saved under the old kind before
            // _seenTree moves on.
            _views[_seenTree] = (_zoom, _treeLayer.X, _treeLayer.Y, _selectedSkillId);
            _seenTree = SkillTreeState.CurrentTree;
            _selectedSkillId = _views.TryGetValue(_seenTree, out var view) ? view.SelectedId : "";
        }
        _seenVersion = SkillTreeState.Version;
        _purchasePending = false;
        _hoveredSkillId = "";
        var skills = SkillTreeState.Skills;
        // Unlocks are skills whose level rose since the last Refresh. A skill absent from _levels
        // does not count, and a tree switch yields none, so bursts only mark real level-ups within
        // one tree.
        var unlocks = changedTree ? [] : skills.Where(skill =>
                _levels.TryGetValue(skill.Id, out var oldLevel) && skill.Level > oldLevel).ToArray();
        _levels.Clear();
        foreach (var skill in skills) _levels[skill.Id] = skill.Level;
        _fameText.SetText($"{SkillTreeState.Fame:N0}");
        _scrapText.SetText($"{SkillTreeState.Scrap:N0}");
        _characterButton.SetSelected(_seenTree == SkillTreeKind.Character);
        _accountButton.SetSelected(_seenTree == SkillTreeKind.Account);
        _treeLayer.RemoveChildren();
        _connectionLayer.RemoveChildren();
        _routeLayer.RemoveChildren();
        _nodeLayer.RemoveChildren();
        _flowLayer.RemoveChildren();
        _routeFlowLayer.RemoveChildren();
        _burstLayer.RemoveChildren();
        _flows.Clear();
        _routeFlows.Clear();
        _bursts.Clear();
        _sectorLabels.Clear();
        _highlightedRoute = "";
        _nodes.Clear(); _levelLabels.Clear();
        // A new layout is built from the current skills. Everything below that reads positions,
        // rings, clusters or connections depends on it.
        _layout = new SkillTreeLayout(skills, _seenTree);
        // The backdrop goes into _treeLayer first so that it stays beneath the layers added after
        // it.
        BuildBackdrop();
        _pathZoom = float.NaN;
        _treeLayer.AddChild(_connectionLayer);
        _treeLayer.AddChild(_routeLayer);
        _treeLayer.AddChild(_flowLayer);
        _treeLayer.AddChild(_routeFlowLayer);
        AddCore();
        _treeLayer.AddChild(_nodeLayer);
        _treeLayer.AddChild(_burstLayer);
        foreach (var skill in skills) AddNode(skill);
        // Only allocated skills get a permanent flow along their connection. The preview flows for
        // the highlighted route are separate, in _routeFlows.
        foreach (var skill in skills.Where(s => s.Level > 0))
            _flows.Add(AddFlow(_flowLayer, skill, false));
        foreach (var skill in unlocks)
            AddUnlockBurst(skill);
        // A selection whose skill no longer exists in the current tree is cleared before the
        // detail panel is drawn.
        if (skills.All(s => s.Id != _selectedSkillId)) _selectedSkillId = "";
        RefreshDetail();
        // Returning to a tree restores its saved zoom and pan. A first visit instead uses the
        // default zoom for that kind (0.56 for account, 0.48 for character) centred on the origin.
        // Staying on the same tree keeps the pan and only reapplies the scale.
        if (changedTree && _views.TryGetValue(_seenTree, out var saved))
        {
            _zoom = saved.Zoom;
            UpdateScale();
            ApplyPan(saved.X, saved.Y);
        }
        else if (changedTree)
        {
            _zoom = _seenTree == SkillTreeKind.Account ? 0.56f : 0.48f;
            CenterTree();
        }
        else UpdateScale();
    }

    private void BuildBackdrop()
    {
        var root = SkillTreeLayout.Origin;
        foreach (float ring in _layout!.Rings)
        {
            // Each layout ring becomes a circle of diameter 2×radius, offset by the radius so that
            // it is centred on the origin.
            int radius = (int)ring;
            _treeLayer.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(radius * 2, 1.1f, 0x353A3D, 0.38f),
                root.X - radius, root.Y - radius));
        }
        // Sixty tick marks start at radius 165 around the origin. Every fifth one reaches 184
        // instead of 174, giving longer marks at 30-degree steps.
        for (int i = 0; i < 60; i++)
        {
            float angle = MathF.Tau * i / 60;
            var direction = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            _treeLayer.AddChild(SkillTreeShape.Stroke([
                (Vector2)root + direction * 165,
                (Vector2)root + direction * (i % 5 == 0 ? 184 : 174)
            ], 0x7F6D4B, 1.4f, 0.6f));
        }
        foreach (var cluster in _layout.Clusters)
        {
            _treeLayer.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(cluster.Radius * 2, 1, 0x716A54, 0.38f),
                cluster.Center.X - cluster.Radius, cluster.Center.Y - cluster.Radius));
            // Each cluster title is tinted from the stat colour of the cluster's first skill, so
            // every cluster needs at least one skill.
            _sectorLabels.Add(Text(_treeLayer, cluster.Title, cluster.Center.X, cluster.Center.Y, 13,
                SkillTreePalette.Mix(SkillTreePalette.Stat(Find(cluster.Skills[0]).ShortStat), 0x0B0F13, 0.35f), 160,
                UiAnchor.Center));
        }
    }

    private void AddCore()
    {
        var root = SkillTreeLayout.Origin;
        // The 168-unit core is placed 84 units up and left of the origin. Each inner circle is
        // offset by half of 168 minus its own size, e.g. (168-152)/2 = 8, so all circles stay
        // concentric.
        var core = _treeLayer.AddChild(new Sprite { X = root.X - 84, Y = root.Y - 84 });
        core.AddChild(SkillTreeShape.Circle(168, 1.2f, 0x736044));
        core.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(152, 4, 0x957849, 1), 8, 8));
        core.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(138, 69, 0x171B20), 15, 15));
        core.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(126, 1.1f, 0x5C503C), 21, 21));
        core.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Icon("", 54, ""), 57, 39));
        Text(core, _seenTree == SkillTreeKind.Account ? "ACCOUNT" : "ORIGIN", 84, 115, 15, LightGold, -1,
            UiAnchor.Center);
    }

    private void AddNode(SkillEntry skill)
    {
        // A maximum level of 1 marks a keystone, which is also always treated as notable. Sizes
        // are 78 for keystones, 64 for notables and 48 for the rest.
        bool keystone = skill.MaxLevel == 1, notable = keystone || _layout!.IsNotable(skill.Id);
        int diameter = keystone ? 78 : notable ? 64 : 48;
        var position = _layout!.Nodes[skill.Id].Position;
        bool allocated = skill.Level > 0, enabled = HasConnection(skill);
        uint stat = SkillTreePalette.Stat(skill.ShortStat);
        // Allocated nodes use the full stat colour for their ring. Others are mixed with the
        // canvas colour, using 0.22 when the parent is allocated and 0.55 when the node is not yet
        // reachable.
        uint ring = allocated
            ? stat
            : SkillTreePalette.Mix(stat, 0x0B0F13, enabled ? 0.22f : 0.55f);
        var root = _nodeLayer.AddChild(new Sprite { X = position.X - diameter / 2, Y = position.Y - diameter / 2 });
        var halo = root.AddChild(SkillTreeSpritePlacement.At(
            SkillTreeShape.Circle(diameter + 14, 4, stat, 0.25f), -7, -7, allocated));
        root.AddChild(SkillTreeShape.Circle(diameter, diameter / 2f, 0x050709));
        root.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(diameter - 4, notable ? 3 : 2, ring), 2, 2));
        root.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(diameter - 12, (diameter - 12) / 2f,
            SkillTreePalette.Mix(stat, 0x11171C, allocated ? 0.82f : 0.96f)), 6, 6));
        if (notable)
            root.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(diameter - 16, 1, ring, 0.55f), 8, 8));
        int iconSize = (int)(diameter * 0.54f);
        var icon = root.AddChild(SkillTreeSpritePlacement.At(
            SkillTreeShape.Icon(skill.ShortStat, iconSize, skill.Icon), (diameter - iconSize) / 2,
            (diameter - iconSize) / 2));
        icon.Alpha = enabled || allocated ? 1 : 0.6f;
        // Multi-level skills get a progress arc that starts at the top (-π/2) and sweeps
        // Tau×level/max. For level 2 of 5 that is 40% of the circle. The arc is shown only when
        // allocated.
        if (skill.MaxLevel > 1)
        {
            root.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(diameter + 4, 2.4f, stat, 0.9f,
                -MathF.PI / 2, MathF.Tau * skill.Level / skill.MaxLevel), -2, -2, allocated));
            var level = Text(root, $"{skill.Level}/{skill.MaxLevel}", diameter / 2, diameter + 11, 13,
                allocated ? stat : Muted, -1, UiAnchor.Center);
            _levelLabels.Add(level);
        }
        var highlight = root.AddChild(SkillTreeSpritePlacement.At(
            SkillTreeShape.Circle(diameter + 18, 1.7f, SkillTreePalette.Mix(stat, 0xFFFFFF, 0.4f)), -9, -9, false));
        // The hitbox is 12 units wider than the node and shifted by -6, so it extends 6 units
        // beyond the node on every side. NodeHitbox then restricts hits to a circle.
        var hitbox = root.AddChild(new NodeHitbox(diameter + 12) { X = -6, Y = -6 });
        hitbox.AddEventListener(MouseEvent.MouseOver, () => HoverSkill(skill.Id));
        hitbox.AddEventListener(MouseEvent.MouseOut, () => LeaveSkill(skill.Id));
        hitbox.AddEventListener<MouseEvent>(MouseEvent.LeftClick, e =>
        {
            // Stops the viewport's own click handler from clearing the selection right after this
            // node is selected.
            e.StopImmediatePropagation();
            if (!_dragged) SelectSkill(skill.Id);
        });
        _nodes.Add(skill.Id, new NodeView(root, halo, highlight, position, diameter));
    }

    private void HoverSkill(string id)
    {
        // Hover is ignored during a pan so that nodes passing under the pointer don't flicker
        // their highlights.
        if (_isPanning) return;
        _hoveredSkillId = id;
        UpdateHighlights();
    }

    private void LeaveSkill(string id)
    {
        // Only the node that set the hover may clear it, so a late MouseOut from a previous node
        // cannot wipe a newer hover.
        if (_hoveredSkillId != id) return;
        _hoveredSkillId = "";
        UpdateHighlights();
    }

    private void SelectSkill(string id)
    {
        _selectedSkillId = id;
        RefreshDetail();
        UpdateHighlights();
    }

    private void UpdateHighlights()
    {
        foreach (var (skillId, node) in _nodes)
            node.Highlight.Visible = skillId == _selectedSkillId || skillId == _hoveredSkillId;
        // The hovered skill's route takes priority over the selected one, and the selection's
        // route returns once the hover ends.
        string route = string.IsNullOrEmpty(_hoveredSkillId) ? _selectedSkillId : _hoveredSkillId;
        if (_highlightedRoute == route) return;
        _highlightedRoute = route;
        _routeLayer.RemoveChildren();
        _routeFlowLayer.RemoveChildren();
        _routeFlows.Clear();
        if (_layout is null || string.IsNullOrEmpty(route)) return;
        // Every connection from the route's ancestors is drawn as a wide faint stroke plus a
        // thinner bright one. The widths are divided by zoom so they keep a visible size when
        // zoomed out, e.g. 4/0.2 = 20 units.
        foreach (string skillId in _layout.Ancestors(route))
        {
            var skill = Find(skillId);
            uint stat = SkillTreePalette.Stat(skill.ShortStat);
            var points = _layout.Connection(skillId);
            _routeLayer.AddChild(SkillTreeShape.Stroke(points, stat, Math.Max(12, 4 / _zoom), 0.13f));
            _routeLayer.AddChild(SkillTreeShape.Stroke(points, SkillTreePalette.Mix(stat, 0xFFFFFF, 0.25f),
                Math.Max(3, 1.3f / _zoom), 0.85f));
            _routeFlows.Add(AddFlow(_routeFlowLayer, skill, true));
        }
    }

    private PathFlow AddFlow(Sprite layer, SkillEntry skill, bool preview)
    {
        var points = _layout!.Connection(skill.Id);
        var lengths = new float[points.Length];
        // lengths[i] is the cumulative distance from the first point to point i, with lengths[0] =
        // 0. AnimateFlow binary-searches it to turn a distance into a segment.
        for (int i = 1; i < points.Length; i++) lengths[i] = lengths[i - 1] + (points[i] - points[i - 1]).Length;
        uint stat = SkillTreePalette.Stat(skill.ShortStat);
        var flow = layer.AddChild(new Sprite());
        var trail = new Sprite[3];
        for (int i = 0; i < trail.Length; i++)
        {
            var particle = trail[i] = flow.AddChild(new Sprite());
            particle.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(22, 11, stat, 0.045f), -11, -11));
            particle.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(12, 6, stat, 0.13f), -6, -6));
            particle.AddChild(SkillTreeSpritePlacement.At(
                SkillTreeShape.Circle(4, 2, SkillTreePalette.Mix(stat, 0xFFFFFF, 0.6f)), -2, -2));
        }
        // Particles start just outside the parent node's rim (radius + 10). Root skills, or skills
        // whose parent has no view, use 96, just outside the 84-unit core.
        float start = string.IsNullOrEmpty(skill.ParentId)
            ? 96 : _nodes.TryGetValue(skill.ParentId, out var parent) ? parent.Diameter / 2f + 10 : 96;
        // Particles stop just before this node's rim, with a fallback of 48 when the node has no
        // view.
        float end = lengths[^1] - (_nodes.TryGetValue(skill.Id, out var node) ? node.Diameter / 2f + 10 : 48);
        // Each id is hashed into a phase in 0..1 so that neighbouring flows don't move in step.
        // For id "ab": 97, then (97·31+98) & 1023 = 33, giving a phase of 33/1024 ≈ 0.03.
        float phase = skill.Id.Aggregate(0, (value, c) => (value * 31 + c) & 1023) / 1024f;
        // The end is forced to be at least start + 1, so the travel length is never zero or
        // negative when AnimateFlow takes a modulo.
        return new PathFlow(skill.Id, flow, trail, points, lengths, start, Math.Max(start + 1, end), phase, preview);
    }

    private void AnimateEffects(double seconds)
    {
        // The route overlay's alpha oscillates between 0.71 and 0.97.
        _routeLayer.Alpha = 0.84f + 0.13f * MathF.Sin((float)(seconds * 2));
        foreach (var flow in _flows) AnimateFlow(flow, seconds);
        foreach (var flow in _routeFlows) AnimateFlow(flow, seconds);
        foreach (var node in _nodes.Values)
            if (node.Halo.Visible)
                node.Halo.Alpha = 0.22f + 0.08f * MathF.Sin((float)(seconds * 1.8 + node.Position.X * 0.01));
        // The list is walked backwards so that bursts can be removed while iterating.
        for (int i = _bursts.Count - 1; i >= 0; i--)
        {
            var burst = _bursts[i];
            // A burst lasts 0.9 s. Over that time it grows from scale 0.35 to 1.65 and fades by
            // the square of the remaining progress, e.g. 0.25 alpha at half way.
            float progress = (float)((seconds - burst.Started) / 0.9);
            if (progress >= 1)
            {
                _burstLayer.RemoveChild(burst.Root);
                _bursts.RemoveAt(i);
            }
            else
            {
                progress = Math.Max(0f, progress);
                burst.Root.Scale = new Vector2(0.35f + 1.3f * progress);
                burst.Root.Alpha = (1 - progress) * (1 - progress);
            }
        }
    }

    private void AnimateFlow(PathFlow flow, double seconds)
    {
        // Permanent flows are hidden below zoom 0.26, where they would be too small to read.
        // Preview flows always show.
        flow.Root.Visible = flow.Preview || _zoom >= 0.26f;
        if (!flow.Root.Visible) return;
        float length = flow.End - flow.Start;
        for (int i = 0; i < flow.Trail.Length; i++)
        {
            // The distance loops over [Start, End). Each particle trails the previous one by 12
            // units. The double modulo keeps the result non-negative, because C# % takes the
            // dividend's sign: with a length of 100 and a raw value of -30, (-30 % 100 + 100) %
            // 100 = 70.
            float distance = flow.Start + (float)(((seconds * (flow.Preview ? 85 : 58) + flow.Phase * length - i * 12)
                                                  % length + length) % length);
            // An exact match returns its index. Otherwise the complement gives the first
            // cumulative length above the distance, and the clamp keeps segment-1 and segment
            // inside the path.
            int segment = Array.BinarySearch(flow.Lengths, distance);
            if (segment < 0) segment = ~segment;
            segment = Math.Clamp(segment, 1, flow.Path.Length - 1);
            // t is the fraction along the segment. The 0.001 floor avoids dividing by zero on
            // repeated points.
            float t = (distance - flow.Lengths[segment - 1])
                      / Math.Max(0.001f, flow.Lengths[segment] - flow.Lengths[segment - 1]);
            var point = Vector2.Lerp(flow.Path[segment - 1], flow.Path[segment], t);
            var particle = flow.Trail[i];
            particle.X = (int)MathF.Round(point.X); particle.Y = (int)MathF.Round(point.Y);
            // Particles are scaled up by 0.48/zoom when that exceeds 1, so they keep a minimum
            // on-screen size when zoomed out.
            particle.Scale = new Vector2(Math.Max(1f, 0.48f / _zoom));
            particle.Alpha = (i is 0 ? 1 : i is 1 ? 0.45f : 0.17f) * (flow.Preview ? 1 : 0.72f);
        }
    }

    private void AddUnlockBurst(SkillEntry skill)
    {
        var position = _layout!.Nodes[skill.Id].Position;
        var root = _burstLayer.AddChild(new Sprite { X = position.X, Y = position.Y });
        uint stat = SkillTreePalette.Stat(skill.ShortStat);
        root.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(128, 8, stat, 0.16f), -64, -64));
        root.AddChild(SkillTreeSpritePlacement.At(SkillTreeShape.Circle(128, 1.8f,
            SkillTreePalette.Mix(stat, 0xFFFFFF, 0.3f)), -64, -64));
        // Started is stored on the same seconds clock that AnimateEffects receives.
        _bursts.Add(new UnlockBurst(root, Main.GetTime() / 1000));
    }

    private void RefreshDetail()
    {
        _detailLayer.RemoveChildren();
        int x = DetailX + 23, y = DetailY;
        // With no selection the panel is emptied and hidden, but UpdateHighlights still runs at
        // the end.
        _detailLayer.Visible = !string.IsNullOrEmpty(_selectedSkillId);
        if (_detailLayer.Visible)
        {
            Rect(_detailLayer, DetailX, DetailY, DetailWidth, 548, 0x66543A, true);
            Rect(_detailLayer, DetailX + 1, DetailY + 1, 290, 546, 0x15191D, true);
            Text(_detailLayer, _seenTree == SkillTreeKind.Account ? "ACCOUNT PASSIVES" : "CHARACTER PASSIVES",
                x, y + 20, 11, Muted);
            var skill = Find(_selectedSkillId);
            bool max = skill.Level >= skill.MaxLevel, keystone = skill.MaxLevel == 1;
            uint stat = SkillTreePalette.Stat(skill.ShortStat);
            _detailLayer.AddChild(SkillTreeSpritePlacement.At(
                SkillTreeShape.Circle(86, 3, stat), DetailX + 103, y + 52));
            _detailLayer.AddChild(SkillTreeSpritePlacement.At(
                SkillTreeShape.Icon(skill.ShortStat, 48, skill.Icon), DetailX + 122, y + 71));
            Text(_detailLayer, skill.Name, DetailX + 146, y + 162, 21, stat, 252, UiAnchor.Center);
            Text(_detailLayer, keystone ? "KEYSTONE PASSIVE" : "PASSIVE SKILL", DetailX + 146, y + 199, 10, Muted,
                -1, UiAnchor.Center);
            Separator(y + 223); Text(_detailLayer, skill.Description, x, y + 243, 18,
                SkillTreePalette.Mix(stat, 0xFFFFFF, 0.25f), 246);
            DetailLine("RANK", $"{skill.Level} / {skill.MaxLevel}", y + 307);
            DetailLine("COST", max ? "Fully allocated" : $"{skill.NextCost:N0} {(IsScrap(skill) ? "Scrap" : "Fame")}",
                y + 353);
            var parent = Find(skill.ParentId);
            DetailLine("REQUIRES", string.IsNullOrEmpty(parent.Id) ? "Origin" : parent.Name, y + 399);
            bool purchasable = CanPurchase(skill);
            // The button label follows a priority order: pending purchase, maxed, missing parent,
            // unaffordable, then upgrade or unlock.
            var button = _detailLayer.AddChild(new SkillTreeButton(
                _purchasePending ? "Unlocking..."
                : max ? "Fully allocated" : !HasConnection(skill) ? "Prerequisite required"
                : !CanAfford(skill) ? "Insufficient currency" : skill.Level > 0 ? "Upgrade passive" : "Unlock passive",
                246, 40, PurchaseSelected, 14) { X = x, Y = y + 454 });
            button.SetEnabled(purchasable && !_purchasePending);
            Text(_detailLayer, skill.Level > 0 ? "ALLOCATED"
                : HasConnection(skill) ? "CONNECTED TO YOUR PATH" : "UNALLOCATED",
                DetailX + 146, y + 511, 10, skill.Level > 0 ? Gold : Muted, -1, UiAnchor.Center);
        }
        UpdateHighlights();
    }

    private void PurchaseSelected()
    {
        var skill = Find(_selectedSkillId);
        // Re-checks every condition, so a stale click while a purchase is pending or after state
        // changed does nothing.
        if (_purchasePending || string.IsNullOrEmpty(skill.Id) || !CanPurchase(skill)) return;
        _purchasePending = true;
        _requestedAt = Main.GetTime();
        // The pending flag keeps the button disabled until a Version change makes Refresh clear
        // it, or until the 5-second timeout in OnFrameEnter does.
        SkillTreeState.BuySkill(skill.Id);
        RefreshDetail();
    }

    private void DetailLine(string label, string value, int y)
    {
        Text(_detailLayer, label, DetailX + 23, y, 10, Muted);
        Text(_detailLayer, value, DetailX + 23, y + 16, 14, LightGold, 246);
    }

    private void Separator(int y) => Rect(_detailLayer, DetailX + 23, y, 246, 1, 0x443E32);

    private void FocusSkill(string id)
    {
        if (_layout is null || !_layout.Nodes.TryGetValue(id, out var node)) return;
        // Zooms in to at least 0.78 and never zooms out, then pans so that the node sits at the
        // viewport centre.
        _zoom = Math.Max(_zoom, 0.78f);
        UpdateScale();
        ApplyPan((int)(ViewportWidth / 2f - node.Position.X * _zoom), (int)(ViewportHeight / 2f - node.Position.Y * _zoom));
    }

    private void BeginPan(MouseEvent e)
    {
        if (Stage is null) return;
        StopPanDrag();
        _isPanning = true;
        _dragged = false;
        _panStartCoords = e.Coords;
        _panStartX = _treeLayer.X;
        _panStartY = _treeLayer.Y;
        // The stage is remembered so that StopPanDrag removes the listeners from the same stage
        // even after this window has left it.
        _dragStage = Stage;
        // Move and release are listened for on the whole stage, so the drag continues when the
        // pointer leaves the viewport.
        _dragStage.AddEventListener(MouseEvent.MouseMove, OnPanMouseMove, true);
        _dragStage.AddEventListener(MouseEvent.LeftUp, OnPanMouseUp, true);
    }

    private void OnPanMouseMove(MouseEvent e)
    {
        if (!_isPanning) return;
        var delta = e.Coords - _panStartCoords;
        // A 6-unit dead zone (6² = 36) separates a click from a drag. The long casts keep the
        // squares from overflowing on huge deltas.
        if (!_dragged && (long)delta.X * delta.X + (long)delta.Y * delta.Y < 36) return;
        _dragged = true;
        var scale = DisplayScale;
        // Pointer deltas are in screen units. Dividing by the display scale converts them to the
        // units used by the tree layer's position.
        ApplyPan(_panStartX + (int)MathF.Round(delta.X / scale.X), _panStartY + (int)MathF.Round(delta.Y / scale.Y));
        // Any hover is dropped once a drag starts, because the node under the pointer keeps
        // changing.
        if (!string.IsNullOrEmpty(_hoveredSkillId)) LeaveSkill(_hoveredSkillId);
    }

    private void OnPanMouseUp(MouseEvent e) => StopPanDrag();

    private void StopPanDrag()
    {
        _isPanning = false;
        if (_dragStage is null) return;
        _dragStage.RemoveEventListener(MouseEvent.MouseMove, OnPanMouseMove, true);
        _dragStage.RemoveEventListener(MouseEvent.LeftUp, OnPanMouseUp, true);
        _dragStage = null;
    }

    /// <summary>
    /// The window scale times the stage screen scale maps local units to screen pixels. Each axis
    /// is floored at 0.001 so that dividing by it is always defined.
    /// </summary>
    private Vector2 DisplayScale => new(
        Math.Max(0.001f, Scale.X * Alloy.UiLib.Core.Stage.ScreenScale.X),
        Math.Max(0.001f, Scale.Y * Alloy.UiLib.Core.Stage.ScreenScale.Y));

    private void OnTreeScroll(MouseEvent e)
    {
        e.StopImmediatePropagation();
        // The zoom focus point is built from the viewport-relative pointer position and the event
        // coordinates, then converted from screen to local units below.
        var focusScreen = _viewport.GetRelativeMousePosition() + e.Coords - MousePosition;
        var scale = DisplayScale;
        // Each scroll step multiplies or divides the zoom by 1.16 depending on the sign of Delta,
        // whatever its size.
        SetZoom(_zoom * MathF.Pow(1.16f, Math.Sign(e.Delta)), new Vector2(
            focusScreen.X / scale.X, focusScreen.Y / scale.Y));
    }

    private void SetZoom(float zoom) => SetZoom(zoom, new Vector2(ViewportWidth / 2f, ViewportHeight / 2f));

    private void SetZoom(float zoom, Vector2 focus)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        if (Math.Abs(zoom - _zoom) < 0.0001f) return;
        // contentPoint is the tree coordinate under the focus point. After rescaling, the pan puts
        // that same coordinate back under the focus. For example, with the layer at 0, zoom 0.5
        // and focus 300, the content point is 600, and at zoom 1 the new pan is 300 - 600 = -300.
        var contentPoint = (focus - new Vector2(_treeLayer.X, _treeLayer.Y)) / _zoom;
        _zoom = zoom;
        UpdateScale();
        ApplyPan((int)MathF.Round(focus.X - contentPoint.X * zoom),
            (int)MathF.Round(focus.Y - contentPoint.Y * zoom));
    }

    private void UpdateScale()
    {
        _treeLayer.Scale = new Vector2(_zoom);
        foreach (var label in _levelLabels)
            label.Visible = _zoom >= 0.48f;
        foreach (var label in _sectorLabels) label.Visible = _zoom >= 0.3f;
        foreach (var node in _nodes.Values)
        {
            int targetDiameter = node.Diameter >= 78 ? 12 : node.Diameter >= 64 ? 10 : 9;
            // Nodes get a minimum on-screen diameter of 12, 10 or 9 by size class. At zoom 0.1 a
            // 48-unit node would be 4.8 wide, so it is scaled by 9/4.8 = 1.875. The root is then
            // re-offset by half the scaled diameter (45) so it stays centred on its position.
            float scale = Math.Max(1f, targetDiameter / (node.Diameter * _zoom));
            node.Root.Scale = new Vector2(scale);
            node.Root.X = node.Position.X - (int)MathF.Round(node.Diameter * scale / 2);
            node.Root.Y = node.Position.Y - (int)MathF.Round(node.Diameter * scale / 2);
        }
        if (_pathZoom == _zoom || _layout is null) return;
        _pathZoom = _zoom;
        _connectionLayer.RemoveChildren();
        foreach (var skill in SkillTreeState.Skills)
        {
            var points = _layout.Connection(skill.Id);
            bool allocated = skill.Level > 0;
            uint stat = SkillTreePalette.Stat(skill.ShortStat);
            // The stroke width is at least 0.9/zoom tree units, which keeps lines about 0.9 units
            // wide on screen when zoomed out. Because the width depends on zoom, the strokes are
            // rebuilt only when the zoom changes.
            float width = Math.Max(allocated ? 2.7f : 1.8f, 0.9f / _zoom);
            _connectionLayer.AddChild(SkillTreeShape.Stroke(points, 0x050709, width + 3, 0.9f));
            if (allocated)
            {
                _connectionLayer.AddChild(SkillTreeShape.Stroke(points, stat, width + 10, 0.055f));
                _connectionLayer.AddChild(SkillTreeShape.Stroke(points, stat, width + 4, 0.14f));
            }
            _connectionLayer.AddChild(SkillTreeShape.Stroke(points, allocated
                ? stat
                : SkillTreePalette.Mix(stat, 0x0B0F13, 0.52f), width, allocated ? 0.95f : 0.8f));
        }
        // This sentinel differs from the empty route and from ordinary ids, so UpdateHighlights
        // cannot take its early return. The route strokes are rebuilt with widths for the new
        // zoom.
        _highlightedRoute = "\0";
        UpdateHighlights();
    }

    private void CenterTree()
    {
        UpdateScale();
        ApplyPan((int)(ViewportWidth / 2f - SkillTreeLayout.Origin.X * _zoom),
            (int)(ViewportHeight / 2f - SkillTreeLayout.Origin.Y * _zoom));
    }

    private void FitTree()
    {
        if (_layout is null) return;
        var span = _layout.Maximum - _layout.Minimum;
        // Fits the layout bounds with a 30-unit margin on each side, taking the tighter of the two
        // axes. The span is floored at 1 to avoid dividing by zero.
        _zoom = Math.Clamp(Math.Min((ViewportWidth - 60f) / Math.Max(1, span.X),
            (ViewportHeight - 60f) / Math.Max(1, span.Y)), MinZoom, MaxZoom);
        UpdateScale();
        var center = (_layout.Minimum + _layout.Maximum) / 2;
        ApplyPan((int)(ViewportWidth / 2f - center.X * _zoom), (int)(ViewportHeight / 2f - center.Y * _zoom));
    }

    private void ApplyPan(int x, int y)
    {
        // Without a layout, the clamp falls back to bounds from 0 to 3200.
        var lo = _layout?.Minimum ?? Vector2i.Zero;
        var hi = _layout?.Maximum ?? new Vector2i(3200);
        // The clamp keeps the viewport centre inside the layout's bounding box. For example, with
        // a width of 1244, zoom 0.5 and X bounds 0..3200, the pan X may range from 622 - 1600 =
        // -978 up to 622.
        int minX = (int)(ViewportWidth / 2f - hi.X * _zoom), maxX = (int)(ViewportWidth / 2f - lo.X * _zoom);
        int minY = (int)(ViewportHeight / 2f - hi.Y * _zoom), maxY = (int)(ViewportHeight / 2f - lo.Y * _zoom);
        _treeLayer.X = Math.Clamp(x, minX, maxX);
        _treeLayer.Y = Math.Clamp(y, minY, maxY);
    }

    /// <summary>
    /// The match is case-insensitive, like the dictionaries. When nothing matches, the result is
    /// the default entry, which RefreshDetail reads as having no parent.
    /// </summary>
    private static SkillEntry Find(string? id) => SkillTreeState.Skills.FirstOrDefault(
        s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    private static bool IsScrap(SkillEntry skill) => string.Equals(skill.Currency, "scrap",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The skill's currency field picks the balance: "scrap" in any case uses Scrap, and anything
    /// else uses Fame.
    /// </summary>
    private static bool CanAfford(SkillEntry skill) => IsScrap(skill)
        ? SkillTreeState.Scrap >= skill.NextCost : (long)SkillTreeState.Fame >= skill.NextCost;

    /// <summary>
    /// A root skill, one with no parent id, is always connected. Otherwise the parent must have at
    /// least one level.
    /// </summary>
    private static bool HasConnection(SkillEntry skill) => string.IsNullOrEmpty(skill.ParentId) || Find(skill.ParentId).Level > 0;

    private static bool CanPurchase(SkillEntry skill) => skill.Level < skill.MaxLevel
                                                         && HasConnection(skill) && CanAfford(skill);

    private static ColorRect Rect(Sprite parent, int x, int y, int width, int height, uint color,
        bool interactive = false)
        => parent.AddChild(new ColorRect(new ColorRectConfig
        {
            X = x, Y = y, Width = width, Height = height, Color = color, MouseEnabled = interactive
        }));

    private static SimpleText Text(Sprite parent, string text, int x, int y, int size, uint color, int maxWidth = -1,
        UiAnchor anchor = UiAnchor.None)
        => parent.AddChild(new SimpleText(new TextConfig
        {
            Text = text, X = x, Y = y, FontSize = size * (size <= 16 ? 1.65f : 1.35f), Color = color, FontType = FontType.Heading,
            MaxWidth = maxWidth, Anchor = anchor, OutlineThickness = 1
        }));

    /// <summary>
    /// Position is the node centre in tree coordinates. Diameter is the unscaled size that
    /// UpdateScale and AddFlow work from.
    /// </summary>
    private sealed record NodeView(Sprite Root, Sprite Halo, Sprite Highlight, Vector2i Position, int Diameter);
    /// <summary>
    /// Path and Lengths are parallel arrays of points and cumulative distances. Start and End bound
    /// the distances particles travel, and Phase is a 0..1 offset.
    /// </summary>
    private sealed record PathFlow(string Id, Sprite Root, Sprite[] Trail, Vector2[] Path, float[] Lengths,
        float Start, float End, float Phase, bool Preview);
    private sealed record UnlockBurst(Sprite Root, double Started);
    private sealed class NodeHitbox : Container
    {
        private readonly int _diameter;

        public NodeHitbox(int diameter) : base(new ContainerConfig
        {
            Width = diameter, Height = diameter
        })
        {
            _diameter = diameter;
            MouseEnabled = true;
            SetHitboxType(CollisionType.Custom);
        }

        /// <summary>
        /// pos is measured from the hitbox's top-left corner. Shifting it by the radius and
        /// comparing squared lengths accepts only points inside the inscribed circle. With a
        /// diameter of 60, the top-edge midpoint (30,0) gives 900 ≤ 900 and is inside, while the
        /// corner (0,0) gives 1800 and is outside.
        /// </summary>
        protected override bool CustomHitbox(Vector2i pos)
        {
            var local = new Vector2(pos.X - _diameter / 2f, pos.Y - _diameter / 2f);
            return local.LengthSquared <= _diameter * _diameter / 4f;
        }
    }
}
