using System.IO;

namespace Welsarel.Files;

/// <summary>The two folders a run works between.</summary>
/// <param name="SourceFolder">The folder whose files are sorted.</param>
/// <param name="TargetRoot">Where the folders go. May be the source folder itself, to sort in place.</param>
public sealed record SourceTarget(string SourceFolder, string TargetRoot)
{
    /// <summary>A run that files everything back in the folder it came from.</summary>
    public static SourceTarget InPlace(string folder) => new(folder, folder);
}

/// <summary>
/// FolderName is the bare name chosen for the file, while TargetFolder is the full destination,
/// including any subpath.
/// </summary>
public sealed record PlannedMove(ScannedFile File, string FolderName, string TargetFolder);

/// <summary>
/// What a run intends to do, decided before anything is touched.
/// </summary>
public sealed record Plan(
    SourceTarget Pair,
    IReadOnlyList<string> FolderNames,
    IReadOnlyList<PlannedMove> Moves,
    IReadOnlyList<ScannedFile> AlwaysSkipped,
    IReadOnlyList<ScannedFile> Excluded,
    IReadOnlyList<ScannedFile> Unmatched,
    bool CrossesVolume)
{
    /// <summary>Where a named folder will sit once the run has finished.</summary>
    public string FolderPath(string folderName) => Path.Combine(Pair.TargetRoot, folderName);
}

public static class PlanBuilder
{
    /// <summary>
    /// Works out where every file will go. The algorithm enters only as <paramref name="chooseFolder"/>.
    /// </summary>
    /// <param name="exclude">Files to leave where they are.</param>
    public static Plan Create(
        SourceTarget pair,
        IReadOnlyList<ScannedFile> files,
        IReadOnlyList<string> folderNames,
        Func<ScannedFile, string?> chooseFolder,
        Func<ScannedFile, bool>? exclude = null,
        Func<ScannedFile, string?>? subPath = null)
    {
        var moves = new List<PlannedMove>();
        var skipped = new List<ScannedFile>();
        var excluded = new List<ScannedFile>();
        var unmatched = new List<ScannedFile>();

        foreach (var file in files)
        {
            // A file already marked for skipping is never offered to the exclude test or to the
            // folder choice.
            if (file.Skip is not null)
            {
                skipped.Add(file);
                continue;
            }

            if (exclude is not null && exclude(file))
            {
                excluded.Add(file);
                continue;
            }

            // A null choice means no folder fits; the file stays put and is reported as unmatched.
            if (chooseFolder(file) is not { } folder)
            {
                unmatched.Add(file);
                continue;
            }

            // Each folder name is joined to the target root, so for an in-place run the folders
            // appear inside the source folder itself.
            var target = Path.Combine(pair.TargetRoot, folder);

            // A null or empty subpath leaves the file directly in its named folder; otherwise it
            // nests one level or more beneath it.
            if (subPath?.Invoke(file) is { Length: > 0 } captured)
                target = Path.Combine(target, captured);

            moves.Add(new PlannedMove(file, folder, target));
        }

        // Compared as folders, not files: sorting in place always stays on one volume, while a
        // target root on another drive makes every move a copy across drives.
        return new Plan(pair, folderNames, moves, skipped, excluded, unmatched, !Volumes.Same(pair.SourceFolder, pair.TargetRoot));
    }
}
