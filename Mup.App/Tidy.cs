using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Mup.Core.Layout;
using Welsarel.Core;
using Welsarel.Windows;

namespace Mup.App;

internal static class Tidy
{
    /// <summary>
    /// Compiled out of release builds; every call vanishes with it.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Trace(string what) =>
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "mup-trace.txt"), $"{DateTime.Now:HH:mm:ss.fff} {what}{Environment.NewLine}");

    private static readonly TimeSpan WaitForView = TimeSpan.FromSeconds(10);

    // before the files move, each icon flies most of the way into the folder it is moving to
    public static async Task FlyInAsync(IReadOnlyDictionary<string, Pt> before, IEnumerable<(string From, string To)> moves)
    {
        // Only moves whose file and target folder both stand on the desktop are kept; each file's
        // icon heads for its folder's spot, e.g. a.pdf → Documents flies a.pdf toward Documents.
        var at = moves.Where(m => before.ContainsKey(m.From) && before.ContainsKey(m.To))
                      .ToDictionary(m => m.From, m => before[m.To], StringComparer.OrdinalIgnoreCase);
        // With nothing to animate the desktop view is never opened.
        if (at.Count == 0) return;
        try
        {
            using var view = DesktopIcons.Open();
            await view.AnimateAsync(before, at, FlyIn, 0.8);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            // desktop view unreachable — the icons land where they fell
        }
    }

    public static string Desktop =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public static bool IsDesktop(string folder) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
                      Path.TrimEndingDirectorySeparator(Path.GetFullPath(Desktop)),
                      StringComparison.OrdinalIgnoreCase);

    public static JsonObject Meta(string rules, string source, IReadOnlyDictionary<string, Pt>? icons)
    {
        var meta = new JsonObject { ["rules"] = rules, ["source"] = source };
        if (icons != null)
        {
            var list = new JsonObject();
            foreach (var (path, p) in icons)
                list[path] = new JsonArray(p.X, p.Y);
            meta["icons"] = list;
        }
        return meta;
    }

    public static Dictionary<string, Pt>? IconsFrom(JsonNode? meta)
    {
        // Returns null when no icons were saved, distinct from an empty saved set.
        if (meta?["icons"] is not JsonObject o) return null;
        var icons = new Dictionary<string, Pt>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, v) in o)
            if (v is JsonArray { Count: 2 } a) icons[path] = new(a[0]!.GetValue<int>(), a[1]!.GetValue<int>());
        return icons;
    }

    public static (IReadOnlyDictionary<string, Pt>? Icons, bool AutoArrange, string? Why) Snapshot()
    {
        try
        {
            using var view = DesktopIcons.Open();
            return (view.Snapshot(), view.AutoArrange, null);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            return (null, false, e.Message);
        }
    }

    // duration of the glide into place
    private static readonly TimeSpan Glide = TimeSpan.FromMilliseconds(1600);
    // duration of one icon flying into view
    private static readonly TimeSpan FlyIn = TimeSpan.FromMilliseconds(1000);

    // where the rule folders go: a placement on a work area, or a custom box
    public sealed record FolderSpot(FolderPlace Place, Box WorkArea, Box? Custom)
    {
        /// <summary>
        /// Custom with no box set falls back to a centred area on the work area.
        /// </summary>
        public Box Area(Pt spacing, Pt offset) =>
            Place == FolderPlace.Custom && Custom is { } c
                ? c
                : IconLayout.PlaceArea(WorkArea, Place == FolderPlace.Custom ? FolderPlace.Middle : Place, spacing, offset);
    }

    /* reads the desktop and ARRANGES it — the icons glide into place.
       waits until the rule folders are there and what moved away is gone. */
    public static async Task<(LayoutResult? Layout, string? Why)> ArrangeAsync(IReadOnlyList<string> folderPaths, IReadOnlyCollection<string> movedAway, ScreenMode mode, FolderSpot folders, Box? monitor = null, IconOrder order = IconOrder.Name, Func<string, bool>? pinned = null)
    {
        try
        {
            // Telling the shell the desktop folder changed prompts the view to re-read, which
            // WaitForAsync then waits out.
            DesktopIcons.NotifyChanged(Desktop);
            using var view = DesktopIcons.Open();
            var gone = movedAway.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Icons moved away are filtered out again even after the wait, since the wait may have
            // timed out with some of them still listed.
            var icons = (await WaitForAsync(view, folderPaths, gone)).Where(i => !gone.Contains(i.Path)).ToList();
            var displays = Displays.All();
            var spots = icons.Select(Spot).ToList();
            var offset = IconLayout.GuessOffset(displays, spots, view.Spacing);
            var result = IconLayout.Arrange(new LayoutInput(displays, view.Spacing, offset,
                folders?.Area(view.Spacing, offset), folderPaths, spots, mode, monitor, order, Pinned(spots, pinned)));
            var now = spots.ToDictionary(s => s.Path, s => s.Position, StringComparer.OrdinalIgnoreCase);
            // Only icons whose target differs from where they sit now are animated; targets for
            // icons not yet read are always included.
            await view.AnimateAsync(now,
                result.Targets.Where(t => !now.TryGetValue(t.Key, out var p) || p != t.Value).ToDictionary(t => t.Key, t => t.Value),
                Glide);
            return (result, null);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            return (null, e.Message);
        }
    }

    // the icons on the screen without the moving ones, with the rule folders
    // added in: what the arranging run would work on
    public static (IReadOnlyList<(Pt Position, bool Moving)> Icons, Box FolderArea)? Preview(IReadOnlyList<string> folderPaths, IReadOnlyCollection<string> moving, ScreenMode mode, FolderSpot folders, Box? monitor, IconOrder order, Func<string, bool>? pinned = null)
    {
        try
        {
            using var view = DesktopIcons.Open();
            var gone = moving.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var spots = view.Read().Where(i => !gone.Contains(i.Path)).Select(Spot).ToList();
            var have = spots.Select(s => s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rule folders not yet on the desktop join with a far-off placeholder position
            // (int.MinValue / 2, both axes) so the layout still places them; halving keeps later
            // arithmetic on it from overflowing.
            spots.AddRange(folderPaths.Where(f => !have.Contains(f)).Select(f => new IconSpot(f, new(int.MinValue / 2, int.MinValue / 2), true, default, 0, null)));
            var displays = Displays.All();
            var offset = IconLayout.GuessOffset(displays, spots, view.Spacing);
            var result = IconLayout.Arrange(new LayoutInput(displays, view.Spacing, offset,
                folders.Area(view.Spacing, offset), folderPaths, spots, mode, monitor, order, Pinned(spots, pinned)));
            var rule = folderPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Anything still at the placeholder after arranging sits below int.MinValue / 4 and is
            // dropped, so only icons with a real target reach the preview.
            return (spots.Select(s => (Position: result.Targets.TryGetValue(s.Path, out var t) ? t : s.Position, Moving: rule.Contains(s.Path)))
                         .Where(x => x.Position.X > int.MinValue / 4).ToList(), result.FolderArea);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            return null;
        }
    }

    private static IconSpot Spot(DesktopIcon i)
    {
        // Non-rooted paths (shell items without a file) are treated as plain files with no date,
        // size or type.
        if (!Path.IsPathRooted(i.Path)) return new IconSpot(i.Path, i.Position, false, default, 0, null);
        try
        {
            // Folders report no size and no type name.
            if (Directory.Exists(i.Path)) return new IconSpot(i.Path, i.Position, true, Directory.GetLastWriteTime(i.Path), 0, null);
            var f = new FileInfo(i.Path);
            // A vanished file keeps its path with size 0.
            return new IconSpot(i.Path, i.Position, false, f.LastWriteTime, f.Exists ? f.Length : 0, ShellInfo.TypeName(i.Path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // File system errors leave the icon sortable by name and position only.
            return new IconSpot(i.Path, i.Position, false, default, 0, null);
        }
    }

    // the files the pin check matches: the icons that keep their own spot
    private static HashSet<string>? Pinned(IEnumerable<IconSpot> spots, Func<string, bool>? pinned) =>
        pinned is null ? null :
        spots.Where(s => Path.IsPathRooted(s.Path) && !s.IsFolder && pinned(Path.GetFileName(s.Path)))
             .Select(s => s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /* the arrangement from BEFORE, moves undone without any window shown.
       each icon back to the spot it held */
    public static async Task<string?> RestoreAsync(IReadOnlyDictionary<string, Pt> before, IReadOnlyCollection<string> expect)
    {
        try
        {
            DesktopIcons.NotifyChanged(Desktop);
            using var view = DesktopIcons.Open();
            var icons = await WaitForAsync(view, expect);
            var now = icons.ToDictionary(i => i.Path, i => i.Position, StringComparer.OrdinalIgnoreCase);
            await view.AnimateAsync(now,
                before.Where(b => now.ContainsKey(b.Key) && now[b.Key] != b.Value).ToDictionary(b => b.Key, b => b.Value),
                Glide);
            return null;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            return e.Message;
        }
    }

    // Windows lines its icons up by itself after logging on — waiting until they
    // settle keeps that from landing on top of an arranging run or a restore
    public static async Task WaitIconsSettleAsync()
    {
        // Gives up after about 8 seconds even if icons keep moving.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        IReadOnlyDictionary<string, Pt>? last = null;
        while (DateTime.UtcNow < until)
        {
            var (icons, _, _) = Snapshot();
            if (icons is null) return;
            // Settled means two snapshots 700 ms apart agree on count and every position; a null
            // snapshot ends the wait at once rather than retrying for the full 8 seconds.
            if (last != null && icons.Count == last.Count &&
                icons.All(i => last.TryGetValue(i.Key, out var p) && p == i.Value)) return;
            last = icons;
            await Task.Delay(700);
        }
    }

    /* the saved desktop layout back: each icon to its saved spot if the desktop
       still holds it. returns (moved, missing). */
    public static async Task<(int Moved, int Missing, string? Why)> PlaceAsync(IReadOnlyDictionary<string, Pt> saved)
    {
        try
        {
            using var view = DesktopIcons.Open();
            // Nothing is moved while auto-arrange is on, and both counts are reported as zero with
            // "autoarrange" as the reason.
            if (view.AutoArrange) return (0, 0, "autoarrange");
            var icons = view.Snapshot();
            var back = saved.Where(s => icons.TryGetValue(s.Key, out var p) && p != s.Value)
                            .ToDictionary(s => s.Key, s => s.Value, StringComparer.OrdinalIgnoreCase);
            await view.AnimateAsync(icons, back, Glide);
            // Missing counts saved paths the desktop no longer holds; icons already on their saved
            // spot count as neither moved nor missing.
            return (back.Count, saved.Keys.Count(k => !icons.ContainsKey(k)), null);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidOperationException)
        {
            return (0, 0, e.Message);
        }
    }

    // the view re-reads its icons on its own; until that is done a snapshot
    // may miss icons and every check built on it reads "not on here"
    private static async Task<IReadOnlyList<DesktopIcon>> WaitForAsync(DesktopIcons view, IReadOnlyCollection<string> present, IReadOnlySet<string>? absent = null)
    {
        var until = DateTime.UtcNow + WaitForView;
        while (true)
        {
            var icons = view.Read();
            var have = icons.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Returns once every expected path is present and none of the absent ones remain, or
            // once WaitForView has passed; on timeout the caller works on whatever was read last.
            if ((present.All(have.Contains) && (absent is null || !absent.Any(have.Contains))) || DateTime.UtcNow > until) return icons;
            await Task.Delay(300);
        }
    }
}
