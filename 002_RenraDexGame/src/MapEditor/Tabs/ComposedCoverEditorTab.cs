/*
 * Drives an editor tab for placing, selecting, moving, removing and tuning composed covers on the
 * current map. It keeps three records in step: the live instances in ComposedCoverSystem, the
 * map's ComposedCovers.Items placement list, and a local _placedCovers cache used for outlines and
 * counts. Update lays out the panel's rectangles each frame and handles list, slider, button and
 * key input; Draw and DrawPropertyControls reuse those rectangles, so Update must have run before
 * Draw. Map clicks arrive through OnMapClick and OnMapRightClick, and map entries are matched to
 * instances by tile position and cover name, since placements hold no id.
 */
using System;
using System.Collections.Generic;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Maps;
using RenraDex.Game.MapEditor.Tabs;
using RenraDex.Game.Maps;
using RenraDex.Game.Rendering;
using RenraDex.Game.UI;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.MapEditor.Tabs;

public class ComposedCoverEditorTab : IEditorTab, IDisposable
{
	private readonly MapLoader _mapLoader;

	private readonly MapRenderer _mapRenderer;

	private readonly ComposedCoverSystem _composedCoverSystem;

	/// <summary>
	/// Folder names under Content/ComposedCovers that contain a config.json, sorted;
	/// _selectedCoverIndex, _hoveredIndex and _scrollOffset all index this list.
	/// </summary>
	private List<string> _availableCovers = new List<string>();

	/// <summary>
	/// Template used for new placements; -1 means none. It is not reset when the list is rebuilt,
	/// so PlaceCover and Draw bounds-check it before use.
	/// </summary>
	private int _selectedCoverIndex = -1;

	/// <summary>
	/// Local mirror of placed instances keyed by the system's id, read for overlay outlines and the
	/// "Placed" count; it carries no depth offset.
	/// </summary>
	private List<(int id, int x, int y, string name, bool flip, float scale, float offsetX, float offsetY)> _placedCovers = new List<(int, int, int, string, bool, float, float, float)>();

	/// <summary>
	/// Id of the placed instance being edited, or -1. While it is set, flip and slider changes are
	/// written straight through to that instance and its map entry.
	/// </summary>
	private int _selectedCoverId = -1;

	private const int ItemHeight = 24;

	private const int ScrollbarWidth = 10;

	private GraphicsDevice? _graphicsDevice;

	private Texture2D? _pixel;

	/// <summary>
	/// True between the Move click that picks a cover and the click that drops it.
	/// </summary>
	private bool _isMovingCover;

	private int _moveStartX;

	private int _moveStartY;

	/// <summary>
	/// Refreshed every Update from the hovered tile and null when no tile is hovered; read by the
	/// overlay outline and tooltip.
	/// </summary>
	private ComposedCoverSystem.CoverInfo? _hoveredCoverInfo;

	private int _hoveredEntityX;

	private int _hoveredEntityY;

	private bool _hasHoveredPosition;

	/// <summary>
	/// The _new* values are the pending properties: used for the next placement, and pushed to the
	/// selected instance while editing. Sliders keep them in scale 0.1 to 3.0, offsets -50 to 50
	/// and depth -100 to 100; SelectCoverAt can load values outside these.
	/// </summary>
	private bool _newFlipHorizontal;

	private float _newScale = 1f;

	private float _newOffsetX;

	private float _newOffsetY;

	private float _newDepthOffset;

	/// <summary>
	/// Index of the first visible row of the cover list.
	/// </summary>
	private int _scrollOffset;

	private Rectangle _listRect;

	private Rectangle _scrollbarRect;

	private bool _isDraggingScrollbar;

	/// <summary>
	/// Mouse Y and scroll offset captured when a scrollbar drag starts; the drag moves the offset
	/// relative to these.
	/// </summary>
	private int _scrollDragStartY;

	private int _scrollDragStartOffset;

	private Rectangle _scaleSliderRect;

	private Rectangle _offsetXSliderRect;

	private Rectangle _offsetYSliderRect;

	private Rectangle _depthOffsetSliderRect;

	private Rectangle _flipButtonRect;

	private Rectangle _reloadButtonRect;

	/// <summary>
	/// Set by a press on the matching slider and all cleared on release; only the first set flag in
	/// HandleSliderInput's chain acts in a frame.
	/// </summary>
	private bool _isDraggingScaleSlider;

	private bool _isDraggingOffsetXSlider;

	private bool _isDraggingOffsetYSlider;

	private bool _isDraggingDepthOffsetSlider;

	private bool _reloadButtonHovered;

	private int _hoveredIndex = -1;

	/// <summary>
	/// Previous frame's states, used to detect press edges for clicks and keys.
	/// </summary>
	private MouseState _previousMouseState;

	private KeyboardState _previousKeyState;

	private static readonly Color LabelColor = new Color(200, 200, 210);

	private static readonly Color ValueColor = new Color(150, 200, 255);

	private static readonly Color ItemBg = new Color(35, 35, 50);

	private static readonly Color ItemHoverBg = new Color(50, 60, 80);

	private static readonly Color ItemSelectedBg = new Color(70, 90, 130);

	private static readonly Color ScrollbarBg = new Color(30, 30, 40);

	private static readonly Color ScrollbarThumb = new Color(80, 80, 100);

	private static readonly Color TooltipBg = new Color(20, 20, 30, 230);

	private static readonly Color TooltipBorder = new Color(100, 100, 120);

	private static readonly Color SelectedHighlight = new Color(255, 200, 50);

	private static readonly Color HoverHighlight = new Color(150, 200, 255, 150);

	private static readonly Color ButtonBg = new Color(50, 60, 80);

	private static readonly Color ButtonHoverBg = new Color(70, 90, 120);

	private static readonly Color ButtonActiveBg = new Color(100, 130, 180);

	private static readonly Color SliderBg = new Color(40, 40, 55);

	private static readonly Color SliderFill = new Color(80, 120, 180);

	public string TabName => "Composed";

	/// <summary>
	/// _composedCoverSystem is null-checked throughout, so each operation quietly does nothing when
	/// it is absent.
	/// </summary>
	public ComposedCoverEditorTab(MapLoader mapLoader, MapRenderer mapRenderer, ComposedCoverSystem composedCoverSystem)
	{
		_mapLoader = mapLoader;
		_mapRenderer = mapRenderer;
		_composedCoverSystem = composedCoverSystem;
	}

	/// <summary>
	/// Creates the 1x1 white texture used for world-overlay drawing; DrawWorldOverlay returns early
	/// until this has run. Panel drawing uses the pixel passed to Draw instead.
	/// </summary>
	public void Initialize(GraphicsDevice graphicsDevice)
	{
		_graphicsDevice = graphicsDevice;
		_pixel = new Texture2D(graphicsDevice, 1, 1);
		_pixel.SetData(new Color[1] { Color.White });
	}

	/// <summary>
	/// Rebuilds the template list first, then the placed-cover cache from the current map.
	/// </summary>
	public void RefreshData()
	{
		LoadAvailableCovers();
		SyncPlacedCoversFromMap();
	}

	private void LoadAvailableCovers()
	{
		_availableCovers.Clear();
		if (_composedCoverSystem == null)
		{
			LogFile.Write("[ComposedCoverEditorTab] ComposedCoverSystem not available");
			return;
		}
		// Covers are looked up relative to the application's base directory, not the working
		// directory.
		string coversFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "ComposedCovers");
		if (!ContentFile.DirectoryExists(coversFolder))
		{
			LogFile.Write("[ComposedCoverEditorTab] Directory not found: " + coversFolder);
			return;
		}
		foreach (string directory in ContentFile.GetDirectories(coversFolder))
		{
			string fileName = System.IO.Path.GetFileName(directory);
			if (ContentFile.Exists(System.IO.Path.Combine(directory, "config.json")))
			{
				_availableCovers.Add(fileName);
			}
		}
		_availableCovers.Sort();
		// An existing selection is kept; only an unset one is moved to the first entry.
		if (_availableCovers.Count > 0 && _selectedCoverIndex < 0)
		{
			_selectedCoverIndex = 0;
		}
		LogFile.Write($"[ComposedCoverEditorTab] Found {_availableCovers.Count} composed covers");
	}

	/// <summary>
	/// Rebuilds the cache from the map's placements by asking the system which live instance sits
	/// on each placement's tile; the third argument 0.5f is passed as given. A placement with no
	/// instance found is left out of the cache but stays in the map data.
	/// </summary>
	private void SyncPlacedCoversFromMap()
	{
		_placedCovers.Clear();
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap == null || _composedCoverSystem == null)
		{
			return;
		}
		foreach (ComposedCoverPlacement placement in currentMap.ComposedCovers.Items)
		{
			ComposedCoverSystem.CoverInfo coverInfoAt = _composedCoverSystem.GetCoverInfoAt(placement.X, placement.Y, 0.5f);
			if (coverInfoAt != null)
			{
				_placedCovers.Add((coverInfoAt.Id, placement.X, placement.Y, placement.Name, placement.FlipHorizontal, placement.Scale, placement.OffsetX, placement.OffsetY));
			}
		}
	}

	public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState, ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition, Rectangle contentRect)
	{
		Point mousePos = new Point(mouseState.X, mouseState.Y);
		// The two flags are press edge and held; the press edge is found by comparing with the
		// previous frame's mouse state.
		bool leftClicked = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
		bool leftDown = mouseState.LeftButton == ButtonState.Pressed;
		_hoveredEntityX = hoveredEntityX;
		_hoveredEntityY = hoveredEntityY;
		_hasHoveredPosition = hasHoveredPosition;
		// Hover info is looked up from the tile under the cursor, independent of the panel.
		if (hasHoveredPosition && _composedCoverSystem != null)
		{
			_hoveredCoverInfo = _composedCoverSystem.GetCoverInfoAt(hoveredEntityX, hoveredEntityY);
		}
		else
		{
			_hoveredCoverInfo = null;
		}
		// Switching away from the Move tool ends a move in progress, so a move picked by one click
		// waits for the second click on the target tile.
		if (_isMovingCover && tool != ToolType.Move)
		{
			_isMovingCover = false;
		}
		// Layout mirrors Draw: three 20-pixel header rows, then the list, which takes what remains
		// after 242 pixels reserved below. For a content height of 600, listHeight is 600 - 60 -
		// 242 = 298, giving 12 whole rows of 24.
		int y = contentRect.Y + 20 + 20 + 20;
		int listHeight = contentRect.Height - (y - contentRect.Y) - 242;
		// The list leaves room for the 10-pixel scrollbar plus a 2-pixel gap on the right.
		_listRect = new Rectangle(contentRect.X, y, contentRect.Width - 10 - 2, listHeight);
		_scrollbarRect = new Rectangle(contentRect.X + contentRect.Width - 10, y, 10, listHeight);
		// Skips the 10-pixel gap and the two 20-pixel text rows that Draw renders below the list,
		// so the buttons land where DrawPropertyControls labels them.
		y += listHeight + 10 + 20 + 20;
		_flipButtonRect = new Rectangle(contentRect.X, y, 80, 22);
		_reloadButtonRect = new Rectangle(contentRect.X + 90, y, 70, 22);
		_reloadButtonHovered = _reloadButtonRect.Contains(mousePos);
		y += 28;
		_scaleSliderRect = new Rectangle(contentRect.X + 50, y, contentRect.Width - 60, 16);
		y += 22;
		_offsetXSliderRect = new Rectangle(contentRect.X + 50, y, contentRect.Width - 60, 16);
		y += 22;
		_offsetYSliderRect = new Rectangle(contentRect.X + 50, y, contentRect.Width - 60, 16);
		y += 22;
		_depthOffsetSliderRect = new Rectangle(contentRect.X + 50, y, contentRect.Width - 60, 16);
		// Sliders are handled before the buttons and list so a drag begun on a slider updates the
		// pending values this frame.
		HandleSliderInput(mouseState, leftClicked, leftDown, mousePos);
		if (leftClicked && _flipButtonRect.Contains(mousePos))
		{
			_newFlipHorizontal = !_newFlipHorizontal;
			// With an instance selected, the flip toggle is applied to it immediately; otherwise
			// it affects only the next placement.
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		if (leftClicked && _reloadButtonRect.Contains(mousePos))
		{
			ReloadComposedCovers();
		}
		// One wheel notch is 120 units; scrolling down lowers the value and so gives a positive
		// row count. From 360 to 120 the list moves down 2 rows.
		int scrollRows = (_previousMouseState.ScrollWheelValue - mouseState.ScrollWheelValue) / 120;
		if (_listRect.Contains(mousePos) || _scrollbarRect.Contains(mousePos))
		{
			int visibleRows = _listRect.Height / 24;
			// The offset is clamped so the last page stays full; with 30 covers and 12 visible
			// rows it stops at 18.
			int maxOffset = Math.Max(0, _availableCovers.Count - visibleRows);
			_scrollOffset = Math.Clamp(_scrollOffset + scrollRows, 0, maxOffset);
		}
		// Pressing anywhere on the track starts a drag without jumping; the offset then follows
		// the mouse relative to the start.
		if (leftClicked && _scrollbarRect.Contains(mousePos))
		{
			_isDraggingScrollbar = true;
			_scrollDragStartY = mousePos.Y;
			_scrollDragStartOffset = _scrollOffset;
		}
		if (_isDraggingScrollbar)
		{
			if (leftDown)
			{
				// Drag distance is scaled by the whole list length. With a 240-pixel list and 30
				// covers, dragging 80 pixels down gives 0.333 * 30 = +10 rows, clamped to 30 - 10
				// = 20.
				float dragFraction = (float)(mousePos.Y - _scrollDragStartY) / (float)_listRect.Height;
				int maxOffset = Math.Max(0, _availableCovers.Count - _listRect.Height / 24);
				_scrollOffset = Math.Clamp(_scrollDragStartOffset + (int)(dragFraction * (float)_availableCovers.Count), 0, maxOffset);
			}
			else
			{
				_isDraggingScrollbar = false;
			}
		}
		_hoveredIndex = -1;
		if (_listRect.Contains(mousePos))
		{
			int relativeY = mousePos.Y - _listRect.Y;
			// Row index is the scroll offset plus the whole 24-pixel rows below the list top;
			// clicks past the last cover select nothing.
			int index = _scrollOffset + relativeY / 24;
			if (index >= 0 && index < _availableCovers.Count)
			{
				_hoveredIndex = index;
				if (leftClicked)
				{
					_selectedCoverIndex = index;
					// Picking a template drops the instance selection, so later slider changes
					// apply only to new placements.
					_selectedCoverId = -1;
				}
			}
		}
		// Delete acts only on its press edge and only when an instance is selected.
		if (keyState.IsKeyDown(Keys.Delete) && !_previousKeyState.IsKeyDown(Keys.Delete) && _selectedCoverId >= 0)
		{
			RemoveCoverById(_selectedCoverId);
			_selectedCoverId = -1;
		}
		// Escape clears the selection and cancels a pending move but leaves the template
		// selection.
		if (keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
		{
			_selectedCoverId = -1;
			_isMovingCover = false;
		}
		// Stored last so every edge check above compared against the previous frame.
		_previousMouseState = mouseState;
		_previousKeyState = keyState;
	}

	/// <summary>
	/// A press inside a slider starts its drag; while held, the mouse X anywhere on screen maps to
	/// a clamped 0 to 1 fraction of that slider's width. For scale, a fraction of 0.5 gives 0.1 +
	/// 0.5 * 2.9 = 1.55.
	/// </summary>
	private void HandleSliderInput(MouseState mouseState, bool leftClicked, bool leftDown, Point mousePos)
	{
		if (leftClicked)
		{
			if (_scaleSliderRect.Contains(mousePos))
			{
				_isDraggingScaleSlider = true;
			}
			else if (_offsetXSliderRect.Contains(mousePos))
			{
				_isDraggingOffsetXSlider = true;
			}
			else if (_offsetYSliderRect.Contains(mousePos))
			{
				_isDraggingOffsetYSlider = true;
			}
			else if (_depthOffsetSliderRect.Contains(mousePos))
			{
				_isDraggingDepthOffsetSlider = true;
			}
		}
		if (_isDraggingScaleSlider && leftDown)
		{
			float fraction = Math.Clamp((float)(mousePos.X - _scaleSliderRect.X) / (float)_scaleSliderRect.Width, 0f, 1f);
			_newScale = 0.1f + fraction * 2.9f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		else if (_isDraggingOffsetXSlider && leftDown)
		{
			float fraction = Math.Clamp((float)(mousePos.X - _offsetXSliderRect.X) / (float)_offsetXSliderRect.Width, 0f, 1f);
			_newOffsetX = -50f + fraction * 100f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		else if (_isDraggingOffsetYSlider && leftDown)
		{
			// The Y offset slider is horizontal like the others, so it also reads mouse X.
			float fraction = Math.Clamp((float)(mousePos.X - _offsetYSliderRect.X) / (float)_offsetYSliderRect.Width, 0f, 1f);
			_newOffsetY = -50f + fraction * 100f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		else if (_isDraggingDepthOffsetSlider && leftDown)
		{
			float fraction = Math.Clamp((float)(mousePos.X - _depthOffsetSliderRect.X) / (float)_depthOffsetSliderRect.Width, 0f, 1f);
			_newDepthOffset = -100f + fraction * 200f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		// Releasing the button ends every slider drag at once.
		if (!leftDown)
		{
			_isDraggingScaleSlider = false;
			_isDraggingOffsetXSlider = false;
			_isDraggingOffsetYSlider = false;
			_isDraggingDepthOffsetSlider = false;
		}
	}

	/// <summary>
	/// Pushes every pending property to the selected instance, passing null in the two slots
	/// MoveCoverTo fills with the new tile, then copies the result into the map data.
	/// </summary>
	private void UpdateSelectedCoverProperty()
	{
		if (_composedCoverSystem != null && _selectedCoverId >= 0)
		{
			_composedCoverSystem.UpdateCover(_selectedCoverId, _newFlipHorizontal, _newScale, _newOffsetX, _newOffsetY, null, null, _newDepthOffset);
			UpdateMapDataForCover(_selectedCoverId);
		}
	}

	/// <summary>
	/// Reloads the system's configs and rescans the folder; placed instances and the cache are left
	/// as they are.
	/// </summary>
	private void ReloadComposedCovers()
	{
		if (_composedCoverSystem != null)
		{
			_composedCoverSystem.ReloadConfigs();
			LoadAvailableCovers();
			DebugConsole.Instance.Log("Composed covers reloaded from disk");
		}
	}

	/// <summary>
	/// Copies properties from the live instance, not from the pending fields, into the map
	/// placement and the cache, so both hold what the system holds. The map entry is matched on X,
	/// Y and Name and only the first match is updated.
	/// </summary>
	private void UpdateMapDataForCover(int coverId)
	{
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap == null || _composedCoverSystem == null)
		{
			return;
		}
		ComposedCoverSystem.ActiveComposedCover cover = _composedCoverSystem.GetCover(coverId);
		if (cover == null)
		{
			return;
		}
		foreach (ComposedCoverPlacement placement in currentMap.ComposedCovers.Items)
		{
			if (placement.X == cover.EntityX && placement.Y == cover.EntityY && placement.Name == cover.CoverName)
			{
				placement.FlipHorizontal = cover.FlipHorizontal;
				placement.Scale = cover.InstanceScale;
				placement.OffsetX = cover.InstanceOffsetX;
				placement.OffsetY = cover.InstanceOffsetY;
				placement.DepthOffset = cover.InstanceDepthOffset;
				break;
			}
		}
		for (int i = 0; i < _placedCovers.Count; i++)
		{
			if (_placedCovers[i].id == coverId)
			{
				var (id, _, _, name, _, _, _, _) = _placedCovers[i];
				// The cache keeps its id and name and takes position, flip, scale and offsets from
				// the instance.
				_placedCovers[i] = (id, cover.EntityX, cover.EntityY, name, cover.FlipHorizontal, cover.InstanceScale, cover.InstanceOffsetX, cover.InstanceOffsetY);
				break;
			}
		}
	}

	/// <summary>
	/// Draws the panel using rectangles computed by the last Update; listHeight is recomputed with
	/// the same formula only to advance y past the list.
	/// </summary>
	public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
	{
		DynamicSpriteFont font = fontSystem.GetFont(12f);
		DynamicSpriteFont smallFont = fontSystem.GetFont(11f);
		int y = contentRect.Y;
		int x = contentRect.X;
		int width = contentRect.Width;
		font.DrawText(spriteBatch, "Composed Covers", new System.Numerics.Vector2(x, y), LabelColor);
		y += 20;
		smallFont.DrawText(spriteBatch, "Covers with effects (e.g., torches with fire)", new System.Numerics.Vector2(x, y), new Color(150, 150, 160));
		y += 20;
		font.DrawText(spriteBatch, $"Available ({_availableCovers.Count}):", new System.Numerics.Vector2(x, y), LabelColor);
		y += 20;
		int listHeight = contentRect.Height - (y - contentRect.Y) - 242;
		DrawRect(spriteBatch, pixel, _listRect, ItemBg);
		// Only whole rows are drawn; a partial row at the bottom is left empty.
		int visibleRows = _listRect.Height / 24;
		for (int i = 0; i < visibleRows && _scrollOffset + i < _availableCovers.Count; i++)
		{
			int index = _scrollOffset + i;
			Rectangle rect = new Rectangle(_listRect.X, _listRect.Y + i * 24, _listRect.Width, 24);
			Color color = ItemBg;
			// Selection colouring wins over hover colouring on the same row.
			if (index == _selectedCoverIndex)
			{
				color = ItemSelectedBg;
			}
			else if (index == _hoveredIndex)
			{
				color = ItemHoverBg;
			}
			DrawRect(spriteBatch, pixel, rect, color);
			font.DrawText(spriteBatch, _availableCovers[index], new System.Numerics.Vector2(rect.X + 8, rect.Y + (24 - font.LineHeight) / 2), (index == _selectedCoverIndex) ? ValueColor : LabelColor);
		}
		DrawRect(spriteBatch, pixel, _scrollbarRect, ScrollbarBg);
		// The thumb is drawn only when the list overflows. With 30 covers, 10 visible rows and a
		// 240-pixel track, the thumb is 80 high, and at offset 10 the fraction is 0.5, placing it
		// 80 pixels below the track top.
		if (_availableCovers.Count > visibleRows)
		{
			float visibleFraction = (float)visibleRows / (float)_availableCovers.Count;
			int thumbHeight = Math.Max(20, (int)((float)_scrollbarRect.Height * visibleFraction));
			float scrollFraction = (float)_scrollOffset / (float)Math.Max(1, _availableCovers.Count - visibleRows);
			int thumbY = _scrollbarRect.Y + (int)((float)(_scrollbarRect.Height - thumbHeight) * scrollFraction);
			Rectangle thumbRect = new Rectangle(_scrollbarRect.X + 1, thumbY, _scrollbarRect.Width - 2, thumbHeight);
			DrawRect(spriteBatch, pixel, thumbRect, ScrollbarThumb);
		}
		y += listHeight + 10;
		// An instance being edited is shown in place of the selected template.
		if (_selectedCoverId >= 0)
		{
			ComposedCoverSystem.ActiveComposedCover? activeComposedCover = _composedCoverSystem?.GetCover(_selectedCoverId);
			if (activeComposedCover != null)
			{
				font.DrawText(spriteBatch, $"Editing: {activeComposedCover.CoverName} (ID:{_selectedCoverId})", new System.Numerics.Vector2(x, y), SelectedHighlight);
			}
		}
		else if (_selectedCoverIndex >= 0 && _selectedCoverIndex < _availableCovers.Count)
		{
			font.DrawText(spriteBatch, "Selected: " + _availableCovers[_selectedCoverIndex], new System.Numerics.Vector2(x, y), ValueColor);
		}
		y += 20;
		font.DrawText(spriteBatch, $"Placed: {_placedCovers.Count}", new System.Numerics.Vector2(x, y), new Color(150, 150, 160));
		y += 20;
		DrawPropertyControls(spriteBatch, fontSystem, pixel, x, y, width);
		y += 122;
		smallFont.DrawText(spriteBatch, "Left click: Place/Select | Right click: Remove", new System.Numerics.Vector2(x, y), new Color(150, 150, 160));
		y += 16;
		smallFont.DrawText(spriteBatch, "Delete: Remove selected | M: Move selected", new System.Numerics.Vector2(x, y), new Color(150, 150, 160));
	}

	/// <summary>
	/// Buttons and sliders are drawn at the rectangles from Update; y here only places the text
	/// labels, and each slider's fill fraction inverts the mapping in HandleSliderInput.
	/// </summary>
	private void DrawPropertyControls(SpriteBatch spriteBatch, FontSystem fontSystem, Texture2D pixel, int x, int y, int width)
	{
		DynamicSpriteFont font = fontSystem.GetFont(11f);
		Color flipButtonColor = (_newFlipHorizontal ? ButtonActiveBg : ButtonBg);
		DrawRect(spriteBatch, pixel, _flipButtonRect, flipButtonColor);
		DrawRectOutline(spriteBatch, pixel, _flipButtonRect, TooltipBorder);
		font.DrawText(spriteBatch, _newFlipHorizontal ? "Flipped" : "Normal", new System.Numerics.Vector2(_flipButtonRect.X + 8, _flipButtonRect.Y + 4), LabelColor);
		Color reloadButtonColor = (_reloadButtonHovered ? ButtonHoverBg : ButtonBg);
		DrawRect(spriteBatch, pixel, _reloadButtonRect, reloadButtonColor);
		DrawRectOutline(spriteBatch, pixel, _reloadButtonRect, TooltipBorder);
		font.DrawText(spriteBatch, "Reload", new System.Numerics.Vector2(_reloadButtonRect.X + 10, _reloadButtonRect.Y + 4), ValueColor);
		y += 28;
		font.DrawText(spriteBatch, "Scale:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _scaleSliderRect, (_newScale - 0.1f) / 2.9f);
		font.DrawText(spriteBatch, $"{_newScale:F2}", new System.Numerics.Vector2(_scaleSliderRect.Right + 5, y), ValueColor);
		y += 22;
		font.DrawText(spriteBatch, "Off X:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _offsetXSliderRect, (_newOffsetX + 50f) / 100f);
		font.DrawText(spriteBatch, $"{_newOffsetX:F0}", new System.Numerics.Vector2(_offsetXSliderRect.Right + 5, y), ValueColor);
		y += 22;
		font.DrawText(spriteBatch, "Off Y:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _offsetYSliderRect, (_newOffsetY + 50f) / 100f);
		font.DrawText(spriteBatch, $"{_newOffsetY:F0}", new System.Numerics.Vector2(_offsetYSliderRect.Right + 5, y), ValueColor);
		y += 22;
		font.DrawText(spriteBatch, "Depth:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _depthOffsetSliderRect, (_newDepthOffset + 100f) / 200f);
		font.DrawText(spriteBatch, $"{_newDepthOffset:F0}", new System.Numerics.Vector2(_depthOffsetSliderRect.Right + 5, y), ValueColor);
	}

	/// <summary>
	/// The fill width is clamped so values loaded from an instance outside the slider's range still
	/// draw inside it; the 6-pixel handle is centred on the fill edge and stands 2 pixels proud
	/// above and below.
	/// </summary>
	private void DrawSlider(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, float value)
	{
		DrawRect(spriteBatch, pixel, rect, SliderBg);
		int fillWidth = (int)((float)rect.Width * Math.Clamp(value, 0f, 1f));
		if (fillWidth > 0)
		{
			Rectangle fillRect = new Rectangle(rect.X, rect.Y, fillWidth, rect.Height);
			DrawRect(spriteBatch, pixel, fillRect, SliderFill);
		}
		int handleX = rect.X + fillWidth - 3;
		Rectangle handleRect = new Rectangle(handleX, rect.Y - 2, 6, rect.Height + 4);
		DrawRect(spriteBatch, pixel, handleRect, LabelColor);
	}

	/// <summary>
	/// Outlines each cached cover's tile, thicker and in the highlight colour when selected. The
	/// hover outline is skipped for the selected cover so it does not cover the highlight.
	/// </summary>
	public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
	{
		if (_pixel == null)
		{
			return;
		}
		foreach (var (id, x, y, _, _, _, _, _) in _placedCovers)
		{
			Color color = ((id == _selectedCoverId) ? SelectedHighlight : Color.Orange);
			int thickness = ((id == _selectedCoverId) ? 3 : 2);
			editorRenderer.DrawIsometricTileOutline(spriteBatch, mapRenderer, x, y, color, thickness);
		}
		if (_hoveredCoverInfo != null && _hoveredCoverInfo.Id != _selectedCoverId)
		{
			editorRenderer.DrawIsometricTileOutline(spriteBatch, mapRenderer, _hoveredCoverInfo.EntityX, _hoveredCoverInfo.EntityY, HoverHighlight, 2);
		}
		if (_selectedCoverId >= 0 && _composedCoverSystem != null)
		{
			DrawAnchorPoints(spriteBatch, fontSystem, mapRenderer);
		}
		if (_hoveredCoverInfo != null && _hasHoveredPosition)
		{
			DrawCoverTooltip(spriteBatch, fontSystem, mapRenderer);
		}
	}

	/// <summary>
	/// Marks the selected cover's tile origin, its cover anchor and its effect anchors in screen
	/// space. The cover anchor offset is multiplied by the instance scale while effect anchor
	/// offsets are added unscaled.
	/// </summary>
	private void DrawAnchorPoints(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer)
	{
		if (_composedCoverSystem == null || _pixel == null)
		{
			return;
		}
		ComposedCoverSystem.ActiveComposedCover cover = _composedCoverSystem.GetCover(_selectedCoverId);
		if (cover == null)
		{
			return;
		}
		ComposedCoverSystem.AnchorPointInfo anchorPoints = _composedCoverSystem.GetAnchorPoints(_selectedCoverId);
		if (anchorPoints == null)
		{
			return;
		}
		DynamicSpriteFont font = fontSystem.GetFont(10f);
		Vector2 coverWorldPos = mapRenderer.EntityToWorld(cover.EntityX, cover.EntityY);
		Vector2 screenPos = mapRenderer.WorldToScreen(coverWorldPos);
		DrawCrosshair(spriteBatch, screenPos, Color.White, 8, "Origin");
		// A zero cover offset would sit on the origin, so that marker is skipped.
		if (anchorPoints.CoverOffset.X != 0f || anchorPoints.CoverOffset.Y != 0f)
		{
			Vector2 coverAnchorScreenPos = mapRenderer.WorldToScreen(coverWorldPos + anchorPoints.CoverOffset * cover.InstanceScale);
			DrawCrosshair(spriteBatch, coverAnchorScreenPos, Color.Cyan, 6, "Cover Anchor");
		}
		foreach (var effectAnchor in anchorPoints.EffectAnchors)
		{
			string anchorName = effectAnchor.Item1;
			Vector2 anchorOffset = effectAnchor.Item2;
			Vector2 anchorScreenPos = mapRenderer.WorldToScreen(coverWorldPos + anchorOffset);
			DrawCrosshair(spriteBatch, anchorScreenPos, Color.Yellow, 6, anchorName);
		}
		DrawAnchorLabels(spriteBatch, font, mapRenderer, coverWorldPos, anchorPoints, cover.InstanceScale);
	}

	/// <summary>
	/// Draws a horizontal bar, a vertical bar and a 3x3 centre dot; the bars start at half the size
	/// left of and above the point.
	/// </summary>
	private void DrawCrosshair(SpriteBatch spriteBatch, Vector2 screenPos, Color color, int size, string? label = null)
	{
		if (_pixel != null)
		{
			int halfSize = size / 2;
			int x = (int)screenPos.X;
			int y = (int)screenPos.Y;
			spriteBatch.Draw(_pixel, new Rectangle(x - halfSize, y, size, 2), color);
			spriteBatch.Draw(_pixel, new Rectangle(x, y - halfSize, 2, size), color);
			spriteBatch.Draw(_pixel, new Rectangle(x - 1, y - 1, 3, 3), color);
		}
	}

	/// <summary>
	/// Labels sit 10 pixels right of and 5 above each marker, using the same positions
	/// DrawAnchorPoints computed, with offsets printed unscaled.
	/// </summary>
	private void DrawAnchorLabels(SpriteBatch spriteBatch, DynamicSpriteFont font, MapRenderer mapRenderer, Vector2 coverWorldPos, ComposedCoverSystem.AnchorPointInfo anchorInfo, float instanceScale)
	{
		Vector2 originScreenPos = mapRenderer.WorldToScreen(coverWorldPos);
		font.DrawText(spriteBatch, "Origin", new System.Numerics.Vector2(originScreenPos.X + 10f, originScreenPos.Y - 5f), Color.White);
		if (anchorInfo.CoverOffset.X != 0f || anchorInfo.CoverOffset.Y != 0f)
		{
			Vector2 coverAnchorScreenPos = mapRenderer.WorldToScreen(coverWorldPos + anchorInfo.CoverOffset * instanceScale);
			font.DrawText(spriteBatch, $"Cover ({anchorInfo.CoverOffset.X:F0},{anchorInfo.CoverOffset.Y:F0})", new System.Numerics.Vector2(coverAnchorScreenPos.X + 10f, coverAnchorScreenPos.Y - 5f), Color.Cyan);
		}
		foreach (var (anchorName, anchorOffset) in anchorInfo.EffectAnchors)
		{
			Vector2 anchorScreenPos = mapRenderer.WorldToScreen(coverWorldPos + anchorOffset);
			font.DrawText(spriteBatch, $"{anchorName} ({anchorOffset.X:F0},{anchorOffset.Y:F0})", new System.Numerics.Vector2(anchorScreenPos.X + 10f, anchorScreenPos.Y - 5f), Color.Yellow);
		}
	}

	/// <summary>
	/// Sizes the box to the widest line plus 16 pixels and 14 pixels per line plus 12, so six lines
	/// give 96 pixels. It sits right of and above the hovered tile, shifts left when it would pass
	/// the right edge and drops below the tile when its top would be within 5 pixels of the screen
	/// top; both adjustments need the graphics device.
	/// </summary>
	private void DrawCoverTooltip(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer)
	{
		if (_hoveredCoverInfo == null || _pixel == null)
		{
			return;
		}
		DynamicSpriteFont font = fontSystem.GetFont(11f);
		ComposedCoverSystem.CoverInfo hoveredCoverInfo = _hoveredCoverInfo;
		List<string> lines = new List<string>
		{
			hoveredCoverInfo.Name ?? "",
			$"Position: ({hoveredCoverInfo.EntityX}, {hoveredCoverInfo.EntityY})",
			$"Scale: {hoveredCoverInfo.Scale:F2}",
			$"Offset: ({hoveredCoverInfo.OffsetX:F0}, {hoveredCoverInfo.OffsetY:F0})",
			hoveredCoverInfo.FlipHorizontal ? "Flipped: Yes" : "Flipped: No",
			hoveredCoverInfo.CastsLight ? $"Light: Yes ({hoveredCoverInfo.EffectCount} effects)" : "Light: No"
		};
		float maxLineWidth = 0f;
		foreach (string line in lines)
		{
			Vector2 lineSize = font.MeasureString(line);
			if (lineSize.X > maxLineWidth)
			{
				maxLineWidth = lineSize.X;
			}
		}
		int tooltipWidth = (int)maxLineWidth + 16;
		int tooltipHeight = lines.Count * 14 + 12;
		Vector2 coverScreenPos = mapRenderer.WorldToScreen(mapRenderer.EntityToWorld(_hoveredCoverInfo.EntityX, _hoveredCoverInfo.EntityY));
		int tooltipX = (int)coverScreenPos.X + 20;
		int tooltipY = (int)coverScreenPos.Y - tooltipHeight - 10;
		if (_graphicsDevice != null)
		{
			Viewport viewport = _graphicsDevice.Viewport;
			if (tooltipX + tooltipWidth > viewport.Width)
			{
				tooltipX = viewport.Width - tooltipWidth - 5;
			}
			if (tooltipY < 5)
			{
				tooltipY = (int)coverScreenPos.Y + 20;
			}
		}
		Rectangle rect = new Rectangle(tooltipX, tooltipY, tooltipWidth, tooltipHeight);
		DrawRect(spriteBatch, _pixel, rect, TooltipBg);
		DrawRectOutline(spriteBatch, _pixel, rect, TooltipBorder);
		int lineY = tooltipY + 6;
		int lineIndex = 0;
		foreach (string line in lines)
		{
			Color color = ((lineIndex == 0) ? ValueColor : LabelColor);
			font.DrawText(spriteBatch, line, new System.Numerics.Vector2(tooltipX + 8, lineY), color);
			lineY += 14;
			lineIndex++;
		}
	}

	/// <summary>
	/// Dispatches a left click on the map by tool; other tools do nothing here.
	/// </summary>
	public void OnMapClick(int entityX, int entityY, ToolType tool)
	{
		switch (tool)
		{
		case ToolType.Add:
			PlaceCover(entityX, entityY);
			break;
		case ToolType.Remove:
			RemoveCoverAt(entityX, entityY);
			break;
		case ToolType.Select:
			SelectCoverAt(entityX, entityY);
			break;
		case ToolType.Move:
			HandleMoveCover(entityX, entityY);
			break;
		}
	}

	/// <summary>
	/// Right click removes whatever cover is on the tile regardless of the current tool.
	/// </summary>
	public void OnMapRightClick(int entityX, int entityY)
	{
		RemoveCoverAt(entityX, entityY);
	}

	/// <summary>
	/// Spawns the selected template with the pending properties and records it in the cache and the
	/// map only when the system returns a non-negative id.
	/// </summary>
	private void PlaceCover(int entityX, int entityY)
	{
		if (_composedCoverSystem == null || _selectedCoverIndex < 0 || _selectedCoverIndex >= _availableCovers.Count)
		{
			DebugConsole.Instance.Log("ERROR: No composed cover selected");
			return;
		}
		string coverName = _availableCovers[_selectedCoverIndex];
		// A depth offset of zero is passed and stored as null rather than 0.
		float? depthOffset = ((_newDepthOffset == 0f) ? ((float?)null) : new float?(_newDepthOffset));
		int coverId = _composedCoverSystem.SpawnCover(coverName, entityX, entityY, _newFlipHorizontal, _newScale, _newOffsetX, _newOffsetY, depthOffset);
		if (coverId >= 0)
		{
			_placedCovers.Add((coverId, entityX, entityY, coverName, _newFlipHorizontal, _newScale, _newOffsetX, _newOffsetY));
			DebugConsole.Instance.Log($"Placed: {coverName} at ({entityX}, {entityY})");
			MapData? currentMap = _mapLoader.CurrentMap;
			if (currentMap != null)
			{
				currentMap.ComposedCovers.Items.Add(new ComposedCoverPlacement
				{
					Name = coverName,
					X = entityX,
					Y = entityY,
					FlipHorizontal = _newFlipHorizontal,
					Scale = _newScale,
					OffsetX = _newOffsetX,
					OffsetY = _newOffsetY,
					DepthOffset = depthOffset
				});
			}
		}
		else
		{
			DebugConsole.Instance.Log("ERROR: Failed to place " + coverName);
		}
	}

	private void RemoveCoverAt(int entityX, int entityY)
	{
		if (_composedCoverSystem != null)
		{
			ComposedCoverSystem.CoverInfo coverInfoAt = _composedCoverSystem.GetCoverInfoAt(entityX, entityY);
			if (coverInfoAt != null)
			{
				RemoveCoverById(coverInfoAt.Id);
			}
		}
	}

	/// <summary>
	/// Position and name are read before RemoveCover because the map entry is found by them
	/// afterwards. The cache entry is found by id; the map entry is the last one matching position
	/// and name.
	/// </summary>
	private void RemoveCoverById(int coverId)
	{
		if (_composedCoverSystem == null)
		{
			return;
		}
		ComposedCoverSystem.ActiveComposedCover cover = _composedCoverSystem.GetCover(coverId);
		if (cover == null)
		{
			return;
		}
		int entityX = cover.EntityX;
		int entityY = cover.EntityY;
		string coverName = cover.CoverName;
		_composedCoverSystem.RemoveCover(coverId);
		for (int i = _placedCovers.Count - 1; i >= 0; i--)
		{
			if (_placedCovers[i].id == coverId)
			{
				_placedCovers.RemoveAt(i);
				DebugConsole.Instance.Log($"Removed: {coverName} at ({entityX}, {entityY})");
				break;
			}
		}
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap != null)
		{
			for (int i = currentMap.ComposedCovers.Items.Count - 1; i >= 0; i--)
			{
				ComposedCoverPlacement placement = currentMap.ComposedCovers.Items[i];
				if (placement.X == entityX && placement.Y == entityY && placement.Name == coverName)
				{
					currentMap.ComposedCovers.Items.RemoveAt(i);
					break;
				}
			}
		}
		// Clears the selection only when the removed cover was the one selected.
		if (_selectedCoverId == coverId)
		{
			_selectedCoverId = -1;
		}
	}

	/// <summary>
	/// Loads the clicked instance's properties into the pending fields so the sliders show them;
	/// clicking an empty tile clears the instance selection.
	/// </summary>
	private void SelectCoverAt(int entityX, int entityY)
	{
		if (_composedCoverSystem != null)
		{
			ComposedCoverSystem.CoverInfo coverInfoAt = _composedCoverSystem.GetCoverInfoAt(entityX, entityY);
			if (coverInfoAt != null)
			{
				_selectedCoverId = coverInfoAt.Id;
				_newFlipHorizontal = coverInfoAt.FlipHorizontal;
				_newScale = coverInfoAt.Scale;
				_newOffsetX = coverInfoAt.OffsetX;
				_newOffsetY = coverInfoAt.OffsetY;
				_newDepthOffset = coverInfoAt.DepthOffset;
				DebugConsole.Instance.Log($"Selected: {coverInfoAt.Name} (ID: {coverInfoAt.Id})");
			}
			else
			{
				_selectedCoverId = -1;
			}
		}
	}

	/// <summary>
	/// Moving takes two clicks: the first must hit a cover and selects it, the second moves that
	/// cover to whatever tile is clicked. A first click on an empty tile does nothing.
	/// </summary>
	private void HandleMoveCover(int entityX, int entityY)
	{
		if (_composedCoverSystem == null)
		{
			return;
		}
		if (!_isMovingCover)
		{
			ComposedCoverSystem.CoverInfo coverInfoAt = _composedCoverSystem.GetCoverInfoAt(entityX, entityY);
			if (coverInfoAt != null)
			{
				_selectedCoverId = coverInfoAt.Id;
				_isMovingCover = true;
				_moveStartX = entityX;
				_moveStartY = entityY;
				DebugConsole.Instance.Log("Moving: " + coverInfoAt.Name);
			}
		}
		else if (_selectedCoverId >= 0)
		{
			MoveCoverTo(_selectedCoverId, entityX, entityY);
			_isMovingCover = false;
		}
	}

	/// <summary>
	/// The old position is captured before UpdateCover so the map entry can still be found by its
	/// old coordinates; the cache keeps all other fields and takes the new tile.
	/// </summary>
	private void MoveCoverTo(int coverId, int newX, int newY)
	{
		if (_composedCoverSystem == null)
		{
			return;
		}
		ComposedCoverSystem.ActiveComposedCover cover = _composedCoverSystem.GetCover(coverId);
		if (cover == null)
		{
			return;
		}
		int entityX = cover.EntityX;
		int entityY = cover.EntityY;
		_composedCoverSystem.UpdateCover(coverId, null, null, null, null, newX, newY);
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap != null)
		{
			foreach (ComposedCoverPlacement placement in currentMap.ComposedCovers.Items)
			{
				if (placement.X == entityX && placement.Y == entityY && placement.Name == cover.CoverName)
				{
					placement.X = newX;
					placement.Y = newY;
					break;
				}
			}
		}
		for (int i = 0; i < _placedCovers.Count; i++)
		{
			if (_placedCovers[i].id == coverId)
			{
				var (id, _, _, name, flip, scale, offsetX, offsetY) = _placedCovers[i];
				_placedCovers[i] = (id, newX, newY, name, flip, scale, offsetX, offsetY);
				break;
			}
		}
		DebugConsole.Instance.Log($"Moved cover to ({newX}, {newY})");
	}

	private void DrawRect(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color)
	{
		spriteBatch.Draw(pixel, rect, color);
	}

	/// <summary>
	/// Draws four strips of the given thickness along the inside edges of the rectangle.
	/// </summary>
	private void DrawRectOutline(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color, int thickness = 1)
	{
		spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
		spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
		spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
		spriteBatch.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
	}

	/// <summary>
	/// Only the pixel texture created in Initialize is owned here; the injected systems and
	/// graphics device are not disposed.
	/// </summary>
	public void Dispose()
	{
		_pixel?.Dispose();
	}
}
