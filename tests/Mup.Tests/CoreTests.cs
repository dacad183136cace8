/*
 * Unit tests for shared building blocks, each one working inside its own temporary folder. JSON
 * settings are checked for atomic saves, for defaults on a bad file, and for legacy code-page
 * text. Icon layout snapshots are checked for being keyed by their display set, skipped when
 * nothing changed, and pruned in order. Further tests cover the menu ledger's consistency checks
 * against registered commands and string tables, the string table parser with Korean particle
 * choice, and a command registry gated by a predicate.
 */
using System.Text;
using Welsarel.Core;
using Xunit;

namespace Mup.Tests;

public class CoreTests
{
    /// <summary>
    /// Name has a non-empty default, so a test can tell defaults from a value that was read back;
    /// Day is an enum, to see how enums are written.
    /// </summary>
    sealed class Prefs
    {
        public string Name { get; set; } = "default";
        public DayOfWeek Day { get; set; }
    }

    [Fact]
    public async Task SettingsAreSavedWholeAndReadBack()
    {
        // Save must create the missing sub folder itself, as the final listing of that folder
        // shows.
        using var dir = new TempDir();
        string path = dir[@"sub\settings.json"];
        JsonSettings.Save(path, new Prefs { Name = "바탕화면", Day = DayOfWeek.Friday });
        // The second save replaces the whole file, so only the second values can be read back.
        JsonSettings.Save(path, new Prefs { Name = "두 번째", Day = DayOfWeek.Monday });

        var (value, repaired) = JsonSettings.Load<Prefs>(path);
        Assert.False(repaired);
        Assert.Equal(("두 번째", DayOfWeek.Monday), (value.Name, value.Day));
        // The enum is written by name under a lower-case property name, with a space after the
        // colon, as in indented output.
        Assert.Contains("\"day\": \"Monday\"", File.ReadAllText(path));
        // The temporary file of each write is gone once it has replaced the target.
        Assert.Equal([path], Directory.GetFiles(dir["sub"]));
    }

    [Fact]
    public async Task AnUnreadableSettingsFileGivesDefaultsAndIsReportedButKept()
    {
        using var dir = new TempDir();
        // The content is cut off after the first property name, so it cannot be parsed.
        string path = dir.File("settings.json", "{ \"name\": ");
        var (value, repaired) = JsonSettings.Load<Prefs>(path);
        // The bad file yields defaults and a repaired flag, yet its text is left exactly as it
        // was, for the user to recover.
        Assert.True(repaired);
        Assert.Equal("default", value.Name);
        Assert.Equal("{ \"name\": ", File.ReadAllText(path));

        // A file that does not exist is not reported as repaired; it simply gives defaults.
        var (fresh, missing) = JsonSettings.Load<Prefs>(dir["none.json"]);
        Assert.False(missing);
        Assert.Equal("default", fresh.Name);
    }

    [Fact]
    public async Task Cp949AndBomFilesAreRead()
    {
        using var dir = new TempDir();
        // .NET does not offer code page 949 until the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string path = dir["cp949.json"];
        // A legacy Korean code-page file without a BOM must still load with its Hangul intact.
        File.WriteAllBytes(path, Encoding.GetEncoding(949).GetBytes("{ \"name\": \"문서\" }"));
        Assert.Equal("문서", JsonSettings.Load<Prefs>(path).Value.Name);

        // EF BB BF is the UTF-8 byte order mark; Decode must drop it rather than return it as a
        // character.
        Assert.Equal("가", TextFile.Decode([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("가")]));
    }

    [Fact]
    public async Task AFailedWriteLeavesTheOldFileAndNoTemporaryOne()
    {
        using var dir = new TempDir();
        string path = dir.File("a.json", "old");
        // An exclusive handle on the target makes the write fail. The assertions then check that
        // the old content survives and that no temporary file starting with dot, name, dot is left
        // behind.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => AtomicFile.WriteAllText(path, "new"));
        Assert.Equal("old", File.ReadAllText(path));
        Assert.DoesNotContain(Directory.GetFiles(dir.Path), f => Path.GetFileName(f).StartsWith(".a.json."));
    }

    /// <summary>
    /// Two displays side by side, with Right starting at x 1920, just past Left's width.
    /// </summary>
    static readonly Box Left = new(0, 0, 1920, 1080), Right = new(1920, 0, 1280, 1024);
    /// <summary>
    /// A fixed time, so the timestamps saved into snapshots are predictable.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 5, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task IconLayoutsAreSavedOnceAndFoundForTheirDisplays()
    {
        using var dir = new TempDir();
        var icons = new Dictionary<string, Pt> { [@"C:\d\a.txt"] = new(10, 20) };
        // Save returns the new snapshot, or null when the same layout on the same displays is
        // already stored.
        var saved = IconSnapshots.Save(dir.Path, "manual", [Left, Right], icons, T0);
        Assert.NotNull(saved);
        // The same layout on the same displays is not saved again.
        Assert.Null(IconSnapshots.Save(dir.Path, "auto", [Right, Left], icons, T0.AddMinutes(1)));

        // A different display set, with a different position, makes a second snapshot.
        var other = IconSnapshots.Save(dir.Path, "manual", [Left], new Dictionary<string, Pt> { [@"C:\d\a.txt"] = new(5, 5) }, T0.AddMinutes(2));
        Assert.Equal(2, IconSnapshots.List(dir.Path).Count);
        // The displays may be listed in any order.
        Assert.Equal(saved!.Id, IconSnapshots.LatestFor(dir.Path, [Right, Left])!.Id);
        Assert.Equal(other!.Id, IconSnapshots.LatestFor(dir.Path, [Left])!.Id);
        // Icon paths are looked up ignoring case, so a differently cased spelling finds the same
        // entry.
        Assert.Equal(new Pt(10, 20), IconSnapshots.Load(dir.Path, saved.Id)!.Icons[@"c:\D\A.TXT"]);

        // Two names that differ only in case are one icon, and the folder stays readable.
        var twice = new Dictionary<string, Pt> { [@"C:\d\b.txt"] = new(1, 1), [@"C:\d\B.TXT"] = new(2, 2) };
        // When two keys differ only in case, the first one's position is the one kept.
        Assert.Equal(new Pt(1, 1), IconSnapshots.Save(dir.Path, "manual", [Left], twice, T0.AddMinutes(3))!.Icons[@"c:\d\b.txt"]);
        // Saving the same deduplicated layout again changes nothing, so only three snapshots
        // exist.
        Assert.Null(IconSnapshots.Save(dir.Path, "auto", [Left], twice, T0.AddMinutes(4)));
        Assert.Equal(3, IconSnapshots.List(dir.Path).Count);
    }

    [Fact]
    public async Task IconLayoutsArePrunedToKeepInOrderEvenWithinOneSecond()
    {
        using var dir = new TempDir();
        // Eleven saves at the same instant, with keep at 20 so that none is pruned while saving;
        // their ids must still sort newest first.
        for (int i = 0; i < 11; i++)
            IconSnapshots.Save(dir.Path, "auto", [Left], new Dictionary<string, Pt> { ["a"] = new(i, 0) }, T0, keep: 20);
        // Newest first: "-11" comes before "-2".
        Assert.Equal(10, IconSnapshots.List(dir.Path)[0].Icons["a"].X);
        // Pruning to 10 drops only the oldest one, with X 0, so the oldest left is the one with X
        // 1.
        IconSnapshots.Prune(dir.Path, 10);
        var list = IconSnapshots.List(dir.Path);
        Assert.Equal(10, list.Count);
        Assert.Equal(1, list[^1].Icons["a"].X);
    }

    [Fact]
    public async Task TheMenuLedgerCatchesEachKindOfFault()
    {
        // The Korean table has both menu labels, the English one lacks menu.undo, and the
        // underscore key is never reported.
        var ko = Strings.Parse("ko", """{ "menu.sort": "정리", "menu.undo": "되돌리기", "_note": "x" }""");
        var en = Strings.Parse("en", """{ "menu.sort": "Tidy" }""");
        // Four entries with several faults: a bad id, a key combination used twice, an unknown
        // colour field, and an id with no command behind it.
        var ledger = MenuLedger.Parse("""
            {
              "main": [
                { "id": "sort", "label": "menu.sort", "keys": "Ctrl+Enter" },
                { "id": "Bad_Id", "label": "menu.sort" },
                { "id": "undo", "label": "menu.undo", "keys": "Ctrl+Enter" },
                { "id": "ghost", "label": "menu.sort", "colour": "red" }
              ]
            }
            """);
        // The registered commands include unlisted, which the ledger never names, while ghost is
        // listed but not registered.
        var problems = ledger.Check(["sort", "undo", "unlisted"], [ko, en]);
        Assert.Contains(problems, p => p.Contains("'Bad_Id'"));
        Assert.Contains(problems, p => p.Contains("Ctrl+Enter") && p.Contains("'sort'") && p.Contains("'undo'"));
        Assert.Contains(problems, p => p.Contains("ghost") && p.Contains("등록된 명령이 없다"));
        Assert.Contains(problems, p => p.Contains("'unlisted'"));
        Assert.Contains(problems, p => p.Contains("'menu.undo'") && p.Contains("en"));
        Assert.Contains(problems, p => p.Contains("'colour'"));
        // Six in all, so nothing beyond the six faults checked above is reported.
        Assert.Equal(6, problems.Count);
    }

    [Fact]
    public async Task StringsShowMissingKeysAndPickTheKoreanParticle()
    {
        // The parser accepts a comment, a trailing comma and a number value, but Has only counts
        // the string entry.
        var s = Strings.Parse("ko", """{ "a": "파일 {0}개", "n": 3, /* 설명 */ }""");
        Assert.Equal("파일 2개", s.Format("a", 2));
        Assert.False(s.Has("n"));
        // A missing key shows as its name in brackets rather than throwing.
        Assert.Equal("[b]", s["b"]);

        // 바탕화면 ends in a final consonant and takes 을; 다운로드 ends in a vowel and takes 를, even with
        // a trailing space. Text without Hangul, or empty text, gives both forms.
        Assert.Equal("을", Korean.ObjectParticle("바탕화면"));
        Assert.Equal("를", Korean.ObjectParticle("다운로드 "));
        Assert.Equal("을(를)", Korean.ObjectParticle("Downloads"));
        Assert.Equal("을(를)", Korean.ObjectParticle(""));
    }

    [Fact]
    public async Task CommandsRunOnlyWhenRegisteredAndAllowed()
    {
        int runs = 0;
        bool allowed = false;
        // Registers go with an action and a predicate that is read on each run, so flipping
        // allowed changes the next result.
        var commands = new Commands().Add("go", () => runs++, () => allowed);
        // RunAsync reports false both when the predicate refuses and when the id is unknown, and
        // the action runs only once in all.
        Assert.False(commands.RunAsync("go").Result);
        allowed = true;
        Assert.True(commands.RunAsync("go").Result);
        Assert.False(commands.RunAsync("other").Result);
        Assert.Equal(1, runs);
        // Registering an id a second time throws.
        Assert.Throws<InvalidOperationException>(() => commands.Add("go", () => { }));
    }
}
