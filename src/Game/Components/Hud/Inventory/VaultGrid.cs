/*
 * Two HUD sprites live here. The first shows six player stats and a potion-progress counter, both
 * refreshed on every stats update of the local player. The second lays out item tiles for an
 * entity's equipment slots in rows of 16. It builds the tiles in batches across frames, keeps only
 * the rows near the scroll window, and can fade them in as a staggered wave. The grid fixes its
 * slot list at construction and follows inventory changes only while on stage. It asks its caller
 * to refresh when a change would add a slot to that list or drop one from it.
 */
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Enums;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Game.Objects;

namespace RenlaLio.Game.Components.Hud.Inventory;

public class StatsPanel : Sprite
{
    /// <summary>
    /// Potions per stat for each tier. With an amount of 5 per potion, the regular cap sits 10
    /// above the level value.
    /// </summary>
    private const int RegularPotionLimit = 2;
    private const int GreaterPotionLimit = 2;
    private readonly Player _player;
    /// <summary>
    /// Filled in the order of statNames, and read in the order of kinds in RefreshValues, so both
    /// arrays must keep the same stat order.
    /// </summary>
    private readonly SimpleText[] _statValues = new SimpleText[6];
    private readonly SimpleText _potionProgress;

    public StatsPanel()
    {
        _player = Map.LocalPlayer;
        // rowY only advances after a right-column stat, so each pair of stats shares a row.
        var rowY = 49;
        var columnX = 40;

        AddChild(new CutEdgeRect(new CutEdgeConfig
        {
            Width = 224,
            Height = 150,
            CutX = 6,
            CutY = 6,
            Cuts = CutEdges.TopLeft | CutEdges.TopRight | CutEdges.BottomRight | CutEdges.BottomLeft,
            Color = 0x242222
        }));

        _potionProgress = AddChild(new SimpleText(new TextConfig
        {
            Text = "Potions 0/8",
            FontSize = 15.0f,
            FontType = FontType.Bold,
            X = 112,
            Y = 18,
            OutlineThickness = 0.0f,
            Color = 0xB8FF6A,
            OutlineColor = 0xFFFFFF,
            Anchor = UiAnchor.MiddleCenter
        }));

        string[] statNames = { "ATK", "DEF", "SPD", "DEX", "VIT", "WIS" };
        for (int i = 0; i < statNames.Length; i++)
        {
            // ATK, SPD and VIT go in the left column at x 40. DEF, DEX and WIS go at the panel
            // Width minus 96.
            bool left = i is 0 or 2 or 4;
            var label = AddChild(new SimpleText(new TextConfig
            {
                Text = statNames[i],
                FontSize = 16.0f,
                FontType = FontType.Regular,
                X = left ? columnX : Width - 16 - columnX * 2,
                Y = rowY,
                OutlineThickness = 0.0f,
                Color = 0xFFFFFF,
                OutlineColor = 0xFFFFFF,
                Anchor = UiAnchor.MiddleLeft
            }));
            // The value starts 5 px past the measured width of its label.
            var value = AddChild(new SimpleText(new TextConfig
            {
                Text = "0",
                FontSize = 16.0f,
                FontType = FontType.Bold,
                X = (left ? columnX : Width - 16 - columnX * 2) + label.Width + 5,
                Y = rowY,
                OutlineThickness = 0.0f,
                Color = 0xFFC800,
                OutlineColor = 0xFFFFFF,
                Anchor = UiAnchor.MiddleLeft
            }));
            _statValues[i] = value;
            // For example, after DEF the next pair sits one label height plus 10 px lower.
            rowY += left ? 0 : label.Height + 10;
        }
        RefreshValues();
        // Values are filled once now and again on every StatsUpdate of the player captured above.
        _player.StatsUpdate.Add(RefreshValues);
    }

    private void RefreshValues()
    {
        PlayerStatKind[] kinds =
        [
            PlayerStatKind.Attack,
            PlayerStatKind.Defense,
            PlayerStatKind.Speed,
            PlayerStatKind.Dexterity,
            PlayerStatKind.Vitality,
            PlayerStatKind.Wisdom
        ];
        for (int i = 0; i < _statValues.Length; i++)
        {
            var stat = PlayerStatDisplay.Get(_player, kinds[i]);
            _statValues[i].SetText(PlayerStatDisplay.Format(stat));
            _statValues[i].SetColor(GetStatTextColor(stat));
        }
        RefreshPotionProgress();
    }

    private static uint GetStatTextColor(PlayerStatBreakdown stat)
    {
        return PlayerStatDisplay.GetTextColor(stat);
    }

    /// <summary>
    /// Counts how many of the eight stats have reached their regular and greater potion caps for
    /// the player's level.
    /// </summary>
    private void RefreshPotionProgress()
    {
        // Without class data for the player's type, the text resets to 0/8 and the colour is left
        // unchanged.
        if (!Assets.Libraries.ObjectLibrary.TypeToClassProps.TryGetValue(_player.Type, out var classProps))
        {
            _potionProgress.SetText("Potions 0/8");
            return;
        }

        // HP and MP gain 5 per regular potion and 10 per greater one; the other six gain 1 and 2.
        PotionStat[] stats =
        [
            new PotionStat(_player.MaxHp, classProps.HpProgression, 5, 10),
            new PotionStat(_player.MaxMp, classProps.MpProgression, 5, 10),
            new PotionStat(_player.Attack, classProps.AttackProgression, 1, 2),
            new PotionStat(_player.Defense, classProps.DefenseProgression, 1, 2),
            new PotionStat(_player.Speed, classProps.SpeedProgression, 1, 2),
            new PotionStat(_player.Dexterity, classProps.DexterityProgression, 1, 2),
            new PotionStat(_player.Vitality, classProps.VitalityProgression, 1, 2),
            new PotionStat(_player.Wisdom, classProps.WisdomProgression, 1, 2)
        ];

        int regularCount = 0;
        int greaterCount = 0;

        foreach (var stat in stats)
        {
            // Example: level value 50 for attack gives a regular cap of 50+1*2=52 and a greater
            // cap of 52+2*2=56. An attack of 54 counts as regular only.
            var levelValue = stat.Progression.GetLevelValue(_player.Level);
            var regularLimitValue = levelValue + stat.RegularAmount * RegularPotionLimit;
            var greaterLimitValue = regularLimitValue + stat.GreaterAmount * GreaterPotionLimit;

            if (stat.Value >= regularLimitValue) regularCount++;
            if (stat.Value >= greaterLimitValue) greaterCount++;
        }

        // Until all eight regular caps are met the text shows n/8 in green. After that it shows 8
        // plus the greater count out of 16 in gold, e.g. 3 greater caps gives "Potions 11/16".
        var progress = regularCount < 8 ? $"Potions {regularCount}/8" : $"Potions {8 + greaterCount}/16";
        _potionProgress.SetText(progress);
        _potionProgress.SetColor(regularCount < 8 ? 0xB8FF6Au : 0xFFD84Au);
    }

    private readonly struct PotionStat
    {
        public readonly int Value;
        public readonly StatProgression Progression;
        public readonly int RegularAmount;
        public readonly int GreaterAmount;

        public PotionStat(int value, StatProgression progression, int regularAmount, int greaterAmount)
        {
            Value = value;
            Progression = progression;
            RegularAmount = regularAmount;
            GreaterAmount = greaterAmount;
        }
    }
}

public sealed class VaultGrid : Sprite
{
    /// <summary>
    /// A row stride of 62 gives a grid width of 16*62-6=986 px and 128 slots per page.
    /// </summary>
    public const int RowsPerPage = 8;
    public const int DisplaySlotsPerRow = 16;
    public const int TileSize = 56;
    public const int Gap = 6;
    public const int RowStride = TileSize + Gap;
    public const int GridWidth = DisplaySlotsPerRow * RowStride - Gap;
    public const int SlotsPerPage = DisplaySlotsPerRow * RowsPerPage;

    /// <summary>
    /// Tiles built at once on a rebuild, and then per frame until the range is done.
    /// </summary>
    private const int InitialTileBatch = 256;
    private const int FrameTileBatch = 96;
    private const double EntranceFadeMs = 200.0;
    private const double EntranceWaveMs = 650.0;
    private const double EntranceSlotDelayMs = 24.0;
    private const int EntranceLift = 8;
    private readonly Entity _owner;
    private readonly int _unlockedRows;
    private readonly Func<ItemDesc, bool>? _filter;
    private readonly Action? _requestRefresh;
    private readonly bool _compactOccupied;
    /// <summary>
    /// Equipment slot indexes in display order. The list position i, not the slot number, sets row
    /// i/16 and column i%16.
    /// </summary>
    private readonly List<int> _slotIds;
    private readonly int _visibleRows;
    private readonly Dictionary<int, ItemTile> _tilesBySlot = [];
    private readonly List<EntranceTile> _entranceTiles = [];
    /// <summary>
    /// -1 marks "no start row yet" and "no tiles pending".
    /// </summary>
    private int _visibleStartRow = -1;
    private int _pendingTileIndex = -1;
    private int _pendingTileEndIndex = -1;
    private bool _entrancePending;
    private double _entranceStart = -1;
    private readonly int _entranceFirstIndex;
    private readonly int _entranceSlotCount;
    /// <summary>
    /// Shared across grids; holds the filter of the grid built most recently.
    /// </summary>
    public static Func<ItemDesc, bool>? ActiveFilter { get; private set; }

    public bool IsBuildComplete => _pendingTileIndex < 0;

    public VaultGrid(
        Entity owner,
        int scrollOffset,
        int unlockedRows,
        Func<ItemDesc, bool>? filter = null,
        Action? requestRefresh = null,
        bool compactOccupied = false,
        int visibleRows = RowsPerPage,
        bool animateEntrance = false)
    {
        _owner = owner;
        _unlockedRows = unlockedRows;
        _filter = filter;
        _compactOccupied = compactOccupied;
        ActiveFilter = filter;
        _requestRefresh = requestRefresh;
        _visibleRows = Math.Max(1, visibleRows);
        _slotIds = GetSlotIds();
        _entrancePending = animateEntrance;
        // List index of the first slot in the top visible row. Scroll 130 gives 130/62=2 rows, so
        // index 32. The wave covers at most visibleRows*16 of the slots that follow.
        _entranceFirstIndex = scrollOffset / RowStride * DisplaySlotsPerRow;
        _entranceSlotCount = Math.Min(Math.Max(0, _slotIds.Count - _entranceFirstIndex), _visibleRows * DisplaySlotsPerRow);
        // Runs after the slot list and entrance fields are set, because it builds the first tiles
        // and tags them for the entrance.
        SetScrollOffset(scrollOffset);
        AddEventListener(Event.AddedToStage, OnAdded);
        AddEventListener(Event.RemovedFromStage, OnRemoved);
    }

    public void SetScrollOffset(int scrollOffset)
    {
        // Any scroll during a running entrance snaps all animated tiles to their final state.
        if (_entranceStart >= 0 && Y != -scrollOffset)
        {
            FinishEntrance();
        }
        Y = -scrollOffset;
        RebuildVisibleTiles(scrollOffset);
    }

    private void RebuildVisibleTiles(int scrollOffset)
    {
        // Starts one row above the top of the window (clamped at 0) and spans visibleRows+2 rows.
        // Scroll 130 with 8 rows gives list range 16 to 176, capped at the list count.
        var firstVisibleRow = Math.Max(0, scrollOffset / RowStride - 1);
        // The rebuild is skipped only when the start row is unchanged and tiles already exist.
        if (firstVisibleRow == _visibleStartRow && _tilesBySlot.Count > 0) return;
        _visibleStartRow = firstVisibleRow;
        var first = Math.Min(_slotIds.Count, firstVisibleRow * DisplaySlotsPerRow);
        var last = Math.Min(_slotIds.Count, first + (_visibleRows + 2) * DisplaySlotsPerRow);
        var visibleSlots = new HashSet<int>();
        for (var i = first; i < last; i++)
            visibleSlots.Add(_slotIds[i]);

        // Iterates a copy, since entries are removed inside the loop.
        foreach (var pair in _tilesBySlot.ToArray())
        {
            if (visibleSlots.Contains(pair.Key)) continue;
            RemoveChild(pair.Value);
            _tilesBySlot.Remove(pair.Key);
        }

        _pendingTileIndex = first < last ? first : -1;
        _pendingTileEndIndex = last;
        BuildPendingTiles(InitialTileBatch);
    }

    /// <summary>
    /// Builds up to maxTiles tiles from the pending index and skips slots that already have a tile.
    /// When the range is finished, both indexes return to -1 so IsBuildComplete turns true.
    /// </summary>
    private void BuildPendingTiles(int maxTiles)
    {
        if (_pendingTileIndex < 0 || _pendingTileIndex >= _pendingTileEndIndex) return;
        var end = Math.Min(_pendingTileEndIndex, _pendingTileIndex + maxTiles);
        for (var i = _pendingTileIndex; i < end; i++)
        {
            var slot = _slotIds[i];
            if (_tilesBySlot.ContainsKey(slot)) continue;
            var row = i / DisplaySlotsPerRow;
            var column = i % DisplaySlotsPerRow;
            var tile = new ItemTile(_owner, (byte)slot, true, CutEdges.None, false, 0, TileSize)
            {
                X = column * RowStride,
                Y = row * RowStride
            };
            tile.SetFrameStyle(CompactInventoryPanel.PanelAssetTint);
            tile.SetItem(_owner.Equipment[slot]);
            // Tiles in the entrance range start hidden and transparent. Each one records its
            // position in the wave and its resting Y.
            if (_entrancePending && i >= _entranceFirstIndex && i < _entranceFirstIndex + _entranceSlotCount)
            {
                _entranceTiles.Add(new EntranceTile(tile, i - _entranceFirstIndex, tile.Y));
                tile.Alpha = 0f;
                tile.Visible = false;
            }
            AddChild(tile);
            _tilesBySlot[slot] = tile;
        }
        _pendingTileIndex = end;
        if (_pendingTileIndex >= _pendingTileEndIndex)
        {
            _pendingTileIndex = -1;
            _pendingTileEndIndex = -1;
        }
    }

    private void OnAdded()
    {
        _owner.InventoryUpdate.Add(OnInventoryChange);
        AddEventListener(Event.EnterFrame, OnFrameEnter);
    }

    private void OnRemoved()
    {
        FinishEntrance();
        _owner.InventoryUpdate.Remove(OnInventoryChange);
        RemoveEventListener(Event.EnterFrame, OnFrameEnter);
        // Cleared only if it is still this grid's filter, so a newer grid's filter stays.
        if (ActiveFilter == _filter)
            ActiveFilter = null;
    }

    /// <summary>
    /// Each frame builds up to 96 more tiles, then advances the entrance by the time since it
    /// started.
    /// </summary>
    private void OnFrameEnter()
    {
        BuildPendingTiles(FrameTileBatch);
        if (_entranceStart >= 0)
            UpdateEntrance(Main.GetTime() - _entranceStart);
    }

    /// <summary>
    /// Returns false when no entrance was requested or no tile was tagged. Repeated calls keep the
    /// first start time.
    /// </summary>
    public bool StartEntrance()
    {
        if (!_entrancePending || _entranceTiles.Count == 0)
            return false;
        if (_entranceStart < 0)
            _entranceStart = Main.GetTime();
        return true;
    }

    private void UpdateEntrance(double elapsedMs)
    {
        // Delay between tiles: at most 24 ms, shrunk so the wave spreads over 650 ms. With 128
        // tiles the delay is 650/127≈5.1 ms; with 16 tiles it is 24 ms.
        var step = Math.Min(EntranceSlotDelayMs, EntranceWaveMs / Math.Max(1, _entranceSlotCount - 1));
        foreach (var entry in _entranceTiles)
        {
            // Each tile fades over 200 ms after its delay with a cubic ease-out, dropping from 8
            // px below into place. At raw 0.5, eased is 0.875 and the tile sits round(8*0.125)=1
            // px low.
            var raw = (float)Math.Clamp((elapsedMs - entry.Index * step) / EntranceFadeMs, 0, 1);
            var eased = 1f - MathF.Pow(1f - raw, 3);
            entry.Tile.Visible = raw > 0f;
            entry.Tile.Alpha = eased;
            entry.Tile.Y = entry.TargetY + (int)MathF.Round(EntranceLift * (1f - eased));
        }
        // With 128 tiles the wave ends near 127*5.1+200≈850 ms.
        if (elapsedMs >= (_entranceSlotCount - 1) * step + EntranceFadeMs)
            FinishEntrance();
    }

    /// <summary>
    /// Also clears the pending flag, so tiles built after this point appear at once.
    /// </summary>
    private void FinishEntrance()
    {
        foreach (var entry in _entranceTiles)
        {
            entry.Tile.Visible = true;
            entry.Tile.Alpha = 1f;
            entry.Tile.Y = entry.TargetY;
        }
        _entranceTiles.Clear();
        _entrancePending = false;
        _entranceStart = -1;
    }

    /// <summary>
    /// In filtered or compact mode the slot list cannot change. A slot that would join or leave it
    /// triggers the refresh callback instead. Otherwise only an already built tile gets the new
    /// item.
    /// </summary>
    private void OnInventoryChange(int slot)
    {
        if (_filter != null || _compactOccupied)
        {
            var inList = _slotIds.Contains(slot);
            var shouldList = ShouldListSlot(slot);
            if (inList != shouldList)
            {
                _requestRefresh?.Invoke();
                return;
            }
            if (!shouldList) return;
            if (_tilesBySlot.TryGetValue(slot, out var tile))
                tile.SetItem(_owner.Equipment[slot]);
            return;
        }

        if (!_tilesBySlot.TryGetValue(slot, out var allTile)) return;
        allTile.SetItem(_owner.Equipment[slot]);
    }

    /// <summary>
    /// Compact mode lists only non-empty slots that pass the filter, if there is one. Otherwise a
    /// slot is listed when there is no filter, or when its item exists and passes it.
    /// </summary>
    private bool ShouldListSlot(int slot)
    {
        if (slot < 0 || slot >= _owner.Equipment.Length)
            return false;
        var item = _owner.Equipment[slot];
        if (_compactOccupied)
            return item != null && (_filter == null || _filter(item));
        return _filter == null || item != null && _filter(item);
    }

    private List<int> GetSlotIds()
    {
        if (_compactOccupied)
            return GetCompactOccupiedSlotIds();
        if (_filter != null)
            return GetFilteredSlotIds();
        return GetAllSlotIds();
    }

    private List<int> GetAllSlotIds()
    {
        // Each unlocked row adds 8 slots, so 4 unlocked rows give 32 slots, drawn as two display
        // rows of 16.
        var slotCount = Math.Clamp(_unlockedRows * 8, 0, _owner.Equipment.Length);
        var ids = new List<int>(slotCount);
        for (var i = 0; i < slotCount; i++)
            ids.Add(i);
        return ids;
    }

    private List<int> GetCompactOccupiedSlotIds()
    {
        var slotCount = _unlockedRows * 8;
        var ids = new List<int>(Math.Min(slotCount, _owner.Equipment.Length));

        for (var i = 0; i < slotCount && i < _owner.Equipment.Length; i++)
        {
            var item = _owner.Equipment[i];
            if (item == null) continue;
            if (_filter != null && !_filter(item)) continue;
            ids.Add(i);
        }

        return ids;
    }

    /// <summary>
    /// Keeps only non-empty slots whose item passes the filter, within the unlocked range.
    /// </summary>
    private List<int> GetFilteredSlotIds()
    {
        var slotCount = _unlockedRows * 8;
        var ids = new List<int>(Math.Min(slotCount, _owner.Equipment.Length));

        for (var i = 0; i < slotCount && i < _owner.Equipment.Length; i++)
        {
            var item = _owner.Equipment[i];
            if (item == null || _filter == null || !_filter(item))
                continue;
            ids.Add(i);
        }

        return ids;
    }

    /// <summary>
    /// Picks the corner cuts for the grid's outer corners from the number of visible slots. With 20
    /// slots there are 2 rows and the last row ends at column min(15,20-16-1)=3, so tile (1,3) gets
    /// BottomRight.
    /// </summary>
    private static CutEdges GetCut(int row, int column, int visibleSlots)
    {
        var visibleRows = (visibleSlots + DisplaySlotsPerRow - 1) / DisplaySlotsPerRow;
        var rowStart = row * DisplaySlotsPerRow;
        var lastColumn = Math.Min(DisplaySlotsPerRow - 1, visibleSlots - rowStart - 1);
        if (row == 0 && column == 0)
            return visibleRows == 1 ? CutEdges.TopLeft | CutEdges.BottomLeft : CutEdges.TopLeft;
        if (row == 0 && column == lastColumn)
            return visibleRows == 1 ? CutEdges.BottomRight | CutEdges.TopRight : CutEdges.TopRight;
        if (row == visibleRows - 1 && column == 0)
            return CutEdges.BottomLeft;
        if (row == visibleRows - 1 && column == lastColumn)
            return CutEdges.BottomRight;
        return CutEdges.None;
    }

    /// <summary>
    /// Index sets the tile's delay in the wave; TargetY is its resting Y within the grid.
    /// </summary>
    private sealed record EntranceTile(ItemTile Tile, int Index, int TargetY);
}
