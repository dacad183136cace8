using System.Reflection;

namespace Mup.Core.Rules;

/// <summary>
/// 흔한 확장자 목록 — 어셈블리에 넣은 known-extensions.txt 에서 읽는다.
/// </summary>
public static class KnownExtensions
{
    /// <summary>
    /// The resource is read once, on first use, and not at all if nothing asks.
    /// </summary>
    static readonly Lazy<IReadOnlyList<string>> Items = new(Load);

    /// <summary>
    /// 흔한 확장자(소문자, 중복 없음).
    /// </summary>
    public static IReadOnlyList<string> All => Items.Value;

    /// <summary>
    /// 목록에 있는 확장자인지 — 대소문자 무시.
    /// </summary>
    public static bool Contains(string ext) => All.Contains(ext, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 'Mup.Core.known-extensions.txt' 리소스를 줄 단위로 읽는다 — 빈 줄과 # 줄은 뺀다.
    /// </summary>
    static IReadOnlyList<string> Load()
    {
        // A missing resource throws on first use rather than yielding an empty list.
        using var stream = typeof(KnownExtensions).Assembly.GetManifestResourceStream("Mup.Core.known-extensions.txt")
            ?? throw new InvalidOperationException("known-extensions.txt 가 exe 에 없다");
        using var reader = new StreamReader(stream);
        // Lines are trimmed before the # test, so an indented comment line is still skipped.
        return reader.ReadToEnd()
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => line.ToLowerInvariant())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// 한 글자 넣기·빼기·바꾸기, 또는 이웃한 두 글자 맞바꿈만큼 다른지.
    /// </summary>
    internal static bool OneEditApart(string a, string b)
    {
        // Equal strings are not one edit apart, and a length gap over one needs at least two
        // edits.
        if (a == b || Math.Abs(a.Length - b.Length) > 1) return false;
        if (a.Length == b.Length)
        {
            var diffs = Enumerable.Range(0, a.Length).Where(i => a[i] != b[i]).ToList();
            // Exactly two neighbouring differences that swap, as in "pdf" and "pfd", count as one
            // edit.
            return diffs.Count == 1 || (diffs.Count == 2 && diffs[1] == diffs[0] + 1 && a[diffs[0]] == b[diffs[1]] && a[diffs[1]] == b[diffs[0]]);
        }
        var (longer, shorter) = a.Length > b.Length ? (a, b) : (b, a);
        var at = 0;
        var extra = 0;
        var skipped = false;
        while (at < shorter.Length)
        {
            // At most one character of the longer string may be skipped; if the mismatch sits at
            // the end, the loop ends and the extra trailing character is the single insertion.
            if (shorter[at] == longer[at + extra]) { at++; continue; }
            if (skipped) return false;
            skipped = true;
            extra++;
        }
        return true;
    }

    /// <summary>
    /// 목록에 없는 확장자와 한 번 고쳐 닿는 후보 — 길이가 같은 것이 있으면 그것만.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string ext)
    {
        var lower = ext.ToLowerInvariant();
        // Extensions under three characters or already known give no suggestions.
        if (lower.Length < 3 || Contains(lower)) return [];
        var near = All.Where(k => OneEditApart(lower, k)).ToList();
        var same = near.Where(k => k.Length == lower.Length).ToList();
        // Same-length candidates are preferred, so "jgp" suggests "jpg" rather than a
        // one-character insertion.
        return same.Count > 0 ? same : near;
    }
}
