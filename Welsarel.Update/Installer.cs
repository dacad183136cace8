using System.Diagnostics;

namespace Welsarel.Update;

/// <summary>설치와 제거가 같이 쥐는 것 — 새 exe가 자리를 찾는 일과 바로가기.</summary>
public static class Installer
{
    /// <summary>이 exe가 설치 자리의 exe인가 — 전체 경로를 대소문자 없이 견준다.</summary>
    public static bool IsInstalledCopy(string? processPath, InstallOptions o) =>
        processPath != null && string.Equals(Path.GetFullPath(processPath), Path.GetFullPath(o.ExePath),
                                             StringComparison.OrdinalIgnoreCase);

    /// <summary>빌드 버전 — (M, m, p). FileVersionInfo에서 읽는다. 파일이 없으면 null.</summary>
    public static Version? VersionOf(string exe)
    {
        try
        {
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe);
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
        }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>제자리를 찾는다. source는 새 버전의 exe, sourceVersion은 그 버전.</summary>
    public static Placement Place(string source, Version sourceVersion, InstallOptions o)
    {
        if (File.Exists(o.ExePath))
        {
            Version? installed = VersionOf(o.ExePath);   // 설치된 것이 같거나 새것이면 둔다 — 되감기를 막는다
            // An unreadable version (null) is treated as older and gets replaced.
            if (installed is not null && installed >= sourceVersion) return Placement.Kept;
            // Passing move false copies the file, so source stays intact. Replacement does not
            // recreate or touch shortcuts.
            ExeSwap.Swap(o.ExePath, source, false);
            return Placement.Replaced;
        }
        // Only a fresh install creates the folder and shortcuts.
        Directory.CreateDirectory(o.Folder);
        ExeSwap.CopyThenRename(source, o.ExePath);
        CreateShortcuts(o);
        return Placement.Fresh;
    }

    /// <summary>시작 메뉴·바탕화면에 바로가기를 만든다. 파일 이름에 못 쓰는 글자는 _로 바꾼다.</summary>
    public static void CreateShortcuts(InstallOptions o)
    {
        foreach (string dir in new[] { o.StartMenu, o.Desktop })
            ShellLink.Create(Path.Combine(dir, Safe(o.ShortcutName) + ".lnk"), o.ExePath, o.ShortcutDescription, "");
    }

    /// <summary>옛 표시 이름의 바로가기를 — 새 이름의 것이 없으면 — 새 이름으로 옮긴다. 이 설치 자리를 가리키는 바로가기만 건드린다. 옮긴 개수 — 바탕화면·시작 메뉴 합쳐.</summary>
    public static int RenameShortcuts(InstallOptions o, params string[] oldNames)
    {
        int moved = 0;
        foreach (string dir in new[] { o.StartMenu, o.Desktop })
            foreach (string name in oldNames.Where(n => n != o.ShortcutName))
            {
                string from = Path.Combine(dir, Safe(name) + ".lnk");
                string to = Path.Combine(dir, Safe(o.ShortcutName) + ".lnk");
                if (File.Exists(from) && !File.Exists(to)
                    && ShellLink.TargetOf(from) is { } t
                    && string.Equals(Path.GetFullPath(t), Path.GetFullPath(o.ExePath),
                                     StringComparison.OrdinalIgnoreCase))
                {
                    // If the move fails, for example when another process just created the target,
                    // the shortcut is skipped and not counted.
                    try { File.Move(from, to); moved++; }     // 이름을 바꾼다 — 만들고 지우는 게 아니라
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
        return moved;
    }

    /// <summary>이 설치 자리를 가리키는 바로가기만 지운다 — 다른 자리에 깐 것의 바로가기는 건드리지 않는다. 지운 개수 — 바탕화면·시작 메뉴 합쳐.</summary>
    public static int RemoveShortcuts(InstallOptions o)
    {
        int gone = 0;
        foreach (string dir in new[] { o.StartMenu, o.Desktop })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (string lnk in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.TopDirectoryOnly))
                if (ShellLink.TargetOf(lnk) is { } t
                    && string.Equals(Path.GetFullPath(t), Path.GetFullPath(o.ExePath),
                                     StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(lnk); gone++; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
        }
        return gone;
    }

    /// <summary>제거의 청소 — 앱이 나간 뒤 cmd.exe가 한다: 잠깐 기다렸다가 설치 폴더의 exe들(옛 exe 포함)을 지우고, 빈 설치 폴더를 지운 뒤, 넘겨받은 데이터 폴더를 지운다. 데이터 폴더는 앱 이름의 폴더만 받는다.</summary>
    public static void RemoveAfterExit(InstallOptions o, IEnumerable<string> dataFolders)
    {
        var lines = new List<string>
        {
            "ping -n 7 127.0.0.1 >nul",                        // 잠깐 기다렸다가
            $"del /f /q \"{Path.Combine(o.Folder, o.App)}*.exe\"",   // 옛 exe(.old*.exe·.failed.exe 포함)까지
            $"rmdir \"{o.Folder}\"",                           // 빈 설치 폴더
        };
        foreach (string f in dataFolders)
        {
            // The trailing backslash is trimmed so GetFileName returns the folder name instead of
            // "".
            string full = Path.GetFullPath(f).TrimEnd('\\');
            if (!IsAppFolder(full, o.App))
                throw new ArgumentException("앱 폴더가 아니다: " + f);
            lines.Add("rmdir /s /q \"" + full + "\"");
        }
        // Steps joined with & run even if an earlier one fails.
        var psi = new ProcessStartInfo("cmd.exe", "/d /c " + string.Join(" & ", lines))
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };   // %TEMP%에서 돈다 — 지울 폴더를 작업 폴더로 잡지 않게
        Process.Start(psi);
    }

    /// <summary>제거가 지우는 데이터 폴더의 자격 — 앱 이름의 폴더이고 드라이브 바로 아래가 아닐 것. 따옴표가 들어 있는 경로는 cmd 명령에 넣지 않으려고 거른다.</summary>
    internal static bool IsAppFolder(string full, string app)
    {
        if (string.Equals(Path.GetFileName(full), app, StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(full) is { Length: > 3 } && !full.Contains('"')) return true;
        return false;
    }

    /// <summary>파일 이름에 못 쓰는 글자를 _로 바꾼다.</summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
