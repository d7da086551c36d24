using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Scenes;

/// <summary>
/// Manages game scenes with stack-based navigation
/// </summary>
public class SceneManager : IDisposable
{
    private readonly Game1 _game;
    private readonly Stack<Scene> _sceneStack = new();
    private Scene? _pendingScene;
    private bool _pendingPop;
    
    public Scene? CurrentScene => _sceneStack.Count > 0 ? _sceneStack.Peek() : null;
    
    public SceneManager(Game1 game)
    {
        _game = game;
    }
    
    /// <summary>
    /// Push a new scene onto the stack
    /// </summary>
    public void PushScene(Scene scene)
    {
        // Only the last scene set before the next Update is applied; an earlier pending push is
        // overwritten.
        _pendingScene = scene;
    }
    
    /// <summary>
    /// Pop the current scene from the stack
    /// </summary>
    public void PopScene()
    {
        _pendingPop = true;
    }
    
    /// <summary>
    /// Change to a new scene (replaces the current scene)
    /// </summary>
    public void ChangeScene(Scene scene)
    {
        // Pop and push both run on the next Update, so the old scene is disposed before the new
        // one loads.
        _pendingPop = true;
        _pendingScene = scene;
    }
    
    public void Update(GameTime gameTime)
    {
        // Process pending scene changes
        ProcessPendingChanges();
        
        // Update current scene
        CurrentScene?.Update(gameTime);
    }
    
    public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        // Draw current scene
        CurrentScene?.Draw(gameTime, spriteBatch);
    }

    /// <summary>
    /// Draw overlay elements on top of everything for the frame.
    /// </summary>
    public void DrawOverlay(GameTime gameTime, SpriteBatch spriteBatch)
    {
        CurrentScene?.DrawOverlay(gameTime, spriteBatch);
    }

    public void OnWindowResize(int width, int height)
    {
        CurrentScene?.OnWindowResize(width, height);
    }
    
    private void ProcessPendingChanges()
    {
        // A pop on an empty stack has nothing to pop and is dropped.
        if (_pendingPop && _sceneStack.Count > 0)
        {
            var oldScene = _sceneStack.Pop();
            oldScene.OnExit();
            oldScene.Dispose();
            _pendingPop = false;
            // Without a change the scene below is shown again; a change it asks for as it enters
            // stays pending for the next Update.
            if (_pendingScene == null)
            {
                CurrentScene?.OnEnter();
                return;
            }
        }
        _pendingPop = false;
        
        if (_pendingScene != null)
        {
            // Taken first, so a change the new scene asks for while loading or entering stays
            // pending for the next Update.
            var scene = _pendingScene;
            _pendingScene = null;
            // With a change, the popped scene already got OnExit, so this call reaches the scene
            // below it, which becomes hidden by the push.
            CurrentScene?.OnExit();
            // LoadContent runs before the push, so a scene that changes scenes while loading
            // queues that change for the next Update.
            scene.LoadContent();
            _sceneStack.Push(scene);
            scene.OnEnter();
        }
    }
    
    public void Dispose()
    {
        while (_sceneStack.Count > 0)
        {
            _sceneStack.Pop().Dispose();
        }
        GC.SuppressFinalize(this);
    }
}
