using System.IO;
using Welsarel.Files;
using Mup.Core.Rules;

namespace Mup.Core;

/// <summary>
/// 툴의 자동 정리를 어떻게 돌리는지, 창을 놓칠 때 어떻게 챙기는지.
/// </summary>
public static class AutoTidy
{
    /// <summary>
    /// 버스트가 잦아든 뒤 정리하기까지 두는 간격.
    /// 단일 다운로드의 .crdownload → .zip 이름 바뀜이 두 번의 처리로 갈라지지 않도록.
    /// </summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 저녁 정리의 기준 시각.
    /// </summary>
    public static readonly TimeSpan EveningAt = TimeSpan.FromHours(17);

    /// <summary>주기의 잠잠 기준 — 10분 주기는 10분, 그 밖에는 Quiet.</summary>
    public static TimeSpan QuietFor(AutoTiming timing) =>
        timing == AutoTiming.Minutes10 ? TimeSpan.FromMinutes(10) : Quiet;

    // 가장 최근에 지나간 기준 시각 — from 이 그보다 앞설 때만 돌려준다.
    public static DateTimeOffset? EveningDue(DateTimeOffset now, DateTimeOffset? from)
    {
        // With no start mark there is nothing to compare, so no evening run is due.
        if (from is not { } since) return null;
        // The cut-off is built in now's own offset, so 17:00 means local wall-clock time for that
        // offset.
        var at = new DateTimeOffset(now.Date + EveningAt, now.Offset);
        // Before 17:00 the last cut-off passed was yesterday's; at 18:00 it is today's, at 09:00
        // it is yesterday 17:00.
        var due = now >= at ? at : at.AddDays(-1);
        // Only a start mark strictly before the cut-off makes it due, so a run stamped exactly at
        // it is not repeated.
        return since < due ? due : null;
    }

    /// <summary>
    /// from 뒤부터 until 까지(포함) 만들어진 파일.
    /// </summary>
    public static IReadOnlyList<ScannedFile> Arrived(IEnumerable<ScannedFile> files, DateTimeOffset from, DateTimeOffset until)
    {
        // Creation times are compared in UTC so offsets on from and until do not shift the window.
        var fromUtc = from.UtcDateTime;
        var untilUtc = until.UtcDateTime;
        // The lower bound is exclusive and the upper inclusive, so back-to-back windows never
        // count a file twice.
        return files.Where(f => f.CreationUtc > fromUtc && f.CreationUtc <= untilUtc).ToList();
    }

    /// <summary>
    /// 자동 정리의 계획 — 제자리 정리로 만들고, 옮겨 들어갈 파일이 없는 폴더 이름은 뺀다.
    /// </summary>
    public static MupPlan Plan(RuleSet rules, string folder, IReadOnlyList<ScannedFile> files,
        Func<ScannedFile, bool>? exclude = null, Func<ScannedFile, string?>? subPath = null)
    {
        var mup = MupPlanner.CreateFrom(rules, SourceTarget.InPlace(folder), files, exclude, subPath);
        // Only folder names that some move actually targets are kept, so an automatic run creates
        // no empty folders.
        var used = mup.Plan.Moves.Select(m => m.FolderName).ToHashSet(FileNames.Comparer);
        return mup with
        {
            Plan = mup.Plan with { FolderNames = mup.Plan.FolderNames.Where(used.Contains).ToList() }
        };
    }

    /// <summary>
    /// 옮긴 것을 읽는 키 — 원래 위치의 경로(NFC·대소문자 무시)와 크기·수정시각(틱).
    /// </summary>
    public static string Key(string path, long size, long mtimeTicks)
        => $"{FileNames.Nfc(Path.GetFullPath(path)).ToUpperInvariant()}|{size}|{mtimeTicks}";

    /// <summary>
    /// Size and ticks are part of the key, so a file rewritten at the same path no longer matches a
    /// journal entry.
    /// </summary>
    public static string Key(ScannedFile f) => Key(f.FullPath, f.Length, f.LastWriteUtc.Ticks);

    /// <summary>
    /// 창을 놓치고 돌아온 자리에서, 옮겨 간 파일을 떼는 데 쓰는 키 — 원래 위치 쪽에 있던 이름이다.
    /// </summary>
    public static IEnumerable<string> MovedKeys(IEnumerable<JournalEntry> entries) =>
        entries.Where(e => e.Status == JournalStatus.Moved && e.Size is not null && e.Mtime is not null).Select(e => Key(e.Src!, e.Size!.Value, e.Mtime!.Value));
}
