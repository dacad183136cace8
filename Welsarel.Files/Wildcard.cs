/*
 * Matches file names against patterns where only * and ? are special. Both sides are
 * NFC-normalised and upper-cased with invariant rules first. IsMatch walks the name once,
 * backtracking to the most recent star on a mismatch.
 */
namespace Welsarel.Files;

/// <summary>パターン検索。* と ? だけ。ほかの記法には意味を持たせない。大文字小文字は区別しない。</summary>
public sealed class Wildcard
{
    private readonly string _key;

    public Wildcard(string pattern)
    {
        ArgumentException.ThrowIfNullOrEmpty(pattern);
        Text = pattern;
        _key = Key(pattern);
    }

    public string Text { get; }

    public static bool HasWildcard(ReadOnlySpan<char> s) => s.IndexOfAny('*', '?') >= 0;

    public bool IsMatch(string fileName)
    {
        string s = Key(fileName);
        string p = _key;
        int i = 0, j = 0, star = -1, mark = 0;
        while (i < s.Length)
        {
            if (j < p.Length && (p[j] == '?' || p[j] == s[i]))
            {
                i++; j++;
            }
            else if (j < p.Length && p[j] == '*')
            {
                // The star first matches nothing; mark records where its span starts.
                star = j++; mark = i;
            }
            else if (star >= 0)
            {
                // On a mismatch, the star absorbs one more character. For "A*C" against "ABC", B
                // fails against C, the star takes B, and C then matches.
                j = star + 1; i = ++mark;
            }
            else return false;
        }
        while (j < p.Length && p[j] == '*') j++;
        return j == p.Length;
    }

    public override string ToString() => Text;

    private static string Key(string s) => FileNames.Nfc(s).ToUpperInvariant();
}
