using System.Text.Json.Nodes;

namespace Welsarel.Files;

/// <summary>What a run did with one file.</summary>
public enum MoveCode { Moved, MovedRenamed, InUse, AccessDenied, PathTooLong, Vanished, Error }

public sealed record MoveOutcome(ScannedFile File, MoveCode Code);

/// <summary>
/// The outcome of each planned move, in plan order. <see cref="Stopped"/> is set when the journal could
/// not be written; the run ends there and <see cref="StopReason"/> holds the write error.
/// </summary>
public sealed record RunResult(
    IReadOnlyList<MoveOutcome> Outcomes,
    string? JournalPath,
    bool Stopped,
    Exception? StopReason);

/// <summary>A journal line could not be written; the inner exception says why.</summary>
public sealed class JournalWriteException(Exception inner) : Exception(inner.Message, inner);

/// <summary>
/// Carries out a plan: every step is written to the journal before it is taken, so
/// <see cref="Undoer"/> and <see cref="JournalSummary"/> can read back what happened.
/// </summary>
public static class Executor
{
    public static RunResult Run(Plan plan, string journalFolder, JsonNode? meta)
    {
        var outcomes = new List<MoveOutcome>();
        JournalWriter? journal = null;
        try
        {
            DateTimeOffset now = DateTimeOffset.Now;
            try { journal = JournalWriter.CreateNew(journalFolder, now); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new JournalWriteException(ex); }
            Write(journal, new JournalEntry
            {
                Op = "header", V = JournalEntry.Version, At = now,
                Source = plan.Pair.SourceFolder, Target = plan.Pair.TargetRoot, Meta = meta,
            });

            foreach (string folder in plan.FolderNames.Select(plan.FolderPath).Concat(plan.Moves.Select(m => m.TargetFolder)))
                MakeFolder(journal, folder);

            for (int i = 0; i < plan.Moves.Count; i++)
            {
                PlannedMove move = plan.Moves[i];
                ScannedFile file = move.File;
                long mtime = file.LastWriteUtc.Ticks;
                Write(journal, new JournalEntry { Op = "plan", I = i, Src = file.FullPath, Dir = move.TargetFolder, Size = file.Length, Mtime = mtime });
                var (code, moved) = MoveNoReplace(file.FullPath, move.TargetFolder, file.Name);
                outcomes.Add(new MoveOutcome(file, code));
                Write(journal, new JournalEntry { Op = "result", I = i, Src = file.FullPath, Size = file.Length, Mtime = mtime, Code = code.ToString(), Dst = moved });
            }

            foreach (ScannedFile file in plan.AlwaysSkipped)
                Write(journal, new JournalEntry { Op = "skip", Src = file.FullPath, Code = file.Skip?.ToString() });
            return new RunResult(outcomes, journal.Path, false, null);
        }
        catch (JournalWriteException ex)
        {
            return new RunResult(outcomes, journal?.Path, true, ex.InnerException);
        }
        finally
        {
            journal?.Dispose();
        }
    }

    /// <summary>Makes a missing folder and the missing folders above it, each journalled before it is made.</summary>
    static void MakeFolder(IJournalSink journal, string folder)
    {
        if (Directory.Exists(folder)) return;
        if (Path.GetDirectoryName(folder) is { } parent) MakeFolder(journal, parent);
        Write(journal, new JournalEntry { Op = "folder", Folder = folder });
        // A folder that can't be made fails the moves into it, one by one.
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Appends one entry; a failure to write becomes <see cref="JournalWriteException"/>.</summary>
    public static void Write(IJournalSink sink, JournalEntry entry)
    {
        try { sink.Append(entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new JournalWriteException(ex); }
    }

    /// <summary>
    /// Moves <paramref name="source"/> into <paramref name="folder"/> as <paramref name="name"/>, or the
    /// first free numbered name after it. Nothing is ever overwritten.
    /// </summary>
    public static (MoveCode Code, string? Moved) MoveNoReplace(string source, string folder, string name)
    {
        for (int n = 0; n <= 999; n++)
        {
            string target = Path.Combine(folder, FileNames.Numbered(name, n));
            if (Path.Exists(target)) continue;
            try
            {
                File.Move(source, target, overwrite: false);
                return (n == 0 ? MoveCode.Moved : MoveCode.MovedRenamed, target);
            }
            // Taken between the look and the move: try the next name.
            catch (IOException) when (Path.Exists(target) && File.Exists(source)) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return (ex switch
                {
                    PathTooLongException => MoveCode.PathTooLong,
                    UnauthorizedAccessException => MoveCode.AccessDenied,
                    _ when !File.Exists(source) => MoveCode.Vanished,
                    // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION: another program holds it.
                    _ when (ex.HResult & 0xFFFF) is 32 or 33 => MoveCode.InUse,
                    _ => MoveCode.Error,
                }, null);
            }
        }
        return (MoveCode.Error, null);
    }
}
