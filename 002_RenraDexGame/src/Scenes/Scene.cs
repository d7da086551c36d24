using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Base class for all game scenes
/// </summary>
public abstract class Scene : IDisposable
{
    /// <summary>
    /// The owning game, used for graphics, fonts and the scene manager.
    /// </summary>
    protected Game1 Game { get; }
    protected bool IsLoaded { get; private set; }
    
    protected Scene(Game1 game)
    {
        Game = game;
    }
    
    /// <summary>
    /// Load scene content. Called when scene becomes active.
    /// </summary>
    public virtual void LoadContent()
    {
        // Overrides must call the base so IsLoaded tracks the load state.
        IsLoaded = true;
    }
    
    /// <summary>
    /// Unload scene content. Called when scene is removed.
    /// </summary>
    public virtual void UnloadContent()
    {
        IsLoaded = false;
    }
    
    /// <summary>
    /// Called when scene becomes visible
    /// </summary>
    public virtual void OnEnter() { }
    
    /// <summary>
    /// Called when scene is hidden
    /// </summary>
    public virtual void OnExit() { }
    
    /// <summary>
    /// Called when the game window is resized. Override to update layout-dependent positions.
    /// </summary>
    public virtual void OnWindowResize(int width, int height) { }

    /// <summary>
    /// Draw overlay elements that must appear on top of everything else rendered for
    /// the frame.
    /// </summary>
    public virtual void DrawOverlay(GameTime gameTime, SpriteBatch spriteBatch) { }

    /// <summary>
    /// Update scene logic
    /// </summary>
    public abstract void Update(GameTime gameTime);
    
    /// <summary>
    /// Draw scene content
    /// </summary>
    public abstract void Draw(GameTime gameTime, SpriteBatch spriteBatch);
    
    /// <summary>
    /// Dispose always unloads, so a removed scene does not need a separate UnloadContent call.
    /// </summary>
    public virtual void Dispose()
    {
        UnloadContent();
        GC.SuppressFinalize(this);
    }
}
