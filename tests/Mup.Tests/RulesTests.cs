/*
 * Tests for the rules layer. Rule text is parsed into folders with items, and each fault comes
 * back as a warning tied to its line. RuleBook is immutable: every edit returns a new book with a
 * changed flag and, when refused or doubtful, a note. Exclusions, the JSON rules file and place
 * checks are covered as well. AutoTidy is checked for evening timing, for which files count as
 * arrived, for planning only the folders it fills, and for the keys read back from a run's
 * journal.
 */
using System.Text.Json;
using Mup.Core;
using Mup.Core.Rules;
using Welsarel.Files;
using Xunit;

namespace Mup.Tests;

public class RulesTests
{
    [Fact]
    public async Task TheParserWarnsAndKeepsWhatItCan()
    {
        var set = RuleParser.Parse("""
            문서 @ pdf, pdff; *.txt*
            사진 @ jpg, PDF
            bad/name @ x
            기타 @ report*, Report*.xls, *.p?f
            # a comment
            no at sign
            """);
        var warnings = set.Warnings.Select(w => (w.Line, w.Code, w.Item, w.Other)).ToList();
        // pdff is kept with a Typo warning whose suggested fix is pdf.
        Assert.Contains((1, RuleWarningCode.Typo, "pdff", null), warnings);
        Assert.Contains((1, RuleWarningCode.TrailingStar, "*.txt*", null), warnings);
        Assert.Contains((2, RuleWarningCode.Duplicate, "PDF", "문서"), warnings);
        Assert.Contains((3, RuleWarningCode.BadFolderName, "bad/name", null), warnings);
        Assert.Contains((4, RuleWarningCode.PatternWithoutDot, "report*", null), warnings);
        Assert.Contains((4, RuleWarningCode.WildcardExtension, "*.p?f", null), warnings);
        Assert.Contains((6, RuleWarningCode.NoAt, null, null), warnings);
        Assert.Equal("pdf", set.Warnings.Single(w => w.Code == RuleWarningCode.Typo).Fix);

        // The line with the bad folder name gives no folder.
        Assert.Equal(["문서", "사진", "기타"], set.FolderNames);
        Assert.Equal("문서", set.Match("Scan.PDF")!.Folder);
        // The pattern with a trailing star still matches despite its warning.
        Assert.Equal("문서", set.Match("notes.txt")!.Folder);
        // A pattern wins over an extension, even one a rule above holds.
        Assert.Equal("기타", set.Match("REPORT 2026.xls")!.Folder);
        // A name with no extension and no matching pattern has no folder.
        Assert.Null(set.Match("README"));
        // Leaving out rule 1 leaves a.pdf without a folder, because the duplicate PDF was not
        // added to 사진.
        Assert.Null(set.Match("a.pdf", new HashSet<int> { 1 }));
    }

    /// <summary>
    /// Two rules plus two exclusions, one a name pattern and one a bare extension.
    /// </summary>
    static RuleBook Book() => new(
        [new RuleEntry("문서", ["pdf", "report*.xls"]), new RuleEntry("사진", ["jpg"])],
        ["memo*.txt", "tmp"]);

    [Fact]
    public async Task EachRuleEditGivesANewBookAndARefusedOneANote()
    {
        var book = Book();

        // Rule numbers start at 1. The item is trimmed, loses its star-dot and is lower-cased to
        // png, while the original book is left unchanged.
        var added = book.AddItem(2, " *.PNG ");
        Assert.True(added.Changed);
        Assert.Equal(["jpg", "png"], added.Book.Entries[1].Items);
        Assert.Equal(["jpg"], book.Entries[1].Items);

        // An extension another rule holds is refused, and the very same book comes back with a
        // note naming the holder.
        var taken = added.Book.AddItem(2, "PDF");
        Assert.False(taken.Changed);
        Assert.Equal((RuleWarningCode.Duplicate, "문서"), (taken.Note!.Code, taken.Note.Other));
        Assert.Same(added.Book, taken.Book);
        Assert.Equal(RuleWarningCode.EmptyItem, book.AddItem(1, " ").Note!.Code);
        Assert.Equal(RuleWarningCode.PatternWithoutDot, book.AddItem(1, "scan*").Note!.Code);
        // An item the rule already holds changes nothing.
        Assert.False(book.AddItem(1, "pdf").Changed);

        // A likely typo is still added, with a note attached.
        var typo = book.AddItem(1, "docxx");
        Assert.True(typo.Changed);
        Assert.Equal(RuleWarningCode.Typo, typo.Note!.Code);

        var replaced = book.ReplaceItem(1, "report*.xls", true, "report*.xlsx");
        Assert.Equal(["pdf", "report*.xlsx"], replaced.Book.Entries[0].Items);
        // With the flag false, pdf is removed; with true, removing it changes nothing.
        Assert.Equal(["report*.xls"], book.RemoveItem(1, "pdf", false).Book.Entries[0].Items);
        Assert.False(book.RemoveItem(1, "pdf", true).Changed);

        // Given 1, the new rule lands second.
        var folder = book.AddRule("음악", 1);
        Assert.Equal(["문서", "음악", "사진"], folder.Book.Entries.Select(e => e.Folder));
        Assert.Equal(RuleWarningCode.BadFolderName, book.AddRule("a:b", 0).Note!.Code);
        // Rule 1 moves after rule 2.
        Assert.Equal(["사진", "문서"], book.MoveRule(1, 2, after: true).Book.Entries.Select(e => e.Folder));
        // From 문서, 음악, 사진: rule 3 after rule 1 gives 문서, 사진, 음악. Then rule 1 before rule 3 gives
        // 사진, 문서, 음악.
        Assert.Equal(["사진", "문서", "음악"], folder.Book.MoveRule(3, 1, after: true).Book.MoveRule(1, 3, after: false).Book.Entries.Select(e => e.Folder));
        // The new name is trimmed. Renaming rule 2 to the name it already has counts as no change.
        Assert.Equal("그림", book.RenameRule(2, " 그림 ").Book.Entries[1].Folder);
        Assert.False(book.RenameRule(2, "사진").Changed);
        Assert.Equal(["사진"], book.RemoveRule(1).Book.Entries.Select(e => e.Folder));
        // A rule number past the end changes nothing.
        Assert.False(book.RemoveRule(3).Changed);
    }

    [Fact]
    public async Task ExclusionsKeepFilesAndAreEditedLikeRules()
    {
        var book = Book();
        // Excluder gives a predicate. Patterns match ignoring case, and a bare item such as tmp
        // matches by extension.
        var keeps = book.Excluder();
        Assert.True(keeps("MEMO 2.txt"));
        Assert.True(keeps("cache.tmp"));
        Assert.False(keeps("notes.txt"));
        // Shortcut files are told by the lnk or url extension, ignoring case, not by a name that
        // merely contains lnk.
        Assert.True(Shortcuts.Is("Game.LNK") && Shortcuts.Is("site.url") && !Shortcuts.Is("lnk.txt"));

        // A leading dot and upper case are dropped, so .BAK is stored as bak.
        Assert.Equal(["memo*.txt", "tmp", "bak"], book.AddExclude(".BAK").Book.Exclude);
        // Star-dot tmp is the same item as tmp, so it is refused as a duplicate.
        Assert.Equal(RuleWarningCode.Duplicate, book.AddExclude("*.tmp").Note!.Code);
        Assert.Equal(["todo*.txt", "tmp"], book.ReplaceExclude("memo*.txt", true, "todo*.txt").Book.Exclude);
        Assert.Equal(["memo*.txt"], book.RemoveExclude("tmp", false).Book.Exclude);
        // Removes every exclusion that matches the given file name, here the memo pattern.
        Assert.Equal(["tmp"], book.RemoveExcludesFor("memo 1.txt").Book.Exclude);
        Assert.False(book.RemoveExcludesFor("notes.txt").Changed);
    }

    [Fact]
    public async Task TheRulesFileRoundTripsAndRefusesWhatIsNotOne()
    {
        using var dir = new TempDir();
        var book = Book();
        book.Save(dir["rules.json"]);
        var read = RuleBook.FromJson(File.ReadAllText(dir["rules.json"]));
        // SameAs compares content, so the copy read back matches and an edited book does not.
        Assert.True(read.SameAs(book));
        Assert.False(read.SameAs(book.AddItem(2, "gif").Book));
        // The rule without items is shown not to disturb reading the first one.
        Assert.Equal(["jpg"], RuleBook.FromJson("""{ "rules": [ { "folder": "사진", "items": ["jpg"] }, { "folder": "x" } ] }""").Entries[0].Items);
        // A null root and a non-array rules value both throw JsonException.
        Assert.Throws<JsonException>(() => RuleBook.FromJson("null"));
        Assert.Throws<JsonException>(() => RuleBook.FromJson("{ \"rules\": 3 }"));
    }

    [Fact]
    public async Task PlacesRefuseWhatCannotBeTidied()
    {
        using var dir = new TempDir();
        // A fake profile with an app data folder and a Downloads folder that is already a place.
        string profile = dir["profile"], app = dir[@"profile\AppData\Roaming\mup"], downloads = dir[@"profile\Downloads"];
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(downloads);
        // The place is checked against the existing places, the profile folder and the app's own
        // folders.
        PlaceProblem Check(string path) => Places.Check(path, [downloads + @"\"], profile, [app]);

        Assert.Equal(PlaceProblem.Network, Check(@"\\server\share"));
        Assert.Equal(PlaceProblem.DriveRoot, Check(@"C:\"));
        Assert.Equal(PlaceProblem.ProfileRoot, Check(profile + @"\"));
        Assert.Equal(PlaceProblem.AppData, Check(Path.Combine(app, "journal")));
        // An existing place spelled in upper case and without its trailing backslash still counts
        // as a duplicate.
        Assert.Equal(PlaceProblem.Duplicate, Check(downloads.ToUpperInvariant()));
        Assert.Equal(PlaceProblem.Missing, Check(dir["nowhere"]));
        // The temporary folder itself breaks no rule.
        Assert.Equal(PlaceProblem.None, Check(dir.Path));
    }

    static readonly TimeSpan Kst = TimeSpan.FromHours(9);

    [Fact]
    public async Task TheEveningBatchIsDueOnceAfterFivePm()
    {
        // Last run yesterday at 18:00. At 18:00 today, today's 17:00 is due. At 16:00 nothing is
        // due, since yesterday's 17:00 was already covered. If the last run was at 16:00
        // yesterday, yesterday's 17:00 is still owed. With no last run, nothing is due.
        var yesterday18 = new DateTimeOffset(2026, 12, 13, 18, 0, 0, Kst);
        var today17 = new DateTimeOffset(2026, 12, 14, 17, 0, 0, Kst);
        Assert.Equal(today17, AutoTidy.EveningDue(today17.AddHours(1), yesterday18));
        Assert.Null(AutoTidy.EveningDue(today17.AddHours(-1), yesterday18));
        Assert.Equal(today17.AddDays(-1), AutoTidy.EveningDue(today17.AddHours(-1), yesterday18.AddHours(-2)));
        Assert.Null(AutoTidy.EveningDue(today17.AddHours(1), today17));
        Assert.Null(AutoTidy.EveningDue(today17, null));
        Assert.Equal(TimeSpan.FromMinutes(10), AutoTidy.QuietFor(AutoTiming.Minutes10));
    }

    /// <summary>
    /// A one-byte file whose creation and last-write times are the same.
    /// </summary>
    static ScannedFile File1(string path, DateTime created) =>
        new(Path.GetFileName(path), path, 1, created, FileAttributes.Normal, null, created);

    [Fact]
    public async Task AutoTidyTakesWhatArrivedAndMakesOnlyTheFoldersItFills()
    {
        var from = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        var files = new[]
        {
            File1(@"C:\d\before.pdf", from.UtcDateTime),
            File1(@"C:\d\a.pdf", from.UtcDateTime.AddTicks(1)),
            File1(@"C:\d\b.jpg", from.UtcDateTime.AddHours(1)),
            File1(@"C:\d\late.pdf", from.UtcDateTime.AddHours(2)),
        };
        // The window excludes its start and includes its end: a file exactly at from is left out,
        // and one created one tick later is taken. b, exactly at the end, is taken, and late,
        // after it, is not.
        Assert.Equal(["a.pdf", "b.jpg"], AutoTidy.Arrived(files, from, from.AddHours(1)).Select(f => f.Name));

        using var dir = new TempDir();
        // Only the folder that receives a file is planned, so 사진 is never created.
        var plan = AutoTidy.Plan(Book().Read(), dir.Path, [File1(dir.File("a.pdf"), DateTime.UtcNow)]);
        Assert.Equal(["문서"], plan.Plan.FolderNames);
        Assert.Single(plan.Plan.Moves);
    }

    [Fact]
    public async Task AnAutoRunsJournalTellsWhichFilesItMoved()
    {
        using var dir = new TempDir();
        string a = dir.File(@"desk\a.pdf"), b = dir.File(@"desk\b.doc");
        // b.doc matches no rule, so only a.pdf is moved, and the run writes its journal under the
        // auto folder.
        var scanned = FolderScanner.Scan(dir["desk"]);
        var plan = AutoTidy.Plan(Book().Read(), dir["desk"], scanned);
        var run = Executor.Run(plan.Plan, dir["auto"], null);

        // The journal yields exactly the key of the moved a.pdf.
        var keys = AutoTidy.MovedKeys(JournalReader.Read(run.JournalPath!)).ToList();
        Assert.Equal([AutoTidy.Key(scanned.Single(f => f.Name == "a.pdf"))], keys);
        // The same file at the same place, size and time is the same key, spelled any way.
        Assert.Equal(keys[0], AutoTidy.Key(a.ToUpperInvariant(), 1, scanned[0].LastWriteUtc.Ticks));
    }
}
