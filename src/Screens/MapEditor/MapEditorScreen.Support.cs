/*
 * Draws the editor's map as batched quad meshes and provides the small widgets the editor screen
 * places around it. The map is split into 16x16-tile chunks, and a chunk's vertices are
 * regenerated only when a tile inside it changes. GroundTilemap, ObjectTilemap and
 * TileColorOverlay each build a row-major grid of chunk sprites from a document and send a
 * single-tile change to the one chunk covering it. Each chunk reads the document's Tiles array
 * directly, so after a tile changes the caller must call UpdateTile or RefreshAll. Each chunk
 * rebuild counts its drawable tiles, sizes its vertex and index arrays exactly, writes four
 * vertices and six indices per tile, and then uploads them. The other sprites are reusable palette
 * slots, fixed-color buttons, a cached map cell and a checkerboard mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alloy.UiLib.BuiltIn;
using Alloy.UiLib.Core;
using Alloy.UiLib.Data;
using Alloy.UiLib.Enums;
using Alloy.UiLib.Rendering;
using RenlaLio.Assets;
using RenlaLio.Assets.Libraries;
using RenlaLio.Assets.XmlStructs;
using RenlaLio.Utils;
using Alloy.Engine.Common;
using OpenTK.Mathematics;

namespace RenlaLio.Screens.MapEditor;

public partial class MapEditorScreen
{
    /// <summary>
    /// Owns one GroundTilemapChunk per 16x16 block of the document, stored in _chunks in row-major
    /// order so a tile coordinate maps straight to a list index.
    /// </summary>
    sealed class GroundTilemap : Container
    {
        /// <summary>
        /// Tiles per chunk side. A full chunk holds 256 tiles, or 1024 vertices, so every vertex
        /// index fits in the ushort index buffer.
        /// </summary>
        const int ChunkSize = 16;
        /// <summary>
        /// Assigned in the constructor through SetDocument; the null-forgiving initializer only
        /// satisfies nullable analysis.
        /// </summary>
        MapEditorDocument _document = null!;
        /// <summary>
        /// Row stride for _chunks; UpdateTile needs it to turn (chunkX, chunkY) into a list index,
        /// and it must match the loop order used in SetDocument.
        /// </summary>
        int _chunkColumns;
        readonly List<GroundTilemapChunk> _chunks = new();

        public GroundTilemap(MapEditorDocument document)
            : base(new ContainerConfig())
        {
            SetDocument(document);
        }

        /// <summary>
        /// Discards every existing chunk and builds a fresh grid for the new document's size. For
        /// example, a 300x300 map gives ceil(300/16) = 19 columns and 19 rows, or 361 chunks.
        /// Chunks in the last column start at x = 288 and stop at the map edge. Max(1, ...) keeps
        /// at least one chunk even for a zero-sized document.
        /// </summary>
        public void SetDocument(MapEditorDocument document)
        {
            _document = document;
            // Removes children from the end so each removal leaves the remaining indices
            // unchanged.
            while (NumChildren > 0)
                RemoveChildAt(NumChildren - 1);

            _chunks.Clear();
            _chunkColumns = Math.Max(1, (int)Math.Ceiling(document.Width / (double)ChunkSize));
            int chunkRows = Math.Max(1, (int)Math.Ceiling(document.Height / (double)ChunkSize));
            for (int chunkY = 0; chunkY < chunkRows; chunkY++)
            {
                for (int chunkX = 0; chunkX < _chunkColumns; chunkX++)
                {
                    // Chunk origins are passed in tile units; the chunk converts them to pixels
                    // itself.
                    GroundTilemapChunk chunk = new(
                        document,
                        chunkX * ChunkSize,
                        chunkY * ChunkSize,
                        ChunkSize);
                    _chunks.Add(chunk);
                    AddChild(chunk);
                }
            }
        }

        /// <summary>
        /// Rebuilds only the chunk containing tile (x, y). For example, x = 37, y = 5 on a
        /// 19-column grid gives chunk (2, 0) and index 0 * 19 + 2 = 2. Coordinates outside the
        /// document are ignored.
        /// </summary>
        public void UpdateTile(int x, int y)
        {
            if (_document == null || x < 0 || y < 0 || x >= _document.Width || y >= _document.Height)
                return;

            int chunkX = x / ChunkSize;
            int chunkY = y / ChunkSize;
            int chunkIndex = chunkY * _chunkColumns + chunkX;
            // Extra bounds check so an index that falls outside the list never throws.
            if (chunkIndex >= 0 && chunkIndex < _chunks.Count)
                _chunks[chunkIndex].Rebuild();
        }

        /// <summary>
        /// Rebuilds every chunk; needed after bulk changes such as fill, paste or undo, where many
        /// chunks change at once.
        /// </summary>
        public void RefreshAll()
        {
            foreach (GroundTilemapChunk chunk in _chunks)
                chunk.Rebuild();
        }
    }

    /// <summary>
    /// A single sprite whose mesh holds one textured quad per ground tile in its block. It is
    /// positioned at the block's pixel origin, so its vertices use chunk-local coordinates.
    /// </summary>
    sealed class GroundTilemapChunk : Sprite
    {
        readonly MapEditorDocument _document;
        readonly int _startX;
        readonly int _startY;
        readonly int _size;

        public GroundTilemapChunk(MapEditorDocument document, int startX, int startY, int size)
        {
            _document = document;
            _startX = startX;
            _startY = startY;
            _size = size;
            // Tile origin times 16 pixels per tile at base size; the parent container's Scale
            // applies the editor zoom on top of this.
            X = startX * 16;
            Y = startY * 16;
            TextureId = TextureType.Quad;
            Extra1 = new Vector4(2f, 0f, 1f, -1f);
            Extra2 = new Vector4(16f, 16f, -1f, 0f);
            Extra3 = new Vector4(0f, 0f, 1f, 1f);
            Rebuild();
        }

        /// <summary>
        /// Runs two passes over the block with the same skip test: the first counts drawable tiles,
        /// the second fills arrays of exactly that size. If the two tests ever differed, tileIndex
        /// would run past the arrays or leave slots unwritten. A tile is skipped when it holds
        /// Const.DefaultTile or its type has no texture data.
        /// </summary>
        public void Rebuild()
        {
            int tileCount = 0;
            // The end is clamped to the document edge, so chunks in the last row or column cover
            // only the tiles that exist.
            int endX = Math.Min(_document.Width, _startX + _size);
            int endY = Math.Min(_document.Height, _startY + _size);
            for (int y = _startY; y < endY; y++)
            {
                for (int x = _startX; x < endX; x++)
                {
                    ushort type = _document.Tiles[x, y].GroundType;
                    if (type != Const.DefaultTile && GroundLibrary.TypeToTextureData.ContainsKey(type))
                        tileCount++;
                }
            }

            // An empty chunk still uploads its empty arrays, so geometry from an earlier rebuild
            // does not stay on screen. Hiding it skips drawing altogether.
            if (tileCount == 0)
            {
                VertexData = Array.Empty<VertexUi>();
                Indices = Array.Empty<ushort>();
                Visible = false;
                SetGraphicsBuffer();
                return;
            }

            Visible = true;
            VertexData = new VertexUi[tileCount * 4];
            Indices = new ushort[tileCount * 6];
            int tileIndex = 0;
            for (int y = _startY; y < endY; y++)
            {
                for (int x = _startX; x < endX; x++)
                {
                    ushort type = _document.Tiles[x, y].GroundType;
                    if (type == Const.DefaultTile || !GroundLibrary.TypeToTextureData.TryGetValue(type, out TextureData data))
                        continue;

                    // Atlas rectangle of this tile's texture; U/V is the top-left corner and W/H
                    // its size in texture space.
                    AtlasPosition atlas = MapEditorScreen.GetTexture(data).AtlasPosition;
                    // Pixel position relative to the chunk origin; tile (x, y) = (20, 3) in a
                    // chunk starting at (16, 0) lands at (64, 48).
                    int localX = (x - _startX) * 16;
                    int localY = (y - _startY) * 16;
                    int left = localX;
                    int top = localY;
                    int right = localX + 16;
                    int bottom = localY + 16;
                    int vertexOffset = tileIndex * 4;
                    int indexOffset = tileIndex * 6;
                    // Vertices go bottom-left, top-left, top-right, bottom-right. The bottom edge
                    // uses V + H so the texture is upright.
                    VertexData[vertexOffset] = new VertexUi(new Vector2(left, bottom), new Vector2(atlas.U, atlas.V + atlas.H));
                    VertexData[vertexOffset + 1] = new VertexUi(new Vector2(left, top), new Vector2(atlas.U, atlas.V));
                    VertexData[vertexOffset + 2] = new VertexUi(new Vector2(right, top), new Vector2(atlas.U + atlas.W, atlas.V));
                    VertexData[vertexOffset + 3] = new VertexUi(new Vector2(right, bottom), new Vector2(atlas.U + atlas.W, atlas.V + atlas.H));
                    // Two triangles (0,1,2) and (0,2,3) cover the quad, offset by this tile's
                    // first vertex.
                    Indices[indexOffset] = (ushort)vertexOffset;
                    Indices[indexOffset + 1] = (ushort)(vertexOffset + 1);
                    Indices[indexOffset + 2] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 3] = (ushort)vertexOffset;
                    Indices[indexOffset + 4] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 5] = (ushort)(vertexOffset + 3);
                    tileIndex++;
                }
            }

            SetGraphicsBuffer();
        }
    }

    /// <summary>
    /// Same chunked layout as GroundTilemap, but builds ObjectTilemapChunk sprites that draw each
    /// tile's object layer.
    /// </summary>
    sealed class ObjectTilemap : Container
    {
        /// <summary>
        /// Tiles per chunk side; 256 tiles at 4 vertices each keeps indices inside the ushort
        /// range.
        /// </summary>
        const int ChunkSize = 16;
        MapEditorDocument _document = null!;
        /// <summary>
        /// Row stride used by UpdateTile; must match the loop order in SetDocument.
        /// </summary>
        int _chunkColumns;
        readonly List<ObjectTilemapChunk> _chunks = new();

        public ObjectTilemap(MapEditorDocument document)
            : base(new ContainerConfig())
        {
            SetDocument(document);
        }

        /// <summary>
        /// Replaces all chunks with a grid sized for the new document, at least 1x1, laid out
        /// row-major to match the lookup in UpdateTile.
        /// </summary>
        public void SetDocument(MapEditorDocument document)
        {
            _document = document;
            while (NumChildren > 0)
                RemoveChildAt(NumChildren - 1);

            _chunks.Clear();
            _chunkColumns = Math.Max(1, (int)Math.Ceiling(document.Width / (double)ChunkSize));
            int chunkRows = Math.Max(1, (int)Math.Ceiling(document.Height / (double)ChunkSize));
            for (int chunkY = 0; chunkY < chunkRows; chunkY++)
            {
                for (int chunkX = 0; chunkX < _chunkColumns; chunkX++)
                {
                    ObjectTilemapChunk chunk = new(
                        document,
                        chunkX * ChunkSize,
                        chunkY * ChunkSize,
                        ChunkSize);
                    _chunks.Add(chunk);
                    AddChild(chunk);
                }
            }
        }

        /// <summary>
        /// Rebuilds only the chunk that contains (x, y); out-of-map coordinates are ignored.
        /// </summary>
        public void UpdateTile(int x, int y)
        {
            if (_document == null || x < 0 || y < 0 || x >= _document.Width || y >= _document.Height)
                return;

            int chunkX = x / ChunkSize;
            int chunkY = y / ChunkSize;
            int chunkIndex = chunkY * _chunkColumns + chunkX;
            if (chunkIndex >= 0 && chunkIndex < _chunks.Count)
                _chunks[chunkIndex].Rebuild();
        }

        /// <summary>
        /// Full rebuild for bulk edits, undo and paste.
        /// </summary>
        public void RefreshAll()
        {
            foreach (ObjectTilemapChunk chunk in _chunks)
                chunk.Rebuild();
        }
    }

    /// <summary>
    /// Mesh of one textured quad per tile that has an object. It uses the same vertex layout and
    /// positioning as the ground chunk.
    /// </summary>
    sealed class ObjectTilemapChunk : Sprite
    {
        readonly MapEditorDocument _document;
        readonly int _startX;
        readonly int _startY;
        readonly int _size;

        public ObjectTilemapChunk(MapEditorDocument document, int startX, int startY, int size)
        {
            _document = document;
            _startX = startX;
            _startY = startY;
            _size = size;
            X = startX * 16;
            Y = startY * 16;
            TextureId = TextureType.Quad;
            Extra1 = new Vector4(2f, 0f, 1f, -1f);
            Extra2 = new Vector4(16f, 16f, -1f, 0f);
            Extra3 = new Vector4(0f, 0f, 1f, 1f);
            Rebuild();
        }

        /// <summary>
        /// Uses the same count-then-fill passes as the ground chunk. A null ObjectType means the
        /// tile has no object, and a type without texture data is skipped in both passes.
        /// </summary>
        public void Rebuild()
        {
            int tileCount = 0;
            int endX = Math.Min(_document.Width, _startX + _size);
            int endY = Math.Min(_document.Height, _startY + _size);
            for (int y = _startY; y < endY; y++)
            {
                for (int x = _startX; x < endX; x++)
                {
                    // ObjectType is nullable; null is the empty state, unlike the ground layer,
                    // which uses Const.DefaultTile.
                    ushort? type = _document.Tiles[x, y].ObjectType;
                    if (type.HasValue && ObjectLibrary.TypeToTextureData.ContainsKey(type.Value))
                        tileCount++;
                }
            }

            // An empty chunk uploads empty arrays and hides, so stale objects disappear after an
            // erase.
            if (tileCount == 0)
            {
                VertexData = Array.Empty<VertexUi>();
                Indices = Array.Empty<ushort>();
                Visible = false;
                SetGraphicsBuffer();
                return;
            }

            Visible = true;
            VertexData = new VertexUi[tileCount * 4];
            Indices = new ushort[tileCount * 6];
            int tileIndex = 0;
            for (int y = _startY; y < endY; y++)
            {
                for (int x = _startX; x < endX; x++)
                {
                    ushort? type = _document.Tiles[x, y].ObjectType;
                    if (!type.HasValue || !ObjectLibrary.TypeToTextureData.TryGetValue(type.Value, out TextureData data))
                        continue;

                    // Texture lookup goes through the screen's GetTexture, so editor-specific
                    // textures are preferred where they exist.
                    AtlasPosition atlas = MapEditorScreen.GetTexture(data).AtlasPosition;
                    int localX = (x - _startX) * 16;
                    int localY = (y - _startY) * 16;
                    int left = localX;
                    int top = localY;
                    int right = localX + 16;
                    int bottom = localY + 16;
                    int vertexOffset = tileIndex * 4;
                    int indexOffset = tileIndex * 6;
                    // Vertices go bottom-left, top-left, top-right, bottom-right, with V + H on
                    // the bottom edge, as in the ground chunk.
                    VertexData[vertexOffset] = new VertexUi(new Vector2(left, bottom), new Vector2(atlas.U, atlas.V + atlas.H));
                    VertexData[vertexOffset + 1] = new VertexUi(new Vector2(left, top), new Vector2(atlas.U, atlas.V));
                    VertexData[vertexOffset + 2] = new VertexUi(new Vector2(right, top), new Vector2(atlas.U + atlas.W, atlas.V));
                    VertexData[vertexOffset + 3] = new VertexUi(new Vector2(right, bottom), new Vector2(atlas.U + atlas.W, atlas.V + atlas.H));
                    // Two triangles per quad sharing vertices 0 and 2.
                    Indices[indexOffset] = (ushort)vertexOffset;
                    Indices[indexOffset + 1] = (ushort)(vertexOffset + 1);
                    Indices[indexOffset + 2] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 3] = (ushort)vertexOffset;
                    Indices[indexOffset + 4] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 5] = (ushort)(vertexOffset + 3);
                    tileIndex++;
                }
            }

            SetGraphicsBuffer();
        }
    }

    /// <summary>
    /// Chunked layer of flat-colored squares over every tile the predicate accepts. The screen uses
    /// one instance for regions and one for the current selection.
    /// </summary>
    sealed class TileColorOverlay : Container
    {
        const int ChunkSize = 16;
        /// <summary>
        /// Color and alpha are kept so SetDocument can hand them to every new chunk.
        /// </summary>
        readonly uint _color;
        readonly float _alpha;
        /// <summary>
        /// The predicate receives the tile and its coordinates, so it can test state outside the
        /// tile itself, such as a set of selected coordinates.
        /// </summary>
        readonly Func<MapEditorTileData, int, int, bool> _shouldDraw;
        readonly List<TileColorOverlayChunk> _chunks = new();
        MapEditorDocument _document = null!;
        int _chunkColumns;

        /// <summary>
        /// Adapts a predicate that only looks at the tile into the three-argument form by ignoring
        /// x and y.
        /// </summary>
        public TileColorOverlay(
            MapEditorDocument document,
            uint color,
            float alpha,
            Func<MapEditorTileData, bool> shouldDraw)
            : this(document, color, alpha, (tile, _, _) => shouldDraw(tile))
        {
        }

        public TileColorOverlay(
            MapEditorDocument document,
            uint color,
            float alpha,
            Func<MapEditorTileData, int, int, bool> shouldDraw)
            : base(new ContainerConfig())
        {
            _color = color;
            _alpha = alpha;
            _shouldDraw = shouldDraw;
            SetDocument(document);
        }

        /// <summary>
        /// Rebuilds the chunk grid for a new document, giving each chunk the same color, alpha and
        /// predicate.
        /// </summary>
        public void SetDocument(MapEditorDocument document)
        {
            _document = document;
            while (NumChildren > 0)
                RemoveChildAt(NumChildren - 1);

            _chunks.Clear();
            _chunkColumns = Math.Max(1, (int)Math.Ceiling(document.Width / (double)ChunkSize));
            int chunkRows = Math.Max(1, (int)Math.Ceiling(document.Height / (double)ChunkSize));
            for (int chunkY = 0; chunkY < chunkRows; chunkY++)
            {
                for (int chunkX = 0; chunkX < _chunkColumns; chunkX++)
                {
                    TileColorOverlayChunk chunk = new(
                        document,
                        chunkX * ChunkSize,
                        chunkY * ChunkSize,
                        ChunkSize,
                        _color,
                        _alpha,
                        _shouldDraw);
                    _chunks.Add(chunk);
                    AddChild(chunk);
                }
            }
        }

        /// <summary>
        /// Rebuilds the single chunk that covers (x, y). Callers use it when the predicate's answer
        /// may have changed for that tile.
        /// </summary>
        public void UpdateTile(int x, int y)
        {
            if (_document == null || x < 0 || y < 0 || x >= _document.Width || y >= _document.Height)
                return;

            int chunkX = x / ChunkSize;
            int chunkY = y / ChunkSize;
            int chunkIndex = chunkY * _chunkColumns + chunkX;
            if (chunkIndex >= 0 && chunkIndex < _chunks.Count)
                _chunks[chunkIndex].Rebuild();
        }

        /// <summary>
        /// Re-evaluates the predicate for every tile in the map; used when the selection set or
        /// region data changes in bulk.
        /// </summary>
        public void RefreshAll()
        {
            foreach (TileColorOverlayChunk chunk in _chunks)
                chunk.Rebuild();
        }
    }

    /// <summary>
    /// Mesh of untextured colored quads, one per tile that passes the predicate.
    /// </summary>
    sealed class TileColorOverlayChunk : Sprite
    {
        readonly MapEditorDocument _document;
        readonly int _startX;
        readonly int _startY;
        readonly int _size;
        readonly Alloy.Engine.Common.Color _color;
        readonly Func<MapEditorTileData, int, int, bool> _shouldDraw;

        public TileColorOverlayChunk(
            MapEditorDocument document,
            int startX,
            int startY,
            int size,
            uint color,
            float alpha,
            Func<MapEditorTileData, int, int, bool> shouldDraw)
        {
            _document = document;
            _startX = startX;
            _startY = startY;
            _size = size;
            // Turns alpha into a byte; 0.35 gives round(89.25) = 89. The clamp keeps values
            // outside 0..1 within 0..255.
            byte alphaByte = (byte)Math.Clamp((int)Math.Round(alpha * 255f), 0, 255);
            // Puts the alpha byte in the top 8 bits and keeps the low 24 bits of the supplied
            // color, so any high byte passed in color is replaced.
            _color = new Alloy.Engine.Common.Color(((uint)alphaByte << 24) | (color & 0xFFFFFFu));
            _shouldDraw = shouldDraw;
            X = startX * 16;
            Y = startY * 16;
            // Uses the untextured draw mode; vertices carry a color instead of texture
            // coordinates.
            TextureId = TextureType.Simple;
            // Takes no mouse events, so the overlay never takes input meant for the canvas.
            MouseEnabled = false;
            Rebuild();
        }

        /// <summary>
        /// The predicate runs twice per tile, once to count and once to fill. It must return the
        /// same answer in both passes, or the vertex arrays are wrongly sized.
        /// </summary>
        public void Rebuild()
        {
            int tileCount = 0;
            int endX = Math.Min(_document.Width, _startX + _size);
            int endY = Math.Min(_document.Height, _startY + _size);
            for (int y = _startY; y < endY; y++)
            {
                for (int x = _startX; x < endX; x++)
                {
                    if (_shouldDraw(_document.Tiles[x, y], x, y))
                        tileCount++;
                }
            }

            if (tileCount == 0)
            {
                VertexData = Array.Empty<VertexUi>();
                Indices = Array.Empty<ushort>();
                Visible = false;
                SetGraphicsBuffer();
                return;
            }

            Visible = true;
            VertexData = new VertexUi[tileCount * 4];
            Indices = new ushort[tileCount * 6];
            int tileIndex = 0;
            for (int y = _startY; y < endY; y++)
            {
                for (int x = _startX; x < endX; x++)
                {
                    if (!_shouldDraw(_document.Tiles[x, y], x, y))
                        continue;

                    int localX = (x - _startX) * 16;
                    int localY = (y - _startY) * 16;
                    int left = localX;
                    int top = localY;
                    // The right and bottom edges extend one pixel past the 16-pixel cell, so
                    // neighboring squares overlap by a pixel.
                    int right = localX + 16 + 1;
                    int bottom = localY + 16 + 1;
                    int vertexOffset = tileIndex * 4;
                    int indexOffset = tileIndex * 6;
                    // These quads go top-left, top-right, bottom-right, bottom-left. The index
                    // pattern below is the same as in the texture chunks.
                    VertexData[vertexOffset] = new VertexUi(new Vector2(left, top), _color);
                    VertexData[vertexOffset + 1] = new VertexUi(new Vector2(right, top), _color);
                    VertexData[vertexOffset + 2] = new VertexUi(new Vector2(right, bottom), _color);
                    VertexData[vertexOffset + 3] = new VertexUi(new Vector2(left, bottom), _color);
                    Indices[indexOffset] = (ushort)vertexOffset;
                    Indices[indexOffset + 1] = (ushort)(vertexOffset + 1);
                    Indices[indexOffset + 2] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 3] = (ushort)vertexOffset;
                    Indices[indexOffset + 4] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 5] = (ushort)(vertexOffset + 3);
                    tileIndex++;
                }
            }

            SetGraphicsBuffer();
        }
    }

    /// <summary>
    /// One slot in the palette grid. The screen keeps a fixed pool of these and reassigns entries
    /// with SetEntry or hides slots with Clear as the list scrolls or filters.
    /// </summary>
    sealed class PaletteItem : Sprite
    {
        readonly ColorRect _background;
        readonly ColorRect _hover;
        readonly ObjectRect _icon;
        readonly SimpleText _regionText;
        readonly Action<PaletteEntry> _onClick;
        readonly Action<PaletteEntry> _onHover;
        /// <summary>
        /// Stays null until SetEntry runs. The click and hover handlers check Visible before
        /// reading it, and Clear hides the slot.
        /// </summary>
        PaletteEntry _entry = null!;
        /// <summary>
        /// Records whether the icon currently has an outline, so SetEffects is called only when the
        /// wanted state changes.
        /// </summary>
        bool _outlineEnabled;

        public PaletteItem(int x, int y, Action<PaletteEntry> onClick, Action<PaletteEntry> onHover)
        {
            X = x;
            Y = y;
            MouseEnabled = true;
            _onClick = onClick;
            _onHover = onHover;

            _background = new ColorRect(new ColorRectConfig
            {
                Width = ChooserItemSize,
                Height = ChooserItemSize,
                Color = 0x252A2F
            });
            AddChild(_background);

            // Placeholder icon texture until SetEntry assigns the entry's real texture.
            TextureInfo atlasTexture = TextureHelper.FromGameAtlas("invisible", 0, black: true);
            _icon = new ObjectRect(new ObjectRectConfig
            {
                Texture = atlasTexture,
                Width = ChooserItemSize,
                Height = ChooserItemSize,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            AddChild(_icon);

            _hover = new ColorRect(new ColorRectConfig
            {
                Width = ChooserItemSize,
                Height = ChooserItemSize,
                Color = 0xFFFFFF,
                Alpha = 0.18f
            })
            {
                Visible = false
            };
            AddChild(_hover);

            // Label shown instead of an icon for region entries; centered on the 32-pixel slot
            // with a 28-pixel wrap width.
            _regionText = new SimpleText(new TextConfig
            {
                Text = string.Empty,
                X = 16,
                Y = 16,
                FontSize = 8f,
                FontType = FontType.Bold,
                Color = 0x7FE7FF,
                Anchor = UiAnchor.CenterCenter,
                MaxWidth = 28
            });
            AddChild(_regionText);

            // Hidden slots ignore clicks, so a cleared slot cannot select its leftover entry.
            AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
            {
                if (Visible)
                    _onClick(_entry);
            });
            // Hover shows the highlight and reports the entry so the screen can show its status
            // line.
            AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
            {
                if (!Visible)
                    return;
                _hover.Visible = true;
                _onHover(_entry);
            });
            AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => _hover.Visible = false);
        }

        /// <summary>
        /// Reassigns the slot to an entry and sets its background from the selected flag. The hover
        /// highlight is reset because the entry under the mouse has changed.
        /// </summary>
        public void SetEntry(PaletteEntry entry, bool selected)
        {
            _entry = entry;
            Visible = true;
            _background.SetColor(selected ? 0x75612Fu : 0x252A2Fu, 1f);
            _hover.Visible = false;

            // Region entries have no texture. They show the id as text with spaces turned into
            // line breaks, so "Store 1" becomes "Store" over "1".
            if (entry.Region is not null)
            {
                _icon.Visible = false;
                _regionText.Visible = true;
                _regionText.SetText(entry.Id.Replace(" ", "\n"));
                return;
            }

            _regionText.Visible = false;
            _icon.Visible = true;
            _icon.ChangeTexture(MapEditorScreen.GetPaletteTexture(entry));
            // Only object entries get an outline; ground tiles and region labels do not.
            bool wantsOutline = entry.Layer == EditorLayer.Object;
            if (_outlineEnabled != wantsOutline)
            {
                _icon.SetEffects(wantsOutline, false);
                _outlineEnabled = wantsOutline;
            }
        }

        /// <summary>
        /// Only hides the slot; the old entry stays stored but the Visible checks keep it inert.
        /// </summary>
        public void Clear()
        {
            Visible = false;
        }
    }

    /// <summary>
    /// Category-bar button whose colors are fixed when it is built. A change of selection means
    /// building a new button, which RenderCategoryBar does on every redraw.
    /// </summary>
    sealed class FixedPaletteButton : Sprite
    {
        readonly ColorRect _background;
        readonly uint _baseColor;
        readonly uint _hoverColor;
        readonly Action _onClick;
        readonly Action? _onHover;

        public FixedPaletteButton(int x, int y, int width, int height, string text, bool selected, Action onClick, Action? onHover = null)
        {
            X = x;
            Y = y;
            MouseEnabled = true;
            _onClick = onClick;
            _onHover = onHover;
            // The selected and unselected states each have their own base and hover colors, chosen
            // once here.
            _baseColor = selected ? 0x75612Fu : 0x252A2Fu;
            _hoverColor = selected ? 0x8A7438u : 0x323940u;

            _background = new ColorRect(new ColorRectConfig
            {
                Width = width,
                Height = height,
                Color = _baseColor,
                Alpha = 0.95f,
                MouseEnabled = true
            });
            AddChild(_background);

            AddChild(new SimpleText(new TextConfig
            {
                Text = text,
                X = width / 2,
                Y = height / 2,
                FontSize = 11f,
                FontType = FontType.Bold,
                Color = selected ? 0xFFDC85u : 0xD4D9DEu,
                Anchor = UiAnchor.CenterCenter,
                OutlineThickness = 2f,
                MaxWidth = width - 6
            }));

            // Plays the click sound before running the action.
            AddEventListener<MouseEvent>(MouseEvent.LeftClick, () =>
            {
                SoundUtils.PlayButtonClick();
                _onClick?.Invoke();
            });
            AddEventListener<MouseEvent>(MouseEvent.MouseOver, () =>
            {
                _background.SetColor(_hoverColor, 1f);
                _onHover?.Invoke();
            });
            // Leaving the button restores the base color chosen at construction.
            AddEventListener<MouseEvent>(MouseEvent.MouseOut, () => _background.SetColor(_baseColor, 1f));
        }
    }

    /// <summary>
    /// Map cell widget that caches what it last displayed, so repeated SetTile calls with unchanged
    /// data skip texture swaps and visibility writes.
    /// </summary>
    sealed class MapCell : Sprite
    {
        readonly ObjectRect _ground;
        readonly ObjectRect _object;
        readonly ColorRect _region;
        readonly ColorRect _hover;
        readonly ColorRect _selection;
        bool _cachedGroundVisible;
        bool _cachedObjectVisible;
        bool _cachedHasRegion;
        bool _cachedSelected;
        /// <summary>
        /// Sentinel values that no real tile state matches, so the first SetTile after construction
        /// or a move always applies. The object cache uses -2 because -1 already stands for "no
        /// object".
        /// </summary>
        ushort _cachedGroundType = ushort.MaxValue;
        int _cachedObjectType = -2;

        /// <summary>
        /// Map tile this cell currently shows; SetMapPosition changes it and resets the caches.
        /// </summary>
        public int MapX;
        public int MapY;

        public MapCell(int x, int y, int size)
        {
            X = x;
            Y = y;
            MouseEnabled = true;

            TextureInfo atlasTexture = TextureHelper.FromGameAtlas("invisible", 0, black: true);
            // Drawn one pixel outside the cell on every side, at size + 2, so neighboring ground
            // images overlap and leave no seams.
            _ground = new ObjectRect(new ObjectRectConfig
            {
                Texture = atlasTexture,
                X = -1,
                Y = -1,
                Width = size + 2,
                Height = size + 2,
                OutlineEnabled = false,
                GlowEnabled = false
            });
            AddChild(_ground);

            // The object image is inset by 5 pixels and shrunk by 11, so the ground stays visible
            // around it.
            _object = new ObjectRect(new ObjectRectConfig
            {
                Texture = atlasTexture,
                X = 5,
                Y = 5,
                Width = size - 11,
                Height = size - 11,
                OutlineEnabled = true,
                GlowEnabled = false
            });
            AddChild(_object);

            // Region, hover and selection tints are size + 1 wide so adjacent cells overlap by a
            // pixel.
            _region = new ColorRect(new ColorRectConfig
            {
                Width = size + 1,
                Height = size + 1,
                Color = 0x35CBEF,
                Alpha = 0.35f
            });
            AddChild(_region);

            _hover = new ColorRect(new ColorRectConfig
            {
                Width = size + 1,
                Height = size + 1,
                Color = 0xFFFFFF,
                Alpha = 0.2f
            })
            {
                Visible = false
            };
            AddChild(_hover);

            _selection = new ColorRect(new ColorRectConfig
            {
                Width = size + 1,
                Height = size + 1,
                Color = 0xFFD45A,
                Alpha = 0.42f
            })
            {
                Visible = false
            };
            AddChild(_selection);
        }

        /// <summary>
        /// Moving the cell to another tile resets every cached value and hides the layers, so the
        /// next SetTile call redraws from scratch. A call with the same position keeps the caches.
        /// </summary>
        public void SetMapPosition(int x, int y)
        {
            if (MapX == x && MapY == y)
                return;

            MapX = x;
            MapY = y;
            _cachedGroundType = ushort.MaxValue;
            _cachedObjectType = -2;
            _cachedHasRegion = false;
            _cachedGroundVisible = false;
            _cachedObjectVisible = false;
            _ground.Visible = false;
            _object.Visible = false;
            _region.Visible = false;
        }

        public void SetTile(MapEditorTileData tile)
        {
            if (_cachedGroundType != tile.GroundType)
            {
                _cachedGroundType = tile.GroundType;
                _cachedGroundVisible = false;
                _ground.Visible = _cachedGroundVisible;
            }

            // Null ObjectType is stored as -1 so it fits in the int cache beside real ushort
            // types.
            int objectType = tile.ObjectType ?? -1;
            if (_cachedObjectType != objectType)
            {
                _cachedObjectType = objectType;
                _cachedObjectVisible = false;
                // Changes the texture only for objects that have texture data; anything else
                // leaves the object image hidden.
                if (tile.ObjectType.HasValue &&
                    ObjectLibrary.TypeToTextureData.TryGetValue(tile.ObjectType.Value, out TextureData objectData))
                {
                    _object.ChangeTexture(MapEditorScreen.GetTexture(objectData));
                    _cachedObjectVisible = true;
                }

                _object.Visible = _cachedObjectVisible;
            }

            // A region counts only if it holds non-whitespace text.
            bool hasRegion = !string.IsNullOrWhiteSpace(tile.Region);
            if (_cachedHasRegion != hasRegion)
            {
                _cachedHasRegion = hasRegion;
                _region.Visible = hasRegion;
            }
        }

        /// <summary>
        /// The selection tint is touched only when the selected flag actually changes.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (_cachedSelected == selected)
                return;

            _cachedSelected = selected;
            _selection.Visible = selected;
        }

        public void SetHovered(bool hovered)
        {
            _hover.Visible = hovered;
        }
    }

    /// <summary>
    /// Builds a static two-color checkerboard as one mesh of colored squares. rowOffset shifts the
    /// color parity, so strips stacked vertically continue one unbroken pattern.
    /// </summary>
    sealed class CheckerboardRect : Sprite
    {
        public CheckerboardRect(int width, int height, int squareSize, int rowOffset)
        {
            TextureId = TextureType.Simple;
            MouseEnabled = false;

            // Rounds up so a partial square at the right or bottom edge is still drawn, clipped by
            // the Math.Min below.
            int columns = Math.Max(1, (int)Math.Ceiling(width / (double)squareSize));
            int rows = Math.Max(1, (int)Math.Ceiling(height / (double)squareSize));
            VertexData = new VertexUi[columns * rows * 4];
            Indices = new ushort[columns * rows * 6];
            Color first = new(0xFF9B9B9B);
            Color second = new(0xFF787878);
            int quadIndex = 0;
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    int left = x * squareSize;
                    int top = y * squareSize;
                    int right = Math.Min(width, left + squareSize);
                    int bottom = Math.Min(height, top + squareSize);
                    // Parity of rowOffset + y + x picks the color. A strip built with rowOffset 8
                    // starts its first row on the same color as row 8 of one tall board.
                    Color color = ((rowOffset + y + x) & 1) == 0 ? first : second;
                    int vertexOffset = quadIndex * 4;
                    int indexOffset = quadIndex * 6;
                    VertexData[vertexOffset] = new VertexUi(new Vector2(left, top), color);
                    VertexData[vertexOffset + 1] = new VertexUi(new Vector2(right, top), color);
                    VertexData[vertexOffset + 2] = new VertexUi(new Vector2(right, bottom), color);
                    VertexData[vertexOffset + 3] = new VertexUi(new Vector2(left, bottom), color);
                    Indices[indexOffset] = (ushort)vertexOffset;
                    Indices[indexOffset + 1] = (ushort)(vertexOffset + 1);
                    Indices[indexOffset + 2] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 3] = (ushort)vertexOffset;
                    Indices[indexOffset + 4] = (ushort)(vertexOffset + 2);
                    Indices[indexOffset + 5] = (ushort)(vertexOffset + 3);
                    quadIndex++;
                }
            }

            SetGraphicsBuffer();
        }
    }

}
