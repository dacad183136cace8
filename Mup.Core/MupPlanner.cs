/*
 * Turns a rule set and a source/target pair into a MupPlan. Create scans the source folder first
 * and then hands the files to CreateFrom. CreateFrom checks each distinct rule folder against the
 * target root and disables every rule whose folder fails, adding a warning for it. It then gives
 * PlanBuilder only the folders that passed, plus a matcher that skips the disabled rule lines.
 * DateSubPath supplies an optional month or year subfolder function.
 */
using System.Globalization;
using Mup.Core.Rules;
using Welsarel.Files;

namespace Mup.Core;

/// <summary>
/// 규칙으로 파일을 어디에 둘지 정하는 묶음.
/// </summary>
public static class MupPlanner
{
    public static MupPlan Create(RuleSet rules, SourceTarget pair, string? selfPath = null,
        Func<ScannedFile, bool>? exclude = null, Func<ScannedFile, string?>? subPath = null) =>
        CreateFrom(rules, pair, FolderScanner.Scan(pair.SourceFolder, selfPath), exclude, subPath);

    /// <summary>CreateFrom — 파일 목록을 이미 훑었을 때.</summary>
    public static MupPlan CreateFrom(RuleSet rules, SourceTarget pair, IReadOnlyList<ScannedFile> files,
        Func<ScannedFile, bool>? exclude = null, Func<ScannedFile, string?>? subPath = null)
    {
        // 규칙에 적힌 폴더를 대상 자리에서 쓸 수 없으면 그 규칙을 끄고 경고를 남긴다.
        var warnings = new List<RuleWarning>(rules.Warnings);
        var disabled = new HashSet<int>();
        var check = new Dictionary<string, FolderCheck>(FileNames.Comparer);
        var folders = new List<string>();
        foreach (var rule in rules.Rules)
        {
            // Check results are cached per folder name under the file-name comparer, so a folder
            // shared by several rules is checked once and added to folders at most once. A failing
            // folder still disables and warns for every rule that names it.
            if (!check.TryGetValue(rule.Folder, out var c)) { c = TargetFolders.Check(pair.TargetRoot, rule.Folder); check[rule.Folder] = c; if (c == FolderCheck.Ok) folders.Add(rule.Folder); }
            if (c == FolderCheck.Ok) continue;
            // Rules are disabled by line number, and Match is given this set so those lines never
            // claim a file.
            disabled.Add(rule.Line);
            warnings.Add(new RuleWarning(rule.Line, c switch
            {
                FolderCheck.FileExists => RuleWarningCode.FileWithSameName,
                FolderCheck.IsLink => RuleWarningCode.FolderIsLink,
                _ => RuleWarningCode.BadFolderName,
            }, rule.Folder, null, null));
        }

        var plan = PlanBuilder.Create(pair, files, folders, f => rules.Match(f.Name, disabled)?.Folder, exclude, subPath);
        // Parse warnings and folder-check warnings are merged and sorted by rule line.
        return new MupPlan(rules, plan, warnings.OrderBy(w => w.Line).ToList());
    }

    /// <summary>
    /// 파일의 수정 시각(현지)으로 월별/연별 하위 폴더 이름을 만든다.
    /// </summary>
    public static Func<ScannedFile, string?>? DateSubPath(DateFolders mode) => mode switch
    {
        DateFolders.Month => static f => f.LastWriteUtc.ToLocalTime().ToString("yyyy-MM", CultureInfo.InvariantCulture),
        DateFolders.Year => static f => f.LastWriteUtc.ToLocalTime().ToString("yyyy", CultureInfo.InvariantCulture),
        _ => null
    };
}
