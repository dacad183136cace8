namespace Mup.Core.Rules;

/// <summary>
/// 규칙 한 줄 — 폴더 이름과 그 항목들.
/// </summary>
public sealed record RuleEntry(string Folder, IReadOnlyList<string> Items);
