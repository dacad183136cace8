namespace Welsarel.Update;

/// <summary>땅 위의 exe를 새 것으로 바꾼다 — 실행 중이어도 된다. Windows는 실행 중인 exe의 이름은 바꾸게 해 준다.</summary>
public static class ExeSwap
{
    internal const string ZoneStream = ":Zone.Identifier";

    /// <summary>설치된 exe를 옛 이름으로 옮기고, 그 자리에 새 것을 놓는다. 옛 exe의 전체 경로를 돌려준다.</summary>
    /// <param name="move">true면 새 파일을 그대로 옮기고, false면 복사한 뒤 이름을 바꾼다(출처 표식도 지운다).</param>
    public static string Swap(string installed, string replacement, bool move)
    {
        // A free name is picked before anything moves, so a failure here leaves the installed exe
        // untouched.
        string old = FreeOldName(installed);
        // The installed exe is renamed rather than deleted, which works even while it is running
        // and keeps it for Revert.
        File.Move(installed, old);
        try
        {
            if (move) File.Move(replacement, installed);
            else CopyThenRename(replacement, installed);
            return old;
        }
        catch
        {
            // 자리 확보는 됐는데 넣기에 실패했다 — 자리가 비면 앱이 아예 안 뜨니까 원상복구 하고 던진다.
            if (!File.Exists(installed)) File.Move(old, installed);
            throw;
        }
    }

    /// <summary>Swap을 되돌린다. 새 쪽은 <c>.failed.exe</c>로 옆에 남긴다. 옛 exe가 없으면 아무 일도 안 한다.</summary>
    public static void Revert(string installed, string old)
    {
        if (!File.Exists(old)) return;
        if (File.Exists(installed))
        {
            string failed = Path.Combine(Path.GetDirectoryName(installed)!,
                                         Path.GetFileNameWithoutExtension(installed) + ".failed.exe");
            // File.Move without overwrite throws if the target exists, so an earlier failed copy
            // is removed first.
            if (File.Exists(failed)) File.Delete(failed);
            File.Move(installed, failed);
        }
        File.Move(old, installed);
    }

    /// <summary>옛 exe들을 치운다 — 잠겨 있으면 건너뛴다. 지운 개수를 돌려준다. <c>*.old*.exe</c>와 <c>*.failed.exe</c>만 본다.</summary>
    public static int CleanOld(string installed)
    {
        string dir = Path.GetDirectoryName(installed)!;
        string stem = Path.GetFileNameWithoutExtension(installed);
        if (!Directory.Exists(dir)) return 0;
        int deleted = 0;
        foreach (string f in Directory.EnumerateFiles(dir, stem + ".*.exe"))
        {
            // This takes the middle part of the name. For "App.old2.exe" with stem "App", the
            // suffix is "old2".
            string suffix = Path.GetFileNameWithoutExtension(f)[(stem.Length + 1)..];
            // Other "App.*.exe" files are left alone; only "failed" and "old…" suffixes count as
            // leftovers.
            if (suffix != "failed" && !suffix.StartsWith("old", StringComparison.Ordinal)) continue;
            try { File.Delete(f); deleted++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return deleted;
    }

    /// <summary>옆에 <c>.part</c>로 복사하고 출처 표식을 지운 뒤 제 이름으로 옮긴다.</summary>
    internal static void CopyThenRename(string source, string target)
    {
        string part = target + ".part";
        // Overwrite clears a ".part" left behind by an interrupted earlier copy.
        File.Copy(source, part, overwrite: true);
        RemoveZoneMark(part);
        // The rename comes last so the target name never points at a half-written file.
        File.Move(part, target);
    }

    /// <summary>파일의 출처 표식을 지운다 — 다운로드한 파일에는 보통 표식이 붙는다. 있으면 지우고, 없으면 무시한다.</summary>
    internal static void RemoveZoneMark(string file) => File.Delete(file + ZoneStream);

    /// <summary>비어 있는 옛 이름을 찾는다 — 그 이름의 옛 exe는 지울 수 있으면 지우고, 잠겨 있으면 다음 번호로 간다.</summary>
    private static string FreeOldName(string installed)
    {
        string dir = Path.GetDirectoryName(installed)!;
        string stem = Path.GetFileNameWithoutExtension(installed);
        for (int i = 1; i < 100; i++)
        {
            // This yields App.old.exe, then App.old2.exe up to App.old99.exe.
            string name = Path.Combine(dir, stem + ".old" + (i == 1 ? "" : i.ToString()) + ".exe");
            if (!File.Exists(name)) return name;
            try { File.Delete(name); return name; }   // 되살릴 일이 없으면 지운다
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        throw new IOException("옛 exe 자리가 없다");
    }
}
