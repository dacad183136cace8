namespace Welsarel.Files;

/// <summary>
/// One completed run, boiled down for display: when it was, what it did, and which folders.
/// </summary>
/// <param name="Path">The run's journal, which is how undo finds it again.</param>
/// <param name="Skipped">Files left behind, either skipped or because their move did not succeed.</param>
/// <param name="Undone">True once an undo of this run has finished.</param>
/// <param name="CanUndo">True if the run can still be undone.</param>
public sealed record JournalSummary(
    string Path,
    DateTimeOffset At,
    string Source,
    IReadOnlyList<JournalMove> Moves,
    int Skipped,
    bool Undone,
    bool CanUndo)
{
    /// <summary>How many files each folder received, biggest group first.</summary>
    public IReadOnlyList<(string Folder, int Count)> ByFolder =>
        Moves.GroupBy(m => System.IO.Path.GetFileName(m.Folder), FileNames.Comparer)
            .Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2)
            .ThenBy(x => x.Item1, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// What one journal did, or <c>null</c> if it has no header, in which case there is nothing
    /// here to undo.
    /// </summary>
    public static JournalSummary? Read(string path)
    {
        var entries = JournalReader.Read(path);
        var header = entries.FirstOrDefault(e => e.Op == "header");
        if (header is null) return null;

        // Keyed by entry index, so a later result or undo for the same index replaces an earlier
        // one.
        var results = new Dictionary<int, JournalEntry>();
        var undos = new Dictionary<int, JournalEntry>();
        foreach (var e in entries)
        {
            // Entries without an index, such as the header or the undo-done marker, cannot be
            // paired with a plan.
            if (e.I is not int i) continue;
            if (e.Op == "result") results[i] = e;
            if (e.Op == "undo") undos[i] = e;
        }

        var moves = new List<JournalMove>();
        foreach (var plan in entries.Where(e => e.Op == "plan" && e.I is not null && e.Src is not null && e.Dir is not null))
        {
            // A plan counts as a move only if its result says the file actually arrived; any other
            // result is counted among the skipped below.
            if (!results.TryGetValue(plan.I!.Value, out var result) || result.Dst is null) continue;
            if (result.Code is not ("Moved" or "MovedRenamed")) continue;

            // The undo knows what name it actually gave each file back, so use that.
            string? now = undos.TryGetValue(plan.I!.Value, out var undo) && undo.Code is ("Restored" or "RestoredRenamed")
                ? undo.Dst
                : null;
            // The fourth value stays null unless an undo restored this file, and then holds the
            // name it was given back.
            moves.Add(new JournalMove(plan.Src!, result.Dst, plan.Dir!, now));
        }

        // When the header has no time, the journal file's creation time stands in for when the run
        // happened.
        return new JournalSummary(
            path,
            header.At ?? File.GetCreationTime(path),
            header.Source!,
            moves,
            entries.Count(e => e.Op == "skip") + results.Values.Count(r => r.Code is not ("Moved" or "MovedRenamed")),
            Undone: entries.Any(e => e.Op == "undo-done"),
            CanUndo: Undoer.CanUndo(entries));
    }

    /// <summary>Every run in a journal folder, leaving out logs that are unusable.</summary>
    public static IReadOnlyList<JournalSummary> ReadAll(string journalFolder)
    {
        var summaries = new List<JournalSummary>();

        // Reversed, so the summaries come out in the opposite order to the one the reader lists
        // them in.
        foreach (var file in JournalReader.List(journalFolder).Reverse())
        {
            try
            {
                if (Read(file) is { } s) summaries.Add(s);
            }
            // One unreadable or kept-out-of-use log must not hide every other run.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return summaries;
    }

    /// <summary>
    /// Every move, in every journal, whose original or destination name contains <paramref name="text"/>
    /// — the basis for looking up one file and undoing only that file.
    /// </summary>
    public static IReadOnlyList<(JournalSummary Journal, JournalMove Move)> Find(
        IEnumerable<JournalSummary> journals, string text)
    {
        // Both sides are compared in composed Unicode form, so a name typed one way still matches
        // the same characters stored another way.
        text = FileNames.Nfc(text.Trim());
        // An empty search returns nothing rather than matching every move.
        if (text.Length == 0) return Array.Empty<(JournalSummary, JournalMove)>();

        return journals.SelectMany(j => j.Moves
            .Where(m => FileNames.Nfc(System.IO.Path.GetFileName(m.Original)).Contains(text, StringComparison.OrdinalIgnoreCase)
                     || FileNames.Nfc(System.IO.Path.GetFileName(m.Moved)).Contains(text, StringComparison.OrdinalIgnoreCase))
            .Select(m => (j, m)))
            .ToList();
    }
}
