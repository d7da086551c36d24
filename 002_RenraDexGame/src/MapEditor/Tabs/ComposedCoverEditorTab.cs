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

/// <summary>
/// Editor tab for composed covers. It keeps three views in step: the live covers in the cover
/// system, the placement list in the current map data, and a local list of placed covers used for
/// outlines.
/// </summary>
public class ComposedCoverEditorTab : IEditorTab, IDisposable
{
	private readonly MapLoader _mapLoader;

	private readonly MapRenderer _mapRenderer;

	private readonly ComposedCoverSystem _composedCoverSystem;

	private List<string> _availableCovers = new List<string>();

	private int _selectedCoverIndex = -1;

	/// <summary>
	/// This is a local mirror of placed covers, keyed by the cover system's id. Position and name
	/// are also stored so entries can be matched against map placements.
	/// </summary>
	private List<(int id, int x, int y, string name, bool flip, float scale, float offsetX, float offsetY)> _placedCovers = new List<(int, int, int, string, bool, float, float, float)>();

	/// <summary>
	/// Holds the id of the selected placed instance, or -1 when none is selected. This is separate
	/// from the selected list entry, which only picks what to place next.
	/// </summary>
	private int _selectedCoverId = -1;

	private const int ItemHeight = 24;

	private const int ScrollbarWidth = 10;

	private GraphicsDevice? _graphicsDevice;

	private Texture2D? _pixel;

	private bool _isMovingCover;

	private int _moveStartX;

	private int _moveStartY;

	private ComposedCoverSystem.CoverInfo? _hoveredCoverInfo;

	private int _hoveredEntityX;

	private int _hoveredEntityY;

	private bool _hasHoveredPosition;

	/// <summary>
	/// The _new* fields feed the sliders and flip button. They are used for new placements and,
	/// while an instance is selected, are pushed onto it.
	/// </summary>
	private bool _newFlipHorizontal;

	private float _newScale = 1f;

	private float _newOffsetX;

	private float _newOffsetY;

	private float _newDepthOffset;

	private int _scrollOffset;

	private Rectangle _listRect;

	private Rectangle _scrollbarRect;

	private bool _isDraggingScrollbar;

	private int _scrollDragStartY;

	private int _scrollDragStartOffset;

	private Rectangle _scaleSliderRect;

	private Rectangle _offsetXSliderRect;

	private Rectangle _offsetYSliderRect;

	private Rectangle _depthOffsetSliderRect;

	private Rectangle _flipButtonRect;

	private Rectangle _reloadButtonRect;

	private bool _isDraggingScaleSlider;

	private bool _isDraggingOffsetXSlider;

	private bool _isDraggingOffsetYSlider;

	private bool _isDraggingDepthOffsetSlider;

	private bool _reloadButtonHovered;

	private int _hoveredIndex = -1;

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

	public ComposedCoverEditorTab(MapLoader mapLoader, MapRenderer mapRenderer, ComposedCoverSystem composedCoverSystem)
	{
		_mapLoader = mapLoader;
		_mapRenderer = mapRenderer;
		_composedCoverSystem = composedCoverSystem;
	}

	public void Initialize(GraphicsDevice graphicsDevice)
	{
		_graphicsDevice = graphicsDevice;
		// This 1x1 white texture is tinted per draw call to fill rectangles and crosshairs in the
		// world overlay.
		_pixel = new Texture2D(graphicsDevice, 1, 1);
		_pixel.SetData(new Color[1] { Color.White });
	}

	public void RefreshData()
	{
		LoadAvailableCovers();
		SyncPlacedCoversFromMap();
	}

	/// <summary>
	/// Rebuilds the list of cover names. Only subfolders that contain a config.json are listed,
	/// sorted so list indices stay stable between reloads.
	/// </summary>
	private void LoadAvailableCovers()
	{
		_availableCovers.Clear();
		ComposedCoverSystem? composedCoverSystem = _composedCoverSystem;
		if (composedCoverSystem == null)
		{
			LogFile.Write("[ComposedCoverEditorTab] ComposedCoverSystem not available");
			return;
		}
		string text = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "ComposedCovers");
		if (!ContentFile.DirectoryExists(text))
		{
			LogFile.Write("[ComposedCoverEditorTab] Directory not found: " + text);
			return;
		}
		string[] directories = ContentFile.GetDirectories(text);
		foreach (string text2 in directories)
		{
			string fileName = System.IO.Path.GetFileName(text2);
			if (ContentFile.Exists(System.IO.Path.Combine(text2, "config.json")))
			{
				_availableCovers.Add(fileName);
			}
		}
		_availableCovers.Sort();
		// Defaults to the first entry only when nothing was chosen yet, so a reload keeps the
		// current index. That index may point at a different name if folders changed.
		if (_availableCovers.Count > 0 && _selectedCoverIndex < 0)
		{
			_selectedCoverIndex = 0;
		}
		LogFile.Write($"[ComposedCoverEditorTab] Found {_availableCovers.Count} composed covers");
	}

	/// <summary>
	/// Rebuilds the local mirror from the map data. Placements with no live cover at their position
	/// are skipped, so "Placed" can be lower than the number of saved items.
	/// </summary>
	private void SyncPlacedCoversFromMap()
	{
		_placedCovers.Clear();
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap == null || _composedCoverSystem == null)
		{
			return;
		}
		foreach (ComposedCoverPlacement item in currentMap.ComposedCovers.Items)
		{
			ComposedCoverSystem.CoverInfo coverInfoAt = _composedCoverSystem.GetCoverInfoAt(item.X, item.Y, 0.5f);
			if (coverInfoAt != null)
			{
				_placedCovers.Add((coverInfoAt.Id, item.X, item.Y, item.Name, item.FlipHorizontal, item.Scale, item.OffsetX, item.OffsetY));
			}
		}
	}

	public void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState, ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition, Rectangle contentRect)
	{
		Point point = new Point(mouseState.X, mouseState.Y);
		// The three flags are press edge, held, and release edge, all found by comparing with the
		// previous frame's mouse state.
		bool flag = mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released;
		bool flag2 = mouseState.LeftButton == ButtonState.Pressed;
		bool flag3 = mouseState.LeftButton == ButtonState.Released && _previousMouseState.LeftButton == ButtonState.Pressed;
		_hoveredEntityX = hoveredEntityX;
		_hoveredEntityY = hoveredEntityY;
		_hasHoveredPosition = hasHoveredPosition;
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
		// This layout must match the one in Draw, which uses the same header spacing (three rows
		// of 20) and the same 242 px reserved below the list. Controls are hit-tested here and
		// drawn there, so a change to one must be made in the other.
		int num = contentRect.Y + 20 + 20 + 20;
		int num2 = contentRect.Height - (num - contentRect.Y) - 242;
		_listRect = new Rectangle(contentRect.X, num, contentRect.Width - 10 - 2, num2);
		_scrollbarRect = new Rectangle(contentRect.X + contentRect.Width - 10, num, 10, num2);
		// Skips the 10 px gap plus the "Editing/Selected" and "Placed" text rows, landing on the
		// flip and reload buttons.
		num += num2 + 10 + 20 + 20;
		_flipButtonRect = new Rectangle(contentRect.X, num, 80, 22);
		_reloadButtonRect = new Rectangle(contentRect.X + 90, num, 70, 22);
		_reloadButtonHovered = _reloadButtonRect.Contains(point);
		num += 28;
		_scaleSliderRect = new Rectangle(contentRect.X + 50, num, contentRect.Width - 60, 16);
		num += 22;
		_offsetXSliderRect = new Rectangle(contentRect.X + 50, num, contentRect.Width - 60, 16);
		num += 22;
		_offsetYSliderRect = new Rectangle(contentRect.X + 50, num, contentRect.Width - 60, 16);
		num += 22;
		_depthOffsetSliderRect = new Rectangle(contentRect.X + 50, num, contentRect.Width - 60, 16);
		// Sliders are laid out and handled before the button and list checks. A click can start at
		// most one slider drag, because the branches are checked in order.
		HandleSliderInput(mouseState, flag, flag2, point);
		if (flag && _flipButtonRect.Contains(point))
		{
			// Toggling flip also rewrites the selected instance, so while a cover is selected the
			// button edits it rather than only the next placement.
			_newFlipHorizontal = !_newFlipHorizontal;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		if (flag && _reloadButtonRect.Contains(point))
		{
			ReloadComposedCovers();
		}
		// One wheel notch is 120 units. Scrolling down lowers ScrollWheelValue, so previous minus
		// current gives +1 row per notch downward.
		int num3 = (_previousMouseState.ScrollWheelValue - mouseState.ScrollWheelValue) / 120;
		if (_listRect.Contains(point) || _scrollbarRect.Contains(point))
		{
			// Visible rows are the list height divided by the 24 px item height. The offset is
			// clamped so the last page stays full, and it stays at 0 when everything fits.
			int y = _listRect.Height / 24;
			int num4 = Math.Max(0, _availableCovers.Count - y);
			_scrollOffset = Math.Clamp(_scrollOffset + num3, 0, num4);
		}
		if (flag && _scrollbarRect.Contains(point))
		{
			_isDraggingScrollbar = true;
			_scrollDragStartY = point.Y;
			_scrollDragStartOffset = _scrollOffset;
		}
		if (_isDraggingScrollbar)
		{
			if (flag2)
			{
				// The drag maps pixel distance to rows in proportion to the whole list. For
				// example, a 240 px list with 40 covers dragged 60 px gives 0.25 * 40 = 10 rows.
				float num5 = (float)(point.Y - _scrollDragStartY) / (float)_listRect.Height;
				int num6 = Math.Max(0, _availableCovers.Count - _listRect.Height / 24);
				_scrollOffset = Math.Clamp(_scrollDragStartOffset + (int)(num5 * (float)_availableCovers.Count), 0, num6);
			}
			else
			{
				// The scrollbar drag ends on the first frame the button is up.
				_isDraggingScrollbar = false;
			}
		}
		_hoveredIndex = -1;
		if (_listRect.Contains(point))
		{
			int num7 = point.Y - _listRect.Y;
			int num8 = _scrollOffset + num7 / 24;
			if (num8 >= 0 && num8 < _availableCovers.Count)
			{
				_hoveredIndex = num8;
				if (flag)
				{
					_selectedCoverIndex = num8;
					// Picking a list entry drops the instance selection, so later slider changes
					// stop editing the placed cover and only affect the next placement.
					_selectedCoverId = -1;
				}
			}
		}
		// Delete and Escape react only on the key-down edge, so holding a key acts once.
		if (keyState.IsKeyDown(Keys.Delete) && !_previousKeyState.IsKeyDown(Keys.Delete) && _selectedCoverId >= 0)
		{
			RemoveCoverById(_selectedCoverId);
			_selectedCoverId = -1;
		}
		if (keyState.IsKeyDown(Keys.Escape) && !_previousKeyState.IsKeyDown(Keys.Escape))
		{
			_selectedCoverId = -1;
			_isMovingCover = false;
		}
		_previousMouseState = mouseState;
		_previousKeyState = keyState;
	}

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
			// Mouse X is turned into a 0..1 fraction of the slider width and clamped, so dragging
			// past either end pins the value.
			float num = Math.Clamp((float)(mousePos.X - _scaleSliderRect.X) / (float)_scaleSliderRect.Width, 0f, 1f);
			// Scale runs from 0.1 to 3.0. The midpoint gives 0.1 + 0.5 * 2.9 = 1.55.
			_newScale = 0.1f + num * 2.9f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		else if (_isDraggingOffsetXSlider && leftDown)
		{
			float num2 = Math.Clamp((float)(mousePos.X - _offsetXSliderRect.X) / (float)_offsetXSliderRect.Width, 0f, 1f);
			// The X and Y offsets each run from -50 to 50, with the midpoint at 0.
			_newOffsetX = -50f + num2 * 100f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		else if (_isDraggingOffsetYSlider && leftDown)
		{
			float num3 = Math.Clamp((float)(mousePos.X - _offsetYSliderRect.X) / (float)_offsetYSliderRect.Width, 0f, 1f);
			_newOffsetY = -50f + num3 * 100f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		else if (_isDraggingDepthOffsetSlider && leftDown)
		{
			float num4 = Math.Clamp((float)(mousePos.X - _depthOffsetSliderRect.X) / (float)_depthOffsetSliderRect.Width, 0f, 1f);
			// Depth runs from -100 to 100, with the midpoint at 0.
			_newDepthOffset = -100f + num4 * 200f;
			if (_selectedCoverId >= 0)
			{
				UpdateSelectedCoverProperty();
			}
		}
		// All slider drags stop once the button is released. The flags are not cleared while it
		// stays held, even if the mouse leaves the slider.
		if (!leftDown)
		{
			_isDraggingScaleSlider = false;
			_isDraggingOffsetXSlider = false;
			_isDraggingOffsetYSlider = false;
			_isDraggingDepthOffsetSlider = false;
		}
	}

	/// <summary>
	/// Pushes every edited value to the selected instance at once, then copies the result back into
	/// the map data and the local mirror. Position arguments are passed as null here.
	/// </summary>
	private void UpdateSelectedCoverProperty()
	{
		if (_composedCoverSystem != null && _selectedCoverId >= 0)
		{
			ComposedCoverSystem composedCoverSystem = _composedCoverSystem;
			int coverId = _selectedCoverId;
			bool? flipHorizontal = _newFlipHorizontal;
			float? scale = _newScale;
			float? offsetX = _newOffsetX;
			float? offsetY = _newOffsetY;
			float? depthOffset = _newDepthOffset;
			composedCoverSystem.UpdateCover(coverId, flipHorizontal, scale, offsetX, offsetY, null, null, depthOffset);
			// Map data is updated from the cover as the system reports it after the update, not
			// from the slider fields.
			UpdateMapDataForCover(_selectedCoverId);
		}
	}

	private void ReloadComposedCovers()
	{
		ComposedCoverSystem? composedCoverSystem = _composedCoverSystem;
		if (composedCoverSystem != null)
		{
			// Configs are reloaded before the folder list is rebuilt. The selected index is kept
			// as an index, not as a name.
			composedCoverSystem.ReloadConfigs();
			LoadAvailableCovers();
			DebugConsole.Instance.Log("Composed covers reloaded from disk");
		}
	}

	/// <summary>
	/// A map placement is found by matching position and name against the live cover. Only the
	/// first match is changed, so two identical covers on one tile share one saved entry.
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
		foreach (ComposedCoverPlacement item in currentMap.ComposedCovers.Items)
		{
			if (item.X == cover.EntityX && item.Y == cover.EntityY && item.Name == cover.CoverName)
			{
				item.FlipHorizontal = cover.FlipHorizontal;
				item.Scale = cover.InstanceScale;
				item.OffsetX = cover.InstanceOffsetX;
				item.OffsetY = cover.InstanceOffsetY;
				item.DepthOffset = cover.InstanceDepthOffset;
				break;
			}
		}
		for (int i = 0; i < _placedCovers.Count; i++)
		{
			if (_placedCovers[i].id == coverId)
			{
				// The id and name are kept. Position and instance values come from the cover
				// system.
				var (id, _, _, name, _, _, _, _) = _placedCovers[i];
				_placedCovers[i] = (id, cover.EntityX, cover.EntityY, name, cover.FlipHorizontal, cover.InstanceScale, cover.InstanceOffsetX, cover.InstanceOffsetY);
				break;
			}
		}
	}

	public void Draw(SpriteBatch spriteBatch, FontSystem fontSystem, Rectangle contentRect, Texture2D pixel)
	{
		DynamicSpriteFont font = fontSystem.GetFont(12f);
		DynamicSpriteFont font2 = fontSystem.GetFont(11f);
		int num = contentRect.Y;
		int x = contentRect.X;
		int width = contentRect.Width;
		((SpriteFontBase)font).DrawText(spriteBatch, "Composed Covers", new System.Numerics.Vector2(x, num), LabelColor);
		num += 20;
		((SpriteFontBase)font2).DrawText(spriteBatch, "Covers with effects (e.g., torches with fire)", new System.Numerics.Vector2(x, num), new Color(150, 150, 160));
		num += 20;
		((SpriteFontBase)font).DrawText(spriteBatch, $"Available ({_availableCovers.Count}):", new System.Numerics.Vector2(x, num), LabelColor);
		num += 20;
		// This must equal the list height computed in Update, which is based on the same top
		// offset and the same 242 px reserve.
		int num2 = contentRect.Height - (num - contentRect.Y) - 242;
		DrawRect(spriteBatch, pixel, _listRect, ItemBg);
		int num3 = _listRect.Height / 24;
		for (int i = 0; i < num3 && _scrollOffset + i < _availableCovers.Count; i++)
		{
			int num4 = _scrollOffset + i;
			Rectangle rect = new Rectangle(_listRect.X, _listRect.Y + i * 24, _listRect.Width, 24);
			Color color = ItemBg;
			if (num4 == _selectedCoverIndex)
			{
				color = ItemSelectedBg;
			}
			else if (num4 == _hoveredIndex)
			{
				color = ItemHoverBg;
			}
			DrawRect(spriteBatch, pixel, rect, color);
			string text = _availableCovers[num4];
			((SpriteFontBase)font).DrawText(spriteBatch, text, new System.Numerics.Vector2(rect.X + 8, rect.Y + (24 - ((SpriteFontBase)font).LineHeight) / 2), (num4 == _selectedCoverIndex) ? ValueColor : LabelColor);
		}
		DrawRect(spriteBatch, pixel, _scrollbarRect, ScrollbarBg);
		// A thumb is drawn only when the list overflows. Its size is the visible fraction, with a
		// minimum of 20 px so it stays grabbable.
		if (_availableCovers.Count > num3)
		{
			float num5 = (float)num3 / (float)_availableCovers.Count;
			int num6 = Math.Max(20, (int)((float)_scrollbarRect.Height * num5));
			// The divisor is kept at 1 or more, so an offset fraction is always defined. At an
			// offset of 0 the thumb sits at the top, and at the maximum offset it sits at the
			// bottom.
			float num7 = (float)_scrollOffset / (float)Math.Max(1, _availableCovers.Count - num3);
			int num8 = _scrollbarRect.Y + (int)((float)(_scrollbarRect.Height - num6) * num7);
			Rectangle rect2 = new Rectangle(_scrollbarRect.X + 1, num8, _scrollbarRect.Width - 2, num6);
			DrawRect(spriteBatch, pixel, rect2, ScrollbarThumb);
		}
		num += num2 + 10;
		if (_selectedCoverId >= 0)
		{
			ComposedCoverSystem.ActiveComposedCover? activeComposedCover = _composedCoverSystem?.GetCover(_selectedCoverId);
			if (activeComposedCover != null)
			{
				((SpriteFontBase)font).DrawText(spriteBatch, $"Editing: {activeComposedCover.CoverName} (ID:{_selectedCoverId})", new System.Numerics.Vector2(x, num), SelectedHighlight);
			}
		}
		else if (_selectedCoverIndex >= 0 && _selectedCoverIndex < _availableCovers.Count)
		{
			((SpriteFontBase)font).DrawText(spriteBatch, "Selected: " + _availableCovers[_selectedCoverIndex], new System.Numerics.Vector2(x, num), ValueColor);
		}
		num += 20;
		((SpriteFontBase)font).DrawText(spriteBatch, $"Placed: {_placedCovers.Count}", new System.Numerics.Vector2(x, num), new Color(150, 150, 160));
		num += 20;
		DrawPropertyControls(spriteBatch, fontSystem, pixel, x, num, width);
		// This 122 px step skips past the flip row and the four slider rows drawn by
		// DrawPropertyControls.
		num += 122;
		((SpriteFontBase)font2).DrawText(spriteBatch, "Left click: Place/Select | Right click: Remove", new System.Numerics.Vector2(x, num), new Color(150, 150, 160));
		num += 16;
		((SpriteFontBase)font2).DrawText(spriteBatch, "Delete: Remove selected | M: Move selected", new System.Numerics.Vector2(x, num), new Color(150, 150, 160));
	}

	private void DrawPropertyControls(SpriteBatch spriteBatch, FontSystem fontSystem, Texture2D pixel, int x, int y, int width)
	{
		DynamicSpriteFont font = fontSystem.GetFont(11f);
		Color rect = (_newFlipHorizontal ? ButtonActiveBg : ButtonBg);
		DrawRect(spriteBatch, pixel, _flipButtonRect, rect);
		DrawRectOutline(spriteBatch, pixel, _flipButtonRect, TooltipBorder);
		((SpriteFontBase)font).DrawText(spriteBatch, _newFlipHorizontal ? "Flipped" : "Normal", new System.Numerics.Vector2(_flipButtonRect.X + 8, _flipButtonRect.Y + 4), LabelColor);
		Color rect2 = (_reloadButtonHovered ? ButtonHoverBg : ButtonBg);
		DrawRect(spriteBatch, pixel, _reloadButtonRect, rect2);
		DrawRectOutline(spriteBatch, pixel, _reloadButtonRect, TooltipBorder);
		((SpriteFontBase)font).DrawText(spriteBatch, "Reload", new System.Numerics.Vector2(_reloadButtonRect.X + 10, _reloadButtonRect.Y + 4), ValueColor);
		y += 28;
		((SpriteFontBase)font).DrawText(spriteBatch, "Scale:", new System.Numerics.Vector2(x, y), LabelColor);
		// Each slider position reverses its mapping in HandleSliderInput. For example, a scale of
		// 1.55 gives (1.55 - 0.1) / 2.9 = 0.5.
		DrawSlider(spriteBatch, pixel, _scaleSliderRect, (_newScale - 0.1f) / 2.9f);
		((SpriteFontBase)font).DrawText(spriteBatch, $"{_newScale:F2}", new System.Numerics.Vector2(_scaleSliderRect.Right + 5, y), ValueColor);
		y += 22;
		((SpriteFontBase)font).DrawText(spriteBatch, "Off X:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _offsetXSliderRect, (_newOffsetX + 50f) / 100f);
		((SpriteFontBase)font).DrawText(spriteBatch, $"{_newOffsetX:F0}", new System.Numerics.Vector2(_offsetXSliderRect.Right + 5, y), ValueColor);
		y += 22;
		((SpriteFontBase)font).DrawText(spriteBatch, "Off Y:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _offsetYSliderRect, (_newOffsetY + 50f) / 100f);
		((SpriteFontBase)font).DrawText(spriteBatch, $"{_newOffsetY:F0}", new System.Numerics.Vector2(_offsetYSliderRect.Right + 5, y), ValueColor);
		y += 22;
		((SpriteFontBase)font).DrawText(spriteBatch, "Depth:", new System.Numerics.Vector2(x, y), LabelColor);
		DrawSlider(spriteBatch, pixel, _depthOffsetSliderRect, (_newDepthOffset + 100f) / 200f);
		((SpriteFontBase)font).DrawText(spriteBatch, $"{_newDepthOffset:F0}", new System.Numerics.Vector2(_depthOffsetSliderRect.Right + 5, y), ValueColor);
	}

	private void DrawSlider(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, float value)
	{
		DrawRect(spriteBatch, pixel, rect, SliderBg);
		int num = (int)((float)rect.Width * Math.Clamp(value, 0f, 1f));
		if (num > 0)
		{
			Rectangle rect2 = new Rectangle(rect.X, rect.Y, num, rect.Height);
			DrawRect(spriteBatch, pixel, rect2, SliderFill);
		}
		// The 6 px handle is centred on the fill edge, so at 0 or 1 it extends 3 px past the
		// track.
		int num2 = rect.X + num - 3;
		Rectangle rect3 = new Rectangle(num2, rect.Y - 2, 6, rect.Height + 4);
		DrawRect(spriteBatch, pixel, rect3, LabelColor);
	}

	public void DrawWorldOverlay(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer, MapEditorRenderer editorRenderer)
	{
		if (_pixel == null)
		{
			return;
		}
		// Placed covers are outlined in orange, and the selected one is drawn thicker in the
		// highlight colour.
		foreach (var (num, x, y, _, _, _, _, _) in _placedCovers)
		{
			Color color = ((num == _selectedCoverId) ? SelectedHighlight : Color.Orange);
			int thickness = ((num == _selectedCoverId) ? 3 : 2);
			editorRenderer.DrawIsometricTileOutline(spriteBatch, mapRenderer, x, y, color, thickness);
		}
		// The hover outline is skipped for the selected cover so it does not hide the selection
		// outline.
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
		Vector2 vector = mapRenderer.EntityToWorld(cover.EntityX, cover.EntityY);
		Vector2 screenPos = mapRenderer.WorldToScreen(vector);
		DrawCrosshair(spriteBatch, screenPos, Color.White, 8, "Origin");
		if (anchorPoints.CoverOffset.X != 0f || anchorPoints.CoverOffset.Y != 0f)
		{
			// The cover anchor offset is multiplied by the instance scale, while effect anchors
			// below are added unscaled. DrawAnchorLabels places its labels with the same rules, so
			// the two must change together.
			Vector2 vector2 = vector + anchorPoints.CoverOffset * cover.InstanceScale;
			Vector2 screenPos2 = mapRenderer.WorldToScreen(vector2);
			DrawCrosshair(spriteBatch, screenPos2, Color.Cyan, 6, "Cover Anchor");
		}
		foreach (var effectAnchor in anchorPoints.EffectAnchors)
		{
			string item = effectAnchor.Item1;
			Vector2 item2 = effectAnchor.Item2;
			Vector2 vector3 = vector + item2;
			Vector2 screenPos3 = mapRenderer.WorldToScreen(vector3);
			DrawCrosshair(spriteBatch, screenPos3, Color.Yellow, 6, item);
		}
		DrawAnchorLabels(spriteBatch, font, mapRenderer, vector, anchorPoints, cover.InstanceScale);
	}

	private void DrawCrosshair(SpriteBatch spriteBatch, Vector2 screenPos, Color color, int size, string? label = null)
	{
		if (_pixel != null)
		{
			int num = size / 2;
			int x = (int)screenPos.X;
			int y = (int)screenPos.Y;
			spriteBatch.Draw(_pixel, new Rectangle(x - num, y, size, 2), color);
			spriteBatch.Draw(_pixel, new Rectangle(x, y - num, 2, size), color);
			spriteBatch.Draw(_pixel, new Rectangle(x - 1, y - 1, 3, 3), color);
		}
	}

	private void DrawAnchorLabels(SpriteBatch spriteBatch, DynamicSpriteFont font, MapRenderer mapRenderer, Vector2 coverWorldPos, ComposedCoverSystem.AnchorPointInfo anchorInfo, float instanceScale)
	{
		Vector2 vector = mapRenderer.WorldToScreen(coverWorldPos);
		((SpriteFontBase)font).DrawText(spriteBatch, "Origin", new System.Numerics.Vector2(vector.X + 10f, vector.Y - 5f), Color.White);
		if (anchorInfo.CoverOffset.X != 0f || anchorInfo.CoverOffset.Y != 0f)
		{
			Vector2 vector2 = coverWorldPos + anchorInfo.CoverOffset * instanceScale;
			Vector2 vector3 = mapRenderer.WorldToScreen(vector2);
			((SpriteFontBase)font).DrawText(spriteBatch, $"Cover ({anchorInfo.CoverOffset.X:F0},{anchorInfo.CoverOffset.Y:F0})", new System.Numerics.Vector2(vector3.X + 10f, vector3.Y - 5f), Color.Cyan);
		}
		foreach (var (text, vector5) in anchorInfo.EffectAnchors)
		{
			Vector2 vector4 = coverWorldPos + vector5;
			Vector2 vector6 = mapRenderer.WorldToScreen(vector4);
			((SpriteFontBase)font).DrawText(spriteBatch, $"{text} ({vector5.X:F0},{vector5.Y:F0})", new System.Numerics.Vector2(vector6.X + 10f, vector6.Y - 5f), Color.Yellow);
		}
	}

	private void DrawCoverTooltip(SpriteBatch spriteBatch, FontSystem fontSystem, MapRenderer mapRenderer)
	{
		if (_hoveredCoverInfo == null || _pixel == null)
		{
			return;
		}
		DynamicSpriteFont font = fontSystem.GetFont(11f);
		ComposedCoverSystem.CoverInfo hoveredCoverInfo = _hoveredCoverInfo;
		List<string> list = new List<string>
		{
			hoveredCoverInfo.Name ?? "",
			$"Position: ({hoveredCoverInfo.EntityX}, {hoveredCoverInfo.EntityY})",
			$"Scale: {hoveredCoverInfo.Scale:F2}",
			$"Offset: ({hoveredCoverInfo.OffsetX:F0}, {hoveredCoverInfo.OffsetY:F0})",
			hoveredCoverInfo.FlipHorizontal ? "Flipped: Yes" : "Flipped: No",
			hoveredCoverInfo.CastsLight ? $"Light: Yes ({hoveredCoverInfo.EffectCount} effects)" : "Light: No"
		};
		float num = 0f;
		foreach (string item in list)
		{
			Vector2 vector = ((SpriteFontBase)font).MeasureString(item);
			if (vector.X > num)
			{
				num = vector.X;
			}
		}
		int num2 = (int)num + 16;
		// Each line takes 14 px, plus 12 px of padding. With the six lines below, the tooltip is
		// 96 px tall.
		int num3 = list.Count * 14 + 12;
		Vector2 vector2 = mapRenderer.EntityToWorld(_hoveredCoverInfo.EntityX, _hoveredCoverInfo.EntityY);
		Vector2 vector3 = mapRenderer.WorldToScreen(vector2);
		int num4 = (int)vector3.X + 20;
		int num5 = (int)vector3.Y - num3 - 10;
		if (_graphicsDevice != null)
		{
			Viewport viewport = _graphicsDevice.Viewport;
			// The tooltip is pulled left when it would cross the right edge of the viewport. When
			// it would go above the top, it is shown below the cover instead.
			if (num4 + num2 > viewport.Width)
			{
				num4 = viewport.Width - num2 - 5;
			}
			if (num5 < 5)
			{
				num5 = (int)vector3.Y + 20;
			}
		}
		Rectangle rect = new Rectangle(num4, num5, num2, num3);
		DrawRect(spriteBatch, _pixel, rect, TooltipBg);
		DrawRectOutline(spriteBatch, _pixel, rect, TooltipBorder);
		int num6 = num5 + 6;
		int num7 = 0;
		foreach (string item2 in list)
		{
			// The first line, the cover name, is drawn in the value colour so it stands out.
			Color color = ((num7 == 0) ? ValueColor : LabelColor);
			((SpriteFontBase)font).DrawText(spriteBatch, item2, new System.Numerics.Vector2(num4 + 8, num6), color);
			num6 += 14;
			num7++;
		}
	}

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

	public void OnMapRightClick(int entityX, int entityY)
	{
		RemoveCoverAt(entityX, entityY);
	}

	private void PlaceCover(int entityX, int entityY)
	{
		if (_composedCoverSystem == null || _selectedCoverIndex < 0 || _selectedCoverIndex >= _availableCovers.Count)
		{
			DebugConsole.Instance.Log("ERROR: No composed cover selected");
			return;
		}
		string text = _availableCovers[_selectedCoverIndex];
		// A depth of exactly 0 is passed as null, and is saved as null in the map data.
		float? num = ((_newDepthOffset == 0f) ? ((float?)null) : new float?(_newDepthOffset));
		int num2 = _composedCoverSystem.SpawnCover(text, entityX, entityY, _newFlipHorizontal, _newScale, _newOffsetX, _newOffsetY, num);
		// A negative id means the spawn failed. In that case nothing is added to the mirror or the
		// map data.
		if (num2 >= 0)
		{
			_placedCovers.Add((num2, entityX, entityY, text, _newFlipHorizontal, _newScale, _newOffsetX, _newOffsetY));
			DebugConsole.Instance.Log($"Placed: {text} at ({entityX}, {entityY})");
			MapData? currentMap = _mapLoader.CurrentMap;
			if (currentMap != null)
			{
				currentMap.ComposedCovers.Items.Add(new ComposedCoverPlacement
				{
					Name = text,
					X = entityX,
					Y = entityY,
					FlipHorizontal = _newFlipHorizontal,
					Scale = _newScale,
					OffsetX = _newOffsetX,
					OffsetY = _newOffsetY,
					DepthOffset = num
				});
			}
		}
		else
		{
			DebugConsole.Instance.Log("ERROR: Failed to place " + text);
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
	/// The position and name are read before RemoveCover, because they are needed afterwards to
	/// find the saved placement.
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
		// The loops run backwards and stop at the first hit, so only one matching entry is removed
		// from each list.
		for (int num = _placedCovers.Count - 1; num >= 0; num--)
		{
			if (_placedCovers[num].id == coverId)
			{
				_placedCovers.RemoveAt(num);
				DebugConsole.Instance.Log($"Removed: {coverName} at ({entityX}, {entityY})");
				break;
			}
		}
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap != null)
		{
			for (int num2 = currentMap.ComposedCovers.Items.Count - 1; num2 >= 0; num2--)
			{
				ComposedCoverPlacement composedCoverPlacement = currentMap.ComposedCovers.Items[num2];
				if (composedCoverPlacement.X == entityX && composedCoverPlacement.Y == entityY && composedCoverPlacement.Name == coverName)
				{
					currentMap.ComposedCovers.Items.RemoveAt(num2);
					break;
				}
			}
		}
		if (_selectedCoverId == coverId)
		{
			_selectedCoverId = -1;
		}
	}

	private void SelectCoverAt(int entityX, int entityY)
	{
		if (_composedCoverSystem != null)
		{
			ComposedCoverSystem.CoverInfo coverInfoAt = _composedCoverSystem.GetCoverInfoAt(entityX, entityY);
			if (coverInfoAt != null)
			{
				_selectedCoverId = coverInfoAt.Id;
				// Selecting copies the instance's values into the controls. Later slider moves
				// start from its current state instead of overwriting it with stale values.
				_newFlipHorizontal = coverInfoAt.FlipHorizontal;
				_newScale = coverInfoAt.Scale;
				_newOffsetX = coverInfoAt.OffsetX;
				_newOffsetY = coverInfoAt.OffsetY;
				_newDepthOffset = coverInfoAt.DepthOffset;
				DebugConsole.Instance.Log($"Selected: {coverInfoAt.Name} (ID: {coverInfoAt.Id})");
			}
			else
			{
				// Clicking an empty tile with the select tool clears the selection.
				_selectedCoverId = -1;
			}
		}
	}

	/// <summary>
	/// Moving takes two clicks. The first picks the cover under the cursor, and the second sends it
	/// to the clicked tile.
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
		// Only the position arguments are given, so the instance's other values are left as
		// passed.
		_composedCoverSystem.UpdateCover(coverId, null, null, null, null, newX, newY);
		MapData? currentMap = _mapLoader.CurrentMap;
		if (currentMap != null)
		{
			foreach (ComposedCoverPlacement item in currentMap.ComposedCovers.Items)
			{
				// The saved placement is matched on the old position, captured before the update.
				if (item.X == entityX && item.Y == entityY && item.Name == cover.CoverName)
				{
					item.X = newX;
					item.Y = newY;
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

	private void DrawRectOutline(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color, int thickness = 1)
	{
		spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
		spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
		spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
		spriteBatch.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
	}

	/// <summary>
	/// Only the pixel texture created in Initialize is owned here. The other renderers and systems
	/// are passed in and are not disposed.
	/// </summary>
	public void Dispose()
	{
		(_pixel as IDisposable)?.Dispose();
	}
}
