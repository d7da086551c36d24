/*
 * Shows a movable window with a portrait on the left and a scrollable six-column grid of face IDs
 * on the right, and sends a ChangeFace action over the network when the player applies a new face.
 * Open fills the face list from the atlas for the given body, centers the window and starts
 * loading the portrait on a worker thread. Update uploads that portrait on the game thread and
 * handles dragging, scrolling, hover, selection, close and apply. Draw reads the same state to
 * paint the panels, highlights and buttons. Hit-testing in Update and layout in Draw repeat the
 * same grid arithmetic, so the two must change together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.IO;
using System.Threading.Tasks;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Packets;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Point = Microsoft.Xna.Framework.Point;

namespace RenraDex.Game.UI;

/// <summary>
/// Face picker window that combines an NPC portrait preview on the left
/// with a 6×6 face grid on the right. Click a face to select it, then Apply.
/// </summary>
public class FacePickerWindow : IUiSurface
{
    private readonly NetworkManager _networkManager;
    private readonly PlayerFaceAtlas _faceAtlas;
    private readonly Theme _theme;

    /// <summary>
    /// The window is 540 wide: a 160-pixel portrait panel beside a 380-pixel content panel that
    /// holds the grid and the Apply button.
    /// </summary>
    private const int PortraitPanelWidth = 160;
    private const int ContentWidth = 380;
    private const int WindowWidth = PortraitPanelWidth + ContentWidth;
    private const int WindowHeight = 480;
    private const int TitleBarHeight = 40;
    private const int Columns = 6;
    /// <summary>
    /// The grid pitch is CellSize + CellPadding = 57 pixels, so six columns plus a leading pad span
    /// 6*57+5 = 347 pixels.
    /// </summary>
    private const int CellSize = 52;
    private const int CellPadding = 5;
    private const int GridPadding = 10;
    private const int BottomBarHeight = 44;

    public bool IsVisible => _visible;

    private bool _visible;
    private Vector2 _position;
    /// <summary>
    /// _currentFace is the face treated as already applied and _selectedFace is the grid choice; -1
    /// means none for hover and selection, and Apply is enabled only when the two differ.
    /// </summary>
    private int _currentFace;
    private int _hoveredFace = -1;
    private int _selectedFace = -1;
    /// <summary>
    /// Counts whole grid rows hidden above the six visible rows, not pixels.
    /// </summary>
    private int _scrollOffset;
    private uint _playerUID;
    private bool _isDragging;
    private Vector2 _dragOffset;
    private bool _closeButtonHovered;
    private bool _applyHovered;
    /// <summary>
    /// Previous frame's mouse state, used to detect press and release edges and wheel movement.
    /// </summary>
    private MouseState _prevMouse;

    // Portrait (NPC image)
    private Texture2D? _portraitTexture;
    /// <summary>
    /// Filled by the worker in LoadPortrait and consumed by Update; _portraitReady is volatile and
    /// written after the pixels and size, so once Update reads it as true the array and size are
    /// visible too.
    /// </summary>
    private Color[]? _pendingPortraitPixels;
    private int _pendingPortraitWidth;
    private int _pendingPortraitHeight;
    private volatile bool _portraitReady;

    // Available face IDs for this body type
    private readonly System.Collections.Generic.List<int> _availableFaces = new();

    public FacePickerWindow(NetworkManager networkManager, PlayerFaceAtlas faceAtlas, Theme theme)
    {
        _networkManager = networkManager;
        _faceAtlas = faceAtlas;
        _theme = theme;
    }

    /// <summary>Open the picker for the given player, body type, and current face.</summary>
    public void Open(ushort currentFace, uint body, uint playerUID)
    {
        _currentFace = currentFace;
        // Selection starts on the current face, so Apply stays disabled until a different face is
        // clicked.
        _selectedFace = currentFace;
        _playerUID = playerUID;
        _scrollOffset = 0;
        _hoveredFace = -1;

        // Determine available faces based on body type
        bool isPm = body is 1003 or 1004 or 2001;

        _availableFaces.Clear();
        if (isPm)
        {
            for (int f = 1; f <= 49; f++)
                if (_faceAtlas.HasFace(f)) _availableFaces.Add(f);
        }
        else
        {
            for (int f = 201; f <= 250; f++)
                if (_faceAtlas.HasFace(f)) _availableFaces.Add(f);
        }

        // Center on screen
        var vp = Game1.Instance.GraphicsDevice.Viewport;
        // Integer division centers the 540x480 window in the viewport.
        _position = new Vector2(
            (vp.Width - WindowWidth) / 2,
            (vp.Height - WindowHeight) / 2);

        // Fixed preview portrait
        LoadPortrait(250);

        _visible = true;
    }

    public void Close()
    {
        _visible = false;
        // Drops the portrait texture and any pixels not yet uploaded, so the next Open starts a
        // fresh load.
        _portraitTexture?.Dispose();
        _portraitTexture = null;
        _pendingPortraitPixels = null;
        _portraitReady = false;
    }

    public bool IsMouseOver()
    {
        if (!_visible) return false;
        var mouse = Mouse.GetState();
        return mouse.X >= _position.X && mouse.X < _position.X + WindowWidth &&
               mouse.Y >= _position.Y && mouse.Y < _position.Y + WindowHeight;
    }

    public void Update(GameTime gameTime)
    {
        if (!_visible) return;

        // Upload portrait on main thread
        if (_portraitReady && _pendingPortraitPixels != null && _portraitTexture == null)
        {
            try
            {
                var gd = Game1.Instance.GraphicsDevice;
                _portraitTexture = new Texture2D(gd, _pendingPortraitWidth, _pendingPortraitHeight);
                _portraitTexture.SetData(_pendingPortraitPixels);
                _pendingPortraitPixels = null;
            }
            catch { _pendingPortraitPixels = null; }
        }

        var mouse = Mouse.GetState();
        // A click is the frame the left button goes from released to pressed; a release is the
        // opposite edge.
        bool clicked = mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released;
        bool mouseDown = mouse.LeftButton == ButtonState.Pressed;
        bool mouseReleased = mouse.LeftButton == ButtonState.Released && _prevMouse.LeftButton == ButtonState.Pressed;

        int wx = (int)_position.X;
        int wy = (int)_position.Y;

        // Drag title bar or portrait panel
        if (clicked)
        {
            var titleRect = new Rectangle(wx, wy, WindowWidth, TitleBarHeight);
            var portraitRect = new Rectangle(wx, wy, PortraitPanelWidth, WindowHeight);
            // Pressing on the title bar or anywhere in the portrait panel starts a drag, and the
            // offset keeps the grabbed point under the cursor.
            if (titleRect.Contains(mouse.X, mouse.Y) || portraitRect.Contains(mouse.X, mouse.Y))
            {
                _isDragging = true;
                _dragOffset = new Vector2(mouse.X - wx, mouse.Y - wy);
            }
        }
        if (mouseReleased) _isDragging = false;
        if (_isDragging && mouseDown)
        {
            _position = new Vector2(mouse.X - _dragOffset.X, mouse.Y - _dragOffset.Y);
            // Recomputed so every hit test below uses the moved position in the same frame.
            wx = (int)_position.X;
            wy = (int)_position.Y;
        }

        int contentX = wx + PortraitPanelWidth;
        int gridY = wy + TitleBarHeight + GridPadding;
        int gridLeft = contentX + GridPadding;
        int gridWidth = Columns * (CellSize + CellPadding) + CellPadding;
        int totalCols = Columns;
        // Visible rows equal the column count, giving a 6x6 window of 36 cells.
        int gridHeight = totalCols * (CellSize + CellPadding) + CellPadding;
        var gridRect = new Rectangle(gridLeft, gridY, gridWidth, gridHeight);

        // Close button
        var closeRect = GetCloseButtonRect();
        _closeButtonHovered = closeRect.Contains(mouse.X, mouse.Y);
        if (clicked && _closeButtonHovered)
        {
            Close();
            // The early return still stores the mouse state, so edge detection stays in step for
            // the next frame.
            _prevMouse = mouse;
            return;
        }

        // Scroll
        var fullRect = new Rectangle(wx, wy, WindowWidth, WindowHeight);
        if (fullRect.Contains(mouse.X, mouse.Y))
        {
            int scrollDelta = mouse.ScrollWheelValue - _prevMouse.ScrollWheelValue;
            if (scrollDelta != 0)
            {
                int totalRows = (_availableFaces.Count + Columns - 1) / Columns;
                int maxOffset = Math.Max(0, totalRows - totalCols);
                // Each wheel notch is 120 units, and turning up (a positive delta) lowers the
                // offset. With 50 faces, totalRows = (50+5)/6 = 9 and maxOffset = 9-6 = 3; a delta
                // under one notch divides to 0 and does nothing.
                _scrollOffset = Math.Clamp(_scrollOffset - (scrollDelta / 120), 0, maxOffset);
            }
        }

        // Hover face cell
        _hoveredFace = -1;
        if (gridRect.Contains(mouse.X, mouse.Y))
        {
            // With relX = 120 and a pitch of 57, col = 2; row adds _scrollOffset, so at offset 1
            // the top visible row is row 1 and faceIndex = 1*6+2 = 8. Indices past the list end
            // leave no hover.
            int relX = mouse.X - gridRect.X - CellPadding;
            int relY = mouse.Y - gridRect.Y - CellPadding;
            int col = relX / (CellSize + CellPadding);
            int row = (relY / (CellSize + CellPadding)) + _scrollOffset;
            int faceIndex = row * Columns + col;
            if (col >= 0 && col < Columns && faceIndex >= 0 && faceIndex < _availableFaces.Count)
                _hoveredFace = _availableFaces[faceIndex];
        }

        // Click to select face
        if (clicked && _hoveredFace >= 0)
            _selectedFace = _hoveredFace;

        // Apply button
        var applyRect = GetApplyButtonRect(contentX, wy);
        _applyHovered = applyRect.Contains(mouse.X, mouse.Y);
        // A message is sent only for a different face, and _currentFace is updated at once without
        // waiting for any reply, which disables Apply again.
        if (clicked && _applyHovered && _selectedFace >= 0 && _selectedFace != _currentFace)
        {
            var msg = new MsgAction
            {
                ObjId = _playerUID,
                DwParam = (uint)_selectedFace,
                Timestamp = (uint)Environment.TickCount,
                Action = MsgAction.ActionType.ChangeFace
            };
            _networkManager.SendRaw(msg.ToBytes());
            _currentFace = _selectedFace;
            LogFile.Write($"[FacePicker] Sent ChangeFace: {_selectedFace}");
        }

        // Stored last so the next Update compares against this frame's buttons and wheel value.
        _prevMouse = mouse;
    }

    private Rectangle GetCloseButtonRect()
    {
        // A 22x20 button placed 4 pixels in from the window's right edge and 8 below its top.
        return new Rectangle(
            (int)_position.X + PortraitPanelWidth + ContentWidth - 26,
            (int)_position.Y + 8, 22, 20);
    }

    private static Rectangle GetApplyButtonRect(int cx, int wy)
    {
        // y = wy + 480 - 44 - 4 = wy + 432; the button is 360 wide and 32 tall, inset 10 pixels on
        // each side of the content panel.
        int y = wy + WindowHeight - BottomBarHeight - 4;
        int w = ContentWidth - GridPadding * 2;
        return new Rectangle(cx + GridPadding, y, w, BottomBarHeight - 12);
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, FontSystem fontSystem)
    {
        // Nothing is drawn until the face atlas has loaded, even while the window is open.
        if (!_visible || !_faceAtlas.IsLoaded) return;

        var palette = _theme.Palette;
        var uiFont = Game1.Instance?.CinzelFontSystem ?? fontSystem;
        var smallFont = fontSystem.GetFont(14f);

        int wx = (int)_position.X;
        int wy = (int)_position.Y;
        int contentX = wx + PortraitPanelWidth;

        // ── Left: Portrait panel ──
        var portraitRect = new Rectangle(wx, wy, PortraitPanelWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, portraitRect, palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

        if (_portraitTexture != null && !_portraitTexture.IsDisposed)
        {
            // The portrait is scaled to 360 pixels tall, keeping its aspect ratio, centered
            // horizontally on the 160-pixel panel and aligned to the window bottom.
            float aspect = (float)_portraitTexture.Width / _portraitTexture.Height;
            int drawH = 360;
            int drawW = (int)(drawH * aspect);
            int drawX = wx + (PortraitPanelWidth - drawW) / 2;
            int drawY = wy + WindowHeight - drawH;
            spriteBatch.Draw(_portraitTexture,
                new Rectangle(drawX, drawY, drawW, drawH),
                Color.White);
        }

        // Preview label at bottom of portrait panel
        string previewLabel = "Beautician";
        var labelFont = uiFont.GetFont(13f);
        var labelSize = labelFont.MeasureString(previewLabel);
        ProceduralUI.DrawTextSmooth(spriteBatch, labelFont, previewLabel,
            new Vector2(wx + (PortraitPanelWidth - labelSize.X) / 2, wy + WindowHeight - 30),
            palette.InkDark);

        // ── Right: Face grid panel ──
        var contentRect = new Rectangle(contentX, wy, ContentWidth, WindowHeight);
        ProceduralUI.DrawPanel(spriteBatch, pixel, contentRect, palette, _theme.PanelEffect, _theme.NoiseTexture, _theme.StainTexture);

        // Title cartouche
        var titleRect = new Rectangle(contentRect.X + ContentWidth / 2 - 90, contentRect.Y - 16, 180, 32);
        ProceduralUI.DrawCartouche(spriteBatch, pixel, titleRect, palette, "FACE", uiFont);

        // Close button
        var closeRect = GetCloseButtonRect();
        var closeState = _closeButtonHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal;
        ProceduralUI.DrawButton(spriteBatch, pixel, closeRect, palette, closeState);
        var xFont = uiFont.GetFont(13f);
        var xSize = xFont.MeasureString("X");
        ProceduralUI.DrawTextSmooth(spriteBatch, xFont, "X",
            new Vector2(closeRect.X + (closeRect.Width - xSize.X) / 2,
                         closeRect.Y + (closeRect.Height - xSize.Y) / 2 - 1),
            palette.InkDark);

        // ── Face grid ──
        int gridY = wy + TitleBarHeight + GridPadding;
        int gridLeft = contentX + GridPadding;
        int totalCols = Columns;
        // Only the 36 entries starting at row _scrollOffset are drawn; idx restarts at 0, so the
        // first visible face lands in the top-left cell.
        int startIndex = _scrollOffset * Columns;
        int endIndex = Math.Min(startIndex + totalCols * Columns, _availableFaces.Count);

        for (int i = startIndex; i < endIndex; i++)
        {
            int faceNum = _availableFaces[i];
            int idx = i - startIndex;
            int col = idx % totalCols;
            int row = idx / totalCols;

            int x = gridLeft + CellPadding + col * (CellSize + CellPadding);
            int y = gridY + CellPadding + row * (CellSize + CellPadding);

            var cellRect = new Rectangle(x, y, CellSize, CellSize);

            // Slot
            ProceduralUI.DrawSlot(spriteBatch, pixel, cellRect, palette);

            // Current face highlight
            if (faceNum == _currentFace)
                spriteBatch.Draw(pixel, cellRect, new Color(60, 160, 60, 80));
            // Selected face highlight
            else if (faceNum == _selectedFace)
                spriteBatch.Draw(pixel, cellRect, new Color(100, 70, 160, 80));
            // Hover
            else if (faceNum == _hoveredFace)
                spriteBatch.Draw(pixel, cellRect, new Color(palette.Parchment, 0.40f));

            // Face image
            int imgPad = 4;
            var faceRect = new Rectangle(x + imgPad, y + imgPad, CellSize - imgPad * 2, CellSize - imgPad * 2);
            _faceAtlas.DrawFaceRect(spriteBatch, faceNum, faceRect);

            // Border on current/selected
            if (faceNum == _currentFace)
                DrawBorder(spriteBatch, pixel, cellRect, palette.Gold, 2);
            else if (faceNum == _selectedFace)
                DrawBorder(spriteBatch, pixel, cellRect, new Color(180, 140, 255), 2);
        }

        // ── Apply button ──
        var applyRect = GetApplyButtonRect(contentX, wy);
        // Same condition Update checks before sending, so the disabled look matches whether a
        // click would act.
        bool canApply = _selectedFace >= 0 && _selectedFace != _currentFace;
        var applyState = canApply
            ? (_applyHovered ? ProceduralUI.ButtonState.Hover : ProceduralUI.ButtonState.Normal)
            : ProceduralUI.ButtonState.Disabled;
        string applyText = canApply ? "Apply" : "Select a new face";
        ProceduralUI.DrawIconButton(spriteBatch, pixel, applyRect, palette, applyState,
            UiIcon.Appearance, applyText, uiFont);
    }

    /// <summary>Load the NPC portrait image on a background thread.</summary>
    private void LoadPortrait(uint meshId)
    {
        // Clearing state before starting the worker keeps Update from uploading an old portrait
        // while the new one loads.
        _portraitTexture?.Dispose();
        _portraitTexture = null;
        _pendingPortraitPixels = null;
        _portraitReady = false;

        Task.Run(() =>
        {
            try
            {
                // Looks in packaged content first, then on disk; if neither has the file, the
                // portrait stays empty.
                string webpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", $"assets/npcPortraits/{meshId}.webp");
                Stream? stream = null;
                if (RenraDex.Core.Content.ContentFile.Exists(webpPath))
                    stream = RenraDex.Core.Content.ContentFile.OpenRead(webpPath);
                else if (File.Exists(webpPath))
                    stream = File.OpenRead(webpPath);
                if (stream != null)
                {
                    using var _ = stream;
                    using var image = Image.Load<Rgba32>(stream);
                    _pendingPortraitWidth = image.Width;
                    _pendingPortraitHeight = image.Height;

                    var pixels = new Color[image.Width * image.Height];
                    image.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < accessor.Height; y++)
                        {
                            var row = accessor.GetRowSpan(y);
                            for (int x = 0; x < row.Length; x++)
                            {
                                var px = row[x];
                                // Colors are premultiplied by alpha to suit SpriteBatch's default
                                // alpha blending: (200,100,50,128) becomes (100,50,25,128), and
                                // fully transparent pixels become all zero.
                                if (px.A == 0) { pixels[y * image.Width + x] = new Color(0, 0, 0, 0); continue; }
                                float a = px.A / 255f;
                                pixels[y * image.Width + x] = new Color(
                                    (byte)(px.R * a), (byte)(px.G * a), (byte)(px.B * a), px.A);
                            }
                        }
                    });

                    _pendingPortraitPixels = pixels;
                    _portraitReady = true;
                }
            }
            catch (Exception ex)
            {
                // Load errors are only logged, and the window still works without a portrait.
                LogFile.Write("[FacePicker] Failed to load portrait: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Draws four strips of the given thickness along the edges, inside the rectangle.
    /// </summary>
    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, Rectangle rect, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        spriteBatch.Draw(pixel, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    bool IUiSurface.UiVisible => IsVisible;
    Rectangle IUiSurface.UiBounds => new((int)_position.X, (int)_position.Y - 16, WindowWidth, WindowHeight + 16);
    /// <summary>
    /// The drag strip is the top 16-pixel band of the bounds, starting 8 pixels in and ending 48
    /// pixels short of the right edge.
    /// </summary>
    Rectangle IUiSurface.UiDragBounds => new(((IUiSurface)this).UiBounds.X + 8, ((IUiSurface)this).UiBounds.Y, System.Math.Max(0, ((IUiSurface)this).UiBounds.Width - 56), 16);
    void IUiSurface.UiMove(Point d) => _position += d.ToVector2();
}
