namespace Welsarel.Core;

/// <summary>
/// 아이콘 배치 한 장: 언제(<see cref="At"/>), 왜(<see cref="Reason"/>) 찍었는지, 그때의 모니터 영역 목록,
/// 그리고 아이콘 이름별 좌표. 되돌리기는 이 한 장을 기준으로 한다.
/// </summary>
public sealed record IconSnapshot(
    string Id,
    DateTimeOffset At,
    string Reason,
    IReadOnlyList<Box> Displays,
    IReadOnlyDictionary<string, Pt> Icons)
{
    /// <summary>
    /// 화면 배치 모임이 그때 그대로인가 — 모니터 영역을 왼쪽 위 모서리 순으로 줄 세워 비교하므로
    /// 모니터가 나열되는 순서가 달라도 같은 배치로 본다.
    /// </summary>
    public bool SameDisplays(IEnumerable<Box> displays)
        => Displays.OrderBy(d => (d.X, d.Y)).SequenceEqual(displays.OrderBy(d => (d.X, d.Y)));
}
