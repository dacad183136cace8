namespace Mup.Core.Rules;

/// <summary>
/// 규칙 파일 손질의 결과 — 다시 읽은 규칙, 알림, 바뀌었는지.
/// </summary>
public sealed record RuleBookEdit(RuleBook Book, RuleWarning? Note, bool Changed);
