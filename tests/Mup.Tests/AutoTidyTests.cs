/*
 * Opens the real app window with auto-tidy pointed at the Downloads folder, then watches files
 * move on the window's own timer. The first test puts files in place and holds one of them locked.
 * It then blocks the auto journal folder for a while and finally restarts the window, checking
 * which files move, which stay, and when. The second test drives the five-o'clock batch from a
 * start time set in the past, then undoes the run through the history. Both tests empty Downloads
 * before and after, because their assertions look at the whole folder.
 */
using Mup.Core;
using Xunit;

namespace Mup.Tests;

/// <summary>Places switched to auto-tidy, left to the window's own timer as a user leaves them.</summary>
public class AutoTidyTests
{
    /// <summary>
    /// The null-forgiving operator only quiets the compiler; a null folder would make Path.Combine
    /// in Put throw.
    /// </summary>
    static string Downloads => Welsarel.Windows.KnownFolders.Downloads!;

    /// <summary>
    /// Writes the file's own name as its content. When a time is given, it sets both the creation
    /// and the last-write time, so the file looks as if it arrived then.
    /// </summary>
    static string Put(string name, DateTime? at = null)
    {
        string path = Path.Combine(Downloads, name);
        File.WriteAllText(path, name);
        // The property pattern unwraps the nullable only when it holds a value; otherwise the file
        // keeps the time of its write.
        if (at is { } t)
        {
            File.SetCreationTime(path, t);
            File.SetLastWriteTime(path, t);
        }
        return path;
    }

    /// <summary>
    /// Deletes every file and subfolder, including the Documents folder that a tidy creates.
    /// </summary>
    static void Clean()
    {
        foreach (string f in Directory.GetFiles(Downloads)) File.Delete(f);
        foreach (string d in Directory.GetDirectories(Downloads)) Directory.Delete(d, true);
    }

    [Fact]
    public async Task ANewFileMovesOnceQuietButNotWhileHeldOrExcludedNorAgainAfterARestart()
    {
        Clean();
        try
        {
            // Each wait below allows up to 90, which leaves room for the one-minute timing to pass
            // plus at least one timer tick.
            var window = await Window.OpenAsync(s => { s.AutoPlaces = [Downloads]; s.AutoTiming = AutoTiming.Minutes1; });
            // The tidied pdf is expected in a Documents folder made inside Downloads itself.
            string moved = Path.Combine(Downloads, "Documents", "new.pdf");
            try
            {
                await window.ReadyAsync();
                string fresh = Put("new.pdf"), kept = Put("memo 1.txt"), busy = Put("busy.pdf");
                // FileShare.None opens the file exclusively, so nothing else can open or move it
                // until the using block ends.
                using (new FileStream(busy, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // The fresh file has to move even while another file in the same place is
                    // locked.
                    Assert.True(await Until.TrueAsync(() => File.Exists(moved), 90));
                    // Both files are still present at that moment, so the locked file is skipped
                    // rather than failing or stalling the run.
                    Assert.True(File.Exists(busy) && File.Exists(kept));
                }
                // Once the handle is released, a later run takes the busy file, while kept is
                // still left alone.
                Assert.True(await Until.TrueAsync(() => !File.Exists(busy), 90));
                Assert.True(File.Exists(kept));

                // A run that can't write its journal moves nothing; its file comes up again.
                string journals = Path.Combine(MupIdentity.Current.JournalFolder, "auto");
                // With the folder moved aside and an empty file written at its path, no run can
                // create a journal there.
                Directory.Move(journals, journals + ".kept");
                File.WriteAllText(journals, "");
                string late = Put("late.pdf");
                // Gives several timer ticks the chance to run against the blocked journal path.
                await Task.Delay(45_000);
                // The placeholder file must be deleted first, or Directory.Move would find the
                // path already taken.
                File.Delete(journals);
                Directory.Move(journals + ".kept", journals);
                // With the journal folder back, the late file is taken on a following run.
                Assert.True(await Until.TrueAsync(() => !File.Exists(late), 90));

                // Put back by hand, it stays.
                File.Move(moved, fresh);
            }
            finally { await window.DisposeAsync(); }

            // A second window opens after the first is disposed. The pdf that was moved back by
            // hand must survive 45 seconds of it, so the earlier move is still remembered across
            // the restart.
            window = await Window.OpenAsync(again: true);
            await using (window)
            {
                await window.ReadyAsync();
                await Task.Delay(45_000);
                Assert.True(File.Exists(Path.Combine(Downloads, "new.pdf")));
            }
        }
        finally { Clean(); }
    }

    [Fact]
    public async Task TheEveningBatchMovesWhatArrivedSinceAutoWasOnAndTheHistoryUndoesIt()
    {
        Clean();
        // With the last run two days back, a due time is expected, and it is the latest five
        // o'clock already reached.
        var due = AutoTidy.EveningDue(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(-2))!.Value;
        // Auto counts as switched on 20 hours before that. early is stamped one hour before the
        // switch and arrived one hour before the due time, so only arrived falls inside the batch.
        var on = due.AddHours(-20);
        try
        {
            string early = Put("early.pdf", on.AddHours(-1).LocalDateTime), arrived = Put("arrived.pdf", due.AddHours(-1).LocalDateTime);
            // The first runs can't write their journal, so they move nothing and keep the window open.
            string journals = Path.Combine(MupIdentity.Current.JournalFolder, "auto");
            // The setup runs before the window starts. It writes an empty file where the auto
            // journal folder goes, so the first batch runs cannot journal.
            await using var window = await Window.OpenAsync(s =>
            {
                s.AutoPlaces = [Downloads]; s.AutoTiming = AutoTiming.FivePm; s.AutoFrom = on;
                Directory.CreateDirectory(MupIdentity.Current.JournalFolder);
                File.WriteAllText(journals, "");
            });
            await window.ReadyAsync();
            // A failed run still moves the stored start away from its first value.
            Assert.True(await Until.TrueAsync(() => MupSettings.Load().Value.AutoFrom != on, 30));
            // The stored start has moved but stays short of the due time, and arrived has not been
            // touched.
            Assert.True(MupSettings.Load().Value.AutoFrom < due && File.Exists(arrived));
            File.Delete(journals);
            // The next history message arrives after the batch has run with a writable journal.
            var history = await window.NextAsync("history");
            Assert.True(File.Exists(Path.Combine(Downloads, "Documents", "arrived.pdf")));
            Assert.True(File.Exists(early));
            // After the successful batch, the stored start is exactly the due time, so the next
            // batch counts from this evening.
            Assert.Equal(due, MupSettings.Load().Value.AutoFrom);

            // Single throws unless exactly one run is listed, so the blocked attempts left no
            // entry in the history.
            var run = history.GetProperty("runs").EnumerateArray().Single();
            Assert.True(run.GetProperty("auto").GetBoolean());
            await window.SendAsync(new { cmd = "history.undo", id = run.GetProperty("id").GetString() });
            Assert.True(await Until.TrueAsync(() => File.Exists(arrived), 30));
            // What an undo brought back is not taken again.
            await Task.Delay(12_000);
            Assert.True(File.Exists(arrived));
        }
        finally { Clean(); }
    }
}
