namespace Mup.Core;

/// <summary>
/// 바로가기 파일을 가리는 확장자 묶음.
/// </summary>
public static class Shortcuts
{
    /// <summary>
    /// The match is on name endings, ignoring case, so "a.LNK" counts.
    /// </summary>
    static readonly string[] Extensions = [".lnk", ".url", ".appref-ms"];

    /// <summary>
    /// 이름이 바로가기 파일 이름인지 확장자로 판가름.
    /// </summary>
    public static bool Is(string name) => Extensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase));
}
