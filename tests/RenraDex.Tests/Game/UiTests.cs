/*
 * Tests for the game's UI helpers: an amount dialog's key handling, a frame-time histogram, GM
 * catalog filtering and paging with its command strings, click detection, window layout and an
 * effect tester's filter reset. Each test builds its own objects, and Press and Mouse only
 * fabricate input states, so no state is shared between tests.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Models.Skills;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.Effects;
using RenraDex.Game.UI;
using Xunit;

namespace RenraDex.Tests.Game;

public class UiTests
{
    /// <summary>
    /// Sends a key-down frame and then an empty frame, so the same key pressed twice in a row, as
    /// with D0, D0 below, counts as two presses.
    /// </summary>
    private static void Press(AmountInputDialog dialog, Keys key)
    {
        dialog.Update(new GameTime(), new MouseState(), new KeyboardState(key));
        dialog.Update(new GameTime(), new MouseState(), new KeyboardState());
    }

    [Fact]
    public void AmountInputSkipsLeadingZeroAndDigitsOverTheMaximum()
    {
        var dialog = new AmountInputDialog();
        long? confirmed = null;
        dialog.Show("Drop", "How many?", 500, amount => confirmed = amount);
        // Leading 0 is skipped, then 5, 50, 500; the last 0 would make 5000, above the 500
        // maximum, so it is dropped.
        foreach (var key in new[] { Keys.D0, Keys.D5, Keys.NumPad0, Keys.D0, Keys.D0 })
            Press(dialog, key);
        Press(dialog, Keys.Enter);
        Assert.Equal(500, confirmed);
        Assert.False(dialog.IsVisible);

        dialog.Show("Drop", "How many?", 500, amount => confirmed = amount);
        Press(dialog, Keys.D7);
        // Backspace empties the input, and Enter on empty input is expected to confirm 0.
        Press(dialog, Keys.Back);
        Press(dialog, Keys.Enter);
        Assert.Equal(0, confirmed);
    }

    [Fact]
    public void FrameHistogramSummarisesFiniteSamples()
    {
        var histogram = new FrameDurationHistogram();
        // Ten 10 ms samples plus one 40 ms sample; NaN and the negative value are expected to be
        // ignored, giving a count of 11 and a mean of 140/11.
        for (int i = 0; i < 10; i++) histogram.Add(10);
        histogram.Add(40);
        histogram.Add(double.NaN);
        histogram.Add(-1);
        var summary = histogram.Read();
        Assert.Equal(11, summary.Count);
        Assert.Equal(140 / 11.0, summary.MeanMs, 6);
        Assert.Equal(10, summary.P50UpperMs);
        Assert.Equal(40, summary.P99UpperMs);
        // Only the 40 ms sample exceeds 16 and 33 ms, and none exceeds 50.
        Assert.Equal((1, 1, 0), (summary.Over16Ms, summary.Over33Ms, summary.Over50Ms));

        // Past one second a sample lands in the overflow bucket, whose percentile is the true max.
        histogram.Add(2500);
        Assert.Equal(2500, histogram.Read().P99UpperMs);
        histogram.Reset();
        Assert.Equal(default, histogram.Read());
    }

    [Fact]
    public void GmCatalogFiltersSelectsAndPages()
    {
        var state = new GmCatalogState();
        state.SetEntries(new[]
        {
            new GmMenuEntry(3, "blade", "Weapons", 10, 9, ""),
            new GmMenuEntry(1, "Bow", "Weapons", 5, 3, ""),
            new GmMenuEntry(2, "Armor", "Armor", 1, 7, ""),
        });
        // Entries are expected sorted by name regardless of case: Armor, blade, Bow.
        Assert.Equal(new uint[] { 2, 3, 1 }, state.Entries.Select(e => e.Id));

        state.SetFilter(category: "Weapons", quality: 0);
        Assert.Equal(1u, Assert.Single(state.Filtered).Id);
        // Prefix "b" keeps blade and Bow, so id 3 can be selected; narrowing to "bo" drops blade
        // and clears the selection.
        state.SetFilter(prefix: "b");
        state.Select(3);
        Assert.Equal(3u, state.Selected.Id);
        state.SetFilter(prefix: "bo");
        Assert.Null(state.Selected);

        state.SetFilter();
        // Three entries at two per page make pages 0 and 1, so page 9 is clamped to 1, which holds
        // only Bow.
        state.Page = 9;
        Assert.Equal(1u, Assert.Single(state.PageEntries(2)).Id);
        Assert.Equal(1, state.Page);

        Assert.Equal("!item 410001 12 0 0 0 0 1 0", GmMenuCommands.Item(410001, 12, 0, 0, 0, 0, 1, 0));
        // 12 is accepted in the second argument but 13 throws.
        Assert.Throws<ArgumentException>(() => GmMenuCommands.Item(410001, 13, 0, 0, 0, 0, 1, 0));
        Assert.True(GmMenuCommands.CanOpen(0, "Hero[GM]"));
        Assert.False(GmMenuCommands.CanOpen(1, "Hero"));
    }

    /// <summary>
    /// Only the left button follows the flag; the scroll value is 0.
    /// </summary>
    private static MouseState Mouse(int x, int y, bool down) =>
        new(x, y, 0, down ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
            ButtonState.Released, ButtonState.Released, ButtonState.Released);

    [Fact]
    public void ClickNeedsPressAndReleaseOnTheRegionWithoutDragging()
    {
        var bounds = new Rectangle(0, 0, 100, 100);
        var gesture = new UiClickGesture();
        Assert.False(gesture.Update(Mouse(10, 10, true), bounds));
        // Moving 3 px and 2 px stays within tolerance, so release inside completes the click.
        Assert.True(gesture.Update(Mouse(13, 12, false), bounds));

        // A press that starts outside never latches, even when released inside.
        Assert.False(gesture.Update(Mouse(150, 10, true), bounds));
        Assert.False(gesture.Update(Mouse(10, 10, false), bounds));

        // Moving more than 4 px cancels the click, even back at the origin.
        Assert.False(gesture.Update(Mouse(10, 10, true), bounds));
        Assert.False(gesture.Update(Mouse(20, 10, true), bounds));
        Assert.False(gesture.Update(Mouse(10, 10, false), bounds));
    }

    [Fact]
    public void LayoutPlacesWindowsOpenedTogetherApart()
    {
        var layout = new UiSurfaceLayout();
        var at = new[] { new Rectangle(500, 200, 300, 200), new Rectangle(500, 200, 300, 200), new Rectangle(500, 200, 300, 200) };
        for (int i = 0; i < at.Length; i++)
        {
            // Copies the loop index so each closure keeps its own window; capturing i would see 3
            // after the loop.
            int n = i;
            // Offset mutates the array element in place, so moves made by the layout reach the
            // rectangles checked below.
            layout.Track(new UiSurfaceBinding(() => true, () => at[n], d => at[n].Offset(d)));
        }
        layout.Arrange(new Rectangle(0, 0, 1280, 720), 0);
        for (int i = 0; i < at.Length; i++)
            for (int j = i + 1; j < at.Length; j++)
                Assert.False(at[i].Intersects(at[j]), $"windows {i} and {j} overlap");
        layout.Dispose();
    }

    [Fact]
    public void EffectTesterReopensUnfilteredAfterClosingWithAFilterTyped()
    {
        string content = Directory.CreateTempSubdirectory("rdx-fx-").FullName;
        foreach (var name in new[] { "BigFire", "IceShard" })
        {
            Directory.CreateDirectory(Path.Combine(content, "effects", "modern", name));
            File.WriteAllText(Path.Combine(content, "effects", "modern", name, "effect.json"), "{}");
        }
        // Creates the manager without running its constructor.
        var resources = (ModelResourceManager)RuntimeHelpers.GetUninitializedObject(typeof(ModelResourceManager));
        var tester = new EffectTesterUI(new EffectManager(null, resources, null, content), () => 0, null);
        var view = new Rectangle(0, 0, 1280, 720);
        tester.Toggle();
        // A click on the filter box (x 950..1250, y 170..196) and "f" in the same frame.
        tester.Update(new GameTime(), Mouse(1000, 180, true), new KeyboardState(Keys.F), view);
        // Closes and reopens the tester after the click and the "f" key were handled in one frame.
        tester.Toggle();
        tester.Toggle();
        var shown = (List<string>)typeof(EffectTesterUI).GetField("_filteredModernEffects", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tester);
        // A lingering "f" filter would hide IceShard, so both names show the filter was cleared.
        Assert.Equal(new[] { "BigFire", "IceShard" }, shown);
        Directory.Delete(content, true);
    }
}
