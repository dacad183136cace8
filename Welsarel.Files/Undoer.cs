/*
 * Reverts the last batch by replaying the journal's entries. Files from "plan" entries go back to
 * their original folders, highest index first, guided by the latest "result" and "undo" entry for
 * each index. Folders from "folder" entries are then deleted, newest first, if they are empty.
 * Each decision is appended to the same journal, so a rerun skips finished work. "undo-done" is
 * written only when nothing retryable is left. A JournalWriteException stops the run and returns
 * the outcomes gathered so far.
 */
namespace Welsarel.Files;

/// <summary>戻し 1 件の結果。Retryable が真なら、戻しログでその印を消して打ち直せる。</summary>
public sealed record UndoOutcome(string OriginalPath, string? MovedPath, UndoCode Code, string? RestoredPath)
{
    /// <summary>
    /// Only these four codes are retryable. Restored, vanished, changed and not-moved outcomes are
    /// final, and a rerun skips them.
    /// </summary>
    public bool Retryable => Code is UndoCode.InUse or UndoCode.AccessDenied or UndoCode.PathTooLong or UndoCode.Error;
}

public sealed record FolderUndo(string Folder, FolderUndoCode Code);

public sealed record UndoResult(
    IReadOnlyList<UndoOutcome> Outcomes,
    IReadOnlyList<FolderUndo> Folders,
    int Remaining,          // まだ戻していない数 (再試行対象)
    bool Stopped,
    Exception? StopReason)
{
    /// <summary>
    /// Both conditions are needed: a stopped run can show Remaining zero only because it never
    /// reached the remaining items.
    /// </summary>
    public bool Complete => Remaining == 0 && !Stopped;
}

/// <summary>
/// 直前の一括を戻す。動かし先から元の場所へ戻し、わけたフォルダは、空なら消す。
/// </summary>
public static class Undoer
{
    /// <summary>実行が終わり (header)、まだ戻していない戻し記録が無いとき。</summary>
    public static bool CanUndo(IReadOnlyList<JournalEntry> entries) =>
        entries.Any(e => e.Op == "header") && entries.All(e => e.Op != "undo-done");

    /// <summary>
    /// The whole journal is read before it is opened for appending, so this run's own records never
    /// feed back into its plan.
    /// </summary>
    public static UndoResult Undo(string journalPath)
    {
        var entries = JournalReader.Read(journalPath);
        using var writer = JournalWriter.OpenAppend(journalPath);
        return Undo(entries, writer);
    }

    public static UndoResult Undo(IReadOnlyList<JournalEntry> entries, IJournalSink journal)
    {
        var outcomes = new List<UndoOutcome>();
        var folders = new List<FolderUndo>();
        try
        {
            // Last keeps only the final entry for each index, so a later retry's record overrides
            // an earlier failure.
            var plan = Last(entries, "result");
            var undoneYet = Last(entries, "undo");
            // These are the indices whose restoring move was announced. UndoOne uses this to look
            // for a file that already went back before its "undo" record was written.
            var ran = entries.Where(e => e.Op == "undo-plan").Select(e => e.I!.Value).ToHashSet();

            // Processing from the highest index down reverses the order in which the files were
            // planned.
            foreach (var f in entries.Where(e => e.Op == "plan").OrderByDescending(e => e.I))
            {
                int i = f.I!.Value;
                // If the prior code is final, the item is skipped. If it is retryable or
                // unparseable, the item is attempted again; for example, a prior "InUse" is
                // retried and "Restored" is skipped.
                if (undoneYet.TryGetValue(i, out var prior)
                    && Enum.TryParse<UndoCode>(prior.Code, out var priorCode)
                    && !new UndoOutcome("", null, priorCode, null).Retryable)
                    continue;  // もう戻した

                outcomes.Add(UndoOne(f, plan.GetValueOrDefault(i), ran.Contains(i), journal));
            }

            // Later-recorded folders are tried first, so a folder recorded after its parent is
            // removed before the parent's emptiness is checked.
            foreach (var folder in entries.Where(e => e.Op == "folder" && e.Folder is not null)
                                          .Select(e => e.Folder!).Reverse())
            {
                // Only Deleted is final. Missing, NotEmpty and Kept folders are attempted again on
                // every run.
                if (entries.Any(e => e.Op == "undo-folder" && e.Folder == folder && e.Code == nameof(FolderUndoCode.Deleted)))
                    continue;  // もう消した
                var code = DeleteIfEmpty(folder);
                Executor.Write(journal, new JournalEntry { Op = "undo-folder", Folder = folder, Code = code.ToString() });
                folders.Add(new FolderUndo(folder, code));
            }

            // Folder results do not count here; only file outcomes decide whether "undo-done" is
            // written.
            int remaining = outcomes.Count(o => o.Retryable);
            if (remaining == 0)
                Executor.Write(journal, new JournalEntry { Op = "undo-done", At = DateTimeOffset.Now });
            return new UndoResult(outcomes, folders, remaining, false, null);
        }
        catch (JournalWriteException ex)
        {
            // The outcome whose journal write failed is not in the list, and neither are any items
            // after it.
            return new UndoResult(outcomes, folders,
                Remaining: outcomes.Count(o => o.Retryable), Stopped: true, StopReason: ex.InnerException);
        }
    }

    private static UndoOutcome UndoOne(JournalEntry plan, JournalEntry? result, bool undoWasPlanned, IJournalSink journal)
    {
        int i = plan.I!.Value;
        string original = plan.Src!;
        string dir = Path.GetDirectoryName(original)!;
        string name = Path.GetFileName(original);
        // A missing size or time becomes -1, which no real file matches in Same, so such items end
        // as Changed, Vanished or NotMoved, never moved.
        long size = plan.Size ?? -1, mtime = plan.Mtime ?? -1;

        string moved;
        if (result is not null)
        {
            // A file counts as having been moved only if its result says Moved or MovedRenamed and
            // names a destination.
            if (result.Code is not ("Moved" or "MovedRenamed") || result.Dst is null)
                return Decide(UndoCode.NotMoved, null, null);
            moved = result.Dst;
        }
        else
        {
            // 主ジャーナルが消えている/結果が無い。もともとの場所に同じものがあれば、何も動いていない。
            if (File.Exists(original) && Same(original, size, mtime))
                return Decide(UndoCode.NotMoved, null, null);
            // Without a result, the destination is guessed by searching the plan's target folder
            // for the same size and time.
            string? found = FindSame(plan.Dir!, name, size, mtime);
            if (found is null) return Decide(UndoCode.Vanished, null, null);
            moved = found;
        }

        // If the moved copy is gone and a restore was announced earlier, a matching file at the
        // origin means the earlier run finished the move.
        if (!File.Exists(moved))
        {
            // 印が付く前に戻しが落ちた、などで、動かし先が元の場所に戻っている可能性。
            string? back = undoWasPlanned ? FindSame(dir, name, size, mtime) : null;
            return back is not null
                ? Decide(string.Equals(back, original, StringComparison.OrdinalIgnoreCase)
                         ? UndoCode.AlreadyRestored : UndoCode.AlreadyRestoredRenamed, moved, back)
                : Decide(UndoCode.Vanished, moved, null);
        }
        // A file whose size or time differs from the plan is left where it is.
        if (!Same(moved, size, mtime)) return Decide(UndoCode.Changed, moved, null);

        // The "undo-plan" entry is written before the move, so if the run dies mid-move the next
        // run knows to look at the origin.
        Executor.Write(journal, new JournalEntry { Op = "undo-plan", I = i, Src = moved, Dir = dir });
        var (code, restored) = Executor.MoveNoReplace(moved, dir, name);
        return Decide(code switch
        {
            MoveCode.Moved => UndoCode.Restored,
            MoveCode.MovedRenamed => UndoCode.RestoredRenamed,
            MoveCode.InUse => UndoCode.InUse,
            MoveCode.AccessDenied => UndoCode.AccessDenied,
            MoveCode.PathTooLong => UndoCode.PathTooLong,
            MoveCode.Vanished => UndoCode.Vanished,
            _ => UndoCode.Error,
        }, moved, restored);

        // 戻し記録を残して、戻し結果を作る。
        UndoOutcome Decide(UndoCode code, string? moved, string? restored)
        {
            // Every outcome is journaled, including skips, so the next run's Last("undo") sees it.
            Executor.Write(journal, new JournalEntry { Op = "undo", I = i, Code = code.ToString(), Src = moved, Dst = restored });
            return new UndoOutcome(original, moved, code, restored);
        }
    }

    /// <summary>空なら消し、消すものが無ければそれも本物の記録。それ以上は手を出さない。</summary>
    private static FolderUndoCode DeleteIfEmpty(string folder)
    {
        // The non-recursive delete throws IOException when the folder still has contents; that is
        // reported as NotEmpty.
        try { Directory.Delete(folder, recursive: false); return FolderUndoCode.Deleted; }
        catch (DirectoryNotFoundException) { return FolderUndoCode.Missing; }
        catch (IOException) { return FolderUndoCode.NotEmpty; }
        catch (UnauthorizedAccessException) { return FolderUndoCode.Kept; }
    }

    /// <summary>サイズと更新日時 (UTC 100 ns) が同じなら同じファイルとみなす。</summary>
    private static bool Same(string path, long size, long mtime)
    {
        var f = new FileInfo(path);
        return f.Exists && f.Length == size && f.LastWriteTimeUtc.Ticks == mtime;
    }

    /// <summary>元の名前と番号付きの名前から、同じファイルを探す。</summary>
    private static string? FindSame(string folder, string name, long size, long mtime)
    {
        // Up to 1000 candidate names from FileNames.Numbered are tried, and the first whose size
        // and time match is returned.
        for (int n = 0; n <= 999; n++)
        {
            string c = Path.Combine(folder, FileNames.Numbered(name, n));
            if (Same(c, size, mtime)) return c;
        }
        return null;
    }

    /// <summary>
    /// Entries without an index are ignored. For a repeated index, the later entry replaces the
    /// earlier one.
    /// </summary>
    private static Dictionary<int, JournalEntry> Last(IReadOnlyList<JournalEntry> entries, string op)
    {
        var d = new Dictionary<int, JournalEntry>();
        foreach (var e in entries)
            if (e.Op == op && e.I is { } i)
                d[i] = e;
        return d;
    }
}
