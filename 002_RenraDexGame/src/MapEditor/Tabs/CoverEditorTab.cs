/*
 * Provides the "Covers" tab of the map editor: a side panel for browsing coversets and their
 * covers, and map-click tools that place, select, move and remove cover overlays on the current
 * map. The panel can browse the coversets already referenced by the map or the global cover
 * library, and placing a cover from the library first copies its coverset into the map. Static and
 * animated overlays live in two separate lists, so a selection is held as an index-plus-kind
 * reference, and the get/set helpers dispatch on that kind. Update reads input against the
 * rectangles that the previous Draw laid out, edits the overlays in place and asks the renderer to
 * re-sort whenever a drawn property changes. DrawWorldOverlay outlines every overlay in the world
 * view and shows a ghost at the cursor while a move is pending.
 */
using RenraDex.Core.Maps;
using RenraDex.Game.Maps;
using RenraDex.Game.UI;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using MouseState = Microsoft.Xna.Framework.Input.MouseState;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace RenraDex.Game.MapEditor.Tabs
{
    /// <summary>
    /// Initialize must run before DrawWorldOverlay, because that method returns early while the
    /// pixel texture is unset. RefreshData must run once a map is loaded, because the coverset and
    /// cover lists start empty.
    /// </summary>
    public class CoverEditorTab : IEditorTab, IDisposable
    {
        /// <summary>
        /// Label shown for this tab.
        /// </summary>
        public string TabName => "Covers";

        /// <summary>
        /// Map lists the coversets already stored in the current map, in map order. All lists every
        /// coverset in the global library, sorted by id.
        /// </summary>
        private enum BrowseMode { Map, All }
        private BrowseMode _browseMode = BrowseMode.Map;

        /// <summary>
        /// Provides the current map, the cover and tileset textures, and the copying of library
        /// coversets into the map.
        /// </summary>
        private readonly MapLoader _mapLoader;
        private readonly MapRenderer _mapRenderer;
        /// <summary>
        /// One-pixel white texture made in Initialize. Here it only serves as a readiness check in
        /// DrawWorldOverlay; panel drawing uses the pixel texture passed to Draw.
        /// </summary>
        private Texture2D? _pixel;

        /// <summary>
        /// Ids of the map's coversets, in the same order as mapData.Overlays.Coversets, so a
        /// position in this list is also a map coverset index.
        /// </summary>
        private List<string> _coversetIds = new();
        private List<string> _coverNames = new();
        /// <summary>
        /// Index into whichever coverset list the current browse mode uses, or -1 when that list is
        /// empty. The cover index points into _coverNames and is -1 when no covers are listed.
        /// </summary>
        private int _selectedCoversetIndex = -1;
        private int _selectedCoverIndex = -1;

        /// <summary>
        /// Global library coverset ids, sorted case-insensitively so that positions stay the same
        /// across reloads of the same library.
        /// </summary>
        private List<string> _globalCoversetIds = new();

        /// <summary>
        /// Names one overlay by its position in either the static list (IsAnimated false) or the
        /// animated list (IsAnimated true). The reference becomes stale when earlier items are
        /// removed, so callers check it with IsValidRef or shift it themselves.
        /// </summary>
        private struct OverlayRef
        {
            public int Index;
            public bool IsAnimated;
            /// <summary>
            /// Compares both fields, so static item 2 and animated item 2 count as different
            /// overlays.
            /// </summary>
            public bool Equals(OverlayRef other) => Index == other.Index && IsAnimated == other.IsAnimated;
        }

        /// <summary>
        /// The overlay whose properties the panel edits, or null when none is selected.
        /// </summary>
        private OverlayRef? _selectedOverlay = null;
        /// <summary>
        /// The overlay under the cursor in the world view, refreshed on every Update. It only
        /// drives the yellow outline colour.
        /// </summary>
        private OverlayRef? _worldHoveredOverlay = null;
        /// <summary>
        /// True between the first Move-tool click that picks an overlay and the second click that
        /// places it. While it is set, a right click cancels the move instead of removing anything.
        /// </summary>
        private bool _isMovePending = false;
        /// <summary>
        /// Hovered tile position from the last Update. It is used to draw the move ghost.
        /// </summary>
        private int _hoveredEntityX, _hoveredEntityY;
        private bool _hasHoveredPos;

        /// <summary>
        /// Index of the first cover name shown in the list.
        /// </summary>
        private int _scrollOffset = 0;
        private int _hoveredListItem = -1;
        /// <summary>
        /// Layout rectangles for the list and scrollbar, written by Draw and read by the next
        /// Update. Before the first Draw they are empty and contain no point.
        /// </summary>
        private Rectangle _listRect, _scrollbarRect;
        private bool _isDraggingScrollbar = false;
        /// <summary>
        /// Mouse Y and scroll offset captured when a scrollbar drag starts. The drag is measured
        /// from these, not from the previous frame.
        /// </summary>
        private int _scrollDragStartY, _scrollDragStartOffset;

        /// <summary>
        /// The four sliders are, in order: 0 OffsetX, 1 OffsetY, 2 SortOrder, 3 Alpha. The same
        /// index selects a slider's rect, its minus and plus buttons and its drag flag.
        /// </summary>
        private const int SliderCount = 4;
        private readonly Rectangle[] _sliderRects = new Rectangle[SliderCount];
        private readonly Rectangle[] _minusRects = new Rectangle[SliderCount];
        private readonly Rectangle[] _plusRects = new Rectangle[SliderCount];
        /// <summary>
        /// Per-slider drag flag. It keeps a slider following the mouse after the cursor leaves its
        /// rectangle, until the button is released.
        /// </summary>
        private readonly bool[] _isDraggingSlider = new bool[SliderCount];
        /// <summary>
        /// Rectangles and hover flags for the panel buttons, written by Draw and hit-tested by the
        /// next Update.
        /// </summary>
        private Rectangle _flipHRect, _belowEntRect;
        private bool _flipHHovered, _belowEntHovered;
        private Rectangle _mapBtnRect, _allBtnRect;
        private bool _mapBtnHovered, _allBtnHovered;
        private Rectangle _prevBtnRect, _nextBtnRect;
        private bool _prevBtnHovered, _nextBtnHovered;
        private int _thumbnailHoverIndex = -1;

        /// <summary>
        /// Input from the last Update, used to detect press edges. The mouse position stored here
        /// is also what the click handlers hit-test against.
        /// </summary>
        private MouseState _previousMouseState;
        private KeyboardState _previousKeyState;
        /// <summary>
        /// Full span of the offset sliders, centred on zero, so a slider covers -1024 to +1024.
        /// </summary>
        private const float OffsetRange = 2048f;
        /// <summary>
        /// Sort order range reached by the slider and the minus/plus buttons.
        /// </summary>
        private const int SortMin = -100, SortMax = 100;
        /// <summary>
        /// Pixel sizes: width of the minus/plus buttons, height of one list row, and width of the
        /// scrollbar.
        /// </summary>
        private const int BtnW = 16, ItemHeight = 20, ScrollbarWidth = 10;

        /// <summary>
        /// Snapshot of the selected overlay's drawn properties. CheckPropertyChanges compares
        /// against it to know when the renderer must re-sort.
        /// </summary>
        private int _prevOffsetX, _prevOffsetY, _prevSortOrder;
        private float _prevAlpha;
        private bool _prevFlipH, _prevBelowEnt;

        private static readonly Color LabelColor = new(200, 200, 210);
        private static readonly Color ValueColor = new(150, 200, 255);
        private static readonly Color ItemBg = new(35, 35, 50);
        private static readonly Color ItemHoverBg = new(50, 60, 80);
        private static readonly Color ItemSelectedBg = new(70, 90, 130);
        private static readonly Color ScrollbarBg = new(30, 30, 40);
        private static readonly Color ScrollbarThumb = new(80, 80, 100);
        private static readonly Color ButtonBg = new(45, 45, 65);
        private static readonly Color ButtonHoverBg = new(60, 70, 95);
        private static readonly Color ButtonActiveBg = new(70, 100, 140);
        private static readonly Color DimColor = new(150, 150, 160);
        /// <summary>
        /// Outline tints for ordinary, hovered and selected overlays. All are partly transparent.
        /// </summary>
        private static readonly Color OutlineNormal = new(0, 200, 200, 140);
        private static readonly Color OutlineHovered = new(255, 255, 80, 200);
        private static readonly Color OutlineSelected = new(80, 255, 80, 220);
        private static readonly Color GhostColor = new(200, 200, 255, 100);
        /// <summary>
        /// The eight neighbour directions. The outline is drawn by stamping the sprite once at each
        /// of these shifts.
        /// </summary>
        private static readonly Vector2[] OutlineOffsets = {
            new(-1,-1), new(0,-1), new(1,-1), new(-1,0),
            new(1,0), new(-1,1), new(0,1), new(1,1) };

        /// <summary>
        /// Stores the shared loader and renderer; textures are created later in Initialize.
        /// </summary>
        public CoverEditorTab(MapLoader mapLoader, MapRenderer mapRenderer)
        {
            _mapLoader = mapLoader;
            _mapRenderer = mapRenderer;
        }

        public void Initialize(GraphicsDevice graphicsDevice)
        {
            // A 1x1 white texture can be stretched and tinted to draw solid rectangles.
            _pixel = new Texture2D(graphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }

        /// <summary>
        /// Clears the selection and any pending move, because overlay indices from a previous map
        /// would not be valid. It then rebuilds both coverset lists.
        /// </summary>
        public void RefreshData()
        {
            _selectedOverlay = null;
            _isMovePending = false;
            // LoadCoversets also reloads the visible cover names. In All mode that reload reads
            // _globalCoversetIds, which are rebuilt only on the next line, so on the very first
            // refresh in All mode the list can come from the old ids.
            LoadCoversets();
            LoadGlobalCoversets();
        }

        // ════════════════════════════════════════════════════════════════
        // Polymorphic Helpers
        // ════════════════════════════════════════════════════════════════

        private int GetX(OverlayRef r, MapData m) => r.IsAnimated ? m.AnimatedOverlays.Items[r.Index].X : m.Overlays.Items[r.Index].X;
        /// <summary>
        /// Each getter and setter picks the animated or static list by r.IsAnimated and reads or
        /// writes the same-named field at r.Index. None of them checks bounds, so callers validate
        /// the reference first.
        /// </summary>
        private int GetY(OverlayRef r, MapData m) => r.IsAnimated ? m.AnimatedOverlays.Items[r.Index].Y : m.Overlays.Items[r.Index].Y;
        private int GetOffsetX(OverlayRef r, MapData m) => r.IsAnimated ? m.AnimatedOverlays.Items[r.Index].OffsetX : m.Overlays.Items[r.Index].OffsetX;
        private int GetOffsetY(OverlayRef r, MapData m) => r.IsAnimated ? m.AnimatedOverlays.Items[r.Index].OffsetY : m.Overlays.Items[r.Index].OffsetY;
        private int GetSortOrder(OverlayRef r, MapData m) => r.IsAnimated ? m.AnimatedOverlays.Items[r.Index].SortOrder : m.Overlays.Items[r.Index].SortOrder;
        private float GetAlpha(OverlayRef r, MapData m) => r.IsAnimated ? m.AnimatedOverlays.Items[r.Index].Alpha : m.Overlays.Items[r.Index].Alpha;
        /// <summary>
        /// Animated overlays have no flip or below-entities setting here, so these read as false
        /// for them, and the panel shows those buttons dimmed.
        /// </summary>
        private bool GetFlipH(OverlayRef r, MapData m) => !r.IsAnimated && m.Overlays.Items[r.Index].FlipH;
        private bool GetBelowEnt(OverlayRef r, MapData m) => !r.IsAnimated && m.Overlays.Items[r.Index].BelowEntities;

        /// <summary>
        /// Setters change the map data in place. The renderer is told to re-sort either directly by
        /// the caller or by CheckPropertyChanges on the next Update.
        /// </summary>
        private void SetX(OverlayRef r, MapData m, int v) { if (r.IsAnimated) m.AnimatedOverlays.Items[r.Index].X = v; else m.Overlays.Items[r.Index].X = v; }
        private void SetY(OverlayRef r, MapData m, int v) { if (r.IsAnimated) m.AnimatedOverlays.Items[r.Index].Y = v; else m.Overlays.Items[r.Index].Y = v; }
        private void SetOffsetX(OverlayRef r, MapData m, int v) { if (r.IsAnimated) m.AnimatedOverlays.Items[r.Index].OffsetX = v; else m.Overlays.Items[r.Index].OffsetX = v; }
        private void SetOffsetY(OverlayRef r, MapData m, int v) { if (r.IsAnimated) m.AnimatedOverlays.Items[r.Index].OffsetY = v; else m.Overlays.Items[r.Index].OffsetY = v; }
        private void SetSortOrder(OverlayRef r, MapData m, int v) { if (r.IsAnimated) m.AnimatedOverlays.Items[r.Index].SortOrder = v; else m.Overlays.Items[r.Index].SortOrder = v; }
        private void SetAlpha(OverlayRef r, MapData m, float v) { if (r.IsAnimated) m.AnimatedOverlays.Items[r.Index].Alpha = v; else m.Overlays.Items[r.Index].Alpha = v; }

        /// <summary>
        /// Picks the first non-null of cover name, then texture path, then (for animated overlays)
        /// animation id. If all are null it falls back to a fixed placeholder.
        /// </summary>
        private string GetDisplayName(OverlayRef r, MapData m)
        {
            if (r.IsAnimated) { var o = m.AnimatedOverlays.Items[r.Index]; return o.CoverName ?? o.TexturePath ?? o.AnimationId ?? "anim"; }
            var s = m.Overlays.Items[r.Index]; return s.CoverName ?? s.TexturePath ?? "unnamed";
        }

        /// <summary>
        /// Checks that the index still falls inside the list named by the reference. Removals can
        /// leave a stored selection pointing past the end.
        /// </summary>
        private bool IsValidRef(OverlayRef r, MapData m)
        {
            return r.IsAnimated ? r.Index >= 0 && r.Index < m.AnimatedOverlays.Items.Count
                                : r.Index >= 0 && r.Index < m.Overlays.Items.Count;
        }

        // ════════════════════════════════════════════════════════════════
        // Data Loading
        // ════════════════════════════════════════════════════════════════

        private void LoadCoversets()
        {
            // Both lists are cleared first, so with no map loaded the tab shows nothing.
            _coversetIds.Clear();
            _coverNames.Clear();

            var mapData = _mapLoader.CurrentMap;
            if (mapData == null) return;

            // Keeps only the ids, in map order, so a position here matches the coverset index
            // expected by GetCoverInfo and the new overlays' CoversetIndex.
            foreach (var cs in mapData.Overlays.Coversets)
                _coversetIds.Add(cs.Id);

            // First load with coversets present: select the first coverset. For example, a map
            // with 3 coversets and index -1 becomes index 0.
            if (_coversetIds.Count > 0 && _selectedCoversetIndex < 0)
            {
                _selectedCoversetIndex = 0;
                LoadCoversForCurrentCoverset();
            }
            else if (_selectedCoversetIndex >= GetCurrentCoversetCount())
            {
                // This index is validated against the list of the current browse mode.
                _selectedCoversetIndex = GetCurrentCoversetCount() > 0 ? 0 : -1;
                // Loading the covers resets the cover selection and scroll to the top of the new
                // list.
                LoadCoversForCurrentCoverset();
            }
            else
            {
                // The index is still in range, so the same coverset stays selected.
                // LoadCoversForCurrentCoverset resets the cover selection and scroll, so both are
                // saved first and restored only if the saved cover index still fits the reloaded
                // list. For example, a kept cover 7 survives if the list now has at least 8 names.
                int keptCover = _selectedCoverIndex, keptScroll = _scrollOffset;
                LoadCoversForCurrentCoverset();
                // Restores the saved cover and scroll only when the saved cover index fits the
                // reloaded list.
                if (keptCover >= 0 && keptCover < _coverNames.Count) { _selectedCoverIndex = keptCover; _scrollOffset = keptScroll; }
            }
        }

        /// <summary>
        /// Builds the sorted list of global library coverset ids.
        /// </summary>
        private void LoadGlobalCoversets()
        {
            _globalCoversetIds.Clear();
            // With no global library the list stays empty, and All mode then shows "(none)".
            var lib = MapLoader.GlobalCoverLibrary;
            if (lib != null)
                _globalCoversetIds.AddRange(lib.CoversetIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds _coverNames for the selected coverset and selects the first name. Every call
        /// resets the scroll offset and cover selection, which is why callers that want to keep
        /// them save them first.
        /// </summary>
        private void LoadCoversForCurrentCoverset()
        {
            _coverNames.Clear();
            _scrollOffset = 0;
            _selectedCoverIndex = -1;

            // Map mode lists covers in their stored order. An index outside the map's coversets
            // leaves the list empty.
            if (_browseMode == BrowseMode.Map)
            {
                var mapData = _mapLoader.CurrentMap;
                if (mapData == null || _selectedCoversetIndex < 0 || _selectedCoversetIndex >= mapData.Overlays.Coversets.Count)
                    return;
                foreach (var cover in mapData.Overlays.Coversets[_selectedCoversetIndex].Covers)
                    _coverNames.Add(cover.Name);
            }
            else
            {
                // All mode resolves the selected id through the sorted global list and shows that
                // coverset's cover names, also sorted case-insensitively.
                if (_selectedCoversetIndex < 0 || _selectedCoversetIndex >= _globalCoversetIds.Count)
                    return;
                // The library may be absent, or may have no entry for the id; either way covers is
                // null and the list stays empty.
                var covers = MapLoader.GlobalCoverLibrary?.GetCovers(_globalCoversetIds[_selectedCoversetIndex]);
                if (covers != null)
                    foreach (var name in covers.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                        _coverNames.Add(name);
            }

            // Selects the first cover when any exist, so Add can place one without an explicit
            // pick.
            _selectedCoverIndex = _coverNames.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Returns the id of the selected coverset in the current mode, or null when the index is
        /// out of range or no map is loaded.
        /// </summary>
        private string? GetCurrentCoversetId()
        {
            if (_browseMode == BrowseMode.Map)
            {
                var mapData = _mapLoader.CurrentMap;
                if (mapData == null || _selectedCoversetIndex < 0 || _selectedCoversetIndex >= mapData.Overlays.Coversets.Count)
                    return null;
                return mapData.Overlays.Coversets[_selectedCoversetIndex].Id;
            }
            if (_selectedCoversetIndex < 0 || _selectedCoversetIndex >= _globalCoversetIds.Count)
                return null;
            return _globalCoversetIds[_selectedCoversetIndex];
        }

        /// <summary>
        /// Size of the coverset list for the current browse mode. It bounds the prev/next buttons
        /// and the "(n/total)" label.
        /// </summary>
        private int GetCurrentCoversetCount()
        {
            return _browseMode == BrowseMode.Map ? _coversetIds.Count : _globalCoversetIds.Count;
        }

        // ════════════════════════════════════════════════════════════════
        // Visual Resolution
        // ════════════════════════════════════════════════════════════════

        private struct OverlayVisual
        {
            /// <summary>
            /// Texture and source rectangle to draw, world position of the top-left corner, and
            /// whether to mirror horizontally.
            /// </summary>
            public Texture2D Texture;
            public Rectangle SourceRect;
            public Vector2 WorldPos;
            public bool FlipH;
        }

        /// <summary>
        /// Works out how a static overlay is drawn, from the first source it has: an explicit
        /// texture path, else a tile from one of the map's tilesets, else a named cover in a
        /// coverset. It returns null when the needed texture or cover entry cannot be found, and
        /// callers then skip the overlay.
        /// </summary>
        private OverlayVisual? GetStaticVisual(Overlay overlay, MapData mapData)
        {
            Texture2D? tex = null;
            Rectangle srcRect;

            // With a texture path, a source width or height of zero or less means the whole
            // texture in that direction. For example, SourceWidth 0 on a 64x32 texture gives a
            // 64-wide rectangle.
            if (!string.IsNullOrEmpty(overlay.TexturePath))
            {
                tex = _mapLoader.GetOverlayTexture(overlay.TexturePath);
                if (tex == null) return null;
                srcRect = new Rectangle(overlay.SourceX, overlay.SourceY,
                    overlay.SourceWidth > 0 ? overlay.SourceWidth : tex.Width,
                    overlay.SourceHeight > 0 ? overlay.SourceHeight : tex.Height);
            }
            else if (overlay.TileId >= 0 && overlay.TilesetIndex < mapData.Tilesets.Count)
            {
                // Maps the tile id to a page and packed index within that tileset.
                var tileset = mapData.Tilesets[overlay.TilesetIndex];
                if (!tileset.TryGetTileLocation(overlay.TileId, out var loc)) return null;
                // Paged tilesets keep one texture per page, and each page can have its own column
                // count. When no page texture exists for the tile's page, the single tileset
                // texture is used with the tileset-wide column count.
                var pageTextures = _mapLoader.GetTilesetPageTextures(overlay.TilesetIndex);
                int cols = tileset.Columns;
                if (pageTextures != null && loc.Page < pageTextures.Count)
                {
                    tex = pageTextures[loc.Page];
                    if (tileset.PageInfos != null && loc.Page < tileset.PageInfos.Count)
                        cols = tileset.PageInfos[loc.Page].Columns;
                }
                else
                { tex = _mapLoader.GetTilesetTexture(overlay.TilesetIndex); }
                if (tex == null) return null;
                // Turns the packed index into grid cells. For example, packed index 13 with 8
                // columns is column 5, row 1, so the source rectangle starts at 5 tile widths
                // across and 1 tile height down.
                int col = loc.PackedIndex % cols, row = loc.PackedIndex / cols;
                srcRect = new Rectangle(col * tileset.TileWidth, row * tileset.TileHeight, tileset.TileWidth, tileset.TileHeight);
            }
            else if (overlay.CoversetIndex >= 0 && !string.IsNullOrEmpty(overlay.CoverName))
            {
                // Cover overlays look up the cover's atlas page and rectangle by coverset index
                // and name. A missing cover or a page index beyond the loaded pages makes the
                // overlay undrawable.
                var ci = _mapLoader.GetCoverInfo(overlay.CoversetIndex, overlay.CoverName);
                if (ci == null) return null;
                var pages = _mapLoader.GetCoversetPageTextures(overlay.CoversetIndex);
                if (pages == null || ci.PageIndex >= pages.Count) return null;
                tex = pages[ci.PageIndex];
                srcRect = new Rectangle(ci.AtlasX, ci.AtlasY, ci.Width, ci.Height);
            }
            else return null;
            if (tex == null) return null;

            // Converts the tile position to world space, moves it back by the overlay's offsets
            // and down by 16. This must match what GetAnimatedVisual and the move ghost compute,
            // or outlines and hit tests would not line up.
            var worldPos = _mapRenderer.EntityToWorld(overlay.X, overlay.Y);
            worldPos.X -= overlay.OffsetX;
            worldPos.Y -= overlay.OffsetY;
            worldPos.Y += 16;

            return new OverlayVisual { Texture = tex, SourceRect = srcRect, WorldPos = worldPos, FlipH = overlay.FlipH };
        }

        /// <summary>
        /// Same as the static case for an animated overlay, except that it has no tileset source. A
        /// texture path uses the frame size (or the whole texture when it is zero) at the texture's
        /// top-left, and flipping is always off.
        /// </summary>
        private OverlayVisual? GetAnimatedVisual(AnimatedOverlay overlay)
        {
            Texture2D? tex = null;
            Rectangle srcRect;

            if (!string.IsNullOrEmpty(overlay.TexturePath))
            {
                tex = _mapLoader.GetOverlayTexture(overlay.TexturePath);
                if (tex == null) return null;
                // A zero or negative frame size falls back to the full texture size, as the static
                // source size does.
                int w = overlay.FrameWidth > 0 ? overlay.FrameWidth : tex.Width;
                int h = overlay.FrameHeight > 0 ? overlay.FrameHeight : tex.Height;
                srcRect = new Rectangle(0, 0, w, h);
            }
            else if (overlay.CoversetIndex >= 0 && !string.IsNullOrEmpty(overlay.CoverName))
            {
                var ci = _mapLoader.GetCoverInfo(overlay.CoversetIndex, overlay.CoverName);
                if (ci == null) return null;
                var pages = _mapLoader.GetCoversetPageTextures(overlay.CoversetIndex);
                if (pages == null || ci.PageIndex >= pages.Count) return null;
                tex = pages[ci.PageIndex];
                srcRect = new Rectangle(ci.AtlasX, ci.AtlasY, ci.Width, ci.Height);
            }
            else return null;
            if (tex == null) return null;

            // Uses the same position formula as the static overlays, so hit testing and outlines
            // treat both kinds alike.
            var worldPos = _mapRenderer.EntityToWorld(overlay.X, overlay.Y);
            worldPos.X -= overlay.OffsetX;
            worldPos.Y -= overlay.OffsetY;
            worldPos.Y += 16;
            return new OverlayVisual { Texture = tex, SourceRect = srcRect, WorldPos = worldPos, FlipH = false };
        }

        /// <summary>
        /// Resolves a reference of either kind to its visual, or null when the index is past the
        /// end of its list.
        /// </summary>
        private OverlayVisual? GetVisual(OverlayRef r, MapData mapData)
        {
            if (r.IsAnimated)
            {
                if (r.Index >= mapData.AnimatedOverlays.Items.Count) return null;
                return GetAnimatedVisual(mapData.AnimatedOverlays.Items[r.Index]);
            }
            if (r.Index >= mapData.Overlays.Items.Count) return null;
            return GetStaticVisual(mapData.Overlays.Items[r.Index], mapData);
        }

        /// <summary>
        /// Projects the visual into native screen pixels, scaling the source size by zoom. For
        /// example, a 32x48 source at zoom 2 becomes a 64x96 rectangle at the projected corner.
        /// </summary>
        private Rectangle MakeScreenRect(OverlayVisual v)
        {
            var sp = _mapRenderer.WorldToScreenNative(v.WorldPos);
            float z = _mapRenderer.Zoom;
            return new Rectangle((int)sp.X, (int)sp.Y, (int)(v.SourceRect.Width * z), (int)(v.SourceRect.Height * z));
        }

        // ════════════════════════════════════════════════════════════════
        // HIT TEST — Smallest Area Wins
        // ════════════════════════════════════════════════════════════════

        private OverlayRef? HitTestOverlays(Point screenPos)
        {
            // Returns the overlay under a screen point. When several overlap, the one with the
            // smallest on-screen area wins, so a small cover on top of a large one can still be
            // picked.
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null) return null;

            // Start at int.MaxValue so the first hit always becomes the best.
            OverlayRef? best = null;
            int bestArea = int.MaxValue;

            // 1. Animated
            for (int i = 0; i < mapData.AnimatedOverlays.Items.Count; i++)
            {
                // Animated overlays are scanned first. Because the comparison is strict, an
                // animated overlay keeps the pick over a static one of exactly the same area.
                var visual = GetAnimatedVisual(mapData.AnimatedOverlays.Items[i]);
                if (visual == null) continue;
                var r = MakeScreenRect(visual.Value);
                if (r.Contains(screenPos))
                {
                    int area = r.Width * r.Height;
                    // Only a strictly smaller area replaces the current pick, so among equal areas
                    // the lowest index in this list stays.
                    if (area < bestArea)
                    {
                        bestArea = area;
                        best = new OverlayRef { Index = i, IsAnimated = true };
                    }
                }
            }

            // 2. Static — on equal area the earlier hit is kept
            for (int i = 0; i < mapData.Overlays.Items.Count; i++)
            {
                // Overlays whose textures cannot be resolved are never hit.
                var visual = GetStaticVisual(mapData.Overlays.Items[i], mapData);
                if (visual == null) continue;
                var r = MakeScreenRect(visual.Value);
                if (r.Contains(screenPos))
                {
                    int area = r.Width * r.Height;
                    if (area < bestArea)
                    {
                        bestArea = area;
                        best = new OverlayRef { Index = i, IsAnimated = false };
                    }
                }
            }

            // Null when nothing lies under the point or no map is loaded.
            return best;
        }

        // ════════════════════════════════════════════════════════════════
        // Update
        // ════════════════════════════════════════════════════════════════

        public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
            ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition, Rectangle contentRect)
        {
            // Keeps the hovered tile for DrawWorldOverlay, which needs it to place the move ghost.
            _hoveredEntityX = hoveredEntityX; _hoveredEntityY = hoveredEntityY; _hasHoveredPos = hasHoveredPosition;
            var mousePos = new Point(mouseState.X, mouseState.Y);
            // leftClicked is true only on the frame the button goes down; leftDown holds for as
            // long as it stays down.
            bool leftClicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
            bool leftDown = mouseState.LeftButton == ButtonState.Pressed;

            // World hover is tested only when the cursor is outside the panel and over a valid map
            // position, so overlays under the panel are not highlighted.
            _worldHoveredOverlay = !contentRect.Contains(mousePos) && hasHoveredPosition ? HitTestOverlays(mousePos) : null;

            // Delete acts once per key press, because the previous keyboard state must show the
            // key up.
            if (keyState.IsKeyDown(Keys.Delete) && !_previousKeyState.IsKeyDown(Keys.Delete))
                DeleteSelectedOverlay();

            // Panel controls respond only while the cursor is inside the tab's content area.
            if (contentRect.Contains(mousePos))
                HandlePanelInput(mouseState, keyState, mousePos, leftClicked, leftDown, contentRect);

            // Slider dragging is handled outside the panel check, so a drag that started in the
            // panel keeps following the mouse when the cursor leaves it.
            HandleSliderDrags(mouseState, mousePos, leftClicked, leftDown);
            // Runs after every edit of this frame so a single re-sort request covers them all.
            CheckPropertyChanges();

            // Saved last. Edge detection and the click handlers' hit tests both rely on these
            // values.
            _previousMouseState = mouseState;
            _previousKeyState = keyState;
        }

        /// <summary>
        /// Handles the panel controls in a fixed order: list scrolling, scrollbar drag, list hover
        /// and pick, browse-mode buttons, coverset prev/next, then the flip and below toggles.
        /// Every hit test uses rectangles from the previous Draw.
        /// </summary>
        private void HandlePanelInput(MouseState mouseState, KeyboardState keyState, Point mousePos,
            bool leftClicked, bool leftDown, Rectangle contentRect)
        {
            // One wheel notch is 120 units. Subtracting the new value from the old one turns
            // scrolling the wheel toward the user into a positive step that moves the list down.
            int scrollDelta = (_previousMouseState.ScrollWheelValue - mouseState.ScrollWheelValue) / 120;
            if (_listRect.Contains(mousePos) || _scrollbarRect.Contains(mousePos))
            {
                // Number of whole rows that fit in the list. The offset is clamped so the last row
                // can reach the bottom but never goes past it. For example, 40 names with 10
                // visible allow offsets 0 to 30.
                int vis = _listRect.Height / ItemHeight;
                _scrollOffset = Math.Clamp(_scrollOffset + scrollDelta, 0, Math.Max(0, _coverNames.Count - vis));
            }

            // A click on the scrollbar starts a drag and records the start position. The drag
            // continues until the button is released, even outside the bar.
            if (leftClicked && _scrollbarRect.Contains(mousePos)) { _isDraggingScrollbar = true; _scrollDragStartY = mousePos.Y; _scrollDragStartOffset = _scrollOffset; }
            if (_isDraggingScrollbar)
            {
                // Converts the drag distance into rows in proportion to the list height. For
                // example, a 50-pixel drag on a 200-pixel list with 40 names moves 0.25 x 40 = 10
                // rows from the start offset, then clamps as for the wheel.
                if (leftDown)
                { float d = (float)(mousePos.Y - _scrollDragStartY) / Math.Max(1, _listRect.Height); _scrollOffset = Math.Clamp(_scrollDragStartOffset + (int)(d * _coverNames.Count), 0, Math.Max(0, _coverNames.Count - _listRect.Height / ItemHeight)); }
                else _isDraggingScrollbar = false;
            }

            // Hover state is recomputed from scratch on each panel update.
            _hoveredListItem = -1;
            _thumbnailHoverIndex = -1;
            if (_listRect.Contains(mousePos))
            {
                // Turns the cursor's Y into a list index. For example, 45 pixels below the list
                // top with 20-pixel rows is row 2, plus the scroll offset.
                int idx = _scrollOffset + (mousePos.Y - _listRect.Y) / ItemHeight;
                if (idx >= 0 && idx < _coverNames.Count)
                {
                    _hoveredListItem = idx;
                    _thumbnailHoverIndex = idx;
                    // Clicking a row selects that cover for the Add tool and also shows its
                    // thumbnail preview.
                    if (leftClicked) _selectedCoverIndex = idx;
                }
            }

            _mapBtnHovered = _mapBtnRect.Contains(mousePos);
            _allBtnHovered = _allBtnRect.Contains(mousePos);
            if (leftClicked)
            {
                // Switching browse mode jumps to the first coverset of the new list, or -1 if it
                // is empty, and reloads its covers. Clicking the mode that is already active does
                // nothing.
                if (_mapBtnHovered && _browseMode != BrowseMode.Map) { _browseMode = BrowseMode.Map; _selectedCoversetIndex = _coversetIds.Count > 0 ? 0 : -1; LoadCoversForCurrentCoverset(); }
                else if (_allBtnHovered && _browseMode != BrowseMode.All) { _browseMode = BrowseMode.All; _selectedCoversetIndex = _globalCoversetIds.Count > 0 ? 0 : -1; LoadCoversForCurrentCoverset(); }
            }

            _prevBtnHovered = _prevBtnRect.Contains(mousePos);
            _nextBtnHovered = _nextBtnRect.Contains(mousePos);
            if (leftClicked)
            {
                // Prev and next step one coverset at a time and stop at either end of the current
                // list, with no wrap-around.
                int totalCs = GetCurrentCoversetCount();
                if (_prevBtnHovered && _selectedCoversetIndex > 0) { _selectedCoversetIndex--; LoadCoversForCurrentCoverset(); }
                else if (_nextBtnHovered && _selectedCoversetIndex < totalCs - 1) { _selectedCoversetIndex++; LoadCoversForCurrentCoverset(); }
            }

            _flipHHovered = _flipHRect.Contains(mousePos);
            _belowEntHovered = _belowEntRect.Contains(mousePos);
            // The FlipH and Below toggles only apply to static overlays. Clicks on them are
            // ignored while an animated overlay is selected.
            if (leftClicked && _selectedOverlay != null && !_selectedOverlay.Value.IsAnimated)
            {
                var mapData = _mapLoader.CurrentMap;
                if (mapData != null && IsValidRef(_selectedOverlay.Value, mapData))
                {
                    var o = mapData.Overlays.Items[_selectedOverlay.Value.Index];
                    // Flipping or moving an overlay below the entities changes how it is drawn, so
                    // the renderer is asked to rebuild its overlay order at once.
                    if (_flipHHovered) { o.FlipH = !o.FlipH; _mapRenderer.InvalidateOverlaySort(); }
                    else if (_belowEntHovered) { o.BelowEntities = !o.BelowEntities; _mapRenderer.InvalidateOverlaySort(); }
                }
            }
        }

        /// <summary>
        /// Applies slider drags and minus/plus clicks to the selected overlay. It does nothing when
        /// no valid overlay is selected.
        /// </summary>
        private void HandleSliderDrags(MouseState mouseState, Point mousePos, bool leftClicked, bool leftDown)
        {
            if (_selectedOverlay == null) return;
            var r = _selectedOverlay.Value;
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null || !IsValidRef(r, mapData)) return;

            // While the button is held, any slider under the cursor, or already being dragged,
            // takes the cursor's relative X clamped to 0 to 1. Releasing the button ends every
            // drag.
            if (leftDown)
            {
                for (int i = 0; i < SliderCount; i++)
                {
                    if (_sliderRects[i].Contains(mousePos) || _isDraggingSlider[i])
                    {
                        _isDraggingSlider[i] = true;
                        // Position along the track. Math.Max(1, ...) avoids dividing by zero
                        // before Draw has given the slider a width.
                        float rel = Math.Clamp((float)(mousePos.X - _sliderRects[i].X) / Math.Max(1, _sliderRects[i].Width), 0f, 1f);
                        switch (i)
                        {
                            // Offsets map 0 to 1 onto -1024 to +1024. For example, rel 0.75 gives
                            // (0.25) x 2048 = 512.
                            case 0: SetOffsetX(r, mapData, (int)MathF.Round((rel - 0.5f) * OffsetRange)); break;
                            case 1: SetOffsetY(r, mapData, (int)MathF.Round((rel - 0.5f) * OffsetRange)); break;
                            // Sort maps 0 to 1 onto -100 to 100. For example, rel 0.25 gives 0.25
                            // x 200 - 100 = -50.
                            case 2: SetSortOrder(r, mapData, (int)MathF.Round(rel * (SortMax - SortMin) + SortMin)); break;
                            // Alpha takes the relative position directly, so a drag covers the
                            // range 0 to 1.
                            case 3: SetAlpha(r, mapData, rel); break;
                        }
                    }
                }
            }
            else { for (int i = 0; i < SliderCount; i++) _isDraggingSlider[i] = false; }

            // The minus and plus buttons act once per click. Offsets step by 1 with no clamp, sort
            // steps by 1 within -100 to 100, and alpha steps by 0.05 within 0 to 1.
            if (leftClicked)
            {
                for (int i = 0; i < SliderCount; i++)
                {
                    // Each slider's minus button lowers its property by one step.
                    if (_minusRects[i].Contains(mousePos))
                        switch (i) { case 0: SetOffsetX(r, mapData, GetOffsetX(r, mapData) - 1); break; case 1: SetOffsetY(r, mapData, GetOffsetY(r, mapData) - 1); break; case 2: SetSortOrder(r, mapData, Math.Max(SortMin, GetSortOrder(r, mapData) - 1)); break; case 3: SetAlpha(r, mapData, Math.Max(0f, GetAlpha(r, mapData) - 0.05f)); break; }
                    // Each slider's plus button raises its property by one step.
                    if (_plusRects[i].Contains(mousePos))
                        switch (i) { case 0: SetOffsetX(r, mapData, GetOffsetX(r, mapData) + 1); break; case 1: SetOffsetY(r, mapData, GetOffsetY(r, mapData) + 1); break; case 2: SetSortOrder(r, mapData, Math.Min(SortMax, GetSortOrder(r, mapData) + 1)); break; case 3: SetAlpha(r, mapData, Math.Min(1f, GetAlpha(r, mapData) + 0.05f)); break; }
                }
            }
        }

        /// <summary>
        /// Compares the selected overlay's drawn properties with the last snapshot. On any
        /// difference it requests one re-sort and takes a new snapshot, so edits made by sliders,
        /// buttons or other code are all noticed.
        /// </summary>
        private void CheckPropertyChanges()
        {
            if (_selectedOverlay == null) return;
            var r = _selectedOverlay.Value;
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null || !IsValidRef(r, mapData)) return;

            int ox = GetOffsetX(r, mapData), oy = GetOffsetY(r, mapData);
            int so = GetSortOrder(r, mapData);
            float a = GetAlpha(r, mapData);
            bool fh = GetFlipH(r, mapData), be = GetBelowEnt(r, mapData);

            // Alpha counts as changed only beyond a 0.001 tolerance, so float rounding alone does
            // not trigger a re-sort.
            if (ox != _prevOffsetX || oy != _prevOffsetY || so != _prevSortOrder || MathF.Abs(a - _prevAlpha) > 0.001f || fh != _prevFlipH || be != _prevBelowEnt)
            {
                _mapRenderer.InvalidateOverlaySort();
                _prevOffsetX = ox; _prevOffsetY = oy; _prevSortOrder = so;
                _prevAlpha = a; _prevFlipH = fh; _prevBelowEnt = be;
            }
        }

        // ════════════════════════════════════════════════════════════════
        // Map Click / Actions
        // ════════════════════════════════════════════════════════════════

        public void OnMapClick(int entityX, int entityY, ToolType tool)
        {
            // Sends a world click to the handler for the active tool. With no map loaded, clicks
            // are ignored.
            if (_mapLoader.CurrentMap == null) return;
            switch (tool)
            {
                case ToolType.Add: AddOverlay(entityX, entityY); break;
                case ToolType.Remove: RemoveOverlayAtScreen(); break;
                case ToolType.Select: SelectOverlayAtScreen(); break;
                case ToolType.Move: HandleMoveTool(entityX, entityY); break;
            }
        }

        /// <summary>
        /// A right click first cancels a pending move. Only when no move is pending does it remove
        /// the overlay under the cursor.
        /// </summary>
        public void OnMapRightClick(int entityX, int entityY)
        {
            if (_isMovePending) { _isMovePending = false; return; }
            RemoveOverlayAtScreen();
        }

        /// <summary>
        /// Places the selected cover as a new static overlay at the clicked tile. In All mode the
        /// coverset is first brought into the map, so the overlay can refer to it by map index.
        /// </summary>
        private void AddOverlay(int entityX, int entityY)
        {
            var mapData = _mapLoader.CurrentMap;
            // Needs a map and a selected cover; otherwise the click is ignored.
            if (mapData == null || _selectedCoverIndex < 0 || _selectedCoverIndex >= _coverNames.Count) return;
            string coverName = _coverNames[_selectedCoverIndex];

            int csIdx;
            // In Map mode the browse index already is the map's coverset index.
            if (_browseMode == BrowseMode.Map)
                csIdx = _selectedCoversetIndex;
            else
            {
                var coversetId = GetCurrentCoversetId();
                if (coversetId == null) return;
                // Returns the map index of the library coverset, possibly newly added. A negative
                // result means it could not be added, and nothing is placed.
                csIdx = _mapLoader.AddCoversetFromLibrary(coversetId);
                if (csIdx < 0)
                {
                    DebugConsole.Instance.Log($"Failed to add coverset: {coversetId}");
                    return;
                }
                // Refreshes the map's coverset list after the copy. The cover name was read before
                // this, and the cover selection and scroll are kept when still in range.
                LoadCoversets();
            }

            // New overlays are fully opaque with a white tint and zero offsets and sort order, and
            // are always static.
            mapData.Overlays.Items.Add(new Overlay
            {
                X = entityX, Y = entityY,
                CoversetIndex = csIdx, CoverName = coverName,
                Alpha = 1f, Color = 0xFFFFFFFF
            });
            _mapRenderer.InvalidateOverlaySort();
            DebugConsole.Instance.Log($"Added cover: {coverName} at ({entityX}, {entityY})");
        }

        private void RemoveOverlayAtScreen()
        {
            // Hit-tests at the mouse position recorded by the most recent Update.
            var hit = HitTestOverlays(new Point(_previousMouseState.X, _previousMouseState.Y));
            if (hit == null) return;
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null) return;

            var r = hit.Value;
            string name = GetDisplayName(r, mapData);
            // Removing shifts every later item of the same list down by one, which is why the
            // selection is adjusted below.
            if (r.IsAnimated) mapData.AnimatedOverlays.Items.RemoveAt(r.Index);
            else mapData.Overlays.Items.RemoveAt(r.Index);
            _mapRenderer.InvalidateOverlaySort();
            DebugConsole.Instance.Log("Removed cover: " + name);

            // Keeps the selection pointing at the same overlay after the removal. For example,
            // removing static item 3 turns a selected static item 5 into 4 and clears a selected
            // item 3. A selection in the other list is untouched.
            if (_selectedOverlay != null)
            {
                var sel = _selectedOverlay.Value;
                // Only a selection in the same list as the removed item is affected.
                if (sel.IsAnimated == r.IsAnimated)
                {
                    if (sel.Index == r.Index) _selectedOverlay = null;
                    else if (sel.Index > r.Index) _selectedOverlay = new OverlayRef { Index = sel.Index - 1, IsAnimated = sel.IsAnimated };
                }
            }
        }

        /// <summary>
        /// Selects the overlay under the last recorded mouse position, or clears the selection when
        /// there is none.
        /// </summary>
        private void SelectOverlayAtScreen()
        {
            var hit = HitTestOverlays(new Point(_previousMouseState.X, _previousMouseState.Y));
            // Snapshotting the new selection's properties keeps CheckPropertyChanges from treating
            // the switch itself as an edit.
            if (hit != null) { _selectedOverlay = hit.Value; _isMovePending = false; SnapshotProperties(hit.Value); }
            else _selectedOverlay = null;
        }

        /// <summary>
        /// Records the current drawn properties of r as the baseline for change detection.
        /// </summary>
        private void SnapshotProperties(OverlayRef r)
        {
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null || !IsValidRef(r, mapData)) return;
            _prevOffsetX = GetOffsetX(r, mapData); _prevOffsetY = GetOffsetY(r, mapData);
            _prevSortOrder = GetSortOrder(r, mapData); _prevAlpha = GetAlpha(r, mapData);
            _prevFlipH = GetFlipH(r, mapData); _prevBelowEnt = GetBelowEnt(r, mapData);
        }

        /// <summary>
        /// Two-click move. The first click selects the overlay under the cursor and arms the move.
        /// The second click writes the clicked tile into its X and Y and disarms. A click with a
        /// selection but no armed move reselects under the cursor and arms again.
        /// </summary>
        private void HandleMoveTool(int entityX, int entityY)
        {
            // A click that hits nothing leaves the move unarmed.
            if (_selectedOverlay == null) { SelectOverlayAtScreen(); if (_selectedOverlay != null) _isMovePending = true; return; }
            // The move target is the selected overlay, even if another overlay lies under the
            // second click.
            if (_isMovePending)
            {
                var mapData = _mapLoader.CurrentMap;
                var r = _selectedOverlay.Value;
                if (mapData != null && IsValidRef(r, mapData))
                {
                    // Only the tile position changes; offsets are kept, so the sprite keeps its
                    // shift relative to the tile.
                    SetX(r, mapData, entityX); SetY(r, mapData, entityY);
                    _mapRenderer.InvalidateOverlaySort();
                    DebugConsole.Instance.Log($"Moved cover to ({entityX}, {entityY})");
                }
                _isMovePending = false;
            }
            else { SelectOverlayAtScreen(); if (_selectedOverlay != null) _isMovePending = true; }
        }

        /// <summary>
        /// Deletes the selected overlay, bound to the Delete key. It clears the selection and any
        /// pending move, since the index no longer names this overlay.
        /// </summary>
        private void DeleteSelectedOverlay()
        {
            if (_selectedOverlay == null) return;
            var r = _selectedOverlay.Value;
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null || !IsValidRef(r, mapData)) return;
            string name = GetDisplayName(r, mapData);
            if (r.IsAnimated) mapData.AnimatedOverlays.Items.RemoveAt(r.Index);
            else mapData.Overlays.Items.RemoveAt(r.Index);
            _mapRenderer.InvalidateOverlaySort();
            DebugConsole.Instance.Log("Deleted cover: " + name);
            // Clearing both stops the move ghost and the property panel from using the removed
            // index.
            _selectedOverlay = null; _isMovePending = false;
        }

        // ════════════════════════════════════════════════════════════════
        // Draw
        // ════════════════════════════════════════════════════════════════

        public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
        {
            // Lays out and draws the panel top to bottom. It also stores every control rectangle,
            // which the next Update hit-tests.
            var font = fontSystem.GetFont(12f);
            var smallFont = fontSystem.GetFont(11f);

            // Row 0: Browse mode
            int y = contentRect.Y;
            int x = contentRect.X;
            int w = contentRect.Width;
            // Two buttons share the width with a 6-pixel gap. For example, w 200 gives two 97-wide
            // buttons, the second starting at x + 103.
            int halfW = (w - 6) / 2;
            _mapBtnRect = new Rectangle(x, y, halfW, 20);
            _allBtnRect = new Rectangle(x + halfW + 6, y, halfW, 20);
            DrawRect(spriteBatch, pixel, _mapBtnRect, _browseMode == BrowseMode.Map ? ButtonActiveBg : _mapBtnHovered ? ButtonHoverBg : ButtonBg);
            DrawRect(spriteBatch, pixel, _allBtnRect, _browseMode == BrowseMode.All ? ButtonActiveBg : _allBtnHovered ? ButtonHoverBg : ButtonBg);
            DrawCenteredText(spriteBatch, smallFont, "Map", _mapBtnRect, _browseMode == BrowseMode.Map ? Color.White : LabelColor);
            DrawCenteredText(spriteBatch, smallFont, "All", _allBtnRect, _browseMode == BrowseMode.All ? Color.White : LabelColor);

            // Row 1: Coverset selector
            y += 24;
            int prevBtnW = 22;
            // The prev and next buttons sit at the two ends of the row, with the coverset label
            // drawn between them.
            _prevBtnRect = new Rectangle(x, y, prevBtnW, 18);
            _nextBtnRect = new Rectangle(x + w - prevBtnW, y, prevBtnW, 18);
            DrawRect(spriteBatch, pixel, _prevBtnRect, _prevBtnHovered ? ButtonHoverBg : ButtonBg);
            DrawRect(spriteBatch, pixel, _nextBtnRect, _nextBtnHovered ? ButtonHoverBg : ButtonBg);
            DrawCenteredText(spriteBatch, smallFont, "<", _prevBtnRect, LabelColor);
            DrawCenteredText(spriteBatch, smallFont, ">", _nextBtnRect, LabelColor);

            int totalCovereds = GetCurrentCoversetCount();
            string csText;
            // Shows the id truncated to 24 characters and a one-based position. For example, index
            // 2 of 5 reads "(3/5)".
            if (totalCovereds > 0 && _selectedCoversetIndex >= 0)
                csText = $"{TruncateStr(GetCurrentCoversetId() ?? "?", 24)} ({_selectedCoversetIndex + 1}/{totalCovereds})";
            else
                csText = "(none)";
            smallFont.DrawText(spriteBatch, csText, new Vector2(x + prevBtnW + 4, _prevBtnRect.Y + 2), ValueColor);

            // Row 2: Covers list label
            y += 22;
            font.DrawText(spriteBatch, $"Covers ({_coverNames.Count}):", new Vector2(x, y), LabelColor);
            y += 18;

            // Space left below the label. The property area reserves 180 pixels with a selection
            // or 60 without, plus 80 while a thumbnail is shown. The list gets the rest, but never
            // less than 60 pixels.
            int remainH = contentRect.Height - (y - contentRect.Y);
            int propsH = _selectedOverlay != null ? 180 : 60;
            if (_thumbnailHoverIndex >= 0) propsH += 80;
            int listH = Math.Max(60, remainH - propsH);

            // The list and scrollbar share the row width, with a 2-pixel gap between them.
            _listRect = new Rectangle(x, y, w - ScrollbarWidth - 2, listH);
            _scrollbarRect = new Rectangle(x + w - ScrollbarWidth, y, ScrollbarWidth, listH);
            DrawRect(spriteBatch, pixel, _listRect, ItemBg);
            int visCount = _listRect.Height / ItemHeight;
            // Draws only the rows that fit, starting at the scroll offset and stopping at the last
            // name.
            for (int i = 0; i < visCount && (_scrollOffset + i) < _coverNames.Count; i++)
            {
                int idx = _scrollOffset + i;
                var itemRect = new Rectangle(_listRect.X, _listRect.Y + i * ItemHeight, _listRect.Width, ItemHeight);
                // Selected rows take priority over hovered rows when choosing the background.
                DrawRect(spriteBatch, pixel, itemRect, idx == _selectedCoverIndex ? ItemSelectedBg : idx == _hoveredListItem ? ItemHoverBg : ItemBg);
                smallFont.DrawText(spriteBatch, TruncateStr(_coverNames[idx], 30), new Vector2(itemRect.X + 5, itemRect.Y + (ItemHeight - smallFont.LineHeight) / 2), LabelColor);
            }

            DrawRect(spriteBatch, pixel, _scrollbarRect, ScrollbarBg);
            // The scrollbar thumb is drawn only when there are more names than visible rows.
            if (_coverNames.Count > visCount)
            {
                // The thumb's height follows the share of rows shown, but is at least one row
                // high. For example, 10 of 40 rows on a 200-pixel bar gives a 50-pixel thumb.
                float ratio = (float)visCount / _coverNames.Count;
                int threshW = Math.Max(ItemHeight, (int)(_scrollbarRect.Height * ratio));
                float scrollRatio = (float)_scrollOffset / Math.Max(1, _coverNames.Count - visCount);
                // The thumb moves along the free track in proportion to the scroll position. For
                // example, offset 15 of a maximum 30 puts it (200 - 50) x 0.5 = 75 pixels down.
                int threshY = _scrollbarRect.Y + (int)((_scrollbarRect.Height - threshW) * scrollRatio);
                DrawRect(spriteBatch, pixel, new Rectangle(_scrollbarRect.X + 1, threshY, _scrollbarRect.Width - 2, threshW), ScrollbarThumb);
            }

            // Moves below the list and a 4-pixel gap to draw the preview and property rows.
            y += listH + 4;

            // Thumbnail
            if (_thumbnailHoverIndex >= 0 && _thumbnailHoverIndex < _coverNames.Count)
                DrawThumbnailPreview(spriteBatch, pixel, smallFont, x, ref y, w);

            // Properties
            if (_selectedOverlay != null)
                DrawSelectedProperties(spriteBatch, pixel, font, smallFont, x, ref y, w);
            else
                smallFont.DrawText(spriteBatch, _isMovePending ? "Click to place moved cover" : "Click map to place/select covers", new Vector2(x, y), DimColor);
        }

        /// <summary>
        /// Draws the hovered cover scaled to fit 70x70 and its size, then moves y below it. It
        /// draws nothing when the cover or its atlas page cannot be found.
        /// </summary>
        private void DrawThumbnailPreview(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, ref int y, int w)
        {
            var coversetId = GetCurrentCoversetId();
            if (coversetId == null) return;
            string name = _coverNames[_thumbnailHoverIndex];
            CoverInfo? cover = null;
            List<Texture2D>? pages = null;

            // Map mode looks up the cover by the map's coverset index. All mode looks it up in the
            // global library by id and gets the pages by id.
            if (_browseMode == BrowseMode.Map)
            {
                cover = _mapLoader.GetCoverInfo(_selectedCoversetIndex, name);
                pages = _mapLoader.GetCoversetPageTextures(_selectedCoversetIndex);
            }
            else
            {
                var lib = MapLoader.GlobalCoverLibrary;
                // The cover is shown only when the library has an entry for this id and name.
                if (lib != null && lib.TryGetCover(coversetId, name, out var loc))
                {
                    cover = loc.CoverInfo;
                    pages = _mapLoader.GetCoversetPageTextures(coversetId);
                }
            }

            // Stops when the cover or its atlas page is missing, leaving y unchanged.
            if (cover == null || pages == null || cover.PageIndex >= pages.Count) return;
            var tex = pages[cover.PageIndex];
            var srcRect = new Rectangle(cover.AtlasX, cover.AtlasY, cover.Width, cover.Height);
            // Scales down only, never up. For example, a 140x35 cover gets scale 0.5 and draws at
            // 70x17, while a 32x32 cover stays at full size.
            float scale = Math.Min(1f, 70f / cover.Width);
            scale = Math.Min(scale, 70f / cover.Height);
            int previewW = (int)(cover.Width * scale), previewH = (int)(cover.Height * scale);
            // The preview is centred across the panel width.
            spriteBatch.Draw(tex, new Rectangle(x + (w - previewW) / 2, y, previewW, previewH), srcRect, Color.White);
            y += previewH + 4;
            font.DrawText(spriteBatch, $"{cover.Width}x{cover.Height}", new Vector2(x, y), DimColor);
            y += 14;
        }

        /// <summary>
        /// Draws the selected overlay's name, tile position, four property sliders and the FlipH
        /// and Below toggles, moving y past each row.
        /// </summary>
        private void DrawSelectedProperties(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, SpriteFontBase smallFont, int x, ref int y, int w)
        {
            var mapData = _mapLoader.CurrentMap;
            var r = _selectedOverlay!.Value;
            // A stale selection found while drawing is cleared here, which also stops later edits
            // from using it.
            if (mapData == null || !IsValidRef(r, mapData)) { _selectedOverlay = null; return; }

            // "[A] " marks an animated overlay.
            string prefix = r.IsAnimated ? "[A] " : "";
            font.DrawText(spriteBatch, "Sel: " + prefix + TruncateStr(GetDisplayName(r, mapData), 24), new Vector2(x, y), ValueColor);
            y += 15;
            smallFont.DrawText(spriteBatch, $"Pos: ({GetX(r, mapData)}, {GetY(r, mapData)})", new Vector2(x, y), DimColor);
            y += 14;

            // The slider index passed here must match the switch cases in HandleSliderDrags: 0
            // OffsetX, 1 OffsetY, 2 Sort, 3 Alpha.
            DrawPropertySlider(spriteBatch, pixel, smallFont, x, ref y, w, "OfsX", GetOffsetX(r, mapData), 0, OffsetRange);
            DrawPropertySlider(spriteBatch, pixel, smallFont, x, ref y, w, "OfsY", GetOffsetY(r, mapData), 1, OffsetRange);
            DrawPropertySlider(spriteBatch, pixel, smallFont, x, ref y, w, "Sort", GetSortOrder(r, mapData), 2, SortMax - SortMin, isSortOrder: true);
            DrawPropertySlider(spriteBatch, pixel, smallFont, x, ref y, w, "Alpha", GetAlpha(r, mapData), 3, 1f, isFloat: true);

            int halfW = (w - 6) / 2;
            _flipHRect = new Rectangle(x, y, halfW, 18);
            _belowEntRect = new Rectangle(x + halfW + 6, y, halfW, 18);
            bool fh = GetFlipH(r, mapData), be = GetBelowEnt(r, mapData);
            // An active toggle is highlighted whatever the overlay kind. Hover highlight and
            // normal label colour appear only for static overlays; animated overlays get dimmed
            // labels, since those toggles cannot change for them.
            bool isStatic = !r.IsAnimated;
            DrawRect(spriteBatch, pixel, _flipHRect, fh ? ButtonActiveBg : (isStatic && _flipHHovered) ? ButtonHoverBg : ButtonBg);
            DrawRect(spriteBatch, pixel, _belowEntRect, be ? ButtonActiveBg : (isStatic && _belowEntHovered) ? ButtonHoverBg : ButtonBg);
            DrawCenteredText(spriteBatch, smallFont, "FlipH", _flipHRect, fh ? Color.White : isStatic ? LabelColor : DimColor);
            DrawCenteredText(spriteBatch, smallFont, "Below", _belowEntRect, be ? Color.White : isStatic ? LabelColor : DimColor);
            y += 22;
        }

        /// <summary>
        /// Draws a label with the value, then a row of minus button, track and plus button. It
        /// stores the three rectangles under idx for HandleSliderDrags.
        /// </summary>
        private void DrawPropertySlider(SpriteBatch spriteBatch, Texture2D pixel, SpriteFontBase font, int x, ref int y, int w, string label, float value, int idx, float range, bool isSortOrder = false, bool isFloat = false)
        {
            int sh = 12; float half = range / 2f;
            font.DrawText(spriteBatch, isFloat ? $"{label}: {value:F2}" : $"{label}: {(int)value}", new Vector2(x, y), LabelColor);
            y += 13;
            int sliderX = x + BtnW, sliderW = w - BtnW * 2;
            _minusRects[idx] = new Rectangle(x, y, BtnW, sh); DrawRect(spriteBatch, pixel, _minusRects[idx], ButtonBg); DrawCenteredText(spriteBatch, font, "-", _minusRects[idx], LabelColor);
            // Normalises the value to the track. Alpha is used as is. Sort maps -100 to 100 onto 0
            // to 1, so -50 gives 0.25. Offsets add half the range, so 512 gives (512 + 1024) /
            // 2048 = 0.75.
            float normalized = isFloat ? Math.Clamp(value, 0f, 1f) : isSortOrder ? Math.Clamp((value - SortMin) / (SortMax - SortMin), 0f, 1f) : Math.Clamp((value + half) / range, 0f, 1f);
            _sliderRects[idx] = new Rectangle(sliderX, y, sliderW, sh);
            DrawSlider(spriteBatch, pixel, _sliderRects[idx], normalized);
            // The plus button starts where the track ends, at the row's right edge.
            int plusX = sliderX + sliderW;
            _plusRects[idx] = new Rectangle(plusX, y, BtnW, sh); DrawRect(spriteBatch, pixel, _plusRects[idx], ButtonBg); DrawCenteredText(spriteBatch, font, "+", _plusRects[idx], LabelColor);
            y += sh + 4;
        }

        // ════════════════════════════════════════════════════════════════
        // World Overlay
        // ════════════════════════════════════════════════════════════════

        public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
        {
            // Outlines every resolvable overlay in the world view in its state colour. While a
            // move is pending, it also draws a thicker ghost of the selected overlay at the
            // hovered tile.
            if (_pixel == null) return;
            var mapData = _mapLoader.CurrentMap;
            if (mapData == null) return;
            // Outlines scale with the map zoom, so they match the sprites drawn by the renderer.
            float zoom = mapRenderer.Zoom;

            // Static covers
            for (int i = 0; i < mapData.Overlays.Items.Count; i++)
            {
                // A reference is built for each item so its outline colour can be compared with
                // the selection and hover.
                var r = new OverlayRef { Index = i, IsAnimated = false };
                var visual = GetStaticVisual(mapData.Overlays.Items[i], mapData);
                if (visual != null) DrawPixelOutline(spriteBatch, visual.Value, mapRenderer, GetOutlineColor(r), zoom);
            }
            // Animated covers
            for (int i = 0; i < mapData.AnimatedOverlays.Items.Count; i++)
            {
                var r = new OverlayRef { Index = i, IsAnimated = true };
                var visual = GetAnimatedVisual(mapData.AnimatedOverlays.Items[i]);
                if (visual != null) DrawPixelOutline(spriteBatch, visual.Value, mapRenderer, GetOutlineColor(r), zoom);
            }
            // Move ghost
            if (_isMovePending && _selectedOverlay != null && _hasHoveredPos)
            {
                var r = _selectedOverlay.Value;
                var visual = GetVisual(r, mapData);
                if (visual != null)
                {
                    // The ghost reuses the selected overlay's texture, source and flip, but starts
                    // from the hovered tile.
                    var ghost = new OverlayVisual { Texture = visual.Value.Texture, SourceRect = visual.Value.SourceRect, WorldPos = mapRenderer.EntityToWorld(_hoveredEntityX, _hoveredEntityY), FlipH = visual.Value.FlipH };
                    // Uses the same offset and +16 adjustment as the visual resolvers, so the
                    // ghost sits where the overlay would land.
                    ghost.WorldPos.X -= GetOffsetX(r, mapData); ghost.WorldPos.Y -= GetOffsetY(r, mapData); ghost.WorldPos.Y += 16;
                    DrawPixelOutline(spriteBatch, ghost, mapRenderer, GhostColor, zoom, 2);
                }
            }
        }

        /// <summary>
        /// Selection outranks hover, so a selected overlay stays green while the cursor is over it.
        /// </summary>
        private Color GetOutlineColor(OverlayRef r)
        {
            if (_selectedOverlay != null && _selectedOverlay.Value.Equals(r)) return OutlineSelected;
            if (_worldHoveredOverlay != null && _worldHoveredOverlay.Value.Equals(r)) return OutlineHovered;
            return OutlineNormal;
        }

        /// <summary>
        /// Draws the sprite eight times, tinted by color and shifted by thickness pixels toward
        /// each neighbour. Together these stamps form a ring around the sprite's shape.
        /// </summary>
        private void DrawPixelOutline(SpriteBatch sb, OverlayVisual visual, MapRenderer mr, Color color, float zoom, int thickness = 1)
        {
            var sp = mr.WorldToScreenNative(visual.WorldPos);
            float w = visual.SourceRect.Width * zoom, h = visual.SourceRect.Height * zoom;
            // Skips sprites lying entirely outside a fixed screen region with a 50-pixel margin on
            // the top and left.
            if (sp.X + w < -50 || sp.Y + h < -50 || sp.X > 4000 || sp.Y > 3000) return;
            var fx = visual.FlipH ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
            // Flipped sprites are stamped flipped too, so the ring follows the mirrored shape.
            foreach (var off in OutlineOffsets)
            {
                // The shift is in screen pixels and does not grow with zoom.
                var dp = sp + off * thickness;
                sb.Draw(visual.Texture, dp, visual.SourceRect, color, 0f, Vector2.Zero, zoom, fx, 0f);
            }
        }

        // ════════════════════════════════════════════════════════════════
        // UI Helpers
        // ════════════════════════════════════════════════════════════════

        private void DrawSlider(SpriteBatch sb, Texture2D px, Rectangle r, float value)
        {
            // Draws the track, a filled part up to the value, and a 6-pixel white knob centred on
            // the fill's end.
            DrawRect(sb, px, r, new Color(30, 30, 40));
            // For example, a 100-pixel track at 0.5 fills 50 pixels and puts the knob from 47 to
            // 53.
            int fw = (int)(r.Width * Math.Clamp(value, 0f, 1f));
            DrawRect(sb, px, new Rectangle(r.X, r.Y, fw, r.Height), new Color(80, 120, 180));
            // The knob extends one pixel above and below the track.
            DrawRect(sb, px, new Rectangle(r.X + fw - 3, r.Y - 1, 6, r.Height + 2), Color.White);
        }

        /// <summary>
        /// Stretches the white pixel over the rectangle, tinted by c.
        /// </summary>
        private void DrawRect(SpriteBatch sb, Texture2D px, Rectangle r, Color c) => sb.Draw(px, r, c);

        /// <summary>
        /// Centres the text using its measured size. Both halves are float values, so odd leftovers
        /// are not rounded off.
        /// </summary>
        private void DrawCenteredText(SpriteBatch sb, SpriteFontBase f, string t, Rectangle r, Color c)
        {
            var sz = f.MeasureString(t);
            f.DrawText(sb, t, new Vector2(r.X + (r.Width - sz.X) / 2f, r.Y + (r.Height - sz.Y) / 2f), c);
        }

        /// <summary>
        /// Cuts a string to max characters, ending it with "...". For example, a 10-character name
        /// with max 8 becomes its first 5 characters plus "...".
        /// </summary>
        private static string TruncateStr(string s, int max) => s.Length <= max ? s : s[..(max - 3)] + "...";

        /// <summary>
        /// Only the pixel made in Initialize belongs to this tab; the loader's textures are not
        /// released here.
        /// </summary>
        public void Dispose() { _pixel?.Dispose(); }
    }
}
