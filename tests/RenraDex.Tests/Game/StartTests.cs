/*
 * Exercises the scene manager's deferred scene changes and the performance settings file. The
 * Probe scene counts its enter and exit calls, can run a hook on enter, and exposes whether it is
 * loaded. Each scene test pushes, changes or pops probes and steps Update to see when the switch
 * takes effect. The settings test saves to a fresh temporary folder and loads the values back.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Scenes;
using RenraDex.Game.UI;
using Xunit;

namespace RenraDex.Tests.Game;

public class StartTests
{
    /// <summary>
    /// A scene that does nothing but record its lifecycle; OnEntered lets a test act from inside
    /// OnEnter.
    /// </summary>
    private sealed class Probe : Scene
    {
        public int Entered, Exited;
        public Action OnEntered;
        public Probe() : base(null) { }
        public bool Loaded => IsLoaded;
        public override void OnEnter() { Entered++; OnEntered?.Invoke(); }
        public override void OnExit() => Exited++;
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    [Fact]
    public void ChangeSceneReplacesTheCurrentSceneOnTheNextUpdate()
    {
        var manager = new SceneManager(null);
        var boot = new Probe();
        var next = new Probe();
        manager.PushScene(boot);
        // Pushing only queues the scene; the first Update loads it and makes it current.
        manager.Update(new GameTime());
        Assert.Same(boot, manager.CurrentScene);
        Assert.True(boot.Loaded);

        // ChangeScene is queued too: the old scene stays current until the next Update, which
        // unloads and exits it once and enters the new one once.
        manager.ChangeScene(next);
        Assert.Same(boot, manager.CurrentScene);
        manager.Update(new GameTime());
        Assert.Same(next, manager.CurrentScene);
        Assert.False(boot.Loaded);
        Assert.Equal(1, boot.Exited);
        Assert.Equal(1, next.Entered);

        // A scene that moves on as it enters (the login scene with no server chosen) is replaced next.
        var redirect = new Probe();
        var target = new Probe();
        redirect.OnEntered = () => manager.ChangeScene(target);
        manager.ChangeScene(redirect);
        // The first Update enters redirect, whose hook queues target; the second Update carries
        // out that change.
        manager.Update(new GameTime());
        manager.Update(new GameTime());
        Assert.Same(target, manager.CurrentScene);
    }

    [Fact]
    public void ChangeSceneOnAnEmptyStackKeepsTheFirstScene()
    {
        var manager = new SceneManager(null);
        var first = new Probe();
        // With nothing on the stack the change installs the first scene, and later Updates with
        // nothing queued keep it.
        manager.ChangeScene(first);
        manager.Update(new GameTime());
        manager.Update(new GameTime());
        Assert.Same(first, manager.CurrentScene);
        Assert.True(first.Loaded);
    }

    [Fact]
    public void PopSceneEntersTheSceneBelowAgain()
    {
        var manager = new SceneManager(null);
        var login = new Probe();
        manager.PushScene(login);
        manager.Update(new GameTime());
        manager.PushScene(new Probe());
        manager.Update(new GameTime());
        manager.PopScene();
        manager.Update(new GameTime());
        Assert.Same(login, manager.CurrentScene);
        // Entered counts 2: once when the scene is pushed and once when the scene above it is
        // popped.
        Assert.Equal(2, login.Entered);
    }

    [Fact]
    public void SettingsPersistUnderTheirNamesAndLoadBack()
    {
        string dir = Path.Combine(Path.GetTempPath(), "renradex-settings-" + Guid.NewGuid().ToString("N"));
        // Load points the static settings at the new folder, so Save writes there and not to the
        // real settings.
        PerformanceSettings.Load(dir);
        PerformanceSettings.CompanionCloth = CompanionClothMode.PreBaked;
        PerformanceSettings.RenderScaleIndex = 1;
        PerformanceSettings.HighlightedLootTypes.Add(1088000);
        PerformanceSettings.Save();

        using (var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "performance.json"))))
            Assert.Equal((int)CompanionClothMode.PreBaked, json.RootElement.GetProperty("CompanionCloth").GetInt32());
        // The in-memory values are overwritten before loading, so the asserts below can only pass
        // from what the file held.
        PerformanceSettings.CompanionCloth = CompanionClothMode.Automatic;
        PerformanceSettings.HighlightedLootTypes.Clear();
        PerformanceSettings.Load(dir);
        Assert.Equal(CompanionClothMode.PreBaked, PerformanceSettings.CompanionCloth);
        Assert.Contains(1088000u, PerformanceSettings.HighlightedLootTypes);
        Assert.Equal(PerformanceSettings.RenderScaleOptions[1], PerformanceSettings.RenderScaleFloat);
        Directory.Delete(dir, true);
    }
}
