/*
 * Runs an interactive tile map editor: three editable layers (ground, objects, named regions) over
 * a MapEditorDocument, with palette, selection, clipboard, undo/redo, zoom/pan and a load/save
 * dialog. The constructor lays out a 1280x720 UI under _root, which OnResize scales to the window.
 * In the clipped canvas it stacks the checkerboard, chunked tilemaps, region and selection
 * overlays, a hover square and a transparent hit area that receives the mouse. Mouse positions are
 * turned into map tiles from root scale, canvas offset, zoom and view origin. Draw, Erase or Pick
 * then changes the document's tiles, after which the affected chunks are rebuilt. Each edit first
 * passes through BeginDocumentEdit, which snapshots the whole map for undo and assigns a new
 * revision; comparing that revision to the saved one gives the unsaved-changes flag that guards
 * new, load and exit. Drags use capture listeners on the stage, and those listeners are removed on
 * release or when the screen leaves the stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alloy.Common.Structs;
using Alloy.Engine.Common;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Rendering;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Display;
using RenlaLio.Screens.Components;
using RenlaLio.Ui.Components.Elements;
using RenlaLio.Utils;
using OpenTK.Mathematics;
using OpenTK.Platform;


namespace RenlaLio.Screens.MapEditor
{
    public sealed partial class MapEditorScreen : Screen
    {
        /// <summary>
        /// Chooses which tile field drawing, erasing, picking and palette selection act on:
        /// GroundType, ObjectType or Region.
        /// </summary>
        private enum EditorLayer
        {
            Ground,
            Object,
            Region
        }

        /// <summary>
        /// Current left-click tool; Pick copies the clicked tile's value into the brush and then
        /// switches back to Draw.
        /// </summary>
        private enum EditorCommand
        {
            Draw,
            Erase,
            Pick
        }

        /// <summary>
        /// One palette choice. Ground and object entries carry their type number in Type. Region
        /// entries carry 0 and their name in Region. Category drives the category filter.
        /// </summary>
        private sealed record PaletteEntry(
            EditorLayer Layer,
            ushort Type,
            string Id,
            string? Region = null,
            string Category = "All")
        {
            /// <summary>
            /// Object entries use the library display name when one exists; ground and region
            /// entries, and objects without properties, fall back to Id. Search matches against
            /// both.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (Layer != EditorLayer.Object || !ObjectLibrary.TypeToObjectProps.TryGetValue(Type, out ObjectProperties? props))
                        return Id;

                    return props.DisplayName;
                }
            }
        }

        /// <summary>
        /// Parent of every UI element, so OnResize can scale and center the whole 1280x720 layout
        /// by changing only this container.
        /// </summary>
        readonly Container _root;
        readonly Container _canvas;
        /// <summary>
        /// Map layers that RefreshViewport moves and scales together so they stay lined up at every
        /// zoom level.
        /// </summary>
        readonly GroundTilemap _groundTilemap;
        readonly ObjectTilemap _objectTilemap;
        readonly TileColorOverlay _regionOverlay;
        readonly TileColorOverlay _selectionOverlay;
        readonly ColorRect _hoverOverlay;
        readonly ColorRect _canvasHitArea;
        /// <summary>
        /// Not readonly because it is assigned in BuildPaletteFrame, not directly in the
        /// constructor.
        /// </summary>
        Container _palette;
        readonly SimpleText _statusText;
        readonly SimpleText _selectionText;
        readonly SimpleText _chooserText;
        readonly SimpleText _mapNameText;
        /// <summary>
        /// Fixed pool of 15x15 = 225 palette slots built once and reused as the list scrolls or
        /// filters.
        /// </summary>
        readonly List<PaletteItem> _paletteItems = new();
        readonly Dictionary<EditorCommand, TitleMenuButton> _commandButtons = new();
        readonly Dictionary<EditorLayer, TitleMenuButton> _layerButtons = new();
        /// <summary>
        /// Stacks of whole-map snapshots with the newest at the end; the undo stack is capped at
        /// MaxHistoryEntries and any new edit empties the redo stack.
        /// </summary>
        readonly List<HistoryEntry> _undoHistory = new();
        readonly List<HistoryEntry> _redoHistory = new();
        TitleMenuButton? _undoButton;
        TitleMenuButton? _redoButton;
        TitleMenuButton? _zoomLabel;
        TextInput? _searchInput;
        Container? _categoryBar;
        /// <summary>
        /// Replaced wholesale by New and Load; the tilemaps keep their own reference, so
        /// RefreshDocumentLayers must run after every replacement.
        /// </summary>
        MapEditorDocument _document;
        EditorLayer _layer = EditorLayer.Ground;
        EditorCommand _command = EditorCommand.Draw;
        string _selectedRegion = "Spawn";
        ushort _selectedGround;
        /// <summary>
        /// Null is a valid brush here: painting with it clears the object on each tile.
        /// </summary>
        ushort? _selectedObject;
        /// <summary>
        /// Always one of the levels listed in ChangeZoom, or 1 after a reset.
        /// </summary>
        float _zoom = 1f;
        /// <summary>
        /// Map tile shown at the canvas's top-left corner; kept within 0..(map size - visible
        /// tiles).
        /// </summary>
        int _viewX;
        int _viewY;
        /// <summary>
        /// First palette row shown, in rows of ChooserColumns entries.
        /// </summary>
        int _chooserScroll;
        /// <summary>
        /// Page of the category bar; each page after the fixed "All" button shows three categories.
        /// </summary>
        int _categoryPage;
        string _selectedAssetCategory = "All";
        /// <summary>
        /// Filtered palette list, recomputed only when _paletteDirty is set by a layer, category or
        /// search change.
        /// </summary>
        List<PaletteEntry> _cachedEntries = new();
        bool _paletteDirty = true;
        /// <summary>
        /// While the search box has focus, OnKeyDown ignores every shortcut except Escape, so
        /// typing does not trigger tools.
        /// </summary>
        bool _searchFocused;
        /// <summary>
        /// Last applied search text; OnFrameEnter compares the box against it each frame to detect
        /// edits.
        /// </summary>
        string _lastSearchText = string.Empty;
        Container? _mapDialog;
        TextInput? _mapNameInput;
        TextInput? _mapFilterInput;
        /// <summary>
        /// _mapDialogAllFiles holds every editable map found when the dialog opened;
        /// _mapDialogFiles is the subset that matches the filter and is the list that scrolls.
        /// </summary>
        IReadOnlyList<string> _mapDialogAllFiles = Array.Empty<string>();
        readonly List<TitleMenuButton> _mapDialogRows = new();
        /// <summary>
        /// File path shown on each dialog row, null for unused rows; sized for the larger of the
        /// two row counts.
        /// </summary>
        readonly string?[] _mapDialogRowPaths = new string?[12];
        string _lastMapFilterText = "";
        SimpleText? _mapDialogEmptyText;
        ColorRect? _mapDialogScrollHandle;
        /// <summary>
        /// Save mode shows two fewer rows because the file-name input takes space above the list.
        /// </summary>
        int MapDialogVisibleRows => _mapDialogSaveMode ? 10 : 12;
        int _mapDialogListY;
        int _mapDialogScroll;
        IReadOnlyList<string> _mapDialogFiles = Array.Empty<string>();
        bool _mapDialogSaveMode;
        MapClipboard? _clipboard;
        string _currentMapName = MapEditorDocument.DefaultMapName;
        /// <summary>
        /// Selected map tiles as a set of coordinates. Ctrl-click can make it any shape, so it need
        /// not fill its bounding box.
        /// </summary>
        readonly HashSet<TileCoord> _selectedTiles = new();
        bool _isSelecting;
        bool _isPainting;
        /// <summary>
        /// Last tile painted during a drag, so mouse moves that stay within one tile do not repaint
        /// it.
        /// </summary>
        int _lastPaintX = -1;
        int _lastPaintY = -1;
        bool _isPanning;
        /// <summary>
        /// Stage position and view origin when a right-button pan began; each pan move is measured
        /// from these, not from the previous move.
        /// </summary>
        Vector2i _panStartCoords;
        int _panStartViewX;
        int _panStartViewY;
        /// <summary>
        /// Fixed corner and moving corner of a Shift-drag rectangle selection.
        /// </summary>
        int _selectionAnchorX;
        int _selectionAnchorY;
        int _selectionEndX;
        int _selectionEndY;
        /// <summary>
        /// _revisionCounter only increases and hands out new ids; _currentRevision names the
        /// present map state; _savedRevision names the state last saved. _dirty is true whenever
        /// current and saved differ.
        /// </summary>
        bool _dirty;
        int _revisionCounter;
        int _currentRevision;
        int _savedRevision;
        /// <summary>
        /// Last tile under the mouse; paste uses it as the target when nothing is selected, and
        /// zoom keeps it in place.
        /// </summary>
        int _hoverX;
        int _hoverY;
        const int CanvasX = 132;
        const int CanvasY = 96;
        const int CanvasWidth = 640;
        const int CanvasHeight = 560;
        const int BaseTileSize = 16;
        const int MinTileSize = 4;
        const int MaxTileSize = 64;
        const int MaxVisibleColumns = 161;
        const int MaxVisibleRows = 141;
        /// <summary>
        /// Pixels per tile on screen: round(16 * zoom) clamped to 4..64, so the zoom levels 0.25 to
        /// 4 give 4, 8, 16, 32 and 64.
        /// </summary>
        int CurrentTileSize => Math.Clamp((int)Math.Round(BaseTileSize * _zoom), MinTileSize, MaxTileSize);
        /// <summary>
        /// Whole tiles that fit on the canvas: 640 / 16 = 40 columns and 560 / 16 = 35 rows at
        /// 100%, or 160 x 140 at 25%; capped at 161 x 141.
        /// </summary>
        int VisibleColumns => Math.Min(MaxVisibleColumns, Math.Max(1, CanvasWidth / CurrentTileSize));
        int VisibleRows => Math.Min(MaxVisibleRows, Math.Max(1, CanvasHeight / CurrentTileSize));
        const int CommandX = 12;
        const int CommandY = 96;
        const int ChooserX = 784;
        const int ChooserY = 164;
        const int ChooserRightMargin = 16;
        const int ChooserBottomMargin = 76;
        const int ChooserItemSize = 32;
        const int ChooserColumnWidth = 32;
        const int ChooserRowHeight = 32;
        const int ChooserWidth = 480;
        const int ChooserHeight = 480;
        const int ChooserColumns = 15;
        const int CategoryBarX = ChooserX;
        const int CategoryBarY = 132;
        const int CategoryButtonWidth = 92;
        const int CategoryButtonHeight = 26;
        const int CategoryButtonGap = 4;
        const int CategoryVisibleSlots = 4;
        const int MaxHistoryEntries = 20;
        const bool CleanAssetMode = true;

        /// <summary>
        /// Region names offered in the region palette, in display order; the chosen string is what
        /// gets written into tiles.
        /// </summary>
        static readonly string[] RegionNames =
        [
            "Spawn",
            "Realm Portals",
            "Vault",
            "Loot",
            "Defender",
            "Hallway",
            "Enemy",
            "Store 1",
            "Store 2",
            "Store 3",
            "Store 4",
            "Store 5",
            "Store 6",
            "Store 7",
            "Store 8",
            "Store 9",
            "Store 10",
            "Store 11",
            "Store 12",
            "Gifting Chest",
            "Gc Portals",
            "Slime 1",
            "Slime 2",
            "Slime 3",
            "Slime 4",
            "Slime 5"
        ];

        /// <summary>
        /// Object ids listed here sort first within their category, in this order, ahead of every
        /// other object.
        /// </summary>
        static readonly string[] PriorityObjectIds =
        [
            "Vault Chest",
            "Gift Chest",
            "Forge Station",
            "Crafting Anvil",
            "Enchanting Table",
            "Potion Storage",
            "Market Chest",
            "Market Portal",
            "Name Changer",
            "Guild Hall Portal",
            "Realm - Elves and Sands Arena Portal",
            "Realm - Orcs and Goblins Arena Portal",
            "Magic Woods Arena Portal",
            "Pirates Arena Portal",
            "Snake Pit and Serpents Arena Portal",
            "Spider Den Arena Portal",
            "Sprite World and Forest Sprites Arena Portal",
            "Forest Maze Arena Portal",
            "Candyland Hunting Grounds Arena Portal",
            "Hive and Bees Arena Portal",
            "Fungal Cavern - Mushrooms Arena Portal",
            "Ancient Ruins and Tomb of the Ancients Arena Portal",
            "Undead Lair Arena Portal",
            "Puppet Master's Theatre Arena Portal",
            "Deadwater Docks Arena Portal",
            "Carboniferous Floral Wilds Arena Portal",
            "Abyss of Demons Arena Portal",
            "The Third Dimension Arena Portal",
            "Crystallized Astral Wilds Arena Portal",
            "Kogbold Steamworks Arena Portal",
            "Mad Lab Arena Portal",
            "Ocean Trench and Deep Sea Arena Portal",
            "Dragons Arena Portal",
            "Realm - Zombies and Skeletons Arena Portal",
            "Realm - Godlands Arena Portal",
            "AI/F.E.R.A.L Arena Portal",
            "Legion Arena Portal",
            "The Shatters - Top Arena Portal",
            "The Shatters - Right Arena Portal",
            "The Shatters - Left Arena Portal",
            "Ice Citadel - Frozen Beasts Arena Portal",
            "Spectral Penitentiary - Prisoners Arena Portal",
            "Interregnum Mercenaries Arena Portal",
            "Oryx's Castle Arena Portal",
            "Oryx's Sanctuary Arena Portal"
        ];

        /// <summary>
        /// Builds the document first, then the UI. Tilemaps are created after _document exists, and
        /// canvas children are added back to front: checkerboard, ground, objects, region tint,
        /// selection tint, hover square, then the hit area on top, which takes the mouse.
        /// </summary>
        public MapEditorScreen()
        {
            _document = MapEditorDocument.CreateDefault(300);
            // The default brush is the first preferred ground found (Grass first), since the fresh
            // document holds only the empty type.
            _selectedGround = MapEditorDocument.FindDefaultGround();
            // Starting object brush is the first object palette entry, or null if the library
            // offers none.
            _selectedObject = GetObjectEntries().FirstOrDefault()?.Type;

            _root = new Container(new ContainerConfig { Width = 1280, Height = 720 });
            AddChild(_root);

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                Width = 1280,
                Height = 720,
                Color = 0x17181C,
                MouseEnabled = true
            }));

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                Width = 1280,
                Height = ChooserBottomMargin,
                Color = 0x1C1D21
            }));

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                Y = 74,
                Width = 1280,
                Height = 2,
                Color = 0xB52D2D
            }));

            SimpleText title = new(new TextConfig
            {
                Text = "MAP EDITOR",
                X = 18,
                Y = 10,
                FontSize = 24f,
                FontType = FontType.Bold,
                Color = 0xFFFFFF,
                OutlineThickness = 2f
            });
            _root.AddChild(title);

            _mapNameText = new SimpleText(new TextConfig
            {
                Text = string.Empty,
                X = 18,
                Y = 43,
                FontSize = 13f,
                FontType = FontType.Bold,
                Color = 0xAEB1B8,
                OutlineThickness = 1f,
                MaxWidth = 320
            });
            _root.AddChild(_mapNameText);

            AddToolbarButton("NEW", 354, 90, RequestNewMap);
            AddToolbarButton("NEXUS", 452, 100, RequestLoadNexus);
            AddToolbarButton("LOAD", 560, 90, LoadSaved);
            AddToolbarButton("SAVE AS", 658, 108, SaveMap);

            AddToolbarButton("BACK", 1170, 94, RequestExit, danger: true);

            _selectionText = new SimpleText(new TextConfig
            {
                Text = string.Empty,
                X = 142,
                Y = 667,
                FontSize = 13f,
                FontType = FontType.Bold,
                Color = 0xE7C85A,
                OutlineThickness = 1f,
                MaxWidth = 635
            });
            _root.AddChild(_selectionText);

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = 128,
                Y = 92,
                Width = 648,
                Height = 568,
                Color = 0x464950
            }));

            // EnableClip trims the scaled map layers, which can be far larger than 640x560, to the
            // canvas rectangle.
            _canvas = new Container(new ContainerConfig
            {
                X = CanvasX,
                Y = CanvasY,
                Width = CanvasWidth,
                Height = CanvasHeight,
                EnableClip = true
            });
            // The wheel zooms over both the canvas and the hit area; the handler stops propagation
            // so one notch does not zoom twice.
            _canvas.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnCanvasScroll);
            _root.AddChild(_canvas);
            AddCheckerboardBackground();
            _groundTilemap = new GroundTilemap(_document);
            _canvas.AddChild(_groundTilemap);
            _objectTilemap = new ObjectTilemap(_document);
            _canvas.AddChild(_objectTilemap);
            // Tints every tile whose Region holds non-whitespace text.
            _regionOverlay = new TileColorOverlay(
                _document,
                0x35CBEF,
                0.35f,
                tile => !string.IsNullOrWhiteSpace(tile.Region));
            _canvas.AddChild(_regionOverlay);
            // Reads _selectedTiles at rebuild time, so any change to the set must be followed by a
            // rebuild of the affected selection chunks.
            _selectionOverlay = new TileColorOverlay(
                _document,
                0xFFD45A,
                0.42f,
                (_, x, y) => _selectedTiles.Contains(new TileCoord(x, y)));
            _canvas.AddChild(_selectionOverlay);
            // 17x17 to match the overlay quads' 16 + 1 pixel size; UpdateHoverOverlay scales it to
            // the current tile size.
            _hoverOverlay = new ColorRect(new ColorRectConfig
            {
                Width = 17,
                Height = 17,
                Color = 0xFFFFFF,
                Alpha = 0.2f
            })
            {
                MouseEnabled = false,
                Visible = false
            };
            _canvas.AddChild(_hoverOverlay);
            // Invisible full-canvas rectangle added last so it sits above every map layer and
            // receives all canvas mouse input.
            _canvasHitArea = new ColorRect(new ColorRectConfig
            {
                Width = CanvasWidth,
                Height = CanvasHeight,
                Color = 0xFFFFFF,
                Alpha = 0f,
                MouseEnabled = true
            });
            _canvasHitArea.AddEventListener<MouseEvent>(MouseEvent.LeftDown, OnCanvasLeftDown);
            _canvasHitArea.AddEventListener<MouseEvent>(MouseEvent.RightDown, OnCanvasRightDown);
            _canvasHitArea.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnCanvasMouseMove);
            _canvasHitArea.AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => _hoverOverlay.Visible = false);
            _canvasHitArea.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnCanvasScroll);
            _canvas.AddChild(_canvasHitArea);
            BuildCommandMenu();
            BuildPaletteFrame();

            _statusText = new SimpleText(new TextConfig
            {
                Text = "Ready",
                X = 18,
                Y = 680,
                FontSize = 12f,
                Color = 0xC7CDD2,
                OutlineThickness = 1f,
                MaxWidth = 740
            });
            _root.AddChild(_statusText);

            _chooserText = new SimpleText(new TextConfig
            {
                Text = string.Empty,
                X = ChooserX,
                Y = 667,
                FontSize = 12f,
                Color = 0xBFC6CC,
                OutlineThickness = 1f,
                MaxWidth = ChooserWidth
            });
            _root.AddChild(_chooserText);

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = CommandX,
                Y = 662,
                Width = 1256,
                Height = 1,
                Color = 0x464950
            }));

            // First pass that fills the category bar, palette, view position, header and undo/redo
            // button states for the starting document.
            SelectLayer(EditorLayer.Ground);
            CenterView();
            UpdateDocumentHeader();
            UpdateHistoryButtons();
            // Polls the search and map-filter text boxes every frame; OnFrameEnter is where their
            // edits are picked up.
            AddEventListener<Event>(Event.EnterFrame, OnFrameEnter);
        }

        /// <summary>
        /// The key listener sits on the stage so shortcuts work whichever child has focus;
        /// OnRemovedFromStage removes it.
        /// </summary>
        protected override void OnAddedToStage()
        {
            Stage.AddEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
        }

        /// <summary>
        /// Ends every drag as well, since each drag adds capture listeners to the stage that would
        /// otherwise stay attached.
        /// </summary>
        protected override void OnRemovedFromStage()
        {
            Stage.RemoveEventListener<KeyboardEvent>(KeyboardEvent.KeyDown, OnKeyDown);
            RemoveEventListener<Event>(Event.EnterFrame, OnFrameEnter);
            StopSelectionDrag();
            StopPaintDrag();
            StopPanDrag();
        }

        /// <summary>
        /// Scales the 1280x720 layout by the stage's fit scale and centers it. For example, a
        /// 2000x1080 window at scale 1.5 gives X = (2000 - 1920) / 2 = 40 and Y = 0.
        /// </summary>
        protected override void OnResize(ResizeEvent args)
        {
            _root.Scale = Stage.FitScale;
            _root.X = (int)((args.Width - 1280f * Stage.FitScale.X) / 2f);
            _root.Y = (int)((args.Height - 720f * Stage.FitScale.Y) / 2f);
        }

        TitleMenuButton AddToolbarButton(string text, int x, int width, Action action, bool danger = false)
        {
            TitleMenuButton button = new(
                text: text,
                width: width,
                height: 36,
                fontSize: 16,
                action: action)
            {
                X = x,
                Y = 20
            };
            if (danger)
                button.SetDanger(true);

            _root.AddChild(button);
            return button;
        }

        /// <summary>
        /// Covers the canvas with 8-pixel squares in strips of 8 rows: 560 pixels is 70 rows, so 9
        /// strips, the last holding 6 rows. Each strip receives its starting row as rowOffset so
        /// the colors continue across strip boundaries.
        /// </summary>
        void AddCheckerboardBackground()
        {
            const int squareSize = 8;
            const int rowInterval = 8;
            int rows = (CanvasHeight + squareSize - 1) / squareSize;

            for (int rowStart = 0; rowStart < rows; rowStart += rowInterval)
            {
                int chunkRows = Math.Min(rowInterval, rows - rowStart);
                CheckerboardRect checkerboard = new(
                    CanvasWidth,
                    chunkRows * squareSize,
                    squareSize,
                    rowStart)
                {
                    Y = rowStart * squareSize
                };
                _canvas.AddChild(checkerboard);
            }
        }

        /// <summary>
        /// Draws the left tool column. It ends by highlighting the current tool, so the buttons
        /// match _command from the start.
        /// </summary>
        void BuildCommandMenu()
        {
            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = CommandX,
                Y = 96,
                Width = 108,
                Height = 560,
                Color = 0x464950
            }));

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = 13,
                Y = 97,
                Width = 106,
                Height = 558,
                Color = 0x242529
            }));

            AddSectionLabel("TOOLS", 107);
            AddCommandButton("DRAW", 130, EditorCommand.Draw);
            AddCommandButton("ERASE", 164, EditorCommand.Erase);
            AddCommandButton("PICK", 198, EditorCommand.Pick);

            AddSectionDivider(237);
            AddSectionLabel("SELECTION", 249);
            AddActionButton("FILL", 272, FillSelection);
            AddActionButton("CLEAR", 306, ClearSelectionLayer);
            AddActionButton("COPY", 340, CopySelection);
            AddActionButton("PASTE", 374, PasteClipboard);

            AddSectionDivider(413);
            AddSectionLabel("HISTORY", 425);
            // Kept so UpdateHistoryButtons can enable or disable them as the history stacks
            // change.
            _undoButton = AddActionButton("UNDO", 448, Undo);
            _redoButton = AddActionButton("REDO", 482, Redo);

            AddSectionDivider(521);
            AddSectionLabel("VIEW", 533);
            AddSmallActionButton("<", 20, 557, () => MoveViewByInput(-1, 0));
            AddSmallActionButton("^", 51, 557, () => MoveViewByInput(0, -1));
            AddSmallActionButton(">", 82, 557, () => MoveViewByInput(1, 0));
            AddSmallActionButton("v", 51, 586, () => MoveViewByInput(0, 1));

            AddSmallActionButton("-", 20, 615, () => ChangeZoom(-1), 24);
            // The middle zoom button doubles as a label; UpdateSelectionText rewrites its text to
            // the current percentage, and clicking it resets the zoom.
            _zoomLabel = AddSmallActionButton("100%", 44, 615, ResetZoom, 54);
            AddSmallActionButton("+", 98, 615, () => ChangeZoom(1), 22);

            RefreshCommandButtons();
        }

        void AddSectionLabel(string text, int y)
        {
            _root.AddChild(new SimpleText(new TextConfig
            {
                Text = text,
                X = 21,
                Y = y,
                FontSize = 11f,
                FontType = FontType.Bold,
                Color = 0xAEB1B8,
                OutlineThickness = 1f
            }));
        }

        void AddSectionDivider(int y)
        {
            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = 20,
                Y = y,
                Width = CategoryButtonWidth,
                Height = 1,
                Color = 0x464950
            }));
        }

        /// <summary>
        /// Registers the button under its tool so RefreshCommandButtons can highlight the active
        /// one.
        /// </summary>
        void AddCommandButton(string text, int y, EditorCommand command)
        {
            TitleMenuButton button = AddActionButton(text, y, () => SetCommand(command));
            _commandButtons[command] = button;
        }

        TitleMenuButton AddActionButton(string text, int y, Action action)
        {
            TitleMenuButton button = new(
                text: text,
                width: CategoryButtonWidth,
                height: 28,
                fontSize: 13,
                action: action)
            {
                X = 20,
                Y = y
            };

            _root.AddChild(button);
            return button;
        }

        TitleMenuButton AddSmallActionButton(string text, int x, int y, Action action, int width = 30)
        {
            // Widths under 22 pixels are raised to 22.
            width = Math.Max(22, width);
            TitleMenuButton button = new(
                text: text,
                width: width,
                height: 24,
                fontSize: 11,
                action: action)
            {
                X = x,
                Y = y
            };

            _root.AddChild(button);
            return button;
        }

        /// <summary>
        /// Draws the right-hand chooser panel, layer buttons, category bar container and search
        /// box, then builds the fixed pool of palette slots that RefreshPalette later fills.
        /// </summary>
        void BuildPaletteFrame()
        {
            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = ChooserX - 4,
                Y = 92,
                Width = 488,
                Height = 568,
                Color = 0x464950
            }));

            _root.AddChild(new ColorRect(new ColorRectConfig
            {
                X = ChooserX - 3,
                Y = 93,
                Width = 486,
                Height = 566,
                Color = 0x242529
            }));

            AddLayerButton("TILES", ChooserX, EditorLayer.Ground);
            AddLayerButton("OBJECTS", 872, EditorLayer.Object);
            AddLayerButton("REGIONS", 960, EditorLayer.Region);

            _categoryBar = new Container(new ContainerConfig
            {
                X = CategoryBarX,
                Y = CategoryBarY,
                Width = ChooserWidth,
                Height = CategoryButtonHeight
            });
            _root.AddChild(_categoryBar);

            _searchInput = new TextInput(new InputConfig
            {
                X = 1056,
                Y = 100,
                Width = 208,
                FontSize = 13f,
                FontType = FontType.Bold,
                DefaultText = "Search assets",
                MaxCharacters = 40,
                OutlineThickness = 2,
                OnFocus = () => _searchFocused = true,
                OnUnfocus = () => _searchFocused = false
            });
            _root.AddChild(_searchInput);

            _palette = new Container(new ContainerConfig
            {
                X = ChooserX,
                Y = ChooserY,
                Width = ChooserWidth,
                Height = ChooserHeight,
                EnableClip = true
            });
            _palette.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnChooserScroll);
            _root.AddChild(_palette);
            // 15 columns times 15 rows = 225 slots, exactly filling the 480x480 chooser at 32
            // pixels each.
            int maximumVisibleItems = Math.Max(1, ChooserColumns) * ChooserColumns;
            for (int i = 0; i < maximumVisibleItems; i++)
            {
                int col = i % ChooserColumns;
                int row = i / ChooserColumns;

                PaletteItem item = new(
                    x: col * ChooserItemSize,
                    y: row * ChooserItemSize,
                    onClick: SelectEntry,
                    onHover: entry =>
                    {
                        SetStatus(GetPaletteStatus(entry));
                    });

                _paletteItems.Add(item);
                _palette.AddChild(item);
            }
        }

        void AddLayerButton(string text, int x, EditorLayer layer)
        {
            TitleMenuButton button = new(
                text: text,
                width: 84,
                height: 28,
                fontSize: 13,
                action: () => SelectLayer(layer))
            {
                X = x,
                Y = 100
            };
            _layerButtons[layer] = button;
            _root.AddChild(button);
        }

        /// <summary>
        /// Switching layer resets the scroll and marks the palette list stale. The selected
        /// category is checked against the new layer before the bar and palette are redrawn, so the
        /// bar never shows a category the layer lacks.
        /// </summary>
        void SelectLayer(EditorLayer layer)
        {
            _layer = layer;
            _chooserScroll = 0;
            _paletteDirty = true;
            EnsureSelectedCategoryAvailable();
            RenderCategoryBar();
            RefreshPalette();
            RefreshLayerButtons();
            UpdateSelectionText();
        }

        /// <summary>
        /// The region layer has no categories; a blank category name falls back to "All".
        /// </summary>
        void SelectAssetCategory(string category)
        {
            if (_layer == EditorLayer.Region)
                return;

            _selectedAssetCategory = string.IsNullOrWhiteSpace(category) ? "All" : category;
            _chooserScroll = 0;
            _paletteDirty = true;
            EnsureSelectedCategoryAvailable();
            RenderCategoryBar();
            RefreshPalette();
            SetStatus($"Asset set: {_selectedAssetCategory}");
        }

        /// <summary>
        /// Moves one page through the category bar, clamped to the valid pages; nothing is redrawn
        /// when already at the first or last page.
        /// </summary>
        void MoveAssetCategoryPage(int direction)
        {
            if (_layer == EditorLayer.Region)
                return;

            List<string> categories = GetAvailableAssetCategories();
            int maxPage = GetMaxCategoryPage(categories.Count);
            int newPage = Math.Clamp(_categoryPage + direction, 0, maxPage);
            if (newPage == _categoryPage)
                return;

            _categoryPage = newPage;
            RenderCategoryBar();
        }

        /// <summary>
        /// Falls back to "All" when the selected category does not exist for the current layer. It
        /// then sets the page that shows the selected button; for example, index 5 gives page (5 -
        /// 1) / 3 = 1.
        /// </summary>
        void EnsureSelectedCategoryAvailable()
        {
            if (_layer == EditorLayer.Region)
            {
                _selectedAssetCategory = "All";
                _categoryPage = 0;
                return;
            }

            List<string> categories = GetAvailableAssetCategories();
            int selectedIndex = categories.FindIndex(category => string.Equals(
                    category,
                    _selectedAssetCategory,
                    StringComparison.OrdinalIgnoreCase));
            if (selectedIndex < 0)
            {
                _selectedAssetCategory = "All";
                selectedIndex = 0;
            }

            _categoryPage = GetCategoryPageForIndex(selectedIndex);
        }

        /// <summary>
        /// Rebuilds the whole category bar each call: a "&lt;" button, the visible category buttons
        /// starting at x = 32 and spaced 96 pixels apart, then a "&gt;" button. Four categories put
        /// "&gt;" at x = 416.
        /// </summary>
        void RenderCategoryBar()
        {
            if (_categoryBar == null)
                return;

            while (_categoryBar.NumChildren > 0)
                _categoryBar.RemoveChildAt(_categoryBar.NumChildren - 1);

            if (_layer == EditorLayer.Region)
            {
                _categoryBar.AddChild(
                    new SimpleText(new TextConfig
                    {
                        Text = "Region layer",
                        X = 8,
                        Y = 13,
                        FontSize = 12f,
                        FontType = FontType.Bold,
                        Color = 0xBFC6CC,
                        Anchor = UiAnchor.CenterLeft,
                        OutlineThickness = 2f
                    }));
                return;
            }

            List<string> categories = GetAvailableAssetCategories();
            // Re-clamps the page in case the category list got shorter since the page was set.
            _categoryPage = Math.Clamp(_categoryPage, 0, GetMaxCategoryPage(categories.Count));
            _categoryBar.AddChild(new FixedPaletteButton(
                x: 0,
                y: 0,
                width: 28,
                height: CategoryButtonHeight,
                text: "<",
                selected: false,
                onClick: () => MoveAssetCategoryPage(-1),
                onHover: () => SetStatus("Previous asset-set page")));
            int x = 32;

            foreach (string category in GetVisibleAssetCategories(categories))
            {
                bool selected = string.Equals(category, _selectedAssetCategory, StringComparison.OrdinalIgnoreCase);
                _categoryBar.AddChild(new FixedPaletteButton(
                    x: x,
                    y: 0,
                    width: CategoryButtonWidth,
                    height: CategoryButtonHeight,
                    text: ShortCategoryLabel(category),
                    selected: selected,
                    onClick: () => SelectAssetCategory(category),
                    onHover: () => SetStatus($"Asset set: {category}")));
                x += CategoryButtonWidth + CategoryButtonGap;
            }

            _categoryBar.AddChild(new FixedPaletteButton(
                x: x,
                y: 0,
                width: 28,
                height: CategoryButtonHeight,
                text: ">",
                selected: false,
                onClick: () => MoveAssetCategoryPage(1),
                onHover: () => SetStatus("Next asset-set page")));
        }

        /// <summary>
        /// Refills the slot pool from the cached filtered list, recomputing it first if marked
        /// stale. The scroll is clamped so the last row of entries can reach the top row. For
        /// example, 400 entries make 27 rows, so the maximum scroll is 12. At scroll 12 the slots
        /// start at entry 180, and the last five slots are cleared.
        /// </summary>
        void RefreshPalette()
        {
            if (_paletteDirty)
            {
                _cachedEntries = GetFilteredEntries();
                _paletteDirty = false;
            }
            List<PaletteEntry> entries = _cachedEntries;
            int totalRows = Math.Max(1, (int)Math.Ceiling(entries.Count / (double)ChooserColumns));
            int maximumScroll = Math.Max(0, totalRows - Math.Max(1, ChooserColumns));
            _chooserScroll = Math.Clamp(_chooserScroll, 0, maximumScroll);
            string categoryLabel = _layer == EditorLayer.Region ? "Regions" : _selectedAssetCategory;
            _chooserText.SetText($"{LayerLabel(_layer)} | {categoryLabel} | {entries.Count} entries | scroll {_chooserScroll + 1}/{totalRows}");

            int firstIndex = _chooserScroll * ChooserColumns;
            int visibleCount = Math.Max(1, ChooserColumns) * ChooserColumns;
            for (int i = 0; i < visibleCount && i < _paletteItems.Count; i++)
            {
                int entryIndex = firstIndex + i;
                if (entryIndex >= entries.Count)
                {
                    _paletteItems[i].Clear();
                    continue;
                }

                PaletteEntry entry = entries[entryIndex];
                _paletteItems[i].SetEntry(entry, IsSelected(entry));
            }
        }

        /// <summary>
        /// Lists the distinct categories of the current layer's entries, compared without case,
        /// sorted by the catalog's sort key and then by name, with "All" always first. The region
        /// layer only has "All".
        /// </summary>
        List<string> GetAvailableAssetCategories()
        {
            if (_layer == EditorLayer.Region)
                return new List<string> { "All" };

            List<string> categories = GetCurrentEntries()
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Category))
                .Select(entry => entry.Category)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(CleanAssetCatalog.GetCategorySort)
                .ThenBy(category => category)
                .ToList();
            categories.Insert(0, "All");
            return categories;
        }

        /// <summary>
        /// When the list fits in four slots it is shown whole. Otherwise "All" stays first and each
        /// page adds three more. For example, eight categories give indices 1-3 on page 0, 4-6 on
        /// page 1 and 7 on page 2.
        /// </summary>
        List<string> GetVisibleAssetCategories(IReadOnlyList<string> categories)
        {
            if (categories.Count <= CategoryVisibleSlots)
                return categories.ToList();

            List<string> visibleCategories = ["All"];
            int specificPageCapacity = CategoryVisibleSlots - 1;
            int firstCategoryIndex = 1 + _categoryPage * specificPageCapacity;
            for (int i = 0; i < specificPageCapacity; i++)
            {
                int categoryIndex = firstCategoryIndex + i;
                if (categoryIndex >= categories.Count)
                    break;

                visibleCategories.Add(categories[categoryIndex]);
            }

            return visibleCategories;
        }

        /// <summary>
        /// Last page index for the paging in GetVisibleAssetCategories; eight categories give
        /// ceil(7 / 3) - 1 = 2.
        /// </summary>
        static int GetMaxCategoryPage(int categoryCount)
        {
            if (categoryCount <= CategoryVisibleSlots)
                return 0;

            int specificPageCapacity = CategoryVisibleSlots - 1;
            return (int)Math.Ceiling((categoryCount - 1) / (double)specificPageCapacity) - 1;
        }

        /// <summary>
        /// Page holding a given category index; "All" at index 0, or a negative index, maps to page
        /// 0.
        /// </summary>
        static int GetCategoryPageForIndex(int selectedIndex)
        {
            if (selectedIndex <= 0)
                return 0;

            int specificPageCapacity = CategoryVisibleSlots - 1;
            return (selectedIndex - 1) / Math.Max(1, specificPageCapacity);
        }

        /// <summary>
        /// Builds a new entry list from the libraries on every call; the results are cached only
        /// through _cachedEntries.
        /// </summary>
        List<PaletteEntry> GetCurrentEntries()
        {
            return _layer switch
            {
                EditorLayer.Ground => GetGroundEntries(),
                EditorLayer.Object => GetObjectEntries(),
                EditorLayer.Region => RegionNames
                    .Select(name => new PaletteEntry(EditorLayer.Region, 0, name, name, "All"))
                    .ToList(),
                _ => new List<PaletteEntry>()
            };
        }

        /// <summary>
        /// Applies the category filter, except for regions and "All", then a case-insensitive
        /// substring search on both Id and DisplayName. Blank search text leaves the list
        /// unchanged.
        /// </summary>
        List<PaletteEntry> GetFilteredEntries()
        {
            List<PaletteEntry> entries = GetCurrentEntries();
            if (_layer != EditorLayer.Region && !string.Equals(_selectedAssetCategory, "All", StringComparison.OrdinalIgnoreCase))
            {
                entries = entries
                    .Where(entry => string.Equals(entry.Category, _selectedAssetCategory, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (string.IsNullOrWhiteSpace(_lastSearchText))
                return entries;

            return entries
                .Where(entry => entry.Id.Contains(_lastSearchText, StringComparison.OrdinalIgnoreCase) ||
                                entry.DisplayName.Contains(_lastSearchText, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Ground palette: excludes the empty default tile and types without texture data, keeps
        /// only types the clean-asset catalog accepts, and sorts by category order and then by id.
        /// </summary>
        static List<PaletteEntry> GetGroundEntries()
        {
            return GroundLibrary.TypeToGroundProps.Values
                .Where(value => value.ObjectType != Const.DefaultTile &&
                                GroundLibrary.TypeToTextureData.ContainsKey(value.ObjectType))
                .Where(value => CleanAssetCatalog.IsCleanEditorAsset(
                    value.ObjectId,
                    GroundLibrary.TypeToTextureData[value.ObjectType]))
                .Select(value =>
                {
                    string category = CleanAssetCatalog.GetEditorAssetCategory(
                        value.ObjectId,
                        GroundLibrary.TypeToTextureData[value.ObjectType]);
                    return new PaletteEntry(EditorLayer.Ground, value.ObjectType, value.ObjectId, Category: category);
                })
                .OrderBy(entry => CleanAssetCatalog.GetCategorySort(entry.Category))
                .ThenBy(entry => entry.Id)
                .ToList();
        }

        /// <summary>
        /// Object palette: drops players, enemies, allies, skins and anything that is also an item,
        /// then requires texture data and catalog approval. Sorted by category, then by
        /// GetObjectSortPriority, then by id.
        /// </summary>
        static List<PaletteEntry> GetObjectEntries()
        {
            return ObjectLibrary.TypeToObjectProps.Values
                .Where(value => !value.IsPlayer &&
                                !value.IsEnemy &&
                                !value.IsAlly &&
                                !value.Skin &&
                                !ObjectLibrary.TypeToItem.ContainsKey(value.ObjectType))
                .Where(value => ObjectLibrary.TypeToTextureData.ContainsKey(value.ObjectType))
                .Where(value => CleanAssetCatalog.IsCleanEditorAsset(
                    value.ObjectId,
                    ObjectLibrary.TypeToTextureData[value.ObjectType]))
                .Select(value =>
                {
                    string category = CleanAssetCatalog.GetEditorAssetCategory(
                        value.ObjectId,
                        ObjectLibrary.TypeToTextureData[value.ObjectType]);
                    return new PaletteEntry(EditorLayer.Object, value.ObjectType, value.ObjectId, Category: category);
                })
                .OrderBy(entry => CleanAssetCatalog.GetCategorySort(entry.Category))
                .ThenBy(entry => GetObjectSortPriority(entry.Id))
                .ThenBy(entry => entry.Id)
                .ToList();
        }

        /// <summary>
        /// Shortens category names for the 92-pixel buttons; any name not listed is cut to its
        /// first 10 characters.
        /// </summary>
        static string ShortCategoryLabel(string category)
        {
            return category switch
            {
                "All" => "All",
                "Alien Invasion" => "Alien",
                "Ancient Ruins" => "Ruins",
                "Battle Oryx" => "B. Oryx",
                "Buffed Bunny" => "Bunny",
                "Cave Of A Thousand Treasures" => "Cave",
                "Cnidarian Reef" => "Reef",
                "Crystal Cave" => "Crystal",
                "Cursed Library" => "Library",
                "Deadwater Docks" => "Docks",
                "Epic Forest Maze" => "E. Maze",
                "Forbidden Jungle" => "Jungle",
                "Forest Maze" => "F. Maze",
                "Fungal Cavern" => "Fungal",
                "Haunted Cemetery" => "Cemetery",
                "Ice Cave" => "Ice",
                "Inner Workings" => "Inner",
                "Lair Of Draconis" => "Draconis",
                "Lair Of Shaitan" => "Shaitan",
                "Lost Halls" => "Halls",
                "Mad Lab" => "Mad Lab",
                "Magic Woods" => "Woods",
                "Manor Of The Immortals" => "Manor",
                "Moonlight Village" => "Moonlight",
                "Mountain Temple" => "Mountain",
                "Mountains" => "Mountains",
                "Original ROTMG" => "Original",
                "Oryx Horde" => "O. Horde",
                "Oryx Sanctuary" => "Sanctuary",
                "Parasite Den" => "Parasite",
                "Permafrost Lord" => "Permafrost",
                "Pirate Cave" => "Pirate",
                "Portals & Stations" => "Utility",
                "Puppet Master" => "Puppet",
                "Puppet Master Encore" => "Encore",
                "Santa Workshop" => "Santa",
                "Secluded Thicket" => "Thicket",
                "Snake Pit" => "Snake",
                "Spider Den" => "Spider",
                "Sprite World" => "Sprite",
                "St Patricks" => "St Patrick",
                "The Machine" => "Machine",
                "The Hive" => "Hive",
                "The Shatters" => "Shatters",
                "Third Dimension" => "3rd Dim",
                "Tomb Of The Ancients" => "Tomb",
                "Undead Lair" => "UDL",
                _ => category.Length > 10 ? category[..10] : category
            };
        }

        static string LayerLabel(EditorLayer layer)
        {
            return layer switch
            {
                EditorLayer.Ground => "Tiles",
                EditorLayer.Object => "Objects",
                EditorLayer.Region => "Regions",
                _ => layer.ToString()
            };
        }

        /// <summary>
        /// Status line for a hovered entry; the type is shown in hex, so type 255 reads "0xFF".
        /// </summary>
        static string GetPaletteStatus(PaletteEntry entry)
        {
            if (entry.Layer == EditorLayer.Region)
                return $"Region: {entry.Id}";

            return $"{LayerLabel(entry.Layer)}: {entry.DisplayName} (0x{entry.Type:X}) | {entry.Category}";
        }

        /// <summary>
        /// Returns the position in PriorityObjectIds when listed. Otherwise ids starting "Editor
        /// Map Object 16x16" rank next, then "Editor Map Object 8x8", then everything else.
        /// </summary>
        static int GetObjectSortPriority(string objectId)
        {
            for (int i = 0; i < PriorityObjectIds.Length; i++)
            {
                if (string.Equals(PriorityObjectIds[i], objectId, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            if (objectId.StartsWith("Editor Map Object 16x16", StringComparison.OrdinalIgnoreCase))
                return PriorityObjectIds.Length;
            if (objectId.StartsWith("Editor Map Object 8x8", StringComparison.OrdinalIgnoreCase))
                return PriorityObjectIds.Length + 1;

            return PriorityObjectIds.Length + 2;
        }

        /// <summary>
        /// Looks up texture data by layer; the dictionary indexer throws for types with no texture
        /// data, and the palette lists only types that have it.
        /// </summary>
        static TextureInfo GetEntryTexture(PaletteEntry entry)
        {
            TextureData data = entry.Layer == EditorLayer.Ground
                ? GroundLibrary.TypeToTextureData[entry.Type]
                : ObjectLibrary.TypeToTextureData[entry.Type];

            return GetTexture(data);
        }

        /// <summary>
        /// Palette icon texture: the display texture when one exists, otherwise the "invisible"
        /// atlas entry, built with black: true.
        /// </summary>
        static TextureInfo GetPaletteTexture(PaletteEntry entry)
        {
            TextureData data = entry.Layer == EditorLayer.Ground
                ? GroundLibrary.TypeToTextureData[entry.Type]
                : ObjectLibrary.TypeToTextureData[entry.Type];

            AtlasData atlasData = TextureHelper.TryGetDisplayTexture(data, out AtlasData displayTexture)
                ? displayTexture
                : Main.Atlas.GetAtlasData("invisible", 0);
            return TextureHelper.Create(atlasData, TextureType.Quad, black: true);
        }

        /// <summary>
        /// Map texture: an explicit EditorTexture wins, then the display texture, then the
        /// "invisible" atlas entry. Built with black: false, unlike the palette icon.
        /// </summary>
        static TextureInfo GetTexture(TextureData data)
        {
            AtlasData atlasData = data.EditorTexture ?? (TextureHelper.TryGetDisplayTexture(data, out AtlasData displayTexture)
                ? displayTexture
                : Main.Atlas.GetAtlasData("invisible", 0));
            return TextureHelper.Create(atlasData, TextureType.Quad, black: false);
        }

        /// <summary>
        /// Decides which palette slot is highlighted; region entries compare by name, the others by
        /// type number.
        /// </summary>
        bool IsSelected(PaletteEntry entry)
        {
            return entry.Layer switch
            {
                EditorLayer.Ground => entry.Type == _selectedGround,
                EditorLayer.Object => entry.Type == _selectedObject,
                EditorLayer.Region => entry.Region == _selectedRegion,
                _ => false
            };
        }

        bool ContainsTile(int x, int y)
        {
            return x >= 0 && y >= 0 && x < _document.Width && y < _document.Height;
        }

        void SetStatus(string text, bool error = false)
        {
            _statusText.SetColor(error ? 0xFF7777u : 0xC7CDD2u, 1f);
            _statusText.SetText(text);
        }

        /// <summary>
        /// Changes only the brush for the entry's own layer; the palette is redrawn so the
        /// highlight moves to the new choice.
        /// </summary>
        void SelectEntry(PaletteEntry entry)
        {
            switch (entry.Layer)
            {
                case EditorLayer.Ground:
                    _selectedGround = entry.Type;
                    break;
                case EditorLayer.Object:
                    _selectedObject = entry.Type;
                    break;
                case EditorLayer.Region:
                    _selectedRegion = entry.Region!;
                    break;
            }

            UpdateSelectionText();
            RefreshPalette();
        }

        void SetCommand(EditorCommand command)
        {
            _command = command;
            RefreshCommandButtons();
            UpdateSelectionText();
            SetStatus($"Tool: {command}");
        }

        void RefreshCommandButtons()
        {
            foreach (KeyValuePair<EditorCommand, TitleMenuButton> button in _commandButtons)
                button.Value.SetSelected(button.Key == _command);
        }

        void RefreshLayerButtons()
        {
            foreach (KeyValuePair<EditorLayer, TitleMenuButton> button in _layerButtons)
                button.Value.SetSelected(button.Key == _layer);
        }

        /// <summary>
        /// Polls text inputs every frame. While the map dialog is open only its filter is checked
        /// and palette search waits. Placeholder text counts as empty. An unchanged search does no
        /// work; a changed one resets the scroll and rebuilds the filtered list.
        /// </summary>
        void OnFrameEnter()
        {
            if (_mapDialog != null)
            {
                string filterText = _mapFilterInput == null || _mapFilterInput.IsDefaultText
                    ? ""
                    : _mapFilterInput.Text.Trim();
                if (filterText != _lastMapFilterText)
                {
                    _lastMapFilterText = filterText;
                    FilterMapDialog();
                }
                return;
            }

            if (_searchInput == null)
                return;

            string searchText = _searchInput.IsDefaultText ? string.Empty : _searchInput.Text.Trim();
            if (searchText == _lastSearchText)
                return;

            _lastSearchText = searchText;
            _chooserScroll = 0;
            _paletteDirty = true;
            RefreshPalette();
        }

        /// <summary>
        /// Paints one tile with the current layer's brush. It takes no undo snapshot: the caller
        /// calls BeginDocumentEdit once before a stroke, so a whole drag undoes as one step. It
        /// also moves the hover marker to this tile through ShowCellStatus.
        /// </summary>
        void Paint(int x, int y)
        {
            if (!ContainsTile(x, y))
                return;

            PaintTile(_document.Tiles[x, y]);
            RefreshEditedTile(x, y);
            RefreshVisibleTile(x, y);
            ShowCellStatus(x, y);
        }

        /// <summary>
        /// Shared by single-tile painting and FillSelection; changes only the field of the active
        /// layer.
        /// </summary>
        void PaintTile(MapEditorTileData tile)
        {
            switch (_layer)
            {
                case EditorLayer.Ground:
                    tile.GroundType = _selectedGround;
                    break;
                case EditorLayer.Object:
                    tile.ObjectType = _selectedObject;
                    break;
                case EditorLayer.Region:
                    tile.Region = _selectedRegion;
                    break;
            }
        }

        void Erase(int x, int y)
        {
            if (!ContainsTile(x, y))
                return;

            ClearTileLayer(_document.Tiles[x, y]);
            RefreshEditedTile(x, y);
            RefreshVisibleTile(x, y);
            ShowCellStatus(x, y);
        }

        /// <summary>
        /// Clears the active layer's field: ground back to Const.DefaultTile, object and region to
        /// null.
        /// </summary>
        void ClearTileLayer(MapEditorTileData tile)
        {
            switch (_layer)
            {
                case EditorLayer.Ground:
                    tile.GroundType = Const.DefaultTile;
                    break;
                case EditorLayer.Object:
                    tile.ObjectType = null;
                    break;
                case EditorLayer.Region:
                    tile.Region = null;
                    break;
            }
        }

        /// <summary>
        /// Offsets every map layer by the view origin in scaled pixels and scales it by the zoom.
        /// For example, view (130, 132) at zoom 2 moves the layers to (-4160, -4224).
        /// </summary>
        void RefreshViewport()
        {
            int x = (int)Math.Round(-_viewX * BaseTileSize * _zoom);
            int y = (int)Math.Round(-_viewY * BaseTileSize * _zoom);
            Vector2 scale = new(_zoom);
            PositionMapLayer(_groundTilemap, x, y, scale);
            PositionMapLayer(_objectTilemap, x, y, scale);
            PositionMapLayer(_regionOverlay, x, y, scale);
            PositionMapLayer(_selectionOverlay, x, y, scale);
            UpdateHoverOverlay();
        }

        void RefreshSelectionOverlay()
        {
            _selectionOverlay.RefreshAll();
        }

        /// <summary>
        /// Rebuilds the region, selection and object chunks for this tile and repositions the hover
        /// square; the ground chunk is rebuilt through RefreshEditedTile.
        /// </summary>
        void RefreshVisibleTile(int x, int y)
        {
            if (!ContainsTile(x, y))
                return;

            _regionOverlay.UpdateTile(x, y);
            _selectionOverlay.UpdateTile(x, y);
            _objectTilemap.UpdateTile(x, y);
            UpdateHoverOverlay();
        }

        static void PositionMapLayer(Container layer, int x, int y, Vector2 scale)
        {
            layer.X = x;
            layer.Y = y;
            layer.Scale = scale;
        }

        /// <summary>
        /// Rebuilds only the chunk of the layer being edited.
        /// </summary>
        void RefreshEditedTile(int x, int y)
        {
            switch (_layer)
            {
                case EditorLayer.Ground:
                    _groundTilemap.UpdateTile(x, y);
                    break;
                case EditorLayer.Object:
                    _objectTilemap.UpdateTile(x, y);
                    break;
                case EditorLayer.Region:
                    _regionOverlay.UpdateTile(x, y);
                    break;
            }
        }

        /// <summary>
        /// Hides the hover square when the hover tile is off the map or outside the visible window.
        /// Otherwise it places the square in canvas pixels and scales it by tile size / 16, so 200%
        /// zoom gives scale 2.
        /// </summary>
        void UpdateHoverOverlay()
        {
            if (!ContainsTile(_hoverX, _hoverY))
            {
                _hoverOverlay.Visible = false;
                return;
            }

            int visibleX = _hoverX - _viewX;
            int visibleY = _hoverY - _viewY;
            if (visibleX < 0 || visibleY < 0 || visibleX >= VisibleColumns || visibleY >= VisibleRows)
            {
                _hoverOverlay.Visible = false;
                return;
            }

            int size = CurrentTileSize;
            _hoverOverlay.X = visibleX * size;
            _hoverOverlay.Y = visibleY * size;
            _hoverOverlay.Scale = new Vector2(size / (float)BaseTileSize);
            _hoverOverlay.Visible = true;
        }

        /// <summary>
        /// Besides writing the status line, this stores (x, y) as the hover tile, which paste and
        /// zoom then use as their anchor.
        /// </summary>
        void ShowCellStatus(int x, int y)
        {
            if (!ContainsTile(x, y))
                return;

            _hoverX = x;
            _hoverY = y;
            MapEditorTileData tile = _document.Tiles[x, y];
            string ground = GroundLibrary.TypeToGroundProps.TryGetValue(tile.GroundType, out GroundProperties? groundProp)
                ? groundProp.ObjectId
                : "Empty";
            string objectName = tile.ObjectType is not null &&
                                ObjectLibrary.TypeToObjectProps.TryGetValue(tile.ObjectType.Value, out ObjectProperties? objectProp)
                ? objectProp.DisplayName
                : "Empty";
            SetStatus($"Tile {x}, {y} | Ground: {ground} | Object: {objectName} | Region: {tile.Region ?? "Empty"}");
        }

        /// <summary>
        /// Summary line of layer, tool, current brush, zoom and selection bounds; also updates the
        /// zoom button text.
        /// </summary>
        void UpdateSelectionText()
        {
            string selected = _layer switch
            {
                EditorLayer.Ground => GroundLibrary.TypeToGroundProps.TryGetValue(_selectedGround, out GroundProperties? ground)
                    ? ground.ObjectId
                    : "Empty",
                EditorLayer.Object => _selectedObject is not null &&
                                      ObjectLibrary.TypeToObjectProps.TryGetValue(_selectedObject.Value, out ObjectProperties? obj)
                    ? obj.DisplayName
                    : "Empty",
                EditorLayer.Region => _selectedRegion,
                _ => "Empty"
            };

            string selection = TryGetSelectionBounds(out TileSelection bounds)
                ? $" | Selection: {_selectedTiles.Count} tiles ({bounds.Width} x {bounds.Height}) at {bounds.Left}, {bounds.Top}"
                : string.Empty;
            _selectionText.SetText($"{LayerLabel(_layer)} | {_command} | {selected} | {(int)Math.Round(_zoom * 100f)}%{selection}");
            _zoomLabel?.SetText($"{(int)Math.Round(_zoom * 100f)}%");
        }

        void RequestNewMap()
        {
            ConfirmDiscardChanges(NewMap);
        }

        /// <summary>
        /// The selection is cancelled while the old document is still in place. History is reset
        /// because its snapshots belong to the old map, and RefreshDocumentLayers rebuilds every
        /// chunk grid for the new one.
        /// </summary>
        void NewMap()
        {
            _selectedGround = MapEditorDocument.FindDefaultGround();
            CancelSelection();
            _document = MapEditorDocument.CreateDefault(300);
            _currentMapName = MapEditorDocument.DefaultMapName;
            ResetDocumentHistory();
            RefreshDocumentLayers();
            CenterView();
            UpdateDocumentHeader();
            SetStatus($"Created a new empty {_document.Width} x {_document.Height} map.");
        }

        void RequestLoadNexus()
        {
            ConfirmDiscardChanges(LoadNexus);
        }

        /// <summary>
        /// Uses the configured Nexus path if any, otherwise "Nexus.jm". If no bundled file is found
        /// the path is null, and LoadMap reports the map as not found.
        /// </summary>
        void LoadNexus()
        {
            string nexusRelativePath = MapEditorDocument.FindConfiguredWorldMap("Nexus") ?? "Nexus.jm";
            string? nexusPath = MapEditorDocument.FindBundledMap(nexusRelativePath);
            LoadMap(nexusPath, nexusRelativePath);
        }

        void LoadSaved()
        {
            OpenMapDialog(saveMode: false);
        }

        /// <summary>
        /// Any exception from loading becomes an error status. The selection is cleared before the
        /// load is tried, so a failed load still drops it while keeping the current document.
        /// </summary>
        void LoadMap(string? path, string displayName)
        {
            try
            {
                if (path is null || !File.Exists(path))
                {
                    SetStatus($"Map not found: {displayName}", error: true);
                    return;
                }

                CancelSelection();
                _document = MapEditorDocument.Load(path);
                _currentMapName = Path.GetFileNameWithoutExtension(displayName);
                ResetDocumentHistory();
                RefreshDocumentLayers();

                CenterView();
                UpdateDocumentHeader();
                SetStatus($"Loaded {displayName} ({_document.Width} x {_document.Height}).");
            }
            catch (Exception e)
            {
                SetStatus($"Load failed: {e.Message}", error: true);
            }
        }

        void SaveMap()
        {
            OpenMapDialog(saveMode: true);
        }

        /// <summary>
        /// Saves under a cleaned name, then marks the current revision as saved, which clears the
        /// unsaved flag. The dialog closes only after a successful save; on failure it stays open
        /// with an error status.
        /// </summary>
        void SaveMapAs(string mapName)
        {
            try
            {
                mapName = SanitizeMapName(mapName);
                string path = _document.Save(mapName);
                _currentMapName = mapName;
                _savedRevision = _currentRevision;
                UpdateDirtyState();
                UpdateDocumentHeader();
                SetStatus($"Saved: {path}");
                CloseMapDialog();
            }
            catch (Exception e)
            {
                SetStatus($"Save failed: {e.Message}", error: true);
            }
        }

        /// <summary>
        /// Closes any open dialog first, so there is never more than one, then lists the editable
        /// maps and draws the dialog.
        /// </summary>
        void OpenMapDialog(bool saveMode)
        {
            CloseMapDialog();
            _mapDialogSaveMode = saveMode;
            _mapDialogScroll = 0;
            _mapDialogAllFiles = MapEditorDocument.FindEditableMaps();
            _mapDialogFiles = _mapDialogAllFiles;
            RenderMapDialog();
        }

        /// <summary>
        /// Builds the modal dialog on top of _root with a dimming backdrop, the optional name input
        /// and SAVE button, the filter box and a fixed set of reusable file rows. Save mode moves
        /// the filter and list 50 pixels down.
        /// </summary>
        void RenderMapDialog()
        {
            _mapDialog = new Container(new ContainerConfig { Width = 1280, Height = 720 });
            _mapDialog.MouseEnabled = true;
            _mapDialog.AddEventListener<MouseEvent>(MouseEvent.ScrollVertical, OnMapDialogScroll);
            _root.AddChild(_mapDialog);

            ColorRect overlay = new(new ColorRectConfig
            {
                Width = 1280,
                Height = 720,
                Color = 0x000000,
                Alpha = 0.65f,
                MouseEnabled = true
            });
            _mapDialog.AddChild(overlay);

            ColorRect border = new(new ColorRectConfig
            {
                X = 330,
                Y = 118,
                Width = 620,
                Height = 468,
                Color = 0x464950,
                MouseEnabled = true
            });
            _mapDialog.AddChild(border);

            ColorRect dialog = new(new ColorRectConfig
            {
                X = 332,
                Y = 120,
                Width = 616,
                Height = 464,
                Color = 0x242529,
                Alpha = 0.98f,
                MouseEnabled = true
            });
            _mapDialog.AddChild(dialog);

            _mapDialog.AddChild(new SimpleText(new TextConfig
            {
                Text = _mapDialogSaveMode ? "SAVE MAP" : "LOAD MAP",
                X = 354,
                Y = 136,
                FontSize = 25f,
                FontType = FontType.Bold,
                Color = 0xFFFFFF,
                OutlineThickness = 3f
            }));

            WindowCloseButton closeButton = new(CloseMapDialog, 48)
            {
                X = 894,
                Y = 126
            };
            _mapDialog.AddChild(closeButton);
            if (_mapDialogSaveMode)
            {
                _mapDialog.AddChild(new SimpleText(new TextConfig
                {
                    Text = "File name:",
                    X = 354,
                    Y = 190,
                    FontSize = 16f,
                    FontType = FontType.Bold,
                    Color = 0xC7CDD2,
                    OutlineThickness = 2f
                }));

                _mapNameInput = new TextInput(new InputConfig
                {
                    X = 458,
                    Y = 184,
                    Width = 260,
                    FontSize = 16f,
                    FontType = FontType.Bold,
                    DefaultText = _currentMapName,
                    MaxCharacters = 40,
                    OutlineThickness = 2
                });
                _mapDialog.AddChild(_mapNameInput);

                _mapDialog.AddChild(new TitleMenuButton(
                    text: "SAVE",
                    width: 110,
                    height: 32,
                    fontSize: 15,
                    action: () => SaveMapAs(_mapNameInput?.Text ?? ""))
                {
                    X = 742,
                    Y = 180
                });
            }

            // Placed at y = 230 in save mode, below the name input, or y = 180 in load mode.
            _mapFilterInput = new TextInput(new InputConfig
            {
                X = 354,
                Y = 118 + (_mapDialogSaveMode ? 112 : 62),
                Width = 542,
                FontSize = 15f,
                FontType = FontType.Bold,
                DefaultText = "Search maps (e.g. Legion)",
                MaxCharacters = 80,
                OutlineThickness = 1
            });
            _mapDialog.AddChild(_mapFilterInput);

            // The list's top edge is stored so UpdateMapDialogRows can place the scrollbar handle
            // against it.
            int listY = _mapDialogSaveMode ? 280 : 230;
            _mapDialogListY = listY;
            int rowCount = MapDialogVisibleRows;
            int rowHeight = 28;
            int maximumScroll = Math.Max(0, _mapDialogFiles.Count - rowCount);
            _mapDialogScroll = Math.Clamp(_mapDialogScroll, 0, maximumScroll);

            _mapDialog.AddChild(new ColorRect(new ColorRectConfig
            {
                X = 350,
                Y = listY - 8,
                Width = 544,
                Height = rowCount * rowHeight + 18,
                Color = 0x151719,
                Alpha = 0.95f,
                MouseEnabled = true
            }));

            _mapDialogEmptyText = _mapDialog.AddChild(new SimpleText(new TextConfig
            {
                Text = "No matching maps.",
                X = 368,
                Y = listY + 8,
                FontSize = 17f,
                FontType = FontType.Bold,
                Color = 0xFFDC85,
                OutlineThickness = 2f
            }));

            for (int i = 0; i < rowCount; i++)
            {
                // Copies the loop counter so each row's handler captures its own index; C#
                // for-loop variables are shared by all closures made inside the loop.
                int rowIndex = i;
                TitleMenuButton row = new(
                    text: string.Empty,
                    width: 510,
                    height: 25,
                    fontSize: 13,
                    action: () => SelectMapDialogRow(rowIndex),
                    true,
                    UiAnchor.CenterLeft)
                {
                    X = 360,
                    Y = listY + i * rowHeight - 3
                };
                _mapDialogRows.Add(row);
                _mapDialog.AddChild(row);
            }

            _mapDialog.AddChild(new ColorRect(new ColorRectConfig
            {
                X = 906,
                Y = listY - 8,
                Width = 10,
                Height = rowCount * rowHeight + 18,
                Color = 0x34383D,
                Alpha = 0.9f
            }));
            _mapDialogScrollHandle = _mapDialog.AddChild(new ColorRect(new ColorRectConfig
            {
                X = 906,
                Y = listY - 8,
                Width = 10,
                Height = 28,
                Color = 0xD9DDE2,
                Alpha = 0.95f
            }));

            UpdateMapDialogRows();
        }

        /// <summary>
        /// Matches the query, ignoring case, against the file name only, not the directory, and
        /// returns to the top of the list.
        /// </summary>
        void FilterMapDialog()
        {
            if (_mapDialog == null || _mapFilterInput == null)
                return;

            string query = _mapFilterInput.IsDefaultText ? "" : _mapFilterInput.Text.Trim();
            _mapDialogFiles = query.Length == 0
                ? _mapDialogAllFiles
                : _mapDialogAllFiles.Where(file => Path.GetFileName(file).Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            _mapDialogScroll = 0;
            UpdateMapDialogRows();
        }

        /// <summary>
        /// Save mode overwrites the clicked file, saving under its name without extension. Load
        /// mode closes the dialog before the discard check, so the confirmation is not covered by
        /// it.
        /// </summary>
        void SelectMapDialogRow(int row)
        {
            string? file = _mapDialogRowPaths[row];
            if (file is null)
                return;

            if (_mapDialogSaveMode)
            {
                SaveMapAs(Path.GetFileNameWithoutExtension(file));
                return;
            }

            CloseMapDialog();
            ConfirmDiscardChanges(() => LoadMap(file, Path.GetFileName(file)));
        }

        /// <summary>
        /// Maps scroll position to rows; SetText is skipped when a row's path is unchanged. For
        /// example, 30 files in 12 rows give a 354-pixel track, a round(354 * 12 / 30) = 142-pixel
        /// handle and a maximum scroll of 18; at scroll 9 the handle sits 106 pixels down.
        /// </summary>
        void UpdateMapDialogRows()
        {
            int visibleRows = MapDialogVisibleRows;
            int maximumScroll = Math.Max(0, _mapDialogFiles.Count - visibleRows);
            _mapDialogScroll = Math.Clamp(_mapDialogScroll, 0, maximumScroll);

            for (int i = 0; i < _mapDialogRows.Count; i++)
            {
                int fileIndex = _mapDialogScroll + i;
                string? file = fileIndex < _mapDialogFiles.Count ? _mapDialogFiles[fileIndex] : null;
                TitleMenuButton row = _mapDialogRows[i];
                row.Visible = file is not null;
                row.MouseEnabled = file is not null;
                if (_mapDialogRowPaths[i] == file)
                    continue;

                _mapDialogRowPaths[i] = file;
                if (file is not null)
                    row.SetText(Path.GetFileName(file));
            }

            _mapDialogEmptyText!.Visible = _mapDialogFiles.Count == 0;
            int trackHeight = MapDialogVisibleRows * 28 + 18;
            int handleHeight = Math.Clamp((int)Math.Round(trackHeight * (visibleRows / (float)Math.Max(visibleRows, _mapDialogFiles.Count))), 28, trackHeight);
            _mapDialogScrollHandle!.Height = handleHeight;
            _mapDialogScrollHandle.Y = _mapDialogListY - 8 +
                (maximumScroll == 0 ? 0 : (int)Math.Round(_mapDialogScroll / (float)maximumScroll * (trackHeight - handleHeight)));
            _mapDialogScrollHandle.Visible = maximumScroll > 0;
        }

        /// <summary>
        /// Scrolls three rows per wheel notch; a positive delta moves toward the top of the list.
        /// </summary>
        void OnMapDialogScroll(MouseEvent args)
        {
            if (_mapDialog == null)
                return;

            args.StopImmediatePropagation();
            ScrollMapDialog(-Math.Sign(args.Delta) * 3);
        }

        void ScrollMapDialog(int rows)
        {
            int maximumScroll = Math.Max(0, _mapDialogFiles.Count - MapDialogVisibleRows);
            int value = Math.Clamp(_mapDialogScroll + rows, 0, maximumScroll);
            if (value == _mapDialogScroll)
                return;

            _mapDialogScroll = value;
            UpdateMapDialogRows();
        }

        /// <summary>
        /// Unfocuses the inputs before removing the dialog, then drops every reference.
        /// OnFrameEnter and OnKeyDown test _mapDialog for null to know the dialog has closed.
        /// </summary>
        void CloseMapDialog()
        {
            if (_mapDialog == null)
                return;

            _mapNameInput?.UnFocus();
            _mapFilterInput?.UnFocus();
            _root.RemoveChild(_mapDialog);
            _mapDialog = null;
            _mapNameInput = null;
            _mapFilterInput = null;
            _lastMapFilterText = "";
            _mapDialogRows.Clear();
            Array.Clear(_mapDialogRowPaths);
            _mapDialogEmptyText = null;
            _mapDialogScrollHandle = null;
        }

        /// <summary>
        /// Treats blank input and the literal "MapName" as no name, then strips any directory and
        /// extension and removes characters invalid in file names. For example, "maps/castle.jm"
        /// becomes "castle"; if nothing is left, the default name is used.
        /// </summary>
        static string SanitizeMapName(string mapName)
        {
            if (string.IsNullOrWhiteSpace(mapName) || mapName == "MapName")
                return MapEditorDocument.DefaultMapName;

            string fileName = Path.GetFileNameWithoutExtension(mapName.Trim());
            fileName = new string(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            return string.IsNullOrWhiteSpace(fileName) ? MapEditorDocument.DefaultMapName : fileName;
        }

        /// <summary>
        /// Centers the view on the map and puts the hover tile in the middle. A 300x300 map at 100%
        /// gives view (130, 132) and hover (150, 149).
        /// </summary>
        void CenterView()
        {
            _viewX = Math.Max(0, (_document.Width - VisibleColumns) / 2);
            _viewY = Math.Max(0, (_document.Height - VisibleRows) / 2);
            _hoverX = _viewX + VisibleColumns / 2;
            _hoverY = _viewY + VisibleRows / 2;
            RefreshViewport();
        }

        /// <summary>
        /// At 100% this only recenters; otherwise it sets zoom to 1, recenters and refreshes the
        /// summary line.
        /// </summary>
        void ResetZoom()
        {
            if (Math.Abs(_zoom - 1f) < 0.001f)
            {
                CenterView();
                SetStatus("View centered.");
                return;
            }

            _zoom = 1f;
            CenterView();
            UpdateSelectionText();
            SetStatus("Zoom: 100% | View centered.");
        }

        /// <summary>
        /// Step is one eighth of the visible columns, clamped to 1..16: 5 tiles at 100%, 16 at 25%,
        /// and 1 at 400%.
        /// </summary>
        void MoveViewByInput(int x, int y)
        {
            int step = Math.Max(1, Math.Min(16, VisibleColumns / 8));
            MoveView(x * step, y * step);
        }

        /// <summary>
        /// Clamps the view so it never shows past the map's right or bottom edge; maps smaller than
        /// the canvas stay at 0.
        /// </summary>
        void MoveView(int x, int y)
        {
            _viewX = Math.Clamp(_viewX + x, 0, Math.Max(0, _document.Width - VisibleColumns));
            _viewY = Math.Clamp(_viewY + y, 0, Math.Max(0, _document.Height - VisibleRows));
            RefreshViewport();
            SetStatus($"View: {_viewX}, {_viewY} | Map: {_document.Width} x {_document.Height}");
        }

        void OnCanvasScroll(MouseEvent args)
        {
            args.StopImmediatePropagation();
            ChangeZoom(args.Delta > 0f ? 1 : -1);
        }

        /// <summary>
        /// Steps through fixed zoom levels while keeping the hover tile at the same visible offset
        /// where possible. For example, at 100% with view (130, 132) and hover (150, 149), the
        /// hover is 20 tiles across and 17 down. At 200%, with 20 x 17 tiles visible, those offsets
        /// are capped at 19 and 16, giving view (131, 133).
        /// </summary>
        void ChangeZoom(int direction)
        {
            int oldColumns = VisibleColumns;
            int oldRows = VisibleRows;
            int anchorMapX = Math.Clamp(_hoverX, _viewX, _viewX + oldColumns - 1);
            int anchorMapY = Math.Clamp(_hoverY, _viewY, _viewY + oldRows - 1);
            int anchorVisibleX = anchorMapX - _viewX;
            int anchorVisibleY = anchorMapY - _viewY;
            float[] levels = { 0.25f, 0.5f, 1f, 2f, 4f };
            // An exact float match works because _zoom is only ever assigned from this array or
            // 1f. Any other value snaps to the first level at or above it, or to the top level.
            int currentLevel = Array.IndexOf(levels, _zoom);
            if (currentLevel < 0)
                currentLevel = Array.FindIndex(levels, value => value >= _zoom);
            if (currentLevel < 0)
                currentLevel = levels.Length - 1;
            int nextLevel = Math.Clamp(currentLevel + Math.Sign(direction), 0, levels.Length - 1);
            if (Math.Abs(levels[nextLevel] - _zoom) < 0.001f)
                return;

            _zoom = levels[nextLevel];
            _viewX = Math.Clamp(anchorMapX - Math.Min(anchorVisibleX, VisibleColumns - 1), 0, Math.Max(0, _document.Width - VisibleColumns));
            _viewY = Math.Clamp(anchorMapY - Math.Min(anchorVisibleY, VisibleRows - 1), 0, Math.Max(0, _document.Height - VisibleRows));
            UpdateSelectionText();
            RefreshViewport();
            SetStatus($"Zoom: {(int)Math.Round(_zoom * 100f)}% | View: {_viewX}, {_viewY}");
        }

        /// <summary>
        /// Checks keys in a fixed order: an open dialog takes only Escape; a focused search box
        /// takes only Escape; then Ctrl shortcuts, then plain-letter tool keys, then arrow keys.
        /// Escape cancels a selection before it offers to exit.
        /// </summary>
        void OnKeyDown(KeyboardEvent args)
        {
            if (_mapDialog != null)
            {
                if (args.Key == Key.Escape)
                    CloseMapDialog();
                return;
            }

            if (_searchFocused)
            {
                if (args.Key == Key.Escape)
                    _searchInput?.UnFocus();
                return;
            }

            if (args.Ctrl && args.Key == Key.F)
            {
                _searchInput?.Focus();
                return;
            }

            if (args.Ctrl && args.Key == Key.S)
            {
                SaveMap();
                return;
            }

            if (args.Ctrl && args.Key == Key.Z)
            {
                Undo();
                return;
            }

            if (args.Ctrl && args.Key == Key.Y)
            {
                Redo();
                return;
            }

            if (args.Ctrl && args.Key == Key.C)
            {
                CopySelection();
                return;
            }

            if (args.Ctrl && args.Key == Key.V)
            {
                PasteClipboard();
                return;
            }

            if (args.Key == Key.Delete)
            {
                ClearSelectionLayer();
                return;
            }

            if (!args.Ctrl && args.Key == Key.F)
            {
                FillSelection();
                return;
            }

            if (!args.Ctrl && args.Key == Key.B)
            {
                SetCommand(EditorCommand.Draw);
                return;
            }

            if (!args.Ctrl && args.Key == Key.E)
            {
                SetCommand(EditorCommand.Erase);
                return;
            }

            if (!args.Ctrl && args.Key == Key.P)
            {
                SetCommand(EditorCommand.Pick);
                return;
            }

            // Arrows are matched by scancode first and by key second; each branch returns, so one
            // press moves the view once.
            switch (args.Code)
            {
                case Scancode.Left:
                    MoveViewByInput(-1, 0);
                    return;
                case Scancode.Right:
                    MoveViewByInput(1, 0);
                    return;
                case Scancode.Up:
                    MoveViewByInput(0, -1);
                    return;
                case Scancode.Down:
                    MoveViewByInput(0, 1);
                    return;
            }

            switch (args.Key)
            {
                case Key.Up:
                    MoveViewByInput(0, -1);
                    return;
                case Key.Down:
                    MoveViewByInput(0, 1);
                    return;
                case Key.Left:
                    MoveViewByInput(-1, 0);
                    return;
                case Key.Right:
                    MoveViewByInput(1, 0);
                    return;
                case Key.Escape when _selectedTiles.Count > 0:
                    CancelSelection();
                    return;
                case Key.Escape:
                    RequestExit();
                    return;
            }
        }

        /// <summary>
        /// Skips the redraw when the mouse is still over the tile already shown with a visible
        /// hover square.
        /// </summary>
        void OnCanvasMouseMove(MouseEvent args)
        {
            if (!TryGetMapCoordsFromScreen(args.Coords, out int x, out int y))
            {
                _hoverOverlay.Visible = false;
                return;
            }

            if (x == _hoverX && y == _hoverY && _hoverOverlay.Visible)
                return;

            ShowCellStatus(x, y);
            UpdateHoverOverlay();
        }

        /// <summary>
        /// Ctrl-click toggles one tile in the selection. A plain click with Draw or Erase acts on
        /// the whole selection when one exists. Otherwise it snapshots for undo (Pick needs none),
        /// applies the tool and starts a drag stroke. Shift starts a rectangle selection with stage
        /// capture listeners so the drag is tracked even outside the canvas.
        /// </summary>
        void OnCanvasLeftDown(MouseEvent args)
        {
            if (_mapDialog != null)
                return;

            if (!TryGetMapCoordsFromScreen(args.Coords, out int x, out int y))
                return;

            if (args.CtrlKey)
            {
                ToggleTileSelection(x, y);
                return;
            }

            if (!args.ShiftKey)
            {
                if (_selectedTiles.Count > 0 &&
                    (_command == EditorCommand.Draw || _command == EditorCommand.Erase))
                {
                    if (_command == EditorCommand.Draw)
                        FillSelection();
                    else
                        ClearSelectionLayer();
                    return;
                }

                if (_command == EditorCommand.Draw || _command == EditorCommand.Erase)
                    BeginDocumentEdit();

                ApplyCommand(x, y);
                if (_command == EditorCommand.Draw || _command == EditorCommand.Erase)
                    StartPaintDrag(x, y);
                return;
            }

            _isSelecting = true;
            _selectionAnchorX = x;
            _selectionAnchorY = y;
            _selectionEndX = x;
            _selectionEndY = y;
            SetSelectionFromDrag();
            Stage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnSelectionMouseMove, capture: true);
            Stage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnSelectionMouseUp, capture: true);
        }

        /// <summary>
        /// Converts the position to canvas space itself instead of using TryGetMapCoordsFromScreen,
        /// so a pan can start anywhere on the canvas, even past the map edge. Any paint or
        /// selection drag is stopped first, so only one drag runs at a time.
        /// </summary>
        void OnCanvasRightDown(MouseEvent args)
        {
            if (_mapDialog != null)
                return;

            float rootScaleX = Math.Max(_root.Scale.X, 0.001f);
            float rootScaleY = Math.Max(_root.Scale.Y, 0.001f);
            float localX = (args.Coords.X - _root.X) / rootScaleX - CanvasX;
            float localY = (args.Coords.Y - _root.Y) / rootScaleY - CanvasY;
            if (localX < 0f || localY < 0f || localX >= CanvasWidth || localY >= CanvasHeight)
                return;

            StopPaintDrag();
            StopSelectionDrag();
            _isPanning = true;
            _panStartCoords = args.Coords;
            _panStartViewX = _viewX;
            _panStartViewY = _viewY;
            Stage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnPanMouseMove, capture: true);
            Stage.AddEventListener<MouseEvent>(MouseEvent.RightUp, OnPanMouseUp, capture: true);
        }

        /// <summary>
        /// Measures movement from the pan start in layout pixels and converts it to whole tiles;
        /// dragging right moves the view left. For example, at 100% a 50-pixel drag gives
        /// round(3.125) = 3 tiles. The hover display is refreshed afterward.
        /// </summary>
        void OnPanMouseMove(MouseEvent args)
        {
            if (!_isPanning)
                return;

            float rootScaleX = Math.Max(_root.Scale.X, 0.001f);
            float rootScaleY = Math.Max(_root.Scale.Y, 0.001f);
            int size = Math.Max(CurrentTileSize, 1);
            float screenDeltaX = (args.Coords.X - _panStartCoords.X) / rootScaleX;
            float screenDeltaY = (args.Coords.Y - _panStartCoords.Y) / rootScaleY;
            int deltaX = (int)Math.Round(screenDeltaX / size);
            int deltaY = (int)Math.Round(screenDeltaY / size);

            int viewX = Math.Clamp(_panStartViewX - deltaX, 0, Math.Max(0, _document.Width - VisibleColumns));
            int viewY = Math.Clamp(_panStartViewY - deltaY, 0, Math.Max(0, _document.Height - VisibleRows));
            if (viewX != _viewX || viewY != _viewY)
            {
                _viewX = viewX;
                _viewY = viewY;
                RefreshViewport();
                SetStatus($"View: {_viewX}, {_viewY} | Map: {_document.Width} x {_document.Height}");
            }

            OnCanvasMouseMove(args);
        }

        void OnPanMouseUp()
        {
            StopPanDrag();
        }

        /// <summary>
        /// The Stage check lets this run safely while the screen is being removed.
        /// </summary>
        void StopPanDrag()
        {
            if (!_isPanning || Stage == null)
                return;

            _isPanning = false;
            Stage.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnPanMouseMove, capture: true);
            Stage.RemoveEventListener<MouseEvent>(MouseEvent.RightUp, OnPanMouseUp, capture: true);
        }

        void ApplyCommand(int x, int y)
        {
            switch (_command)
            {
                case EditorCommand.Draw:
                    Paint(x, y);
                    break;
                case EditorCommand.Erase:
                    Erase(x, y);
                    break;
                case EditorCommand.Pick:
                    PickTile(x, y);
                    break;
            }
        }

        /// <summary>
        /// Ends any earlier stroke first, so listeners are never attached twice.
        /// </summary>
        void StartPaintDrag(int x, int y)
        {
            StopPaintDrag();
            _isPainting = true;
            _lastPaintX = x;
            _lastPaintY = y;
            Stage.AddEventListener<MouseEvent>(MouseEvent.MouseMove, OnPaintMouseMove, capture: true);
            Stage.AddEventListener<MouseEvent>(MouseEvent.LeftUp, OnPaintMouseUp, capture: true);
        }

        /// <summary>
        /// Applies the tool only when the pointer enters a different tile; each reported position
        /// paints just the tile under it.
        /// </summary>
        void OnPaintMouseMove(MouseEvent args)
        {
            if (!_isPainting || !TryGetMapCoordsFromScreen(args.Coords, out int x, out int y))
                return;

            if (x == _lastPaintX && y == _lastPaintY)
                return;

            _lastPaintX = x;
            _lastPaintY = y;
            ApplyCommand(x, y);
        }

        void OnPaintMouseUp()
        {
            StopPaintDrag();
        }

        void StopPaintDrag()
        {
            if (!_isPainting)
                return;

            _isPainting = false;
            Stage.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnPaintMouseMove, capture: true);
            Stage.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnPaintMouseUp, capture: true);
        }

        /// <summary>
        /// Ground always picks, even the empty type; object and region pick only when the tile has
        /// a value. A successful pick switches to Draw and redraws the palette so the picked entry
        /// is highlighted.
        /// </summary>
        void PickTile(int x, int y)
        {
            if (!ContainsTile(x, y))
                return;

            MapEditorTileData tile = _document.Tiles[x, y];
            bool picked = false;
            switch (_layer)
            {
                case EditorLayer.Ground:
                    _selectedGround = tile.GroundType;
                    picked = true;
                    break;
                case EditorLayer.Object when tile.ObjectType is not null:
                    _selectedObject = tile.ObjectType;
                    picked = true;
                    break;
                case EditorLayer.Region when !string.IsNullOrWhiteSpace(tile.Region):
                    _selectedRegion = tile.Region!;
                    picked = true;
                    break;
            }

            if (!picked)
            {
                SetStatus($"Nothing to pick on {_layer} at {x}, {y}.", error: true);
                return;
            }

            SetCommand(EditorCommand.Draw);
            RefreshPalette();
            SetStatus($"Picked {_layer} from {x}, {y}.");
        }

        /// <summary>
        /// Positions off the map are ignored, so the rectangle keeps its last valid corner.
        /// </summary>
        void OnSelectionMouseMove(MouseEvent args)
        {
            if (!_isSelecting)
                return;
            if (!TryGetMapCoordsFromScreen(args.Coords, out int x, out int y))
                return;
            if (x == _selectionEndX && y == _selectionEndY)
                return;

            _selectionEndX = x;
            _selectionEndY = y;
            SetSelectionFromDrag();
        }

        /// <summary>
        /// Handles the release position as a final move before detaching the listeners, so the
        /// rectangle ends where the button came up.
        /// </summary>
        void OnSelectionMouseUp(MouseEvent args)
        {
            OnSelectionMouseMove(args);
            StopSelectionDrag();
            if (TryGetSelectionBounds(out TileSelection selection))
                SetStatus($"Selected {selection.Width} x {selection.Height} tiles ({selection.Left}, {selection.Top}) to ({selection.Right}, {selection.Bottom}).");
        }

        /// <summary>
        /// Maps a stage position to a map tile. Dividing by the root scale gives layout pixels, and
        /// subtracting the canvas origin gives canvas pixels. For example, with root at (0, 0)
        /// scale 1, point (300, 200) gives canvas (168, 104); at 16 pixels per tile that is visible
        /// tile (10, 6), offset by the view. The 0.001 floor prevents division by zero.
        /// </summary>
        bool TryGetMapCoordsFromScreen(Vector2i coords, out int mapX, out int mapY)
        {
            mapX = 0;
            mapY = 0;

            float rootScaleX = Math.Max(_root.Scale.X, 0.001f);
            float rootScaleY = Math.Max(_root.Scale.Y, 0.001f);
            float localX = (coords.X - _root.X) / rootScaleX - CanvasX;
            float localY = (coords.Y - _root.Y) / rootScaleY - CanvasY;
            if (localX < 0f || localY < 0f || localX >= CanvasWidth || localY >= CanvasHeight)
                return false;

            int size = CurrentTileSize;
            int visibleX = (int)Math.Floor(localX / size);
            int visibleY = (int)Math.Floor(localY / size);
            if (visibleX < 0 || visibleY < 0 || visibleX >= VisibleColumns || visibleY >= VisibleRows)
                return false;

            mapX = _viewX + visibleX;
            mapY = _viewY + visibleY;
            return ContainsTile(mapX, mapY);
        }

        void StopSelectionDrag()
        {
            if (!_isSelecting)
                return;

            _isSelecting = false;
            Stage.RemoveEventListener<MouseEvent>(MouseEvent.MouseMove, OnSelectionMouseMove, capture: true);
            Stage.RemoveEventListener<MouseEvent>(MouseEvent.LeftUp, OnSelectionMouseUp, capture: true);
        }

        /// <summary>
        /// Replaces the entire selection, including Ctrl-clicked tiles, with the inclusive
        /// rectangle between the anchor and the current corner, then rebuilds every selection
        /// chunk.
        /// </summary>
        void SetSelectionFromDrag()
        {
            _selectedTiles.Clear();
            TileSelection selection = TileSelection.FromCorners(
                _selectionAnchorX, _selectionAnchorY, _selectionEndX, _selectionEndY);
            for (int y = selection.Top; y <= selection.Bottom; y++)
                for (int x = selection.Left; x <= selection.Right; x++)
                    _selectedTiles.Add(new TileCoord(x, y));

            UpdateSelectionText();
            RefreshSelectionOverlay();
        }

        /// <summary>
        /// Takes one snapshot for the whole fill so it undoes as one step, then rebuilds the whole
        /// edited layer, since the selection can span many chunks.
        /// </summary>
        void FillSelection()
        {
            if (_selectedTiles.Count == 0)
            {
                SetStatus("Select tiles first with Shift + left mouse drag or Ctrl + left click.", error: true);
                return;
            }

            BeginDocumentEdit();
            ForEachSelectedTile(PaintTile);
            RefreshEditedLayer();
            RefreshViewport();
            SetStatus($"Filled {_selectedTiles.Count} tiles on the {_layer} layer.");
        }

        void ClearSelectionLayer()
        {
            if (_selectedTiles.Count == 0)
            {
                SetStatus("Select tiles first with Shift + left mouse drag or Ctrl + left click.", error: true);
                return;
            }

            BeginDocumentEdit();
            ForEachSelectedTile(ClearTileLayer);
            RefreshEditedLayer();
            RefreshViewport();
            SetStatus($"Cleared {_selectedTiles.Count} tiles on the {_layer} layer.");
        }

        /// <summary>
        /// Copies the selection's bounding box with a mask of which cells were selected, cloning
        /// tiles so later edits leave the clipboard unchanged. For example, tiles (2,3) and (4,3)
        /// give a 3x1 box, mask true/false/true and a count of 2.
        /// </summary>
        void CopySelection()
        {
            if (_selectedTiles.Count == 0)
            {
                SetStatus("Select tiles first with Shift + left mouse drag or Ctrl + left click.", error: true);
                return;
            }

            if (!TryGetSelectionBounds(out TileSelection selection))
                return;

            MapEditorTileData[,] tiles = new MapEditorTileData[selection.Width, selection.Height];
            bool[,] mask = new bool[selection.Width, selection.Height];
            for (int y = 0; y < selection.Height; y++)
            {
                for (int x = 0; x < selection.Width; x++)
                {
                    int mapX = selection.Left + x;
                    int mapY = selection.Top + y;
                    if (!_selectedTiles.Contains(new TileCoord(mapX, mapY)))
                        continue;

                    mask[x, y] = true;
                    tiles[x, y] = CloneTile(_document.Tiles[mapX, mapY]);
                }
            }

            _clipboard = new MapClipboard(selection.Width, selection.Height, tiles, mask, _selectedTiles.Count);
            SetStatus($"Copied {_clipboard.Count} selected tiles ({selection.Width} x {selection.Height} bounds).");
        }

        /// <summary>
        /// Pastes at the selection's top-left, or at the hover tile when nothing is selected, and
        /// cuts the paste off at the map edge. All three layers are copied whatever layer is
        /// active, and the pasted tiles become the new selection.
        /// </summary>
        void PasteClipboard()
        {
            if (_clipboard is null)
            {
                SetStatus("The map clipboard is empty.", error: true);
                return;
            }

            int targetX = TryGetSelectionBounds(out TileSelection selection) ? selection.Left : _hoverX;
            int targetY = _selectedTiles.Count > 0 ? selection.Top : _hoverY;
            // Cut at the map edge: a 10-wide clipboard pasted at x = 295 on a 300-wide map copies
            // 5 columns.
            int width = Math.Min(_clipboard.Width, _document.Width - targetX);
            int height = Math.Min(_clipboard.Height, _document.Height - targetY);
            if (width <= 0 || height <= 0)
                return;

            BeginDocumentEdit();
            _selectedTiles.Clear();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!_clipboard.Mask[x, y])
                        continue;

                    MapEditorTileData source = _clipboard.Tiles[x, y];
                    MapEditorTileData target = _document.Tiles[targetX + x, targetY + y];
                    target.GroundType = source.GroundType;
                    target.ObjectType = source.ObjectType;
                    target.Region = source.Region;
                    _selectedTiles.Add(new TileCoord(targetX + x, targetY + y));
                }
            }

            UpdateSelectionText();
            _groundTilemap.RefreshAll();
            _objectTilemap.RefreshAll();
            _regionOverlay.RefreshAll();
            _selectionOverlay.RefreshAll();
            RefreshViewport();
            SetStatus($"Pasted {_selectedTiles.Count} selected tiles at {targetX}, {targetY}.");
        }

        /// <summary>
        /// Also ends any rectangle drag, so a half-finished drag cannot restore the selection.
        /// </summary>
        void CancelSelection()
        {
            StopSelectionDrag();
            _selectedTiles.Clear();
            UpdateSelectionText();
            RefreshSelectionOverlay();
            SetStatus("Selection cancelled.");
        }

        void RefreshEditedLayer()
        {
            switch (_layer)
            {
                case EditorLayer.Ground:
                    _groundTilemap.RefreshAll();
                    break;
                case EditorLayer.Object:
                    _objectTilemap.RefreshAll();
                    break;
                case EditorLayer.Region:
                    _regionOverlay.RefreshAll();
                    break;
            }
        }

        void ForEachSelectedTile(Action<MapEditorTileData> action)
        {
            foreach (TileCoord coord in _selectedTiles)
                action(_document.Tiles[coord.X, coord.Y]);
        }

        /// <summary>
        /// HashSet.Add returns false when the coordinate is already present, and the tile is then
        /// removed, so one call both adds and removes. Only this tile's chunks are rebuilt.
        /// </summary>
        void ToggleTileSelection(int x, int y)
        {
            if (!ContainsTile(x, y))
                return;

            TileCoord coord = new(x, y);
            if (!_selectedTiles.Add(coord))
                _selectedTiles.Remove(coord);

            UpdateSelectionText();
            RefreshVisibleTile(x, y);
            SetStatus(_selectedTiles.Contains(coord)
                ? $"Added tile {x}, {y} to selection."
                : $"Removed tile {x}, {y} from selection.");
        }

        /// <summary>
        /// Scans every selected coordinate for the min and max on each axis; the bounds can include
        /// unselected tiles when the selection is not a rectangle.
        /// </summary>
        bool TryGetSelectionBounds(out TileSelection selection)
        {
            if (_selectedTiles.Count == 0)
            {
                selection = default;
                return false;
            }

            int left = int.MaxValue;
            int right = int.MinValue;
            int top = int.MaxValue;
            int bottom = int.MinValue;
            foreach (TileCoord coord in _selectedTiles)
            {
                if (coord.X < left)
                    left = coord.X;
                if (coord.X > right)
                    right = coord.X;
                if (coord.Y < top)
                    top = coord.Y;
                if (coord.Y > bottom)
                    bottom = coord.Y;
            }

            selection = new TileSelection(left, top, right, bottom);
            return true;
        }

        static MapEditorTileData CloneTile(MapEditorTileData tile)
        {
            return new MapEditorTileData
            {
                GroundType = tile.GroundType,
                ObjectType = tile.ObjectType,
                Region = tile.Region
            };
        }

        /// <summary>
        /// Value equality lets the selection HashSet match coordinates built separately.
        /// </summary>
        readonly record struct TileCoord(int X, int Y);
        /// <summary>
        /// Inclusive bounds: Left 2 and Right 4 give Width 3.
        /// </summary>
        readonly record struct TileSelection(int Left, int Top, int Right, int Bottom)
        {
            public int Width => Right - Left + 1;
            public int Height => Bottom - Top + 1;
            public bool Contains(int x, int y) => x >= Left && x <= Right && y >= Top && y <= Bottom;
            public static TileSelection FromCorners(int x1, int y1, int x2, int y2) =>
                new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
        }

        /// <summary>
        /// Cells whose mask is false hold null tiles and are skipped on paste; Count is the number
        /// of selected tiles.
        /// </summary>
        sealed record MapClipboard(
            int Width,
            int Height,
            MapEditorTileData[,] Tiles,
            bool[,] Mask,
            int Count);

        /// <summary>
        /// Revision is the id of the map state the snapshot holds, restored along with the tiles so
        /// the unsaved flag follows undo and redo.
        /// </summary>
        sealed record HistoryEntry(MapEditorSnapshot Snapshot, int Revision);

        /// <summary>
        /// Full copy of every tile's three fields in parallel arrays; a 300x300 map stores 90,000
        /// cells per snapshot.
        /// </summary>
        sealed class MapEditorSnapshot
        {
            readonly ushort[,] _ground;
            readonly ushort?[,] _objects;
            readonly string?[,] _regions;

            public int Width { get; }
            public int Height { get; }

            MapEditorSnapshot(int width, int height)
            {
                Width = width;
                Height = height;
                _ground = new ushort[width, height];
                _objects = new ushort?[width, height];
                _regions = new string?[width, height];
            }

            public static MapEditorSnapshot Capture(MapEditorDocument document)
            {
                MapEditorSnapshot snapshot = new(document.Width, document.Height);
                for (int y = 0; y < document.Height; y++)
                {
                    for (int x = 0; x < document.Width; x++)
                    {
                        MapEditorTileData tile = document.Tiles[x, y];
                        snapshot._ground[x, y] = tile.GroundType;
                        snapshot._objects[x, y] = tile.ObjectType;
                        snapshot._regions[x, y] = tile.Region;
                    }
                }

                return snapshot;
            }

            /// <summary>
            /// Writes the stored values back into the existing tile objects; it relies on the
            /// caller to check that the sizes match.
            /// </summary>
            public void Restore(MapEditorDocument document)
            {
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        MapEditorTileData tile = document.Tiles[x, y];
                        tile.GroundType = _ground[x, y];
                        tile.ObjectType = _objects[x, y];
                        tile.Region = _regions[x, y];
                    }
                }
            }
        }

        /// <summary>
        /// Must run before an edit changes any tile. It saves the old state with its revision,
        /// drops the oldest entry past 20, clears redo and issues a new revision. Ids are never
        /// reused: undo from 5 back to 4 followed by an edit gives 6, so it cannot match a save
        /// made at 5.
        /// </summary>
        void BeginDocumentEdit()
        {
            _undoHistory.Add(new HistoryEntry(MapEditorSnapshot.Capture(_document), _currentRevision));
            if (_undoHistory.Count > MaxHistoryEntries)
                _undoHistory.RemoveAt(0);

            _redoHistory.Clear();
            _currentRevision = _revisionCounter + 1;
            _revisionCounter = _currentRevision;
            UpdateDirtyState();
            UpdateDocumentHeader();
            UpdateHistoryButtons();
        }

        /// <summary>
        /// Saves the current state onto redo, restores the newest undo snapshot and takes back its
        /// revision. For example, save at revision 3, edit to 4, undo back to 3: the map counts as
        /// unchanged again.
        /// </summary>
        void Undo()
        {
            if (_undoHistory.Count == 0)
            {
                SetStatus("Nothing to undo.", error: true);
                return;
            }

            _redoHistory.Add(new HistoryEntry(MapEditorSnapshot.Capture(_document), _currentRevision));
            int index = _undoHistory.Count - 1;
            HistoryEntry entry = _undoHistory[index];
            _undoHistory.RemoveAt(index);
            RestoreSnapshot(entry.Snapshot);
            _currentRevision = entry.Revision;
            UpdateDirtyState();
            UpdateDocumentHeader();
            UpdateHistoryButtons();
            SetStatus("Last map edit undone.");
        }

        /// <summary>
        /// Mirror of Undo: the current state goes onto the undo stack and the newest redo snapshot
        /// is restored with its revision.
        /// </summary>
        void Redo()
        {
            if (_redoHistory.Count == 0)
            {
                SetStatus("Nothing to redo.", error: true);
                return;
            }

            _undoHistory.Add(new HistoryEntry(MapEditorSnapshot.Capture(_document), _currentRevision));
            int index = _redoHistory.Count - 1;
            HistoryEntry entry = _redoHistory[index];
            _redoHistory.RemoveAt(index);
            RestoreSnapshot(entry.Snapshot);
            _currentRevision = entry.Revision;
            UpdateDirtyState();
            UpdateDocumentHeader();
            UpdateHistoryButtons();
            SetStatus("Last map edit restored.");
        }

        /// <summary>
        /// Snapshots of a different size are ignored. The selection is cleared, since it may name
        /// tiles that changed, and every layer is rebuilt.
        /// </summary>
        void RestoreSnapshot(MapEditorSnapshot snapshot)
        {
            if (snapshot.Width != _document.Width || snapshot.Height != _document.Height)
                return;

            snapshot.Restore(_document);
            _selectedTiles.Clear();
            _groundTilemap.RefreshAll();
            _objectTilemap.RefreshAll();
            _regionOverlay.RefreshAll();
            _selectionOverlay.RefreshAll();
            UpdateSelectionText();
            RefreshViewport();
        }

        void ClearHistory()
        {
            _undoHistory.Clear();
            _redoHistory.Clear();
            UpdateHistoryButtons();
        }

        /// <summary>
        /// Resets every revision number to 0 along with the stacks, so a newly created or loaded
        /// map starts unchanged.
        /// </summary>
        void ResetDocumentHistory()
        {
            ClearHistory();
            _revisionCounter = 0;
            _currentRevision = 0;
            _savedRevision = 0;
            UpdateDirtyState();
        }

        void UpdateDirtyState()
        {
            _dirty = _currentRevision != _savedRevision;
        }

        void UpdateHistoryButtons()
        {
            _undoButton?.SetEnabled(_undoHistory.Count > 0);
            _redoButton?.SetEnabled(_redoHistory.Count > 0);
        }

        /// <summary>
        /// Rebuilds every chunk grid for the current document's size; needed after _document is
        /// replaced.
        /// </summary>
        void RefreshDocumentLayers()
        {
            _groundTilemap.SetDocument(_document);
            _objectTilemap.SetDocument(_document);
            _regionOverlay.SetDocument(_document);
            _selectionOverlay.SetDocument(_document);
        }

        void UpdateDocumentHeader()
        {
            string prefix = _dirty ? "* " : string.Empty;
            _mapNameText.SetText($"{prefix}{_currentMapName}.jm | {_document.Width} x {_document.Height}");
        }

        void RequestExit()
        {
            ConfirmDiscardChanges(() => ScreenManager.FadeTo(new TitleScreen()));
        }

        /// <summary>
        /// Runs the action at once when nothing is unsaved. Otherwise it queues a confirmation
        /// where Discard runs the action and Cancel does nothing.
        /// </summary>
        void ConfirmDiscardChanges(Action action)
        {
            if (!_dirty)
            {
                action();
                return;
            }

            DialogManager.Enqueue(new Ui.Components.Dialogs.Dialog(
                "Unsaved map",
                "Discard the current map changes?",
                new Ui.Components.Dialogs.DialogOption("Discard", action),
                new Ui.Components.Dialogs.DialogOption("Cancel")));
        }

        /// <summary>
        /// Scrolls one row per wheel notch, using the same stale-list check and maximum-scroll
        /// formula as RefreshPalette, and redraws only when the position changes.
        /// </summary>
        void OnChooserScroll(MouseEvent args)
        {
            if (_paletteDirty)
            {
                _cachedEntries = GetFilteredEntries();
                _paletteDirty = false;
            }
            List<PaletteEntry> entries = _cachedEntries;
            int maximumScroll = Math.Max(0, (int)Math.Ceiling(entries.Count / (double)ChooserColumns) - Math.Max(1, ChooserColumns));
            int nextScroll = Math.Clamp(_chooserScroll - Math.Sign(args.Delta), 0, maximumScroll);
            if (nextScroll == _chooserScroll)
                return;

            _chooserScroll = nextScroll;
            RefreshPalette();
        }
    }
}
