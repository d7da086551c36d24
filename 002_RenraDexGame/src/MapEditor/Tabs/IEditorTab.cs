using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Game.Maps;
using System;

namespace RenraDex.Game.MapEditor.Tabs
{
    /// <summary>
    /// Interface for editor tabs displayed in the sidebar.
    /// </summary>
    public interface IEditorTab : IDisposable
    {
        /// <summary>
        /// Label shown for this tab in the sidebar.
        /// </summary>
        string TabName { get; }

        /// <summary>
        /// Called once with the device before any drawing, so a tab can create textures or other
        /// GPU resources it owns and later releases in Dispose.
        /// </summary>
        void Initialize(GraphicsDevice graphicsDevice);
        /// <summary>
        /// Reloads the tab's data so its lists and previews match current map state; callable again
        /// after Initialize.
        /// </summary>
        void RefreshData();

        /// <summary>
        /// Handle input and update state.
        /// </summary>
        void Update(GameTime gameTime, MouseState mouseState, KeyboardState keyState,
            ToolType tool, int hoveredEntityX, int hoveredEntityY, bool hasHoveredPosition,
            Rectangle contentRect);

        /// <summary>
        /// Draw the tab's sidebar UI.
        /// </summary>
        void Draw(SpriteBatch spriteBatch, FontStashSharp.FontSystem fontSystem,
            Rectangle contentRect, Texture2D pixel);

        /// <summary>
        /// Draw the tab's world-space overlay (highlighted cells, preview, etc.).
        /// </summary>
        void DrawWorldOverlay(SpriteBatch spriteBatch, FontStashSharp.FontSystem fontSystem,
            MapRenderer mapRenderer, MapEditorRenderer editorRenderer);

        /// <summary>
        /// Handle a map click from the canvas.
        /// </summary>
        void OnMapClick(int entityX, int entityY, ToolType tool);

        /// <summary>
        /// Handle a right-click on the map (eyedropper, context menu, etc.).
        /// </summary>
        void OnMapRightClick(int entityX, int entityY);

        /// <summary>
        /// Handle char text input (forwarded from MapEditorScene).
        /// </summary>
        void OnTextInput(char c) { }
    }
}
