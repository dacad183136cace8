/*
 * Drives sorting as MainForm joins it: RuleBook gives the rules and an exclusion test, MupPlanner
 * turns a source folder into a plan, Executor runs the plan while writing a journal, and Undoer,
 * JournalReader and JournalSummary read that journal back to undo runs and list them. Sort builds
 * the same desk for every test that uses it: two files that move, an excluded memo, a file with no
 * extension, and an older report already where the new one goes. The later tests cover the
 * scanner's skip reasons, FolderWatch's wait for quiet files under a fake clock, and Volumes.
 */
using System.Text.Json.Nodes;
using Mup.Core;
using Mup.Core.Rules;
using Welsarel.Files;
using Xunit;

namespace Mup.Tests;

/// <summary>Sorting, undo and history, through the parts as MainForm joins them.</summary>
public class SortTests
{
    /// <summary>
    /// One fixed local write time for every file made here, so the month folder a file is sorted
    /// into is known in advance and matches the report folder Sort makes.
    /// </summary>
    static readonly DateTime March = new(2026, 3, 5, 12, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// Three rule folders chosen by extension, with names matching memo*.txt excluded; no file Sort
    /// makes is an mp3, so 음악 gets nothing.
    /// </summary>
    static readonly RuleBook Book = new(
        [new RuleEntry("문서", ["pdf", "txt"]), new RuleEntry("사진", ["jpg"]), new RuleEntry("음악", ["mp3"])],
        ["memo*.txt"]);

    /// <summary>
    /// Writes the file under the temp folder and stamps it with March, so the date subfolders the
    /// planner picks are predictable.
    /// </summary>
    static string Made(TempDir dir, string name, string text = "x")
    {
        string path = dir.File(name, text);
        File.SetLastWriteTime(path, March);
        return path;
    }

    /// <summary>A desktop of files, planned and run as a sort by hand is.</summary>
    static (RunResult Run, string Source, string Journals) Sort(TempDir dir)
    {
        string source = dir["desk"];
        Made(dir, @"desk\report.pdf", "report");
        Made(dir, @"desk\photo.JPG");
        // Its name matches memo*.txt, so the excluder keeps it out of the plan.
        Made(dir, @"desk\memo 1.txt");
        // It has no extension, so no rule takes it and it stays where it is.
        Made(dir, @"desk\readme");
        // An older report already at the month destination, so the moved report must be renamed
        // rather than written over it.
        Made(dir, @"desk\문서\2026-03\report.pdf", "older");
        var excluder = Book.Excluder();
        // InPlace sorts the desk into its own subfolders, and DateSubPath with Month adds a month
        // folder under each rule folder, as in 문서\2026-03.
        var plan = MupPlanner.Create(Book.Read(), SourceTarget.InPlace(source), null, f => excluder(f.Name),
            MupPlanner.DateSubPath(DateFolders.Month));
        string journals = dir["journal"];
        return (Executor.Run(plan.Plan, journals, new JsonObject { ["rules"] = Book.ToString() }), source, journals);
    }

    [Fact]
    public async Task SortingMovesFilesIntoTheirRuleFoldersByMonthAndNeverOverwrites()
    {
        using var dir = new TempDir();
        var (run, source, _) = Sort(dir);

        Assert.False(run.Stopped);
        // Sorted by name: photo.JPG moves plainly, while report.pdf is MovedRenamed because its
        // folder already held one; the memo and readme get no outcome at all.
        Assert.Equal([("photo.JPG", MoveCode.Moved), ("report.pdf", MoveCode.MovedRenamed)],
            run.Outcomes.Select(o => (o.File.Name, o.Code)).Order());
        // The moved report takes the (1) suffix and the older file keeps its own text.
        Assert.Equal("report", File.ReadAllText(Path.Combine(source, @"문서\2026-03\report (1).pdf")));
        Assert.Equal("older", File.ReadAllText(Path.Combine(source, @"문서\2026-03\report.pdf")));
        Assert.True(File.Exists(Path.Combine(source, @"사진\2026-03\photo.JPG")));
        // Every rule folder is made, the one that gets no file too; excluded and unmatched files stay.
        Assert.True(Directory.Exists(Path.Combine(source, "음악")));
        Assert.Equal(["memo 1.txt", "readme"], Directory.GetFiles(source).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task UndoPutsFilesBackLeavesAChangedOneAndRemovesEmptyFolders()
    {
        using var dir = new TempDir();
        var (run, source, _) = Sort(dir);
        // Editing the moved photo makes undo report it as Changed and leave it, so the 사진 folders
        // stay non-empty.
        File.AppendAllText(Path.Combine(source, @"사진\2026-03\photo.JPG"), "edited");

        var undo = Undoer.Undo(run.JournalPath!);
        Assert.True(undo.Complete);
        // Sorted codes: the report goes back as Restored and the edited photo is Changed.
        Assert.Equal([UndoCode.Restored, UndoCode.Changed], undo.Outcomes.Select(o => o.Code).Order());
        Assert.Equal("report", File.ReadAllText(Path.Combine(source, "report.pdf")));
        Assert.False(Directory.Exists(Path.Combine(source, "음악")));
        // Only the folders the run made are taken away, and only when empty.
        Assert.Equal([(@"사진\2026-03", FolderUndoCode.NotEmpty), ("음악", FolderUndoCode.Deleted), ("사진", FolderUndoCode.NotEmpty)],
            undo.Folders.Select(f => (Path.GetRelativePath(source, f.Folder), f.Code)));
        // Once an undo is complete, the journal allows no second undo.
        Assert.False(Undoer.CanUndo(JournalReader.Read(run.JournalPath!)));
    }

    /// <summary>A journal that takes <paramref name="writes"/> more lines, then fails.</summary>
    sealed class Failing(JournalWriter inner, int writes) : IJournalSink
    {
        /// <summary>
        /// writes counts down, and the call that finds it at zero throws; with writes 1, the first
        /// entry is appended and the second Append throws.
        /// </summary>
        public void Append(JournalEntry entry)
        {
            if (writes-- == 0) throw new IOException("disk full");
            inner.Append(entry);
        }
    }

    [Fact]
    public async Task AnUndoCutShortFinishesWhenRunAgain()
    {
        using var dir = new TempDir();
        var (run, source, _) = Sort(dir);
        string journal = run.JournalPath!;

        UndoResult cut;
        // The writer appends to the run's own journal, so whatever it lets through is read by the
        // second undo.
        using (var writer = JournalWriter.OpenAppend(journal))
            cut = Undoer.Undo(JournalReader.Read(journal), new Failing(writer, 1));
        Assert.True(cut.Stopped);
        Assert.IsType<IOException>(cut.StopReason);
        // The first file went back before its record could be written.
        Assert.Single(Directory.GetFiles(source, "*.pdf").Concat(Directory.GetFiles(source, "*.JPG")));

        // Run again from the journal file, the undo finds one file already back and restores the
        // other one.
        var again = Undoer.Undo(journal);
        Assert.True(again.Complete);
        Assert.Contains(again.Outcomes, o => o.Code == UndoCode.AlreadyRestored);
        Assert.Contains(again.Outcomes, o => o.Code == UndoCode.Restored);
        Assert.True(File.Exists(Path.Combine(source, "report.pdf")) && File.Exists(Path.Combine(source, "photo.JPG")));
    }

    [Fact]
    public async Task TheHistoryListsRunsNewestFirstAndFindsAFile()
    {
        using var dir = new TempDir();
        var (first, source, journals) = Sort(dir);
        Made(dir, @"desk\song.mp3");
        Made(dir, @"desk\notes.txt");
        var excluder = Book.Excluder();
        // This plan has no date subpath, so song.mp3 lands directly in 음악 and notes.txt in 문서.
        var plan = MupPlanner.Create(Book.Read(), SourceTarget.InPlace(source), null, f => excluder(f.Name));
        var second = Executor.Run(plan.Plan, journals, null);
        // Only the first run is undone, so the list holds one undone run and one that can still be
        // undone.
        Undoer.Undo(first.JournalPath!);

        var runs = JournalSummary.ReadAll(journals);
        // Newest first: the second run's journal comes before the first run's.
        Assert.Equal([second.JournalPath, first.JournalPath], runs.Select(r => r.Path));
        // Moves per folder for the second run: one each in 문서 and 음악.
        Assert.Equal([("문서", 1), ("음악", 1)], runs[0].ByFolder);
        Assert.Equal((true, false), (runs[1].Undone, runs[1].CanUndo));
        Assert.True(runs[0].CanUndo);
        // For the undone run, a move's Now is the original path again.
        Assert.Equal(Path.Combine(source, "photo.JPG"), runs[1].Moves.Single(m => m.Original.EndsWith("photo.JPG")).Now);

        // Find ignores case: SONG finds song.mp3.
        var found = JournalSummary.Find(runs, "SONG");
        Assert.Equal(Path.Combine(source, @"음악\song.mp3"), Assert.Single(found).Move.Moved);
        // A query that is only blank finds nothing.
        Assert.Empty(JournalSummary.Find(runs, " "));
    }

    [Fact]
    public async Task AJournalThatCannotBeWrittenStopsTheRunBeforeAnythingMoves()
    {
        using var dir = new TempDir();
        Made(dir, @"desk\report.pdf");
        var plan = MupPlanner.Create(Book.Read(), SourceTarget.InPlace(dir["desk"]));
        // A file sits where the journal folder should be, so no journal can be opened there.
        string notAFolder = dir.File("journal");

        // Without a journal the run stops first: no journal path, no outcomes, and the source file
        // is still in place.
        var run = Executor.Run(plan.Plan, notAFolder, null);
        Assert.True(run.Stopped);
        Assert.NotNull(run.StopReason);
        Assert.Null(run.JournalPath);
        Assert.Empty(run.Outcomes);
        Assert.True(File.Exists(dir[@"desk\report.pdf"]));
    }

    [Fact]
    public async Task AFileInUseIsLeftAndTheRunGoesOn()
    {
        using var dir = new TempDir();
        Made(dir, @"desk\a.pdf");
        Made(dir, @"desk\b.pdf");
        var plan = MupPlanner.Create(Book.Read(), SourceTarget.InPlace(dir["desk"]));
        RunResult run;
        // A read handle opened with FileShare.Read keeps a.pdf in use for the whole run.
        using (new FileStream(dir[@"desk\a.pdf"], FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.True(FileLocks.InUse(dir[@"desk\a.pdf"]));
            run = Executor.Run(plan.Plan, dir["journal"], null);
        }
        Assert.False(FileLocks.InUse(dir[@"desk\a.pdf"]));
        // A file that does not exist is not reported as in use.
        Assert.False(FileLocks.InUse(dir[@"desk\none.pdf"]));
        // Outcomes follow the plan's order: a.pdf is InUse and b.pdf still moves.
        Assert.Equal([MoveCode.InUse, MoveCode.Moved], run.Outcomes.Select(o => o.Code));
        // What was not moved isn't counted as moved, and the undo leaves it be.
        Assert.Single(JournalSummary.Read(run.JournalPath!)!.Moves);
        Assert.Equal(UndoCode.NotMoved, Undoer.Undo(run.JournalPath!).Outcomes.Single(o => o.OriginalPath.EndsWith("a.pdf")).Code);
    }

    [Fact]
    public async Task TheScannerMarksWhatItNeverMoves()
    {
        using var dir = new TempDir();
        // Passing this path as the scanner's own exe makes it mark mup.exe as Self.
        string self = dir.File("mup.exe");
        File.SetAttributes(dir.File("hidden.pdf"), FileAttributes.Hidden);
        File.SetAttributes(dir.File("desktop.ini"), FileAttributes.Hidden | FileAttributes.System);
        dir.File("big.zip.crdownload");
        dir.File("~$report.docx");
        dir.File("a.pdf");

        var scanned = FolderScanner.Scan(dir.Path, self);
        Assert.Equal(
            [("a.pdf", null), ("big.zip.crdownload", SkipReason.Temporary), ("desktop.ini", SkipReason.System),
             ("hidden.pdf", SkipReason.Hidden), ("mup.exe", SkipReason.Self), ("~$report.docx", SkipReason.Temporary)],
            scanned.Select(f => (f.Name, f.Skip)).OrderBy(x => x.Name, StringComparer.Ordinal));
        // ScanFiles keeps only files that exist: the missing gone.pdf and the folder itself are
        // dropped.
        Assert.Equal(["a.pdf"], FolderScanner.ScanFiles([dir["a.pdf"], dir["gone.pdf"], dir.Path]).Select(f => f.Name));
    }

    /// <summary>
    /// A fake clock: the test moves Now forward to pass the quiet time without waiting for it.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task AWatchedFolderHandsOverFilesOnceTheyAreQuiet()
    {
        using var dir = new TempDir();
        var clock = new Clock();
        using var watch = new FolderWatch(dir.Path, TimeSpan.FromMinutes(1), clock);
        string file = dir.File("new.pdf");
        dir.File("new.zip.part");
        // Polls for up to five seconds (50 × 100 ms) until the new file shows, then waits half a
        // second more so a late event for the .part file would be seen; it is never counted.
        for (int i = 0; i < 50 && watch.Pending == 0; i++) await Task.Delay(100);
        await Task.Delay(500);
        Assert.Equal(1, watch.Pending);

        // Nothing is quiet until a full minute has passed on the clock.
        Assert.Empty(watch.TakeQuiet());
        clock.Now += TimeSpan.FromMinutes(1);
        Assert.Equal([file], watch.TakeQuiet());
        // Taken files leave the list, so a second take is empty.
        Assert.Empty(watch.TakeQuiet());

        // A file handed back, say because it was in use, comes up again once quiet.
        watch.Add(file);
        // Two minutes on from the re-add, well past the one-minute quiet time.
        clock.Now += TimeSpan.FromMinutes(2);
        Assert.Equal([file], watch.TakeQuiet());
    }

    [Fact]
    public async Task VolumesTellOneDriveFromAnother()
    {
        using var dir = new TempDir();
        Assert.True(Volumes.Same(dir.Path, Path.GetTempPath()));
        // A root on another drive from the temp folder: Z: unless the temp folder is on Z, then
        // C:.
        string other = Path.GetPathRoot(dir.Path)!.StartsWith("Z", StringComparison.OrdinalIgnoreCase) ? @"C:\" : @"Z:\";
        Assert.False(Volumes.Same(dir.Path, other));
    }
}
