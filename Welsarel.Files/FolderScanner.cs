using System.IO;

namespace Welsarel.Files;

public static class FolderScanner
{
    static readonly Wildcard[] TemporaryPatterns =
    [
        new("*.crdownload"),
        new("*.part"),
        new("*.tmp"),
        new("~$*"),
    ];

    public static bool IsTemporary(string name) =>
        TemporaryPatterns.Any(p => p.IsMatch(name));

    public static IReadOnlyList<ScannedFile> Scan(string folder, string? selfPath = null)
    {
        // AttributesToSkip is None, so hidden and system files are listed and marked by Classify
        // instead of dropped. Unreadable entries are skipped rather than thrown.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            MatchType = MatchType.Simple,
        };
        // Made full so that a relative selfPath can match FileInfo.FullName. The match ignores
        // case.
        string? self = selfPath is null ? null : Path.GetFullPath(selfPath);
        return new DirectoryInfo(folder)
            .EnumerateFiles("*", options)
            .Select(fi => new ScannedFile(
                fi.Name, fi.FullName,
                fi.Length, fi.LastWriteTimeUtc,
                fi.Attributes, Classify(fi, self), fi.CreationTimeUtc))
            .OrderBy(f => f.Name, FileNames.Comparer)
            .ToList();
    }

    /// <summary>
    /// Make the same records as <see cref="Scan"/> for files that are already known by path,
    /// instead of by scanning the folder. Paths that no longer exist, or that cannot be read,
    /// are left out; the rest are classified exactly as a scan classifies them and come back
    /// in <see cref="FileNames.Comparer"/> order of <see cref="ScannedFile.Name"/>.
    /// </summary>
    public static IReadOnlyList<ScannedFile> ScanFiles(
        IEnumerable<string> paths, string? selfPath = null)
    {
        string? self = selfPath is null ? null : Path.GetFullPath(selfPath);
        var made = new List<ScannedFile>();
        foreach (string path in paths)
            try
            {
                var fi = new FileInfo(path);
                // Also false for a directory path, so directories are left out.
                if (!fi.Exists) continue;
                made.Add(new ScannedFile(
                    fi.Name, fi.FullName,
                    fi.Length, fi.LastWriteTimeUtc,
                    fi.Attributes, Classify(fi, self), fi.CreationTimeUtc));
            }
            catch (IOException) { } // gone or unreadable between the check and the read
            catch (UnauthorizedAccessException) { }
        return new ReadOnly<ScannedFile>(made.OrderBy(f => f.Name, FileNames.Comparer).ToList());
    }

    internal static bool IsLink(FileSystemInfo info)
    {
        // A reparse point with no link target is not a link. One whose target cannot be read is
        // skipped as a link.
        try { return info.LinkTarget is not null; }
        catch (IOException) { return true; }         // unreadable: treat it as a link
        catch (UnauthorizedAccessException) { return true; }
    }

    // Order is load-bearing: Self wins, then Link, then the attributes, then temporary.
    static SkipReason? Classify(FileInfo fi, string? self)
    {
        FileAttributes a = fi.Attributes;
        if (self is not null && string.Equals(self, fi.FullName, StringComparison.OrdinalIgnoreCase))
            return SkipReason.Self;
        // The attribute test comes first so that LinkTarget is read only for reparse points.
        if (a.HasFlag(FileAttributes.ReparsePoint) && IsLink(fi))
            return SkipReason.Link;
        if (a.HasFlag(FileAttributes.System))
            return SkipReason.System;
        // Only the first matching reason is kept, so a hidden "~$a.docx" is reported Hidden, not
        // Temporary.
        if (a.HasFlag(FileAttributes.Hidden))
            return SkipReason.Hidden;
        if (IsTemporary(fi.Name))
            return SkipReason.Temporary;
        return null;
    }
}
