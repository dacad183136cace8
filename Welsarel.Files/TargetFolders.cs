/*
 * Checks a proposed folder name before it is created. The name must be valid and must resolve to a
 * direct child of the target root; the full paths are compared case-insensitively. It must not
 * clash with an existing file or with a folder that is a link.
 */
namespace Welsarel.Files;

/// <summary>フォルダ名ボックスの Create が、いま示している案を作る前にする検査。</summary>
public static class TargetFolders
{
    public static FolderCheck Check(string targetRoot, string folderName)
    {
        if (!FileNames.IsValidName(folderName)) return FolderCheck.InvalidName;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetRoot));
        var full = Path.GetFullPath(Path.Combine(root, folderName));
        var parent = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(full) ?? "");
        // A name that resolves outside the root, or more than one level below it, fails here.
        if (!string.Equals(parent, root, StringComparison.OrdinalIgnoreCase)) return FolderCheck.OutsideTarget;
        if (File.Exists(full)) return FolderCheck.FileExists;
        var d = new DirectoryInfo(full);
        if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0 && FolderScanner.IsLink(d))
            return FolderCheck.IsLink;
        return FolderCheck.Ok;
    }
}
