using Mup.Core.Rules;
using Welsarel.Files;

namespace Mup.Core;

/// <summary>
/// 계획 하나 — 규칙, 폴더 이송 계획, 규칙 경고.
/// </summary>
/// <remarks>
/// MupPlanner 와 자동 정리(AutoTidy.Plan)가 만든다.
/// </remarks>
public sealed record MupPlan(RuleSet Rules, Plan Plan, IReadOnlyList<RuleWarning> Warnings);
