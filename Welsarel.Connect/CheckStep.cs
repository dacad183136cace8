/*
 * One named pass/fail step, with optional detail, for ReportCheckAsync.
 */
namespace Welsarel.Connect;

public sealed record CheckStep(string Name, bool Ok, string Detail = "");
