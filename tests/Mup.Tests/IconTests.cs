/*
 * Drives the running window against a live desktop icon view, skipping itself wherever
 * HasDesktopView finds no view with icons. The first test sorts five desktop files and checks
 * where the icons land: new folders inside the default area, the excluded file unmoved, no two
 * icons on one spot. It then checks that undo puts every icon back. The second test saves the
 * layout twice, moves an icon between the saves, restores the older layout, and arranges the
 * folders into the top area. Both tests empty the desktop before and after.
 */
using System.Text.Json;
using Mup.Core;
using Mup.Core.Layout;
using Welsarel.Core;
using Welsarel.Windows;
using Xunit;

namespace Mup.Tests;

/// <summary>The desktop icon jobs, on the stand-in for Explorer's desktop view where it is installed.</summary>
public class IconTests
{
    /// <summary>Wine's own desktop view shows no icons and has no spacing; the stand-in's has both.</summary>
    public static bool HasDesktopView
    {
        get
        {
            // Opening the view throws a COM or cast error where none is available. A view that
            // reports no horizontal spacing also counts as none.
            try { using var view = DesktopIcons.Open(); return view.Spacing.X > 0; }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidCastException) { return false; }
        }
    }

    const string NoView = "no desktop view that shows icons (stubs/wine-prefix builds stubs/desktopview where it finds a compiler for Windows)";

    static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// Each call opens and disposes its own view, so the snapshot is taken fresh every time.
    /// </summary>
    static IReadOnlyDictionary<string, Pt> Icons()
    {
        using var view = DesktopIcons.Open();
        return view.Snapshot();
    }

    static void Clean()
    {
        foreach (string f in Directory.GetFiles(Desktop)) File.Delete(f);
        foreach (string d in Directory.GetDirectories(Desktop)) Directory.Delete(d, true);
    }

    [Fact(SkipUnless = nameof(HasDesktopView), Skip = NoView)]
    public async Task ASortPutsTheIconsWhereTheLayoutSaysAndItsUndoPutsThemBack()
    {
        Clean();
        try
        {
            // The pdf, jpg and mp3 files feed the Documents, Pictures and Music folders, memo
            // 1.txt is the excluded file, and readme has no extension.
            foreach (string name in new[] { "report.pdf", "photo.jpg", "memo 1.txt", "song.mp3", "readme" }) File.WriteAllText(Path.Combine(Desktop, name), name);
            await using var window = await Window.OpenAsync();
            await window.ReadyAsync();
            var before = Icons();
            Assert.Equal(5, before.Count);
            // The layout is saved at the start.
            Assert.Single(IconSnapshots.List(Path.Combine(MupIdentity.Current.LocalFolder, "layouts")));

            // Sort is run through the window's own command message, as the button would send it.
            await window.SendAsync(new { cmd = "run", id = "sort" });
            // Waits for the main view to settle on done or warn, and expects no lines of problems.
            var done = await window.NextAsync("main", m => m.GetProperty("tone").GetString() is "done" or "warn");
            Assert.Equal(0, done.GetProperty("lines").GetArrayLength());
            var after = Icons();
            var display = Displays.All().Single(d => d.Primary);
            Box area = IconLayout.DefaultArea(display.WorkArea, 102);
            string[] folders = ["Documents", "Pictures", "Music"];
            // Every folder made by the sort must sit inside the default area of the primary
            // display.
            Assert.All(folders, f => Assert.True(area.Contains(after[Path.Combine(Desktop, f)]), f));
            // The excluded file keeps its spot; no two icons share one.
            Assert.Equal(before[Path.Combine(Desktop, "memo 1.txt")], after[Path.Combine(Desktop, "memo 1.txt")]);
            // Counting distinct positions proves that no two icons share one.
            Assert.Equal(after.Count, after.Values.Distinct().Count());

            await window.SendAsync(new { cmd = "run", id = "undo" });
            // Waits until the main view is back at ready, offering sort again.
            await window.NextAsync("main", m => m.GetProperty("primary").GetProperty("run").GetString() == "sort" && m.GetProperty("tone").GetString() == "ready");
            // Every icon from before must be back at its old spot; icons added since are not
            // checked.
            Assert.True(await Until.TrueAsync(() => Icons() is var now && before.All(b => now.TryGetValue(b.Key, out var p) && p == b.Value), 30));
        }
        finally { Clean(); }
    }

    [Fact(SkipUnless = nameof(HasDesktopView), Skip = NoView)]
    public async Task ASavedLayoutIsRestoredAndArrangingAgainPutsTheFoldersInTheirPlace()
    {
        Clean();
        try
        {
            foreach (string name in new[] { "a.txt", "b.txt" }) File.WriteAllText(Path.Combine(Desktop, name), name);
            foreach (string name in new[] { "Documents", "Pictures" }) Directory.CreateDirectory(Path.Combine(Desktop, name));
            // Folders are set to go to the top area for the arrange step at the end.
            await using var window = await Window.OpenAsync(s => s.FolderPlace = FolderPlace.Top);
            await window.ReadyAsync();
            // The window saved a layout as it started, so saving again at once reports no change.
            await window.SendAsync(new { cmd = "layout.save" });
            Assert.Equal("Same as the last saved layout", (await window.NextAsync("layout.note")).GetProperty("text").GetString());
            var saved = Icons();

            // Moves one icon straight through the view, so the next save differs.
            using (var view = DesktopIcons.Open()) view.Place(new Dictionary<string, Pt> { [Path.Combine(Desktop, "a.txt")] = new(600, 600) });
            await window.SendAsync(new { cmd = "layout.save" });
            Assert.Equal("The layout was saved", (await window.NextAsync("layout.note")).GetProperty("text").GetString());
            var layouts = (await window.NextAsync("settings")).GetProperty("layouts");
            // Snapshots are listed newest first, so the second one is the layout from before the
            // move.
            await window.SendAsync(new { cmd = "layout.restore", id = layouts[1].GetProperty("id").GetString() });
            // The note holds a 1, matching the single icon that differed.
            Assert.Contains("1", (await window.NextAsync("layout.note")).GetProperty("text").GetString());
            Assert.Equal(saved[Path.Combine(Desktop, "a.txt")], Icons()[Path.Combine(Desktop, "a.txt")]);

            await window.SendAsync(new { cmd = "display.arrange" });
            await window.NextAsync("settings");
            var display = Displays.All().Single(d => d.Primary);
            // Builds the expected top area as the layout code would, with the offset guessed from
            // no icons.
            var top = IconLayout.PlaceArea(display.WorkArea, FolderPlace.Top, new Pt(76, 102), IconLayout.GuessOffset([display], [], new Pt(76, 102)));
            var now = Icons();
            Assert.All(new[] { "Documents", "Pictures" }, f => Assert.True(top.Contains(now[Path.Combine(Desktop, f)]), f));
        }
        finally { Clean(); }
    }
}
