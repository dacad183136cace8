namespace Mup.Core;

/// <summary>
/// 목록에 올릴 폴더가 어떤 폴더인지 판가름 — 디스크에는 손대지 않는다.
/// </summary>
public static class Places
{
    /// <summary>
    /// 폴더 하나를 목록에 넣어도 되는지 가린다.
    /// </summary>
    public static PlaceProblem Check(string path, IEnumerable<string> existing, string profile, IEnumerable<string> appFolders)
    {
        // UNC paths in either slash style are refused before GetFullPath runs on them.
        if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return PlaceProblem.Network;
        var full = Normalize(path);
        var root = Path.GetPathRoot(full);
        // The root is normalised too, so "C:\" and "C:" compare equal to the trimmed full path.
        if (root is not null && Same(Normalize(root), full)) return PlaceProblem.DriveRoot;
        if (Same(full, Normalize(profile))) return PlaceProblem.ProfileRoot;
        // The separator is appended so "AppData2" is not taken as inside "AppData".
        if (appFolders.Select(Normalize).Any(a => Same(a, full) || full.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            return PlaceProblem.AppData;
        // Duplicates are checked after the location rules, so a forbidden folder reports its own
        // problem first.
        if (existing.Select(Normalize).Any(e => Same(e, full))) return PlaceProblem.Duplicate;
        // The disk is read only here, and only to report a missing folder.
        return Directory.Exists(full) ? PlaceProblem.None : PlaceProblem.Missing;
    }

    /// <summary>
    /// 비교용 전체 경로 — 끝 구분자를 뗀다.
    /// </summary>
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// 두 경로가 같은 자리인지.
    /// </summary>
    // 경로는 대소문자를 가리지 않는 자리가 많다.
    public static bool Same(string a, string b) => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
}
